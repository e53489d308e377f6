/*
 * Builds and refreshes the wave chart for three display modes: multi-file comparison,
 * single-quantity comparison and the plain single chart. UpdateWaveMode (often reached through
 * QueueWaveModeUpdate) shows or hides the settings controls for the active mode. It then hands off
 * to RebuildMultiTeeChart, ConfigureSingleQuantityComparison or UpdateWaveVisibility. In
 * multi-file mode, each entry of teeComparisonWaves owns its own chart area, titles, series and
 * WaveTimeBar. Its ViewStart/ViewSpan drive ApplyMultiTeeWindow, which zooms the X axis, syncs the
 * time bar and fits the Y axis. The applyingMultiTeeWindow flag is raised while these zooms are
 * applied from code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Media;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using System.Drawing;
using System.Web.Script.Serialization;
using System.IO.Ports;

namespace WaterRocketGroundStation {
    public partial class MainFormV2 : StationForm {
        /// <summary>
        /// Works incrementally: a file whose area exists and whose preparation signature is
        /// unchanged is skipped, and every other file has its visuals removed and recreated. Row
        /// geometry is in chart percentages, so it is derived from the current chart height in
        /// pixels.
        /// </summary>
        private void RebuildMultiTeeChart() {
            using (StationDiagnostics.Measure("绘图/多文件增量准备")) {
            using (waveChart.DeferPlotPainting()) {
                waveChart.DiscardFrame();
                // This check runs after the frame is discarded, so leaving multi-file mode or
                // disposing the chart still clears any pending frame.
                if (!IsMultiTeeMode || waveChart.IsDisposed) return;
                LayoutWaveChartSurface();
                waveChart.BeginInit();
                try {
                    // A file whose area is not found gets its signature cleared, so the loop below
                    // cannot skip it and recreates its visuals.
                    foreach (var item in teeComparisonWaves.Where(x => MultiArea(x) == null)) item.PreparedSignature = null; // 删除后按剩余文件重排一次
                    // Hides the single-chart channel series; series named with the "__" or
                    // "MultiTeeSeries" prefixes are left untouched.
                    foreach (var series in waveChart.Series.Cast<Series>().Where(x => !x.Name.StartsWith("__") && !x.Name.StartsWith("MultiTeeSeries", StringComparison.Ordinal))) series.Enabled = false;
                    for (int q = 0; q < 7; q++) waveChart.ChartAreas["C" + q].Visible = false;
                    var oldArea = waveChart.ChartAreas["A0"];
                    oldArea.Visible = false;
                    // Returning here still runs EndInit in the finally block, but the ready flag
                    // and the relayout below are skipped.
                    if (teeComparisonWaves.Count == 0) return;
                    // Converts fixed pixel heights to percentages of the chart; e.g. at 800 px the
                    // 80 px legend band is 10%, and with three files each row gets (100 - 10) / 3
                    // = 30%.
                    float legendH = 80f * 100f / Math.Max(1, waveChart.Height);
                    float rowStep = (100f - legendH) / teeComparisonWaves.Count;
                    float titleH = 54f * 100f / Math.Max(1, waveChart.Height), timeH = 18f * 100f / Math.Max(1, waveChart.Height);
                    float plotH = MultiTeeOuterHeight * 100f / Math.Max(1, waveChart.Height);
                    var palette = lightThemeActive ? ThemePalette.SeriesLight : ThemePalette.SeriesDark;
                    var legend = waveChart.Legends.FindByName("MultiTeeLegend");
                    if (legend == null) {
                        legend = new Legend("MultiTeeLegend") { Docking = Docking.Top, Alignment = StringAlignment.Center, TableStyle = LegendTableStyle.Wide, BackColor = Color.Transparent, ForeColor = TextPrimary, Font = new Font("Microsoft YaHei UI", 11.5f, FontStyle.Bold), IsTextAutoFit = true, AutoFitMinFontSize = 8, IsEquallySpacedItems = true };
                        waveChart.Legends.Add(legend);
                    }
                    legend.Position = new ElementPosition(4, 0, 94, legendH);
                    legend.ForeColor = TextPrimary;
                    // 顶部图例中文字相同的曲线只显示一次。
                    var legendLabels = new HashSet<string>(StringComparer.Ordinal);
                    for (int r = 0; r < teeComparisonWaves.Count; r++) {
                        var group = teeComparisonWaves[r];
                        string areaName = MultiAreaName(group), preparationSignature = MultiTeePreparationSignature(group);
                        // An unchanged file keeps its existing area, titles, series and time bar;
                        // only changed or new files fall through to be rebuilt.
                        if (MultiArea(group) != null && group.PreparedSignature == preparationSignature) continue;
                        if (MultiArea(group) != null) RemoveMultiTeeVisuals(group, r);
                        group.PreparedSignature = preparationSignature;
                        float legendY = legendH + r * rowStep;
                        var area = Area(areaName, MultiTeeQuantityTitle(group.Quantity));
                        // The plot starts below the title band and the time bar band; at 800 px,
                        // row 1 of 3 gives legendY = 10 + 30 = 40 and plotY = 40 + 6.75 + 2.25 =
                        // 49.
                        float plotY = legendY + titleH + timeH;
                        area.Position = new ElementPosition(3, plotY, 94, plotH);
                        // The inner plot height is expressed as a share of the outer area, so the
                        // ratio MultiTeePlotHeight / MultiTeeOuterHeight is kept whatever the
                        // chart height.
                        area.InnerPlotPosition = new ElementPosition(9, 2, 88, MultiTeePlotHeight * 100f / MultiTeeOuterHeight);
                        area.AxisX.IsMarginVisible = false;
                        area.AxisX.Title = "";
                        area.AxisX.LabelStyle.IsStaggered = false;
                        area.AxisX.LabelStyle.Font = new Font("Microsoft YaHei UI", 8.5f);
                        EnableWaveLocalZoom(area);
                        area.AxisX.ScrollBar.Enabled = false; // 横轴由独立时间条控制，不使用原生滚动条
                        waveChart.ChartAreas.Add(area);
                        // The handler captures the file object, not r, so it looks up the current
                        // index when fired; after the file is removed IndexOf returns -1 and the
                        // event is ignored.
                        var capturedItem = group;
                        var timeBar = new WaveTimeBar { };
                        timeBar.SetTheme(lightThemeActive);
                        timeBar.ValueChanged += (_, __) => { int index = teeComparisonWaves.IndexOf(capturedItem); if (index < 0) return; capturedItem.ViewStart = timeBar.Value; ApplyMultiTeeWindow(index); };
                        // Insertion is clamped to the list length so the time bar lands at row r
                        // even when earlier bars are missing, keeping waveMultiTimeBars aligned
                        // with teeComparisonWaves by index.
                        waveMultiTimeBars.Insert(Math.Min(r, waveMultiTimeBars.Count), timeBar); waveChart.Controls.Add(timeBar);
                        var title = new Title(MultiTeeDisplayTitle(group)) { Name = "MultiTeeTitle_" + group.ChartKey, ToolTip = group.Name, Alignment = ContentAlignment.MiddleCenter, Font = new Font("Microsoft YaHei UI", 10.5f, FontStyle.Bold), ForeColor = TextPrimary, Position = new ElementPosition(8, legendY, 84, titleH)};
                        waveChart.Titles.Add(title);
                        // A red dash title sits at the right edge of the title band (X 93 to 97),
                        // beside the file title.
                        var removeTitle = new Title("—") { Name = "MultiTeeRemoveTitle_" + group.ChartKey, Alignment = ContentAlignment.MiddleCenter, Font = new Font("Microsoft YaHei UI", 16f, FontStyle.Bold), ForeColor = Color.FromArgb(255, 112, 112), Position = new ElementPosition(93, legendY, 4, titleH) };
                        waveChart.Titles.Add(removeTitle);
                        var labels = MultiTeeCurveLabels(group.Quantity, group.UserNames);
                        for (int i = 0; i < labels.Length; i++) {
                            // Hidden curves get no series at all; the curve index stays in the
                            // series name, so the numbering can have gaps.
                            if (!group.VisibleCurves[group.Quantity][i]) continue;
                            var series = Line(MultiSeriesPrefix(group) + i, areaName, palette[i % palette.Length]);
                            series.LegendText = labels[i];
                            // HashSet.Add returns false for a label already seen, so only the
                            // first series with a given text appears in the shared legend.
                            series.IsVisibleInLegend = legendLabels.Add(labels[i]);
                            series.Legend = legend.Name;
                            series.ChartType = SeriesChartType.FastLine;
                            series.MarkerStyle = MarkerStyle.None;
                            series.BorderWidth = Math.Max(1, (int)waveLineWidth.Value);
                            string channelKey = WaveCurveKey(group.Quantity, i);
                            // The matching single-chart channel is searched only among the first
                            // WaveChannelCount series by its Tag; when found, its colour and dash
                            // style are copied before ApplyWaveAppearance runs.
                            var template = waveChart.Series.Cast<Series>().Take(WaveChannelCount).FirstOrDefault(x => Convert.ToString(x.Tag) == channelKey);
                            if (template != null) { series.Color = template.Color; series.BorderDashStyle = template.BorderDashStyle; }
                            ApplyWaveAppearance(series, channelKey);
                            AddMultiTeeSeriesPoints(series, group, i);
                            waveChart.Series.Add(series);
                        }
                        // A file lacking the selected quantity gets a centred notice placed over
                        // its plot area instead of curves.
                        if (!HasMultiTeeQuantityData(group)) {
                            var empty = new Title("该文件无该物理量数据") { Name = "MultiTeeMissing_" + group.ChartKey, Font = new Font("Microsoft YaHei UI", 15f, FontStyle.Bold), ForeColor = TextPrimary, Alignment = ContentAlignment.MiddleCenter };
                            waveChart.Titles.Add(empty); PositionMultiTeeMissingTitle(group, plotY, plotH);
                        }
                    }
                } finally { waveChart.EndInit(); }
                // The flag lets UpdateWaveModeCore skip a full rebuild while the area count still
                // matches the file count.
                multiTeeChartReady = teeComparisonWaves.Count > 0;
                LayoutWaveChartSurface();
                RelayoutMultiTeeChartElements();
                waveChart.Invalidate(false);
            }
            }
        }

        /// <summary>
        /// Resets each file's X axis to its own time range and then reapplies that file's saved
        /// window; the call does nothing while the chart is disposed or smaller than 2×2 pixels.
        /// </summary>
        private void ApplyMultiTeeScale() {
            if (waveChart.IsDisposed || waveChart.ClientSize.Width < 2 || waveChart.ClientSize.Height < 2) return;
            if (teeComparisonWaves.Count == 0) return;
            for (int i = 0; i < teeComparisonWaves.Count; i++) {
                var item = teeComparisonWaves[i];
                var area = MultiArea(item); if (area == null) continue;
                // Time range is last minus first sample time with a floor of 1; e.g. samples from
                // T = 2.0 to 14.5 give 12.5, and fewer than two samples give 1.
                double maximum = item.Samples.Count > 1 ? Math.Max(1, item.Samples[item.Samples.Count - 1].T - item.Samples[0].T) : 1;
                // The earlier flag value is restored afterwards, and any error from ZoomReset is
                // swallowed so one file cannot stop the loop.
                bool previous = applyingMultiTeeWindow; applyingMultiTeeWindow = true;
                try { try { area.AxisX.ScaleView.ZoomReset(0); } catch { } } finally { applyingMultiTeeWindow = previous; }
                // 每个文件使用自己的横轴范围，避免与其它文件混排
                SetWaveTimeAxis(area.AxisX, 0, maximum, true);
                ApplyMultiTeeWindow(i);
            }
        }

        /// <summary>
        /// Clamps the file's saved window into its time range, zooms the axis to it, moves the
        /// matching time bar, and refits the Y axis to the visible samples.
        /// </summary>
        private void ApplyMultiTeeWindow(int index) {
            if (index < 0 || index >= teeComparisonWaves.Count) return;
            var item = teeComparisonWaves[index]; var area = MultiArea(item); if (area == null) return;
            double maximum = item.Samples.Count > 1 ? Math.Max(1, item.Samples[item.Samples.Count - 1].T - item.Samples[0].T) : 1;
            // A zoom made by the user through the wheel or the axis is adopted as the new window
            // width, unless a zoom reset is in progress; NaN, zero and changes under 1e-6 are
            // ignored.
            if (!resettingWaveZoom && area.AxisX.ScaleView.IsZoomed) {
                double scaleSpan = area.AxisX.ScaleView.ViewMaximum - area.AxisX.ScaleView.ViewMinimum;
                // 鼠标滚轮/坐标轴缩放已经改变了当前文件的实际可见时间窗。
                // 将该窗宽保存下来，后续平移时间窗时沿用该宽度。
                if (scaleSpan > 0 && !double.IsNaN(scaleSpan) && Math.Abs(scaleSpan - item.ViewSpan) > 1e-6) item.ViewSpan = scaleSpan;
            }
            // Span is held between 0.001 and the full range, and the start between 0 and range
            // minus span; e.g. range 12.5, span 5, saved start 10 gives begin 7.5.
            double span = Math.Min(maximum, Math.Max(0.001, item.ViewSpan));
            double begin = maximum > span ? Math.Max(0, Math.Min(maximum - span, item.ViewStart)) : 0;
            item.ViewStart = begin;
            applyingMultiTeeWindow = true;
            // When the window covers the whole range the zoom is reset instead; the flag is
            // cleared in finally, even if zooming throws.
            try { if (maximum > span) area.AxisX.ScaleView.Zoom(begin, begin + span); else { try { area.AxisX.ScaleView.ZoomReset(0); } catch { } } } finally { applyingMultiTeeWindow = false; }
            area.AxisX.ScrollBar.Enabled = false;
            // The time bar is addressed by the same index as the file, so it relies on
            // waveMultiTimeBars staying in step with teeComparisonWaves.
            if (index < waveMultiTimeBars.Count) waveMultiTimeBars[index].SetRange(maximum, span, begin);
            UpdateMultiTeeYAxis(index, begin, maximum > span ? begin + span : maximum);
            // Refresh the zoom ticks whenever the displayed window changes.
            RefineWaveZoomTicks(area);
            waveChart.Invalidate(false);
        }

        /// <summary>
        /// Collects the values of every series in this file's area that fall between the two times,
        /// then sets the Y range from them.
        /// </summary>
        private void UpdateMultiTeeYAxis(int index, double visibleMinimum, double visibleMaximum) {
            if (index < 0 || index >= teeComparisonWaves.Count) return;
            var item = teeComparisonWaves[index]; var area = MultiArea(item); if (area == null) return;
            var values = new List<double>();
            foreach (var series in waveChart.Series.Cast<Series>().Where(s => s.ChartArea == area.Name)) CollectWaveValuesInRange(series, visibleMinimum, visibleMaximum, values);
            // A Y axis the user has zoomed is left alone, so the wheel zoom is not undone on every
            // pan.
            if (area.AxisY.ScaleView.IsZoomed) return; // 纵轴滚轮缩放时不自动覆盖
            // Quantity 0 gets a degree range with 10.0 passed; others use the readable range, with
            // the third argument false for quantities 2, 4 and 5, and the last argument 50, 12 or
            // 10 for quantities 1, 2 and 3 and 1 for the rest.
            if (item.Quantity == 0) SetDegreeAxisRange(area.AxisY, values, 10.0);
            else SetReadableAxisRange(area.AxisY, values, item.Quantity != 2 && item.Quantity != 4 && item.Quantity != 5, false, item.Quantity == 1 ? 50 : item.Quantity == 2 ? 12 : item.Quantity == 3 ? 10 : 1);
        }
        /// <summary>
        /// In multi-file mode, every file jumps back to its start and is rescaled. Otherwise the
        /// call toggles between showing the whole recording and the span saved before.
        /// </summary>
        private void ShowAllWaveData() {
            if (IsMultiTeeMode) { foreach (var item in teeComparisonWaves) item.ViewStart = 0; ResetWaveZoom(null, EventArgs.Empty); ApplyMultiTeeScale(); waveChart.Invalidate(false); return; }
            ResetWaveZoom(null, EventArgs.Empty); waveShowAllApplying = true;
            // First press saves xSpan and sets it to the recording length rounded up, clamped to
            // the control range (e.g. 37.2 s gives 38); second press restores the saved span, or
            // 20 when none is stored, and either way the view follows the newest data.
            try { if (!waveShowingAllData) { waveSpanBeforeShowAll = xSpan.Value; if (waveTelemetry.Count > 1) { decimal appropriate = (decimal)Math.Ceiling(Math.Max(1.0, waveTelemetry[waveTelemetry.Count - 1].T - waveTelemetry[0].T)); xSpan.Value = Math.Max(xSpan.Minimum, Math.Min(xSpan.Maximum, appropriate)); } waveShowingAllData = true; if (waveShowAllButton != null) waveShowAllButton.Text = "恢复原显示范围"; } else { decimal restore = waveSpanBeforeShowAll <= 0 ? 20 : waveSpanBeforeShowAll; xSpan.Value = Math.Max(xSpan.Minimum, Math.Min(xSpan.Maximum, restore)); waveShowingAllData = false; if (waveShowAllButton != null) waveShowAllButton.Text = "显示全部数据"; } } finally { waveShowAllApplying = false; } waveFollowTail = true; waveScroll.SetValue(waveScroll.Maximum); ApplyWaveScale(); }
        private void UpdateWaveVisibility() {
            if (waveChart.Series.Count < WaveChannelCount || waveChart.ChartAreas.Count == 0) return;
            // In multi-file mode, curve visibility lives in each file's VisibleCurves, so a
            // rebuild replaces the per-channel toggling below.
            if (IsMultiTeeMode) { RebuildMultiTeeChart(); return; }
            int start = WaveGroupStart();
            int count = WaveGroupCount();
            // Only channels inside the current group's index window are shown, each governed by
            // the checklist item at offset i - start.
            for (int i = 0; i < WaveChannelCount; i++) waveChart.Series[i].Enabled = i >= start && i < start + count && waveVisibility.GetItemChecked(i - start);
            var titles = new[] { "角度 (°)", "角速度 (°/s)", "加速度 (m/s²)", "力矩 / 控制量", "用户自定义数据", "PWM (μs)", "磁力计 (LSB)" };
            // Math.Max keeps the index at 0 when the quantity list has no selection (-1).
            waveChart.ChartAreas[0].AxisY.Title = titles[Math.Max(0, waveQuantity.SelectedIndex)];
            RebuildSingleWaveRenderForCurrentView();
            ApplyWaveScale();
        }

        /// <summary>
        /// Resizes the settings controls to the panel width and fits the multi-file action buttons;
        /// the flag stops re-entry while sizes change.
        /// </summary>
        private void LayoutWaveSettings() {
            if (layingOutWaveSettings || waveSettingsPanel == null || waveSettingsCanonicalOrder == null) return;
            layingOutWaveSettings = true; waveSettingsPanel.SuspendLayout();
            try {
                // Usable width never drops below 160 px, and each control below 100 px;
                // NumericUpDown controls keep their own width.
                int usableWidth = Math.Max(160, waveSettingsPanel.Width - waveSettingsPanel.Padding.Horizontal - 14);
                foreach (Control child in waveSettingsCanonicalOrder) {
                    int width = Math.Max(100, usableWidth - child.Margin.Horizontal); if (!(child is NumericUpDown) && child.Width != width) child.Width = width;
                    // Each caption is measured with word wrap at its new width so long text grows
                    // downward, with a floor of 27 px.
                    if (child is Label caption) { int wantedHeight = TextRenderer.MeasureText(caption.Text, caption.Font, new Size(width - 4, int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak).Height + caption.Padding.Vertical + 8; caption.Height = Math.Max(27, wantedHeight); }
                }
                // Buttons get at least 150 px or their readable width, capped at the row width,
                // before the text is fitted.
                foreach (var button in waveMultiActions.Controls.OfType<Button>()) { button.Width = Math.Min(waveMultiActions.Width - button.Margin.Horizontal, Math.Max(150, ReadableButtonWidth(button))); FitButtonText(button); }
                AlignButtonGroups(waveMultiActions);
                waveMultiActions.Height = FlowContentHeight(waveMultiActions, waveMultiActions.Width);
            } finally { waveSettingsPanel.ResumeLayout(true); layingOutWaveSettings = false; }
        }

        /// <summary>
        /// Makes the panel's child order match waveSettingsCanonicalOrder; null or disposed entries
        /// are skipped.
        /// </summary>
        private void NormalizeWaveSettingsOrder() {
            if (waveSettingsCanonicalOrder == null || waveSettingsPanel == null) return;
            for (int i = 0; i < waveSettingsCanonicalOrder.Length; i++) { var control = waveSettingsCanonicalOrder[i]; if (control != null && !control.IsDisposed && waveSettingsPanel.Controls.GetChildIndex(control) != i) waveSettingsPanel.Controls.SetChildIndex(control, i); }
        }

        /// <summary>
        /// Collapses many requests into one UpdateWaveMode posted to the UI thread; nothing is
        /// queued before the handle exists or while closing.
        /// </summary>
        private void QueueWaveModeUpdate() {
            if (waveModeUpdateQueued || !IsHandleCreated || formClosing) return;
            waveModeUpdateQueued = true;
            // UpdateWaveMode clears the queued flag itself, so if it ran directly in the meantime,
            // this posted call returns without a second update.
            BeginInvoke((MethodInvoker)(() => { if (!waveModeUpdateQueued) return; waveModeUpdateQueued = false; if (!formClosing) UpdateWaveMode(); }));
        }
        private void UpdateWaveMode() {
            // A re-entrant call, for example from a handler fired during the update, is ignored.
            if (updatingWaveMode) return;
            waveModeUpdateQueued = false; updatingWaveMode = true;
            var parent = waveChart.Parent;
            if (parent != null) parent.SuspendLayout();
            if (waveSettingsPanel != null) waveSettingsPanel.SuspendLayout();
            // Layouts are resumed in reverse order in finally, so a failure in the core update
            // cannot leave the panels suspended or the chart stuck in init.
            waveChart.BeginInit();
            try { UpdateWaveModeCore(); }
            finally {
                waveChart.EndInit();
                if (waveSettingsPanel != null) { waveSettingsPanel.ResumeLayout(true); StationScrollReplacement.SynchronizeVisible(waveSettingsPanel); waveSettingsPanel.Invalidate(false); }
                if (parent != null) parent.ResumeLayout(true);
                waveChart.Invalidate(false);
                updatingWaveMode = false;
            }
        }
        private void UpdateWaveModeCore() {
            var multiMode = IsMultiTeeMode;
            var singleCompareMode = IsSingleQuantityCompareMode;
            waveReadButton.Visible = !multiMode;
            waveMultiImportButton.Visible = multiMode;
            // 多文件模式只保留“导入数据文件”入口；此处不叠加通用历史文件载入。
            waveScrollPanel.Visible = !multiMode && waveTelemetry.Count > 1 && waveTelemetry[waveTelemetry.Count - 1].T - waveTelemetry[0].T > (double)xSpan.Value;
            if (waveShowAllButton != null) {
                waveShowAllButton.Visible = !multiMode; waveShowAllButton.Text = waveShowingAllData ? "恢复原显示范围" : "显示全部数据";
            }
            waveSingleQuantityCaption.Visible = waveQuantity.Visible = !multiMode && !singleCompareMode;
            waveVisibilityCaption.Visible = waveVisibility.Visible = !multiMode && !singleCompareMode;
            waveTimeSpanCaption.Visible = xSpan.Visible = !multiMode;
            autoY.Visible = waveManualYCaption.Visible = manualY.Visible = !multiMode;
            waveCompareQuantityCaption.Visible = waveCompareQuantities.Visible = singleCompareMode;
            waveCompareCurveCaption.Visible = waveCompareCurves.Visible = singleCompareMode;
            waveCompareXTickCaption.Visible = waveCompareYTickCaption.Visible = singleCompareMode;
            waveCompareXTick.Visible = waveCompareYTick.Visible = singleCompareMode;
            waveMultiFilesCaption.Visible = waveMultiFiles.Visible = multiMode;
            waveMultiActions.Visible = multiMode;
            waveMultiDeleteHint.Visible = multiMode;
            waveMultiAllQuantityCaption.Visible = waveMultiAllQuantity.Visible = multiMode;
            waveMultiQuantityCaption.Visible = waveMultiQuantity.Visible = multiMode;
            waveMultiVisibilityCaption.Visible = waveMultiVisibility.Visible = multiMode;
            waveMultiAutoScaleHint.Visible = multiMode;
            // All comparison areas C0–C6 and titles docked to them are hidden first;
            // ConfigureSingleQuantityComparison then shows only the rows it needs.
            var single = waveChart.ChartAreas["A0"]; single.Visible = !multiMode && !singleCompareMode;
            for (int q = 0; q < 7; q++) {
                waveChart.ChartAreas["C" + q].Visible = false;
                var odoTitle = waveChart.Titles.FirstOrDefault(x => x.DockedToChartArea == "C" + q); if (odoTitle != null) odoTitle.Visible = false;
            }
            if (multiMode) {
                for (int i = 0; i < WaveChannelCount; i++) waveChart.Series[i].Enabled = false;
                if (waveChart.Legends.Count > 0) waveChart.Legends[0].Enabled = false;
                // A full rebuild happens only when the chart is not ready or the count of areas
                // named with the MultiTeeArea prefix differs from the file count; otherwise
                // existing elements are just shown and rescaled.
                if (!multiTeeChartReady || waveChart.ChartAreas.Count(x => x.Name.StartsWith("MultiTeeArea", StringComparison.Ordinal)) != teeComparisonWaves.Count) RebuildMultiTeeChart();
                else { SetMultiTeeElementsVisible(true); LayoutWaveChartSurface(); ApplyMultiTeeScale(); }
            } else if (singleCompareMode) {
                SetMultiTeeElementsVisible(false);
                ConfigureSingleQuantityComparison();
            } else {
                SetMultiTeeElementsVisible(false);
                if (waveChart.Legends.Count > 0) waveChart.Legends[0].Enabled = true;
                for (int i = 0; i < WaveChannelCount; i++) waveChart.Series[i].ChartArea = "A0";
                UpdateWaveVisibility();
            }
            LayoutWaveChartSurface();
            // Multi-file mode is skipped here because the rebuild or ApplyMultiTeeScale above
            // already set the axes.
            if (!multiMode) { RebuildSingleWaveRenderForCurrentView(); ApplyWaveScale(); }
            NormalizeWaveSettingsOrder();
            LayoutWaveSettings();
        }
        /// <summary>
        /// Stacks up to four checked quantities as rows of comparison areas and moves each channel
        /// series into its quantity's area.
        /// </summary>
        private void ConfigureSingleQuantityComparison() {
            // Only the first seven list items are read, and at most four checked ones are used;
            // none checked falls back to quantity 0.
            var selectedQuantities = Enumerable.Range(0, Math.Min(7, waveCompareQuantities.Items.Count)).Where(i => waveCompareQuantities.GetItemChecked(i)).Take(4).ToList();
            if (selectedQuantities.Count == 0) selectedQuantities.Add(0);
            // Rows share 88% of the height below a 7% top band; with three rows each gets 29.33%,
            // starting at Y 7, 36.33 and 65.67.
            float rowHeight = 88f / selectedQuantities.Count;
            for (int q = 0; q < 7; q++) {
                var area = waveChart.ChartAreas["C" + q];
                int row = selectedQuantities.IndexOf(q);
                area.Visible = row >= 0;
                var rowTitle = waveChart.Titles.FirstOrDefault(x => x.Name == "CompareRowLabel_" + q);
                if (row >= 0) {
                    bool bottom = row == selectedQuantities.Count - 1;
                    // Only the bottom row keeps a large bottom margin, since it alone shows X
                    // labels and the time title.
                    float topMargin = selectedQuantities.Count >= 3 ? 15f : 12f, bottomMargin = bottom ? (selectedQuantities.Count >= 3 ? 27f : 23f) : 8f;
                    area.Position = new ElementPosition(5, 7f + row * rowHeight, 93, Math.Max(18, rowHeight - 1));
                    area.InnerPlotPosition = new ElementPosition(11, topMargin, 87, Math.Max(42, 100f - topMargin - bottomMargin));
                    area.AxisY.Title = "";
                    area.AxisY.LabelStyle.Font = new Font("Microsoft YaHei UI", selectedQuantities.Count >= 3 ? 8.5f : 9f, FontStyle.Bold);
                    area.AxisX.LabelStyle.Enabled = bottom; area.AxisX.MajorTickMark.Enabled = bottom;
                    area.AxisX.Title = bottom ? "时间 (s)" : "";
                    area.AxisX.TitleFont = new Font("Microsoft YaHei UI", 9.5f, FontStyle.Bold);
                    area.AxisX.LabelStyle.Font = new Font("Microsoft YaHei UI", 8.5f, FontStyle.Bold);
                    if (rowTitle != null) {
                        rowTitle.Visible = true; rowTitle.DockedToChartArea = "";
                        // The row label fills the top margin band of its area; for a 28.33% tall
                        // area with a 15% margin that is 4.25 - 0.5 = 3.75%.
                        float titleHeight = Math.Max(2, area.Position.Height * topMargin / 100f - 0.5f);
                        rowTitle.Position = new ElementPosition(16, area.Position.Y, 80, titleHeight);
                        rowTitle.Alignment = ContentAlignment.MiddleLeft;
                        rowTitle.Font = new Font("Microsoft YaHei UI", selectedQuantities.Count >= 3 ? 10f : 11f, FontStyle.Bold);
                    }
                } else if (rowTitle != null) rowTitle.Visible = false;
            }
            if (waveChart.Legends.Count > 0) waveChart.Legends[0].Enabled = true;
            for (int i = 0; i < WaveChannelCount; i++) {
                // Channels map to quantities by index: 0–2, 3–5, 6–8 and 9–11 give quantities 0–3,
                // 12–23 give 4, 24–27 give 5, and 28 on give 6.
                int quantity = i < 3 ? 0 : i < 6 ? 1 : i < 9 ? 2 : i < 12 ? 3 : i < 24 ? 4 : i < 28 ? 5 : 6;
                int ch = quantity >= 4 ? (quantity == 5 ? i - 12 - 12 : quantity == 4 ? i - 12 : i - 16 - 12) : i % 3;
                // For these ranges the list index always works out equal to i, e.g. i = 26 gives
                // quantity 5, ch 2 and index 24 + 2 = 26.
                int listIndex = quantity < 4 ? quantity * 3 + ch : quantity == 4 ? 12 + ch : 24 + (quantity == 5 ? ch : 4 + ch);
                var series = waveChart.Series[i];
                series.ChartArea = "C" + quantity;
                // A series is shown only if its quantity is a selected row and its curve item
                // exists and is checked.
                series.Enabled = selectedQuantities.Contains(quantity) && listIndex >= 0 && listIndex < waveCompareCurves.Items.Count && waveCompareCurves.GetItemChecked(listIndex);
            }
        }
    }
}
