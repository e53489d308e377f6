/*
 * Two self-test routines drive the main form through several client sizes and both themes. After
 * each layout pass they read control geometry, fonts and colors, append descriptive lines to a
 * list, and write that list to a text file in the given directory. Each result is ANDed into
 * valuecheck, so a method returns true only if every check passed, while later checks still run
 * and log. Both save the client size, the theme and the neural test window state before the try
 * block and restore them in finally. CaptureValidationFrame saves PNG snapshots at chosen sizes,
 * and CaptionFits is the shared test for a button caption. Application.DoEvents is called between
 * layout changes so that queued layout and paint work has run before anything is measured.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using System.Web.Script.Serialization;

namespace WaterRocketGroundStation
{
    public partial class MainFormV2 : StationForm
    {
        /// <summary>
        /// Runs six passes (three sizes times light and dark). Each pass checks training tab 0,
        /// training tab 2 and the "数据波形" toolbar, and the "串口通讯" button is also checked in the
        /// narrow dark pass. Afterwards it opens the advanced-parameters dialog twice, once
        /// cancelled and once accepted, then navigates rapidly and checks that the settings tab
        /// keeps its extent and output bounds.
        /// </summary>
        internal bool V1368LayoutSelfTest(string directory)
        {
            Directory.CreateDirectory(directory);
            List<string> observed = new List<string>();
            bool valuecheck = true;
            Size originalSize = ClientSize;
            bool originalLight = lightThemeActive;
            // The finally block calls ShowNeuralTestWindow(Handle, 0) only when this was false, so
            // a window that was already visible is left as it was.
            bool neuralTestWindow = IsNeuralTestWindowVisible(Handle);
            try
            {
                // The pages must exist before the pages[...] lookups below and before ShowPage
                // switches to them.
                foreach (string page in new[] {"串口通讯", "数据波形", "神经网络训练"}) EnsurePage(page);
                ShowNeuralTestWindow(Handle, 4);
                // First() throws if the training page contains no TabControl, which ends the test
                // before any line is logged.
                TabControl training = pages["神经网络训练"].Controls.OfType<TabControl>().First();
                foreach (Size size in new[] {new Size(1280, 760), new Size(1900, 1080), new Size(2480, 1390)})
                {
                    foreach (bool light in new[] {true, false})
                    {
                        // Size, fonts, theme and layout are applied in this order on every pass,
                        // so each measurement sees exactly the combination named in its log line.
                        ClientSize = size;
                        ApplyResponsiveFonts();
                        ApplyTheme(light);
                        PerformLayout();
                        ShowPage("神经网络训练", true);
                        training.SelectedIndex = 0;
                        FinishPageTransitions();
                        Application.DoEvents();
                        // Resetting the scroll to the origin keeps child Bounds in unscrolled
                        // coordinates, so the ClientRectangle.Contains test below compares like
                        // with like.
                        training.SelectedTab.AutoScrollPosition = Point.Empty;
                        Application.DoEvents();
                        AlignButtonGroups(training.SelectedTab);
                        bool collection = CaptionFits(nnRefreshParams) && training.SelectedTab.ClientRectangle.Contains(nnRefreshParams.Bounds);
                        // First() throws if no label on the tab starts with "采样频率".
                        Label datasetCaption = training.SelectedTab.Controls.OfType<Label>().First(label => label.Text.StartsWith("采样频率"));
                        // The name box must be at least its preferred height, and the caption must
                        // start at least 8 px below it. For example, a box whose Bottom is 120
                        // needs the caption Top to be 128 or more.
                        bool datasetFits = nnDatasetNameBox.Height >= nnDatasetNameBox.PreferredHeight &&
                                          datasetCaption.Top >= nnDatasetNameBox.Bottom + 8;
                        observed.Add("size=" + size + "; light=" + light + "; collectionRefreshFits=" + collection + "; datasetNameFullyVisible=" + datasetFits);
                        valuecheck &= collection && datasetFits;
                        training.SelectedIndex = 2;
                        FinishPageTransitions();
                        Application.DoEvents();
                        // The expected caption color is fixed per theme, (0,73,120) for light and
                        // (145,185,210) for dark, and is compared by exact equality.
                        bool helpThemeCorrect = nnDtCaption.ForeColor == (light ? Color.FromArgb(0, 73, 120) : Color.FromArgb(145, 185, 210));
                        // Both trace controls must end at or left of the chart's right edge and
                        // must not overlap each other.
                        bool inferenceFits = nnTraceStart.Right <= nnInferChart.Right &&
                                             nnTraceEnd.Right <= nnInferChart.Right &&
                                             !nnTraceStart.Bounds.IntersectsWith(nnTraceEnd.Bounds);
                        valuecheck &= helpThemeCorrect && inferenceFits;
                        observed.Add("inferenceHelpTheme=" + helpThemeCorrect + "; inferenceNumericRangesFit=" + inferenceFits);
                        // The temporary series is only a probe for the color SeriesThemeColor
                        // would give index 0 on this chart, and it is disposed right after. In the
                        // dark theme the !light short-circuit skips the call and the check passes.
                        using (Series blueCurve = new Series("theme-probe"))
                        {
                            bool blueContrast = !light ||
                                                SeriesThemeColor(nnInferChart, blueCurve, 0, true) == Color.FromArgb(0, 73, 145);
                            valuecheck &= blueContrast;
                            observed.Add("inferenceBlueCurveContrast=" + blueContrast);
                        }
                        if (size.Width == 1280 && light)
                        {
                            training.SelectedTab.AutoScrollPosition = Point.Empty;
                            CaptureValidationFrame(
                                pages["神经网络训练"],
                                Path.Combine(directory, "inference-narrow-light.png"));
                        }
                        if (size.Width == 1280 && !light)
                        {
                            ShowPage("串口通讯", true);
                            Application.DoEvents();
                            // Single throws unless exactly one button in the page tree has this
                            // caption.
                            Button findNext = AllControls(pages["串口通讯"])
                                .OfType<Button>().Single(button => button.Text == "查找下一处");
                            AlignButtonGroups(findNext.Parent);
                            // Besides fitting its caption and lying inside its parent, the button
                            // must end at least 10 px short of the parent's client width. For
                            // example, a width of 300 allows Right up to 290.
                            bool findNextFits = CaptionFits(findNext) &&
                                                findNext.Parent.ClientRectangle.Contains(findNext.Bounds) &&
                                                findNext.Right <= findNext.Parent.ClientSize.Width - 10;
                            valuecheck &= findNextFits;
                            observed.Add("findNextCaptionAndParentFit=" + findNextFits + "; size=" + findNext.Size +
                                         "; font=" + findNext.Font.Size);
                        }
                        ShowPage("数据波形", true);
                        Application.DoEvents();
                        FlowLayoutPanel toolbar = AllControls(pages["数据波形"]).OfType<FlowLayoutPanel>()
                            .Single(flow => flow.Name == "WaveToolbar");
                        // The button array is taken once, so both caption rounds test the same set
                        // of toolbar buttons.
                        Button[] buttons = toolbar.Controls.OfType<Button>().ToArray();
                        foreach (string caption in new[] {"开始实时 CSV 记录", "停止实时 CSV 记录"})
                        {
                            // Each caption is set with a fixed 14pt bold font. Layout runs before
                            // AlignButtonGroups so alignment sees the new caption, and runs again
                            // after it so the toolbar reflects the aligned sizes.
                            csvRecordButton.Text = caption;
                            csvRecordButton.Font = new Font("Microsoft YaHei UI", 14f, FontStyle.Bold);
                            wavePageLayout();
                            Application.DoEvents();
                            AlignButtonGroups(toolbar);
                            wavePageLayout();
                            bool captions = buttons.All(button => CaptionFits(button) && toolbar.ClientRectangle.Contains(button.Bounds));
                            // Every font must be within 0.05pt of the first button's font. For
                            // example, 10.5 against 10.54 passes, but 10.5 against 10.6 fails.
                            bool uniform = buttons.All(button => Math.Abs(button.Font.Size - buttons[0].Font.Size) < 0.05f);
                            valuecheck &= captions && uniform;
                            observed.Add("waveCaption=" + caption + "; allToolbarCaptionsAndParentFit=" + captions +
                                         "; uniform=" + uniform + "; height=" + toolbar.Height);
                        }
                        // Only the text is put back; the 14pt bold font set above stays on the
                        // button.
                        csvRecordButton.Text = "开始实时 CSV 记录";
                        // In the mid-size light pass the wave toolbar is captured, and then
                        // training tab 0 is shown again for the collection snapshot.
                        if (size.Width == 1900 && light)
                        {
                            CaptureValidationFrame(
                                pages["数据波形"],
                                Path.Combine(directory, "wave-toolbar-light.png"));
                            ShowPage("神经网络训练", true);
                            training.SelectedIndex = 0;
                            FinishPageTransitions();
                            Application.DoEvents();
                            training.SelectedTab.AutoScrollPosition = Point.Empty;
                            CaptureValidationFrame(
                                pages["神经网络训练"],
                                Path.Combine(directory, "collection-light.png"));
                        }
                    }
                }
                // When the size loop ends the form is still at 2480x1390 in the dark theme. The
                // settings tab's scroll extent and output bounds taken here become the baseline
                // for every later comparison.
                ShowPage("神经网络训练", true);
                training.SelectedIndex = 1;
                FinishPageTransitions();
                Application.DoEvents();
                TabPage settingsPage = training.SelectedTab;
                settingsPage.AutoScrollPosition = Point.Empty;
                Size initialExtent = settingsPage.AutoScrollMinSize;
                Rectangle outputBounds = nnTrainOutput.Bounds;
                // These references are taken before any dialog opens. After each round they must
                // have no parent and must not be disposed.
                NumericUpDown[] references = NnAdvancedValues();
                decimal originalSeed = nnSeed.Value;
                // The Cancel round runs in the light theme and the OK round in the dark theme,
                // because ApplyTheme receives result == Cancel.
                foreach (DialogResult result in new[] {DialogResult.Cancel, DialogResult.OK})
                {
                    ApplyTheme(result == DialogResult.Cancel);
                    Application.DoEvents();
                    bool visited = false;
                    bool rowsFit = false;
                    // The timer is started before the click. Its Tick, which runs on the UI
                    // thread's message loop, polls every 80 ms for the form titled "训练高级参数",
                    // handles it once and stops. The checks after the click assume the click does
                    // not return until that happened; otherwise visited stays false.
                    using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer {Interval = 80})
                    {
                        timer.Tick += delegate {
                            StationForm dialog = Application.OpenForms.OfType<StationForm>().FirstOrDefault(form => form.Text == "训练高级参数");
                            if (dialog == null) return;
                            timer.Stop();
                            visited = true;
                            // The seed box is the only NumericUpDown whose Maximum is 99999. It is
                            // set to originalSeed + 1, so with a seed of 42 the dialog shows 43.
                            NumericUpDown seedBox = AllControls(dialog).OfType<NumericUpDown>().Single(box => box.Maximum == 99999);
                            seedBox.Value = originalSeed + 1;
                            // Every StationNumericUpDown in the dialog must be at least its
                            // RequiredWidth and lie fully inside its parent.
                            rowsFit = AllControls(dialog).OfType<StationNumericUpDown>().All(
                                box => box.Width >= box.RequiredWidth && box.Parent.ClientRectangle.Contains(box.Bounds));
                            CaptureValidationFrame(dialog, Path.Combine(
                                directory,
                                result == DialogResult.OK ? "advanced-parameters-dialog.png" : "advanced-parameters-dialog-light.png"));
                            // DialogResult is set before Close so that the dialog finishes with
                            // the result under test.
                            dialog.DialogResult = result;
                            dialog.Close();
                        };
                        timer.Start();
                        nnAdvancedToggle.PerformClick();
                    }
                    bool trainingPageUnchanged = settingsPage.AutoScrollMinSize == initialExtent &&
                                                 nnTrainOutput.Bounds == outputBounds;
                    // After OK, nnSeed must hold the edited value (43 in the example); after
                    // Cancel it must still hold the original (42).
                    bool valuesCorrect = nnSeed.Value == (result == DialogResult.OK ? originalSeed + 1 : originalSeed);
                    bool originalSettingsRetained = references.All(box => box.Parent == null && !box.IsDisposed);
                    valuecheck &= visited && rowsFit && trainingPageUnchanged && valuesCorrect && originalSettingsRetained;
                    observed.Add("advancedDialog=" + result + "; visited=" + visited + "; rowsFit=" + rowsFit +
                                 "; trainingPageUnchanged=" + trainingPageUnchanged + "; valuesCorrect=" + valuesCorrect +
                                 "; originalSettingsRetained=" + originalSettingsRetained);
                }
                // The OK round changed the seed, so it is restored before the navigation check.
                nnSeed.Value = originalSeed;
                // The original focused training layout must remain stable after repeated navigation.
                for (int visit = 0; visit < 12; ++visit)
                {
                    training.SelectedIndex = 0;
                    training.SelectedIndex = 1;
                    ShowPage("数据波形", true);
                    ShowPage("神经网络训练", true);
                    FinishPageTransitions();
                    Application.DoEvents();
                }
                bool stableAfterNavigation = settingsPage.AutoScrollMinSize == initialExtent &&
                                             nnTrainOutput.Bounds == outputBounds;
                observed.Add("trainingStableAfterDialogAndRapidNavigation=" + stableAfterNavigation);
                valuecheck &= stableAfterNavigation;
            }
            finally
            {
                // Size and theme are restored even if a check throws. The log file below is
                // written only when no exception escaped.
                ClientSize = originalSize;
                ApplyTheme(originalLight);
                FinishPageTransitions();
                if (!neuralTestWindow) ShowNeuralTestWindow(Handle, 0);
            }
            File.WriteAllLines(Path.Combine(directory, "v1368-layout-validation.txt"), observed);
            return valuecheck;
        }
        /// <summary>
        /// Both dimensions must fit. For example, text measuring 90x20 in a reserved 88x24 area
        /// fails on width.
        /// </summary>
        private bool CaptionFits(Button button)
        {
            Size textSize = MeasureButtonCaption(button, button.Font);
            Rectangle reserved = ButtonCaptionRectangle(button);
            return textSize.Width <= reserved.Width && textSize.Height <= reserved.Height;
        }

        /// <summary>
        /// Passes the bitmap's device context to the control's window through SendMessage with the
        /// message and flag values shown, then saves whatever was drawn to the path. The HDC is
        /// released in finally so the Graphics can be disposed.
        /// </summary>
        private void CaptureValidationFrame(Control control, string path)
        {
            using (Bitmap frame = new Bitmap(control.Width, control.Height))
            {
                using (Graphics graphics = Graphics.FromImage(frame))
                {
                    IntPtr hdc = graphics.GetHdc();
                    try { SendMessage(control.Handle, 0x317, hdc, new IntPtr(0x0000001D)); }
                    finally { graphics.ReleaseHdc(hdc); }
                }
                frame.Save(path);
            }
        }

        /// <summary>
        /// Creates all eight pages, then runs six size-and-theme passes on training tab 1. Each
        /// pass records the baseline positions, makes eight round trips through "地面站介绍", and
        /// compares. It then checks the intro rich text boxes and, after the loop, controls on the
        /// serial, video and path pages.
        /// </summary>
        internal bool V1367LayoutSelfTest(string directory)
        {
            Directory.CreateDirectory(directory);
            List<string> observed = new List<string>();
            bool valuecheck = true;
            Size originalSize = ClientSize;
            bool originalLight = lightThemeActive;
            bool neuralTestWindow = IsNeuralTestWindowVisible(Handle);
            try
            {
                foreach (string page in new[] {"串口通讯", "神经网络训练", "地面站介绍", "飞行路径", "视频跟踪", "数据波形", "虚拟仿真", "程序设置"})
                    EnsurePage(page);
                ShowNeuralTestWindow(Handle, 4);
                TabControl training = pages["神经网络训练"].Controls.OfType<TabControl>().First();
                foreach (Size size in new[] {new Size(1400, 820), new Size(1900, 1080), new Size(2480, 1390)})
                {
                    foreach (bool light in new[] {true, false})
                    {
                        ClientSize = size;
                        ApplyResponsiveFonts();
                        ApplyTheme(light);
                        PerformLayout();
                        ShowPage("神经网络训练", true);
                        training.SelectedIndex = 1;
                        FinishPageTransitions();
                        Application.DoEvents();
                        Application.DoEvents();
                        TabPage trainPage = training.SelectedTab;
                        Size initialExtent = trainPage.AutoScrollMinSize;
                        Rectangle buttonBounds = nnAdvancedToggle.Bounds;
                        Rectangle outputBounds = nnTrainOutput.Bounds;
                        // AutoScrollPosition is zero or negative, so offsetting by its negation
                        // turns display bounds into content coordinates. For example, a Top of 100
                        // with the scroll at Y = -50 becomes 150, which keeps the comparison
                        // independent of where the scroll settles.
                        Point scroll = trainPage.AutoScrollPosition;
                        buttonBounds.Offset(-scroll.X, -scroll.Y);
                        outputBounds.Offset(-scroll.X, -scroll.Y);
                        // Each visit lays out the tab while another page is shown and then
                        // re-selects the tab. Eight visits must leave the extent and the
                        // normalized bounds unchanged.
                        for (int visit = 0; visit < 8; ++visit)
                        {
                            ShowPage("地面站介绍", true);
                            trainPage.PerformLayout();
                            ShowPage("神经网络训练", true);
                            training.SelectedIndex = 0;
                            training.SelectedIndex = 1;
                            FinishPageTransitions();
                            Application.DoEvents();
                        }
                        Rectangle finalButtonBounds = nnAdvancedToggle.Bounds;
                        Rectangle finalOutputBounds = nnTrainOutput.Bounds;
                        Point finalScroll = trainPage.AutoScrollPosition;
                        finalButtonBounds.Offset(-finalScroll.X, -finalScroll.Y);
                        finalOutputBounds.Offset(-finalScroll.X, -finalScroll.Y);
                        bool trainingStable = nnAdvancedToggle.Visible &&
                                              initialExtent == trainPage.AutoScrollMinSize &&
                                              buttonBounds == finalButtonBounds &&
                                              outputBounds == finalOutputBounds;
                        // The advanced toggle needs at least a 10.5pt font, a Top no more than 4
                        // px above nnEnsembles, and the train button strictly below it.
                        bool advancedReadable = nnAdvancedToggle.Font.Size >= 10.5f &&
                                                nnAdvancedToggle.Top >= nnEnsembles.Top - 4 &&
                                                nnTrainButton.Top > nnAdvancedToggle.Bottom;
                        // This scans every StationNumericUpDown in the whole form, not only the
                        // training page.
                        bool rangesFit = AllControls(this).OfType<StationNumericUpDown>()
                            .All(box => box.Width >= box.RequiredWidth);
                        bool guideBorderless = AllControls(pages["地面站介绍"]).OfType<RichTextBox>()
                            .All(text => text.BorderStyle == BorderStyle.None);
                        observed.Add("size=" + size + "; light=" + light + "; expandedLayoutStable=" + trainingStable +
                                     "; readableAdvanced=" + advancedReadable + "; numericRangesFit=" + rangesFit +
                                     "; guideBorderless=" + guideBorderless +
                                     "; extent=" + initialExtent + "/" + trainPage.AutoScrollMinSize +
                                     "; advanced=" + buttonBounds + "/" + finalButtonBounds +
                                     "; log=" + outputBounds + "/" + finalOutputBounds +
                                     "; layout=" + trainPage.Tag);
                        valuecheck &= trainingStable && advancedReadable && rangesFit && guideBorderless;
                        if (size.Width == 1900 && light)
                        {
                            // Snapshot taken inline, with the same steps as
                            // CaptureValidationFrame.
                            using (Bitmap frame = new Bitmap(pages["神经网络训练"].Width, pages["神经网络训练"].Height))
                            {
                                using (Graphics graphics = Graphics.FromImage(frame))
                                {
                                    IntPtr hdc = graphics.GetHdc();
                                    try { SendMessage(pages["神经网络训练"].Handle, 0x317, hdc, new IntPtr(0x0000001D)); }
                                    finally { graphics.ReleaseHdc(hdc); }
                                }
                                frame.Save(Path.Combine(directory, "advanced-training-light.png"));
                            }
                        }
                        ShowPage("地面站介绍", true);
                        Application.DoEvents();
                        // Each visible box is brought to front and its replacement bars are
                        // refreshed four times. Its client size must stay the same and the visible
                        // bars must cover their reserved strip, and one log line is added per box.
                        foreach (RichTextBox intro in AllControls(pages["地面站介绍"])
                            .OfType<RichTextBox>().Where(text => text.Visible))
                        {
                            Size initialIntroSize = intro.ClientSize;
                            for (int visit = 0; visit < 4; ++visit)
                            {
                                intro.BringToFront();
                                StationScrollReplacement.RefreshVisible(intro);
                            }
                            bool introStable = intro.ClientSize == initialIntroSize &&
                                               StationScrollReplacement.VisibleBarsCoverTheirReservedStrip(intro);
                            valuecheck &= introStable;
                            observed.Add("introductionNativeStripStable=" + introStable);
                        }
                    }
                }
                // These checks run only once, at the last size and theme the loop left in place.
                ShowPage("串口通讯", true);
                Application.DoEvents();
                // Single throws unless exactly one button has this Name.
                Button sendButton = AllControls(pages["串口通讯"]).OfType<Button>()
                    .Single(button => button.Name == "SendCustomBoardTextButton");
                int sendTextWidth = TextRenderer.MeasureText(sendButton.Text, sendButton.Font).Width;
                // The text must fit the client width minus the horizontal padding minus 12 px. For
                // example, a width of 200 with 10 px of padding allows up to 178.
                bool sendTextFullyFits = sendTextWidth <= sendButton.ClientSize.Width - sendButton.Padding.Horizontal - 12;
                ComboBox[] options = new[] {connectionModeBox, protocolBox, portBox, baudBox};
                // All four combo boxes must share the first box's Left and font size, and the size
                // is compared exactly.
                bool connectionOptionsAligned = options.All(
                    box => box.Left == options[0].Left && box.Font.Size == options[0].Font.Size);

                ShowPage("视频跟踪", true);
                Application.DoEvents();
                // The array holds every button beside cameraConnectButton in its parent, including
                // that button itself.
                Button[] toolbarButtons = cameraConnectButton.Parent.Controls.OfType<Button>().ToArray();
                bool videoToolbarUniform = toolbarButtons.All(
                    button => button.Margin == cameraConnectButton.Margin &&
                              button.Padding == cameraConnectButton.Padding &&
                              button.Height == cameraConnectButton.Height &&
                              Math.Abs(button.Font.Size - cameraConnectButton.Font.Size) < 0.05f);

                ShowPage("飞行路径", true);
                Application.DoEvents();
                // All() returns true when the page holds no ThemedTabControl.
                bool pathContentFrameHidden = AllControls(pages["飞行路径"]).OfType<ThemedTabControl>()
                    .All(tabs => tabs.HideContentFrame && tabs.HideTabMarker);
                observed.Add("sendTextFullyFits=" + sendTextFullyFits +
                             "; connectionOptionsAligned=" + connectionOptionsAligned +
                             "; videoToolbarUniform=" + videoToolbarUniform +
                             "; pathContentFrameHidden=" + pathContentFrameHidden);
                valuecheck &= sendTextFullyFits && connectionOptionsAligned &&
                              videoToolbarUniform && pathContentFrameHidden;
            }
            finally
            {
                ClientSize = originalSize;
                ApplyTheme(originalLight);
                // Unlike the other test, this one lays the form out again after restoring, before
                // finishing transitions.
                PerformLayout();
                FinishPageTransitions();
                if (!neuralTestWindow) ShowNeuralTestWindow(Handle, 0);
            }
            File.WriteAllLines(Path.Combine(directory, "v1367-layout-validation.txt"), observed);
            return valuecheck;
        }
    }
}
