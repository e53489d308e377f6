/*
 * Manages the alert-threshold template, checks live telemetry against those thresholds, and keeps
 * the connection and header status labels up to date. A template is parsed, validated and applied
 * in one step, and the same text is used for import, export and the saved copy. Alert checks run
 * on a throttled cadence and share frame-rate counters with the template code, which resets them.
 * The serial port life cycle lives here too: quick scanning, owner diagnostics, swapping a newly
 * opened port into `serial` under `serialCommandLock`, and closing discarded candidates. Bluetooth
 * port directions are read from the registry, and small helpers save NumericUpDown values as
 * comma-separated invariant-culture text and restore them with clamping.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace WaterRocketGroundStation
{
    public partial class MainFormV2 : StationForm
    {
        /// <summary>
        /// Works all-or-nothing: every line is parsed and the whole set is range-checked before any
        /// field is written, so a false return leaves the current thresholds untouched and `error`
        /// holds the reason.
        /// </summary>
        private bool TryApplyAlertTemplate(IEnumerable<string> source, out string error)
        {
            error = "";
            // Lines are trimmed, and blank lines or lines starting with '#' are dropped, so
            // exported comment lines do not count; a null source becomes an empty array and fails
            // the header check below.
            var lines = source == null ? new string[0] : source.Select(x => (x ?? "").Trim()).Where(x => x.Length > 0 && !x.StartsWith("#")).ToArray();
            if (lines.Length == 0 || !string.Equals(lines[0], "WRGS-ALERT-TEMPLATE 1", StringComparison.OrdinalIgnoreCase))
            {
                error = "文件首行必须是 WRGS-ALERT-TEMPLATE 1。"; return false;
            }
            var values = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            foreach (string line in lines.Skip(1))
            {
                // `idx <= 0` rejects lines with no '=' as well as lines with an empty key such as
                // "=5". Values are parsed with the invariant culture, so "1.5" works in any
                // locale; NaN and Infinity are refused because they would break every later
                // comparison.
                int idx = line.IndexOf('=');
                double value;
                if (idx <= 0 || !double.TryParse(line.Substring(idx + 1).Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value) || double.IsNaN(value) || double.IsInfinity(value))
                {
                    error = "无法解析模板行：" + line; return false;
                }
                // Keys are case-insensitive. If a key appears twice, the later line wins. Unknown
                // keys are stored but never read, so they are ignored without error.
                values[line.Substring(0, idx).Trim()] = value;
            }
            // The fallback is the current field value, so a partial template changes only the keys
            // it lists; for example, a file with just LINK_LOSS_MS=2000 changes the link-loss time
            // and keeps every other threshold.
            Func<string, double, double> valueOf = (key, fallback) => values.ContainsKey(key) ? values[key] : fallback;
            double link = valueOf("LINK_LOSS_MS", alertLinkLossMs), frame = valueOf("FRAME_WINDOW_MS", alertFrameWindowMs), rate = valueOf("MIN_FRAME_RATE_HZ", alertMinimumFrameRateHz);
            double ang = valueOf("ANGLE_MAX_DEG", alertAngleMaximum), spd = valueOf("RATE_MAX_DPS", alertRateMaximum), acc = valueOf("ACCEL_MAX", alertAccelerationMaximum);
            double pmin = valueOf("PWM_MIN_US", alertPwmMinimum), pmax = valueOf("PWM_MAX_US", alertPwmMaximum), mmin = valueOf("MAG_MIN_LSB", alertMagMinimum), mmax = valueOf("MAG_MAX_LSB", alertMagMaximum);
            double repeat = valueOf("REPEAT_SUPPRESS_MS", alertRepeatSuppressMs), normal = valueOf("NORMAL_WINDOW_MS", alertNormalWindowMs);
            // The accepted ranges are: link at least 100, frame window at least 250, rate, angle,
            // angular-rate and acceleration limits above 0, PWM minimum at least 0 and below the
            // maximum, and magnetometer maximum above its minimum. Repeat and normal windows may
            // be 0. For example, PWM_MIN_US=2000 with PWM_MAX_US=1000 is rejected.
            if (link < 100 || frame < 250 || rate <= 0 || ang <= 0 || spd <= 0 || acc <= 0 || pmin < 0 || pmax <= pmin || mmax <= mmin || repeat < 0 || normal < 0)
            {
                error = "模板范围无效：所有上限和时间必须为正，且 PWM_MAX_US、MAG_MAX_LSB 必须大于对应下限。"; return false;
            }
            alertLinkLossMs = link; alertFrameWindowMs = frame; alertMinimumFrameRateHz = rate; alertAngleMaximum = ang; alertRateMaximum = spd;
            alertAccelerationMaximum = acc; alertPwmMinimum = pmin; alertPwmMaximum = pmax; alertMagMinimum = mmin; alertMagMaximum = mmax;
            // The saved template is rebuilt from the applied fields rather than the raw file.
            // Clearing `lastAlertTimes` restarts repeat suppression. Setting the frame-rate check
            // to -1 makes the next evaluation start a fresh window instead of measuring across the
            // old one.
            alertRepeatSuppressMs = repeat; alertNormalWindowMs = normal; savedAlertTemplate = CurrentAlertTemplateText(); lastAlertTimes.Clear(); lastFrameRateCheckMs = -1;
            return true;
        }

        /// <summary>
        /// Reads the file as UTF-8. On success the settings are persisted through
        /// SaveNamingSettings. A parse failure comes back through `error`; file I/O exceptions are
        /// logged and shown by the catch block.
        /// </summary>
        private void ImportAlertTemplate(object sender, EventArgs e)
        {
            var open = new OpenFileDialog { Filter = "地面站告警模板|*.wralert|文本文件|*.txt", Title = "导入告警阈值模板" };
            if (open.ShowDialog() != DialogResult.OK) { return; }
            try
            {
                string error;
                if (!TryApplyAlertTemplate(File.ReadAllLines(open.FileName, System.Text.Encoding.UTF8), out error)) { ShowLargeMessage("导入告警模板", error); return; }
                SaveNamingSettings(); ShowSuccessNotice("告警模板已导入。新阈值只影响告警判断，不影响串口接收与正常回传。 ");
            }
            catch (Exception error) { StationDiagnostics.RecordException("ImportAlertTemplate", error); ShowLargeMessage("导入告警模板", error.Message); }
        }

        /// <summary>
        /// The suggested file name carries a local timestamp, and the content is the text of the
        /// thresholds currently in force.
        /// </summary>
        private void ExportAlertTemplate(object sender, EventArgs e)
        {
            var save = new SaveFileDialog { Filter = "地面站告警模板|*.wralert", FileName = "告警模板_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".wralert" };
            if (save.ShowDialog() != DialogResult.OK) { return; }
            // `UTF8Encoding(false)` writes no byte-order mark. The trailing newline ends the last
            // line; the import path reads the file back as UTF-8.
            File.WriteAllText(save.FileName, CurrentAlertTemplateText() + Environment.NewLine, new System.Text.UTF8Encoding(false));
            ShowSuccessNotice("已导出带逐项注释的告警模板。它是 UTF-8 文本，无需编译；编辑后从程序设置重新导入即可。 ");
        }

        /// <summary>
        /// Writes a fixed Markdown guide. Its content is a constant and does not depend on any
        /// current state.
        /// </summary>
        private void ExportAnalysisFormulaGuide(object sender, EventArgs e)
        {
            var save = new SaveFileDialog { Filter = "Markdown 文档|*.md", FileName = "数据分析公式与编译说明.md" };
            if (save.ShowDialog() != DialogResult.OK) { return; }
            const string text = "# 数据分析公式与编译说明\r\n\r\n## 当前计算来源\r\n\r\n角度误差：自稳模式使用 0-实际角；制导模式使用期望角-实际角。角速度和加速度直接使用回传数据。最大执行机构量与饱和时长只使用四路 PWM 回传，不再使用软件内部 Servo/Control 值。\r\n\r\nRMSE = sqrt(sum(e²)/N)；IAE = sum(|e|·Δt)；ISE = sum(e²·Δt)；幅值 = max(|x|)；稳态值 = 末尾 10% 有效数据平均值。PWM 偏差 = max(|PWM回传-PWM中心|)，中心值来自在线调参表；PWM 饱和时长按告警模板的 PWM_MIN_US/PWM_MAX_US 累计。\r\n\r\n## 所有者编译渠道\r\n\r\n计算公式属于桌面端可信代码，不接收外部任意代码，避免公开版 EXE 执行未审查脚本。所有者在源码 `代码/GroundStationV2.cs` 的 `FillMetrics`、`CalculateGuidedMetric` 和 `ApplyPwmFeedbackMetric` 中修改公式，然后在项目根目录运行：\r\n\r\n```powershell\r\n.\\代码\\build.ps1 -OutputPath .\\水上火箭地面站-v1.33.exe\r\n.\\代码\\test-v132.ps1 -ExePath .\\水上火箭地面站-v1.33.exe -ReportPath .\\v1.33自动测试报告.txt\r\n```\r\n\r\n公开网站发布包不包含 C# 源码和编译入口，因此普通下载用户不能替换公式或重新编译；只有持有本地源码的维护者可以修改。\r\n";
            File.WriteAllText(save.FileName, text, new System.Text.UTF8Encoding(false)); ShowSuccessNotice("数据分析公式与所有者编译说明已导出。 ");
        }

        /// <summary>
        /// `now` is a millisecond timestamp. The auto-reconnect check runs before the enable and
        /// throttle checks, so recovery still happens while alerts are switched off or skipped by
        /// the 250 ms throttle.
        /// </summary>
        private void EvaluateTelemetryAlerts(long now)
        {
            // Recovery waits for max(3000, link loss + 1000) ms of silence: a link loss of 1500
            // gives 3000, and 4000 gives 5000. It needs telemetry received since the manual
            // connect, so a port that never produced data is not recovered, and
            // `reconnectScheduled` stops a second schedule.
            if (autoReconnectBox.Checked && serial.IsOpen && receivedTelemetrySinceManualConnect && lastSampleArrivalMs >= 0 && !reconnectScheduled && now - lastSampleArrivalMs > Math.Max(3000, alertLinkLossMs + 1000))
            {
                ScheduleSerialRecovery(serial, "板端断电或遥测长时间中断");
            }
            if (!alertsEnabledBox.Checked) { topAlertStatus.Text = "告警\r\n关闭"; topAlertStatus.ForeColor = Color.Silver; return; }
            // Limits evaluation to at most once per 250 ms. The timestamp is updated only after
            // this check passes.
            if (now - lastAlertEvaluationMs < 250) { return; }
            lastAlertEvaluationMs = now;
            if (serial.IsOpen && lastSampleArrivalMs >= 0 && now - lastSampleArrivalMs > alertLinkLossMs)
            {
                RaiseAlert("LINK_LOSS", "故障", "遥测失联超过 " + (alertLinkLossMs / 1000.0).ToString("0.###") + " 秒", now);
            }
            // After a reset (-1) the first call only records a baseline; the rate is measured on a
            // later call once the frame window has passed.
            if (lastFrameRateCheckMs < 0) { lastFrameRateCheckMs = now; lastFrameRateCount = parser.ValidFrames; }
            else if (now - lastFrameRateCheckMs >= alertFrameWindowMs)
            {
                // Rate is the new valid frames × 1000 / elapsed ms, with elapsed floored at 1 to
                // avoid dividing by zero; 45 frames over 1500 ms gives 30 Hz. Zero frames gives a
                // rate of 0, which this check skips.
                double actualRate = (parser.ValidFrames - lastFrameRateCount) * 1000.0 / Math.Max(1, now - lastFrameRateCheckMs);
                if (serial.IsOpen && actualRate > 0 && actualRate < alertMinimumFrameRateHz) { RaiseAlert("LOW_FRAME_RATE", "警告", "有效帧率偏低 " + actualRate.ToString("0.0") + " Hz", now); }
                lastFrameRateCheckMs = now; lastFrameRateCount = parser.ValidFrames;
            }
            Sample sample = latestSample;
            if (sample == null) { return; }
            // Fires if any single axis of angle, angular rate or acceleration has an absolute
            // value above its limit.
            if (sample.Angle.Any(v => Math.Abs(v) > alertAngleMaximum) || sample.Rate.Any(v => Math.Abs(v) > alertRateMaximum) || sample.Acceleration.Any(v => Math.Abs(v) > alertAccelerationMaximum))
            { RaiseAlert("SENSOR_RANGE", "故障", "传感器数值超出模板范围", now); }
            // The PWM and magnetometer checks run only when the protocol profile includes those
            // fields; any one PWM channel outside [min, max] raises the alert.
            if (ProtocolProfile.IncludePwmMag && sample.Pwm.Any(v => v < alertPwmMinimum || v > alertPwmMaximum)) { RaiseAlert("PWM_SATURATION", "警告", "PWM 接近模板限幅", now); }
            if (ProtocolProfile.IncludePwmMag)
            {
                // Euclidean magnitude of the magnetometer vector, for example (300, 400, 0) gives
                // 500. A magnitude of exactly 0 (all axes zero) is skipped rather than flagged.
                double magMagnitude = Math.Sqrt(sample.Mag.Sum(v => v * v));
                if (magMagnitude > 0 && (magMagnitude < alertMagMinimum || magMagnitude > alertMagMaximum)) { RaiseAlert("MAG_RANGE", "警告", "磁场强度异常 " + magMagnitude.ToString("0") + " LSB", now); }
            }
            // Removes active alerts older than the repeat-suppress window. The keys are copied
            // with ToArray first so the dictionary is not changed while it is being enumerated.
            foreach (string key in activeAlertTimes.Where(x => now - x.Value >= alertRepeatSuppressMs).Select(x => x.Key).ToArray()) { activeAlertTimes.Remove(key); }
            // The header returns to "normal" only when no alert is active and a sample arrived
            // within the normal window; otherwise the label is left as it was.
            if (activeAlertTimes.Count == 0 && now - lastSampleArrivalMs < alertNormalWindowMs)
            {
                topAlertStatus.Text = "告警\r\n正常"; topAlertStatus.ForeColor = Color.FromArgb(98, 177, 126);
            }
        }

        /// <summary>
        /// Besides setting the labels, this classifies the status text by substring to choose the
        /// connect button's visual state and the header link text.
        /// </summary>
        private void SetConnectionUi(string status, Color color, string detail, string buttonText, Color buttonColor)
        {
            connectionState.Text = status;
            connectionState.ForeColor = color;
            serialDetail.Text = detail;
            serialDetail.ForeColor = color;
            // While a reconnect is pending the button always offers cancel and stays enabled,
            // whatever `buttonText` the caller passed.
            connectButton.Text = reconnectScheduled ? "取消重连" : buttonText;
            // The suffix is appended only when the detail text lacks it, so repeated calls do not
            // stack it.
            if (reconnectScheduled && detail.IndexOf("自动重连", StringComparison.Ordinal) < 0) { serialDetail.Text = detail + "；自动重连中"; }
            if (reconnectScheduled) { connectButton.Enabled = true; }
            bool active = status.IndexOf("已连接", StringComparison.OrdinalIgnoreCase) >= 0 || status.IndexOf("已打开", StringComparison.OrdinalIgnoreCase) >= 0 || status.IndexOf("正常接收", StringComparison.OrdinalIgnoreCase) >= 0;
            // Checked in priority order: positive (active and without "无 ANO"), busy, danger,
            // warning, then normal. For example, "● 串口已打开\nCOM3 · 等待 ANO" matches "已打开" and lacks
            // "无 ANO", so it is positive.
            string status2 = active && status.IndexOf("无 ANO", StringComparison.OrdinalIgnoreCase) < 0 ? "positive" : status.IndexOf("连接中", StringComparison.OrdinalIgnoreCase) >= 0 || status.IndexOf("正在", StringComparison.OrdinalIgnoreCase) >= 0 ? "busy" : status.IndexOf("失败", StringComparison.OrdinalIgnoreCase) >= 0 || status.IndexOf("超时", StringComparison.OrdinalIgnoreCase) >= 0 || status.IndexOf("暂未", StringComparison.OrdinalIgnoreCase) >= 0 ? "danger" : status.IndexOf("无 ANO", StringComparison.OrdinalIgnoreCase) >= 0 ? "warning" : "normal";
            SetButtonState(connectButton, status2);
            bool disconnectedState = status.IndexOf("已断开连接", StringComparison.OrdinalIgnoreCase) >= 0;
            // The real port name is shown only in an active state; otherwise the generic "飞控"
            // label is used.
            string connectedPort = active && !string.IsNullOrWhiteSpace(serial.PortName) ? serial.PortName : "飞控";
            topLinkStatus.Text = active ? "连接对象\r\n" + connectedPort + " 就绪" : status.IndexOf("连接中", StringComparison.OrdinalIgnoreCase) >= 0 || status.IndexOf("正在切换", StringComparison.OrdinalIgnoreCase) >= 0 ? "连接对象\r\n连接中" : (disconnectedState ? "连接对象\r\n已断开" : "连接对象\r\n未连接");
            topLinkStatus.ForeColor = color;
        }

        private void UpdatePersistentHeader()
        {
            // While diagnostics cannot confirm program integrity, the alert label is overwritten
            // with a pending-check warning.
            if (StationDiagnostics.IntegrityUnknown)
            {
                topAlertStatus.Text = "程序异常\r\n状态待确认";
                topAlertStatus.ForeColor = Color.OrangeRed;
            }
            // The CSV failure text shows only while CSV is not recording, so starting a new
            // recording replaces it with the normal status.
            string record = !string.IsNullOrEmpty(csvRecordingFailure) && !csvRecording ? "CSV 记录失败" : (csvRecording && cameraRecording ? "CSV + 录像" : (csvRecording ? "CSV 记录中" : (cameraRecording ? "录像中" : "空闲")));
            topRecordStatus.Text = "记录状态\r\n" + record;
            topRecordStatus.ForeColor = !string.IsNullOrEmpty(csvRecordingFailure) && !csvRecording ? Color.OrangeRed : (csvRecording || cameraRecording ? ThemePalette.WarnDark : Color.Silver);
            // "Historical" is shown only when historical data is being viewed on a page other than
            // the monitoring page.
            topDataMode.Text = "数据模式\r\n" + ((viewingHistoricalData && currentPageName != "监测模式") ? "历史" : "实时");
            topDataMode.ForeColor = (viewingHistoricalData && currentPageName != "监测模式") ? ThemePalette.WarnDark : ThemePalette.SuccessDark;
        }

        private void QuickScanComPorts(object sender, EventArgs e)
        {
            // Scanning is refused in custom-protocol mode, with a non-positive or non-numeric baud
            // rate, or while a connect, reconnect or parameter send is in progress.
            if (ProtocolProfile.Custom != null) { ShowLargeMessage("快速扫描", "自定义解析模式请手动选择串口并连接；当前快速扫描按内置ANO格式识别，不能据此判断自定义设备是否可用。"); return; }
            int baud;
            if (!int.TryParse(baudBox.Text.Trim(), out baud) || baud <= 0) { ShowLargeMessage("快速扫描", "请先填写有效波特率。"); return; }
            if (connectionAttempting || reconnectScheduled || parameterSendBusy) { ShowLargeMessage("快速扫描", "正在连接、重连或发送参数，请完成后再扫描。"); return; }
            try
            {
                bool wasOpen = serial.IsOpen;
                // Passes the typed port, the saved port and the currently open port (null if none)
                // so OrderPorts can rank and filter the candidates.
                string[] ports = QuickComProbe.OrderPorts(SerialPort.GetPortNames(), portBox.Text.Trim(), savedPort, wasOpen ? serial.PortName : null);
                if (ports.Length == 0) { ShowLargeMessage("快速扫描", "没有可检测的端口；当前已连接端口会跳过。请检查设备并刷新端口。"); return; }
                using (var scanner = new QuickComScanForm(ports, baud, wasOpen))
                {
                    ApplyThemeToControl(scanner, lightThemeActive); scanner.SetTheme(lightThemeActive);
                    // Closing the dialog without OK, or with no port chosen, leaves the port box
                    // and connection unchanged.
                    if (scanner.ShowDialog(this) != DialogResult.OK || string.IsNullOrEmpty(scanner.SelectedPort)) { return; }
                    portBox.Text = scanner.SelectedPort;
                    // 只在“检测开始时就没有连接”的情况下按所选端口直接连接。若扫描时已连接某端口，
                    // 仍走普通选择/重连策略，不打断当前会话。
                    if (!wasOpen && !serial.IsOpen && !connectionAttempting && !reconnectScheduled) { ToggleConnection(connectButton, EventArgs.Empty); }
                }
            }
            catch (Exception ex) { StationDiagnostics.RecordException("QuickScanComPorts", ex); ShowLargeMessage("快速扫描", "无法完成扫描：" + ex.Message); }
        }

        private async void QueryComPortOwner(object sender, EventArgs e)
        {
            // Holding Shift while clicking the control labelled "端口诊断" shows a quick local summary
            // instead of running the owner query.
            bool quickMode = ModifierKeys == Keys.Shift && sender is Control && ((Control)sender).Text == "端口诊断";
            if (quickMode)
            {
                string portsText = string.Join(", ", SerialPort.GetPortNames());
                var diagnostic = DeviceIdentityResolver.ResolveCurrentState(serial, portBox.Text, Device.LastIdentityPortName, Device.LastDeviceIdentity);
                ShowLargeMessage("端口诊断", "当前端口：" + portBox.Text.Trim() + Environment.NewLine + "识别结果：" + DeviceIdentityResolver.DescribeDecision(diagnostic) + Environment.NewLine + Environment.NewLine + "系统可见端口：" + (string.IsNullOrWhiteSpace(portsText) ? "无" : portsText) + Environment.NewLine + "只有目标端口不可见或无权限时，继续使用原有串口 owner 详情排查。");
                return;
            }
            string port = portBox.Text.Trim(); if (string.IsNullOrWhiteSpace(port)) { ShowLargeMessage("查询占用程序", "请先填写有效的 COM 端口编号。"); return; }
            // Awaiting the query keeps the UI responsive; `async void` is used because this is an
            // event handler.
            var query = await PortOwnershipResolver.QueryAsync(port);
            // If system tools lack permission, the user is offered the detailed query path instead
            // of a partial result.
            if (query.PermissionDenied) { if (MessageBox.Show(this, "本次系统工具权限受限。是否在组件化终端主窗口“系统工具”页重新查询？", "查询占用程序", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes) { QueryComPortOwnerDetailed(sender, EventArgs.Empty); } return; }
            ShowLargeMessage("查询占用程序", PortOwnershipResolver.Format(query));
        }

        private string FriendlySerialError(Exception error, string port)
        {
            // AggregateException is unwrapped to its base exception so that the type tests below
            // see the real failure.
            Exception potentialAggregate = error as AggregateException;
            Exception aggregate = potentialAggregate == null ? error : potentialAggregate.GetBaseException();
            // Checked before IOException; an AggregateException wrapping
            // UnauthorizedAccessException therefore still yields the "in use or no permission"
            // text.
            if (aggregate is UnauthorizedAccessException) { return port + " 无法访问，可能被其他程序占用或权限不足；可点击“查询占用程序”检查。"; }
            if (aggregate is IOException) { return port + " 无法建立蓝牙串口链路：" + aggregate.Message; }
            // ArgumentException also covers its subclasses such as ArgumentOutOfRangeException,
            // for example a baud rate the driver refuses.
            if (aggregate is ArgumentException || aggregate is FormatException || aggregate is OverflowException) { return "端口号或波特率无效"; }
            return port + " 打开失败：" + aggregate.Message;
        }

        /// <summary>
        /// Handlers are detached first so a discarded port raises no more events into the form. The
        /// port is closed under `serialCommandLock` so it cannot close in the middle of a locked
        /// command, and close or dispose exceptions are swallowed.
        /// </summary>
        private void DisposeSerialCandidate(SerialPort candidate)
        {
            if (candidate == null) { return; }
            candidate.DataReceived -= SerialData; candidate.ErrorReceived -= SerialError;
            bool lockTaken = false;
            // The `lockTaken` pattern releases the monitor only if Enter actually acquired it.
            try { System.Threading.Monitor.Enter(serialCommandLock, ref lockTaken); try { if (candidate.IsOpen) { candidate.Close(); } } catch { } }
            finally { if (lockTaken) { System.Threading.Monitor.Exit(serialCommandLock); } }
            try { candidate.Dispose(); } catch { }
        }

        /// <summary>
        /// Creates an unopened port already wired to the handlers, so `serial` can hold a port
        /// object before any connection and ActivateSerialCandidate can detach its handlers
        /// uniformly.
        /// </summary>
        private SerialPort CreateSerialPlaceholder()
        {
            SerialPort placeholder = new SerialPort();
            placeholder.DataReceived += SerialData;
            placeholder.ErrorReceived += SerialError;
            return placeholder;
        }

        private void ActivateSerialCandidate(SerialPort candidate, string portName, int attempt)
        {
            // A candidate from a superseded attempt (the id changed) or one arriving while the
            // form closes is disposed instead of installed.
            if (formClosing || attempt != connectionAttemptId) { DisposeSerialCandidate(candidate); return; }
            bool lockTaken = false;
            try
            {
                // The old port is detached and disposed, and the new one installed, inside the
                // lock, so code holding the lock sees either the old or the new port and never a
                // half swap. `serialGeneration` is bumped so the change can be detected.
                System.Threading.Monitor.Enter(serialCommandLock, ref lockTaken);
                try { serial.DataReceived -= SerialData; serial.ErrorReceived -= SerialError; serial.Dispose(); } catch { }
                serial = candidate; serialGeneration++;
            }
            finally { if (lockTaken) { System.Threading.Monitor.Exit(serialCommandLock); } }
            // The event pump is attached only after `serial` points at the candidate.
            SerialEventPump.Attach(candidate);
            SetConnectionUi("● 串口已打开\n" + portName + " · 等待 ANO", Color.FromArgb(0, 150, 190), "状态：COM 已成功打开，正在等待 ANO 帧", "断开 " + portName, Color.FromArgb(0, 126, 160));
            // Snapshots the valid-frame count. A one-shot 400 ms WinForms timer then updates the
            // signal status only if this candidate is still the open port and no new valid frame
            // arrived.
            int before = parser.ValidFrames;
            var verify = new Timer { Interval = 400 };
            verify.Tick += delegate
            {
                verify.Stop(); verify.Dispose();
                if (serial == candidate && serial.IsOpen && parser.ValidFrames == before) { UpdateSerialSignalStatus(uiRefreshClock.ElapsedMilliseconds, parser.ValidFrames, parser.BadFrames); }
            };
            verify.Start();
        }

        private Dictionary<string, bool> DetectBluetoothPortDirections()
        {
            // Maps a COM name, case-insensitively, to true for outgoing or false for incoming. Any
            // registry failure is swallowed, so the result may be empty or partial; a port listed
            // under both kinds keeps the last assignment.
            var result = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using (var root = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Enum\\BTHENUM"))
                {
                    if (root == null) { return result; }
                    foreach (string deviceId in root.GetSubKeyNames())
                    {
                        // Direction is decided only by which of the two marker substrings the
                        // device ID contains; IDs with neither are skipped.
                        bool outgoing = deviceId.IndexOf("LOCALMFG&0002", StringComparison.OrdinalIgnoreCase) >= 0;
                        bool incoming = deviceId.IndexOf("LOCALMFG&0000", StringComparison.OrdinalIgnoreCase) >= 0;
                        if (!outgoing && !incoming) { continue; }
                        using (var device = root.OpenSubKey(deviceId))
                        {
                            if (device == null) { continue; }
                            foreach (string instanceId in device.GetSubKeyNames())
                            using (var parameters = device.OpenSubKey(instanceId + "\\Device Parameters"))
                            {
                                string port = parameters == null ? null : parameters.GetValue("PortName") as string;
                                if (!string.IsNullOrWhiteSpace(port)) { result[port] = outgoing; }
                            }
                        }
                    }
                }
            }
            catch { }
            return result;
        }

        private void UpdatePortHint()
        {
            string port = portBox.Text.Trim();
            // The pending-reconnect and connecting states take priority and leave the rest of the
            // hint untouched.
            if (reconnectScheduled) { connectButton.Text = "取消重连"; return; }
            if (connectionAttempting) { return; }
            if (serial.IsOpen)
            {
                // When the typed port differs from the open one, the button offers a direct switch
                // and shows the busy state.
                if (!string.IsNullOrWhiteSpace(port) && !string.Equals(serial.PortName, port, StringComparison.OrdinalIgnoreCase))
                {
                    serialDetail.Text = "状态：当前连接 " + serial.PortName + "；点击按钮可直接切换到 " + port;
                    serialDetail.ForeColor = Color.DeepSkyBlue;
                    connectButton.Text = "切换至 " + port;
                    SetButtonState(connectButton, "busy");
                }
                else
                {
                    connectButton.Text = "断开 " + serial.PortName;
                    SetButtonState(connectButton, "positive");
                }
                return;
            }
            bool outgoing;
            // A port missing from the Bluetooth map is reported as an ordinary port or of unknown
            // direction.
            if (bluetoothOutgoingPorts.TryGetValue(port, out outgoing))
            {
                serialDetail.Text = outgoing ? "状态：" + port + " 是蓝牙传出端口（推荐连接）" : "状态：" + port + " 是蓝牙传入端口（通常不能主动连接）";
                serialDetail.ForeColor = outgoing ? Color.FromArgb(0, 150, 100) : Color.DarkOrange;
            }
            else
            {
                serialDetail.Text = "状态：" + port + "（普通串口或方向未知）";
                serialDetail.ForeColor = Color.Silver;
            }
        }

        /// <summary>
        /// Invariant culture with up to three decimals and no trailing zeros: 1.5000 gives "1.5"
        /// and 2 gives "2".
        /// </summary>
        private string V(decimal value) { return value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture); }

        private string ConfigValue(string[] lines, string key)
        {
            // The '=' is part of the prefix, so key "KP" matches "KP=1" but not "KPX=1". The first
            // matching line wins, and null means the key is absent.
            string prefix = key + "=";
            string line = lines.FirstOrDefault(x => x.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
            return line == null ? null : line.Substring(prefix.Length).Trim();
        }

        private string DecodeConfigText(string value, string fallback)
        {
            // The value is Base64-encoded UTF-8; null, empty or invalid Base64 all yield
            // `fallback`.
            try { return string.IsNullOrEmpty(value) ? fallback : System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(value)); }
            catch { return fallback; }
        }
        /// <summary>
        /// Values are matched to controls by position. A missing or unparsable item leaves that
        /// control unchanged, and parsed values are clamped to the control's range: with range
        /// 0–10, "1.5,abc,12" sets 1.5, skips the second control and sets 10.
        /// </summary>
        private void RestoreValues(string[] lines, string key, params NumericUpDown[] controls)
        {
            string value = ConfigValue(lines, key);
            if (string.IsNullOrWhiteSpace(value)) { return; }
            string[] parts = value.Split(',');
            int index = 0;
            foreach (NumericUpDown control in controls)
            {
                decimal parsed;
                if (index < parts.Length && decimal.TryParse(parts[index], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out parsed))
                { control.Value = Math.Max(control.Minimum, Math.Min(control.Maximum, parsed)); }
                ++index;
            }
        }
        /// <summary>
        /// Produces the comma-separated text that RestoreValues reads back, keeping the same
        /// control order.
        /// </summary>
        private string Values(params NumericUpDown[] controls) { return string.Join(",", controls.Select(x => V(x.Value))); }
    }
}
