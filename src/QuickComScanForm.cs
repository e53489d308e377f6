/*
 * Orders candidate ports and runs the quick-scan dialog that listens on each one for ANO
 * telemetry. When the dialog is shown, or Rescan is clicked, StartScan starts a background loop
 * that calls Probe on one port at a time and sends each row's result back to the UI thread through
 * Post. Each scan has its own CancellationTokenSource. A scan that has been replaced, or whose
 * dialog has closed, therefore stops between ports and drops its queued updates. Choose copies the
 * selected row's Tag into SelectedPort and closes the dialog with OK. LayoutSelfTest builds the
 * form with scanning turned off, to check its geometry and save screenshots.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace WaterRocketGroundStation
{
    public static class QuickComProbe
    {
        /// <summary>
        /// The order in which the quick scan tries ports: the typed port first, then the saved
        /// one, then the rest by port number (COM2 before COM10). Names are matched without case
        /// and listed once; the port this station already has open is left out, and a typed or
        /// saved port the system does not list is not added.
        /// </summary>
        public static string[] OrderPorts(string[] ports, string typedPort, string savedPort, string openPort)
        {
            // Duplicates are found without case and the first spelling is kept. For example,
            // {"COM3", "com3", "COM1"} with openPort "COM1" gives {"COM3"}.
            List<string> distinct = new List<string>();
            foreach (string port in ports ?? new string[0])
            {
                if (string.IsNullOrWhiteSpace(port)) continue;
                if (string.Equals(port, openPort, StringComparison.OrdinalIgnoreCase)) continue;
                if (distinct.Any(x => string.Equals(x, port, StringComparison.OrdinalIgnoreCase))) continue;
                distinct.Add(port);
            }
            // The rank is 0 for the typed port, 1 for the saved port and 2 for the rest. If typed
            // and saved are the same port, it gets 0. Example: COM10, COM2, COM5 with COM5 typed
            // gives COM5, COM2, COM10. The final name sort breaks ties between names that have no
            // trailing number, since they all rank int.MaxValue.
            return distinct
                .OrderBy(x => string.Equals(x, typedPort, StringComparison.OrdinalIgnoreCase) ? 0 : string.Equals(x, savedPort, StringComparison.OrdinalIgnoreCase) ? 1 : 2)
                .ThenBy(PortNumber)
                .ThenBy(x => x, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        /// <summary>The number at the end of a port name, or int.MaxValue when there is none.</summary>
        private static int PortNumber(string port)
        {
            // A digit run too long for an int fails TryParse, so that port also gets int.MaxValue
            // and sorts after every numbered port.
            Match digits = Regex.Match(port, @"(\d+)$");
            int number;
            return digits.Success && int.TryParse(digits.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out number) ? number : int.MaxValue;
        }
    }

    /// <summary>
    /// The quick scan dialog: listens on each port in turn at the chosen baud, counts the ANO
    /// frames each one sends, and lets the operator pick the port that sends telemetry. The port
    /// with the most valid frames is preselected. OK sets SelectedPort.
    /// </summary>
    internal class QuickComScanForm : StationForm
    {
        /// <summary>
        /// Probes run one after another, so a full scan takes about ListenMs for every port listed.
        /// </summary>
        private const int ListenMs = 1500;
        private static readonly string[] Headers = { "端口", "检测结果", "有效帧", "校验失败", "接收字节" };
        /// <summary>
        /// The weights add up to 100 and are used as percentages of the spare list width in
        /// LayoutControls.
        /// </summary>
        private static readonly int[] Weights = { 18, 34, 16, 16, 16 };

        private readonly string[] ports;
        private readonly int baud;
        private readonly Label title = new Label { AutoSize = false, Font = new Font("Microsoft YaHei UI", 13f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft };
        private readonly Label note = new Label { AutoSize = false, TextAlign = ContentAlignment.TopLeft };
        private readonly ListView list = new ListView { View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false, HeaderStyle = ColumnHeaderStyle.Nonclickable, BorderStyle = BorderStyle.FixedSingle };
        private readonly Label status = new Label { AutoSize = false, TextAlign = ContentAlignment.MiddleLeft };
        private readonly Button rescan = new Button { Text = "重新扫描", FlatStyle = FlatStyle.Flat };
        private readonly Button choose = new Button { Text = "使用所选端口", FlatStyle = FlatStyle.Flat, Enabled = false };
        private readonly Button cancel = new Button { Text = "取消", FlatStyle = FlatStyle.Flat, DialogResult = DialogResult.Cancel };
        /// <summary>
        /// The source of the scan now running. StartScan replaces it, and Post checks its token
        /// before it touches any control.
        /// </summary>
        private CancellationTokenSource scanCancel;
        /// <summary>
        /// Only LayoutSelfTest turns this off, so Shown does not start a serial scan.
        /// </summary>
        private bool scanOnShow = true;

        public QuickComScanForm(string[] ports, int baud, bool wasOpen)
        {
            this.ports = ports;
            this.baud = baud;
            Text = "快速扫描";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            Size = new Size(760, 460);
            title.Text = "快速扫描遥测端口 · " + baud.ToString(CultureInfo.InvariantCulture) + " bps";
            // 1500 / 1000.0 = 1.5, and the "0.#" format prints "1.5".
            note.Text = "每个端口只监听约 " + (ListenMs / 1000.0).ToString("0.#", CultureInfo.InvariantCulture) + " 秒、按内置 ANO 格式计数，不发送任何数据。" +
                (wasOpen ? "当前已连接的端口已跳过，扫描不会中断现有连接。" : "选择端口后将直接连接。");
            foreach (string header in Headers) list.Columns.Add(header);
            foreach (string port in ports)
            {
                // A row's index equals the port's index in the ports array. StartScan updates rows
                // by that index, and Choose reads the port name back from Tag.
                ListViewItem item = new ListViewItem(new[] { port, "等待检测", "", "", "" }) { Tag = port };
                list.Items.Add(item);
            }
            Controls.Add(title);
            Controls.Add(note);
            Controls.Add(list);
            Controls.Add(status);
            Controls.Add(rescan);
            Controls.Add(choose);
            Controls.Add(cancel);
            AcceptButton = choose;
            CancelButton = cancel;
            // The minimum width is the narrowest list that fits every header, plus both 16-pixel
            // margins, plus the window frame (Width minus ClientSize.Width).
            MinimumSize = new Size(MinimumListWidth() + 2 * 16 + (Width - ClientSize.Width), 360);
            list.SelectedIndexChanged += delegate { choose.Enabled = list.SelectedItems.Count > 0; };
            list.DoubleClick += delegate { if (list.SelectedItems.Count > 0) Choose(); };
            choose.Click += delegate { Choose(); };
            rescan.Click += delegate { StartScan(); };
            Shown += delegate { if (scanOnShow) StartScan(); };
            // Cancelling here ends the background loop at its next check and makes Probe leave its
            // listen loop early.
            FormClosing += delegate { if (scanCancel != null) scanCancel.Cancel(); };
            Resize += delegate { LayoutControls(); };
            LayoutControls();
        }

        public string SelectedPort { get; private set; }

        public void SetTheme(bool light)
        {
            Color page = light ? ThemePalette.PageBgLight : ThemePalette.PageBgDark;
            Color text = light ? ThemePalette.TextOnLight : Color.White;
            BackColor = page;
            ForeColor = text;
            title.ForeColor = light ? ThemePalette.AccentLight : ThemePalette.AccentBrightDark;
            note.ForeColor = status.ForeColor = light ? ThemePalette.MutedLight : ThemePalette.MutedDark;
            list.BackColor = light ? Color.White : ThemePalette.GridBgDark;
            list.ForeColor = text;
            foreach (Button button in new[] { rescan, choose, cancel })
            {
                button.BackColor = light ? Color.White : ThemePalette.ButtonBgDark;
                button.ForeColor = text;
                button.FlatAppearance.BorderColor = light ? ThemePalette.AccentClassicLight : ThemePalette.ButtonBorderDark;
                button.FlatAppearance.MouseOverBackColor = light ? ThemePalette.PageBgLight : ThemePalette.ButtonHoverDark;
                button.FlatAppearance.MouseDownBackColor = light ? ThemePalette.PageBgSmoothLight : ThemePalette.ButtonDownDark;
            }
            // Invalidate(true) also repaints child controls, so colors that were just set show at
            // once.
            Invalidate(true);
        }

        /// <summary>
        /// Lays the dialog out in both themes at its minimum, default and a large size, and checks
        /// that every column header fits its column, the columns fit the list, and the buttons sit
        /// below the list without overlapping. Each layout is saved as a PNG in outputDir.
        /// </summary>
        public static bool LayoutSelfTest(Action<Form, bool> applyTheme, string outputDir)
        {
            bool ok = true;
            Directory.CreateDirectory(outputDir);
            foreach (bool light in new[] { false, true })
            {
                // The three sample ports are made up, and wasOpen is true so that the longer note
                // text is measured.
                using (QuickComScanForm form = new QuickComScanForm(new[] { "COM3", "COM12", "COM7" }, 115200, true))
                {
                    form.scanOnShow = false;
                    applyTheme(form, light);
                    form.SetTheme(light);
                    // One result cell is filled in so that the screenshots show a row with a
                    // finished result.
                    form.list.Items[0].SubItems[1].Text = "ANO 遥测（推荐）";
                    // Shown (without scanning) so the controls have handles and paint into the PNG.
                    form.StartPosition = FormStartPosition.Manual;
                    form.Location = Point.Empty;
                    form.Show();
                    foreach (Size size in new[] { form.MinimumSize, new Size(760, 460), new Size(1200, 760) })
                    {
                        form.Size = size;
                        form.LayoutControls();
                        // Pending layout and paint messages are handled before the checks and the
                        // DrawToBitmap capture.
                        Application.DoEvents();
                        ok &= form.LayoutFits();
                        using (Bitmap bitmap = new Bitmap(form.Width, form.Height))
                        {
                            form.DrawToBitmap(bitmap, new Rectangle(Point.Empty, form.Size));
                            bitmap.Save(Path.Combine(outputDir, "quick-com-" + (light ? "light" : "dark") + "-" + size.Width + "x" + size.Height + ".png"));
                        }
                    }
                }
            }
            return ok;
        }

        private bool LayoutFits()
        {
            bool fits = list.Columns.Cast<ColumnHeader>().All(column => HeaderWidth(column.Text) <= column.Width);
            fits &= list.Columns.Cast<ColumnHeader>().Sum(column => column.Width) <= list.ClientSize.Width;
            Button[] buttons = { rescan, choose, cancel };
            // Each button must start below the list and stay inside the client area. The buttons
            // must sit left to right without overlapping, with the status label ending before
            // Rescan.
            fits &= buttons.All(button => button.Top >= list.Bottom && button.Right <= ClientSize.Width && button.Bottom <= ClientSize.Height);
            fits &= rescan.Right <= choose.Left && choose.Right <= cancel.Left;
            fits &= status.Right <= rescan.Left;
            return fits;
        }

        private int HeaderWidth(string header)
        {
            // The extra 20 pixels are padding around the header text.
            return TextRenderer.MeasureText(header, list.Font).Width + 20;
        }

        private int MinimumListWidth()
        {
            // The width the list needs so every header fits and the vertical scroll bar still has
            // room.
            return Headers.Sum(HeaderWidth) + SystemInformation.VerticalScrollBarWidth + 8;
        }

        private void LayoutControls()
        {
            const int margin = 16;
            int width = ClientSize.Width - 2 * margin;
            title.SetBounds(margin, 10, width, 36);
            note.SetBounds(margin, title.Bottom + 2, width, 44);
            // Buttons are placed right to left from Cancel, and the status label takes what is
            // left. At client width 744, Cancel starts at 628, Choose at 468 and Rescan at 338, so
            // the status width is 338 − 10 − 16 = 312.
            int buttonHeight = 38, buttonsTop = ClientSize.Height - margin - buttonHeight;
            cancel.SetBounds(ClientSize.Width - margin - 100, buttonsTop, 100, buttonHeight);
            choose.SetBounds(cancel.Left - 10 - 150, buttonsTop, 150, buttonHeight);
            rescan.SetBounds(choose.Left - 10 - 120, buttonsTop, 120, buttonHeight);
            status.SetBounds(margin, buttonsTop, Math.Max(0, rescan.Left - 10 - margin), buttonHeight);
            // The list keeps a height of at least 60 pixels, even when the window is too short for
            // it.
            list.SetBounds(margin, note.Bottom + 6, width, Math.Max(60, buttonsTop - 10 - (note.Bottom + 6)));
            // Each column gets its header's width, and the width left over is shared by weight;
            // the scroll bar's width is kept free so a long list does not push the last column out.
            int available = list.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 4;
            // Clamped at zero, so a narrow list still gives each column its full header width.
            int spare = Math.Max(0, available - Headers.Sum(HeaderWidth));
            // With 300 spare pixels, the first column gets its header width plus 300 × 18 / 100 =
            // 54. Integer division can leave a few pixels unassigned.
            int[] widths = Weights.Select((weight, i) => HeaderWidth(Headers[i]) + spare * weight / 100).ToArray();
            for (int i = 0; i < widths.Length; i++) list.Columns[i].Width = widths[i];
        }

        private void Choose()
        {
            if (list.SelectedItems.Count == 0) return;
            SelectedPort = (string)list.SelectedItems[0].Tag;
            DialogResult = DialogResult.OK;
            Close();
        }

        private void StartScan()
        {
            // Cancelling the earlier scan stops its loop and drops its pending UI updates, so two
            // scans never write to the same rows.
            if (scanCancel != null) scanCancel.Cancel();
            // The closure holds this local, so it keeps checking its own scan's token after
            // scanCancel is replaced.
            CancellationTokenSource current = new CancellationTokenSource();
            scanCancel = current;
            rescan.Enabled = false;
            foreach (ListViewItem item in list.Items)
            {
                item.SubItems[1].Text = "等待检测";
                for (int i = 2; i < 5; i++) item.SubItems[i].Text = "";
            }
            status.Text = "正在扫描 " + ports.Length + " 个端口…";
            Task.Run(delegate
            {
                List<int> validFrames = new List<int>();
                // Cancellation is checked once per port. A probe that is already running ends
                // through the token it was given.
                for (int index = 0; index < ports.Length && !current.IsCancellationRequested; index++)
                {
                    // A copy for the closures, since they run later on the UI thread.
                    int row = index;
                    Post(current, delegate { list.Items[row].SubItems[1].Text = "检测中…"; });
                    string result; int valid, bad; long bytes;
                    Probe(ports[index], baud, current.Token, out result, out valid, out bad, out bytes);
                    // There is one entry per probed port, starting at index 0. List index and row
                    // index stay aligned even when a scan stops early.
                    validFrames.Add(valid);
                    Post(current, delegate
                    {
                        ListViewItem item = list.Items[row];
                        item.SubItems[1].Text = result;
                        item.SubItems[2].Text = valid.ToString("N0", CultureInfo.InvariantCulture);
                        item.SubItems[3].Text = bad.ToString("N0", CultureInfo.InvariantCulture);
                        item.SubItems[4].Text = bytes.ToString("N0", CultureInfo.InvariantCulture);
                    });
                }
                // If the scan was cancelled, this is dropped, and Rescan's state is left to the
                // scan that replaced it.
                Post(current, delegate
                {
                    rescan.Enabled = true;
                    // IndexOf finds the first row with the highest count, so on a tie the port
                    // earlier in the order wins. If no port had a valid frame, nothing is
                    // preselected.
                    int best = validFrames.Count == 0 ? 0 : validFrames.Max();
                    if (best > 0)
                    {
                        ListViewItem item = list.Items[validFrames.IndexOf(best)];
                        item.Selected = true;
                        item.Focused = true;
                        status.Text = "扫描完成：" + item.Tag + " 有 ANO 遥测，已预选。";
                    }
                    else status.Text = "扫描完成：没有端口收到有效 ANO 遥测，请检查波特率与设备。";
                });
            });
        }

        /// <summary>Runs the action on the UI thread unless the scan was replaced or the dialog closed.</summary>
        private void Post(CancellationTokenSource scan, Action action)
        {
            try
            {
                // BeginInvoke cannot be used without a window handle. The catch covers a handle
                // destroyed between this check and the call.
                if (IsDisposed || !IsHandleCreated) return;
                // Checked again on the UI thread, because the dialog may have closed, or the scan
                // been replaced, while the action waited in the queue.
                BeginInvoke((MethodInvoker)delegate { if (!IsDisposed && !scan.IsCancellationRequested) action(); });
            }
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Opens one port at the baud with 8N1, feeds everything it sends for ListenMs to a fresh
        /// ANO parser, and closes it again.
        /// </summary>
        private static void Probe(string port, int baud, CancellationToken token, out string result, out int valid, out int bad, out long bytes)
        {
            AnoParser parser = new AnoParser();
            valid = bad = 0;
            bytes = 0;
            try
            {
                // The 100 ms read timeout makes Read return often enough to check the clock and
                // the token. A TimeoutException only means no bytes arrived in that slice.
                using (SerialPort serial = new SerialPort(port, baud, Parity.None, 8, StopBits.One) { Handshake = Handshake.None, ReadTimeout = 100 })
                {
                    serial.Open();
                    byte[] buffer = new byte[4096];
                    Stopwatch clock = Stopwatch.StartNew();
                    while (clock.ElapsedMilliseconds < ListenMs && !token.IsCancellationRequested)
                    {
                        int read;
                        try { read = serial.Read(buffer, 0, buffer.Length); }
                        catch (TimeoutException) { continue; }
                        if (read <= 0) continue;
                        bytes += read;
                        // Only the bytes just read are copied, so the parser never sees leftover
                        // buffer contents from an earlier read.
                        parser.Feed(buffer.Take(read).ToArray());
                    }
                }
                // The counts are read after the port has been closed. If an exception ends the
                // probe, valid and bad stay 0 while bytes keeps whatever was counted before it.
                valid = parser.ValidFrames;
                bad = parser.BadFrames;
                // At least one valid frame is recommended. Bytes without any frame usually point
                // to a wrong baud or a different protocol.
                result = valid > 0 ? "ANO 遥测（推荐）" : bytes > 0 ? "有数据 · 无有效帧" : "无数据";
            }
            catch (UnauthorizedAccessException) { result = "被占用或无权限"; }
            catch (Exception error) { result = "无法打开：" + error.Message; }
        }
    }
}
