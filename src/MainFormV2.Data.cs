using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

namespace WaterRocketGroundStation
{
    public partial class MainFormV2 : StationForm
    {
        // ---- Multi-file waveform comparison ----

        /// <summary>
        /// Pixel heights of one file's plot in the multi-file view: the chart area is
        /// MultiTeeOuterHeight tall and its inner plot MultiTeePlotHeight (80 % of it); the
        /// rest of the area holds the axis labels.
        /// </summary>
        private const int MultiTeeOuterHeight = 300;
        private const int MultiTeePlotHeight = 240;

        /// <summary>Work mode 2 of the wave page, "多波形对比".</summary>
        private bool IsMultiTeeMode { get { return waveMode.SelectedIndex == 2; } }

        /// <summary>Work mode 1 of the wave page, "单文件多物理量对比".</summary>
        private bool IsSingleQuantityCompareMode { get { return waveMode.SelectedIndex == 1; } }

        /// <summary>
        /// The chart area of a compared file. Names come from the file's ChartKey, so they stay
        /// the same when other files are removed.
        /// </summary>
        private string MultiAreaName(TeeComparisonWave item) { return "MultiTeeArea_" + item.ChartKey; }

        /// <summary>The file's chart area, or null while it has none.</summary>
        private ChartArea MultiArea(TeeComparisonWave item) { return waveChart.ChartAreas.FindByName(MultiAreaName(item)); }

        /// <summary>Start of the names of a file's series; the curve index follows it.</summary>
        private string MultiSeriesPrefix(TeeComparisonWave item) { return "MultiTeeSeries_" + item.ChartKey + "_value_"; }

        /// <summary>Click handler of the "添加波形文件" button.</summary>
        private void LoadMultiTeeFiles(object sender, EventArgs e) { ImportMultiTeeFiles(sender); }

        // ---- Files and paths ----

        /// <summary>A file that ships with the program, e.g. ("nn_training", "nn_training.py").</summary>
        private string RuntimeComponentPath(params string[] parts)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Path.Combine(parts));
        }

        /// <summary>
        /// The saved storage root (Base64 of its UTF-8 path). It sits beside the settings file, so
        /// a self-test run keeps its own copy, and not under the storage root it names.
        /// </summary>
        private string StorageConfigPath { get { return Path.Combine(Path.GetDirectoryName(namingConfigPath), "storage-location.conf"); } }

        // ---- Recording and analysis ----

        /// <summary>The analysis samples of the last imported data file.</summary>
        private readonly List<Sample> teeAnalysis = new List<Sample>();

        /// <summary>The video last opened on the analysis page, or "".</summary>
        private string analysisVideoPath = "";

        /// <summary>A CSV writer thread that closing must wait for; null when none runs.</summary>
        private Thread csvAsyncWriter;

        /// <summary>
        /// The receiver's final pair of samples for the recording manifests. Closing waits up to
        /// 4 s for it while a recording or a manifest write is open; until a receiver supplies
        /// one it is already complete with no pair.
        /// </summary>
        private Task<SamplePair> pairFinalTask = Task.FromResult<SamplePair>(null);

        /// <summary>Click handler of the CSV button and Ctrl+Shift+R: starts or stops the CSV recording.</summary>
        private void ToggleCsvRecording(object sender, EventArgs e) { CsvRecordButtonClicked(sender, e); }

        /// <summary>Stops a running CSV recording, writing what was queued.</summary>
        private async void ToggleCsvStop()
        {
            if (csvRecording) await StopCsvRecorderAsync();
        }

        /// <summary>
        /// Loads a file for the analysis page; runs off the UI thread. A video becomes the
        /// analysis video; any other file must be a CSV recording, whose samples replace the
        /// analysis source. An unreadable file throws before anything is replaced.
        /// </summary>
        private void LoadAnalysis(string file)
        {
            if (StationRecordingPairs.IsVideo(file))
            {
                Invoke((MethodInvoker)delegate
                {
                    analysisVideoPath = file;
                    SetExportFeedback("已选择分析视频：" + Path.GetFileName(file), false);
                });
                return;
            }
            List<Sample> data = LoadAnalysisCsv(file);
            string[] names = RecordedUserNames.Read(file);
            if (formClosing || IsDisposed) return;
            Invoke((MethodInvoker)delegate
            {
                teeAnalysis.Clear();
                teeAnalysis.AddRange(data);
                ApplyRecordedUserNames(names);
                SetAnalysisSource(data);
            });
        }

        private ControlSnapshot CaptureControlSnapshot(Control root) { return new ControlSnapshot(root); }

        private void RestoreControlSnapshot(ControlSnapshot snapshot) { snapshot.Restore(); }

        /// <summary>
        /// Ends a running camera recording (file closed, end registered with the recording
        /// pairs). needsLock takes csvLock, so the end is not taken while a CSV row is written.
        /// </summary>
        private void FinishCameraRecording(bool needsLock)
        {
            if (!cameraRecording) return;
            if (!needsLock) { StopCameraRecording(false); return; }
            lock (csvLock) StopCameraRecording(false);
        }

        /// <summary>The format chosen in the DirectShow format dialog.</summary>
        private void ApplyModernCameraFormat(CameraFormat format) { ApplyCameraFormat(format); }

        /// <summary>
        /// Adds an information row to the event log, in the alert viewer's tab format (time,
        /// level, type, message, telemetry time).
        /// </summary>
        private void AddEventLog(string message)
        {
            string row = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "\t信息\t事件\t" + message + "\tt=" +
                (latestSample == null ? "NaN" : latestSample.T.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
            try { lock (eventLogLock) File.AppendAllText(eventLogPath, row + Environment.NewLine, new UTF8Encoding(false)); }
            catch (Exception error) { StationDiagnostics.RecordException("AddEventLog", error); }
        }

        // ---- Serial link and board parameters ----

        /// <summary>The connection status label.</summary>
        private Label connectState { get { return connectionState; } }

        /// <summary>The connection-method selector.</summary>
        private ComboBox send_comboBox { get { return protocolBox; } }

        /// <summary>The serial format (baud) selector.</summary>
        private ComboBox serialFormatComboBox { get { return baudBox; } }

        /// <summary>The "自动重连" option.</summary>
        private CheckBox checkBox6 { get { return autoReconnectBox; } }

        /// <summary>The port selector.</summary>
        private ComboBox selectedPort { get { return portBox; } }

        /// <summary>The port selector of the parameter sending link.</summary>
        private ComboBox sendPortCombo { get { return portBox; } }

        /// <summary>The board's parameter tree (a root per board); no page fills it.</summary>
        private readonly TreeView _boardLayout = new TreeView();

        /// <summary>The naming template tabs; null while no page builds them.</summary>
        private TabControl namingTabs;

        /// <summary>
        /// Runs a port operation off the UI thread under serialCommandLock, so it never overlaps a
        /// command write.
        /// </summary>
        private Task RunSerialOperation(Action operation)
        {
            return StationDiagnostics.Run(delegate { lock (serialCommandLock) operation(); }, "RunSerialOperation");
        }

        /// <summary>Shows the link state of the current port: closed, open and waiting, or receiving ANO frames.</summary>
        private void SetConnectionState(bool open, bool receiving)
        {
            string port = serial.PortName;
            if (!open)
            {
                boardCommandChannelReady = false;
                SetConnectionUi("● 已断开连接\n" + port, Color.OrangeRed, "状态：串口已断开连接（" + port + "）", "连接 " + port, Color.OrangeRed);
            }
            else if (receiving)
                SetConnectionUi("● ANO 帧正常接收\n" + port, ThemePalette.SuccessDark, "状态：ANO 接收正常", "断开 " + port, ThemePalette.SuccessDark);
            else
                SetConnectionUi("● 串口已打开\n" + port + " · 等待 ANO", Color.FromArgb(0, 150, 190), "状态：COM 已成功打开，正在等待 ANO 帧", "断开 " + port, Color.FromArgb(0, 126, 160));
        }

        /// <summary>
        /// Manual disconnect: no reconnect follows, pending opens are discarded, and the port is
        /// released off the UI thread after a placeholder has taken its place.
        /// </summary>
        private async void DisconnectSerial()
        {
            pendingReconnectPort = "";
            reconnectScheduled = false;
            serialReconnectTimer.Stop();
            connectionAttemptId++;
            SerialPort previous;
            lock (serialCommandLock)
            {
                previous = serial;
                serial = CreateSerialPlaceholder();
                serialGeneration++;
            }
            string previousPort = previous.PortName;
            SetConnectionUi("● 正在断开\n" + previousPort, Color.DeepSkyBlue, "状态：正在后台释放串口 " + previousPort, "正在断开…", Color.FromArgb(20, 105, 160));
            await StationDiagnostics.Run(delegate { DisposeSerialCandidate(previous); }, "DisconnectSerial");
            boardCommandChannelReady = false;
            StopLiveWavePlotting();
            SetConnectionUi("● 已断开连接\n" + previousPort, Color.OrangeRed, "状态：串口已断开连接（" + previousPort + "）", "重新连接", Color.FromArgb(15, 64, 91));
        }

        /// <summary>
        /// Takes the station's port out of use (a placeholder takes its place). Returns the old
        /// port when it was open, for the caller to release; a closed one is released here and
        /// null is returned.
        /// </summary>
        private SerialPort serial_ref_clear()
        {
            SerialPort previous;
            lock (serialCommandLock)
            {
                previous = serial;
                serial = CreateSerialPlaceholder();
                serialGeneration++;
            }
            if (previous != null && previous.IsOpen) return previous;
            DisposeSerialCandidate(previous);
            return null;
        }

        /// <summary>Tells which programs hold the port that a connect found taken.</summary>
        private void ShowComPortOwnerDialog(string portName, List<KeyValuePair<int, string>> owners)
        {
            commandState.Text = "端口被占用：" + portName;
            commandState.ForeColor = Color.Orange;
            ShowLargeMessage("端口被占用", PortOwnershipResolver.Format(new PortOwnershipResolver.Result { Port = portName, Completed = true, Owners = owners }) +
                Environment.NewLine + Environment.NewLine + "请先关闭占用程序，再重新连接。");
        }

        /// <summary>
        /// The owner query again, reporting besides the owners how many processes could not be
        /// looked at (the owner may be among them).
        /// </summary>
        private async void QueryComPortOwnerDetailed(object sender, EventArgs e)
        {
            string port = portBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(port)) { ShowLargeMessage("查询占用程序", "请先填写有效的 COM 端口编号。"); return; }
            byte[] output = await StationDiagnostics.Run(() => ComPortOwnerQuery.Run(port, true), "QueryComPortOwnerDetailed");
            if (formClosing || IsDisposed) return;
            if (output == null) { ShowLargeMessage("查询占用程序", "无法完成 " + port + " 的占用查询：查询程序未能运行。"); return; }
            var result = new PortOwnershipResolver.Result { Port = port, Completed = true, Owners = ComPortOwnerQuery.Parse(output) };
            int denied = Encoding.UTF8.GetString(output).Split('\n').Count(line => line.Trim() == "denied");
            string text = PortOwnershipResolver.Format(result);
            if (denied > 0) text += Environment.NewLine + Environment.NewLine + "另有 " + denied + " 个进程因权限不足无法检查，占用者可能在其中；请以管理员权限运行地面站后再查询。";
            ShowLargeMessage("查询占用程序", text);
        }

        /// <summary>
        /// The ports the system lists, outgoing Bluetooth ports first (the recommended ones),
        /// then by name with COM2 before COM10; with the Bluetooth direction map. Runs off the UI
        /// thread.
        /// </summary>
        private Tuple<string[], Dictionary<string, bool>> RefreshPortSnapshot()
        {
            Dictionary<string, bool> directions = DetectBluetoothPortDirections();
            string[] names = SerialPort.GetPortNames().Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderByDescending(name => { bool outgoing; return directions.TryGetValue(name, out outgoing) && outgoing; })
                .ThenBy(name => name.Length).ThenBy(name => name, StringComparer.OrdinalIgnoreCase).ToArray();
            return Tuple.Create(names, directions);
        }

        /// <summary>Sends every shown parameter of the table, as the selected-parameter send does.</summary>
        private async Task SendBoardParameters()
        {
            try
            {
                if (!boardParameterGrid.EndEdit()) return;
                var rows = boardParameterGrid.Rows.Cast<DataGridViewRow>()
                    .Where(row => !row.IsNewRow && !IsHiddenBoardParameter(Convert.ToString(row.Cells["Parameter"].Value))).ToList();
                if (rows.Count == 0) { ShowLargeMessage("设置参数", "参数表中没有可发送的参数。"); return; }
                if (!BoardParameterCommandAvailable())
                {
                    commandState.Text = "参数未发送：板端参数通道未连接";
                    commandState.ForeColor = Color.Orange;
                    return;
                }
                if (!BeginParameterSend("设置参数")) return;
                try
                {
                    SyncNamingParameters(rows);
                    await SendBoardParameterCommands(BuildAllBoardParameterCommands(rows), "全部 " + rows.Count + " 项参数");
                }
                finally { EndParameterSend(); }
            }
            catch (Exception commandException)
            {
                StationDiagnostics.RecordException("SendBoardParameters", commandException);
                ShowLargeMessage("设置参数", commandException.Message);
            }
        }

        /// <summary>Click handler of "设置选中参数".</summary>
        private void SendSelectedBoardParameters(object sender, EventArgs e) { _sendSelectedParameters_Click(sender, e); }

        /// <summary>A parameter the table does not show: a blank name or a hidden row.</summary>
        private bool IsHiddenBoardParameter(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return true;
            DataGridViewRow row = FindBoardParameterRow(name);
            return row != null && !row.Visible;
        }

        /// <summary>Enter in a Value cell: save the value, and send it too while S is held.</summary>
        private void HandleParameterEnter(bool send) { CommitCurrentBoardParameter(send); }

        /// <summary>Shows the PWM display names already stored in pwmDisplayNames and the editors.</summary>
        private void ApplyPwmDisplayNames() { OnApplyPwmDisplayNamesClick(null, EventArgs.Empty); }

        // ---- Closing ----

        /// <summary>Ends every neural-network data collection, writing its metadata.</summary>
        private void ReleaseCollectionSession() { NnStopAllCollections(true); }

        /// <summary>Writes the user's settings (naming, parameters, channel names, display choices).</summary>
        private void SaveUserData() { SaveNamingSettings(); }

        /// <summary>
        /// The next start reads "StartupAnimation" and "LightTheme" from the settings file before
        /// any window exists (StartupAnimationSession.Preference) to decide whether and in which
        /// theme the intro runs. They are written when the file does not hold the current
        /// choices or the theme changed since this intro.
        /// </summary>
        private void SaveStartupAnimationConfiguration(StartupAnimationSession session)
        {
            bool enabled = startupAnimationBox.Checked, light = lightThemeActive;
            if (session.Light == light
                && StartupAnimationSession.Preference(namingConfigPath, "StartupAnimation", !enabled) == enabled
                && StartupAnimationSession.Preference(namingConfigPath, "LightTheme", !light) == light) return;
            SaveNamingSettings();
        }
    }

    internal static class StationTaskTimeout
    {
        /// <summary>
        /// The task's result, or TimeoutException when it has not finished in time (the .NET
        /// Framework Task has no WaitAsync of its own).
        /// </summary>
        internal static async Task<T> WaitAsync<T>(this Task<T> task, TimeSpan timeout)
        {
            if (task != await Task.WhenAny(task, Task.Delay(timeout)).ConfigureAwait(false)) throw new TimeoutException();
            return await task.ConfigureAwait(false);
        }
    }
}
