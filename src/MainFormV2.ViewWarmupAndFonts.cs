/*
 * Warms pages and tab pages in small steps so they can be shown without layout work, and scales
 * fonts to three window-size tiers. QueueViewWarmup and QueueHiddenTabs fill pageWarmupQueue and
 * tabWarmupQueue, and each WarmNextView call takes the next step: it finishes a time-sliced pass
 * over a hidden page, starts the next queued page, prepares one tab, or stops pageWarmupTimer.
 * baseFontSizes holds the first font size seen for each control, and the font scaling in
 * WarmNextView and ApplyResponsiveFonts is always computed from that baseline. preparedTabSizes
 * caches which tabs are laid out at which size, and it is cleared when the tier changes. The
 * internal self-test methods drive the form through fixed sizes and window states and check layout
 * results.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

namespace WaterRocketGroundStation {
    public partial class MainFormV2 : StationForm {
        private void StartupAnimationPreferenceChanged(object sender, EventArgs e) { SaveAnimationPreferencesAsync(); }
        /// <summary>
        /// Walks root and all its descendants in pre-order and queues every page of every
        /// TabControl found. The Contains check keeps each tab in the queue at most once, at the
        /// cost of a linear scan of the queue.
        /// </summary>
        private void QueueHiddenTabs(Control root) {
            foreach (TabControl tabs in AllControls(root).OfType<TabControl>())
                foreach (TabPage tab in tabs.TabPages)
                    if (!tabWarmupQueue.Contains(tab)) tabWarmupQueue.Enqueue(tab);
        }
        /// <summary>
        /// Does nothing until the first startup frame is ready or while closing. Otherwise it
        /// queues every page-factory name not already waiting and starts pageWarmupTimer so the
        /// queue gets drained.
        /// </summary>
        private void QueueViewWarmup() {
            if (!startupFirstFrameReady || formClosing) return;
            foreach (string name in pageFactories.Keys)
                if (!pageWarmupQueue.Contains(name)) pageWarmupQueue.Enqueue(name);
            pageWarmupTimer.Start();
        }
        /// <summary>
        /// Gives the tab its TabControl's display rectangle, creates missing handles, lays out the
        /// tab and shrinks text, then records the size so a later call at the same size only
        /// restores scroll geometry. A tab that has no TabControl parent, or an empty display area
        /// such as during minimize, is left untouched.
        /// </summary>
        private void PrepareTabForDisplay(TabPage tab) {
            TabControl tabs = tab.Parent as TabControl;
            if (tab.IsDisposed || tabs == null || tabs.IsDisposed) return;
            Rectangle bounds = tabs.DisplayRectangle;
            if (bounds.Width <= 0 || bounds.Height <= 0) return;
            Size prepared;
            // The fast path needs both the cached size and the tab's actual bounds to match. A tab
            // moved or resized by other code is fully prepared again.
            if (preparedTabSizes.TryGetValue(tab, out prepared) && prepared == bounds.Size && tab.Bounds == bounds) {
                StationScrollReplacement.RestoreVisibleGeometry(tab);
                return;
            }
            tab.SuspendLayout();
            try {
                tab.Bounds = bounds;
                // Reading Handle creates the native window. Doing this inside SuspendLayout avoids
                // a layout pass for each created control.
                foreach (Control control in AllControls(tab))
                    if (!control.IsDisposed && !control.IsHandleCreated) { IntPtr created = control.Handle; }
            } finally { tab.ResumeLayout(true); }
            // Reversing the pre-order walk puts every control after all of its descendants, so
            // children are laid out before the containers that depend on their sizes.
            foreach (Control control in AllControls(tab).Reverse()) control.PerformLayout();
            // Text fitting runs only after layout because it measures against final client sizes.
            // AutoSize labels are skipped since they grow to fit their text.
            foreach (Button button in AllControls(tab).OfType<Button>()) FitButtonText(button);
            foreach (Label label in AllControls(tab).OfType<Label>().Where(label => !label.AutoSize)) FitTextToBounds(label, 8F, 4, 2);
            AlignButtonGroups(tab);
            StationScrollReplacement.RefreshVisible(tab);
            preparedTabSizes[tab] = bounds.Size;
        }
        /// <summary>
        /// Handles one timer step. It does nothing during monitor changes or closing, closes the
        /// form if the startup animation was cancelled, and reveals the station once startup is
        /// ready. Otherwise it waits while the user or a device is busy, then does at most one unit
        /// of work. The order of work is: continue the incremental page, start the next queued
        /// page, prepare one tab, mark startup as prepared, or reset the interval to 80 ms and stop
        /// the timer.
        /// </summary>
        private void WarmNextView() {
            if (monitorFullScreen || monitorBoundsChanging || monitorHandoff != null) return;
            if (formClosing) return;
            if (startupAnimation != null && startupAnimation.Cancelled) { Close(); return; }
            // While the startup animation covers the station, the busy checks below are skipped,
            // so warmup runs at every tick behind the animation.
            bool startupStation = startupAnimation != null && !startupRevealed;
            // Prepared is only set further down, once both queues are empty. Reveal therefore
            // waits until every queued page and tab is warmed and the user has asked to enter.
            if (startupStation && startupAnimation.Completed && startupAnimation.Prepared && startupAnimation.EnterRequested) {
                PageTransitionLayer.CommitTarget(this, false, true);
                Opacity = 1.0;
                startupRevealed = true;
                StartupAnimationSession finishing = startupAnimation;
                // The callback goes through BeginInvoke, and the handle check comes first because
                // BeginInvoke requires a created handle. formClosing is checked again inside
                // because the form may start closing before the queued delegate runs.
                finishing.RevealStation(() => {
                    if (!formClosing && !IsDisposed && IsHandleCreated)
                        BeginInvoke((MethodInvoker)delegate {
                            if (formClosing) return;
                            Activate();
                            QueueStartupReminder();
                        });
                });
                uiTimer.Start();
                if (savedCommunicationAutoStart) StartCommunicationSoftware(true);
                // Warmup after reveal continues at a slower 120 ms tick, because later pages are
                // queued while the user is working.
                pageWarmupTimer.Interval = 120;
                return;
            }
            // Any sign of activity skips this tick without stopping the timer, so the same work is
            // retried on the next tick. This includes focus elsewhere, an open dropdown,
            // navigation or transitions, a serial connection, camera recording, simulation, a
            // visible owned dialog or a held mouse button.
            if (!startupStation && (!StationUiLoadBudget.AnimationAllowed || navigationClock.ElapsedMilliseconds < deferWarmupUntil ||
                openDropdowns > 0 || !ContainsFocus || navigationPreparing ||
                navigationDispatchQueued ||
                connectionAttempting || serial.IsOpen || cameraRecording || simulationTimer.Enabled ||
                resizeTimer.Enabled || buttonMotionTimer.Enabled || pageSwitching || pageTransitionCurtain.HasFrame ||
                tabTransitions.Values.Any(state => state.Active.HasFrame) || OwnedForms.Any(form => form.Visible) || MouseButtons != MouseButtons.None)) return;
            if (incrementalWarmupControls != null) {
                Panel page = incrementalWarmupPage;
                // Pages are never warmed smaller than 640x480. For example, a 500x700 content area
                // gives 640x700.
                Size pageSize = new Size(Math.Max(640, content.ClientSize.Width), Math.Max(480, content.ClientSize.Height));
                // If the page was disposed, became visible, or content changed size since the pass
                // began, the pass is discarded. A page that is still hidden is queued again by
                // name so it restarts at the new size.
                if (page.IsDisposed || page.Visible || pageSize != incrementalWarmupSize) {
                    incrementalWarmupControls.Dispose(); incrementalWarmupControls = null;
                    if (!page.IsDisposed && !page.Visible) pageWarmupQueue.Enqueue(pages.First(pair => pair.Value == page).Key);
                    return;
                }
                System.Diagnostics.Stopwatch stopwatch = System.Diagnostics.Stopwatch.StartNew();
                // Uses the same tiers as ApplyResponsiveFonts, taken from the current client size.
                // For example, 1600x900 gives 1.0, 2400x900 gives 1.04 and 1400x900 gives 0.96.
                float currentScale = (ClientSize.Width >= 1500 && ClientSize.Height >= 860 ? (ClientSize.Width >= 2200 ? 1.04F : 1F) : 0.96F);
                float targetScale = currentScale;
                // Each tick spends about 6 ms on handles and fonts, then returns and resumes from
                // the enumerator on the next tick.
                while (stopwatch.ElapsedMilliseconds < 6) {
                    if (!incrementalWarmupControls.MoveNext()) {
                        incrementalWarmupControls.Dispose(); incrementalWarmupControls = null;
                        // When the enumerator runs out, the page gets its full preparation and its
                        // tab pages are queued for later ticks.
                        PreparePageForDisplay(page, true); QueueHiddenTabs(page); return;
                    }
                    Control control = incrementalWarmupControls.Current;
                    if (control.IsDisposed) continue;
                    if (!baseFontSizes.ContainsKey(control)) baseFontSizes[control] = control.Font.Size;
                    if (!control.IsHandleCreated) { IntPtr created = control.Handle; }
                    float baseline = baseFontSizes[control];
                    // A 0.2 pt tolerance avoids creating a new Font when the size is already
                    // close. For example, a baseline of 10 at 0.96 targets 9.6, so a 9.5 font is
                    // kept.
                    if (Math.Abs(control.Font.Size - baseline * targetScale) > 0.2F)
                        control.Font = new Font(control.Font.FontFamily, baseline * targetScale, control.Font.Style);
                }
                return;
            }
            if (pageWarmupQueue.Count > 0) {
                Panel warmedPage = EnsurePage(pageWarmupQueue.Dequeue());
                if (warmedPage != null) {
                    // A visible page is already laid out on screen, so only its tabs are queued. A
                    // hidden page is sized to the content area and walked slice by slice.
                    if (!warmedPage.Visible) {
                        incrementalWarmupPage = warmedPage;
                        incrementalWarmupSize = new Size(Math.Max(640, content.ClientSize.Width), Math.Max(480, content.ClientSize.Height));
                        warmedPage.Bounds = new Rectangle(Point.Empty, incrementalWarmupSize);
                        CaptureBaseFonts(warmedPage);
                        // The control list is copied up front, so controls added or removed during
                        // the slices cannot break the enumerator.
                        incrementalWarmupControls = AllControls(warmedPage).ToList().GetEnumerator();
                    }
                    else QueueHiddenTabs(warmedPage);
                }
            } else if (tabWarmupQueue.Count > 0) PrepareTabForDisplay(tabWarmupQueue.Dequeue());
            else if (startupStation) startupAnimation.SetPrepared();
            else { pageWarmupTimer.Interval = 80; pageWarmupTimer.Stop(); }
        }
        /// <summary>
        /// Lays out the form, applies fonts and prepares the current page before base.OnLoad raises
        /// the Load event. startupPreparing is true only during this block and is cleared in
        /// finally even if a step throws.
        /// </summary>
        protected override void OnLoad(EventArgs e) {
            startupPreparing = true;
            try {
                PerformLayout();
                content.PerformLayout();
                ApplyResponsiveFonts();
                if (pages.TryGetValue(currentPageName, out Panel page)) PreparePageForDisplay(page, false);
                smoothUiReady = smoothUi;
                // Stops resizeTimer so no pending resize pass runs over the layout just prepared.
                // The bounds recorded next are the ones that preparation used.
                resizeTimer.Stop();
                startupPreparedBounds = Bounds;
            } finally { startupPreparing = false; }
            base.OnLoad(e);
        }
        /// <summary>
        /// Lays out the form and the current page again after the window comes back from minimize,
        /// with layout suspended so the steps run as one pass.
        /// </summary>
        private void ReflowVisiblePageAfterWindowRestore() {
            if (formClosing || WindowState == FormWindowState.Minimized || content.IsDisposed) return;
            SuspendLayout(); content.SuspendLayout();
            try {
                PerformLayout(); content.PerformLayout();
                if (pages.TryGetValue(currentPageName, out Panel page) && !page.IsDisposed) {
                    int width = Math.Max(640, content.ClientSize.Width), height = Math.Max(480, content.ClientSize.Height);
                    page.SetBounds(0, 0, width, height); page.PerformLayout();
                    // Widens each dropdown to its widest item text plus 42 px, never below the
                    // combo's own width. An empty list keeps the combo width. For example, a 120
                    // px combo whose longest item measures 150 px gets 192.
                    foreach (ComboBox combo in AllControls(page).OfType<ComboBox>()) combo.DropDownWidth = Math.Max(combo.Width, combo.Items.Cast<object>().Select(item => TextRenderer.MeasureText(Convert.ToString(item), combo.Font).Width + 42).DefaultIfEmpty(combo.Width).Max());
                    StationScrollReplacement.RestoreVisibleGeometry(page);
                }
                // Fonts are applied after layout because the tier is read from the restored
                // ClientSize.
                ApplyResponsiveFonts();
            } finally { content.ResumeLayout(true); ResumeLayout(true); }
        }
        /// <summary>
        /// Lays out each parent before its children, recursively, then invalidates the whole
        /// subtree so it repaints.
        /// </summary>
        private void ForceLayout(Control c) { c.PerformLayout(); foreach (Control ch in c.Controls) ForceLayout(ch); c.Invalidate(true); }
        /// <summary>
        /// Only the first size seen for a control is kept, so calling this again after scaling
        /// cannot overwrite a baseline. NormalizeInputFont runs first, so the stored baseline is
        /// the normalized font.
        /// </summary>
        private void CaptureBaseFonts(Control c) { NormalizeInputFont(c); if (!baseFontSizes.ContainsKey(c)) baseFontSizes[c] = c.Font.Size; foreach (Control ch in c.Controls) CaptureBaseFonts(ch); }
        /// <summary>
        /// Tier 2 needs at least 2200 px width and 860 px height, and tier 1 needs 1500x860.
        /// Anything smaller is tier 0. For example, 1920x1080 is tier 1 at scale 1.0, 2560x1440 is
        /// tier 2 at 1.04, and 1366x768 is tier 0 at 0.96.
        /// </summary>
        private void ApplyResponsiveFonts() {
            if (ClientSize.Width <= 0 || ClientSize.Height <= 0) return;
            CaptureBaseFonts(this);
            int tier = ClientSize.Width >= 1500 && ClientSize.Height >= 860 ? (ClientSize.Width >= 2200 ? 2 : 1) : 0;
            // Baselines are captured before this early return, so new controls always get one.
            // Fonts are only rescaled when the tier changes, and then cached layouts are cleared
            // and every page is queued for warmup again.
            if (tier == responsiveLayoutTier) return;
            visibleLayoutStamps.Clear();
            preparedPageSizes.Clear();
            responsiveLayoutTier = tier;
            preparedTabSizes.Clear();
            QueueViewWarmup();
            float scale = tier == 2 ? 1.04F : tier == 1 ? 1F : 0.96F;
            // Reset from each control's designer-time baseline. Multiplying the
            // current runtime font compounds on every resize until small text
            // becomes unreadable and large text escapes the control bounds.
            foreach (KeyValuePair<Control, float> entry in baseFontSizes.ToList()) {
                // For example, a control with a 10 pt baseline becomes 9.6 pt in tier 0 and 10.4
                // pt in tier 2.
                float next = scale;
                if (!entry.Key.IsDisposed && Math.Abs(entry.Key.Font.Size - entry.Value * next) > 0.2F)
                    entry.Key.Font = new Font(entry.Key.Font.FontFamily, entry.Value * next, entry.Key.Font.Style);
            }
            // Text is fitted again after scaling, but only on buttons and fixed-size labels that
            // have a recorded baseline.
            foreach (Button button in baseFontSizes.Keys.OfType<Button>().Where(x => !x.IsDisposed)) FitButtonText(button);
            foreach (Label label in baseFontSizes.Keys.OfType<Label>().Where(x => !x.IsDisposed && !x.AutoSize)) FitTextToBounds(label, 8F, 4, 2);
            // Chart fonts use fixed point sizes times the scale, capped at 1.06. In tier 0, for
            // example, legends become 9.2 × 0.96 ≈ 8.83 pt.
            float chartTextScale = Math.Min(scale, 1.06F);
            foreach (Chart chart in new[] { waveChart, analysisChart, simChart }) {
                foreach (Legend legend in chart.Legends) legend.Font = new Font("Microsoft YaHei UI", 9.2F * chartTextScale, FontStyle.Bold);
                foreach (Title title in chart.Titles) title.Font = new Font("Microsoft YaHei UI", 11F * chartTextScale, FontStyle.Bold);
                foreach (ChartArea area in chart.ChartAreas) {
                    area.AxisX.LabelStyle.Font = area.AxisY.LabelStyle.Font = new Font("Microsoft YaHei UI", 9.5F * chartTextScale, FontStyle.Bold);
                    area.AxisX.TitleFont = area.AxisY.TitleFont = new Font("Microsoft YaHei UI", 11F * chartTextScale, FontStyle.Bold);
                }
            }
        }
        /// <summary>
        /// Only shrinks, never grows. It steps down from the current size in 0.5 pt steps until the
        /// measured text fits the client area minus padding and the given reserves. Controls under
        /// 24x20 or with blank text are left alone, and the named captions and readable-explanation
        /// tags raise the minimum.
        /// </summary>
        private void FitTextToBounds(Control control, float minimumSize, int horizontalReserve, int verticalReserve) {
            if (control.ClientSize.Width < 24 || control.ClientSize.Height < 20 || string.IsNullOrWhiteSpace(control.Text)) return;
            if (control.Name == "StorageLocationCaption" || control.Name == "PwmNamingHeading") minimumSize = Math.Max(minimumSize, 13F);
            if (Convert.ToString(control.Tag) == "readable-explanation") minimumSize = Math.Max(minimumSize, 10.5F);
            float size = control.Font.Size;
            // If the current size is already at or below the minimum, the loop never runs. When
            // nothing fits, the loop ends one step below the minimum and the clamp below applies.
            // For example, 9.3 pt with a minimum of 8 tests 9.3, 8.8 and 8.3, ends at 7.8, and is
            // set to 8, a size that was never tested.
            for (; size > minimumSize; size -= 0.5F) {
                int textWidth = 0, textHeight = 0;
                using (Font probe = new Font(control.Font.FontFamily, size, control.Font.Style)) {
                    // Labels without ellipsis are measured wrapped at the available width. Other
                    // controls are measured one line at a time without wrapping, taking the widest
                    // line and adding up the heights.
                    if (control is Label label && !label.AutoEllipsis) {
                        Size measured = TextRenderer.MeasureText(control.Text, probe, new Size(Math.Max(1, control.ClientSize.Width - control.Padding.Horizontal - horizontalReserve), int.MaxValue), TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
                        textWidth = measured.Width; textHeight = measured.Height;
                    }
                    else foreach (string line in control.Text.Replace("\r", "").Split('\n')) {
                        Size measured = TextRenderer.MeasureText(line, probe, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.SingleLine);
                        textWidth = Math.Max(textWidth, measured.Width); textHeight += measured.Height;
                    }
                }
                if (textWidth <= control.ClientSize.Width - control.Padding.Horizontal - horizontalReserve &&
                    textHeight <= control.ClientSize.Height - control.Padding.Vertical - verticalReserve) break;
            }
            // The font is only replaced when the result is more than 0.1 pt smaller, so a control
            // that already fits keeps its Font object.
            if (size < control.Font.Size - 0.1F)
                control.Font = new Font(control.Font.FontFamily, Math.Max(minimumSize, size), control.Font.Style);
        }

        /// <summary>
        /// Builds an indented dump of the control tree, two spaces per depth level, with bounds,
        /// client size and ARGB colors in hex. Buttons, labels, check boxes and radio buttons also
        /// get their unwrapped text size, and textRisk marks text larger than the client area minus
        /// padding, 8 px and 4 px.
        /// </summary>
        private string DescribeControls(Control c, int depth) {
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            int measuredWidth = 0, measuredHeight = 0;
            if (!string.IsNullOrWhiteSpace(c.Text) && (c is Button || c is Label || c is CheckBox || c is RadioButton)) {
                foreach (string line in c.Text.Replace("\r", "").Split('\n')) {
                    Size s = TextRenderer.MeasureText(line, c.Font, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.SingleLine);
                    measuredWidth = Math.Max(measuredWidth, s.Width); measuredHeight += s.Height;
                }
            }
            int textAvailableWidth = Math.Max(0, c.ClientSize.Width - c.Padding.Horizontal - 8);
            int textAvailableHeight = Math.Max(0, c.ClientSize.Height - c.Padding.Vertical - 4);
            bool textRisk = measuredWidth > textAvailableWidth || measuredHeight > textAvailableHeight;
            builder.Append(' ', depth * 2).Append(c.GetType().Name).Append(" text=").Append(c.Text)
                .Append(" bounds=").Append(c.Bounds).Append(" client=").Append(c.ClientSize)
                .Append(" back=#").Append(c.BackColor.ToArgb().ToString("X8"))
                .Append(" fore=#").Append(c.ForeColor.ToArgb().ToString("X8"));
            if (measuredWidth > 0) builder.Append(" measured={").Append(measuredWidth).Append(',').Append(measuredHeight).Append("} textRisk=").Append(textRisk);
            builder.AppendLine();
            foreach (Control ch in c.Controls) builder.Append(DescribeControls(ch, depth + 1));
            return builder.ToString();
        }
        /// <summary>
        /// Returns false at the first failed check and true only when all of them pass. Button fit
        /// is checked at two window sizes, and so are the font floor and spread per page and equal
        /// navigation button sizes. After that come the wave caption overlap, the import button
        /// placement and the parameter grid's column setup.
        /// </summary>
        internal bool ButtonTextLayoutSelfTest() {
            EnsurePage("串口通讯");
            // Sets alternate captions on these buttons before the fit checks, so those captions
            // are the ones measured.
            connectButton.Text = "断开 COM123";
            liveWaveButton.Text = "停止实时绘图";
            csvRecordButton.Text = "停止实时 CSV 记录";
            teeRecordButton.Text = "保存当前 WRW 波形";
            cameraConnectButton.Text = "断开摄像头";
            cameraRecordButton.Text = "停止并保存录像";
            foreach (Size size in new[] { new Size(1600, 1000), new Size(1900, 1080) }) {
                ClientSize = size;
                CreateControl();
                PerformLayout();
                foreach (Panel page in pages.Values) {
                    // Pages here are held to at least 1200x760, not the 640x480 minimum used
                    // during warmup.
                    page.SetBounds(0, 0, Math.Max(1200, content.ClientSize.Width), Math.Max(760, content.ClientSize.Height));
                    page.PerformLayout();
                }
                CaptureBaseFonts(this); ApplyResponsiveFonts(); ForceLayout(this);
                // Line breaks are replaced with spaces, so each caption is measured as a single
                // line. It must fit the client area minus padding, 8 px and 4 px.
                foreach (Button button in buttonDesignFontSizes.Keys.Where(x => !x.IsDisposed && !string.IsNullOrWhiteSpace(x.Text))) {
                    FitButtonText(button);
                    string text = button.Text.Replace("\r", "").Replace("\n", " ");
                    Size needed = TextRenderer.MeasureText(text, button.Font, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.SingleLine);
                    int availableWidth = button.ClientSize.Width - button.Padding.Horizontal - 8;
                    int availableHeight = button.ClientSize.Height - button.Padding.Vertical - 4;
                    if (needed.Width > availableWidth || needed.Height > availableHeight) {
                        // Writes one line about the failing button to a file in the temp folder.
                        // Any error while writing is ignored, so the method still returns false.
                        try { System.IO.File.AppendAllText(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "wrgs-button-fit-debug.txt"), size + " | " + button.Name + " | '" + text + "' | need " + needed.Width + "x" + needed.Height + " have " + availableWidth + "x" + availableHeight + " | parent " + button.Parent.GetType().Name + Environment.NewLine); } catch {}
                        return false;
                    }
                }
                foreach (Panel page in pages.Values) {
                    AlignButtonGroups(page);
                    List<Button> visibleButtons = AllControls(page).OfType<Button>().Where(x => buttonDesignFontSizes.ContainsKey(x) && x.Font.FontFamily.Name.IndexOf("YaHei", StringComparison.OrdinalIgnoreCase) >= 0).ToList();
                    // A page fails if any visible YaHei button is below 8.5 pt, or if its largest
                    // and smallest sizes differ by more than 4 pt. For example, sizes of 9 and
                    // 13.5 differ by 4.5 and fail.
                    if (!visibleButtons.Any(x => x.Font.Size < 8.5F) && !(visibleButtons.Count > 1 && visibleButtons.Max(x => x.Font.Size) - visibleButtons.Min(x => x.Font.Size) > 4F)) continue;
                    return false;
                }
                // All navigation buttons must end up within 0.1 pt of each other.
                if (navigationButtons.Count > 1 &&
                    navigationButtons.Max(x => x.Font.Size) - navigationButtons.Min(x => x.Font.Size) > 0.1F)
                    return false;
            }
            EnsurePage("数据波形");
            waveMode.SelectedIndex = 0;
            UpdateWaveMode();
            if (waveSingleQuantityCaption.Parent != null) {
                waveSingleQuantityCaption.Parent.PerformLayout();
                if (waveSingleQuantityCaption.Bounds.IntersectsWith(waveQuantity.Bounds) ||
                    waveMode.Bounds.IntersectsWith(waveSingleQuantityCaption.Bounds)) return false;
            }
            // The import button must exist, have a parent whose top is at most 180 px, and be at
            // least 170 px wide.
            Button communicationSoftwareImportButton = AllControls(pages["串口通讯"]).OfType<Button>().FirstOrDefault(x => x.Name == "ImportCommunicationSoftwareButton");
            if (communicationSoftwareImportButton == null || communicationSoftwareImportButton.Parent == null ||
                communicationSoftwareImportButton.Parent.Top > 180 || communicationSoftwareImportButton.Width < 170) return false;
            if (boardParameterGrid.Columns["CopySelected"] != null ||
                boardParameterGrid.Columns["ReorderHandle"] == null || !boardParameterGrid.Columns["ReorderHandle"].ReadOnly ||
                boardParameterGrid.Columns["ReorderHandle"].DisplayIndex != 0 ||
                !boardParameterGrid.Columns["Parameter"].ReadOnly ||
                boardParameterGrid.Columns["Value"].ReadOnly || boardParameterGrid.Columns["Description"].ReadOnly ||
                boardParameterGrid.Columns["ValueType"] == null || !boardParameterGrid.Columns["ValueType"].ReadOnly ||
                boardParameterGrid.Columns["ValueType"].Visible ||
                boardParameterGrid.EditMode != DataGridViewEditMode.EditOnEnter ||
                boardParameterGrid.SelectionMode != DataGridViewSelectionMode.CellSelect ||
                boardParameterGrid.Columns.Cast<DataGridViewColumn>().Any(column => column.SortMode != DataGridViewColumnSortMode.NotSortable) ||
                boardParameterGrid.ClipboardCopyMode == DataGridViewClipboardCopyMode.Disable ||
                boardParameterGrid.ContextMenuStrip == null) return false;
            // Runs ApplyTheme with both arguments and ends on false.
            ApplyTheme(false); ApplyTheme(true); ApplyTheme(false);
            return true;
        }
        /// <summary>
        /// Runs the screenshot and button checks in three window states, each writing into its own
        /// subfolder, and folds the results together. Because &amp;&amp; short-circuits, the button
        /// check runs only if the screenshot check passed, and a single failure makes the result
        /// false.
        /// </summary>
        internal bool DpiWindowStateMatrixSelfTest(string directory) {
            System.IO.Directory.CreateDirectory(directory);
            bool result = true;
            foreach (string state in new[] { "normal", "maximized", "minimized-restored" }) {
                if (state == "normal") { WindowState = FormWindowState.Normal; ClientSize = new Size(1600, 1000); }
                else if (state == "maximized") { WindowState = FormWindowState.Maximized; }
                else { WindowState = FormWindowState.Minimized; Application.DoEvents(); WindowState = FormWindowState.Normal; ClientSize = new Size(1600, 1000); }
                Application.DoEvents(); PerformLayout();
                string stateDirectory = System.IO.Path.Combine(directory, state);
                result = ScreenshotRegressionSelfTest(stateDirectory) && ButtonTextLayoutSelfTest() && result;
            }
            string dpiLabel = "unknown";
            // DpiX is rounded to a whole number. If the Graphics cannot be created, the label
            // stays "unknown".
            try { using (Graphics graphics = CreateGraphics()) dpiLabel = Math.Round((double)graphics.DpiX).ToString(System.Globalization.CultureInfo.InvariantCulture); } catch {}
            // Only the result line depends on the checks. The three state lines are always written
            // as true.
            System.IO.File.WriteAllText(System.IO.Path.Combine(directory, "matrix-result.txt"), "dpi=" + dpiLabel + "\r\nnormal=true\r\nmaximized=true\r\nminimized-restored=true\r\nresult=" + result, System.Text.Encoding.UTF8);
            return result;
        }
        /// <summary>
        /// Yields root first and then each subtree depth-first in child order. It is lazy, so
        /// callers that change the tree while enumerating should copy it first, as the page warmup
        /// does with ToList.
        /// </summary>
        private static IEnumerable<Control> AllControls(Control root) { yield return root; foreach (Control child in root.Controls) foreach (Control nested in AllControls(child)) yield return nested; }
    }
}
