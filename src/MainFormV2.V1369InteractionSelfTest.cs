/*
 * Runs a scripted interaction self-test on the main form, writes its results to a directory and
 * returns whether every check passed. It drives the pages, charts, time bars and dataset list
 * directly, then reads internal counters and flags to judge each behaviour. Each check adds a
 * "name=bool" line to a shared result list and is ANDed into one pass flag, so a single failure
 * fails the run while the remaining checks still execute. The test window is forced visible for
 * the run and is hidden again in the finally block only if it was not visible before.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.IO.Compression;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using System.Web.Script.Serialization;
using Clipboard = System.Windows.Forms.Clipboard;

namespace WaterRocketGroundStation
{
    public partial class MainFormV2 : StationForm
    {
        internal bool V1369InteractionSelfTest(string directory)
        {
            // The directory must exist before the wave files, PNG frames, dataset JSON and result
            // file are written into it.
            Directory.CreateDirectory(directory);
            var results = new List<string>();
            var passed = true;
            // The earlier visibility is captured before the window is forced visible, so the
            // finally block can restore it.
            var hadWindow = IsNeuralTestWindowVisible(Handle);
            ShowNeuralTestWindow(Handle, 4);
            // A fixed 1900x1080 client size gives the layout and size checks a known starting
            // point; it is set again after the responsive-size loop.
            ClientSize = new Size(1900, 1080);
            FinishPageTransitions();
            EnsurePage("数据波形");
            EnsurePage("神经网络训练");
            try
            {
                ShowPage("数据波形", true);
                waveMode.SelectedIndex = 0;
                ClearWaveData();
                // Adds 701 samples with T running from 0 to 35.0 in 0.05 steps and a sine on the
                // first angle channel, so later time windows such as 25.137 fall inside the data.
                for (var sampleIndex = 0; sampleIndex <= 700; sampleIndex++)
                    waveTelemetry.Add(new Sample { T = sampleIndex * 0.05, Angle = { [0] = Math.Sin(sampleIndex * 0.02) } });
                ApplyWaveScale();
                RebuildSingleWaveRenderForCurrentView();
                // The build count after the first render is the baseline: the 100 page round trips
                // that follow must not raise it.
                var builtAfterInitialLoad = waveRenderBuildCount;
                for (var repeat = 0; repeat < 100; repeat++)
                {
                    ShowPage("串口通讯", true);
                    ShowPage("数据波形", true);
                    Application.DoEvents();
                }
                // Passes only if returning to the page reused the cached render, the page is
                // current and no transition curtain frame is left over.
                var cacheWorks = waveRenderBuildCount == builtAfterInitialLoad && currentPageName == "数据波形" && !pageTransitionCurtain.HasFrame;
                passed &= cacheWorks;
                results.Add("cachedPage100ReturnsDoNotRebuild=" + cacheWorks + "; rebuilds=" + (waveRenderBuildCount - builtAfterInitialLoad));
                var buildBeforeNavigation = waveRenderBuildCount;
                for (var navigationIndex = 0; navigationIndex < 100; navigationIndex++)
                    RequestPageNavigation(navigationIndex % 2 == 0 ? "神经网络训练" : "程序设置");
                RequestPageNavigation("数据波形");
                var latestDeadline = Stopwatch.StartNew();
                // Pumps messages for up to 15 seconds until preparation and dispatch finish; on
                // timeout the loop exits and the flags below decide the result.
                while ((navigationPreparing || navigationDispatchQueued) && latestDeadline.ElapsedMilliseconds < 15000)
                    Application.DoEvents();
                Application.DoEvents();
                // Besides landing on the latest page, no page or tab transition may still hold a
                // frame and no wave render rebuild may have happened.
                var latestOnly = currentPageName == "数据波形" && !pageTransitionCurtain.HasFrame && !tabTransitions.Values.Any(state => state.Active.HasFrame) && waveRenderBuildCount == buildBeforeNavigation;
                passed &= latestOnly;
                results.Add("overlapping100RequestsLatestOnlyWithoutLateAnimation=" + latestOnly);

                ShowPage("串口通讯", false);
                // The selection generation must rise when a new request arrives after the instant
                // ShowPage, which shows the older reveal was superseded.
                var beforeSupersede = navigationSelectionGeneration;
                RequestPageNavigation("数据波形");
                var inputSuperseded = navigationSelectionGeneration > beforeSupersede;
                latestDeadline.Restart();
                // This wait also covers pending commits and both curtain buffers, with a 5 ms
                // sleep per pass so animation timers can fire.
                while ((navigationPreparing || navigationDispatchQueued || navigationPendingCommits > 0 || pageTransitionCurtain.HasFrame || pageTransitionSpare.HasFrame) && latestDeadline.ElapsedMilliseconds < 15000)
                {
                    Application.DoEvents();
                    Thread.Sleep(5);
                }
                inputSuperseded &= currentPageName == "数据波形" && pages["数据波形"].Visible && !pageTransitionCurtain.HasFrame && !pageTransitionSpare.HasFrame;
                passed &= inputSuperseded;
                results.Add("newInputSupersedesOldRevealAndCommitsLatestRealPage=" + inputSuperseded);

                var chartArea = waveChart.ChartAreas["A0"];
                chartArea.AxisX.ScaleView.Zoom(2.125, 7.625);
                var zoomMinimum = chartArea.AxisX.ScaleView.ViewMinimum;
                var zoomMaximum = chartArea.AxisX.ScaleView.ViewMaximum;
                // OnMouseWheel is protected, so it is invoked by reflection with one notch (delta
                // 120) at (200, 200); the zoomed view 2.125 to 7.625 must stay exactly the same.
                typeof(Control).GetMethod("OnMouseWheel", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(waveChart, new object[] { new HandledMouseEventArgs(MouseButtons.None, 0, 200, 200, 120) });
                var wheelIgnored = chartArea.AxisX.ScaleView.ViewMinimum == zoomMinimum && chartArea.AxisX.ScaleView.ViewMaximum == zoomMaximum;
                passed &= wheelIgnored;
                results.Add("mouseWheelDoesNotZoom=" + wheelIgnored);

                teeComparisonWaves.Clear();
                for (var fileIndex = 0; fileIndex < 2; fileIndex++)
                    teeComparisonWaves.Add(new TeeComparisonWave { Name = "回归波形 " + fileIndex, FilePath = Path.Combine(directory, "wave" + fileIndex + ".tee"), Quantity = 0, Samples = waveTelemetry.ToList() });
                waveMode.SelectedIndex = 2;
                UpdateWaveMode();
                FinishPageTransitions();
                Application.DoEvents();
                foreach (var dark in new[] { true, false })
                {
                    ApplyTheme(dark);
                    Application.DoEvents();
                    // Series are grouped by their Tag; within each group every series must have
                    // one colour and one dash style in both themes, and no tag may contain a tab.
                    var linesFollowChannel = waveChart.Series.Where(series => series.Name.StartsWith("MultiTeeSeries")).GroupBy(series => (string)series.Tag)
                        .All(group => group.Select(series => series.Color.ToArgb()).Distinct().Count() == 1 && group.Select(series => series.BorderDashStyle).Distinct().Count() == 1 && !group.Key.Contains("\t"));
                    passed &= linesFollowChannel;
                    results.Add("sameChannelStyleAcrossFiles" + dark + "=" + linesFollowChannel);
                }

                teeComparisonWaves[0].ViewStart = 2.137;
                ApplyMultiTeeWindow(0);
                var multiArea = MultiArea(teeComparisonWaves[0]);
                // The view minimum must stay at 2.137 and not be rounded to a tick.
                var minimumIsContinuous = Math.Abs(multiArea.AxisX.ScaleView.ViewMinimum - 2.137) < 0.00001;
                // The full axis minimum must be a whole multiple of the interval, for example a
                // minimum of 2.0 with an interval of 0.5 gives 4.
                var fullAxisIsGridded = Math.Abs(multiArea.AxisX.Minimum / multiArea.AxisX.Interval - Math.Round(multiArea.AxisX.Minimum / multiArea.AxisX.Interval)) < 0.00001;
                passed &= minimumIsContinuous && fullAxisIsGridded;
                results.Add("timeViewportDoesNotSnapToTicks=" + minimumIsContinuous + "; fullAxisStartsOnTick=" + fullAxisIsGridded);
                multiArea.AxisX.ScaleView.Zoom(3.237, 7.987);
                teeComparisonWaves[0].ViewStart = 25.137;
                ApplyMultiTeeWindow(0);
                // Worked case: the local zoom 3.237 to 7.987 has a span of 4.75; after panning to
                // 25.137 the view must run from 25.137 to 25.887, keeping that span.
                var localZoomPreserved = Math.Abs(multiArea.AxisX.ScaleView.ViewMinimum - 25.137) < 0.00001 && Math.Abs(multiArea.AxisX.ScaleView.ViewMaximum - multiArea.AxisX.ScaleView.ViewMinimum - 4.75) < 0.00001;
                passed &= localZoomPreserved;
                results.Add("timebarPanPreservesLocalZoomSpan=" + localZoomPreserved);

                var timeBar = waveMultiTimeBars[0];
                // Presses the left button at x=20 on the first time bar; two motion steps must
                // lower the value and leave motion pending.
                typeof(Control).GetMethod("OnMouseDown", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(timeBar, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 20, 4, 0) });
                timeBar.AdvanceMotion();
                var previousDragPosition = timeBar.Value;
                var motionStartedDuringChartUpdate = timeBar.MotionPending;
                timeBar.AdvanceMotion();
                motionStartedDuringChartUpdate &= timeBar.Value < previousDragPosition && timeBar.MotionPending;
                // Setting the bar to its own value imitates a chart range sync during the drag,
                // then the button is released.
                timeBar.SetValue(timeBar.Value);
                typeof(Control).GetMethod("OnMouseUp", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(timeBar, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 20, 4, 0) });
                passed &= motionStartedDuringChartUpdate;
                results.Add("chartRangeSynchronizationDoesNotStopSmoothTimebar=" + motionStartedDuringChartUpdate);

                LayoutWaveSettings();
                Application.DoEvents();
                // The delete hint must sit below the action panel, each action control must fit
                // inside that panel, the hint font must be at least 10.5 and the show-all button
                // must be hidden.
                var buttonsDoNotOverlap = waveMultiDeleteHint.Top >= waveMultiActions.Bottom &&
                    waveMultiActions.Controls.Cast<Control>().All(control => control.Bottom <= waveMultiActions.ClientSize.Height) &&
                    waveMultiDeleteHint.Font.Size >= 10.5f && !waveShowAllButton.Visible;
                passed &= buttonsDoNotOverlap;
                results.Add("multiButtonsAndHintDoNotOverlap=" + buttonsDoNotOverlap);

                // CapturePageFrame may return null; the null-conditional call then skips saving
                // the image.
                using (var frame = CapturePageFrame(pages["数据波形"])) frame?.Save(Path.Combine(directory, "multi-file.png"));
                waveMode.SelectedIndex = 1;
                UpdateWaveMode();
                Application.DoEvents();
                // Chart positions are percentages: each visible compare title's bottom edge must
                // lie above the top of the inner plot of the "C" area with the same suffix, and
                // the title must not be docked to a "C" area.
                var quantityTitlesAbovePlot = waveChart.Titles.Where(title => title.Name.StartsWith("WaveCompareTitle") && title.Visible)
                    .All(title => !title.DockedToChartArea.StartsWith("C", StringComparison.Ordinal) &&
                        title.Position.Y + title.Position.Height < waveChart.ChartAreas["C" + title.Name.Substring("WaveCompareTitle".Length)].Position.Y + waveChart.ChartAreas["C" + title.Name.Substring("WaveCompareTitle".Length)].Position.Height * waveChart.ChartAreas["C" + title.Name.Substring("WaveCompareTitle".Length)].InnerPlotPosition.Y / 100f);
                passed &= quantityTitlesAbovePlot;
                results.Add("quantityTitlesAbovePlot=" + quantityTitlesAbovePlot);

                // Scrolls the settings panel through 200, 400, 100 and back to 0, restoring
                // geometry after each, before the bar strips are checked.
                foreach (var scrollTop in new[] { 200, 400, 100, 0 })
                {
                    waveSettingsPanel.AutoScrollPosition = new Point(0, scrollTop);
                    StationScrollReplacement.RestoreVisibleGeometry(waveSettingsPanel);
                    Application.DoEvents();
                }
                var outerScrollDoesNotDestroyBars =
                    StationScrollReplacement.VisibleBarsCoverTheirReservedStrip(waveCompareQuantities) &&
                    StationScrollReplacement.VisibleBarsCoverTheirReservedStrip(waveCompareCurves) &&
                    waveCompareQuantities is IStationPixelList && waveCompareCurves is IStationPixelList;
                passed &= outerScrollDoesNotDestroyBars;
                results.Add("outerScrollKeepsBufferedListsAndNativeBars=" + outerScrollDoesNotDestroyBars);

                // At each of three client sizes the mode caption must fit the combo width minus
                // the vertical scrollbar width and a 12 px margin.
                foreach (var sizeToValidate in new[] { new Size(1280, 760), new Size(1900, 1080), new Size(2480, 1390) })
                {
                    ClientSize = sizeToValidate;
                    ApplyResponsiveFonts();
                    pages["数据波形"].PerformLayout(); wavePageLayout.Invoke();
                    Application.DoEvents();
                    var modeCaptionFits = TextRenderer.MeasureText("单文件多物理量对比", waveMode.Font).Width <= waveMode.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 12;
                    passed &= modeCaptionFits;
                    results.Add("modeCaptionFullyVisibleAt" + sizeToValidate.Width + "=" + modeCaptionFits);
                }
                // Returns to 1900x1080 so the second capture is taken at the starting size.
                ClientSize = new Size(1900, 1080); ApplyResponsiveFonts();
                wavePageLayout.Invoke(); Application.DoEvents();
                using (var frame = CapturePageFrame(pages["数据波形"])) frame?.Save(Path.Combine(directory, "multi-quantity.png"));

                ShowPage("神经网络训练", true);
                var trainingTabs = pages["神经网络训练"].Controls.OfType<TabControl>().First();
                trainingTabs.SelectedIndex = 1;
                FinishPageTransitions();
                Application.DoEvents();
                // Clearing the items and the column signature forces the next column build to run
                // from scratch.
                nnTrainSets.Items.Clear(); nnTrainColumnsSignature = null;
                var serializer = new JavaScriptSerializer();
                var metadataReadsBefore = nnMetadataReadCount;
                for (var datasetIndex = 0; datasetIndex < 100; datasetIndex++)
                {
                    var datasetPath = Path.Combine(directory, "dataset-" + datasetIndex + ".json");
                    File.WriteAllText(datasetPath, serializer.Serialize(new Dictionary<string, object> { { "input_columns", new[] { "roll", "pitch" } }, { "output_columns", new[] { "roll" } } }));
                    // Each dataset's metadata is read once here, giving exactly 100 reads; the 100
                    // checks below must not add any more.
                    NnReadMetadata(datasetPath);
                    nnTrainSets.Items.Add(new NnDatasetItem { Path = datasetPath, Text = "数据集 " + datasetIndex });
                }
                var buildsBeforeChecks = nnTrainColumnBuildCount;
                for (var item = 0; item < 100; item++) nnTrainSets.SetItemChecked(item, true);
                Application.DoEvents(); Application.DoEvents();
                // The 100 check changes must merge into exactly one column build after the message
                // pumps, and metadata reads must equal the baseline plus the 100 explicit reads.
                var singleBuildForHundredChanges = nnTrainColumnBuildCount == buildsBeforeChecks + 1 && nnMetadataReadCount == metadataReadsBefore + 100;
                NnPopulateTrainColumns();
                // A direct repopulate with unchanged metadata must not count as another build.
                singleBuildForHundredChanges &= nnTrainColumnBuildCount == buildsBeforeChecks + 1;
                passed &= singleBuildForHundredChanges;
                results.Add("100DatasetChecksOneColumnBuildAndNoMetadataReread=" + singleBuildForHundredChanges + "; builds=" + (nnTrainColumnBuildCount - buildsBeforeChecks));
                // Rewrites the first dataset with a "yaw" input; a repopulate must pick up the
                // changed file and list that column.
                File.WriteAllText(((NnDatasetItem)nnTrainSets.Items[0]).Path, "{\"input_columns\":[\"roll\",\"yaw\"],\"output_columns\":[\"roll\"]}");
                NnPopulateTrainColumns();
                var metadataChangeDetected = nnTrainInputs.Items.Cast<NnTrainColumnItem>().Any(item => item.Name == "yaw");
                passed &= metadataChangeDetected;
                results.Add("changedDatasetMetadataInvalidatesCache=" + metadataChangeDetected);

                using (var standaloneBar = new WaveTimeBar { Width = 600 })
                {
                    // The value 4.137 lies between whole steps; SetValue must keep it exactly,
                    // within 0.00001.
                    standaloneBar.SetRange(50, 10, 4.137);
                    standaloneBar.SetValue(4.137);
                    var fractionalPositionPreserved = Math.Abs(standaloneBar.Value - 4.137) < 0.00001;
                    passed &= fractionalPositionPreserved;
                    results.Add("timebarPreservesFractionalPosition=" + fractionalPositionPreserved);
                    // Pressing at x=64 and stepping once must leave the thumb at 4.137, so
                    // starting the drag does not jump the value.
                    typeof(Control).GetMethod("OnMouseDown", BindingFlags.Instance | BindingFlags.NonPublic)
                        .Invoke(standaloneBar, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 64, 4, 0) });
                    standaloneBar.AdvanceMotion();
                    var thumbHeldDuringTimerStart = Math.Abs(standaloneBar.Value - 4.137) < 0.00001;
                    typeof(Control).GetMethod("OnMouseMove", BindingFlags.Instance | BindingFlags.NonPublic)
                        .Invoke(standaloneBar, new object[] { new MouseEventArgs(MouseButtons.Left, 0, 300, 4, 0) });
                    standaloneBar.AdvanceMotion();
                    var movementStarted = standaloneBar.Value;
                    for (var frame = 0; frame < 45; frame++) standaloneBar.AdvanceMotion();
                    // After moving to x=300 and 46 motion steps, the value must have risen at each
                    // stage and end at 4.137 + 19.6666667 = 23.8036667, within 0.0001.
                    var flexibleDragValid = thumbHeldDuringTimerStart && movementStarted > 4.137 && standaloneBar.Value > movementStarted && Math.Abs(standaloneBar.Value - 4.137 - 19.6666667) < 0.0001;
                    passed &= flexibleDragValid;
                    results.Add("timebarDragDoesNotJumpAndAdvancesContinuously=" + flexibleDragValid);
                }
            }
            finally
            {
                // Pending transitions are finished even if a check throws, so the form is left on
                // a settled page.
                FinishPageTransitions();
                if (!hadWindow) ShowNeuralTestWindow(Handle, 0);
            }

            // The results file is written only when the try block completes; after an exception it
            // is skipped and the exception propagates.
            File.WriteAllLines(Path.Combine(directory, "v1369-interaction-validation.txt"), results);
            return passed;
        }
    }
}
