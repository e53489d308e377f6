/*
 * Sends board parameter edits from the parameter grid as a paced series of SET commands, and
 * handles the serial connect and port-owner query buttons. Both parameter entry points commit the
 * grid edit and check the board channel. They then bracket SendBoardParameterCommands with
 * BeginParameterSend and EndParameterSend. Sending checks serialGeneration and
 * parameterSendCancelRequested, which the connect handler raises, so a reconnect stops a send in
 * flight. Connecting opens the new port on a background task and activates it on the UI thread
 * only if its attempt number is still the latest.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;

namespace WaterRocketGroundStation
{
    public partial class MainFormV2 : StationForm
    {
        /// <summary>
        /// Sends all selected rows in one batch. Any exception, including the IOException raised
        /// when a command fails to go out, ends here as a message and a diagnostics record.
        /// </summary>
        private async void _sendSelectedParameters_Click(object sender, EventArgs e)
        {
            try
            {
                // EndEdit returns false when the pending cell value is rejected, so nothing is
                // sent with a half-committed value.
                if (!boardParameterGrid.EndEdit())
                    return;
                var rows = SelectedBoardParameterRows();
                if (rows.Count == 0)
                {
                    ShowLargeMessage("设置参数", "请先选择至少一个参数。");
                    return;
                }
                // The message depends on whether the port is open. An open port whose parameter
                // channel is unconfirmed needs a parameter read or valid telemetry first.
                if (!BoardParameterCommandAvailable())
                {
                    ShowLargeMessage(
                        "无法设置参数",
                        serial.IsOpen
                            ? "串口已经打开，但尚未确认板端参数通道。请先点击“读取参数”，或等待收到有效遥测/参数回传后再设置。"
                            : "当前没有可用的板端参数通道。请先连接串口；若使用外部通讯软件，请先让它连接板端并完成协议识别。");
                    commandState.Text = "参数未发送：板端参数通道未连接";
                    commandState.ForeColor = Color.Orange;
                    return;
                }
                // A false return means the send guard is held. EndParameterSend in the finally
                // below releases it even when sending throws.
                if (!BeginParameterSend("设置选中参数"))
                    return;
                try
                {
                    SyncNamingParameters(rows);
                    await SendBoardParameterCommands(
                        BuildAllBoardParameterCommands(rows),
                        "选中的 " + rows.Count + " 项参数");
                }
                finally { EndParameterSend(); }
            }
            catch (Exception commandException)
            {
                StationDiagnostics.RecordException("BoardParameterCommandAvailable", commandException);
                ShowLargeMessage("设置参数", commandException.Message);
            }
        }
        /// <summary>
        /// Commits the current row and, when send is true, also sends it. It then moves editing to
        /// the next row's Value cell so values can be entered one after another with Enter.
        /// </summary>
        private async void CommitCurrentBoardParameter(bool send)
        {
            if (parameterSendBusy || boardParameterGrid.CurrentRow == null)
                return;
            var row = boardParameterGrid.CurrentRow;
            // For 600 ms after this method moves to a row, that row is not committed again while
            // unedited, so an extra Enter does not resend it and skip ahead.
            if (row == parameterEnterDestination && !boardParameterGrid.IsCurrentCellDirty &&
                parameterSetClock.ElapsedMilliseconds - lastParameterEnterMs < 600)
                return;
            try
            {
                if (!boardParameterGrid.EndEdit()) return;
                // The value is applied and saved before the channel check, so it stays saved even
                // when it cannot be sent.
                BoardParameterAssignment(row);
                SaveNamingSettings();
                if (!send)
                {
                    commandState.Text = "参数值已保存，未发送";
                    commandState.ForeColor = Color.DeepSkyBlue;
                }
                else
                {
                    if (!BoardParameterCommandAvailable())
                    {
                        commandState.Text = "参数已保存，未发送：请先连接并确认板端参数通道";
                        commandState.ForeColor = Color.Orange;
                        return;
                    }
                    if (!BeginParameterSend("设置当前参数"))
                        return;
                    try
                    {
                        bool parameterSent = await SendBoardParameterCommands(
                            BuildAllBoardParameterCommands(new[] { row }),
                            "当前参数");
                        // A cancelled or aborted send leaves the cursor on this row instead of
                        // advancing.
                        if (!parameterSent)
                            return;
                    }
                    finally { EndParameterSend(); }
                    // The await may have let the form close or the grid be disabled, so the focus
                    // move is skipped then.
                    if (formClosing || IsDisposed || !boardParameterGrid.Enabled)
                        return;
                }
                // The row may have left the grid during the send, and its Index would then not
                // refer to this grid.
                if (row.DataGridView != boardParameterGrid)
                    return;
                // The last row maps to itself: with 5 rows, index 4 gives Math.Min(5, 4) = 4.
                int nextRow = Math.Min(row.Index + 1, boardParameterGrid.Rows.Count - 1);
                // These two values feed the repeat check at the top of this method.
                parameterEnterDestination = boardParameterGrid.Rows[nextRow];
                lastParameterEnterMs = parameterSetClock.ElapsedMilliseconds;
                boardParameterGrid.ClearSelection();
                boardParameterGrid.CurrentCell = boardParameterGrid.Rows[nextRow].Cells["Value"];
                boardParameterGrid.Focus();
                boardParameterGrid.BeginEdit(true);
                TextBox editor = boardParameterGrid.EditingControl as TextBox;
                if (editor != null) editor.SelectAll();
            }
            catch (Exception commandException)
            {
                StationDiagnostics.RecordException("BoardParameterCommandAvailable", commandException);
                commandState.Text = "参数未发送或未提交：" + commandException.Message;
                commandState.ForeColor = Color.OrangeRed;
            }
        }
        /// <summary>
        /// Sends each command separately and returns true only if all of them went out. It returns
        /// false on an empty list, a cancel request or a changed serial generation, and throws
        /// IOException when SendBoardCommand fails.
        /// </summary>
        private async Task<bool> SendBoardParameterCommands(List<string> commands, string description)
        {
            if (commands == null || commands.Count == 0)
            {
                ShowLargeMessage("设置参数", "没有可发送的参数命令。");
                return false;
            }
            // Captured so that a port change during any delay below stops the loop before it
            // writes to the new connection.
            int sendEpoch = serialGeneration;
            string sendModeLabel = "独立 SET，间隔 " + ParameterSetIntervalMs + " ms";
            commandState.ForeColor = Color.DeepSkyBlue;
            for (int idx = 0; idx < commands.Count; idx++)
            {
                // Keeps at least 500 ms between SETs, counted from lastParameterSetMs even across
                // calls. A SET 200 ms ago gives a 300 ms wait, and one 800 ms ago gives 0.
                int waitMs = (int)Math.Max(
                    0L,
                    500L - (parameterSetClock.ElapsedMilliseconds - lastParameterSetMs));
                if (waitMs > 0) await Task.Delay(waitMs);
                // Checked after the wait, since the connect handler may raise the flag while this
                // loop is delayed.
                if (parameterSendCancelRequested) { commandState.Text = "参数发送已中止（正在切换连接）";
                    commandState.ForeColor = Color.Orange; return false; }
                if (serialGeneration != sendEpoch)
                {
                    commandState.Text = "参数发送已中止：串口连接已切换";
                    commandState.ForeColor = Color.Orange;
                    return false;
                }
                if (!SendBoardCommand(commands[idx]))
                    throw new IOException("发送到第 " + (idx + 1) + " 条命令时中止：" + commands[idx]);
                lastParameterSetMs = parameterSetClock.ElapsedMilliseconds;
                commandState.Text = "正在以 " + sendModeLabel + " 方式发送参数（" + (idx + 1) + "/" + commands.Count + "）…";
                if (idx + 1 < commands.Count)
                    await Task.Delay(ParameterSetIntervalMs);
            }
            commandState.Text = description + "发送完成：共 " + commands.Count + " 条命令（" + sendModeLabel + "）";
            commandState.ForeColor = Color.LimeGreen;
            return true;
        }
        /// <summary>
        /// Finds out which process holds the chosen COM port by starting the ComPortOwnerQuery
        /// helper and waiting for it off the UI thread. The button stays disabled until the helper
        /// exits.
        /// </summary>
        private async void queryComPortOwner_btn_Click(object sender, EventArgs e)
        {
            string portName = portBox.Text.Trim().ToUpperInvariant();
            Button button = sender as Button;
            // After trimming and upper-casing, only COM followed by a number without a leading
            // zero passes, such as COM3 or COM12.
            if (!System.Text.RegularExpressions.Regex.IsMatch(portName, @"^COM[1-9][0-9]*$"))
            {
                ShowLargeMessage("查询占用程序", "请先选择有效的 COM 端口。");
                return;
            }
            // When this station holds the port itself, it reports its own process id without
            // starting the helper.
            if (serial.IsOpen && string.Equals(serial.PortName, portName, StringComparison.OrdinalIgnoreCase))
            {
                ShowLargeMessage(
                    "查询占用程序",
                    portName + " 当前由本地面站占用（PID " + Process.GetCurrentProcess().Id + "）。");
                return;
            }
            if (button != null) button.Enabled = false;
            try
            {
                using (Process helper = Process.Start(ComPortOwnerQuery.StartInfo(portName, false)))
                {
                    if (helper == null) throw new InvalidOperationException("未能启动查询程序。");
                    await StationDiagnostics.Run(() => helper.WaitForExit(), "QueryComPortOwner");
                }
            }
            catch (System.ComponentModel.Win32Exception w32Error)
            {
                // Code 1223 is reported as a declined administrator prompt; other start failures
                // show their own message.
                ShowLargeMessage("查询占用程序", w32Error.NativeErrorCode == 1223
                    ? "已取消管理员授权，未执行占用查询。串口连接与记录不受影响。" : "无法启动查询：" + w32Error.Message);
            }
            catch (Exception error)
            {
                StationDiagnostics.RecordException("QueryComPortOwner", error);
                ShowLargeMessage("查询占用程序", "无法完成查询：" + error.Message);
            }
            finally
            {
                if (button != null && !button.IsDisposed) button.Enabled = true;
            }
        }
        /// <summary>
        /// Toggles the connection. An open port is closed; otherwise the chosen port is validated,
        /// checked for an owner and opened in the background.
        /// </summary>
        private async void connect_btn_Click(object sender, EventArgs e)
        {
            String portName = portBox.Text.Trim().ToUpperInvariant();
            Button connectButton = sender as Button;
            // A click while the label shows a connection in progress is ignored.
            if (!serial.IsOpen && connectState.Text == "正在连接…")
                return;
            if (serial.IsOpen)
            { DisconnectSerial(); return; }
            if (connectButton != null) connectButton.Enabled = false;
            // Each attempt takes a new number. A completion whose number no longer matches
            // connectionAttemptId disposes its port instead of activating it.
            int attempt = ++connectionAttemptId;
            string selectedPort = portName;
            SerialPort candidate = null;
            Exception openError = null;
            // These early returns sit outside the try, so each one re-enables the button itself.
            if (string.IsNullOrEmpty(selectedPort))
            {
                ShowLargeMessage("连接失败", "请先在端口列表中选择一个 COM 端口（例如 COM3）。扬声器/耳机不能作为飞控串口连接。");
                if (connectButton != null) connectButton.Enabled = true;
                return;
            }
            if (!System.Text.RegularExpressions.Regex.IsMatch(selectedPort, @"^COM[1-9][0-9]*$"))
            {
                ShowLargeMessage("连接失败", "当前端口名不是 Windows COM 编号。请刷新后重新选择真正的 USB CDC/ST-Link 串口；音频设备、USB SERIAL CH340 和 ST-Link 控制口都不能作为本板链路。");
                if (connectButton != null) connectButton.Enabled = true;
                return;
            }
            // The name must still be among the ports Windows currently reports, compared
            // case-insensitively.
            String[] existingPorts = SerialPort.GetPortNames();
            if (!existingPorts.Any(name => string.Equals(name, portName, StringComparison.OrdinalIgnoreCase)))
            {
                ShowLargeMessage("端口不可用", "系统中已找不到 " + selectedPort + "。\n可能已拔出、被 ST-Link 重新枚举，或被其他程序释放后分配新编号；请点“刷新”后重新选择。");
                if (connectButton != null) connectButton.Enabled = true;
                return;
            }
            try
            {
                commandState.Text = "正在查询端口占用…";
                // Raising this flag stops a parameter send at its next check, before
                // serial_ref_clear hands back the previous port.
                parameterSendCancelRequested = true;
                SerialPort previous = serial_ref_clear();
                // Taken again after the previous port is released, so any pending completion from
                // an earlier attempt is discarded.
                attempt = ++connectionAttemptId;
                // If any owner is parsed from the result, a dialog is shown and the connect stops.
                byte[] owner = ComPortOwnerQuery.Run(selectedPort, previous == null);
                if (owner != null)
                {
                    var owners = ComPortOwnerQuery.Parse(owner);
                    if (owners.Count > 0)
                    { ShowComPortOwnerDialog(selectedPort, owners); return; }
                }
                if (previous != null)
                    await Task.Run(() => DisposeSerialCandidate(previous));
                // Fixed link settings: 115200 baud, no parity, 8 data bits, one stop bit, no
                // handshake.
                candidate = new SerialPort(portName, 115200, Parity.None, 8, StopBits.One);
                candidate.Handshake = Handshake.None; candidate.ReadTimeout=0;
                // Open runs on a background task. Its exception is stored in openError rather than
                // thrown, and the continuation reads it only after the task has finished.
                Task openTask = StationDiagnostics.Run(delegate
                {
                    try { candidate.Open(); }
                    catch (Exception ex) { StationDiagnostics.RecordException("OpenCandidateSerial", ex); openError = ex; }
                }, "OpenCandidateSerial");
                // The 2-second pause runs whether or not Open has returned. The finally then
                // re-enables the button, while activation still waits for the open task.
                await StationDiagnostics.Run(delegate { Thread.Sleep(2000); },
                                             "SerialSettlePause");
                // This continuation is not awaited and may run on a worker thread, so UI work goes
                // through BeginInvoke.
                openTask.ContinueWith(delegate(Task finished)
                {
                    try
                    {
                        if (formClosing || IsDisposed)
                        {
                            DisposeSerialCandidate(candidate);
                            return;
                        }
                        BeginInvoke((MethodInvoker)delegate
                        {
                            if (attempt != connectionAttemptId)
                            {
                                DisposeSerialCandidate(candidate);
                                return;
                            }
                            // Either a stored exception or a port that did not end up open counts
                            // as failure.
                            if (openError != null || !candidate.IsOpen)
                            {
                                String failureMessage = FriendlySerialError(
                                    openError ?? new IOException("串口未进入打开状态"), portName);
                                DisposeSerialCandidate(candidate);
                                SetConnectionUi("● 连接失败\n" + portName, Color.OrangeRed,
                                                "状态：后台连接失败：" + failureMessage, "连接",
                                                Color.FromArgb(150, 45, 45));
                                return;
                            }
                            ActivateSerialCandidate(candidate, portName, attempt);
                            AppendCommunicationLog("串口在 2 秒等待期后连接成功，已继续监听 ANO 帧。");
                        });
                    }
                    catch
                    {
                        // If BeginInvoke fails, the candidate port is still disposed.
                        DisposeSerialCandidate(candidate);
                    }
                });
            }
            catch (Exception ex)
            {
                // Failures before the background open land here, such as the owner query,
                // releasing the previous port or creating the port. The port and format controls
                // are made editable again.
                StationDiagnostics.RecordException("ManagedProtocolOrPipeline", ex);
                SetConnectionUi("● 连接失败\n" + selectedPort, Color.OrangeRed,
                                "状态：连接前检查失败：" + ex.Message, "连接",
                                Color.FromArgb(150, 45, 45));
                DisposeSerialCandidate(candidate);
                portBox.Enabled = true;
                send_comboBox.Enabled = true;
                serialFormatComboBox.Enabled = true;
            }
            finally { if (connectButton != null && !connectButton.IsDisposed) connectButton.Enabled = true; }
        }
    }
}
