/*
 * Drives the waveform chart: it fills the curve pick lists for the selected quantity, turns on
 * zooming and scrolling per chart area, recomputes tick and grid spacing for the current view,
 * resets every zoom, and turns mouse positions into marker lines and a value readout. Mouse input
 * goes through WaveAreaAt, then pixel-to-value conversion, then SetWaveReadLines, which stores the
 * shared waveMarker fields that painting reads after Invalidate. RefineWaveZoomTicks clamps PWM
 * axes first, so the ranges it reads are already non-negative. The pwmAxisClamping and
 * resettingWaveZoom flags stop their methods from being re-entered while they change the chart.
 * Two internal self-tests drive the live chart and report success as a bool.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using System.Web.Script.Serialization;

namespace WaterRocketGroundStation
{
    public partial class MainFormV2 : StationForm
    {
        /// <summary>
        /// Finds chart elements by name prefix, so any area, series, title or legend whose name
        /// starts with a MultiTee prefix follows the flag.
        /// </summary>
        void SetMultiTeeElementsVisible(bool visible)
        {
            foreach (ChartArea area in waveChart.ChartAreas.Cast<ChartArea>().Where(x => x.Name.StartsWith("MultiTeeArea", StringComparison.Ordinal))) area.Visible = visible;
            foreach (Series series in waveChart.Series.Cast<Series>().Where(x => x.Name.StartsWith("MultiTeeSeries", StringComparison.Ordinal))) series.Enabled = visible;
            foreach (Title title in waveChart.Titles.Where(x => x.Name.StartsWith("MultiTeeTitle", StringComparison.Ordinal) || x.Name.StartsWith("MultiTeeRemoveTitle", StringComparison.Ordinal))) title.Visible = visible;
            foreach (Legend legend in waveChart.Legends.Where(x => x.Name.StartsWith("MultiTeeLegend", StringComparison.Ordinal))) legend.Enabled = visible;
            // A time bar with a negative Value stays hidden even when visible is true.
            foreach (WaveTimeBar bar in waveMultiTimeBars) bar.Visible = visible && bar.Value >= 0;
        }
        /// <summary>
        /// Maps the quantity index 0..6 to the first channel of its group, so index 4 starts at 12,
        /// index 5 at 24 and index 6 at 28. An unselected box (-1) is treated as index 0.
        /// </summary>
        int WaveGroupStart() { int[] starts = { 0, 3, 6, 9, 12, 24, 28 }; return starts[Math.Max(0, waveQuantity.SelectedIndex)]; }
        /// <summary>
        /// Index 4 has 12 channels, index 5 has 4, and every other index has 3. Together with
        /// WaveGroupStart this gives a channel range, for example 24..27 for index 5.
        /// </summary>
        int WaveGroupCount() { return waveQuantity.SelectedIndex == 4 ? 12 : waveQuantity.SelectedIndex == 5 ? 4 : 3; }

        void RefreshWaveCurveChoices()
        {
            // Returns early until the chart holds all channel series and at least one area.
            if (waveChart.Series.Count < WaveChannelCount || waveChart.ChartAreas.Count == 0) return;
            waveVisibility.Items.Clear();
            int start=WaveGroupStart(), count=WaveGroupCount();
            for (int i=0; i<count; i++)
            {
                // The label depends on the quantity: user data names, PWM display names,
                // magnetometer axes, Roll/Pitch/Yaw for index 0, and X/Y/Z for the others.
                string name = waveQuantity.SelectedIndex == 4 ? userDataNames[i].Text : waveQuantity.SelectedIndex == 5 ? PwmDisplayName(i) : waveQuantity.SelectedIndex == 6 ? new[]{"Mag X","Mag Y","Mag Z"}[i] : waveQuantity.SelectedIndex == 0 ? new[]{"Roll","Pitch","Yaw"}[i] : new[]{"X","Y","Z"}[i];
                // Only user data items copy their enabled checkbox; every other group starts
                // checked.
                bool enabled = waveQuantity.SelectedIndex != 4 || userDataEnabled[i].Checked;
                waveVisibility.Items.Add(name, enabled);
            }
            UpdateWaveVisibility();
        }

        void RefreshWaveCompareCurveChoices()
        {
            // Saves checked states by position, so an item keeps its check only while it stays at
            // the same index.
            var oldChecked = Enumerable.Range(0, waveCompareCurves.Items.Count).Select(i => waveCompareCurves.GetItemChecked(i)).ToArray();
            var groups = new[] { "角度", "角速度", "加速度", "力矩" }; var axes = new[] { "Roll", "Pitch", "Yaw" }; var xyz = new[] { "X", "Y", "Z" };
            var labels = new List<string>();
            // Builds four groups of three labels; group 2 uses X/Y/Z and the others use
            // Roll/Pitch/Yaw.
            for (int g = 0; g < 4; g++) for (int c = 0; c < 3; c++) labels.Add(groups[g] + " · " + (g == 2 ? xyz[c] : axes[c]));
            for (int i = 0; i < 12; i++) labels.Add("用户数据 · " + userDataNames[i].Text);
            // The PWM and magnetometer labels are added only when the legacy protocol flag is off,
            // so the list length depends on the protocol profile.
            if (!ProtocolProfile.LegacyNoPwmMag)
            {
                foreach (string name in pwmDisplayNames) labels.Add("PWM · " + name);
                foreach (string axis in new[] { "X", "Y", "Z" }) labels.Add("磁力计 · " + axis);
            }
            waveCompareCurves.BeginUpdate(); waveCompareCurves.Items.Clear();
            // New indexes get defaults: the first 12 are checked, 12..23 follow
            // userDataEnabled[i-12], and the rest are checked. For example, growing from 24 items
            // to 24 plus the PWM and magnetometer items keeps the first 24 states and checks the
            // new ones.
            for (int i = 0; i < labels.Count; i++) waveCompareCurves.Items.Add(labels[i], i < oldChecked.Length ? oldChecked[i] : (i < 12 || (i < 24 ? userDataEnabled[i - 12].Checked : true)));
            waveCompareCurves.EndUpdate();
            // Rebuilds the wave layout only in single-quantity compare mode, where these checks
            // choose the curves shown.
            if (IsSingleQuantityCompareMode) UpdateWaveMode();
        }

        void EnableWaveLocalZoom(ChartArea area)
        {
            area.CursorX.IsUserEnabled = true; area.CursorX.IsUserSelectionEnabled = true;
            area.CursorY.IsUserEnabled = true; area.CursorY.IsUserSelectionEnabled = true;
            // An interval of 0 lets cursor positions and selections land on any value instead of
            // snapping to a step.
            area.CursorX.Interval = 0; area.CursorY.Interval = 0;
            area.AxisX.ScaleView.Zoomable = true; area.AxisY.ScaleView.Zoomable = true;
            // Numeric size types make zoom widths and scroll steps plain axis units, not date
            // intervals.
            area.AxisX.ScaleView.SizeType = area.AxisY.ScaleView.SizeType = DateTimeIntervalType.Number;
            area.AxisX.ScaleView.SmallScrollSizeType = area.AxisY.ScaleView.SmallScrollSizeType = DateTimeIntervalType.Number;
            area.CursorX.AutoScroll = true; area.CursorY.AutoScroll = true;
            area.AxisX.ScrollBar.Enabled = true; area.AxisY.ScrollBar.Enabled = true;
            area.AxisX.ScrollBar.IsPositionedInside = true; area.AxisY.ScrollBar.IsPositionedInside = true;
            area.AxisX.ScrollBar.ButtonStyle = ScrollBarButtonStyles.SmallScroll; area.AxisY.ScrollBar.ButtonStyle = ScrollBarButtonStyles.SmallScroll;
            area.AxisX.ScrollBar.Size = 12; area.AxisY.ScrollBar.Size = 12;
        }

        void StyleMultiTeeTimeScrollBar(Axis axis)
        {
            // Places the scrollbar outside the plot with no arrow buttons and colours it from the
            // theme.
            axis.ScrollBar.IsPositionedInside = false; axis.ScrollBar.Size = 10;
            axis.ScrollBar.ButtonStyle = ScrollBarButtonStyles.None;
            axis.ScrollBar.BackColor = ScrollBarBg; axis.ScrollBar.ButtonColor = AccentBright; axis.ScrollBar.LineColor = ScrollBarLine;
        }

        void ConfigureWaveFineGrid(Axis axis, double majorStep, bool timeAxis)
        {
            // Ignores a missing axis and any step that is not a positive finite number.
            if (axis == null || majorStep <= 0 || double.IsNaN(majorStep) || double.IsInfinity(majorStep)) return;
            axis.MajorGrid.Enabled = true; axis.MajorGrid.LineWidth = 1; axis.MajorGrid.LineDashStyle = ChartDashStyle.Solid;
            axis.MinorGrid.Enabled = true;
            // On a time axis the minor spacing is step/5 up to 1 s, a fixed 1 s up to 10 s, and
            // step/5 beyond that. For example, 0.5 gives 0.1, 5 gives 1 and 20 gives 4. Other axes
            // always use step/5.
            axis.MinorGrid.Interval = timeAxis ? (majorStep <= 1 ? majorStep / 5 : majorStep <= 10 ? 1 : majorStep / 5) : majorStep / 5;
            axis.MinorGrid.LineWidth = 1; axis.MinorGrid.LineDashStyle = ChartDashStyle.Dot; axis.MinorGrid.LineColor = GridLineFaint;
        }

        void EnforceNonnegativePwmAxis(ChartArea area)
        {
            // The flag blocks re-entry while this method changes limits and zoom on the same area.
            if (pwmAxisClamping || area == null) return;
            // A PWM area is C5, A0 while quantity 5 is selected, or the area of any comparison
            // wave with quantity 5.
            bool pwmArea = area.Name == "C5" || (area.Name == "A0" && waveQuantity.SelectedIndex == 5) ||
                teeComparisonWaves.Any(item => item.Quantity == 5 && MultiArea(item) == area);
            if (!pwmArea) return;
            pwmAxisClamping = true;
            try
            {
                // A NaN or non-positive maximum becomes 10, and a NaN or negative minimum becomes
                // 0.
                if (double.IsNaN(area.AxisY.Maximum) || area.AxisY.Maximum <= 0) area.AxisY.Maximum = 10;
                if (double.IsNaN(area.AxisY.Minimum) || area.AxisY.Minimum < 0) area.AxisY.Minimum = 0;
                // A zoomed view that reaches below zero is moved to start at 0 while keeping its
                // width, capped at the axis maximum. For example, a view of -3..7 with Maximum 100
                // becomes 0..10.
                if (area.AxisY.ScaleView.IsZoomed && area.AxisY.ScaleView.ViewMinimum < 0)
                {
                    var span = Math.Max(0.001, area.AxisY.ScaleView.ViewMaximum - area.AxisY.ScaleView.ViewMinimum);
                    area.AxisY.ScaleView.Zoom(0, Math.Min(area.AxisY.Maximum, span));
                }
            }
            finally { pwmAxisClamping = false; }
        }

        void AnchorWaveTicks(Axis axis, double step)
        {
            // Picks the offset that puts the first tick on a multiple of step. For example, with
            // minimum 2.137 and step 0.5, the offset is 0.363 and the first tick falls at 2.5.
            // With minimum -3.2 and step 1, the offset is 0.2 and the first tick falls at -3.0.
            double offset = double.IsNaN(axis.Minimum) ? 0 : (-axis.Minimum % step + step) % step;
            // Floating-point remainder can leave an offset just below step, which is the same as
            // no offset.
            if (Math.Abs(offset - step) < 1e-9) offset = 0;
            // Labels, grid and tick marks share one offset and interval so they stay lined up.
            axis.IntervalOffset = axis.LabelStyle.IntervalOffset = axis.MajorGrid.IntervalOffset = axis.MajorTickMark.IntervalOffset = offset;
            axis.LabelStyle.Interval = axis.MajorGrid.Interval = axis.MajorTickMark.Interval = step;
        }

        void RefineWaveZoomTicks(ChartArea area)
        {
            if (area == null || !area.Visible) return;
            EnforceNonnegativePwmAxis(area);
            // The visible range is the zoom view when zoomed and the full axis range otherwise.
            double minimum = area.AxisX.ScaleView.IsZoomed ? area.AxisX.ScaleView.ViewMinimum : area.AxisX.Minimum;
            double maximum = area.AxisX.ScaleView.IsZoomed ? area.AxisX.ScaleView.ViewMaximum : area.AxisX.Maximum;
            double yMinimum = area.AxisY.ScaleView.IsZoomed ? area.AxisY.ScaleView.ViewMinimum : area.AxisY.Minimum;
            double yMaximum = area.AxisY.ScaleView.IsZoomed ? area.AxisY.ScaleView.ViewMaximum : area.AxisY.Maximum;
            if (!double.IsNaN(minimum) && !double.IsNaN(maximum) && maximum > minimum)
            {
                double span = maximum - minimum;
                // Uses the user's compare tick only on unzoomed C areas in compare mode, and the
                // single tick only on unzoomed A0. A user tick of 0 falls back to the automatic
                // step.
                bool fulltime = IsSingleQuantityCompareMode && area.Name.StartsWith("C", StringComparison.Ordinal) && !area.AxisX.ScaleView.IsZoomed;
                bool adaptive = area.Name.StartsWith("MultiTeeArea", StringComparison.Ordinal);
                double minorCount = adaptive ? 6 : 10;
                bool singleSeconds = area.Name == "A0" && !area.AxisX.ScaleView.IsZoomed && (double)waveSingleXTick.Value > 0;
                // The automatic step aims at about span/10 per tick, or span/6 on multi-tee areas.
                // Spans under 1 s are capped at a 1 s step. For example, a 20 s single-area view
                // asks NiceWaveStep for 2.
                double majorStep = fulltime && (double)waveCompareXTick.Value > 0 ? (double)waveCompareXTick.Value : singleSeconds ? (double)waveSingleXTick.Value : span < 1 ? Math.Min(1, NiceWaveStep(span / minorCount)) : NiceWaveStep(span / minorCount);
                area.AxisX.Interval = majorStep; AnchorWaveTicks(area.AxisX, majorStep);
                // Each small scroll moves one hundredth of the visible span, with a floor of
                // 0.001.
                area.AxisX.ScaleView.SmallScrollSize = Math.Max(0.001, span / 100d);
                area.AxisX.LabelStyle.Format = AxisNumberFormat(majorStep);
                // Minor grid lines appear only inside a zoom; the full view turns them off.
                if (area.AxisX.ScaleView.IsZoomed) ConfigureWaveFineGrid(area.AxisX, majorStep, true);
                else area.AxisX.MinorGrid.Enabled=false;
            }
            if(!double.IsNaN(yMinimum)&&!double.IsNaN(yMaximum)&&yMaximum>yMinimum)
            {
                bool fulltime = IsSingleQuantityCompareMode && area.Name.StartsWith("C", StringComparison.Ordinal) && !area.AxisY.ScaleView.IsZoomed;
                bool singleSeconds = area.Name == "A0" && !area.AxisY.ScaleView.IsZoomed && (double)waveSingleYTick.Value > 0;
                // The Y axis uses the same preference order, but its automatic step targets about
                // eight divisions.
                double majorStep = fulltime && (double)waveCompareYTick.Value > 0 ? (double)waveCompareYTick.Value : singleSeconds ? (double)waveSingleYTick.Value : NiceWaveStep((yMaximum-yMinimum)/8d);
                area.AxisY.Interval = majorStep; AnchorWaveTicks(area.AxisY, majorStep);
                area.AxisY.ScaleView.SmallScrollSize = Math.Max(0.001,(yMaximum-yMinimum)/100d);
                area.AxisY.LabelStyle.Format = AxisNumberFormat(majorStep);
                if(area.AxisY.ScaleView.IsZoomed) ConfigureWaveFineGrid(area.AxisY, majorStep, false);
                else area.AxisY.MinorGrid.Enabled=false;
            }
        }

        void ResetWaveZoom(object sender, EventArgs e)
        {
            // Exits if a reset is already running, because the chart calls made here could come
            // back into this method.
            if (resettingWaveZoom) return;
            // AutoScrollPosition reads as negative, so the sign is flipped to get the vertical
            // offset to restore later.
            int preservedScrollY = Math.Max(0, -waveChartViewport.AutoScrollPosition.Y);
            resettingWaveZoom = true;
            // Each multi-tee wave goes back to a 10-unit view span.
            if (IsMultiTeeMode) foreach (var item in teeComparisonWaves) item.ViewSpan = 10;
            // Cancels any drag pan in progress so no later mouse move keeps panning the old area.
            wavePanning = false; wavePanArea = null; waveChart.Capture = false;
            waveChart.Cursor = Cursors.WaitCursor;
            waveChart.SuspendLayout(); waveChart.BeginInit();
            try
            {
                foreach (ChartArea area in waveChart.ChartAreas)
                {
                    // ZoomReset(0) drops every saved zoom level, not just the last one.
                    if (area.AxisX.ScaleView.IsZoomed) area.AxisX.ScaleView.ZoomReset(0);
                    if (area.AxisY.ScaleView.IsZoomed) area.AxisY.ScaleView.ZoomReset(0);
                    area.AxisX.MinorGrid.Enabled = false; area.AxisY.MinorGrid.Enabled = false;
                    // NaN clears any user selection rectangle.
                    area.CursorX.SelectionStart = double.NaN; area.CursorX.SelectionEnd = double.NaN;
                    area.CursorY.SelectionStart = double.NaN; area.CursorY.SelectionEnd = double.NaN;
                }
            }
            finally { waveChart.EndInit(); waveChart.ResumeLayout(false); resettingWaveZoom = false; waveChart.Cursor = ThemeCursors.Arrow(lightThemeActive); }
            // Rescales the axes after the zoom is gone, and single mode then redraws its curves
            // for the full view.
            ApplyWaveScale();
            if (!IsMultiTeeMode) RebuildSingleWaveRenderForCurrentView();
            foreach (ChartArea area in waveChart.ChartAreas)
            {
                // Zoom and selection settings are applied again after rescaling so the areas stay
                // zoomable.
                area.AxisX.ScaleView.Zoomable = true; area.AxisY.ScaleView.Zoomable = true;
                area.AxisX.ScaleView.SizeType = area.AxisY.ScaleView.SizeType = DateTimeIntervalType.Number;
                area.AxisX.ScaleView.SmallScrollSizeType = area.AxisY.ScaleView.SmallScrollSizeType = DateTimeIntervalType.Number;
                area.CursorX.IsUserSelectionEnabled = true; area.CursorY.IsUserSelectionEnabled = true;
            }
            if (IsMultiTeeMode)
            {
                waveChartViewport.AutoScrollPosition = new Point(0, preservedScrollY);
                // Sets the scroll position once more after pending messages run, in case the
                // viewport is still laying itself out after the reset.
                if (IsHandleCreated) BeginInvoke((MethodInvoker)(() => { if (!waveChartViewport.IsDisposed) waveChartViewport.AutoScrollPosition = new Point(0, preservedScrollY); }));
            }
            waveChart.Invalidate();
        }

        /// <summary>
        /// Adds 8000 points per channel to area A0 (about 0..20 s at 400 points per second). It
        /// then checks that scrolling to 2.137 is exact, that a 0.3 s time axis gets a 0.5 step
        /// anchored on multiples of 0.5, and that NiceWaveStep returns 0.5 or whole numbers.
        /// </summary>
        internal bool WaveZoomResetSelfTest()
        {
            var area = waveChart.ChartAreas["A0"];
            area.AxisX.Minimum=0; area.AxisX.Maximum=20; area.AxisY.Minimum=-10; area.AxisY.Maximum=10;
            for(int i=0;i<8000;i++) for(int s=0;s<WaveChannelCount;s++) waveChart.Series[s].Points.AddXY(i/400.0, Math.Sin(i*0.01+s));
            area.AxisX.ScaleView.Zoom(2,12);
            bool ok=area.AxisX.ScaleView.Zoomable && area.CursorX.IsUserSelectionEnabled;
            area.AxisX.ScaleView.Scroll(WaveScrollPosition(area.AxisX,2.137)); RefineWaveZoomTicks(area);
            ok &= Math.Abs(area.AxisX.ScaleView.ViewMinimum-2.137)<1e-6;
            SetWaveTimeAxis(area.AxisX,2.137,2.437,true); double offset=area.AxisX.IntervalOffset;
            ok &= Math.Abs(area.AxisX.Interval-0.5)<1e-9 && Math.Abs(((area.AxisX.Minimum+offset)/.5)-Math.Round((area.AxisX.Minimum+offset)/.5))<1e-9;
            ok &= Math.Abs(area.AxisX.LabelStyle.IntervalOffset-offset)<1e-9 && Math.Abs(area.AxisX.MajorGrid.IntervalOffset-offset)<1e-9 && Math.Abs(area.AxisX.MajorTickMark.IntervalOffset-offset)<1e-9;
            area.AxisX.Minimum=0; area.AxisX.Maximum=20;
            foreach(double value in new[]{.1,.4,.6,1.2,2.4,11.7}) { double step=NiceWaveStep(value); ok &= step==.5 || (step>=1 && Math.Abs(step-Math.Round(step))<1e-6); }
            area.AxisY.ScaleView.Zoom(-5,5);
            // A reset passes only if it takes under one second, clears both zooms, keeps zooming
            // enabled, leaves at most about 12 major intervals per axis and turns minor grids off.
            var watch=System.Diagnostics.Stopwatch.StartNew(); ResetWaveZoom(null,EventArgs.Empty); watch.Stop();
            double xSpan=area.AxisX.Maximum-area.AxisX.Minimum, ySpan=area.AxisY.Maximum-area.AxisY.Minimum;
            bool finite=area.AxisX.Interval>0&&area.AxisY.Interval>0&&xSpan/area.AxisX.Interval<=12.01&&ySpan/area.AxisY.Interval<=12.01&&!area.AxisX.MinorGrid.Enabled&&!area.AxisY.MinorGrid.Enabled;
            return ok && !area.AxisX.ScaleView.IsZoomed && !area.AxisY.ScaleView.IsZoomed && area.AxisX.ScaleView.Zoomable && area.CursorX.IsUserSelectionEnabled && finite && watch.ElapsedMilliseconds<1000;
        }

        /// <summary>
        /// Checks that ClearWaveData empties telemetry and every series not starting with "__",
        /// keeps the two-point "__axis" series, clears the zoom and restores X 0..xSpan and Y
        /// -10..10.
        /// </summary>
        internal bool WaveClearRetainsAxesSelfTest()
        {
            var area = waveChart.ChartAreas["A0"];
            waveTelemetry.Add(new Sample{T=1});
            waveChart.Series[0].Points.AddXY(1,5);
            area.AxisX.ScaleView.Zoom(2,8); area.AxisY.ScaleView.Zoom(-2,2);
            ClearWaveData();
            Series axis = waveChart.Series.FindByName("__axis");
            bool dataCleared = waveChart.Series.Cast<Series>().Where(x=>!x.Name.StartsWith("__")).All(x=>x.Points.Count==0);
            return waveTelemetry.Count==0 && dataCleared && axis!=null && axis.Points.Count==2 && !area.AxisX.ScaleView.IsZoomed && !area.AxisY.ScaleView.IsZoomed && Math.Abs(area.AxisX.Minimum)<1e-9 && Math.Abs(area.AxisX.Maximum-(double)xSpan.Value)<1e-9 && Math.Abs(area.AxisY.Minimum+10)<1e-9 && Math.Abs(area.AxisY.Maximum-10)<1e-9;
        }

        ChartArea WaveAreaAt(Point point)
        {
            // ChartArea.Position is in percent of the chart's client size. For example, X 50 with
            // Width 50 on an 800 px chart covers 400..800 px. Edges count as inside, so a point on
            // a shared border goes to the first visible area in collection order.
            return waveChart.ChartAreas.Cast<ChartArea>().FirstOrDefault(candidate =>
                candidate.Visible &&
                point.X >= waveChart.ClientSize.Width * candidate.Position.X / 100f &&
                point.X <= waveChart.ClientSize.Width * (candidate.Position.X + candidate.Position.Width) / 100f &&
                point.Y >= waveChart.ClientSize.Height * candidate.Position.Y / 100f &&
                point.Y <= waveChart.ClientSize.Height * (candidate.Position.Y + candidate.Position.Height) / 100f);
        }

        void UpdateWaveReadLines(Point location)
        {
            try
            {
                ChartArea area = WaveAreaAt(location);
                // Outside every area the marker and readout are cleared and the chart is redrawn
                // so old lines disappear.
                if (area == null) { waveMarkerTime = waveMarkerValue = double.NaN; waveMarkerAreaName = waveMarkerReadout = ""; waveChart.Invalidate(); return; }
                double time = area.AxisX.PixelPositionToValue(location.X), value = area.AxisY.PixelPositionToValue(location.Y);
                double xMin = area.AxisX.ScaleView.IsZoomed ? area.AxisX.ScaleView.ViewMinimum : area.AxisX.Minimum, xMax = area.AxisX.ScaleView.IsZoomed ? area.AxisX.ScaleView.ViewMaximum : area.AxisX.Maximum;
                double yMin = area.AxisY.ScaleView.IsZoomed ? area.AxisY.ScaleView.ViewMinimum : area.AxisY.Minimum, yMax = area.AxisY.ScaleView.IsZoomed ? area.AxisY.ScaleView.ViewMaximum : area.AxisY.Maximum;
                // SetWaveReadLines keeps the marker only when the value lies inside the visible
                // range.
                SetWaveReadLines(area, time, value, xMin, xMax, yMin, yMax);
                waveMarkerLocation = location;
                waveMarkerReadout = BuildWaveReadout(area, time, value);
                waveChart.Invalidate();
            }
            catch { waveMarkerTime = waveMarkerValue = double.NaN; waveMarkerAreaName = waveMarkerReadout = ""; }
        }

        /// <summary>
        /// Same as UpdateWaveReadLines, but it leaves the readout text empty and paints right away.
        /// </summary>
        void UpdateWaveTrackingLines(Point location)
        {
            try
            {
                ChartArea area = WaveAreaAt(location);
                // Unlike the readout path, leaving all areas here does not force a redraw.
                if (area == null) { waveMarkerTime = waveMarkerValue = double.NaN; waveMarkerAreaName = waveMarkerReadout = ""; return; }
                double time = area.AxisX.PixelPositionToValue(location.X), value = area.AxisY.PixelPositionToValue(location.Y);
                double xMin = area.AxisX.ScaleView.IsZoomed ? area.AxisX.ScaleView.ViewMinimum : area.AxisX.Minimum, xMax = area.AxisX.ScaleView.IsZoomed ? area.AxisX.ScaleView.ViewMaximum : area.AxisX.Maximum;
                double yMin = area.AxisY.ScaleView.IsZoomed ? area.AxisY.ScaleView.ViewMinimum : area.AxisY.Minimum, yMax = area.AxisY.ScaleView.IsZoomed ? area.AxisY.ScaleView.ViewMaximum : area.AxisY.Maximum;
                SetWaveReadLines(area, time, value, xMin, xMax, yMin, yMax);
                waveMarkerLocation = location;
                waveMarkerReadout = "";
                // Invalidate(false) skips child controls, and Update paints now instead of waiting
                // for the message queue.
                waveChart.Invalidate(false);
                waveChart.Update();
            }
            catch { }
        }

        void SetWaveReadLines(ChartArea area, double time, double value, double xMin, double xMax, double yMin, double yMax)
        {
            if (area == null || time < xMin || time > xMax || value < yMin || value > yMax) { waveMarkerTime = waveMarkerValue = double.NaN; waveMarkerAreaName = waveMarkerReadout = ""; return; }
            waveMarkerTime = time; waveMarkerValue = value; waveMarkerAreaName = area.Name;
        }

        string BuildWaveReadout(ChartArea area, double time, double pointerValue)
        {
            if (area == null) return "";
            var parts = new List<string>();
            // Only enabled, non-empty series drawn in this area are read, in collection order.
            foreach (var series in waveChart.Series.Cast<Series>().Where(s => s.ChartArea == area.Name && s.Enabled && s.Points.Count != 0))
            {
                var point = NearestWavePoint(series, time);
                // Points without a finite first Y value are skipped.
                if (point == null || point.YValues.Length == 0 || double.IsNaN(point.YValues[0]) || double.IsInfinity(point.YValues[0])) continue;
                // Uses the series name when the legend text is blank or just repeats the name.
                string name = string.IsNullOrWhiteSpace(series.LegendText) || series.LegendText==series.Name ? series.Name : series.LegendText;
                parts.Add(name + " " + FormatWaveValue(point.YValues[0]));
                // Stops after four entries so the readout stays two lines long.
                if (parts.Count>=4) break;
            }
            // The head line shows time with three decimals and the pointer's Y value under the
            // invariant culture.
            string head = "t " + time.ToString("0.000",CultureInfo.InvariantCulture) + " s   指针 " + FormatWaveValue(pointerValue);
            return parts.Count==0 ? head : head + "\n" + string.Join("   ", parts.ToArray());
        }

        static DataPoint NearestWavePoint(Series series, double time)
        {
            if (series == null || series.Points.Count == 0) return null;
            // The binary search assumes points are sorted by ascending X. It finds the first point
            // with X at or after time, or the last point if every X is smaller.
            int lower = 0, upper = series.Points.Count - 1;
            while (lower < upper)
            {
                int middle = lower + (upper - lower) / 2;
                if (series.Points[middle].XValue < time) lower = middle + 1; else upper = middle;
            }
            // Picks the previous point when it is at least as close, so ties go to the earlier
            // point. For example, with X 0, 0.5, 1.0 and time 0.7, the search stops at 1.0 (0.3
            // away) and returns 0.5 (0.2 away).
            if (lower > 0 && Math.Abs(series.Points[lower - 1].XValue - time) <= Math.Abs(series.Points[lower].XValue - time)) lower--;
            return series.Points[lower];
        }

        static string FormatWaveValue(double value)
        {
            // Decimals shrink as the size grows: three below 10, two below 1000, one above. For
            // example, 12.3456 gives "12.35" and -0.5 gives "-0.500", always with a dot separator.
            double magnitude = Math.Abs(value); string format = magnitude >= 1000 ? "0.0" : magnitude >= 10 ? "0.00" : "0.000";
            return value.ToString(format, CultureInfo.InvariantCulture);
        }
    }
}
