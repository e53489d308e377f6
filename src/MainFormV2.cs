/*
 * Holds the state of the ground station's main window for this partial class derived from
 * StationForm. That state covers named limits and layout sizes, the controls that make up its
 * pages, buffers of telemetry samples, timers, stopwatches and lock objects, and the user32 and
 * avicap32 entry points the window calls. Controls and collections created in field initializers
 * exist as soon as an instance is constructed, before the constructor body runs. Fields left
 * unassigned stay null, zero or false until other parts of the class fill them, and readonly
 * fields without initializers must be set during construction. Dictionaries differ in key
 * comparison: some ignore letter case and others match exactly, which decides whether two keys
 * differing only in case share an entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.IO.Ports;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Web.Script.Serialization;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.IO.Compression;

namespace WaterRocketGroundStation
{
    public partial class MainFormV2 : StationForm
    {
        /// <summary>
        /// Declared internal, so it is readable anywhere in this assembly but not outside it; being
        /// const, the string is substituted into each use at compile time.
        /// </summary>
        internal const string GroundStationVersion = "v1.37";
        /// <summary>
        /// Typed int rather than uint like the other message constants, which fits the int message
        /// parameter of PostNavigationMessage declared near the end of the class.
        /// </summary>
        private const int NavigationYieldMessage = 0x8359;
        /// <summary>
        /// Half a second, kept in milliseconds so it shares units with the ElapsedMilliseconds
        /// readings of parameterSetClock and with lastParameterSetMs, both long millisecond values
        /// declared further down.
        /// </summary>
        private const int ParameterSetIntervalMs = 500;
        /// <summary>
        /// A fixed ceiling of 64 comparison files; as a const it cannot change at run time.
        /// </summary>
        private const int MaxMultiTeeFiles = 64;
        /// <summary>
        /// Pixel measures for the comparison chart, as the names give them: a 54-pixel title strip,
        /// an 18-pixel gap after the header and 70 pixels between slots.
        /// </summary>
        private const int MultiTeeTitlePixelHeight = 54;
        private const int MultiTeeHeaderGapPixels = 18;
        private const int MultiTeeSlotGapPixels = 70;
        /// <summary>
        /// Five brace tokens in all: pitch and roll entries for two gains each, plus {n}. The
        /// namingTemplate text box further down starts with this text, so it is what a user sees
        /// before editing.
        /// </summary>
        private const string DefaultNamingTemplate = "P-Kp{Kp_att_pitch}_Kd{Kd_att_pitch}__R-Kp{Kp_att_roll}_Kd{Kd_att_roll}__N{n}";
        /// <summary>
        /// The older, longer template: four tokens for each of the P, R and Y groups plus {n},
        /// thirteen tokens against five in the current default.
        /// </summary>
        private const string LegacyDefaultNamingTemplate = "P-Kp{P_Kp}_Ki{P_Ki}_Kd{P_Kd}_DB{P_DB}__R-Kp{R_Kp}_Ki{R_Ki}_Kd{R_Kd}_DB{R_DB}__Y-Kp{Y_Kp}_Ki{Y_Ki}_Kd{Y_Kd}_DB{Y_DB}__N{n}";
        /// <summary>
        /// Uses the default string comparer, so keys are matched case-sensitively and a key
        /// differing only in letter case gets its own colour.
        /// </summary>
        private readonly Dictionary<string, Color> parameterRowColors = new Dictionary<string, Color>();
        private Color bg = Color.FromArgb(255, 255, 255);
        /// <summary>
        /// FromArgb with three arguments yields a fully opaque colour (alpha 255). These colour
        /// fields are not readonly, so they can be reassigned after construction.
        /// </summary>
        private Color panel = Color.FromArgb(248, 249, 252);
        private Color cyan = Color.FromArgb(0, 122, 255);
        /// <summary>
        /// The two transition layers are the only fields on this line that are not readonly, so the
        /// curtain and spare instances can be exchanged or replaced. tabTransitions keys on the
        /// TabControl instance itself; Control does not override Equals, so two tab controls never
        /// share a state entry.
        /// </summary>
        private readonly Panel content = new Panel(); private readonly Panel navigation = new Panel(); private readonly Panel mainBody = new Panel(); private PageTransitionLayer pageTransitionCurtain = new PageTransitionLayer(); private PageTransitionLayer pageTransitionSpare = new PageTransitionLayer(); private readonly Dictionary<TabControl, TabTransitionState> tabTransitions = new Dictionary<TabControl, TabTransitionState>(); private string queuedNavigation; private bool navigationDispatchQueued; private bool navigationPreparing; private int navigationSelectionGeneration; private long deferWarmupUntil;
        /// <summary>
        /// navigationClock starts running when the field is initialised, so its readings count from
        /// construction of the form. navigationYields hands out completion sources first in, first
        /// out. Completing one can run its awaiting continuation inline on the completing thread
        /// unless the source was created with RunContinuationsAsynchronously.
        /// </summary>
        private int openDropdowns; private readonly Stopwatch navigationClock = Stopwatch.StartNew(); private StationNavigationFilter navigationFilter; private readonly Queue<System.Threading.Tasks.TaskCompletionSource<bool>> navigationYields = new Queue<System.Threading.Tasks.TaskCompletionSource<bool>>();
        /// <summary>
        /// pageFactories maps a page name to a delegate that builds a Panel when called, and pages
        /// holds built panels under the same kind of string key. incrementalWarmupControls is an
        /// enumerator, so a pass over controls can stop and later resume at the same position.
        /// startupAnimation is readonly with no initializer, so it can be set only in a constructor
        /// and stays null otherwise.
        /// </summary>
        private readonly Dictionary<string, Panel> pages = new Dictionary<string, Panel>(); private readonly Dictionary<string, Func<Panel>> pageFactories = new Dictionary<string, Func<Panel>>(); private readonly Queue<string> pageWarmupQueue = new Queue<string>(); private Panel incrementalWarmupPage; private IEnumerator<Control> incrementalWarmupControls; private Size incrementalWarmupSize; private bool waveTransitionRenderPending; private readonly Queue<TabPage> tabWarmupQueue = new Queue<TabPage>(); private readonly Dictionary<TabPage, Size> preparedTabSizes = new Dictionary<TabPage, Size>(); private readonly StartupAnimationSession startupAnimation; private bool startupRevealed;
        /// <summary>
        /// Its text asks whether to play the opening animation at startup; it starts checked.
        /// </summary>
        private readonly CheckBox startupAnimationBox = new StationCheckBox { Text = "启动时播放开场动画", Checked = true };
        /// <summary>
        /// The font dictionaries and fit-state maps key on control instances by reference. The
        /// constants are the standard Win32 values: WM_SETTEXT, WM_GETTEXT and WM_GETTEXTLENGTH
        /// move window text, BM_CLICK presses a button, and BM_GETCHECK and BM_SETCHECK read and
        /// set a check box, with BST_UNCHECKED 0 and BST_CHECKED 1 as the states.
        /// </summary>
        private readonly List<Button> navigationButtons = new List<Button>(); private readonly Dictionary<Control, float> baseFontSizes = new Dictionary<Control, float>(); private readonly Dictionary<Button, float> buttonDesignFontSizes = new Dictionary<Button, float>(); private readonly HashSet<Button> fittingButtons = new HashSet<Button>(); private readonly Dictionary<Button, ButtonFitState> buttonFitStates = new Dictionary<Button, ButtonFitState>(); private const uint WM_SETTEXT = 0x000C; private const uint WM_GETTEXT = 0x000D; private const uint WM_GETTEXTLENGTH = 0x000E; private const uint BM_CLICK = 0x00F5; private const uint BM_GETCHECK = 0x00F0; private const uint BM_SETCHECK = 0x00F1; private const int BST_UNCHECKED = 0; private const int BST_CHECKED = 1;
        /// <summary>
        /// Video for Windows capture messages, each an offset from WM_CAP_START (0x0400, WM_USER):
        /// driver connect is 0x0400 + 10 = 0x040a, set preview is + 50 = 0x0432, and stop is + 68 =
        /// 0x0444. Each is written out as a literal, so changing WM_CAP_START alone would not shift
        /// the others.
        /// </summary>
        private const uint WM_CAP_START = 0x0400; private const uint WM_CAP_DRIVER_CONNECT = 0x040a; private const uint WM_CAP_DRIVER_DISCONNECT = 0x040b; private const uint WM_CAP_FILE_SET_CAPTURE_FILE = 0x0414; private const uint WM_CAP_DLG_VIDEOFORMAT = 0x0429; private const uint WM_CAP_DLG_VIDEOSOURCE = 0x042a; private const uint WM_CAP_SET_PREVIEW = 0x0432; private const uint WM_CAP_SET_PREVIEWRATE = 0x0434; private const uint WM_CAP_SET_SCALE = 0x0435; private const uint WM_CAP_SEQUENCE = 0x043e; private const uint WM_CAP_SET_SEQUENCE_SETUP = 0x0440; private const uint WM_CAP_GET_SEQUENCE_SETUP = 0x0441; private const uint WM_CAP_STOP = 0x0444;
        /// <summary>
        /// Two window style bits combined: WS_CHILD 0x40000000 OR WS_VISIBLE 0x10000000 gives
        /// 0x50000000, a visible child window.
        /// </summary>
        private const uint WS_CHILD_VISIBLE = 0x50000000;
        /// <summary>
        /// Uses the default comparer, so port-name keys are case-sensitive: COM3 and com3 would be
        /// two entries.
        /// </summary>
        private readonly Dictionary<string, bool> bluetoothOutgoingPorts = new Dictionary<string, bool>();
        /// <summary>
        /// pending is a first-in, first-out queue, so samples leave it in the order they were
        /// added. The lists beside it are separate collections. multiTeeChartReady starts false.
        /// </summary>
        private readonly Dictionary<string, int> boardParameterOriginalOrder = new Dictionary<string, int>(); private readonly Queue<Sample> pending = new Queue<Sample>(); private readonly List<Sample> uiBatch = new List<Sample>(); private readonly List<Sample> telemetry = new List<Sample>(); private readonly List<Sample> waveTelemetry = new List<Sample>(); private readonly List<Sample> analysisData = new List<Sample>(); private readonly List<Sample> simulation = new List<Sample>(); private readonly List<TeeComparisonWave> teeComparisonWaves = new List<TeeComparisonWave>(); private readonly List<WaveTimeBar> waveMultiTimeBars = new List<WaveTimeBar>(); private bool multiTeeChartReady;
        /// <summary>
        /// serial is not readonly, so the SerialPort instance can be replaced, while
        /// serialCommandLock is readonly and stays the same monitor object for the form's lifetime.
        /// The two parameter-send flags are volatile, so a write on one thread is seen by a read on
        /// another without taking a lock. Volatile does not make a read followed by a write atomic.
        /// </summary>
        private readonly AnoParser parser = new AnoParser(); private readonly TelemetryDataHub telemetryHub = new TelemetryDataHub(); private string latestTelemetrySource; private SerialPort serial = new SerialPort(); private readonly object serialCommandLock = new object(); private int serialGeneration; private volatile bool parameterSendBusy; private volatile bool parameterSendCancelRequested; private readonly Stopwatch parameterSetClock = Stopwatch.StartNew(); private long lastParameterSetMs;
        /// <summary>
        /// A Windows Forms timer: it stays disabled until started, raises Tick on the UI thread,
        /// and with no Interval set here uses the default of 100 ms.
        /// </summary>
        private readonly System.Windows.Forms.Timer uiTimer = new System.Windows.Forms.Timer();
        /// <summary>
        /// statusTrends holds nine trend controls in a fixed order, as their captions give: indexes
        /// 0–2 are the roll, pitch and yaw angles, 3–5 the X, Y and Z angular rates, and 6–8 the X,
        /// Y and Z accelerations. Several status labels are created as buffered subclasses but
        /// typed as Label.
        /// </summary>
        private readonly Label connectionState = new Label(); private readonly Label frameState = new Label(); private readonly Label topLinkStatus = new BufferedLabel(); private readonly Label topFrameStatus = new TelemetryStatusLabel(); private readonly Label topRecordStatus = new BufferedLabel(); private readonly Label topDataMode = new BufferedLabel(); private readonly Label topAlertStatus = new BufferedLabel(); private readonly Label boardIdentityState = new Label(); private readonly Label simLamp = new Label { Text = "● 仿真待机" }; private readonly Label liveRoll = new Label(); private readonly Label livePitch = new Label(); private readonly Label liveYaw = new Label(); private readonly Label liveRate = new Label(); private readonly Label liveAccel = new Label(); private readonly Label liveTorque = new Label(); private readonly DataGridView statusGrid = new DataGridView(); private readonly DataGridView statusDetailGrid = new DataGridView(); private readonly MiniTrendControl[] statusTrends = new[] { new MiniTrendControl("姿态角 Roll (°)"), new MiniTrendControl("姿态角 Pitch (°)"), new MiniTrendControl("姿态角 Yaw (°)"), new MiniTrendControl("角速度 X (°/s)"), new MiniTrendControl("角速度 Y (°/s)"), new MiniTrendControl("角速度 Z (°/s)"), new MiniTrendControl("加速度 X (m/s²)"), new MiniTrendControl("加速度 Y (m/s²)"), new MiniTrendControl("加速度 Z (m/s²)") }; private readonly Label gpsText = new Label(); private readonly Label flightInfo = new Label();
        private readonly Label liveFlightMode = new Label();
        private readonly Label analysisFlightMode = new Label();
/// <summary>
/// Its starting text reads that there is no differential GPS data.
/// </summary>
private readonly Label gpsPathText = new Label { Text = "无差分 GPS 数据" };
 /// <summary>
 /// The two alert check boxes start unchecked, the CheckBox default, unlike the check boxes
 /// elsewhere whose initializers set Checked to true.
 /// </summary>
 private readonly HorizonControl liveHorizon = new HorizonControl(); private readonly RocketModelControl statusModel = new RocketModelControl(); private readonly RocketModelControl simModel = new RocketModelControl(); private readonly FlightPathControl path = new FlightPathControl(); private readonly FlightPathControl guidancePath = new FlightPathControl(); private readonly StationWaveChart waveChart = new StationWaveChart(); private readonly Chart analysisChart = new Chart(); private readonly Chart simChart = new Chart(); private readonly Panel waveChartViewport = new BufferedPanel(); private FlowLayoutPanel waveSettingsPanel; private Button waveEdgeToggle; private MethodInvoker wavePageLayout; private readonly DataGridView metricGrid = new DataGridView(); private readonly ComboBox portBox = new StationEditableComboBox(); private readonly ComboBox baudBox = new StationEditableComboBox(); private readonly ComboBox protocolBox = new ComboBox(); private readonly ComboBox parserModeBox = new ComboBox(); private readonly ComboBox connectionModeBox = new ComboBox(); private readonly CheckBox alertsEnabledBox = new StationCheckBox { Text = "启用事件告警" }; private readonly CheckBox alertSoundEnabledBox = new StationCheckBox { Text = "故障告警提示音" }; private readonly Button connectButton = new Button();
        private readonly Button liveWaveButton = new Button();
        private readonly Button teeRecordButton = new Button();
        private readonly Button waveReadButton = new Button();
        /// <summary>
        /// A fixed channel count of 31, substituted into each use at compile time.
        /// </summary>
        private const int WaveChannelCount = 31;
        /// <summary>Samples in one level-0 block (B) of the wave envelope index.</summary>
        private const int WaveEnvelopeBlockSize = 64;
        /// <summary>
        /// Help text for the parser modes. It says mode 1 carries raw telemetry and user data
        /// without PWM and magnetometer, and mode 2 adds four PWM channels and a three-axis
        /// magnetometer. A custom mode comes from an imported JSON template in which each field's
        /// value = raw × Scale + Bias; for example, raw 1500 with Scale 0.1 and Bias -50 gives 100.
        /// The text also lists sum8, sum8add8, xor8 and none checksums, and caps of 64 frame types,
        /// 256 mapped fields and 4096 data bytes per frame.
        /// </summary>
        private const string CustomParserHelp = "解析模式1：原始遥测及用户数据，不含PWM和磁力计。\r\n解析模式2：额外解析四路PWM与三轴磁力计。\r\n\r\n自定义模式\r\n1. 点击“导出解析模板”，按实际回传字节格式修改JSON，再导入。只解析接收数据，不发送任何板端命令。导入失败保留原模式。\r\n2. Format固定为 WRGS-TELEMETRY 1。HeaderHex为十六进制帧头。IdOffset/LengthOffset/PayloadOffset均从整帧第0字节计数，长度字段值只表示数据区长度。ID为1字节，LengthBytes为1或2，LengthEndian为big或little。\r\n3. Checksum为sum8（全帧除尾字节逐字节求和低8位）、sum8add8（逐字节和与累加和，尾部两字节）、xor8（异或）、none（不校验）。校验范围从帧头开始，校验码固定在末尾。不支持加密、压缩、转义、CRC、自定义脚本、文本协议和任意固定长度协议。\r\n4. Frames中Id须唯一；PayloadLength为该ID数据长度。Fields的Offset相对于数据区；Type支持i8/u8/i16/u16/i32/u32/f32/f64，Endian为big/little，实际值=原数值×Scale+Bias。\r\n5. Target为Angle/Rate/Acceleration/Torque/Position/Velocity/Mag.0～2、Pwm.0～3、UserData.0～11。角度顺序为横滚/俯仰/偏航，其他三轴为X/Y/Z。单位依次为°、°/s、m/s²、现有力矩单位、m、m/s、磁力计原始量、μs、用户自定义单位。模板不改变地面站物理量定义。\r\n6. 每个模式最多64种帧、256个映射字段，单帧数据最多4096字节。接收时间由电脑生成；更新掩码继续只表示本帧字段。未包含的量不会伪造为有回传。模式切换丢弃未完成帧；重启可恢复本机保存的自定义模板。只有本模式声明的帧ID输出遥测。\r\n7. 导入只替换当前保留的一份自定义模式；切回模式1/2不会删除模板。模拟报文验证不能替代真实板端联调。";
        /// <summary>
        /// Import button, status panel, progress bar and state label for bringing in comparison
        /// files; the ProgressBar keeps its default 0–100 range since none is set here.
        /// </summary>
        private readonly Button waveMultiImportButton = new Button(); private readonly Panel waveMultiImportStatus = new Panel(); private readonly ProgressBar waveMultiImportProgress = new ProgressBar(); private readonly Label waveMultiImportState = new Label();
 private readonly Panel cameraPreviewHost = new Panel();
        /// <summary>
        /// DropDownList style lets the user pick only listed devices, not type one. Both option
        /// boxes start unchecked. As their texts say, one starts video recording together with live
        /// plotting and the other selects a compatibility mode for legacy VFW capture drivers.
        /// </summary>
        private readonly ComboBox cameraDeviceBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260 }; private readonly Button cameraConnectButton = new Button(); private readonly Button cameraRecordButton = new Button(); private readonly CheckBox cameraWaveSync = new StationCheckBox { Text = "开始实时绘图时同步开始录像" }; private readonly CheckBox cameraLegacyMode = new StationCheckBox { Text = "兼容模式（旧式 VFW 采集驱动）" };
        private readonly Label cameraState = new Label();
        private readonly Label cameraFileState = new Label();
        /// <summary>
        /// cameraRecordingClock is created stopped, so its elapsed time reads zero until Start is
        /// called, unlike the clocks built with StartNew.
        /// </summary>
        private readonly List<int> cameraDriverIndices = new List<int>(); private readonly Stopwatch cameraRecordingClock = new Stopwatch();
        /// <summary>
        /// IntPtr.Zero until a capture window exists. DestroyWindow succeeds only for windows
        /// created by the calling thread, so tearing this window down belongs on the thread that
        /// made it.
        /// </summary>
        private IntPtr cameraCaptureWindow;
        private DirectShowCameraSession cameraDirectShowSession;
        private int cameraSelectedDeviceIndex;
        private bool cameraListUsesDirectShow;
        private bool cameraDisconnecting;
        private bool cameraRecording;
        private bool cameraRecordingStartedWithWave;
        private string cameraRecordingFile;
        private readonly Label serialDetail = new Label();
        private readonly TextBox communicationSoftwarePath = new TextBox();
 private System.Windows.Forms.Button autoStartCommunicationSoftware;
        private readonly Label communicationSoftwareState = new Label();
        private readonly Label commandState = new Label();
        private readonly Label externalIoState = new Label();
        /// <summary>
        /// Read-only and multiline with a vertical scroll bar: users can select and copy log text
        /// but not edit it.
        /// </summary>
        private readonly TextBox communicationLog = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
        private readonly TextBox communicationLogSearch = new TextBox();
        /// <summary>
        /// MaxLength caps typed or pasted input at 256 characters; text assigned through the Text
        /// property is not cut to that length.
        /// </summary>
        private readonly TextBox customBoardText = new TextBox { MaxLength = 256 };
        private readonly Label customBoardTextState = new Label();
        private bool customBoardTextSending;
        private readonly ParameterRangeSelectionGrid boardParameterGrid = new ParameterRangeSelectionGrid();
        private TextBox parameterValueEditor;
        private string parameterValueEditorValidText;
        private bool restoringParameterEditor;
        private DataGridViewRow parameterEnterDestination;
        private long lastParameterEnterMs;
        /// <summary>
        /// Null until a process is assigned; holding a Process object does not keep the external
        /// program running.
        /// </summary>
        private Process communicationSoftware;
        /// <summary>
        /// These window handles default to IntPtr.Zero. A stored handle can outlive its window, and
        /// Windows may later reuse the value for another window, so IsWindow answers only whether
        /// some window currently has that handle.
        /// </summary>
        private IntPtr hcPcWindow;
        private IntPtr hcPcSendTextBox;
        private IntPtr hcPcReceiveTextBox;
        private IntPtr hcPcSendButton;
        private IntPtr hcPcStateLabel;
        private IntPtr hcPcConnectionButton;
        private IntPtr hcPcHexCheckBox;
        private IntPtr hcPcNewLineCheckBox;
        /// <summary>
        /// Both remembered texts start null, which is not equal to an empty string in a comparison.
        /// </summary>
        private string hcPcLastReceiveText;
        private string hcPcLastConnectionText;
        private long lastHcPcPollMs;
        private bool hcPcAdapterActive;
        /// <summary>
        /// The saved string settings start null, not empty, so code reading them has to tell an
        /// unset value apart from a stored empty one.
        /// </summary>
        private string savedPort;
        private string savedBaud;
        private string savedCommunicationSoftwarePath;
        private string savedModelView;
        private string savedPythonPath;
        private string savedMatlabPath;
        private string savedCustomScriptPath;
        private string savedModelPath;
        private string savedUserNames;
        private string savedUserEnabled;
        private string savedAnalysisVisibility;
        private string savedBoardParameters;
        private string savedBoardParameterDefinitions;
        private string savedParserMode;
        private string savedBottomParameters;
        private string savedConnectionMode;
        private string savedWaveVisibility;
        /// <summary>
        /// Numeric and boolean saved settings start at 0 and false, so the field alone cannot tell
        /// an unset value from a stored 0 or false.
        /// </summary>
        private int savedWaveQuantity;
        private int savedWaveMode;
        private bool savedAlertsEnabled;
        private bool savedAlertSoundEnabled;
        private bool savedLightTheme;
        /// <summary>
        /// Unlike its neighbours, this one starts as an empty string rather than null.
        /// </summary>
        private string savedAlertTemplate = "";
        /// <summary>
        /// Alert thresholds and their starting values: 500 ms link loss, a 1000 ms frame window, a
        /// 1 Hz minimum rate, 90 for angle, 360 for rate, 50 for acceleration, 1000–2000 for PWM,
        /// ±33000 for magnetometer, 2000 ms repeat suppression and a 500 ms normal window. At these
        /// values, 1 Hz over a 1000 ms window works out to one frame. They are not const, so they
        /// can change at run time.
        /// </summary>
        private double alertLinkLossMs = 500;
        private double alertFrameWindowMs = 1000;
        private double alertMinimumFrameRateHz = 1;
        private double alertAngleMaximum = 90;
        private double alertRateMaximum = 360;
        private double alertAccelerationMaximum = 50;
        private double alertPwmMinimum = 1000;
        private double alertPwmMaximum = 2000;
        private double alertMagMinimum = -33000;
        private double alertMagMaximum = 33000;
        private double alertRepeatSuppressMs = 2000;
        private double alertNormalWindowMs = 500;
        /// <summary>
        /// Default comparer, so parameter names are matched case-sensitively; adding a name already
        /// present returns false and leaves one entry.
        /// </summary>
        private readonly HashSet<string> bottomParameters = new HashSet<string>();
        private bool savedCommunicationAutoStart;
        /// <summary>
        /// A single StringBuilder, so text appended in separate calls accumulates until it is
        /// cleared.
        /// </summary>
        private readonly StringBuilder communicationLineBuffer = new StringBuilder();
        private bool boardCommandChannelReady;
        private bool externalProtocolReady;
        private bool calibrationRunning;
        /// <summary>
        /// The line counters are plain ints; in C#'s default unchecked context an increment past
        /// 2,147,483,647 wraps to a negative number.
        /// </summary>
        private int externalRxLines;
        private int externalTxLines;
        /// <summary>
        /// Plain ComboBox instances keep the default DropDown style, which accepts typed text as
        /// well as list choices.
        /// </summary>
        private readonly ComboBox modelBox = new ComboBox(); private readonly ComboBox modelView = new ComboBox(); private readonly ComboBox waveQuantity = new ComboBox(); private readonly ComboBox waveMode = new ComboBox(); private readonly ComboBox simQuantity = new ComboBox(); private readonly ComboBox analysisQuantity = new ComboBox(); private readonly ComboBox themeBox = new ComboBox();
        private Button themeToggleButton;
        /// <summary>
        /// The caption labels share one colour and an 11-point font, but each initializer creates
        /// its own Font object. waveCompareQuantityCaption has no starting text, unlike the others.
        /// waveSettingsCanonicalOrder is null until assigned.
        /// </summary>
        private readonly CheckedListBox waveCompareQuantities = new StationCheckedListBox(); private readonly CheckedListBox waveCompareCurves = new StationCheckedListBox(); private readonly Label waveSingleQuantityCaption = new Label { Text = "显示物理量", ForeColor = ThemePalette.MutedDark, Font = new Font("Microsoft YaHei UI", 11f) }; private readonly Label waveVisibilityCaption = new Label { Text = "需要显示的曲线", ForeColor = ThemePalette.MutedDark, Font = new Font("Microsoft YaHei UI", 11f) }; private readonly Label waveTimeSpanCaption = new Label { Text = "显示时长 (s)", ForeColor = ThemePalette.MutedDark, Font = new Font("Microsoft YaHei UI", 11f) }; private readonly Label waveManualYCaption = new Label { Text = "手动 Y 轴范围 (±)", ForeColor = ThemePalette.MutedDark, Font = new Font("Microsoft YaHei UI", 11f) }; private readonly Label waveCompareQuantityCaption = new Label { ForeColor = ThemePalette.MutedDark, Font = new Font("Microsoft YaHei UI", 11f) }; private readonly Label waveCompareCurveCaption = new Label { Text = "多波形显示曲线", ForeColor = ThemePalette.MutedDark, Font = new Font("Microsoft YaHei UI", 11f) }; private readonly Label waveCompareXTickCaption = new Label { Text = "X 轴刻度间隔 (s，0 为自动)", ForeColor = ThemePalette.MutedDark, Font = new Font("Microsoft YaHei UI", 11f) }; private readonly Label waveCompareYTickCaption = new Label { Text = "Y 轴刻度间隔（0 为自动）", ForeColor = ThemePalette.MutedDark, Font = new Font("Microsoft YaHei UI", 11f) }; private readonly Label waveLineWidthCaption = new Label { Text = "曲线线宽", ForeColor = ThemePalette.MutedDark, Font = new Font("Microsoft YaHei UI", 11f) }; private Control[] waveSettingsCanonicalOrder;
        /// <summary>
        /// The auto-scale hint says each file's subplot scales its Y axis to the curves it shows,
        /// and it uses 10.5 points against 11 for the captions. waveMultiDeleteHint is created with
        /// no text or font.
        /// </summary>
        private readonly ListBox waveMultiFiles = new ListBox(); private readonly ComboBox waveMultiAllQuantity = new ComboBox(); private readonly ComboBox waveMultiQuantity = new ComboBox(); private readonly CheckedListBox waveMultiVisibility = new StationCheckedListBox(); private readonly FlowLayoutPanel waveMultiActions = new FlowLayoutPanel(); private readonly Label waveMultiFilesCaption = new Label { Text = "对比波形文件", ForeColor = ThemePalette.MutedDark, Font = new Font("Microsoft YaHei UI", 11f) }; private readonly Label waveMultiAllQuantityCaption = new Label { Text = "全部文件显示量", ForeColor = ThemePalette.MutedDark, Font = new Font("Microsoft YaHei UI", 11f) }; private readonly Label waveMultiQuantityCaption = new Label { Text = "选中文件显示量", ForeColor = ThemePalette.MutedDark, Font = new Font("Microsoft YaHei UI", 11f) }; private readonly Label waveMultiVisibilityCaption = new Label { Text = "选中文件显示曲线", ForeColor = ThemePalette.MutedDark, Font = new Font("Microsoft YaHei UI", 11f) }; private readonly Label waveMultiAutoScaleHint = new Label { Text = "各文件子图的 Y 轴按其显示曲线自动缩放。", ForeColor = ThemePalette.MutedDark, Font = new Font("Microsoft YaHei UI", 10.5f) }; private readonly Label waveMultiDeleteHint = new Label();
        private readonly ComboBox simDisplayMode = new ComboBox();
        private readonly ComboBox simulationType = new ComboBox();
        private readonly ComboBox calculationProgram = new ComboBox();
        /// <summary>
        /// Its starting text says no external calculation file has been chosen yet.
        /// </summary>
        private readonly Label customScriptLabel = new Label { Text = "尚未选择外部计算文件" };
        private readonly Label modelPathLabel = new Label();
        /// <summary>
        /// Script and interpreter paths start null.
        /// </summary>
        private string customScriptPath;
        private string pythonPath;
        private string matlabPath;
        /// <summary>
        /// Each NumericUpDown initializer sets Minimum and Maximum before Value, and a Value
        /// outside the range raises ArgumentOutOfRangeException. For that reason modelFaceLimit's
        /// 20000 is accepted only because its Maximum has already been raised to 200000.
        /// desiredAngle's third box spans ±180 while the first two span ±90. targetPosition starts
        /// at 3, 0 and 5 in 0.5 steps; the first velocity gain boxes start at 2 and the first
        /// position gain boxes at 1.
        /// </summary>
        private readonly NumericUpDown duration = new NumericUpDown { Minimum = 1m, Maximum = 300m, DecimalPlaces = 0, Increment = 1m, Value = 10m }, r0 = new NumericUpDown { Minimum = -90m, Maximum = 90m, DecimalPlaces = 1, Increment = 1m, Value = 10m }, p0 = new NumericUpDown { Minimum = -90m, Maximum = 90m, DecimalPlaces = 1, Increment = 1m, Value = -8m }, y0 = new NumericUpDown { Minimum = -180m, Maximum = 180m, DecimalPlaces = 1, Increment = 1m, Value = 5m }; private readonly NumericUpDown[] desiredAngle = new[] { new NumericUpDown { Minimum = -90m, Maximum = 90m, DecimalPlaces = 1, Increment = 1m, Value = 0m }, new NumericUpDown { Minimum = -90m, Maximum = 90m, DecimalPlaces = 1, Increment = 1m, Value = 0m }, new NumericUpDown { Minimum = -180m, Maximum = 180m, DecimalPlaces = 1, Increment = 1m, Value = 0m } }; private readonly NumericUpDown[] targetPosition = new[] { new NumericUpDown { Minimum = -1000m, Maximum = 1000m, DecimalPlaces = 2, Increment = 0.5m, Value = 3m }, new NumericUpDown { Minimum = -1000m, Maximum = 1000m, DecimalPlaces = 2, Increment = 0.5m, Value = 0m }, new NumericUpDown { Minimum = -1000m, Maximum = 1000m, DecimalPlaces = 2, Increment = 0.5m, Value = 5m } }, positionKp = new[] { new NumericUpDown { Minimum = 0m, Maximum = 20m, DecimalPlaces = 2, Increment = 0.05m, Value = 1m }, new NumericUpDown { Minimum = 0m, Maximum = 20m, DecimalPlaces = 2, Increment = 0.05m, Value = 1m }, new NumericUpDown { Minimum = 0m, Maximum = 20m, DecimalPlaces = 2, Increment = 0.05m, Value = 1m } }, positionKi = new[] { new NumericUpDown { Minimum = 0m, Maximum = 20m, DecimalPlaces = 2, Increment = 0.05m, Value = 0m }, new NumericUpDown { Minimum = 0m, Maximum = 20m, DecimalPlaces = 2, Increment = 0.05m, Value = 0m }, new NumericUpDown { Minimum = 0m, Maximum = 20m, DecimalPlaces = 2, Increment = 0.05m, Value = 0m } }, positionKd = new[] { new NumericUpDown { Minimum = 0m, Maximum = 20m, DecimalPlaces = 2, Increment = 0.05m, Value = 0m }, new NumericUpDown { Minimum = 0m, Maximum = 20m, DecimalPlaces = 2, Increment = 0.05m, Value = 0m }, new NumericUpDown { Minimum = 0m, Maximum = 20m, DecimalPlaces = 2, Increment = 0.05m, Value = 0m } }, velocityKp = new[] { new NumericUpDown { Minimum = 0m, Maximum = 20m, DecimalPlaces = 2, Increment = 0.05m, Value = 2m }, new NumericUpDown { Minimum = 0m, Maximum = 20m, DecimalPlaces = 2, Increment = 0.05m, Value = 2m }, new NumericUpDown { Minimum = 0m, Maximum = 20m, DecimalPlaces = 2, Increment = 0.05m, Value = 2m } }, velocityKi = new[] { new NumericUpDown { Minimum = 0m, Maximum = 20m, DecimalPlaces = 2, Increment = 0.05m, Value = 0m }, new NumericUpDown { Minimum = 0m, Maximum = 20m, DecimalPlaces = 2, Increment = 0.05m, Value = 0m }, new NumericUpDown { Minimum = 0m, Maximum = 20m, DecimalPlaces = 2, Increment = 0.05m, Value = 0m } }, velocityKd = new[] { new NumericUpDown { Minimum = 0m, Maximum = 20m, DecimalPlaces = 2, Increment = 0.05m, Value = 0m }, new NumericUpDown { Minimum = 0m, Maximum = 20m, DecimalPlaces = 2, Increment = 0.05m, Value = 0m }, new NumericUpDown { Minimum = 0m, Maximum = 20m, DecimalPlaces = 2, Increment = 0.05m, Value = 0m } }; private readonly NumericUpDown simulationRate = new NumericUpDown { Minimum = 1m, Maximum = 20m, DecimalPlaces = 0, Increment = 1m, Value = 1m }, modelFaceLimit = new NumericUpDown { Minimum = 500m, Maximum = 200000m, DecimalPlaces = 0, Increment = 500m, Value = 20000m };
        /// <summary>
        /// perturbations starts empty, and the summary reads that no perturbation is set.
        /// </summary>
        private readonly List<PerturbationEvent> perturbations = new List<PerturbationEvent>(); private readonly Label perturbationSummary = new Label { Text = "未设置微扰" };
        /// <summary>
        /// The deadband boxes run 0–30 in tenths and start at 0. The current* arrays allow ±100000
        /// with three decimals; currentKp starts at 10, 120 and 0, and currentDb starts at 0.5, 2
        /// and 0 within a 0–180 range.
        /// </summary>
        private readonly NumericUpDown[] kp = new[] { new NumericUpDown { Minimum = 0m, Maximum = 100m, DecimalPlaces = 2, Increment = 0.05m, Value = 1m }, new NumericUpDown { Minimum = 0m, Maximum = 100m, DecimalPlaces = 2, Increment = 0.05m, Value = 1m }, new NumericUpDown { Minimum = 0m, Maximum = 100m, DecimalPlaces = 2, Increment = 0.05m, Value = 1m } }, ki = new[] { new NumericUpDown { Minimum = 0m, Maximum = 100m, DecimalPlaces = 2, Increment = 0.05m, Value = 0.1m }, new NumericUpDown { Minimum = 0m, Maximum = 100m, DecimalPlaces = 2, Increment = 0.05m, Value = 0.1m }, new NumericUpDown { Minimum = 0m, Maximum = 100m, DecimalPlaces = 2, Increment = 0.05m, Value = 0.1m } }, kd = new[] { new NumericUpDown { Minimum = 0m, Maximum = 100m, DecimalPlaces = 2, Increment = 0.05m, Value = 0.2m }, new NumericUpDown { Minimum = 0m, Maximum = 100m, DecimalPlaces = 2, Increment = 0.05m, Value = 0.2m }, new NumericUpDown { Minimum = 0m, Maximum = 100m, DecimalPlaces = 2, Increment = 0.05m, Value = 0.15m } }, deadband = new[] { new NumericUpDown { Minimum = 0m, Maximum = 30m, DecimalPlaces = 1, Increment = 0.1m, Value = 0m }, new NumericUpDown { Minimum = 0m, Maximum = 30m, DecimalPlaces = 1, Increment = 0.1m, Value = 0m }, new NumericUpDown { Minimum = 0m, Maximum = 30m, DecimalPlaces = 1, Increment = 0.1m, Value = 0m } }, currentKp = new[] { new NumericUpDown { Minimum = -100000m, Maximum = 100000m, DecimalPlaces = 3, Increment = 0.1m, Value = 10m }, new NumericUpDown { Minimum = -100000m, Maximum = 100000m, DecimalPlaces = 3, Increment = 0.1m, Value = 120m }, new NumericUpDown { Minimum = -100000m, Maximum = 100000m, DecimalPlaces = 3, Increment = 0.1m, Value = 0m } }, currentKi = new[] { new NumericUpDown { Minimum = -100000m, Maximum = 100000m, DecimalPlaces = 3, Increment = 0.1m, Value = 0m }, new NumericUpDown { Minimum = -100000m, Maximum = 100000m, DecimalPlaces = 3, Increment = 0.1m, Value = 0m }, new NumericUpDown { Minimum = -100000m, Maximum = 100000m, DecimalPlaces = 3, Increment = 0.1m, Value = 0m } }, currentKd = new[] { new NumericUpDown { Minimum = -100000m, Maximum = 100000m, DecimalPlaces = 3, Increment = 0.1m, Value = 0m }, new NumericUpDown { Minimum = -100000m, Maximum = 100000m, DecimalPlaces = 3, Increment = 0.1m, Value = 0m }, new NumericUpDown { Minimum = -100000m, Maximum = 100000m, DecimalPlaces = 3, Increment = 0.1m, Value = 0m } }, currentDb = new[] { new NumericUpDown { Minimum = 0m, Maximum = 180m, DecimalPlaces = 3, Increment = 0.1m, Value = 0.5m }, new NumericUpDown { Minimum = 0m, Maximum = 180m, DecimalPlaces = 3, Increment = 0.1m, Value = 2m }, new NumericUpDown { Minimum = 0m, Maximum = 180m, DecimalPlaces = 3, Increment = 0.1m, Value = 0m } };
        /// <summary>
        /// xSpan runs from 1 to 86400, which is 24 × 3600, a day if counted in seconds. The
        /// tick-interval boxes allow 0, which their captions describe as automatic. waveLineWidth
        /// takes whole numbers from 1 to 10.
        /// </summary>
        private readonly NumericUpDown xSpan = new NumericUpDown { Minimum = 1m, Maximum = 86400m, DecimalPlaces = 0, Increment = 1m, Value = 10m }, manualY = new NumericUpDown { Minimum = 1m, Maximum = 100000m, DecimalPlaces = 0, Increment = 5m, Value = 30m }, waveLineWidth = new NumericUpDown { Minimum = 1m, Maximum = 10m, DecimalPlaces = 0, Increment = 1m, Value = 2m }, waveCompareXTick = new NumericUpDown { Minimum = 0m, Maximum = 3600m, DecimalPlaces = 1, Increment = 0.5m, Value = 0m }, waveCompareYTick = new NumericUpDown { Minimum = 0m, Maximum = 100000m, DecimalPlaces = 1, Increment = 1m, Value = 0m }, waveSingleXTick = new NumericUpDown { Minimum = 0m, Maximum = 3600m, DecimalPlaces = 1, Increment = 0.5m, Value = 0m }, waveSingleYTick = new NumericUpDown { Minimum = 0m, Maximum = 100000m, DecimalPlaces = 1, Increment = 1m, Value = 0m };
        private readonly Label waveSingleXTickCaption = new Label { Text = "X 轴刻度间隔 (s，0 为自动)", ForeColor = ThemePalette.MutedDark, Font = new Font("Microsoft YaHei UI", 11f) };
        private readonly Label waveSingleYTickCaption = new Label { Text = "Y 轴刻度间隔（0 为自动）", ForeColor = ThemePalette.MutedDark, Font = new Font("Microsoft YaHei UI", 11f) };
        /// <summary>
        /// autoY starts checked, and its text asks for an automatic Y-axis range.
        /// </summary>
        private readonly CheckBox autoY = new StationCheckBox { Text = "自动调整 Y 轴范围", Checked = true }; private readonly CheckedListBox waveVisibility = new StationCheckedListBox(), simVisibility = new StationCheckedListBox(), analysisVisibility = new StationCheckedListBox();
        private readonly WaveTimeBar waveScroll = new WaveTimeBar();
        /// <summary>
        /// Starts true before any scrolling has happened.
        /// </summary>
        private bool waveFollowTail = true;
        private readonly Panel waveScrollPanel = new Panel();
        /// <summary>
        /// Range 0 to 1000, with Minimum left at the TrackBar default of 0 and tick marks hidden.
        /// </summary>
        private readonly TrackBar simProgress = new StationTrackBar { Maximum = 1000, TickStyle = TickStyle.None };
        /// <summary>
        /// Allows 0.1 to 1000 in tenths, starting at 20; the lower bound keeps the value above
        /// zero.
        /// </summary>
        private readonly NumericUpDown csvFrequency = new NumericUpDown { Minimum = 0.1m, Maximum = 1000m, DecimalPlaces = 1, Increment = 1m, Value = 20m };
        /// <summary>
        /// Starts with DefaultNamingTemplate as its text.
        /// </summary>
        private readonly TextBox namingTemplate = new TextBox { Text = DefaultNamingTemplate };
        private readonly TextBox namingParameters = new TextBox();
        private readonly Label namingPreview = new Label();
        private readonly Button csvRecordButton = new Button();
        private readonly Label recordingStatus = new Label();
        /// <summary>
        /// Checked by default, and typed as StationCheckBox rather than CheckBox, so its members
        /// are reachable without a cast.
        /// </summary>
        private readonly StationCheckBox autoReconnectBox = new StationCheckBox { Text = "遥测中断后自动重连", Checked = true };
        private readonly System.Windows.Forms.ToolTip shortcutToolTip = new System.Windows.Forms.ToolTip();
        /// <summary>
        /// Twelve slots, indexes 0 to 11, each null until a text box is placed there; the parser
        /// help text names UserData.0 to UserData.11, the same count.
        /// </summary>
        private readonly TextBox[] userDataNames = new TextBox[12];
        /// <summary>
        /// A half-second interval; like other Windows Forms timers, it does nothing until enabled.
        /// </summary>
        private readonly System.Windows.Forms.Timer userNameRefreshTimer = new System.Windows.Forms.Timer { Interval = 500 };
        private bool userNamesDirty;
        private bool applyingRecordedNames;
        private int userNameRefreshCount;
        /// <summary>
        /// Twelve check-box slots parallel to userDataNames, also null until filled.
        /// </summary>
        private readonly CheckBox[] userDataEnabled = new CheckBox[12];
        /// <summary>
        /// None of the timers on this line sets an Interval, so each keeps the 100 ms default until
        /// assigned. uiRefreshClock starts at construction, while the simulation playback, UI work
        /// and toast motion stopwatches are created stopped and read zero until started.
        /// buttonMotions and ownerDrawnCombos key on control instances; buttonTextMeasurements is
        /// internal and readable elsewhere in the assembly.
        /// </summary>
        private readonly System.Windows.Forms.Timer simulationTimer = new System.Windows.Forms.Timer(); private readonly System.Windows.Forms.Timer resizeTimer = new System.Windows.Forms.Timer(); private readonly System.Windows.Forms.Timer serialReconnectTimer = new System.Windows.Forms.Timer(); private int responsiveLayoutTier; private readonly System.Windows.Forms.Timer buttonMotionTimer = new System.Windows.Forms.Timer(); private readonly System.Windows.Forms.Timer toastMotionTimer = new System.Windows.Forms.Timer(); private readonly System.Windows.Forms.Timer pageWarmupTimer = new System.Windows.Forms.Timer(); private readonly Stopwatch simulationPlaybackClock = new Stopwatch(); private readonly Stopwatch uiRefreshClock = Stopwatch.StartNew(); private readonly Stopwatch uiWorkClock = new Stopwatch(); private readonly Stopwatch toastMotionClock = new Stopwatch(); private readonly Dictionary<Button, ButtonMotionState> buttonMotions = new Dictionary<Button, ButtonMotionState>(); private readonly HashSet<ComboBox> ownerDrawnCombos = new HashSet<ComboBox>(); private readonly HashSet<Panel> smoothLaidOutPages = new HashSet<Panel>(); private readonly Dictionary<Panel, Size> preparedPageSizes = new Dictionary<Panel, Size>(); private int pageTypographyPasses; private int pageConstructionDepth; internal int buttonTextMeasurements;
        /// <summary>
        /// pageCreationTimesMs maps page names to long values with the default case-sensitive
        /// comparer.
        /// </summary>
        private bool pageSwitching; private string pendingPage; private int pageRequestGeneration; private readonly List<Button> parameterOperationButtons = new List<Button>(); private readonly Dictionary<string, long> pageCreationTimesMs = new Dictionary<string,long>();
        private Button activeNavigationButton;
        private Action simulationToggleSettings;
        private Action simulationToggleModel;
        private Action simulationToggleChart;
        /// <summary>
        /// smoothUi is readonly with no initializer, so its value is fixed in a constructor. The
        /// other startup flags start false, and startupPreparedBounds starts as an empty rectangle.
        /// </summary>
        private readonly Panel smoothToast = new Panel(); private readonly Label smoothToastText = new Label(); private readonly bool smoothUi; private bool smoothUiReady; private bool startupPreparing; private bool startupFirstFrameReady; private Rectangle startupPreparedBounds;
        private int simulationIndex;
        private double simulationPlaybackBaseTime;
        /// <summary>
        /// The DateTime origins hold default(DateTime) until assigned, so a difference taken
        /// against one before it is set yields a very large interval.
        /// </summary>
        private double liveWaveStartTime;
        private DateTime liveWaveOriginUtc;
        private DateTime cameraRecordingOriginUtc;
        private DateTime csvRecordingOriginUtc;
        private DateTime csvLastRecordedUtc;
        private string csvRecordingFile;
        private readonly StationRecordingPairs recordingPairs = new StationRecordingPairs();
        private long lastFrameStatusUpdateMs;
        private long lastWaveScaleUpdateMs;
        private long lastWaveRenderRebuildMs;
        /// <summary>
        /// Starts at -1; a Stopwatch reading is never negative, so -1 cannot be confused with a
        /// real arrival time.
        /// </summary>
        private long lastSampleArrivalMs = -1;
        private long lastAlertEvaluationMs;
        private long lastFrameRateCheckMs;
        private int lastFrameRateCount;
        /// <summary>
        /// Both alert time maps compare keys with OrdinalIgnoreCase, so keys that differ only in
        /// letter case share one entry.
        /// </summary>
        private readonly Dictionary<string, long> lastAlertTimes = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, long> activeAlertTimes = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        private string boardProtocolVersion;
        private string boardId;
        private string boardCapabilities;
        private string boardSerialNumber;
        /// <summary>
        /// A readonly lock object, so every lock on it uses the same monitor.
        /// </summary>
        private readonly object eventLogLock = new object();
        /// <summary>
        /// serialSignal is not readonly and can be replaced; serialSignalPort is a second
        /// SerialPort reference, null until assigned.
        /// </summary>
        private SerialSignalMonitor serialSignal = new SerialSignalMonitor();
        private SerialPort serialSignalPort;
        /// <summary>
        /// Null while no writer is assigned; csvRecording starts false.
        /// </summary>
        private StreamWriter csvWriter;
        private bool csvRecording;
        private bool liveWavePlotting;
        private bool viewingHistoricalData;
        private bool waveSettingsShown;
        private bool connectionAttempting; private bool reconnectScheduled; private bool resettingWaveZoom;
        private bool waveScaleApplying; private bool formClosing; private bool lightThemeActive;
        private bool backgroundModelLoadingStarted;
        /// <summary>
        /// Starts at Normal, the same FormWindowState a new form reports by default.
        /// </summary>
        private FormWindowState lastObservedWindowState = FormWindowState.Normal;
        private int connectionAttemptId; private int portRefreshId; private string pendingReconnectPort; private int pendingReconnectBaud; private long lastAutoReconnectAttemptMs; private bool receivedTelemetrySinceManualConnect;
        private bool wavePanning;
        private bool waveChartLayoutApplying;
        private bool updatingMultiTeeControls;
        private bool waveShowingAllData;
        private bool waveShowAllApplying;
        private Point wavePanStart;
        private ChartArea wavePanArea;
        private double wavePanViewX;
        private double wavePanViewY;
        /// <summary>
        /// Decimal, the type of NumericUpDown.Value, so a span stored here can be assigned back to
        /// a box such as xSpan without conversion.
        /// </summary>
        private decimal waveSpanBeforeShowAll;
        private Button waveShowAllButton;
        /// <summary>
        /// A readonly lock object for CSV work; the CSV doubles on the following lines start at 0.
        /// </summary>
        private readonly object csvLock = new object();
        private double csvHz;
        private double csvStartTime;
        private double lastCsvSampleT;
        private double waveMarkerTime;
        private double waveMarkerValue;
        private string waveMarkerAreaName;
        private string waveMarkerReadout;
        private Point waveMarkerLocation;
        private string datasetFolder;
        private string activeModelPath;
        private string currentPageName = "";
        private string dataDir;
        private string simulationDir;
        private string modelLibraryDir;
        private string eventLogPath;
        private string storageRootPath;
        private string storageLocationError;
        /// <summary>
        /// Readonly with no initializer, so the path is fixed during construction.
        /// </summary>
        private readonly string namingConfigPath;
        private TextBox storageLocationDisplay;
        private Label storageLocationNote;
        /// <summary>
        /// pendingButtonGroups is a set, so adding the same container twice leaves one entry; the
        /// flags on this line start false.
        /// </summary>
        private readonly HashSet<Control> pendingButtonGroups = new HashSet<Control>(); private bool aligningButtonGroups;private bool applyingMultiTeeWindow; private bool layingOutWaveSettings; private bool updatingWaveMode; private bool waveModeUpdateQueued; private bool pwmAxisClamping;
        private long lastUiDispatchAt; private long lastHeaderRefreshAt; private string lastLiveVisualPage;
        /// <summary>
        /// One inner list per envelope level. With the 64-sample level-0 block, 6400 samples fill
        /// 100 level-0 blocks.
        /// </summary>
        private readonly List<List<WaveEnvelope>> waveEnvelopeLevels = new List<List<WaveEnvelope>>();
        /// <summary>
        /// waveEnvelopeIndexed starts at 0 and waveEnvelopeFirstSample at null.
        /// </summary>
        private int waveEnvelopeIndexed; private Sample waveEnvelopeFirstSample;
        /// <summary>
        /// Keyed by string with the default case-sensitive comparer.
        /// </summary>
        private readonly Dictionary<string, WaveRenderState> waveRenderStates = new Dictionary<string, WaveRenderState>();
        private int waveRenderBuildCount;
        /// <summary>
        /// namingWriteLock is readonly, so writes that lock it share one monitor;
        /// namingWriteGeneration is a long starting at 0.
        /// </summary>
        private readonly object namingWriteLock = new object(); private long namingWriteGeneration;
        private bool savedChoiceWheelSelection;
        private Button choiceWheelToggle;
        /// <summary>
        /// A field initializer may not reference instance members, so DefaultCommandButtons is
        /// static; it runs once per form instance before the constructor body. The field is not
        /// readonly and can be swapped for another list.
        /// </summary>
        private List<StationCommandDefinition> configuredCommandButtons = DefaultCommandButtons();
        /// <summary>
        /// OrdinalIgnoreCase keys, so a command name matches regardless of letter case.
        /// </summary>
        private readonly Dictionary<string, Button> builtinCommandButtons = new Dictionary<string, Button>(StringComparer.OrdinalIgnoreCase);
        private readonly List<Button> generatedCommandButtons = new List<Button>();
        private FlowLayoutPanel serialCommandButtons;
        private Action commandButtonsRelayout;
        /// <summary>
        /// A replaceable delegate that takes a string and returns bool; it is null until assigned,
        /// and invoking it while null throws NullReferenceException.
        /// </summary>
        private Func<string, bool> commandButtonTestSender;
        private CustomTelemetryProfile importedTelemetryProfile;
        private string importedTelemetryJson;
        private bool updatingParserChoices;
        private Panel pwmNamingSettingsPanel;
        private bool savedPageAnimations;
        private Button pageAnimationToggle;
        private int navigationReadyCommits;
        private int navigationPendingCommits;
        private int navigationScreenCaptures;
        private long navigationCoverTime;
        private long navigationPrepareTime;
        private long navigationReadyTime;
        private bool navigationLastUsedAnimation;
        /// <summary>
        /// Both maps key on control instances and hold string stamps; reusedContainerLayouts and
        /// executedContainerLayouts are separate counts.
        /// </summary>
        private readonly Dictionary<Control, string> visibleLayoutStamps = new Dictionary<Control, string>();
        private readonly Dictionary<Control, string> preparedContainerLayouts = new Dictionary<Control, string>();
        private int reusedContainerLayouts;
        private int executedContainerLayouts;
        private long lastVisibleLayoutMs;
        private StationAchievementProgress achievements;
        private bool suppressAchievements;
        private bool updatingAchievementView;
        private int achievementEpoch;
        private int achievementWaveTicket;
        private int achievementNavigationGeneration;
        private int achievementNavigationTicket;
        private string achievementNavigationTarget;
        private StationCheckBox achievementsEnabled;
        private BufferedLabel achievementSummary;
        private AchievementProgressRail achievementRail;
        /// <summary>
        /// Starts as an empty list of labels.
        /// </summary>
        private readonly List<Label> achievementStates = new List<Label>();
        private TabPage achievementTab;
        private string achievementExploreTarget;
        private int achievementExploreTicket;
        private int achievementExploreGeneration;
        private bool reminderQueued;
        private CameraFormat cameraPreferredFormat;
        private bool cameraConfiguring;
        private int cameraSettingsGeneration;
        private string csvRecordingFailure;
        private readonly Label analysisExportStatus = new Label();
        private bool nnRefreshingSessions;
        internal int simulationLayoutCommits;
        private StationCsvRecorder csvRecorder;
        /// <summary>
        /// Twenty-two slots, indexes 0 to 21, each starting at 0.0.
        /// </summary>
        private readonly double[] csvLastFieldTimes = new double[22];
        /// <summary>
        /// Both flags start false.
        /// </summary>
        private bool csvStopping, csvClosing;
        private readonly List<Sample> analysisSource = new List<Sample>();
        private NumericUpDown analysisRangeStart, analysisRangeEnd;
        private Label analysisRangeStatus;
        private RichTextBox analysisDistribution, analysisActuators;
        private int observationsGeneration;
        /// <summary>
        /// Internal and null until assigned; awaiting it or calling Wait on it while null throws
        /// NullReferenceException.
        /// </summary>
        internal System.Threading.Tasks.Task observationsTask;
        private Panel navigationLoading; private Label navigationLoadingText; private Button navigationRetry; private string navigationFailedTarget;
        private bool simulationChoicesChanging, simulationVisibilityQueued;
        private int simulationChoiceGroup;
        private int simulationVisibilityCommits;
        /// <summary>
        /// A 4-by-3 array with every entry true, so all twelve entries start checked; valid indexes
        /// run from [0,0] to [3,2].
        /// </summary>
        private readonly bool[,] simulationChoiceChecks = new bool[,] { { true, true, true }, { true, true, true }, { true, true, true }, { true, true, true } };
        private StationMonitorSurface monitorSurface;
        /// <summary>
        /// Monitor samples and their long timestamps come in pairs matched by name; the samples
        /// start null and the timestamps 0.
        /// </summary>
        private Sample monitorAngles, monitorRates, monitorAcceleration, monitorPosition, monitorPwm;
        private long monitorAngleAt, monitorRateAt, monitorAccelerationAt, monitorPositionAt, monitorPwmAt;
        private bool savedMonitorMotion;
        private Button monitorMotionToggle;
        /// <summary>
        /// readonly fixes the array reference, not its contents, so the four entries can still be
        /// overwritten. The count of four matches the four PWM channels in the parser help text.
        /// </summary>
        private readonly string[] pwmDisplayNames = { "PE9", "PE11", "PD12", "PD13" };
        private TextBox[] pwmNameEditors;
        private StationMonitorCurtain monitorCurtain;
        private Action monitorHandoff;
        private bool monitorBoundsChanging;
        private long monitorHandoffAt;
        private double monitorHandoffMs;
        private bool monitorHandoffCommitted;
        private bool monitorHandoffEntering;
        private bool monitorNoticePresented;
        private bool monitorMotionPrimed;
        private long monitorNoticeAt;
        private Control monitorCameraHome;
        private Rectangle monitorCameraHomeBounds;
        private bool monitorFullScreen;
        private string monitorReturnPage;
        /// <summary>
        /// With monitorReturnState, monitorReturnBorder and monitorReturnPadding, this holds values
        /// of the same types as a Form's Bounds, WindowState, FormBorderStyle and Padding.
        /// </summary>
        private Rectangle monitorReturnBounds;
        private FormWindowState monitorReturnState;
        private FormBorderStyle monitorReturnBorder;
        private Padding monitorReturnPadding;
        private Control monitorHeader;
        private Label monitorStatus;
        /// <summary>
        /// Starts as IntPtr.Zero, and the Size beside it starts empty.
        /// </summary>
        private IntPtr monitorLegacyFormatHandle;
        private Size monitorLegacyFrameSize;
        /// <summary>
        /// Both appearance maps use case-sensitive string keys and start empty.
        /// </summary>
        private readonly Dictionary<string, WaveAppearance> waveAppearances = new Dictionary<string, WaveAppearance>();
        private readonly Dictionary<string, WaveAppearance> waveDefaults = new Dictionary<string, WaveAppearance>();
        /// <summary>
        /// Starts as an empty string rather than null.
        /// </summary>
        private string cursorSchemePath = "";
        private bool waveAppearancePreviewForTest;
        private readonly object nnLock = new object();
        /// <summary>
        /// nnCollectConsts is a list of key-value pairs, not a dictionary, so it keeps insertion
        /// order and accepts the same key more than once. The controls on this line are null until
        /// assigned.
        /// </summary>
        private Button nnPackButton; private Label nnSessionLabel; private CheckedListBox nnInputList, nnOutputList; private TextBox nnDatasetNameBox; private NumericUpDown nnHzBox; private Button nnCollectButton; private Button nnAddInputConst, nnDelInputConst, nnRefreshList, nnRefreshParams, nnDeleteDataset, nnImportCsv, nnShareDataset, nnExportDataset; private FlowLayoutPanel nnDatasetActions; private Label nnStatus, nnCollectDetectLabel; private ListBox nnDatasetList, nnSharedDatasetList; private TabControl nnDatasetLibraryTabs; private Label nnCurrentLibraryPath, nnSharedLibraryPath, nnDatasetSummary; private readonly List<KeyValuePair<string, double>> nnCollectConsts = new List<KeyValuePair<string, double>>();
        /// <summary>
        /// Ordinal comparison: names that differ only in letter case are different entries.
        /// </summary>
        private readonly HashSet<string> nnTelemetrySeen = new HashSet<string>(StringComparer.Ordinal);
        private bool nnCollectListDirty;
        private CheckedListBox nnTrainInputs, nnTrainOutputs, nnTrainSets;
        private bool nnTrainSetsUpdating;
        private bool nnTrainColumnsQueued, nnTrainColumnsDirty;
        private int nnTrainColumnsGeneration, nnTrainColumnBuildCount;
        private int nnMetadataReadCount;
        private string nnTrainColumnsSignature;
        /// <summary>
        /// OrdinalIgnoreCase keys, so keys that differ only in letter case reach the same cache
        /// entry.
        /// </summary>
        private readonly Dictionary<string, NnMetadataCacheEntry> nnMetadataCache = new Dictionary<string, NnMetadataCacheEntry>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// These boxes have no initializers and stay null until assigned.
        /// </summary>
        private NumericUpDown nnEpochs, nnValGroups, nnEnsembles, nnLayers, nnWidth1, nnWidth2, nnWidth3, nnLearningRate, nnWeightDecay, nnPatience, nnSeed,
            nnFilterTimeMin, nnFilterTimeMax, nnFilterSigma;
        private ComboBox nnValStrategy;
        private Button nnAdvancedToggle, nnTrainButton;
        private Label nnTrainingState;
        private Label nnTrainSummary;
        private TextBox nnTrainOutput;
        private MethodInvoker nnTrainLayout;
        /// <summary>
        /// Like nnCollectConsts, a list that keeps duplicates and insertion order.
        /// </summary>
        private readonly List<KeyValuePair<string, double>> nnExtraConsts = new List<KeyValuePair<string, double>>();
        private ComboBox nnModelBox; private Button nnRefreshModels; private Label nnModelInfo;
        private Panel nnInputPanel; private Label nnInputCaption, nnDtCaption, nnPointHint, nnTraceHint;
        /// <summary>
        /// Empty arrays rather than null, so Length reads 0 and a foreach runs zero times before
        /// inputs exist; the same holds for nnInputColIdx.
        /// </summary>
        private TextBox[] nnInputBoxes = new TextBox[0];
        private int[] nnInputColIdx = new int[0];
        private TextBox nnDtQueryBox, nnPredictionBox;
        private Button nnPredictButton, nnTraceButton; private NumericUpDown nnTraceStart, nnTraceEnd;
        private Chart nnInferChart;
        private NnModel nnLoadedModel;
        private ToolTip nnInputTip;
        private Sample latestSample;
        private readonly List<NnSessionInfo> nnSessions = new List<NnSessionInfo>();
        private NnSessionInfo nnCurrentSession;
        private ListBox nnSessionList; private Button nnNewModelButton;
        private Button nnDeleteSessionButton; private Button nnInterruptButton;
        private ProgressBar nnProgressBar;
        private bool nnRestoringConfig; private bool nnCollectConfigQueued;
        /// <summary>
        /// EnumWindows calls the callback synchronously for each top-level window until the
        /// callback returns false; EnumChildWindows does the same for a parent's descendants.
        /// </summary>
        [DllImport("user32.dll")] static extern bool EnumWindows(EnumWindowProc callback, IntPtr parameter);
        [DllImport("user32.dll")] static extern bool EnumChildWindows(IntPtr parent, EnumWindowProc callback, IntPtr parameter);
        /// <summary>
        /// Returns the thread that created the window and writes the owning process id to
        /// processId.
        /// </summary>
        [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr handle, out uint processId);
        /// <summary>
        /// Copies at most capacity - 1 characters plus a terminating null into the buffer, so a
        /// capacity of 256 yields at most 255 characters.
        /// </summary>
        [DllImport("user32.dll", CharSet=CharSet.Unicode)] static extern int GetWindowText(IntPtr handle, StringBuilder text, int capacity);
        [DllImport("user32.dll", CharSet=CharSet.Unicode)] static extern int GetClassName(IntPtr handle, StringBuilder text, int capacity);
        [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr handle, out NativeRect rect);
        [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr handle);
        [DllImport("user32.dll")] static extern bool IsWindow(IntPtr handle);
        [DllImport("user32.dll")] static extern bool DestroyWindow(IntPtr handle);
        /// <summary>
        /// With repaint false, the moved window is not redrawn by this call.
        /// </summary>
        [DllImport("user32.dll")] static extern bool MoveWindow(IntPtr handle, int x, int y, int width, int height, bool repaint);
        /// <summary>
        /// CharSet.Unicode with no EntryPoint makes the runtime bind the W export, SendMessageW.
        /// This overload passes a pointer to the string as lParam, the shape WM_SETTEXT takes.
        /// </summary>
        [DllImport("user32.dll", CharSet=CharSet.Unicode)] static extern IntPtr SendMessage(IntPtr handle, uint message, IntPtr wParam, string lParam);
        /// <summary>
        /// The StringBuilder overload gives the callee a writable buffer, the shape WM_GETTEXT
        /// fills, and the buffer needs room for the text plus its null terminator.
        /// </summary>
        [DllImport("user32.dll", CharSet=CharSet.Unicode)] static extern IntPtr SendMessage(IntPtr handle, uint message, IntPtr wParam, StringBuilder lParam);
        /// <summary>
        /// Carries no text, so it suits messages such as BM_CLICK, BM_GETCHECK and BM_SETCHECK
        /// whose parameters are plain integers.
        /// </summary>
        [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr handle, uint message, IntPtr wParam, IntPtr lParam);
        /// <summary>
        /// The out bool form matches SystemParametersInfo queries that return a yes-or-no setting.
        /// </summary>
        [DllImport("user32.dll")] static extern bool SystemParametersInfo(uint action, uint parameter, out bool value, uint flags);
        /// <summary>
        /// Passes a struct by address as lParam, the form the capture sequence-setup messages use.
        /// </summary>
        [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr handle, uint message, IntPtr wParam, ref CaptureParameters lParam);
        /// <summary>
        /// capCreateCaptureWindowW returns IntPtr.Zero when it cannot create the window.
        /// </summary>
        [DllImport("avicap32.dll", EntryPoint="capCreateCaptureWindowW", CharSet=CharSet.Unicode)] static extern IntPtr CreateCaptureWindow(string title, uint style, int x, int y, int width, int height, IntPtr parent, int id);
        /// <summary>
        /// Fills name and version for a driver index and returns false when no driver exists at
        /// that index.
        /// </summary>
        [DllImport("avicap32.dll", EntryPoint="capGetDriverDescriptionW", CharSet=CharSet.Unicode)] static extern bool GetCaptureDriverDescription(int index, StringBuilder name, int nameCapacity, StringBuilder version, int versionCapacity);
        /// <summary>
        /// PostMessageW queues the message and returns at once, unlike SendMessage, which waits for
        /// the target window to handle it.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "PostMessageW")]
        private static extern bool PostNavigationMessage(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam);
        /// <summary>
        /// PrintWindow asks a window to draw itself into the given device context, and the flags
        /// choose what is drawn.
        /// </summary>
        [DllImport("user32.dll")]
        static extern bool PrintWindow(IntPtr window, IntPtr destination, uint flags);
        /// <summary>
        /// GetComboBoxInfo fills a struct describing a combo box's parts, and the struct's size
        /// field has to be set before the call.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetComboBoxInfo")]
        static extern bool ChoiceGetInfo(IntPtr handle, ref ChoiceInfo info);
        /// <summary>
        /// From here on, several declarations bind a user32 export already declared under another
        /// managed name: SendMessageW, PostMessageW, PrintWindow, GetWindowRect and IsWindowVisible
        /// each appear more than once. The managed name changes nothing in native behaviour; only
        /// the parameter types differ, such as an int message here against uint above.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SendMessageW")]
        static extern IntPtr ChoiceSend(IntPtr handle, int message, IntPtr w, IntPtr l);
        [DllImport("user32.dll", EntryPoint = "PostMessageW")]
        static extern bool ChoicePost(IntPtr handle, int message, IntPtr w, IntPtr l);
        [DllImport("user32.dll", EntryPoint = "PrintWindow")]
        static extern bool ChoicePrint(IntPtr handle, IntPtr dc, uint flags);
        /// <summary>
        /// GetWindowRect reports screen coordinates, into ChoiceRect here and into NativeRect
        /// above.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetWindowRect")]
        static extern bool ChoiceBounds(IntPtr handle, out ChoiceRect r);
        /// <summary>
        /// GetWindowLongW returns a 32-bit value for the given index.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
        static extern int NavigationWindowStyle(IntPtr handle, int index);
        [DllImport("user32.dll", EntryPoint = "SendMessageW")]
        static extern IntPtr SendMouseMessage(IntPtr window, int message, IntPtr wParam, IntPtr lParam);
        /// <summary>
        /// Passes the struct by reference, so its address becomes lParam and the receiving window
        /// can read and write it.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SendMessageW")]
        static extern IntPtr PrintFormulaRange(IntPtr window, int message, IntPtr render, ref FormulaPrintRange range);
        /// <summary>
        /// ShowWindow returns whether the window was visible before the call, not whether the
        /// command succeeded.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "ShowWindow")]
        static extern bool ShowNeuralTestWindow(IntPtr window, int command);
        /// <summary>
        /// IsWindowVisible is false if the window or any of its ancestors lacks the visible style.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "IsWindowVisible")]
        static extern bool IsNeuralTestWindowVisible(IntPtr window);
    }
}
