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
        /// Version string for the ground station build. Change it together with anything that
        /// reports or stores the version.
        /// </summary>
        internal const string GroundStationVersion = "v1.37";
        /// <summary>
        /// Private window message used to hand navigation work back through the message loop. It is
        /// at or above 0x8000 so it stays clear of the system and control message ranges. Any
        /// handler that checks for it must use this same value.
        /// </summary>
        private const int NavigationYieldMessage = 0x8359;
        /// <summary>
        /// Minimum gap in milliseconds between parameter set operations. It is measured on
        /// parameterSetClock against lastParameterSetMs, so a request arriving sooner than 500 ms
        /// after the last one is meant to wait or be dropped.
        /// </summary>
        private const int ParameterSetIntervalMs = 500;
        /// <summary>
        /// Upper bound on how many files the multi-file comparison view takes at once. Slot layout
        /// below is sized per file, so raising it grows the drawing area roughly linearly.
        /// </summary>
        private const int MaxMultiTeeFiles = 64;
        /// <summary>
        /// Pixel heights and gaps for the stacked multi-file layout. Total height is about title +
        /// header gap + files × (slot height + slot gap). For example, three files add 3 × 70 px of
        /// gaps on top of the title's 54 px.
        /// </summary>
        private const int MultiTeeTitlePixelHeight = 54;
        private const int MultiTeeHeaderGapPixels = 18;
        private const int MultiTeeSlotGapPixels = 70;
        /// <summary>
        /// Default file naming template. Each {name} is replaced by the matching parameter value
        /// and {n} by a running number. Names inside braces must match parameter keys exactly or
        /// the placeholder cannot be filled.
        /// </summary>
        private const string DefaultNamingTemplate = "P-Kp{Kp_att_pitch}_Kd{Kd_att_pitch}__R-Kp{Kp_att_roll}_Kd{Kd_att_roll}__N{n}";
        /// <summary>
        /// Older template kept so that a saved template equal to this string can be recognised. It
        /// uses the short P_/R_/Y_ keys rather than the att_ keys above.
        /// </summary>
        private const string LegacyDefaultNamingTemplate = "P-Kp{P_Kp}_Ki{P_Ki}_Kd{P_Kd}_DB{P_DB}__R-Kp{R_Kp}_Ki{R_Ki}_Kd{R_Kd}_DB{R_DB}__Y-Kp{Y_Kp}_Ki{Y_Ki}_Kd{Y_Kd}_DB{Y_DB}__N{n}";
        private readonly Dictionary<string, Color> parameterRowColors;
        /// <summary>
        /// Base colours for the light theme, as ARGB with full alpha.
        /// </summary>
        private Color bg = Color.FromArgb(255, 255, 255);
        private Color panel = Color.FromArgb(248, 249, 252);
        private Color cyan = Color.FromArgb(0, 122, 255);
        /// <summary>
        /// Navigation state. queuedNavigation holds only the latest requested page, so a newer
        /// request replaces an older one still waiting. The generation counter lets late callbacks
        /// detect that the selection has moved on.
        /// </summary>
        private readonly Panel content; private readonly Panel navigation; private readonly Panel mainBody; private PageTransitionLayer pageTransitionCurtain; private PageTransitionLayer pageTransitionSpare; private readonly Dictionary<TabControl, TabTransitionState> tabTransitions; private string queuedNavigation; private bool navigationDispatchQueued; private bool navigationPreparing; private int navigationSelectionGeneration; private long deferWarmupUntil;
        /// <summary>
        /// Pending awaiters released when the yield message comes back. Each queued completion
        /// source must be completed exactly once, or the code awaiting it never resumes.
        /// </summary>
        private int openDropdowns; private readonly Stopwatch navigationClock; private StationNavigationFilter navigationFilter; private readonly Queue<System.Threading.Tasks.TaskCompletionSource<bool>> navigationYields;
        /// <summary>
        /// Pages are created lazily from pageFactories and cached in pages. Warmup queues prebuild
        /// them in the background, and the prepared size maps record the size a page or tab was
        /// laid out at, so a later layout can be skipped when the size matches.
        /// </summary>
        private readonly Dictionary<string, Panel> pages; private readonly Dictionary<string, Func<Panel>> pageFactories; private readonly Queue<string> pageWarmupQueue; private Panel incrementalWarmupPage; private IEnumerator<Control> incrementalWarmupControls; private Size incrementalWarmupSize; private bool waveTransitionRenderPending; private readonly Queue<TabPage> tabWarmupQueue; private readonly Dictionary<TabPage, Size> preparedTabSizes; private readonly StartupAnimationSession startupAnimation; private bool startupRevealed;
        private readonly CheckBox startupAnimationBox;
        /// <summary>
        /// Standard Win32 message and button-state values used to drive another program's windows:
        /// set or read text, click a button, and read or set a check box. BST_CHECKED and
        /// BST_UNCHECKED are the values BM_GETCHECK returns and BM_SETCHECK expects.
        /// </summary>
        private readonly List<Button> navigationButtons; private readonly Dictionary<Control, float> baseFontSizes; private readonly Dictionary<Button, float> buttonDesignFontSizes; private readonly HashSet<Button> fittingButtons; private readonly Dictionary<Button, ButtonFitState> buttonFitStates; private const uint WM_SETTEXT = 0x000C; private const uint WM_GETTEXT = 0x000D; private const uint WM_GETTEXTLENGTH = 0x000E; private const uint BM_CLICK = 0x00F5; private const uint BM_GETCHECK = 0x00F0; private const uint BM_SETCHECK = 0x00F1; private const int BST_UNCHECKED = 0; private const int BST_CHECKED = 1;
        /// <summary>
        /// Video for Windows capture messages. They are offsets from WM_CAP_START (0x0400, the
        /// WM_USER base), so for example DRIVER_CONNECT is 0x0400 + 10. The values must match
        /// avicap32 exactly.
        /// </summary>
        private const uint WM_CAP_START = 0x0400; private const uint WM_CAP_DRIVER_CONNECT = 0x040a; private const uint WM_CAP_DRIVER_DISCONNECT = 0x040b; private const uint WM_CAP_FILE_SET_CAPTURE_FILE = 0x0414; private const uint WM_CAP_DLG_VIDEOFORMAT = 0x0429; private const uint WM_CAP_DLG_VIDEOSOURCE = 0x042a; private const uint WM_CAP_SET_PREVIEW = 0x0432; private const uint WM_CAP_SET_PREVIEWRATE = 0x0434; private const uint WM_CAP_SET_SCALE = 0x0435; private const uint WM_CAP_SEQUENCE = 0x043e; private const uint WM_CAP_SET_SEQUENCE_SETUP = 0x0440; private const uint WM_CAP_GET_SEQUENCE_SETUP = 0x0441; private const uint WM_CAP_STOP = 0x0444;
        /// <summary>
        /// WS_CHILD | WS_VISIBLE (0x40000000 | 0x10000000), used as the style of the capture window
        /// so it is created inside its host and shown immediately.
        /// </summary>
        private const uint WS_CHILD_VISIBLE = 0x50000000;
        private readonly Dictionary<string, bool> bluetoothOutgoingPorts = new Dictionary<string, bool>();
        /// <summary>
        /// pending collects samples as they arrive and uiBatch drains them on the UI side. The
        /// separate lists keep live, wave, analysis and simulation data apart so that clearing one
        /// view leaves the others intact.
        /// </summary>
        private readonly Dictionary<string, int> boardParameterOriginalOrder = new Dictionary<string, int>(); private readonly Queue<Sample> pending; private readonly List<Sample> uiBatch; private readonly List<Sample> telemetry; private readonly List<Sample> waveTelemetry; private readonly List<Sample> analysisData; private readonly List<Sample> simulation; private readonly List<TeeComparisonWave> teeComparisonWaves = new List<TeeComparisonWave>(); private readonly List<WaveTimeBar> waveMultiTimeBars = new List<WaveTimeBar>(); private bool multiTeeChartReady;
        /// <summary>
        /// serialCommandLock serialises writes to the port. serialGeneration is bumped per
        /// connection so work tied to an old port can tell it is stale. The two volatile flags are
        /// read across threads without the lock, which gives visibility only, not atomic
        /// check-then-set.
        /// </summary>
        private readonly AnoParser parser; private readonly TelemetryDataHub telemetryHub; private string latestTelemetrySource; private SerialPort serial; private readonly object serialCommandLock = new object(); private int serialGeneration; private volatile bool parameterSendBusy; private volatile bool parameterSendCancelRequested; private readonly Stopwatch parameterSetClock = Stopwatch.StartNew(); private long lastParameterSetMs;
        private readonly System.Windows.Forms.Timer uiTimer;
        private readonly Label connectionState; private readonly Label frameState; private readonly Label topLinkStatus; private readonly Label topFrameStatus; private readonly Label topRecordStatus; private readonly Label topDataMode; private readonly Label topAlertStatus; private readonly Label boardIdentityState; private readonly Label simLamp; private readonly Label liveRoll; private readonly Label livePitch; private readonly Label liveYaw; private readonly Label liveRate; private readonly Label liveAccel; private readonly Label liveTorque; private readonly DataGridView statusGrid; private readonly DataGridView statusDetailGrid; private readonly MiniTrendControl[] statusTrends; private readonly Label gpsText; private readonly Label flightInfo;
        private readonly Label liveFlightMode;
        private readonly Label analysisFlightMode;
private readonly Label gpsPathText;
 private readonly HorizonControl liveHorizon; private readonly RocketModelControl statusModel; private readonly RocketModelControl simModel; private readonly FlightPathControl path; private readonly FlightPathControl guidancePath; private readonly StationWaveChart waveChart; private readonly Chart analysisChart; private readonly Chart simChart; private readonly Panel waveChartViewport; private FlowLayoutPanel waveSettingsPanel; private Button waveEdgeToggle; private MethodInvoker wavePageLayout; private readonly DataGridView metricGrid; private readonly ComboBox portBox; private readonly ComboBox baudBox; private readonly ComboBox protocolBox; private readonly ComboBox parserModeBox; private readonly ComboBox connectionModeBox; private readonly CheckBox alertsEnabledBox; private readonly CheckBox alertSoundEnabledBox; private readonly Button connectButton;
        private readonly Button liveWaveButton;
        private readonly Button teeRecordButton;
        private readonly Button waveReadButton;
        /// <summary>
        /// Number of wave channels. Visibility lists and per-channel arrays are expected to hold
        /// this many entries.
        /// </summary>
        private const int WaveChannelCount = 31;
        /// <summary>
        /// User-facing help text for the parser modes and the custom JSON template. The limits it
        /// lists (frames, mapped fields, payload bytes, checksum kinds) are what users are told, so
        /// keep it in step with whatever the custom parser accepts.
        /// </summary>
        private const string CustomParserHelp = "解析模式1：原始遥测及用户数据，不含PWM和磁力计。\r\n解析模式2：额外解析四路PWM与三轴磁力计。\r\n\r\n自定义模式\r\n1. 点击“导出解析模板”，按实际回传字节格式修改JSON，再导入。只解析接收数据，不发送任何板端命令。导入失败保留原模式。\r\n2. Format固定为 WRGS-TELEMETRY 1。HeaderHex为十六进制帧头。IdOffset/LengthOffset/PayloadOffset均从整帧第0字节计数，长度字段值只表示数据区长度。ID为1字节，LengthBytes为1或2，LengthEndian为big或little。\r\n3. Checksum为sum8（全帧除尾字节逐字节求和低8位）、sum8add8（逐字节和与累加和，尾部两字节）、xor8（异或）、none（不校验）。校验范围从帧头开始，校验码固定在末尾。不支持加密、压缩、转义、CRC、自定义脚本、文本协议和任意固定长度协议。\r\n4. Frames中Id须唯一；PayloadLength为该ID数据长度。Fields的Offset相对于数据区；Type支持i8/u8/i16/u16/i32/u32/f32/f64，Endian为big/little，实际值=原数值×Scale+Bias。\r\n5. Target为Angle/Rate/Acceleration/Torque/Position/Velocity/Mag.0～2、Pwm.0～3、UserData.0～11。角度顺序为横滚/俯仰/偏航，其他三轴为X/Y/Z。单位依次为°、°/s、m/s²、现有力矩单位、m、m/s、磁力计原始量、μs、用户自定义单位。模板不改变地面站物理量定义。\r\n6. 每个模式最多64种帧、256个映射字段，单帧数据最多4096字节。接收时间由电脑生成；更新掩码继续只表示本帧字段。未包含的量不会伪造为有回传。模式切换丢弃未完成帧；重启可恢复本机保存的自定义模板。只有本模式声明的帧ID输出遥测。\r\n7. 导入只替换当前保留的一份自定义模式；切回模式1/2不会删除模板。模拟报文验证不能替代真实板端联调。";
        private readonly Button waveMultiImportButton; private readonly Panel waveMultiImportStatus; private readonly ProgressBar waveMultiImportProgress; private readonly Label waveMultiImportState;
 private readonly Panel cameraPreviewHost;
        private readonly ComboBox cameraDeviceBox; private readonly Button cameraConnectButton; private readonly Button cameraRecordButton; private readonly CheckBox cameraWaveSync; private readonly CheckBox cameraLegacyMode;
        private readonly Label cameraState;
        private readonly Label cameraFileState;
        /// <summary>
        /// Capture device state. cameraDriverIndices maps list positions to driver indices, because
        /// the two need not match one to one.
        /// </summary>
        private readonly List<int> cameraDriverIndices = new List<int>(); private readonly Stopwatch cameraRecordingClock = new Stopwatch();
        private IntPtr cameraCaptureWindow;
        private DirectShowCameraSession cameraDirectShowSession;
        private int cameraSelectedDeviceIndex;
        private bool cameraListUsesDirectShow;
        private bool cameraDisconnecting;
        private bool cameraRecording;
        private bool cameraRecordingStartedWithWave;
        private string cameraRecordingFile;
        private readonly Label serialDetail;
        private readonly TextBox communicationSoftwarePath;
 private System.Windows.Forms.Button autoStartCommunicationSoftware;
        private readonly Label communicationSoftwareState;
        private readonly Label commandState;
        private readonly Label externalIoState;
        private readonly TextBox communicationLog;
        private readonly TextBox communicationLogSearch;
        private readonly TextBox customBoardText;
        private readonly Label customBoardTextState;
        private bool customBoardTextSending;
        private readonly ParameterRangeSelectionGrid boardParameterGrid;
        private TextBox parameterValueEditor;
        private string parameterValueEditorValidText;
        private bool restoringParameterEditor;
        private DataGridViewRow parameterEnterDestination;
        private long lastParameterEnterMs;
        private Process communicationSoftware;
        /// <summary>
        /// Handles into the external communication program's windows, found by enumeration. They
        /// become invalid once that program closes, so each should be checked with IsWindow before
        /// use.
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
        /// Last text read back from the external program. Only text beyond this is treated as new,
        /// so it must be reset whenever the handles are re-found.
        /// </summary>
        private string hcPcLastReceiveText;
        private string hcPcLastConnectionText;
        private long lastHcPcPollMs;
        private bool hcPcAdapterActive;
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
        private int savedWaveQuantity;
        private int savedWaveMode;
        private bool savedAlertsEnabled;
        private bool savedAlertSoundEnabled;
        private bool savedLightTheme;
        private string savedAlertTemplate = "";
        /// <summary>
        /// Alert thresholds. Times are in milliseconds, rates in hertz, angles in degrees, angular
        /// rates in degrees per second, acceleration in m/s² and PWM in microseconds. Magnetometer
        /// bounds are raw counts. Repeat suppression of 2000 ms means the same alert is raised
        /// again at most every two seconds.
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
        private readonly HashSet<string> bottomParameters = new HashSet<string>();
        private bool savedCommunicationAutoStart;
        private readonly StringBuilder communicationLineBuffer = new StringBuilder();
        private bool boardCommandChannelReady;
        private bool externalProtocolReady;
        private bool calibrationRunning;
        private int externalRxLines;
        private int externalTxLines;
        private readonly ComboBox modelBox; private readonly ComboBox modelView; private readonly ComboBox waveQuantity; private readonly ComboBox waveMode; private readonly ComboBox simQuantity; private readonly ComboBox analysisQuantity; private readonly ComboBox themeBox;
        private Button themeToggleButton;
        private readonly CheckedListBox waveCompareQuantities; private readonly CheckedListBox waveCompareCurves; private readonly Label waveSingleQuantityCaption; private readonly Label waveVisibilityCaption; private readonly Label waveTimeSpanCaption; private readonly Label waveManualYCaption; private readonly Label waveCompareQuantityCaption; private readonly Label waveCompareCurveCaption; private readonly Label waveCompareXTickCaption; private readonly Label waveCompareYTickCaption; private readonly Label waveLineWidthCaption; private Control[] waveSettingsCanonicalOrder;
        private readonly ListBox waveMultiFiles; private readonly ComboBox waveMultiAllQuantity; private readonly ComboBox waveMultiQuantity; private readonly CheckedListBox waveMultiVisibility; private readonly FlowLayoutPanel waveMultiActions; private readonly Label waveMultiFilesCaption; private readonly Label waveMultiAllQuantityCaption; private readonly Label waveMultiQuantityCaption; private readonly Label waveMultiVisibilityCaption; private readonly Label waveMultiAutoScaleHint; private readonly Label waveMultiDeleteHint;
        private readonly ComboBox simDisplayMode;
        private readonly ComboBox simulationType;
        private readonly ComboBox calculationProgram;
        private readonly Label customScriptLabel;
        private readonly Label modelPathLabel;
        private string customScriptPath;
        private string pythonPath;
        private string matlabPath;
        private readonly NumericUpDown duration, r0, p0, y0; private readonly NumericUpDown[] desiredAngle; private readonly NumericUpDown[] targetPosition, positionKp, positionKi, positionKd, velocityKp, velocityKi, velocityKd; private readonly NumericUpDown simulationRate, modelFaceLimit;
        private readonly List<PerturbationEvent> perturbations = new List<PerturbationEvent>(); private readonly Label perturbationSummary;
        private readonly NumericUpDown[] kp, ki, kd, deadband, currentKp, currentKi, currentKd, currentDb;
        private readonly NumericUpDown xSpan, manualY, waveLineWidth, waveCompareXTick, waveCompareYTick, waveSingleXTick, waveSingleYTick;
        private readonly Label waveSingleXTickCaption;
        private readonly Label waveSingleYTickCaption;
        private readonly CheckBox autoY; private readonly CheckedListBox waveVisibility, simVisibility, analysisVisibility;
        private readonly WaveTimeBar waveScroll;
        private bool waveFollowTail = true;
        private readonly Panel waveScrollPanel;
        private readonly TrackBar simProgress;
        private readonly NumericUpDown csvFrequency;
        private readonly TextBox namingTemplate;
        private readonly TextBox namingParameters;
        private readonly Label namingPreview;
        private readonly Button csvRecordButton;
        private readonly Label recordingStatus;
        private readonly StationCheckBox autoReconnectBox;
        private readonly System.Windows.Forms.ToolTip shortcutToolTip;
        private readonly TextBox[] userDataNames;
        private readonly System.Windows.Forms.Timer userNameRefreshTimer;
        private bool userNamesDirty;
        private bool applyingRecordedNames;
        private int userNameRefreshCount;
        private readonly CheckBox[] userDataEnabled;
        /// <summary>
        /// Timers created on the UI thread. Their ticks run on the message loop, so they must not
        /// block. The Stopwatches give monotonic times that are unaffected by clock changes.
        /// </summary>
        private readonly System.Windows.Forms.Timer simulationTimer; private readonly System.Windows.Forms.Timer resizeTimer; private readonly System.Windows.Forms.Timer serialReconnectTimer; private int responsiveLayoutTier; private readonly System.Windows.Forms.Timer buttonMotionTimer; private readonly System.Windows.Forms.Timer toastMotionTimer; private readonly System.Windows.Forms.Timer pageWarmupTimer; private readonly Stopwatch simulationPlaybackClock; private readonly Stopwatch uiRefreshClock; private readonly Stopwatch uiWorkClock; private readonly Stopwatch toastMotionClock; private readonly Dictionary<Button, ButtonMotionState> buttonMotions = new Dictionary<Button, ButtonMotionState>(); private readonly HashSet<ComboBox> ownerDrawnCombos = new HashSet<ComboBox>(); private readonly HashSet<Panel> smoothLaidOutPages = new HashSet<Panel>(); private readonly Dictionary<Panel, Size> preparedPageSizes = new Dictionary<Panel, Size>(); private int pageTypographyPasses; private int pageConstructionDepth; internal int buttonTextMeasurements;
        private bool pageSwitching; private string pendingPage; private int pageRequestGeneration; private readonly List<Button> parameterOperationButtons = new List<Button>(); private readonly Dictionary<string, long> pageCreationTimesMs = new Dictionary<string,long>();
        private Button activeNavigationButton;
        private Action simulationToggleSettings;
        private Action simulationToggleModel;
        private Action simulationToggleChart;
        private readonly Panel smoothToast; private readonly Label smoothToastText; private readonly bool smoothUi; private bool smoothUiReady; private bool startupPreparing; private bool startupFirstFrameReady; private Rectangle startupPreparedBounds;
        private int simulationIndex;
        private double simulationPlaybackBaseTime;
        private double liveWaveStartTime;
        private DateTime liveWaveOriginUtc;
        private DateTime cameraRecordingOriginUtc;
        private DateTime csvRecordingOriginUtc;
        private DateTime csvLastRecordedUtc;
        private string csvRecordingFile;
        private readonly StationRecordingPairs recordingPairs;
        private long lastFrameStatusUpdateMs;
        private long lastWaveScaleUpdateMs;
        private long lastWaveRenderRebuildMs;
        private long lastSampleArrivalMs;
        private long lastAlertEvaluationMs;
        private long lastFrameRateCheckMs;
        private int lastFrameRateCount;
        /// <summary>
        /// Alert bookkeeping keyed by alert name, compared case-insensitively, so names that differ
        /// only in case count as the same alert.
        /// </summary>
        private readonly Dictionary<string, long> lastAlertTimes = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, long> activeAlertTimes = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        private string boardProtocolVersion;
        private string boardId;
        private string boardCapabilities;
        private string boardSerialNumber;
        private readonly object eventLogLock = new object();
        private SerialSignalMonitor serialSignal;
        private SerialPort serialSignalPort;
        private StreamWriter csvWriter;
        private bool csvRecording;
        private bool liveWavePlotting;
        private bool viewingHistoricalData;
        private bool waveSettingsShown;
        private bool connectionAttempting; private bool reconnectScheduled; private bool resettingWaveZoom;
        private bool waveScaleApplying; private bool formClosing; private bool lightThemeActive;
        private bool backgroundModelLoadingStarted;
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
        private decimal waveSpanBeforeShowAll;
        private Button waveShowAllButton;
        /// <summary>
        /// Guards the CSV writer and recording state across the receive and UI threads. Any access
        /// to csvWriter should hold it.
        /// </summary>
        private readonly object csvLock;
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
        private string currentPageName;
        private string dataDir;
        private string simulationDir;
        private string modelLibraryDir;
        private string eventLogPath;
        private string storageRootPath;
        private string storageLocationError;
        private readonly string namingConfigPath;
        private TextBox storageLocationDisplay;
        private Label storageLocationNote;
        private readonly HashSet<Control> pendingButtonGroups = new HashSet<Control>(); private bool aligningButtonGroups;private bool applyingMultiTeeWindow; private bool layingOutWaveSettings; private bool updatingWaveMode; private bool waveModeUpdateQueued; private bool pwmAxisClamping;
        private long lastUiDispatchAt; private long lastHeaderRefreshAt; private string lastLiveVisualPage;
        /// <summary>
        /// Multi-level min/max envelopes over the wave data for fast zoomed-out drawing.
        /// waveEnvelopeIndexed counts samples already folded in, and waveEnvelopeFirstSample
        /// detects that the underlying list was replaced, which forces a rebuild.
        /// </summary>
        private readonly List<List<WaveEnvelope>> waveEnvelopeLevels = new List<List<WaveEnvelope>>();
        private int waveEnvelopeIndexed; private Sample waveEnvelopeFirstSample;
        private readonly Dictionary<string, WaveRenderState> waveRenderStates = new Dictionary<string, WaveRenderState>();
        private int waveRenderBuildCount;
        /// <summary>
        /// namingWriteGeneration lets a save finish only if no newer save was started; writes are
        /// serialised under namingWriteLock.
        /// </summary>
        private readonly object namingWriteLock = new object(); private long namingWriteGeneration;
        private bool savedChoiceWheelSelection;
        private Button choiceWheelToggle;
        private List<StationCommandDefinition> configuredCommandButtons;
        /// <summary>
        /// Command buttons looked up by name, compared case-insensitively.
        /// </summary>
        private readonly Dictionary<string, Button> builtinCommandButtons = new Dictionary<string, Button>(StringComparer.OrdinalIgnoreCase);
        private readonly List<Button> generatedCommandButtons = new List<Button>();
        private FlowLayoutPanel serialCommandButtons;
        private Action commandButtonsRelayout;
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
        private readonly List<Label> achievementStates;
        private TabPage achievementTab;
        private string achievementExploreTarget;
        private int achievementExploreTicket;
        private int achievementExploreGeneration;
        private bool reminderQueued;
        private CameraFormat cameraPreferredFormat;
        private bool cameraConfiguring;
        private int cameraSettingsGeneration;
        private string csvRecordingFailure;
        private readonly Label analysisExportStatus;
        private bool nnRefreshingSessions;
        internal int simulationLayoutCommits;
        private StationCsvRecorder csvRecorder;
        private readonly double[] csvLastFieldTimes;
        private bool csvStopping, csvClosing;
        private readonly List<Sample> analysisSource;
        private NumericUpDown analysisRangeStart, analysisRangeEnd;
        private Label analysisRangeStatus;
        private RichTextBox analysisDistribution, analysisActuators;
        private int observationsGeneration;
        internal System.Threading.Tasks.Task observationsTask;
        private Panel navigationLoading; private Label navigationLoadingText; private Button navigationRetry; private string navigationFailedTarget;
        private bool simulationChoicesChanging, simulationVisibilityQueued;
        private int simulationChoiceGroup;
        private int simulationVisibilityCommits;
        /// <summary>
        /// Check states per simulation choice group and item. The first index is the group.
        /// </summary>
        private readonly bool[,] simulationChoiceChecks;
        private StationMonitorSurface monitorSurface;
        private Sample monitorAngles, monitorRates, monitorAcceleration, monitorPosition, monitorPwm;
        private long monitorAngleAt, monitorRateAt, monitorAccelerationAt, monitorPositionAt, monitorPwmAt;
        private bool savedMonitorMotion;
        private Button monitorMotionToggle;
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
        private Rectangle monitorReturnBounds;
        private FormWindowState monitorReturnState;
        private FormBorderStyle monitorReturnBorder;
        private Padding monitorReturnPadding;
        private Control monitorHeader;
        private Label monitorStatus;
        private IntPtr monitorLegacyFormatHandle;
        private Size monitorLegacyFrameSize;
        private readonly Dictionary<string, WaveAppearance> waveAppearances = new Dictionary<string, WaveAppearance>();
        private readonly Dictionary<string, WaveAppearance> waveDefaults = new Dictionary<string, WaveAppearance>();
        private string cursorSchemePath = "";
        private bool waveAppearancePreviewForTest;
        /// <summary>
        /// Guards neural-network session and model state, which training work touches off the UI
        /// thread.
        /// </summary>
        private readonly object nnLock = new object();
        private Button nnPackButton; private Label nnSessionLabel; private CheckedListBox nnInputList, nnOutputList; private TextBox nnDatasetNameBox; private NumericUpDown nnHzBox; private Button nnCollectButton; private Button nnAddInputConst, nnDelInputConst, nnRefreshList, nnRefreshParams, nnDeleteDataset, nnImportCsv, nnShareDataset, nnExportDataset; private FlowLayoutPanel nnDatasetActions; private Label nnStatus, nnCollectDetectLabel; private ListBox nnDatasetList, nnSharedDatasetList; private TabControl nnDatasetLibraryTabs; private Label nnCurrentLibraryPath, nnSharedLibraryPath, nnDatasetSummary; private readonly List<KeyValuePair<string, double>> nnCollectConsts = new List<KeyValuePair<string, double>>();
        private readonly HashSet<string> nnTelemetrySeen = new HashSet<string>(StringComparer.Ordinal);
        private bool nnCollectListDirty;
        private CheckedListBox nnTrainInputs, nnTrainOutputs, nnTrainSets;
        private bool nnTrainSetsUpdating;
        private bool nnTrainColumnsQueued, nnTrainColumnsDirty;
        private int nnTrainColumnsGeneration, nnTrainColumnBuildCount;
        private int nnMetadataReadCount;
        private string nnTrainColumnsSignature;
        /// <summary>
        /// Cache of read dataset metadata. nnMetadataReadCount counts actual reads, so cache hits
        /// can be told apart.
        /// </summary>
        private readonly Dictionary<string, NnMetadataCacheEntry> nnMetadataCache = new Dictionary<string, NnMetadataCacheEntry>(StringComparer.OrdinalIgnoreCase);
        private NumericUpDown nnEpochs, nnValGroups, nnEnsembles, nnLayers, nnWidth1, nnWidth2, nnWidth3, nnLearningRate, nnWeightDecay, nnPatience, nnSeed,
            nnFilterTimeMin, nnFilterTimeMax, nnFilterSigma;
        private ComboBox nnValStrategy;
        private Button nnAdvancedToggle, nnTrainButton;
        private Label nnTrainingState;
        private Label nnTrainSummary;
        private TextBox nnTrainOutput;
        private MethodInvoker nnTrainLayout;
        private readonly List<KeyValuePair<string, double>> nnExtraConsts = new List<KeyValuePair<string, double>>();
        private ComboBox nnModelBox; private Button nnRefreshModels; private Label nnModelInfo;
        private Panel nnInputPanel; private Label nnInputCaption, nnDtCaption, nnPointHint, nnTraceHint;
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
        /// Window enumeration for finding the external program. The callback must stay referenced
        /// for the whole call, or the delegate can be collected while native code still holds it.
        /// </summary>
        [DllImport("user32.dll")] static extern bool EnumWindows(EnumWindowProc callback, IntPtr parameter);
        [DllImport("user32.dll")] static extern bool EnumChildWindows(IntPtr parent, EnumWindowProc callback, IntPtr parameter);
        [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr handle, out uint processId);
        /// <summary>
        /// Capacity counts the terminating null, so the buffer must be one larger than the longest
        /// text expected.
        /// </summary>
        [DllImport("user32.dll", CharSet=CharSet.Unicode)] static extern int GetWindowText(IntPtr handle, StringBuilder text, int capacity);
        [DllImport("user32.dll", CharSet=CharSet.Unicode)] static extern int GetClassName(IntPtr handle, StringBuilder text, int capacity);
        [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr handle, out NativeRect rect);
        [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr handle);
        [DllImport("user32.dll")] static extern bool IsWindow(IntPtr handle);
        [DllImport("user32.dll")] static extern bool DestroyWindow(IntPtr handle);
        [DllImport("user32.dll")] static extern bool MoveWindow(IntPtr handle, int x, int y, int width, int height, bool repaint);
        /// <summary>
        /// String form for messages that pass text in, such as WM_SETTEXT. The StringBuilder form
        /// below is for messages that fill a buffer, such as WM_GETTEXT, and needs a preset
        /// capacity.
        /// </summary>
        [DllImport("user32.dll", CharSet=CharSet.Unicode)] static extern IntPtr SendMessage(IntPtr handle, uint message, IntPtr wParam, string lParam);
        [DllImport("user32.dll", CharSet=CharSet.Unicode)] static extern IntPtr SendMessage(IntPtr handle, uint message, IntPtr wParam, StringBuilder lParam);
        [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr handle, uint message, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll")] static extern bool SystemParametersInfo(uint action, uint parameter, out bool value, uint flags);
        /// <summary>
        /// By-reference struct form for the capture sequence setup get and set messages. The struct
        /// layout must match the native capture parameters.
        /// </summary>
        [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr handle, uint message, IntPtr wParam, ref CaptureParameters lParam);
        /// <summary>
        /// Creates the capture child window. Pass WS_CHILD_VISIBLE and a parent handle, and destroy
        /// the window with DestroyWindow when done.
        /// </summary>
        [DllImport("avicap32.dll", EntryPoint="capCreateCaptureWindowW", CharSet=CharSet.Unicode)] static extern IntPtr CreateCaptureWindow(string title, uint style, int x, int y, int width, int height, IntPtr parent, int id);
        /// <summary>
        /// Enumerates capture drivers by index. A false return marks an index with no driver.
        /// </summary>
        [DllImport("avicap32.dll", EntryPoint="capGetDriverDescriptionW", CharSet=CharSet.Unicode)] static extern bool GetCaptureDriverDescription(int index, StringBuilder name, int nameCapacity, StringBuilder version, int versionCapacity);
        /// <summary>
        /// Posts rather than sends, so the navigation message is handled after the current message
        /// returns instead of re-entering it.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "PostMessageW")]
        private static extern bool PostNavigationMessage(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll")]
        static extern bool PrintWindow(IntPtr window, IntPtr destination, uint flags);
        /// <summary>
        /// Several of these imports bind the same user32 functions under other names. Each name
        /// stays with its own callers, and signatures must match the native ones.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetComboBoxInfo")]
        static extern bool ChoiceGetInfo(IntPtr handle, ref ChoiceInfo info);
        [DllImport("user32.dll", EntryPoint = "SendMessageW")]
        static extern IntPtr ChoiceSend(IntPtr handle, int message, IntPtr w, IntPtr l);
        [DllImport("user32.dll", EntryPoint = "PostMessageW")]
        static extern bool ChoicePost(IntPtr handle, int message, IntPtr w, IntPtr l);
        [DllImport("user32.dll", EntryPoint = "PrintWindow")]
        static extern bool ChoicePrint(IntPtr handle, IntPtr dc, uint flags);
        [DllImport("user32.dll", EntryPoint = "GetWindowRect")]
        static extern bool ChoiceBounds(IntPtr handle, out ChoiceRect r);
        [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
        static extern int NavigationWindowStyle(IntPtr handle, int index);
        [DllImport("user32.dll", EntryPoint = "SendMessageW")]
        static extern IntPtr V14MouseMessage(IntPtr window, int message, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll", EntryPoint = "SendMessageW")]
        private static extern IntPtr V15Mouse(IntPtr window, int message, IntPtr w, IntPtr l);
        [DllImport("user32.dll", EntryPoint = "SendMessageW")]
        static extern IntPtr PrintFormulaRange(IntPtr window, int message, IntPtr render, ref FormulaPrintRange range);
        [DllImport("user32.dll", EntryPoint = "ShowWindow")]
        static extern bool ShowNeuralTestWindow(IntPtr window, int command);
        [DllImport("user32.dll", EntryPoint = "IsWindowVisible")]
        static extern bool IsNeuralTestWindowVisible(IntPtr window);
    }
}
