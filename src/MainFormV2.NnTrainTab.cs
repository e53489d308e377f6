/*
 * Builds the neural-network training tab and keeps its candidate input and output column lists in
 * step with telemetry, board parameters and user constants. NnRefreshInputList rebuilds both lists
 * from NnBoardPdParams, a snapshot of telemetry names taken under nnLock, and nnCollectConsts,
 * carrying checked states over by column name. The advanced-parameter dialog edits copies of eight
 * shared NumericUpDown controls and writes them back by index only on OK. BuildNnTrainTab creates
 * the tab's controls and a layout closure that reruns on page resize and layout events until its
 * position signature stops changing. A self-test fills the lists, cycles tabs, themes and scroll
 * offsets, checks scroll strips by pixel colour, and then restores the form state.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.IO;
using System.IO.Ports;
using System.Net.Sockets;
using System.Windows.Forms.DataVisualization.Charting;
using System.Globalization;
using System.Collections.Concurrent;
using System.Reflection;
using System.Media;
using System.ComponentModel;
using System.Web.Script.Serialization;
using System.Security.Cryptography;
using System.Linq;

namespace WaterRocketGroundStation
{
    public partial class MainFormV2 : StationForm
    {
        // ---------- 神经网络训练：滚动条自检 ----------

        internal bool NeuralPopulatedScrollSelfTest(string directory)
        {
            // The constants, client size, theme and window visibility are captured first and
            // restored in finally, even when a step throws.
            Directory.CreateDirectory(directory);
            var savedConsts = nnCollectConsts.ToArray();
            Size savedSize = ClientSize;
            bool savedTheme = lightThemeActive;
            bool wasVisible = IsNeuralTestWindowVisible(Handle);
            bool passed = true;
            var report = new List<string>();
            try
            {
                EnsurePage("串口通讯");
                EnsurePage("神经网络训练");
                // 48 long-named constants are added to overfill the lists; NnRefreshInputList
                // lists each one as a checked const_ input.
                for (int i = 0; i < 48; i++)
                    nnCollectConsts.Add(new KeyValuePair<string, double>("SCROLL_LAYOUT_PROBE_" + i + "_LONG_PARAMETER_NAME_FOR_HORIZONTAL_SCROLL", i));
                NnRefreshInputList();
                // Constants appear only in the input list, so the same item objects are copied
                // into the output list to fill it too. The NnRefreshInputList call in finally
                // clears them again.
                nnOutputList.Items.AddRange(nnInputList.Items.Cast<object>().ToArray());
                // A fixed client size gives both theme passes the same layout.
                ClientSize = new Size(2480, 1390);
                PerformLayout();
                ApplyResponsiveFonts();
                ShowNeuralTestWindow(Handle, 4);
                ShowPage("神经网络训练", true);
                FinishPageTransitions();
                Panel page = pages["神经网络训练"];
                PreparePageForDisplay(page, false);
                TabControl tabs = page.Controls.OfType<TabControl>().First();

                // The light theme is checked first, then dark. Each pass produces its own
                // screenshot and uses its own expected strip colour.
                foreach (bool light in new[] { true, false })
                {
                    ApplyTheme(light);
                    // Each of six rounds switches tabs 1, 2 and back to 0. After every round both
                    // lists must show bars covering their reserved strips. Because passed is only
                    // ever ANDed, one failure sticks.
                    for (int pass = 0; pass < 6; pass++)
                    {
                        tabs.SelectedIndex = 1;
                        tabs.SelectedIndex = 2;
                        tabs.SelectedIndex = 0;
                        FinishPageTransitions();
                        Application.DoEvents();
                        nnInputList.BringToFront();
                        nnOutputList.BringToFront();
                        StationScrollReplacement.RefreshVisible(tabs.SelectedTab);
                        passed &= StationScrollReplacement.VisibleBarsCoverTheirReservedStrip(nnInputList)
                            && StationScrollReplacement.VisibleBarsCoverTheirReservedStrip(nnOutputList);
                        ((IStationHorizontalList)nnInputList).ScrollOffset = 120;
                        ((IStationPixelList)nnInputList).PixelOffset = 180;
                        ((IStationHorizontalList)nnOutputList).ScrollOffset = 90;
                        // The non-zero scroll offsets set just above are in place for this
                        // refresh, for the following rounds and for the screenshot.
                        StationScrollReplacement.RefreshVisible(tabs.SelectedTab);
                        Application.DoEvents();
                    }
                    PageTransitionLayer.CommitTarget(page, true, false);
                    report.Add("pageVisible=" + page.Visible + "; formVisible=" + Visible + "; opacity=" + Opacity
                        + "; current=" + currentPageName + "; size=" + page.Size
                        + "; inputs=" + nnInputList.Items.Count + "; outputs=" + nnOutputList.Items.Count);

                    // The screenshot covers the page's client area at 24 bits per pixel. GetPixel
                    // therefore returns fully opaque colours that compare directly with the opaque
                    // expected colours.
                    using (var shot = new Bitmap(page.ClientSize.Width, page.ClientSize.Height, PixelFormat.Format24bppRgb))
                    {
                        using (var graphics = Graphics.FromImage(shot))
                        {
                            // The bitmap's device context is passed to the page window through
                            // SendMessage. It is released in finally so the Graphics can be
                            // disposed even if the call throws.
                            IntPtr hdc = graphics.GetHdc();
                            try { SendMessage(page.Handle, 791u, hdc, new IntPtr(29)); }
                            finally { graphics.ReleaseHdc(hdc); }
                        }
                        shot.Save(Path.Combine(directory, "neural-populated-scroll-" + (light ? "light" : "dark") + ".png"));

                        foreach (Control list in new Control[] { nnInputList, nnOutputList })
                        {
                            // The strip width scales from 10 at 96 DPI and never drops below 10.
                            // At 144 DPI it is round(15) = 15, and the probe sits 15 / 2 = 7 px
                            // right of the list's client edge and 15 px above its bottom.
                            int strip = Math.Max(10, (int)Math.Round(10 * StationDpi.For(list) / 96d));
                            // The probe point is converted from list to screen to page coordinates
                            // so it indexes the page-sized bitmap.
                            Point probe = page.PointToClient(list.PointToScreen(new Point(list.ClientSize.Width + strip / 2, list.ClientSize.Height - 15)));
                            Color actual = shot.GetPixel(probe.X, probe.Y);
                            Color expected = light ? Color.FromArgb(226, 236, 242) : Color.FromArgb(7, 30, 44);
                            // The test requires exact ARGB equality: any other colour at that
                            // pixel fails the list for this theme.
                            bool opaque = actual.ToArgb() == expected.ToArgb();
                            passed &= opaque;
                            report.Add("theme=" + light + "; list=" + list.Name + "; strip=" + actual + "; expected=" + expected + "; opaque=" + opaque);
                        }
                    }
                }
            }
            finally
            {
                // The constants are restored and the lists refreshed, which also drops the copied
                // output items. Size and theme are reset next. ShowNeuralTestWindow is called with
                // 0 only if the window was not visible at the start.
                nnCollectConsts.Clear();
                nnCollectConsts.AddRange(savedConsts);
                NnRefreshInputList();
                ClientSize = savedSize;
                ApplyTheme(savedTheme);
                PerformLayout();
                FinishPageTransitions();
                if (!wasVisible) ShowNeuralTestWindow(Handle, 0);
            }
            // The report is written after the finally block, so it is produced when checks fail
            // but not when a step threw.
            report.Add("populatedListsNativeZOrderAndOpaqueStrip=" + passed);
            File.WriteAllLines(Path.Combine(directory, "neural-scroll-strip-validation.txt"), report);
            return passed;
        }

        //
        // ---------- 神经网络训练 ----------

        // 板卡参数作为神经网络的“恒定输入”：名称带 pd_ 前缀。
        List<KeyValuePair<string, double>> NnBoardPdParams()
        {
            // Names are returned without a prefix; NnRefreshInputList adds pd_. Any exception ends
            // collection and returns the rows gathered so far.
            var pd = new List<KeyValuePair<string, double>>();
            try
            {
                // Grid columns are created on demand so the Parameter and Value cells can be
                // looked up by name.
                if (boardParameterGrid.Columns.Count == 0) SetupBoardParameterGrid();
                // EndEdit commits a cell still being edited, so its typed value is read; a failure
                // here is ignored.
                try { boardParameterGrid.EndEdit(); } catch { }

                foreach (DataGridViewRow row in boardParameterGrid.Rows)
                {
                    // The placeholder new row and rows with a blank name are skipped.
                    if (row.IsNewRow) continue;
                    string name = ((row.Cells["Parameter"].Value) ?? "").ToString().Trim();
                    if (name.Length == 0) continue;
                    double v;
                    // Values parse with the invariant culture and Float style. "1.5e3" gives 1500,
                    // while "1,5" fails and that row is left out.
                    if (double.TryParse(((row.Cells["Value"].Value) ?? "").ToString().Trim(),
                        System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out v))
                        pd.Add(new KeyValuePair<string, double>(name, v));
                }
            }
            catch { }
            return pd;
        }
        // 候选列 = 固定遥测 + 板卡参数（pd_ 前缀）+ 用户自定义（const_ 前缀）。
        // 刷新候选列表：保留已选状态；板卡参数以“★ 名称 = 数值”列出
        void NnRefreshInputList()
        {
            // The method returns early until both list controls exist.
            if (nnInputList == null || nnOutputList == null) return;
            // Checked states are remembered by internal Name with ordinal comparison, because the
            // lists are cleared and refilled with new item objects.
            var prevIn = new HashSet<string>(StringComparer.Ordinal);
            var prevOut = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < nnInputList.Items.Count; i++) if (nnInputList.GetItemChecked(i)) prevIn.Add(((NnTrainColumnItem)nnInputList.Items[i]).Name);
            for (int i = 0; i < nnOutputList.Items.Count; i++) if (nnOutputList.GetItemChecked(i)) prevOut.Add(((NnTrainColumnItem)nnOutputList.Items[i]).Name);
            var pd = NnBoardPdParams();
            // The telemetry names are copied to an array under nnLock, so the rest of the method
            // works on a fixed snapshot.
            string[] all; lock (nnLock) all = nnTelemetrySeen.ToArray();

            nnInputList.Items.Clear();
            nnOutputList.Items.Clear();

            // 固定候选列（按优先级）
            for (int i = 0; i < NnColumnNames.Length; i++)
            {
                // Only fixed columns that telemetry has reported are offered, in NnColumnNames
                // order. Seen names outside NnColumnNames are not listed, but they still count in
                // the label at the end.
                if (Array.IndexOf(all, NnColumnNames[i]) < 0) continue;
                string name = NnColumnNames[i];
                nnInputList.Items.Add(new NnTrainColumnItem { Name = name, Display = NnDisplayName(name) });
                if (prevIn.Contains(name)) nnInputList.SetItemChecked(nnInputList.Items.Count - 1, true);
                nnOutputList.Items.Add(new NnTrainColumnItem { Name = name, Display = NnDisplayName(name) });
                if (prevOut.Contains(name)) nnOutputList.SetItemChecked(nnOutputList.Items.Count - 1, true);
            }
            // 板卡参数常数列
            foreach (var kv in pd)
            {
                // The pd_ prefix keeps board parameters apart from telemetry columns with the same
                // key, and lets their checked state be matched on the next refresh.
                string name = "pd_" + kv.Key;
                // G6 in the invariant culture keeps six significant digits, so 3.14159265 displays
                // as 3.14159.
                string val = kv.Value.ToString("G6", System.Globalization.CultureInfo.InvariantCulture);
                nnInputList.Items.Add(new NnTrainColumnItem { Name = name, Display = "★ " + kv.Key + " = " + val + "（板卡参数）" });
                if (prevIn.Contains(name)) nnInputList.SetItemChecked(nnInputList.Items.Count - 1, true);
                nnOutputList.Items.Add(new NnTrainColumnItem { Name = name, Display = "★ " + kv.Key + " = " + val + "（恒定）" });
                if (prevOut.Contains(name)) nnOutputList.SetItemChecked(nnOutputList.Items.Count - 1, true);
            }
            // 用户自定义恒定输入（const_ 前缀）
            foreach (var kv in nnCollectConsts)
            {
                // Custom constants go only to the input list, and each is checked regardless of
                // any earlier state.
                string name = "const_" + kv.Key;
                nnInputList.Items.Add(new NnTrainColumnItem { Name = name, Display = "★ 自定义 " + kv.Key });
                nnInputList.SetItemChecked(nnInputList.Items.Count - 1, true);
            }
            // all.Length counts every telemetry name seen, including names not listed above.
            if (nnCollectDetectLabel != null && !nnCollectDetectLabel.IsDisposed)
                nnCollectDetectLabel.Text = "回传 " + all.Length + " 项 · 参数 " + pd.Count + " 项";
        }
        bool NnAskCustomValue(out string name, out double value)
        {
            // The outputs are reset first, so a cancelled dialog returns false with an empty name
            // and 0. Value text that is not an invariant-culture number makes double.Parse throw
            // to the caller.
            name = ""; value = 0;
            TextBox nameBox, valueBox;
            using (var input = NnCreateInputDialog("添加自定义变量", "", true, out nameBox, out valueBox))
            {
                if (input.ShowDialog(this) != DialogResult.OK) return false;
                name = nameBox.Text.Trim();
                value = double.Parse(valueBox.Text.Trim(), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture);
                return true;
            }
        }
        // 神经网络高级超参数（层数/隐层宽度/学习率等）
        NumericUpDown[] NnAdvancedValues()
        {
            // This order is fixed. The caption array in NnCreateAdvancedDialog and the copy-back
            // in NnShowAdvancedParameters both pair entries with these eight controls by index.
            return new[] { nnLayers, nnWidth1, nnWidth2, nnWidth3, nnLearningRate, nnWeightDecay, nnPatience, nnSeed };
        }

        StationForm NnCreateAdvancedDialog(out NumericUpDown[] editors)
        {
            var dialog = new StationForm { Text = "训练高级参数", StartPosition = FormStartPosition.CenterParent, AutoScaleMode = AutoScaleMode.None, MinimumSize = new Size(560, 460), Size = new Size(780, 660), Font = new Font("Microsoft YaHei UI", 11.5f), MinimizeBox = false, MaximizeBox = false };
            int dialogWidth = dialog.Width;
            Rectangle screen = Screen.FromControl(this).WorkingArea;
            // The dialog size is clamped to the working area minus 40 on each axis. On a 1280 ×
            // 600 working area, the 780 × 660 default becomes 780 × 560.
            dialog.Size = new Size(Math.Min(dialogWidth, screen.Width - 40), Math.Min(dialog.Height, screen.Height - 40));
            var values = NnAdvancedValues();
            editors = new NumericUpDown[values.Length];
            var names = new[] { "网络层数（1–5）", "隐层 1 宽度（0 = 自动）", "隐层 2 宽度（0 = 自动）", "隐层 3 宽度（0 = 自动）",
                                "学习率", "权重衰减", "早停耐心（轮）", "种子起点" };
            // The right-to-left flow puts the first-added cancel button at the right edge, with OK
            // to its left.
            var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 66, Padding = new Padding(12, 5, 12, 5), FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
            var cancel = B("", null); var ok = B("", null); cancel.Width = ok.Width = 140;
            // Setting DialogResult on each button closes the modal dialog without click handlers;
            // AcceptButton and CancelButton map Enter and Esc to them.
            cancel.DialogResult = DialogResult.Cancel; ok.DialogResult = DialogResult.OK;
            bottom.Controls.Add(cancel); bottom.Controls.Add(ok);
            dialog.AcceptButton = ok; dialog.CancelButton = cancel;
            var panel = new BufferedPanel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(20, 12, 20, 12) };
            // Nine rows: the caption spans both columns of row 0, and editor i occupies row i + 1.
            var table = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, RowCount = 9, Padding = new Padding(4) };
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 60));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40));
            var caption = Caption("默认参数可直接使用；确定后应用，取消保留原值。");
            caption.AutoSize = false; caption.Dock = DockStyle.Fill;
            table.Controls.Add(caption, 0, 0); table.SetColumnSpan(caption, 2);
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, 60));
            for (int i = 0; i < values.Length; i++)
            {
                var source = values[i];
                // Each editor copies the range, decimal places, increment and value from its live
                // control. Edits therefore stay local until OK, and any accepted value already
                // lies within the source's range.
                var editor = new StationNumericUpDown { Minimum = source.Minimum, Maximum = source.Maximum, DecimalPlaces = source.DecimalPlaces, Increment = source.Increment, Value = source.Value, Font = new Font("Microsoft YaHei UI", 11.5f), Dock = DockStyle.Fill, Margin = new Padding(8, 8, 8, 8) };
                var label = Caption(names[i]); label.AutoSize = false; label.Dock = DockStyle.Fill; label.TextAlign = ContentAlignment.MiddleLeft;
                editors[i] = editor;
                table.Controls.Add(label, 0, i + 1); table.Controls.Add(editor, 1, i + 1);
                // Each row is at least 54 px tall, or the editor's preferred height plus 18 when
                // that is larger.
                table.RowStyles.Add(new RowStyle(SizeType.Absolute, (float)Math.Max(54, editor.PreferredSize.Height + 18)));
            }
            panel.Controls.Add(table); dialog.Controls.Add(panel); dialog.Controls.Add(bottom);
            dialog.BackColor = this.bg; dialog.ForeColor = this.ForeColor;
            ApplyThemeToControl(dialog, lightThemeActive); AlignButtonGroups(dialog);
            dialog.Shown += (s, e) => StationScrollReplacement.RefreshVisible(dialog);
            // The caller owns the returned dialog and disposes it; the editors stay usable while
            // the dialog lives.
            return dialog;
        }

        void NnShowAdvancedParameters()
        {
            NumericUpDown[] editors;
            using (var dialog = NnCreateAdvancedDialog(out editors))
            {
                // Only OK copies values back; cancel leaves every live control unchanged.
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                var targets = NnAdvancedValues();
                // Editor i is written to control i, in NnAdvancedValues order.
                for (int i = 0; i < targets.Length; i++) targets[i].Value = editors[i].Value;
            }
        }

        // ---------- 神经网络：训练页 ----------

        void BuildNnTrainTab(TabPage page)
        {
            nnTrainSets = new StationCheckedListBox { CheckOnClick = true, HorizontalScrollbar = true, Font = new Font("Microsoft YaHei UI", 11.5f) };
            nnTrainInputs = new StationCheckedListBox { CheckOnClick = true, HorizontalScrollbar = true, Font = new Font("Microsoft YaHei UI", 11.5f) };
            nnTrainOutputs = new StationCheckedListBox { CheckOnClick = true, HorizontalScrollbar = true, Font = new Font("Microsoft YaHei UI", 11.5f) };
            // Checking a data set queues a column refresh. If the columns were marked dirty while
            // the list was hidden, the list becoming visible queues the refresh again.
            nnTrainSets.ItemCheck += (s, ev) => NnQueueTrainColumns();
            nnTrainSets.VisibleChanged += (s, ev) => { if (nnTrainSets.Visible && nnTrainColumnsDirty) NnQueueTrainColumns(); };

            // 说明文字用白色，方便阅读
            nnTrainSummary = L("", 10, Color.White);
            nnTrainSummary.AutoSize = false;
            nnEpochs = D(3000, 100, 50000, 100, 0);
            nnValStrategy = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Microsoft YaHei UI", 12) };
            nnValStrategy.Items.AddRange(new object[] { "留出 1 组验证", "指定组数验证", "K 折交叉验证" });
            nnValStrategy.SelectedIndex = 0;
            // Only strategy index 1 (指定组数验证) uses a group count, so the group editor is enabled
            // for that choice alone. It starts disabled to match the initial index 0.
            nnValStrategy.SelectedIndexChanged += (s, ev) => { nnValGroups.Enabled = nnValStrategy.SelectedIndex == 1; };
            nnValGroups = D(1, 1, 8, 1, 0); nnValGroups.Enabled = false;
            nnEnsembles = D(3, 1, 5, 1, 0);
            nnLayers = D(3, 1, 5, 1, 0);
            nnWidth1 = D(0, 0, 1024, 1, 0);
            nnWidth2 = D(0, 0, 1024, 1, 0);
            nnWidth3 = D(0, 0, 1024, 1, 0);
            nnLearningRate = D(0.001m, 0.00001m, 1, 0.0005m, 5);
            nnWeightDecay = D(0.0001m, 0, 0.01m, 0.0001m, 6);
            nnPatience = D(300, 20, 5000, 10, 0);
            nnSeed = D(42, 0, 99999, 1, 0);
            nnAdvancedToggle = B("高级参数…", (s, ev) => NnShowAdvancedParameters());
            var nnAddTrainConst = B("＋ 添加自定义输入", NnAddTrainConst);
            SetButtonState(nnAddTrainConst, "positive");
            nnTrainButton = B("开始训练", NnTrain);
            nnInterruptButton = B("中断训练", NnInterruptTrain);
            SetButtonState(nnInterruptButton, "danger");
            nnInterruptButton.Enabled = false;
            nnProgressBar = new StationProgressBar { Minimum = 0, Maximum = 100, Value = 0, Height = 14 };
            nnFilterTimeMin = D(0, 0, 100000, 1, 2); nnFilterTimeMax = D(0, 0, 100000, 1, 2);
            nnFilterSigma = D(0, 0, 20, 0.5m, 2);
            var nnFilterSigmaCaption = Caption("异常阈值 σ（0=关闭）"); nnFilterSigmaCaption.AutoSize = false;
            page.Controls.Add(nnFilterSigmaCaption);
            var nnFilterCaption = Caption("数据筛选 · 时间范围(s)"); nnFilterCaption.AutoSize = false;
            nnTrainingState = L("", 12, Color.Silver); nnTrainingState.AutoSize = false;
            nnTrainOutput = new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                BorderStyle = BorderStyle.FixedSingle,
                Font = new Font("Microsoft YaHei UI", 11.5f),
                Text = "训练日志显示在这里。",
                BackColor = Color.FromArgb(8, 24, 40),
                ForeColor = Color.White
            };

            var setCaption = Caption("训练数据集（当前模型 + 共享库）"); setCaption.AutoSize = false;
            var inCaption = Caption("训练输入参数"); inCaption.AutoSize = false;
            var outCaption = Caption("训练输出"); outCaption.AutoSize = false;
            var baseCaption = Caption("训练参数（默认值均经过验证，可保持不动）"); baseCaption.AutoSize = false;
            baseCaption.TextAlign = ContentAlignment.MiddleLeft;
            var epochsCaption = Caption("训练轮数"); epochsCaption.AutoSize = false;
            var strategyCaption = Caption("验证策略"); strategyCaption.AutoSize = false;
            var valGroupsCaption = Caption("验证组数"); valGroupsCaption.AutoSize = false;
            var ensemblesCaption = Caption("集成数"); ensemblesCaption.AutoSize = false;

            page.Controls.Add(nnTrainOutput);
            page.Controls.Add(nnTrainingState);
            page.Controls.Add(nnTrainButton);
            page.Controls.Add(nnAdvancedToggle);
            page.Controls.Add(nnEnsembles);
            page.Controls.Add(ensemblesCaption);
            page.Controls.Add(nnValGroups);
            page.Controls.Add(valGroupsCaption);
            page.Controls.Add(nnValStrategy);
            page.Controls.Add(strategyCaption);
            page.Controls.Add(nnEpochs);
            page.Controls.Add(epochsCaption);
            page.Controls.Add(baseCaption);
            page.Controls.Add(nnTrainSummary);
            page.Controls.Add(nnTrainSets);
            page.Controls.Add(setCaption);
            page.Controls.Add(nnTrainInputs);
            page.Controls.Add(inCaption);
            var inputSelection = NnSelectionBar(nnTrainInputs, "NnTrainInputSelection");
            var outputSelection = NnSelectionBar(nnTrainOutputs, "NnTrainOutputSelection");
            page.Controls.Add(inputSelection);
            page.Controls.Add(outputSelection);
            page.Controls.Add(nnTrainOutputs);
            page.Controls.Add(outCaption);
            page.Controls.Add(nnAddTrainConst);
            page.Controls.Add(nnInterruptButton);
            nnProgressBar.Visible = false;
            page.Controls.Add(nnFilterSigma);
            page.Controls.Add(nnFilterTimeMax);
            page.Controls.Add(nnFilterTimeMin);
            page.Controls.Add(nnFilterCaption);

            // The layout closure captures three pieces of state: a re-entry flag, the last applied
            // signature, and a count of passes since the signature last matched.
            bool trainLayoutRunning = false;
            string trainLayoutKey = null;
            int trainLayoutPasses = 0;
            MethodInvoker layout = null;
            EventHandler resizeLayout = null;
            LayoutEventHandler pageLayout = null;
            layout = delegate
            {
                // SetBounds below raises Layout on the page, which calls back into this closure;
                // the flag drops those nested calls.
                if (trainLayoutRunning) return;
                trainLayoutRunning = true;
                try
                {
                    var source = page.Size; int x = ScaleX(180);
                    int w = source.Width - x - ScaleX(70), h = source.Height;
                    // A pass stops early after more than 12 unsettled passes, when no width
                    // remains after the 180 and 70 margins, or when the page is shorter than
                    // ScaleY(520). If the page is visible, or after 15 passes, the handlers are
                    // detached and nnTrainLayout is cleared, so later resizes no longer reach this
                    // closure through these events.
                    if (trainLayoutPasses++ > 12 || w <= 0 || h < ScaleY(520))
                    {
                        if (page.Visible || trainLayoutPasses > 15) { nnTrainLayout = null; page.Resize -= resizeLayout; page.Layout -= pageLayout; }
                        return;
                    }
                    // The signature is taken before any control moves and stored at the end of the
                    // pass. A pass that moves controls is therefore followed by one more full
                    // pass, and only the third call finds a match and resets the counter.
                    string signature = source.Width + "x" + source.Height + "|" + nnEpochs.Location + "|" + nnValStrategy.Location + "|" + nnValGroups.Location + "|" + nnEnsembles.Location + "|" + nnTrainButton.Location + "|" + nnFilterTimeMax.Location + "|" + nnTrainSets.Location + "|" + nnTrainInputs.Location + "|" + nnTrainOutputs.Location + "|" + StationScrollReplacement.HorizontalSignature(nnTrainSets) + "#" + StationScrollReplacement.HorizontalSignature(nnTrainInputs) + "#" + StationScrollReplacement.HorizontalSignature(nnTrainOutputs) + "|" + inputSelection.Location + "|" + inputSelection.Size + "|" + outputSelection.Location + "|" + outputSelection.Size;
                    if (signature == trainLayoutKey) { trainLayoutPasses = 0; return; }
                    // The input list, the output list and the filter block each get up to
                    // ScaleX(320). At scale 1 with a 1600 px page, w = 1600 - 180 - 70 = 1350 and
                    // (1350 - 72) / 3 = 426, so three = 320.
                    int three = Math.Min(ScaleX(320), (w - ScaleX(72)) / 3), boost = ScaleY(28);
                    nnEnsembles.SetBounds(x + ScaleX(124), ScaleY(332), ScaleX(120), ScaleY(46)); ensemblesCaption.SetBounds(x, ScaleY(336), ScaleX(96), ScaleY(34));
                    nnValGroups.SetBounds(x + ScaleX(414), ScaleY(332), ScaleX(120), ScaleY(46)); valGroupsCaption.SetBounds(x + ScaleX(290), ScaleY(336), ScaleX(120), ScaleY(34));
                    nnValStrategy.SetBounds(x + ScaleX(832), ScaleY(332), ScaleX(280), ScaleY(46)); strategyCaption.SetBounds(x + ScaleX(546), ScaleY(336), ScaleX(280), ScaleY(34));
                    nnEpochs.SetBounds(x + ScaleX(1230), ScaleY(332), ScaleX(130), ScaleY(46)); epochsCaption.SetBounds(x + ScaleX(1114), ScaleY(336), ScaleX(110), ScaleY(34));
                    baseCaption.SetBounds(x, ScaleY(292), w, ScaleY(34));
                    nnTrainSummary.SetBounds(x, ScaleY(378), w, ScaleY(72));

                    // 数据集 / 输入 / 输出列表
                    nnTrainSets.SetBounds(x, ScaleY(160), Math.Min(ScaleX(700), w), ScaleY(82)); setCaption.SetBounds(x, ScaleY(122), Math.Min(ScaleX(700), w), ScaleY(34));
                    nnTrainInputs.SetBounds(x, ScaleY(532), three, ScaleY(112) + boost); inCaption.SetBounds(x, ScaleY(456), three, ScaleY(34));
                    // The output list starts three plus ScaleX(36) right of x, which is 180 + 320
                    // + 36 = 536 in that example.
                    nnTrainOutputs.SetBounds(x + three + ScaleX(36), ScaleY(532), three, ScaleY(112) + boost); outCaption.SetBounds(x + three + ScaleX(36), ScaleY(456), three, ScaleY(34));
                    // The selection bars sit between the captions and the lists and are brought to
                    // the front of the z-order after each move.
                    inputSelection.SetBounds(x, ScaleY(490), three, ScaleY(42));
                    inputSelection.BringToFront();
                    outputSelection.SetBounds(x + three + ScaleX(36), ScaleY(490), three, ScaleY(42));
                    outputSelection.BringToFront();

                    // 「＋ 添加自定义输入」靠右，与列表不挤住
                    nnAddTrainConst.SetBounds(x + w - ScaleX(314), ScaleY(150), ScaleX(304), ScaleY(66));
                    // 状态行与按钮同高，右侧留出安全距离
                    nnTrainingState.SetBounds(x, source.Height - ScaleY(91), w - ScaleX(942), ScaleY(66));
                    // At scale 1 the buttons are laid out right to left with 12 px gaps. Train
                    // ends at x + w - 8, interrupt spans x + w - 668 to x + w - 344, advanced
                    // spans x + w - 930 to x + w - 680, and the state label above ends at x + w -
                    // 942.
                    nnTrainButton.SetBounds(x + w - ScaleX(332), source.Height - ScaleY(96), ScaleX(324), ScaleY(76));
                    nnAdvancedToggle.SetBounds(x + w - ScaleX(930), source.Height - ScaleY(96), ScaleX(250), ScaleY(76));
                    nnInterruptButton.SetBounds(x + w - ScaleX(668), source.Height - ScaleY(96), ScaleX(324), ScaleY(76));

                    // 日志在「开始训练」上方
                    nnTrainOutput.SetBounds(x, ScaleY(682), w, Math.Max(ScaleY(40), source.Height - ScaleY(782)));

                    // 进度条位于状态行上方
                    nnProgressBar.SetBounds(x, source.Height - ScaleY(166), w - ScaleX(36), ScaleY(28));
                    Control filterSigma = nnFilterSigmaCaption;
                    if (filterSigma != null)
                    {
                        // Page controls are found by AccessibleName; any that match are hidden in
                        // the narrow branch below.
                        Control filterMin = page.Controls.OfType<Control>().FirstOrDefault(c => c is NumericUpDown && c.AccessibleName == "数据筛选时间范围 最小值（s）");
                        Control filterMax = page.Controls.OfType<Control>().FirstOrDefault(c => c is NumericUpDown && c.AccessibleName == "数据筛选时间范围 最大值（s）");
                        int controlWidth = ScaleX(114); int controlTop = source.Height - ScaleY(52); int captionTop = source.Height - ScaleY(90);
                        int title;
                        // Wide pages put the filter editors in a row right of the output list, at
                        // title = x + 2 × three + ScaleX(72), which is 892 in the example.
                        // Narrower pages move them to the bottom rows beside the caption.
                        if (w >= ScaleX(380))
                        {
                            title = x + three * 2 + ScaleX(72);
                            nnFilterTimeMin.SetBounds(title, ScaleY(494), controlWidth, ScaleY(42));
                            nnFilterTimeMax.SetBounds(title + ScaleX(10) + controlWidth, ScaleY(494), controlWidth, ScaleY(42));
                            nnFilterSigma.SetBounds(title + ScaleX(36) + controlWidth * 2, ScaleY(494), controlWidth, ScaleY(42));
                            nnFilterCaption.SetBounds(title, ScaleY(456), ScaleX(10) + controlWidth * 2, ScaleY(34));
                            filterSigma.SetBounds(title + ScaleX(36) + controlWidth * 2, ScaleY(456), ScaleX(226), ScaleY(34));
                        }
                        else
                        {
                            title = x; int controlX = x + ScaleX(126); if (filterMin != null) filterMin.Visible = false; if (filterMax != null) filterMax.Visible = false;
                            nnFilterTimeMin.SetBounds(controlX, controlTop, controlWidth, ScaleY(42));
                            nnFilterTimeMax.SetBounds(controlX + controlWidth + ScaleX(10), controlTop, controlWidth, ScaleY(42));
                            nnFilterSigma.SetBounds(controlX + (controlWidth + ScaleX(10)) * 2, controlTop, controlWidth, ScaleY(42));
                            nnFilterCaption.SetBounds(title, captionTop, ScaleX(248), ScaleY(34));
                            filterSigma.SetBounds(controlX + (controlWidth + ScaleX(10)) * 2, captionTop - ScaleY(34), ScaleX(226), ScaleY(34));
                        }
                    }
                    // The key is stored only after a full pass; the early returns above keep the
                    // previous key.
                    trainLayoutKey = signature;
                }
                finally { trainLayoutRunning = false; }
            };
            resizeLayout = (s, ev) => layout();
            pageLayout = (s, ev) => layout();
            // The handlers are attached before the first call so that call can detach them.
            // nnTrainLayout is assigned afterwards, so it still holds the closure even if the
            // first call cleared it.
            page.Resize += resizeLayout; page.Layout += pageLayout; layout();
            nnTrainLayout = layout;

            // The summary, data sets and train columns are filled only after every control above
            // has been created and laid out.
            NnRefreshTrainSummary();
            NnRefreshTrainSets();
            NnPopulateTrainColumns();
        }

    }
}
