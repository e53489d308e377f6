/*
 * Draws and edits a stacked comparison of several loaded logs on one chart. Each TeeComparisonWave
 * in teeComparisonWaves owns a chart area, a title, a remove title, an optional missing-data
 * title, series whose names start with its prefix, and a WaveTimeBar held at the same index in
 * waveMultiTimeBars. A file list, a quantity combo and a curve checklist edit the selected item,
 * and each edit writes back to it and rebuilds the chart. The updatingMultiTeeControls flag is set
 * while those controls are filled in code, so their change handlers return early instead of
 * writing back. Removal works item by item and keeps the two lists index-aligned; when the last
 * item goes, the shared multi-log elements go too.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

namespace WaterRocketGroundStation
{
    public partial class MainFormV2 : StationForm
    {
        /// <summary>
        /// Places one time bar under each log's plot. The fallback bounds come from fixed pixel
        /// slots; a visible area replaces them with its real inner-plot edges. For example,
        /// chartWidth 1000 with Position X 3, Width 94 and inner X 10, Width 85 gives left 124 and
        /// width 799. The width divides by 10000 because it is a percentage of a percentage.
        /// </summary>
        private void LayoutMultiTeeTimeBars(int chartWidth)
        {
            // Pixel height of one log's stack: title, gap, plot and gap.
            int slot = MultiTeeTitlePixelHeight + MultiTeeHeaderGapPixels + MultiTeeOuterHeight + MultiTeeSlotGapPixels;
            for (int i = 0; i < waveMultiTimeBars.Count; i++)
            {
                int top = 80 + i * slot;
                int left = (int)Math.Round(chartWidth * 0.1146);
                int width = Math.Max(80, (int)Math.Round(chartWidth * 0.94 * 0.88));
                int y = top + MultiTeeTitlePixelHeight + MultiTeeHeaderGapPixels + MultiTeeOuterHeight + 8;
                ChartArea area = i < teeComparisonWaves.Count ? MultiArea(teeComparisonWaves[i]) : null;
                // Area positions are percentages of the chart height, so they are only converted
                // when the chart has a real height.
                if (area != null && area.Visible && waveChart.Height > 1)
                {
                    left = (int)Math.Round(chartWidth * (area.Position.X + area.Position.Width * area.InnerPlotPosition.X / 100f) / 100f);
                    width = Math.Max(80, (int)Math.Round(chartWidth * area.Position.Width * area.InnerPlotPosition.Width / 10000f));
                    y = (int)Math.Round(waveChart.Height * (area.Position.Y + area.Position.Height) / 100f) + 8;
                }
                waveMultiTimeBars[i].SetBounds(left, y, width, 16);
                waveMultiTimeBars[i].BringToFront();
            }
        }

        /// <summary>
        /// Refills the file list from teeComparisonWaves and reselects a clamped index. With three
        /// items, 5 becomes 2 and -1 becomes 0. An empty list clears the quantity and curve editors
        /// instead.
        /// </summary>
        private void RefreshMultiTeeFileList(int selectedIndex)
        {
            // While the flag is set, selection changes caused by the refill do not reach
            // RefreshMultiTeeEditor.
            updatingMultiTeeControls = true;
            try
            {
                waveMultiFiles.BeginUpdate();
                waveMultiFiles.Items.Clear();
                foreach (TeeComparisonWave item in teeComparisonWaves) waveMultiFiles.Items.Add(item);
                waveMultiFiles.EndUpdate();
                if (waveMultiFiles.Items.Count > 0) waveMultiFiles.SelectedIndex = Math.Max(0, Math.Min(selectedIndex, waveMultiFiles.Items.Count - 1));
                else
                {
                    waveMultiQuantity.SelectedIndex = -1;
                    waveMultiVisibility.Items.Clear();
                }
            }
            finally { updatingMultiTeeControls = false; }
            // Runs after the flag is reset, because RefreshMultiTeeEditor returns at once while
            // the flag is set.
            RefreshMultiTeeEditor();
        }

        /// <summary>
        /// Shows the selected log's quantity and one checkbox per curve. Each checkbox's checked
        /// state comes from VisibleCurves for that quantity, so that array must be at least as long
        /// as the label list.
        /// </summary>
        private void RefreshMultiTeeEditor()
        {
            if (updatingMultiTeeControls) return;
            var item = waveMultiFiles.SelectedItem as TeeComparisonWave;
            // Setting the combo and checklist here fires their change handlers, and the flag stops
            // those handlers from writing back to the item.
            updatingMultiTeeControls = true;
            try
            {
                waveMultiQuantity.Enabled = waveMultiVisibility.Enabled = item != null;
                waveMultiQuantity.SelectedIndex = item == null ? -1 : item.Quantity;
                waveMultiVisibility.Items.Clear();
                if (item != null)
                {
                    string[] labels = MultiTeeCurveLabels(item.Quantity, item.UserNames);
                    for (int i = 0; i < labels.Length; i++) waveMultiVisibility.Items.Add(labels[i], item.VisibleCurves[item.Quantity][i]);
                }
            }
            finally { updatingMultiTeeControls = false; }
        }

        /// <summary>
        /// Applies the combo's quantity to the selected log. The editor is refreshed first, so the
        /// checklist shows the new quantity's curves before the chart is rebuilt.
        /// </summary>
        private void UpdateSelectedMultiTeeQuantity()
        {
            if (updatingMultiTeeControls) return;
            var item = waveMultiFiles.SelectedItem as TeeComparisonWave;
            if (item == null || waveMultiQuantity.SelectedIndex < 0) return;
            item.Quantity = waveMultiQuantity.SelectedIndex;
            RefreshMultiTeeEditor();
            RebuildMultiTeeChart();
        }

        /// <summary>
        /// Sets every log to the quantity chosen in the "all" combo. Nothing happens when no choice
        /// is made or when the list is empty.
        /// </summary>
        private void UpdateAllMultiTeeQuantity()
        {
            if (updatingMultiTeeControls || waveMultiAllQuantity.SelectedIndex < 0 || teeComparisonWaves.Count == 0) return;
            int quantity = waveMultiAllQuantity.SelectedIndex;
            foreach (TeeComparisonWave item in teeComparisonWaves) item.Quantity = quantity;
            RefreshMultiTeeEditor();
            RebuildMultiTeeChart();
        }

        /// <summary>
        /// Copies each checkbox's state into the selected log's visibility row for its current
        /// quantity, then rebuilds the chart.
        /// </summary>
        private void UpdateSelectedMultiTeeVisibility()
        {
            if (updatingMultiTeeControls) return;
            var item = waveMultiFiles.SelectedItem as TeeComparisonWave;
            if (item == null) return;
            for (int i = 0; i < waveMultiVisibility.Items.Count; i++) item.VisibleCurves[item.Quantity][i] = waveMultiVisibility.GetItemChecked(i);
            RebuildMultiTeeChart();
        }

        private void RemoveSelectedMultiTee()
        {
            using (waveChart.DeferPlotPainting())
            {
                // Indices are deduplicated and removed from highest to lowest, so each removal
                // leaves the lower indices still pending, and their time bars, in place.
                var indices = waveMultiFiles.SelectedIndices.Cast<int>().Where(index => index >= 0 && index < teeComparisonWaves.Count)
                    .Distinct().OrderByDescending(index => index).ToList();
                if (indices.Count == 0) return;
                int firstRemoved = indices.Min();
                foreach (int index in indices) RemoveMultiTeeWithoutRebuildingOthers(index);
                // Selects the item that moved into the first removed slot, or the new last item.
                // If nothing is left, -1 takes the empty branch of the list refresh.
                RefreshMultiTeeFileList(Math.Min(firstRemoved, teeComparisonWaves.Count - 1));
                RelayoutMultiTeeChartElements();
                LayoutWaveChartSurface();
                waveChart.Invalidate();
            }
        }

        /// <summary>
        /// Removes one log by index, reselects its neighbour and lays out the remaining stacks. An
        /// out-of-range index does nothing.
        /// </summary>
        private void RemoveMultiTeeAt(int index)
        {
            using (waveChart.DeferPlotPainting())
            {
                if (index < 0 || index >= teeComparisonWaves.Count) return;
                RemoveMultiTeeWithoutRebuildingOthers(index);
                RefreshMultiTeeFileList(Math.Min(index, teeComparisonWaves.Count - 1));
                RelayoutMultiTeeChartElements();
                waveChart.Invalidate();
            }
        }

        /// <summary>
        /// Builds a string that changes whenever anything that shapes a log's plot changes. It
        /// joins the quantity, the sample count, the reference-identity hash of the sample list
        /// (not a hash of its contents), the visibility bits, the line width and, for each curve,
        /// the colour and dash style of the matching styling series.
        /// </summary>
        private string MultiTeePreparationSignature(TeeComparisonWave item)
        {
            string visibility = string.Join(";", Enumerable.Range(0, MultiTeeCurveLabels(item.Quantity, item.UserNames).Length).Select(curve =>
            {
                string key = WaveCurveKey(item.Quantity, curve);
                // Only the first WaveChannelCount series are searched, and each is matched on its
                // Tag to the curve key.
                Series style = waveChart.Series.Cast<Series>().Take(WaveChannelCount).FirstOrDefault(x => Convert.ToString(x.Tag) == key);
                return style == null ? key : key + style.Color.ToArgb() + ":" + style.BorderDashStyle;
            }));
            return item.Quantity + ":" + item.Samples.Count + ":" + RuntimeHelpers.GetHashCode(item.Samples) + ":" +
                   string.Join(",", item.VisibleCurves[item.Quantity].Select(v => v ? "1" : "0")) + ":" + waveLineWidth.Value + ":" + visibility;
        }

        /// <summary>
        /// Takes one log's chart elements and its time bar off the chart, but leaves the log in
        /// teeComparisonWaves. The index picks the time bar.
        /// </summary>
        private void RemoveMultiTeeVisuals(TeeComparisonWave item, int index)
        {
            string prefix = MultiSeriesPrefix(item);
            string areaName = MultiAreaName(item);
            foreach (Series series in waveChart.Series.Cast<Series>().Where(x => x.Name.StartsWith(prefix, StringComparison.Ordinal)).ToList()) waveChart.Series.Remove(series);
            foreach (Title title in waveChart.Titles.Cast<Title>().Where(x => x.Name == "MultiTeeTitle_" + item.ChartKey ||
                x.Name == "MultiTeeRemoveTitle_" + item.ChartKey || x.Name == "MultiTeeMissing_" + item.ChartKey).ToList())
                waveChart.Titles.Remove(title);
            ChartArea area = MultiArea(item);
            if (area != null) waveChart.ChartAreas.Remove(area);
            waveChart.RemovePlotTile(areaName);
            if (index < waveMultiTimeBars.Count)
            {
                WaveTimeBar bar = waveMultiTimeBars[index];
                waveChart.Controls.Remove(bar);
                bar.Dispose();
                waveMultiTimeBars.RemoveAt(index);
            }
        }

        /// <summary>
        /// Deletes one log and its visuals while leaving every other log's areas and series alone.
        /// BeginInit and EndInit wrap the removals, and each collection is copied with ToList
        /// before removal so it can be changed while iterating.
        /// </summary>
        private void RemoveMultiTeeWithoutRebuildingOthers(int index)
        {
            if (index < 0 || index >= teeComparisonWaves.Count) return;
            var item = teeComparisonWaves[index];
            string areaName = MultiAreaName(item);
            string seriesPrefix = MultiSeriesPrefix(item);
            waveChart.RemovePlotTile(areaName);
            waveChart.BeginInit();
            try
            {
                foreach (Series series in waveChart.Series.Cast<Series>().Where(x => x.Name.StartsWith(seriesPrefix, StringComparison.Ordinal)).ToList())
                    waveChart.Series.Remove(series);
                foreach (Title title in waveChart.Titles.Cast<Title>().Where(x => x.Name == "MultiTeeTitle_" + item.ChartKey ||
                    x.Name == "MultiTeeRemoveTitle_" + item.ChartKey || x.Name == "MultiTeeMissing_" + item.ChartKey).ToList())
                    waveChart.Titles.Remove(title);
                ChartArea area = waveChart.ChartAreas.FindByName(areaName);
                if (area != null) waveChart.ChartAreas.Remove(area);
                if (index < waveMultiTimeBars.Count)
                {
                    WaveTimeBar bar = waveMultiTimeBars[index];
                    waveChart.Controls.Remove(bar);
                    bar.Dispose();
                    waveMultiTimeBars.RemoveAt(index);
                }
                // The log is removed at the same index as its time bar, which keeps the two lists
                // aligned.
                teeComparisonWaves.RemoveAt(index);
            }
            finally { waveChart.EndInit(); }
            // Once the last log is gone, the shared legend and empty title are removed and the
            // chart-ready flag is cleared.
            if (teeComparisonWaves.Count == 0) RemoveMultiTeeChartElements();
        }

        /// <summary>
        /// Stacks the logs vertically in chart percentages, turning pixel sizes into percentages of
        /// the current height. At height 800, the header is 10%, three logs get 30% each, the title
        /// takes 6.75% and the time-bar gap 2.25%, and the plot starts after both.
        /// </summary>
        private void RelayoutMultiTeeChartElements()
        {
            using (waveChart.DeferPlotPainting())
            {
                if (!IsMultiTeeMode || teeComparisonWaves.Count == 0) return;
                float globalHeight = 8000f / Math.Max(1, waveChart.Height);
                float graphTop = globalHeight;
                float graphHeight = 100f - globalHeight;
                float itemHeight = graphHeight / teeComparisonWaves.Count;
                float titleHeight = 5400f / Math.Max(1, waveChart.Height);
                float timeBarHeight = 1800f / Math.Max(1, waveChart.Height);
                float outerHeight = MultiTeeOuterHeight * 100f / Math.Max(1, waveChart.Height);
                for (int i = 0; i < teeComparisonWaves.Count; i++)
                {
                    var item = teeComparisonWaves[i];
                    float top = graphTop + i * itemHeight;
                    ChartArea area = MultiArea(item);
                    if (area != null) area.Position = new ElementPosition(3f, top + titleHeight + timeBarHeight, 94f, outerHeight);
                    Title title = waveChart.Titles.Cast<Title>().FirstOrDefault(x => x.Name == "MultiTeeTitle_" + item.ChartKey);
                    if (title != null) title.Position = new ElementPosition(8f, top, 84f, titleHeight);
                    Title removeTitle = waveChart.Titles.Cast<Title>().FirstOrDefault(x => x.Name == "MultiTeeRemoveTitle_" + item.ChartKey);
                    if (removeTitle != null) removeTitle.Position = new ElementPosition(93f, top, 4f, titleHeight);
                    PositionMultiTeeMissingTitle(item, top + titleHeight + timeBarHeight, outerHeight);
                }
                // Many logs can have curves with the same legend text, but only the first series
                // for each text is shown in the shared legend.
                var legendNames = new HashSet<string>(StringComparer.Ordinal);
                foreach (Series series in waveChart.Series.Cast<Series>().Where(x => x.Name.StartsWith("MultiTeeSeries_", StringComparison.Ordinal)))
                {
                    series.Legend = "MultiTeeLegend";
                    series.IsVisibleInLegend = legendNames.Add(series.LegendText ?? series.Name);
                }
                LayoutMultiTeeTimeBars(waveChart.Width);
                ApplyMultiTeeScale();
            }
        }

        /// <summary>
        /// Selects only the given log and opens the settings panel. It then scrolls the quantity
        /// caption into view and focuses the quantity combo.
        /// </summary>
        private void SelectMultiTeeForEditing(int index)
        {
            if (index < 0 || index >= waveMultiFiles.Items.Count) return;
            waveMultiFiles.ClearSelected();
            waveMultiFiles.SelectedIndex = index;
            RefreshMultiTeeEditor();
            waveSettingsShown = true;
            if (waveSettingsPanel != null) waveSettingsPanel.Visible = true;
            if (waveEdgeToggle != null) waveEdgeToggle.Text = "›";
            if (wavePageLayout != null) wavePageLayout();
            var scrollable = waveMultiQuantity.Parent as ScrollableControl;
            if (scrollable != null) scrollable.ScrollControlIntoView(waveMultiQuantityCaption);
            waveMultiQuantity.Focus();
        }

        private void ClearMultiTeeComparison()
        {
            // Each log goes with its series, titles, area and time bar, as a deletion takes it.
            while (teeComparisonWaves.Count > 0) RemoveMultiTeeWithoutRebuildingOthers(teeComparisonWaves.Count - 1);
            // The list is empty at this point, so this clears the quantity and curve editors.
            RefreshMultiTeeFileList(-1);
            RebuildMultiTeeChart();
            LayoutWaveChartSurface();
            waveChart.Invalidate();
        }

        /// <summary>
        /// Quantity codes run 0 for angles (roll, pitch and yaw), 1 to 3 for X, Y and Z, 4 for
        /// twelve user-data channels, 5 for PWM and 6 for the magnetometer; any other value falls
        /// back to X, Y and Z. For user data, a name recorded in the log takes precedence over the
        /// current text box, so recordedNames needs at least twelve entries.
        /// </summary>
        private string[] MultiTeeCurveLabels(int quantity, string[] recordedNames = null)
        {
            if (quantity == 4) return Enumerable.Range(0, 12).Select(i => recordedNames != null && recordedNames[i] != null ? recordedNames[i] : userDataNames[i].Text).ToArray();
            // Returns a copy, so callers cannot change the shared name array.
            if (quantity == 5) return (string[])pwmDisplayNames.Clone();
            if (quantity == 6) return new[] { "Mag X", "Mag Y", "Mag Z" };
            return quantity == 0 ? new[] { "Roll", "Pitch", "Yaw" } : new[] { "X", "Y", "Z" };
        }

        /// <summary>
        /// The quantity is clamped to the seven titles, so -1 gives the first and 9 gives the last.
        /// </summary>
        private string MultiTeeQuantityTitle(int quantity)
        {
            return new[] { "角度 (°)", "角速度 (°/s)", "加速度 (m/s²)", "力矩 / 控制量", "用户自定义数据", "PWM (μs)", "磁力计 (LSB)" }[Math.Max(0, Math.Min(6, quantity))];
        }

        /// <summary>
        /// Shortens long file names with a middle ellipsis so the title fits the chart width. At
        /// width 1000, the limit is 53 characters; with the 11-character angle suffix, the name may
        /// use 42, which keeps the first 27 and last 14 characters around "…".
        /// </summary>
        private string MultiTeeDisplayTitle(TeeComparisonWave item)
        {
            string quantity = "  ·  " + MultiTeeQuantityTitle(item.Quantity);
            string file = item.Name ?? "TEE 波形";
            int maxTitleLength = Math.Max(34, Math.Min(88, Math.Max(1, waveChart.Width - 300) / 13));
            int maxFileLength = Math.Max(18, maxTitleLength - quantity.Length);
            if (file.Length > maxFileLength)
            {
                int head = Math.Max(8, (maxFileLength - 1) * 2 / 3);
                int tail = Math.Max(5, maxFileLength - head - 1);
                file = file.Substring(0, head) + "…" + file.Substring(file.Length - tail);
            }
            return file + quantity;
        }

        /// <summary>
        /// A zero mask means the sample carries no update information and counts for every curve.
        /// Otherwise one bit per quantity is tested: bits 0 to 3 for quantities 0 to 3, bit 8 plus
        /// the curve index for user data (curve 3 tests bit 11), bit 20 for PWM and bit 21 for
        /// anything else.
        /// </summary>
        private bool SampleUpdatesMultiTeeCurve(Sample sample, int quantity, int curve)
        {
            if (sample.UpdatedMask == 0) return true;
            return (sample.UpdatedMask & (quantity == 5 ? 1 << 20 : quantity == 4 ? 1 << (8 + curve) : quantity == 3 ? 1 << 3 : quantity == 2 ? 1 << 2 : quantity == 1 ? 1 << 1 : quantity == 0 ? 1 << 0 : 1 << 21)) != 0;
        }

        /// <summary>
        /// Reads the curve's value from the array that matches the quantity; any unlisted quantity
        /// reads the magnetometer.
        /// </summary>
        private double MultiTeeValue(Sample sample, int quantity, int curve)
        {
            if (quantity == 5) return sample.Pwm[curve];
            if (quantity == 4) return sample.UserData[curve];
            if (quantity == 3) return sample.Torque[curve];
            if (quantity == 2) return sample.Acceleration[curve];
            if (quantity == 1) return sample.Rate[curve];
            if (quantity == 0) return sample.Angle[curve];
            return sample.Mag[curve];
        }

        /// <summary>
        /// Returns true at the first sample whose curve is flagged as updated and holds a finite
        /// value. A log with no samples returns false.
        /// </summary>
        private bool HasMultiTeeQuantityData(TeeComparisonWave item)
        {
            int curveCount = MultiTeeCurveLabels(item.Quantity, item.UserNames).Length;
            foreach (Sample sample in item.Samples)
            {
                for (int curve = 0; curve < curveCount; curve++)
                {
                    double value = MultiTeeValue(sample, item.Quantity, curve);
                    if (SampleUpdatesMultiTeeCurve(sample, item.Quantity, curve) && !double.IsNaN(value) && !double.IsInfinity(value)) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Centres the missing-data message about 38% down the plot, with a height of 52 pixels
        /// given as a percentage.
        /// </summary>
        private void PositionMultiTeeMissingTitle(TeeComparisonWave item, float plotTop, float outerHeight)
        {
            Title title = waveChart.Titles.Cast<Title>().FirstOrDefault(x => x.Name == "MultiTeeMissing_" + item.ChartKey);
            if (title != null) title.Position = new ElementPosition(15f, plotTop + outerHeight * 0.38f, 76f, 5200f / Math.Max(1, waveChart.Height));
        }


        /// <summary>
        /// Removes every multi-log element by name prefix, including the shared legend and the
        /// empty-chart title. Time bars are disposed as well as detached.
        /// </summary>
        private void RemoveMultiTeeChartElements()
        {
            foreach (WaveTimeBar bar in waveMultiTimeBars.ToList())
            {
                waveChart.Controls.Remove(bar);
                bar.Dispose();
            }
            waveMultiTimeBars.Clear();
            foreach (Series series in waveChart.Series.Cast<Series>().Where(x => x.Name.StartsWith("MultiTeeSeries", StringComparison.Ordinal)).ToList()) waveChart.Series.Remove(series);
            foreach (Title title in waveChart.Titles.Cast<Title>().Where(x => x.Name.StartsWith("MultiTeeTitle", StringComparison.Ordinal) || x.Name.StartsWith("MultiTeeRemoveTitle", StringComparison.Ordinal) || x.Name == "MultiTeeEmptyTitle" || x.Name.StartsWith("MultiTeeMissing_", StringComparison.Ordinal)).ToList()) waveChart.Titles.Remove(title);
            foreach (Legend legend in waveChart.Legends.Cast<Legend>().Where(x => x.Name.StartsWith("MultiTeeLegend", StringComparison.Ordinal)).ToList())
                waveChart.Legends.Remove(legend);
            foreach (ChartArea area in waveChart.ChartAreas.Cast<ChartArea>().Where(x => x.Name.StartsWith("MultiTeeArea", StringComparison.Ordinal)).ToList()) waveChart.ChartAreas.Remove(area);
            multiTeeChartReady = false;
        }

        /// <summary>
        /// Plots only the samples that update this curve, after downsampling. Times are measured
        /// from the log's first sample, even when that sample was filtered out, and are clamped at
        /// zero.
        /// </summary>
        private void AddMultiTeeSeriesPoints(Series series, TeeComparisonWave item, int curve)
        {
            if (item.Samples.Count == 0) return;
            double firstTime = item.Samples[0].T;
            var valid = item.Samples.Where(sample => SampleUpdatesMultiTeeCurve(sample, item.Quantity, curve)).ToList();
            // The point budget scales with viewport width: 1000 px gives 1250 points, capped at
            // 2200. It never drops below 500.
            int targetPoints = Math.Max(500, Math.Min(2200, (int)(waveChartViewport.ClientSize.Width * 1.25)));
            foreach (int index in LttbIndices(valid, targetPoints, x => x.T, x => MultiTeeValue(x, item.Quantity, curve)))
                series.Points.AddXY(Math.Max(0, valid[index].T - firstTime), MultiTeeValue(valid[index], item.Quantity, curve));
        }

        /// <summary>
        /// Largest-Triangle-Three-Buckets downsampling, which returns indices in increasing order.
        /// It keeps the first and last points and splits the rest into threshold-2 buckets. From
        /// each bucket it picks the point that forms the largest triangle with the previous pick
        /// and the mean of the next bucket. Small inputs, or a threshold below 3, keep every index.
        /// </summary>
        private List<int> LttbIndices<T>(IList<T> data, int threshold, Func<T, double> getX, Func<T, double> getY)
        {
            if (data.Count <= threshold || threshold < 3) return Enumerable.Range(0, data.Count).ToList();
            var picked = new List<int>(threshold) { 0 };
            // Bucket width: 1002 points with a threshold of 502 give a width of 2.0, so bucket 0
            // looks at indices 1 and 2 and averages indices 3 and 4.
            double every = (data.Count - 2.0) / (threshold - 2.0);
            int a = 0;
            for (int i = 0; i < threshold - 2; i++)
            {
                int avgStart = Math.Min(data.Count, (int)Math.Floor((i + 1) * every) + 1);
                int avgEnd = Math.Min(data.Count, (int)Math.Floor((i + 2) * every) + 1);
                // The span has a floor of 1 to avoid dividing by zero when the last bucket's
                // look-ahead is empty. In that example, it averages only index 1001.
                double avgX = 0, avgY = 0; int span = Math.Max(1, avgEnd - avgStart);
                for (int j = avgStart; j < avgEnd; j++) { avgX += getX(data[j]); avgY += getY(data[j]); }
                avgX /= span; avgY /= span;
                int start = Math.Min(data.Count - 1, (int)Math.Floor(i * every) + 1);
                int end = Math.Min(data.Count - 1, (int)Math.Floor((i + 1) * every) + 1);
                // The triangle's fixed corner is the point picked for the previous bucket.
                // Starting maxArea at -1 means a zero-area candidate can still be picked.
                int next = start; double pointX = getX(data[a]), pointY = getY(data[a]), maxArea = -1;
                for (int j = start; j < end; j++)
                {
                    double area = Math.Abs((pointX - avgX) * (getY(data[j]) - pointY) - (pointX - getX(data[j])) * (avgY - pointY));
                    if (area > maxArea) { maxArea = area; next = j; }
                }
                picked.Add(next); a = next;
            }
            picked.Add(data.Count - 1);
            return picked;
        }
    }
}
