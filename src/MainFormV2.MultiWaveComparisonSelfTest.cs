/*
 * Runs a self-test of the stacked multi-wave comparison view. It builds three synthetic waves,
 * switches the wave view into mode 2 and lays the chart out in a 900x500 viewport. It then checks
 * the chart areas, titles, series and time bars against layout expectations. Next it exercises
 * per-wave windowing, switching modes away and back, quantity syncing, single and bulk removal,
 * filling up to MaxMultiTeeFiles waves and a zoom reset, folding all checks into one boolean.
 * WaveScrollPosition separately clamps a requested scroll start to an axis range.
 */
using System;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

namespace WaterRocketGroundStation
{
    public partial class MainFormV2 : StationForm
    {
        /// <summary>
        /// Returns true only when multiRemoveStable, manyWavesStable and restored all hold; it
        /// mutates the shared teeComparisonWaves list and waveChart, and its last step removes
        /// every comparison wave.
        /// </summary>
        internal bool MultiWaveComparisonSelfTest()
        {
            EnsurePage("数据波形");
            for (int file = 0; file < 3; file++)
            {
                // Wave 2 starts with Quantity 2 while the others start at 0, so the later
                // all-quantity sync has differing values to overwrite.
                var wave = new TeeComparisonWave { Name = file == 0 ? "P-Kp90.000_Kd18.000__R-Kp50.000_Kd210.000__Y-KpUNSET-Kp_rate_yaw_KdUNSET-Kd_rate_yaw__ATTITUDE_DEADBAND_YAW_DEG__N10" : "测试波形-" + (file + 1), FilePath = "test" + file + ".tee", Quantity = file == 2 ? 2 : 0 };
                for (int i = 0; i <= 20; i++)
                {
                    // Each wave gets 21 samples; waves 0 and 1 step 0.5 s and span 0 to 10 s,
                    // while wave 2 steps 0.75 s and spans 0 to 15 s.
                    var sample = new Sample { T = i * (file == 2 ? 0.75 : 0.5) };
                    for (int a = 0; a < 3; a++)
                    {
                        sample.Angle[a] = (file + 1) * (a + 1) * Math.Sin(i * 0.2);
                        // Only wave 2's samples with T above 10 get +100 on acceleration, so
                        // moving its window later must raise its Y maximum, which independentZoom
                        // checks.
                        sample.Acceleration[a] = (a + 1) * Math.Cos(i * 0.15) + (file == 2 && sample.T > 10 ? 100 : 0);
                    }
                    wave.Samples.Add(sample);
                }
                teeComparisonWaves.Add(wave);
            }
            waveLineWidth.Value = 5;
            RefreshMultiTeeFileList(0);
            waveMode.SelectedIndex = 2;
            UpdateWaveMode();
            // A fixed viewport size keeps the pixel comparisons below repeatable.
            waveChartViewport.SetBounds(0, 0, 900, 500);
            LayoutWaveChartSurface();
            // Areas are sorted top to bottom so an index matches the stacking order; chart
            // positions are percentages of the chart size.
            var areas = waveChart.ChartAreas.Cast<ChartArea>().Where(x => x.Name.StartsWith("MultiTeeArea", StringComparison.Ordinal)
                && x.Visible).OrderBy(x => x.Position.Y).ToList();
            var titles = waveChart.Titles.Cast<Title>()
                .Where(x => x.Name.StartsWith("MultiTeeTitle", StringComparison.Ordinal) && x.Visible).ToList();
            var legends = waveChart.Legends.Cast<Legend>().Where(x => x.Name.StartsWith("MultiTeeLegend", StringComparison.Ordinal) && x.Enabled).ToList();
            var series = waveChart.Series.Cast<Series>().Where(x => x.Name.StartsWith("MultiTeeSeries", StringComparison.Ordinal)).ToList();
            bool headersAlmostFillAreas = areas.Count == titles.Count && titles.All(title =>
            {
                // The title key is the name after the "MultiTeeTitle_" prefix and is matched to a
                // wave's ChartKey; the title passes only if its bottom edge sits no more than 0.01
                // percent below its area's top.
                string key = title.Name.Substring("MultiTeeTitle_".Length);
                int index = teeComparisonWaves.FindIndex(item => item.ChartKey == key);
                if (index < 0 || index >= areas.Count) return false;
                ChartArea area = areas[index];
                return title.Position.Y + title.Position.Height <= area.Position.Y + 0.01f;
            });
            // Converts both percentages to pixels: a 1000 px chart with a 30% area and an 80%
            // inner plot gives 1000*0.30*0.80 = 240 px, which must reach MultiTeePlotHeight - 12.
            bool normalHeight = areas.All(area =>
                waveChart.Height * area.Position.Height / 100f * area.InnerPlotPosition.Height / 100f
                    >= MultiTeePlotHeight - 12);
            // The visible X span comes from the scale view when zoomed, else from the full axis
            // range, and may exceed 10 s by at most 0.01.
            bool onlyTenSecondsVisible = areas.All(area =>
                (area.AxisX.ScaleView.IsZoomed
                    ? area.AxisX.ScaleView.ViewMaximum - area.AxisX.ScaleView.ViewMinimum
                    : area.AxisX.Maximum - area.AxisX.Minimum) <= 10.01);
            // For each adjacent pair, the pixel gap from an area's bottom to the next title's top
            // must be at least 36.
            bool titlesAreSeparate = areas.Take(areas.Count - 1).Select((area, index) =>
                waveChart.Height * (titles[index + 1].Position.Y - area.Position.Y - area.Position.Height)
                / 100f).All(gap => gap >= 36);
            // With a 900 px wide chart this gives round(103.14) = 103, and each bar may start up
            // to 2 px left of it.
            int expectedAxisLine = (int)Math.Round(waveChart.Width * 0.1146);
            // The third bar must also start at or below the pixel bottom of the third area.
            bool separatedBars = waveMultiTimeBars.Count == 3
                && waveMultiTimeBars.All(bar => bar.Left >= expectedAxisLine - 2)
                && waveMultiTimeBars[2].Top >= (int)Math.Round(waveChart.Height
                    * (areas[2].Position.Y + areas[2].Position.Height) / 100f);
            // barReport and areaReport are used only in the report file.
            string barReport = string.Join(";", waveMultiTimeBars.Select((bar, index) =>
                index + ":" + bar.Left + "," + bar.Top + "," + bar.Width));
            string areaReport = string.Join(";", areas.Select(area =>
                Math.Round(waveChart.Height * (area.Position.Y + area.Position.Height) / 100f)));
            // Records wave 2's Y maximum for a window starting at 0, then expects it to grow by
            // more than 40 once the window starts at 5 and takes in the +100 samples; the window
            // is then set back to 0.
            double expandedMaximum = areas[2].AxisY.Maximum;
            teeComparisonWaves[2].ViewStart = 5;
            ApplyMultiTeeWindow(2);
            bool independentZoom = areas[2].AxisY.Maximum > expandedMaximum + 40;
            teeComparisonWaves[2].ViewStart = 0;
            ApplyMultiTeeWindow(2);
            // Leaving mode 2 must keep the first multi series in the chart but disabled and hide
            // every time bar.
            Series hiddenSeries = series.FirstOrDefault();
            waveMode.SelectedIndex = 0;
            bool volatileTabRemoved = hiddenSeries != null
                && waveChart.Series.Contains(hiddenSeries) && !hiddenSeries.Enabled
                && waveMultiTimeBars.All(x => !x.Visible);
            waveMode.SelectedIndex = 2;
            // With no series captured the lookup uses an empty name, but seriesReused is then
            // already false through volatileTabRemoved.
            Series recreatedSeries = waveChart.Series.FindByName(hiddenSeries == null ? "" : hiddenSeries.Name);
            // Returning to mode 2 must find the very same Series object, so series are reused, not
            // recreated.
            bool seriesReused = volatileTabRemoved && ReferenceEquals(hiddenSeries, recreatedSeries);
            // Expects nine series for the three waves and strictly increasing area tops.
            bool stackedByTimeRange = areas.Count == 3 && titles.Count == 3
                && headersAlmostFillAreas && series.Count == 9 && normalHeight
                && onlyTenSecondsVisible && titlesAreSeparate && separatedBars
                && independentZoom && seriesReused
                && areas.Zip(areas.Skip(1), (first, second) => second.Position.Y > first.Position.Y).All(x => x);
            bool allCursorsDisabled = areas.All(x => x.CursorX.Interval == 0 && x.CursorY.Interval == 0);
            // Picking index 1 in the all-quantity selector must set every wave's Quantity to 1,
            // including wave 2, which started at 2.
            waveMultiAllQuantity.SelectedIndex = 1;
            bool allTeesSynced = teeComparisonWaves.All(x => x.Quantity == 1);
            bool playbackHeadersShown = waveChart.Titles.Cast<Title>()
                .Count(x => x.Name.StartsWith("MultiTeeRemoveTitle", StringComparison.Ordinal)) == teeComparisonWaves.Count;
            // A series of wave 1 is captured before wave 0 is removed; it must survive the removal
            // while the list drops to two waves.
            var removedSeries = waveChart.Series.Cast<Series>().FirstOrDefault(x =>
                x.Name.StartsWith(MultiSeriesPrefix(teeComparisonWaves[1]), StringComparison.Ordinal));
            RemoveMultiTeeAt(0);
            bool singleWaveRemoved = removedSeries != null
                && waveChart.Series.Contains(removedSeries) && teeComparisonWaves.Count == 2;
            bool multiRemoveStable = stackedByTimeRange && allCursorsDisabled
                && allTeesSynced && playbackHeadersShown && singleWaveRemoved;

            // Tops the list up from its current count of two to MaxMultiTeeFiles, each wave
            // holding a single sample.
            for (int i = teeComparisonWaves.Count; i < MaxMultiTeeFiles; i++)
            {
                var wave = new TeeComparisonWave
                {
                    Name = "批量波形-" + (i + 1), FilePath = "batch" + i + ".tee", Quantity = 0
                };
                var sample = new Sample { T = i };
                sample.Angle[0] = i; sample.Angle[1] = i + 1; sample.Angle[2] = i + 2;
                wave.Samples.Add(sample);
                teeComparisonWaves.Add(wave);
            }
            RefreshMultiTeeFileList(0);
            RebuildMultiTeeChart();
            var manyAreas = waveChart.ChartAreas.Cast<ChartArea>().Where(x => x.Name.StartsWith("MultiTeeArea", StringComparison.Ordinal) && x.Visible)
                .OrderBy(x => x.Position.Y).ToList();
            // Each area's bottom may pass the next area's top by at most 0.01 percent, and there
            // must be one time bar per wave.
            bool manyWavesStable = manyAreas.Count == MaxMultiTeeFiles
                && waveMultiTimeBars.Count == MaxMultiTeeFiles
                && manyAreas.Zip(manyAreas.Skip(1), (first, second) =>
                    first.Position.Y + first.Position.Height <= second.Position.Y + 0.01f).All(x => x);
            waveChartViewport.AutoScrollPosition = new Point(0, 900);
            // AutoScrollPosition reads back negative, so it is negated; a value above 0 before the
            // reset proves the viewport actually scrolled.
            int viewportTopBeforeReset = Math.Max(0, -waveChartViewport.AutoScrollPosition.Y);
            ResetWaveZoom(null, EventArgs.Empty);
            int viewportTopAfterReset = Math.Max(0, -waveChartViewport.AutoScrollPosition.Y);
            bool zoomResetKeepsViewport = viewportTopBeforeReset > 0
                && viewportTopAfterReset == viewportTopBeforeReset;
            // Selects every list entry and removes them together; the restored state needs an
            // empty list, a hidden A0 area, no multi areas at all, and the import button back near
            // the top with its original text.
            waveMultiFiles.ClearSelected();
            for (int i = 0; i < waveMultiFiles.Items.Count; i++) waveMultiFiles.SetSelected(i, true);
            RemoveSelectedMultiTee();
            bool restored = teeComparisonWaves.Count == 0
                && waveMultiFiles.Items.Count == 0
                && !waveChart.ChartAreas["A0"].Visible
                && !waveChart.ChartAreas.Cast<ChartArea>().Any(x => x.Name.StartsWith("MultiTeeArea", StringComparison.Ordinal))
                && waveMultiImportButton.Top <= 20
                && waveMultiImportButton.Text == "添加波形文件";
            bool result = multiRemoveStable && manyWavesStable && restored;
            string report = Environment.GetEnvironmentVariable("GROUNDSTATION_MULTI_TEST_REPORT");
            if (!string.IsNullOrEmpty(report))
            {
                // Placeholders are not in argument order: {14} to {19} are the group results and
                // reset offsets, and {20} to {26} are the individual checks.
                System.IO.File.WriteAllText(report, string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "result={0}\r\ninitial={14}\r\nmany={15}\r\nreset={16}:{17},{18}\r\nbatch={19}\r\nareas={1}\r\ntitles={2}\r\nseries={3}\r\nheight={4}\r\nautoscroll={5}\r\nlegend={6}\r\nmanual={7}\r\nxspan={8}\r\neditor={9}\r\ny0={10},{11}\r\ny1={12},{13}\r\nchecks=headers:{20},fullHeight:{21},tenSeconds:{22},gaps:{23},bars:{24},dynamicY:{25},reuse:{26}",
                    result, areas.Count, titles.Count,
                    waveChart.Series.Cast<Series>().Count(x => x.Name.StartsWith("MultiTeeSeries", StringComparison.Ordinal)),
                    waveChart.Height,
                    waveChartViewport.AutoScroll,
                    waveChart.Legends.Count > 0 && waveChart.Legends[0].Enabled,
                    manualY.Visible, xSpan.Visible, waveMultiVisibility.Enabled,
                    areas.Count > 0 ? areas[0].AxisY.Minimum : 0,
                    areas.Count > 0 ? areas[0].AxisY.Maximum : 0,
                    areas.Count > 1 ? areas[1].AxisY.Minimum : 0,
                    areas.Count > 1 ? areas[1].AxisY.Maximum : 0,
                    multiRemoveStable, manyWavesStable, zoomResetKeepsViewport,
                    viewportTopBeforeReset, viewportTopAfterReset, restored,
                    headersAlmostFillAreas, normalHeight, onlyTenSecondsVisible,
                    titlesAreSeparate, separatedBars, independentZoom, seriesReused));
                System.IO.File.AppendAllText(report, "\r\nexpectedAxis=" + expectedAxisLine + "\r\nbars=" + barReport + "\r\nareaBottoms=" + areaReport, System.Text.Encoding.UTF8);
            }
            return result;
        }

        /// <summary>
        /// Clamps a requested view start to [Minimum, Maximum - view width]: an axis from 0 to 30
        /// with a 10-wide view allows 0 to 20, so 25 returns 20 and -3 returns 0.
        /// </summary>
        private static double WaveScrollPosition(Axis axis, double requested)
        {
            double viewWidth = axis.ScaleView.ViewMaximum - axis.ScaleView.ViewMinimum;
            double min = axis.Minimum, max = axis.Maximum - viewWidth;
            // If either bound is NaN or the view is wider than the axis range, the request is
            // returned unchanged.
            if (double.IsNaN(min) || double.IsNaN(max) || max < min) return requested;
            return Math.Max(min, Math.Min(max, requested));
        }
    }
}
