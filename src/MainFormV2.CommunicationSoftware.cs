/*
 * Lets the ground station send board commands and read replies through an imported external
 * communication program instead of its own serial port. A program whose file name starts with the
 * checked prefix is driven through its window: its send/receive boxes, send button and status text
 * are found by class name, caption and layout, then written to, clicked and polled. Any other
 * program is started with redirected standard streams and talks line by line over stdin/stdout.
 * SendBoardCommand tries the window adapter, then stdin, then the serial port, and PollHcPcAdapter
 * feeds new received text into ProcessCommunicationLine. The hcPc* handles, externalProtocolReady
 * and the line counters are shared state that these methods set and UpdateExternalIoState shows.
 */
using System;
using System.Linq;
using System.Drawing;
using System.Text;
using System.Diagnostics;
using System.Data;
using System.Drawing.Drawing2D;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Windows.Forms.DataVisualization.Charting;
using System.Collections.Generic;
using System.IO;
using System.Media;
using System.Reflection;
using System.Threading;
using System.Net.Sockets;
using System.Windows.Forms;
using System.IO.Ports;
using System.Web.Script.Serialization;
namespace WaterRocketGroundStation {
    public partial class MainFormV2 : StationForm {
        /// <summary>
        /// Only the file name is tested, case-insensitively, so the directory does not matter; a
        /// null path is treated as empty and gives false.
        /// </summary>
        private bool IsHcPcPath(string path) {
            return System.IO.Path.GetFileName(path ?? "").StartsWith("HC-PC", StringComparison.OrdinalIgnoreCase);
        }

        private string NativeWindowText(IntPtr handle) {
            if (handle == IntPtr.Zero) return "";
            // The reported length sizes the buffer; if the text grows before WM_GETTEXT runs, the
            // result is cut to the buffer size rather than overrunning it.
            Int32 length = (Int32)SendMessage(handle, WM_GETTEXTLENGTH, IntPtr.Zero, IntPtr.Zero);
            // The capacity is the length plus room for the terminator, clamped to 64..200000; for
            // example length 10 gives 64 and length 500 gives 502, while anything past 199998
            // characters is truncated.
            var buffer = new StringBuilder(Math.Max(64, Math.Min(200000, length + 2)));
            SendMessage(handle, WM_GETTEXT, (IntPtr)buffer.Capacity, buffer);
            return buffer.ToString();
        }

        private string NativeClassName(IntPtr handle) {
            // Class names are read into a fixed 256-character buffer; callers only test them for
            // substrings such as BUTTON, EDIT or RICH.
            var buffer = new StringBuilder(256);
            GetClassName(handle, buffer, buffer.Capacity);
            return buffer.ToString();
        }

        /// <summary>
        /// Returns the process already held if it is still running; otherwise scans all processes
        /// for one whose executable matches the imported path, and caches that one in
        /// communicationSoftware.
        /// </summary>
        private Process FindImportedCommunicationProcess() {
            if (communicationSoftware != null) {
                // HasExited can throw for a process object that was never started or cannot be
                // queried; the exception is ignored and the scan below runs instead.
                try { if (!communicationSoftware.HasExited) return communicationSoftware; } catch { }
            }
            string path = communicationSoftwarePath.Text.Trim();
            if (path.Length == 0) return null;
            // The path text is compared as typed, so a path written differently from the module's
            // full path, even when it points at the same file, will not match.
            string name = Path.GetFileNameWithoutExtension(path);
            foreach (Process process in Process.GetProcesses()) {
                try {
                    // The cheap process name is compared first, so only a process named as the
                    // imported file has its module read. MainModule throws for processes that
                    // cannot be inspected; the catch skips them.
                    if (string.Equals(process.ProcessName, name, StringComparison.OrdinalIgnoreCase) && string.Equals(process.MainModule.FileName, path, StringComparison.OrdinalIgnoreCase)) {
                        communicationSoftware = process;
                        return process;
                    }
                } catch { }
            }
            return null;
        }

        /// <summary>
        /// Finds the tool's window and classifies its visible child controls; only when the send
        /// button, both text boxes and a status source are all found does it store the handles and
        /// mark the adapter active.
        /// </summary>
        private bool TryAttachHcPc() {
            Process process = FindImportedCommunicationProcess();
            if (process == null) return false;
            // Refresh drops cached process data so MainWindowHandle is read again, which matters
            // while the tool's window is still being created.
            process.Refresh();
            IntPtr main = process.MainWindowHandle;
            // With no main window reported, the first visible top-level window owned by the
            // process is used; returning false from the callback ends the enumeration.
            if (main == IntPtr.Zero) {
                uint wanted = (uint)process.Id;
                EnumWindows((handle, parameter) => {
                    uint owner; GetWindowThreadProcessId(handle, out owner);
                    if (owner == wanted && IsWindowVisible(handle)) { main = handle; return false; }
                    return true;
                }, IntPtr.Zero);
            }
            if (main == IntPtr.Zero) return false;

            var children = new List<IntPtr>();
            EnumChildWindows(main, (handle, parameter) => { if (IsWindowVisible(handle)) children.Add(handle); return true; }, IntPtr.Zero);
            Func<IntPtr,string> controlText = handle => NativeWindowText(handle).Trim();
            Func<IntPtr,bool> isButton = handle => NativeClassName(handle).IndexOf("BUTTON", StringComparison.OrdinalIgnoreCase) >= 0;
            // An exact send caption is preferred; the looser pattern below only runs if none
            // matches and rejects buttons whose caption mentions file, loop, timed sending or
            // clearing.
            IntPtr sendButton = children.FirstOrDefault(handle => isButton(handle) && Regex.IsMatch(controlText(handle), @"^(发送数据|发送|Send|Write|Transmit)$", RegexOptions.IgnoreCase));
            if (sendButton == IntPtr.Zero) sendButton = children.FirstOrDefault(handle => isButton(handle) && Regex.IsMatch(controlText(handle), @"发送|\bsend\b|\bwrite\b|transmit", RegexOptions.IgnoreCase) && !Regex.IsMatch(controlText(handle), @"文件|循环|定时|清空|clear", RegexOptions.IgnoreCase));
            IntPtr stateLabel = children.FirstOrDefault(handle => Regex.IsMatch(controlText(handle), @"^(状态|Status)\s*[:：]", RegexOptions.IgnoreCase) || Regex.IsMatch(controlText(handle), @"连接成功|已连接|connected|disconnected", RegexOptions.IgnoreCase));
            // The connection button must differ from the chosen send button, because a caption
            // like a bare connect/send word could otherwise match both.
            IntPtr connectionButton = children.FirstOrDefault(handle => isButton(handle) && handle != sendButton && Regex.IsMatch(controlText(handle), @"连接|断开|打开串口|关闭串口|connect|disconnect|open\s*port|close\s*port", RegexOptions.IgnoreCase));
            IntPtr hexButton = children.FirstOrDefault(handle => isButton(handle) && Regex.IsMatch(controlText(handle), @"16进制|hex", RegexOptions.IgnoreCase));
            IntPtr newLineButton = children.FirstOrDefault(handle => isButton(handle) && Regex.IsMatch(controlText(handle), @"发送新行|换行|newline|CRLF", RegexOptions.IgnoreCase));
            var edits = new List<Tuple<IntPtr,NativeRect>>();
            foreach (IntPtr handle in children) {
                string cls = NativeClassName(handle);
                if (cls.IndexOf("EDIT", StringComparison.OrdinalIgnoreCase) < 0 && cls.IndexOf("RICH", StringComparison.OrdinalIgnoreCase) < 0) continue;
                NativeRect rect;
                // GetWindowRect gives screen coordinates; boxes 150 px wide or less, or 20 px high
                // or less, are dropped so small input fields are not taken as the send or receive
                // area.
                if (GetWindowRect(handle, out rect) && rect.Right - rect.Left > 150 && rect.Bottom - rect.Top > 20)
                    edits.Add(Tuple.Create(handle, rect));
            }
            IntPtr receive = IntPtr.Zero, send = IntPtr.Zero;
            long bestArea = -1;
            // Looks for two edit boxes stacked in one column: left edges within
            // 18 px and widths within 30 px of each other. The pair with the
            // largest combined area wins; its upper box is the receive box and its lower box the
            // send box.
            for (int a = 0; a < edits.Count; a++) {
                for (int b = a + 1; b < edits.Count; b++) {
                    NativeRect ra = edits[a].Item2, rb = edits[b].Item2;
                    int widthA = ra.Right - ra.Left, widthB = rb.Right - rb.Left;
                    if (Math.Abs(ra.Left - rb.Left) > 18 || Math.Abs(widthA - widthB) > 30) continue;
                    var upper = ra.Top <= rb.Top ? edits[a] : edits[b];
                    var lower = ra.Top <= rb.Top ? edits[b] : edits[a];
                    // Boxes with the same top edge are side by side rather than stacked, so the
                    // pair is rejected.
                    if (lower.Item2.Top <= upper.Item2.Top) continue;
                    // Example: box a at left 100, top 50, 400×200 and box b at left 110, top 300,
                    // 390×60 pass both limits (10 px apart, widths 10 px apart); a is upper, and
                    // the area is 200·400 + 60·390 = 103400.
                    long area = (long)(upper.Item2.Bottom - upper.Item2.Top) * widthA + (long)(lower.Item2.Bottom - lower.Item2.Top) * widthB;
                    if (area > bestArea) { bestArea = area; receive = upper.Item1; send = lower.Item1; }
                }
            }
            // If no stacked pair exists, the largest box becomes the receive box, and the send box
            // is the remaining box closest to the send button (vertical centre offset plus the gap
            // from the box's right edge to the button's left edge), or the lowest remaining box
            // when the button has no rectangle.
            if (receive == IntPtr.Zero || send == IntPtr.Zero) {
                if (edits.Count < 2) return false;
                receive = edits.OrderByDescending(item => (long)(item.Item2.Right - item.Item2.Left) * (item.Item2.Bottom - item.Item2.Top)).First().Item1;
                NativeRect buttonRect = default(NativeRect);
                bool hasButtonRect = sendButton != IntPtr.Zero && GetWindowRect(sendButton, out buttonRect);
                send = edits.Where(item => item.Item1 != receive).OrderBy(item => hasButtonRect ? Math.Abs((item.Item2.Top + item.Item2.Bottom) / 2 - (buttonRect.Top + buttonRect.Bottom) / 2) + Math.Abs(item.Item2.Right - buttonRect.Left) : -item.Item2.Top).First().Item1;
            }
            // The hex and newline toggles are optional, but connection state needs either the
            // status label or the connection button.
            if (sendButton == IntPtr.Zero || receive == IntPtr.Zero || send == IntPtr.Zero || (stateLabel == IntPtr.Zero && connectionButton == IntPtr.Zero)) return false;
            hcPcWindow = main; hcPcSendTextBox = send; hcPcReceiveTextBox = receive; hcPcSendButton = sendButton; hcPcStateLabel = stateLabel; hcPcConnectionButton = connectionButton; hcPcHexCheckBox = hexButton; hcPcNewLineCheckBox = newLineButton; hcPcAdapterActive = true;
            // The send box is emptied and the current receive text taken as a baseline, so
            // PollHcPcAdapter only forwards text that arrives after attaching.
            SendMessage(hcPcSendTextBox, WM_SETTEXT, IntPtr.Zero, "");
            hcPcLastReceiveText = NativeWindowText(hcPcReceiveTextBox);
            communicationSoftwareState.Text = "外部通讯软件：已识别收发控件，等待软件连接"; communicationSoftwareState.ForeColor = Color.DeepSkyBlue;
            return true;
        }

        /// <summary>
        /// Decides from the tool's own text whether it is linked: the status label when it still
        /// exists, otherwise the connection button caption. The text read is kept in
        /// hcPcLastConnectionText for the messages shown by the callers.
        /// </summary>
        private bool HcPcReportsConnected() {
            if (!hcPcAdapterActive) return false;
            string state = IsWindow(hcPcStateLabel) ? NativeWindowText(hcPcStateLabel) : NativeWindowText(hcPcConnectionButton);
            hcPcLastConnectionText = state;
            string lower = state.ToLowerInvariant();
            // Words for waiting, disconnect, failure, error, scanning and connecting veto the
            // connected words, because "disconnected" also contains "connected".
            bool pending = state.Contains("等待") || state.Contains("断开") || state.Contains("失败") || state.Contains("错误") || state.Contains("扫描") || state.Contains("连接中") || lower.Contains("disconnected") || lower.Contains("connecting");
            bool connected = !pending && (state.Contains("已连接") || state.Contains("连接成功") || lower.Contains("connected"));
            bool offerConnect = state.Contains("断开") || state.Contains("关闭串口") || lower.Contains("disconnect") || lower.Contains("close port");
            // Without a status label, a button that currently offers to disconnect or close the
            // port means the link is open.
            if (!IsWindow(hcPcStateLabel)) return offerConnect;
            return connected;
        }

        private bool SendViaHcPc(string command) {
            // The adapter is rebuilt when it is inactive or the send button handle no longer names
            // a window, as happens after the tool restarts.
            if (!hcPcAdapterActive || !IsWindow(hcPcSendButton)) { if (!TryAttachHcPc()) return false; }
            if (!HcPcReportsConnected()) {
                commandState.Text = "外部通讯软件尚未连接电路板：" + hcPcLastConnectionText;
                commandState.ForeColor = Color.Orange;
                return false;
            }
            // Hex mode is switched off and the newline toggle on, so the command goes as text with
            // a line ending; when no newline toggle exists, CRLF is appended to the text instead.
            if (hcPcHexCheckBox != IntPtr.Zero && SendMessage(hcPcHexCheckBox, BM_GETCHECK, IntPtr.Zero, IntPtr.Zero).ToInt32() != 0) SendMessage(hcPcHexCheckBox, BM_SETCHECK, (IntPtr)0, IntPtr.Zero);
            if (hcPcNewLineCheckBox != IntPtr.Zero && SendMessage(hcPcNewLineCheckBox, BM_GETCHECK, IntPtr.Zero, IntPtr.Zero).ToInt32() != 1) SendMessage(hcPcNewLineCheckBox, BM_SETCHECK, (IntPtr)1, IntPtr.Zero);
            SendMessage(hcPcSendTextBox, WM_SETTEXT, IntPtr.Zero, hcPcNewLineCheckBox == IntPtr.Zero ? command + "\r\n" : command);
            SendMessage(hcPcSendButton, BM_CLICK, IntPtr.Zero, IntPtr.Zero);
            // The send box is cleared after the click so its text is not sent again with the next
            // command.
            SendMessage(hcPcSendTextBox, WM_SETTEXT, IntPtr.Zero, "");
            // A successful send also marks the protocol ready, since commands are now flowing
            // through the tool.
            externalTxLines++; externalProtocolReady = true; UpdateExternalIoState();
            AppendCommunicationLog("外部软件 TX：" + command);
            return true;
        }

        /// <summary>
        /// Called with a millisecond clock value; it does work at most every 500 ms and only while
        /// a program path is set.
        /// </summary>
        private void PollHcPcAdapter(long now) {
            if (string.IsNullOrWhiteSpace(communicationSoftwarePath.Text) || now - lastHcPcPollMs < 500) return;
            lastHcPcPollMs = now;
            if (!hcPcAdapterActive || !IsWindow(hcPcWindow)) {
                if (!TryAttachHcPc()) {
                    // Failing to attach marks the protocol not ready only for the window-driven
                    // tool; a stdin-driven program keeps its state.
                    if (IsHcPcPath(communicationSoftwarePath.Text)) externalProtocolReady = false;
                    UpdateExternalIoState();
                    return;
                }
            }
            bool linked = HcPcReportsConnected();
            externalProtocolReady = linked;
            // The tool's reported link also gates the board command channel used by the serial
            // path.
            boardCommandChannelReady = linked;
            communicationSoftwareState.Text = linked ? "外部通讯软件：已连接电路板，发送与回传已接管" : "外部通讯软件：未连接电路板 · " + hcPcLastConnectionText;
            communicationSoftwareState.ForeColor = linked ? Color.LimeGreen : Color.Orange;
            UpdateExternalIoState();
            string received = NativeWindowText(hcPcReceiveTextBox);
            if (received == hcPcLastReceiveText) return;
            // New text is the tail beyond the last snapshot; if the box was cleared or trimmed so
            // the old text is no longer a prefix, the whole content counts as new. Example: last
            // "A\r\n", now "A\r\nB\r\n" gives "B\r\n".
            string added = received.StartsWith(hcPcLastReceiveText, StringComparison.Ordinal) ? received.Substring(hcPcLastReceiveText.Length) : received;
            hcPcLastReceiveText = received;
            if (added.Length == 0) return;
            // Received lines are counted by newline characters, with at least one per change, so a
            // partial line still counts once.
            externalRxLines += Math.Max(1, added.Count(ch => ch == '\n'));
            UpdateExternalIoState();
            AppendCommunicationLog("外部软件接收：" + added.TrimEnd('\r', '\n'));
            // Each non-empty line, whatever its line ending, goes to the shared parser; false
            // marks it as not coming from the stdout path.
            foreach (string line in added.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.RemoveEmptyEntries))
                ProcessCommunicationLine(line, false);
        }

        private void DiscoverExternalProtocol(object sender, EventArgs e) {
            // Starting is requested in manual mode, so an invalid path shows a message; if the
            // program still is not running, nothing is sent.
            if (communicationSoftware == null || communicationSoftware.HasExited) StartCommunicationSoftware(false);
            if (communicationSoftware == null || communicationSoftware.HasExited) return;
            // A window-driven tool whose window and controls are not found cannot take commands.
            if (IsHcPcPath(communicationSoftwarePath.Text) && !hcPcAdapterActive && !TryAttachHcPc()) { commandState.Text = "未找到外部通讯软件的窗口或收发控件，命令仍经地面站串口发送"; commandState.ForeColor = Color.Orange; AppendCommunicationLog(commandState.Text); return; }
            // Ready is cleared before probing; the GET probe is the one command SendBoardCommand
            // lets through before the protocol is confirmed.
            externalProtocolReady = false; commandState.Text = "正在识别外部软件的连接状态与收发控件…"; commandState.ForeColor = Color.DeepSkyBlue; UpdateExternalIoState();
            if (SendBoardCommand("GET")) AppendCommunicationLog("协议检索：已通过外部软件发送 GET，等待 PARAM 参数回传。");
        }

        /// <summary>
        /// Finds the next case-insensitive match after the current selection and wraps to the start
        /// once; repeating the search steps through all matches.
        /// </summary>
        private void SearchCommunicationLog(object sender, EventArgs e) {
            string needle = communicationLogSearch.Text.Trim();
            if (needle.Length == 0) return;
            // Example: a selection at 10 of length 4 starts the search at 14; clamping keeps the
            // start inside the text.
            int start = Math.Min(communicationLog.TextLength, communicationLog.SelectionStart + communicationLog.SelectionLength);
            int index = communicationLog.Text.IndexOf(needle, start, StringComparison.OrdinalIgnoreCase);
            if (index < 0 && start > 0) index = communicationLog.Text.IndexOf(needle, 0, StringComparison.OrdinalIgnoreCase);
            if (index < 0) { commandState.Text = "通讯记录中未找到：“" + needle + "”"; commandState.ForeColor = Color.Orange; return; }
            communicationLog.Focus(); communicationLog.SelectionStart = index; communicationLog.SelectionLength = needle.Length; communicationLog.ScrollToCaret();
        }

        private void UpdateExternalIoState() {
            externalIoState.Text = string.Format("外部通道：接收 {0} 行 / 发送 {1} 行 · {2}", externalRxLines, externalTxLines, externalProtocolReady ? "协议已识别，参数收发已接管" : "尚未发现参数协议");
            externalIoState.ForeColor = externalProtocolReady ? Color.LimeGreen : Color.Silver;
        }
        /// <summary>
        /// In automatic mode a missing or invalid path fails silently; in manual mode a message is
        /// shown.
        /// </summary>
        private void StartCommunicationSoftware(bool automatic) {
            string path = communicationSoftwarePath.Text.Trim();
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) { if (!automatic) ShowLargeMessage("外部通讯软件", "请先导入有效的通讯软件可执行文件。"); return; }
            try {
                // A program that is already running is not started twice; only its window adapter
                // is refreshed.
                if (communicationSoftware != null && !communicationSoftware.HasExited) { communicationSoftwareState.Text = "外部通讯软件：正在运行"; TryAttachHcPc(); return; }
                bool hcPcAdapter = IsHcPcPath(path);
                var info = new ProcessStartInfo(path) {
                    WorkingDirectory = Path.GetDirectoryName(path),
                    UseShellExecute = hcPcAdapter,
                    RedirectStandardInput = !hcPcAdapter, RedirectStandardOutput = !hcPcAdapter, RedirectStandardError = !hcPcAdapter, CreateNoWindow = false
                };
                communicationSoftware = new Process { StartInfo = info, EnableRaisingEvents = true };
                externalProtocolReady = false; externalRxLines = externalTxLines = 0; UpdateExternalIoState();
                if (!hcPcAdapter) {
                    // Lines from standard output go to the parser flagged as coming from stdout;
                    // standard error is only logged.
                    communicationSoftware.OutputDataReceived += (s, a) => { if (!string.IsNullOrWhiteSpace(a.Data)) ProcessCommunicationLine(a.Data, true); };
                    communicationSoftware.ErrorDataReceived += (s, a) => { if (!string.IsNullOrWhiteSpace(a.Data)) AppendCommunicationLog("外部软件：" + a.Data); };
                }
                communicationSoftware.Exited += delegate {
                    // Exited is raised on a worker thread, so the UI updates are marshalled with
                    // BeginInvoke, and skipped while the form closes. The command channel stays
                    // ready if the station's own serial port is open.
                    if (!formClosing) BeginInvoke(new MethodInvoker(() => {
                        externalProtocolReady = false;
                        if (!serial.IsOpen) boardCommandChannelReady = false;
                        UpdateExternalIoState();
                        communicationSoftwareState.Text = "外部通讯软件：已退出";
                        communicationSoftwareState.ForeColor = Color.OrangeRed;
                    }));
                };
                communicationSoftware.Start();
                if (!hcPcAdapter) { communicationSoftware.BeginOutputReadLine(); communicationSoftware.BeginErrorReadLine(); }
                hcPcAdapterActive = false; hcPcLastReceiveText = "";
                // The window appears some time after Start, so attaching is retried every 700 ms
                // for up to 30 attempts, about 21 seconds; the failure message is only shown for
                // the window-driven tool.
                var attachTimer = new System.Windows.Forms.Timer { Interval = 700 };
                int attempts = 0;
                attachTimer.Tick += (s, e) => {
                    attempts++;
                    if (TryAttachHcPc()) attachTimer.Stop();
                    else if (attempts >= 30) { attachTimer.Stop(); if (hcPcAdapter) { communicationSoftwareState.Text = "外部通讯软件：未找到其窗口或收发控件"; communicationSoftwareState.ForeColor = Color.Orange; } }
                };
                attachTimer.Start();
                communicationSoftwareState.Text = "外部通讯软件：已启动，正在识别窗口、连接状态与收发控件"; communicationSoftwareState.ForeColor = Color.DeepSkyBlue;
                AppendCommunicationLog((automatic ? "自动" : "手动") + "启动外部通讯软件。");
            } catch (Exception exception) {
                StationDiagnostics.RecordException("StartCommunicationSoftware", exception);
                // The process that did not start is dropped, so later checks of the tool do not throw.
                communicationSoftware = null;
                communicationSoftwareState.Text = "外部通讯软件：启动失败"; communicationSoftwareState.ForeColor = Color.OrangeRed;
                AppendCommunicationLog("启动失败：" + exception.Message);
            }
        }
        /// <summary>
        /// Builds the bytes for one free-text line: rejects blank text, text over 256 UTF-16
        /// characters and any control character (which includes CR and LF), then encodes as UTF-8
        /// with no BOM and CRLF added. Example: "AB" gives 4 bytes.
        /// </summary>
        internal static byte[] EncodeCustomBoardText(string text) {
            if (string.IsNullOrWhiteSpace(text)) throw new ArgumentException("请输入要发送的文字。");
            if (text.Length > 256 || text.Any(char.IsControl)) throw new ArgumentException("请输入不超过 256 字符的单行文字，不包含控制字符。");
            // The throwing encoder makes an unpaired surrogate raise an exception instead of being
            // replaced silently.
            var encoding = new UTF8Encoding(false, true);
            return encoding.GetBytes(text + "\r\n");
        }

        /// <summary>
        /// Routes one command, in order, to the window-driven tool, a stdin-driven program, or the
        /// serial port; the first usable channel wins. It returns false with a status message when
        /// nothing was sent, and any exception is recorded and reported the same way.
        /// </summary>
        private bool SendBoardCommand(string command) {
            try {
                // A GET probe may go out before the link is confirmed, because its PARAM reply is
                // what confirms it.
                bool allowUnconfirmedProbe = string.Equals(command, "GET", StringComparison.OrdinalIgnoreCase);
                Process importedSoftware = FindImportedCommunicationProcess();
                if (importedSoftware != null && (hcPcAdapterActive || TryAttachHcPc())) return SendViaHcPc(command);
                // Only a tool started with redirected stdin takes commands there.
                if (communicationSoftware != null && !communicationSoftware.HasExited && communicationSoftware.StartInfo.RedirectStandardInput) {
                    if (!externalProtocolReady && !allowUnconfirmedProbe) {
                        commandState.Text = "外部软件尚未识别自身连接协议，请先执行“检索协议并接管”";
                        commandState.ForeColor = Color.Orange;
                        AppendCommunicationLog("暂未发送，外部软件尚未确认协议：" + command);
                        return false;
                    }
                    communicationSoftware.StandardInput.NewLine = "\r\n";
                    communicationSoftware.StandardInput.WriteLine(command);
                    communicationSoftware.StandardInput.Flush();
                    externalTxLines++; UpdateExternalIoState();
                    AppendCommunicationLog("外部 TX：" + command);
                    return true;
                }
                if (serial.IsOpen) {
                    if (!boardCommandChannelReady && !allowUnconfirmedProbe) {
                        commandState.Text = "命令通道：请先读取参数或等待有效 ANO 帧";
                        commandState.ForeColor = Color.Orange;
                        AppendCommunicationLog("暂未发送，电路板连接尚未确认：" + command);
                        return false;
                    }
                    // The port reference is taken before locking and compared again inside the
                    // lock, so a port swapped or closed by a reconnect meanwhile is not written
                    // to.
                    SerialPort target = serial;
                    lock (serialCommandLock) {
                        if (!target.IsOpen || !ReferenceEquals(target, serial)) {
                            commandState.Text = "命令通道：串口连接正在切换，本次命令未发送";
                            commandState.ForeColor = Color.Orange;
                            AppendCommunicationLog("暂未发送，串口连接已切换：" + command);
                            return false;
                        }
                        // 一条完整的参数命令必须作为一个串口写入块发送。
                        target.Write(command + "\r\n");
                    }
                    AppendCommunicationLog("发送到 " + target.PortName + "：" + command);
                    return true;
                }
                commandState.Text = "命令通道：未连接电路板，也未启动外部通讯软件"; commandState.ForeColor = Color.OrangeRed;
                AppendCommunicationLog("发送失败（命令通道未连接）：" + command);
                return false;
            } catch (Exception exception) {
                StationDiagnostics.RecordException("SendBoardCommand", exception);
                commandState.Text = "命令发送失败：" + exception.Message; commandState.ForeColor = Color.OrangeRed;
                AppendCommunicationLog(commandState.Text); return false;
            }
        }
        /// <summary>
        /// Only replies starting with ERR, in any case, change the command status; other lines are
        /// ignored here.
        /// </summary>
        private void HandleBoardCommandError(string line) {
            if (line.StartsWith("ERR", StringComparison.OrdinalIgnoreCase)) {
                commandState.Text = "板端返回错误：" + line; commandState.ForeColor = Color.OrangeRed;
            }
        }
    }
}
