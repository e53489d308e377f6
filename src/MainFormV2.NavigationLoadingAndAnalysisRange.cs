/*
 * Hosts the main form's page-navigation, realtime-logging and data-analysis helpers, plus a
 * self-test that drives them. The self-test pushes the model list, input dialogs, simulation
 * toggles, wave rendering and diagnostics through scripted steps and writes one name=pass line per
 * check. Page changes reuse two cover layers: the outgoing page is captured into the spare layer,
 * which is then swapped into the visible curtain slot. If a page fails to prepare, a lazily built
 * overlay shows the failure and a retry button. Realtime samples are written to CSV at most once
 * per period per updated field, and analysis results are recomputed from a chosen time range of
 * the loaded CSV.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

namespace WaterRocketGroundStation {
public partial class MainFormV2 : StationForm {
        /// <summary>
        /// Returns true only when every expect call passed and no exception escaped; the report
        /// file is written either way, and the model sessions are restored in finally.
        /// </summary>
        internal bool V13615InteractionSelfTest(string directory) {
            Directory.CreateDirectory(directory);
            var report = new List<string>();
            bool valid = true;
            // A failing check only clears valid, so the later checks still run and all results
            // reach the report.
            Action<string,bool> expect = delegate(string name,bool pass){
                report.Add(name+"="+pass);
                if(!pass) valid=false;
            };
            ShowNeuralTestWindow(Handle, 4); FinishPageTransitions();
            ClientSize=new Size(1900,1080);
            // Snapshot of the real sessions and the selected session, put back in finally after
            // the fixtures replace them.
            var sessionSnapshot=new List<NnSessionInfo>(nnSessions);
            var currentSnapshot=nnCurrentSession; string testRoot=null;
            try{
                EnsurePage("神经网络训练");
                ShowPage("神经网络训练", true); FinishPageTransitions();
                // The unique prefix under NnModelDir is what the cleanup in finally matches before
                // it deletes anything recursively.
                testRoot=Path.Combine(NnModelDir,"__v13615_test_"+Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(testRoot);
                nnSessions.Clear();
                for(int i=0;i<4;i++){
                    string dir=Path.Combine(testRoot,"模型"+i); Directory.CreateDirectory(dir);
                    nnSessions.Add(new NnSessionInfo{Name="长名称模型_"+new string('A',50)+i,Dir=dir});
                }
                nnCurrentSession=nnSessions[0]; NnSynchronizeSessions(true); Application.DoEvents();
                // Keeping the first row's object and the paint count lets the next check prove
                // that appending a session does not rebuild the rows or the selection.
                object firstBefore=nnSessionList.Items[0]; int repaintsBefore=((StationModelListBox)(object)nnSessionList).PaintCount;
                nnSessions.Add(new NnSessionInfo{Name="新模型",Dir=Path.Combine(testRoot,"new")});
                NnSynchronizeSessions(false); Application.DoEvents();
                expect("appendKeepsModelRowsAndSelection", nnSessionList.Items[0]==firstBefore && nnSessionList.SelectedItem==firstBefore && ((StationModelListBox)(object)nnSessionList).PaintCount-repaintsBefore<=3);
                expect("longModelNamesHaveHorizontalExtent", nnSessionList.HorizontalScrollbar && nnSessionList.HorizontalExtent>nnSessionList.Width);
                nnSessionList.ClearSelected();
                // Centres of the first and third rows at x 15; with ItemHeight 30 this gives
                // firstY 15 and thirdY 75.
                int dragX=15,firstY=nnSessionList.ItemHeight/2,thirdY=nnSessionList.ItemHeight*2+nnSessionList.ItemHeight/2;
                // Win32 right-button down, move and up messages, with MK_RBUTTON in wParam and y
                // in the high 16 bits, x in the low 16 bits of lParam.
                SendMouseMessage(nnSessionList.Handle,0x0204,new IntPtr(2),new IntPtr((firstY<<16)|dragX));
                SendMouseMessage(nnSessionList.Handle,0x0200,new IntPtr(2),new IntPtr((thirdY<<16)|dragX));
                SendMouseMessage(nnSessionList.Handle,0x0205,IntPtr.Zero,new IntPtr((thirdY<<16)|dragX));
                Application.DoEvents();
                // A drag over three rows must select all three without changing nnCurrentSession
                // away from the first fixture.
                expect("rightDragSelectsRangeWithoutRepeatedSessionSwitch", nnSessionList.SelectedItems.Count==3 && ReferenceEquals(nnCurrentSession,nnSessions[0]));
                var selectedSessions=nnSessionList.SelectedItems.Cast<NnSessionInfo>().ToList();
                // Five fixtures minus three selected leaves the two that the next check expects;
                // the test root itself must survive.
                NnDeleteSessions(selectedSessions,true); Application.DoEvents();
                expect("batchDeletionRemovesOnlySelectedFixtures", nnSessions.Count==2 && selectedSessions.All(s=>!Directory.Exists(s.Dir)) && Directory.Exists(testRoot));
                // The dialog and button checks run once for each theme so layout and contrast are
                // verified in both.
                foreach(bool darkText in new[]{false,true}){
                    ApplyTheme(darkText);
                    using(Form dialog=NnCreateInputDialog("添加自定义变量","质量",true,out TextBox questionBox,out TextBox skewBox)){
                        ShowNeuralTestWindow(dialog.Handle, 4); Application.DoEvents();
                        // Requires a client width of at least 570, all buttons inside the client
                        // area, the second box above the first button, and input text brightness
                        // different from the background.
                        expect("customVariableDialogFitsAndIsThemed"+darkText, dialog.ClientSize.Width>=570 && dialog.Controls.OfType<Button>().All(b=>b.Bottom<=dialog.ClientSize.Height) && skewBox.Bottom<dialog.Controls.OfType<Button>().First().Top && questionBox.ForeColor.GetBrightness()!=dialog.BackColor.GetBrightness());
                        expect("customVariableLabelsContainNoExplanation"+darkText, dialog.Controls.OfType<Label>().All(l=>!l.Text.Contains("（")));
                        CaptureValidationFrame(dialog,Path.Combine(directory,"custom-variable-"+darkText+".png"));
                    }
                    using(Form dialog=NnCreateInputDialog("输入模型名","示例模型",false,out TextBox nameBox,out TextBox ignored)){
                        ShowNeuralTestWindow(dialog.Handle, 4); Application.DoEvents();
                        expect("packModelDialogFits"+darkText, dialog.Controls.OfType<Button>().All(b=>b.Bottom<=dialog.ClientSize.Height));
                        CaptureValidationFrame(dialog,Path.Combine(directory,"pack-model-"+darkText+".png"));
                    }
                    // Switches the first TabControl on the training page to its third tab before
                    // the refresh button is measured.
                    TabControl mode=AllControls(pages["神经网络训练"]).OfType<TabControl>().First(); mode.SelectedIndex=2; FinishPageTransitions();
                    Application.DoEvents();
                    expect("modelRefreshButtonReadableAndLarger"+darkText, nnRefreshModels.Width>=200 && nnRefreshModels.Height>=46 && CaptionFits(nnRefreshModels));
                }
                EnsurePage("虚拟仿真"); ShowPage("虚拟仿真", true); FinishPageTransitions(); Application.DoEvents();
                var perturbation=AllControls(pages["虚拟仿真"]).OfType<Button>().First(b=>b.Name=="SimulationPerturbationButton");
                expect("perturbationButtonMatchesNormalToolSize", perturbation.Width==150 && perturbation.Height==46 && CaptionFits(perturbation));
                int commitsBefore=simulationLayoutCommits;
                // Twenty toggle pairs leave both parts visible, and at most one layout commit may
                // result from the whole burst.
                for(int i=0;i<20;i++){simulationToggleModel();simulationToggleChart();}
                Application.DoEvents();
                expect("rapidSimulationChangesCommitOnlyFinalLayout", simulationLayoutCommits-commitsBefore<=1 && simModel.Visible && simChart.Visible);
                // One more toggle hides the model, and the chart must then be wider than 200
                // pixels.
                simulationToggleModel(); Application.DoEvents();
                expect("hideExpandsChartWithoutRebuildingData", !simModel.Visible && simChart.Width>200);
                // Toggles the model back so the captured frame shows the normal layout.
                simulationToggleModel(); Application.DoEvents();
                CaptureValidationFrame(pages["虚拟仿真"],Path.Combine(directory,"simulation.png"));

                // This block runs only when waveform data exists beside the executable; it has no
                // fixture of its own.
                string dataDir=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"飞行数据","波形");
                if(Directory.Exists(dataDir)){
                    List<Sample> realData=null;
                    // Takes the three largest .tee files by byte size and records size, row count
                    // and load time for each.
                    foreach(var candidate in new DirectoryInfo(dataDir).GetFiles("*.tee",SearchOption.AllDirectories).OrderByDescending(f=>f.Length).Take(3)){
                        var loadWatch=Stopwatch.StartNew();
                        var loaded=LoadTable(candidate.FullName);
                        loadWatch.Stop();
                        expect("existingLargeTeeLoads:"+candidate.Name, loaded.Count>0);
                        report.Add("fileBytes="+candidate.Length+";rows="+loaded.Count+";loadMs="+loadWatch.ElapsedMilliseconds);
                        // The first file loaded, which is the largest, is the one rendered below.
                        if(realData==null) realData=loaded;
                    }
                    if(realData!=null){
                        EnsurePage("数据波形");
                        ShowPage("数据波形", true);
                        waveMode.SelectedIndex=0; waveQuantity.SelectedIndex=1;
                        waveTelemetry.Clear(); waveTelemetry.AddRange(realData);
                        // Historical viewing is set before scaling and rebuilding so the render
                        // uses the loaded rows instead of live data.
                        viewingHistoricalData=true; ApplyWaveScale(); RebuildSingleWaveRenderForCurrentView(); waveChart.Refresh(); Application.DoEvents();
                        expect("largestTeeActuallyRendersRateData", waveChart.Series.Where(s=>s.Enabled).Any(s=>s.Points.Count>0));
                        CaptureValidationFrame(pages["数据波形"],Path.Combine(directory,"existing-large-wave.png"));
                    }
                }

                string diagRoot=Path.Combine(directory,"diagnostics");
                // Crash packages that already exist are remembered so only a package created by
                // this run satisfies the check.
                var oldPackages=new HashSet<string>(Directory.Exists(diagRoot)?Directory.GetFiles(diagRoot,"crash-*.zip"):new string[0]);
                using(var diagnostics=new StationDiagnostics(GroundStationVersion,diagRoot,false)){
                    StationDiagnostics.UiEvidence="target=测试页; actual=测试页; dpi=96; animation=True";
                    diagnostics.CaptureSeriousFailure("测试/功能状态未知", new InvalidOperationException("可恢复进程但功能失常的测试"));
                    // Waits up to 5000 ms for the pending incident; the header is then refreshed
                    // so its alert text can be checked.
                    bool packageProcessed=diagnostics.PendingIncident.Wait(5000); UpdatePersistentHeader();
                    expect("seriousFailureProducesPackageAndNeverClaimsNormal", packageProcessed && StationDiagnostics.IntegrityUnknown && Directory.GetFiles(diagRoot,"crash-*.zip").Any(f=>!oldPackages.Contains(f)) && topAlertStatus.Text.Contains("待确认"));
                }
                // Clears the integrity flag raised by the forced failure so it does not outlive
                // the test.
                StationDiagnostics.IntegrityUnknown=false;
            }catch(Exception ex){valid=false;report.Add(ex.ToString());}
            finally{
                nnSessions.Clear(); nnSessions.AddRange(sessionSnapshot); nnCurrentSession=currentSnapshot; NnSynchronizeSessions(false);
                // Deletes only when the full path starts with NnModelDir followed by the test
                // prefix, compared case-insensitively.
                if(testRoot!=null && Directory.Exists(testRoot) && Path.GetFullPath(testRoot).StartsWith(Path.GetFullPath(NnModelDir).TrimEnd('\\')+"\\__v13615_test_", StringComparison.OrdinalIgnoreCase)) Directory.Delete(testRoot,true);
                StationDiagnostics.IntegrityUnknown=false;
            }
            report.Add("overall="+valid);
            File.WriteAllLines(Path.Combine(directory,"v13615-interaction-self-test.txt"),report,Encoding.UTF8);
            return valid;
        }
        /// <summary>
        /// Returns true when a frame of the outgoing page already covers the content area; false
        /// means the switch happens without an animated cover.
        /// </summary>
        private bool CoverReadyPreviousPage(string name, bool suppressAnimation) {
            Panel current;
            // With a camera connected, a video-tracking or monitoring page on either side of the
            // switch makes the outgoing frame unusable as a cover.
            bool outgoingPreviewKnownStale=(CameraConnected && (name=="视频跟踪" || currentPageName=="视频跟踪" || name=="监测模式" || currentPageName=="监测模式"));
            // Also declines for areas under 640x480 or over 16,000,000 pixels (4000x4000 is still
            // allowed), and when the current page is unknown or hidden.
            if(suppressAnimation || !CanAnimateContent() ||content.Width<640 || content.Height<480 ||
                (long)content.Width*content.Height>16000000L ||outgoingPreviewKnownStale ||
                !pages.TryGetValue(currentPageName,out current) || !current.Visible) return false;
            // An existing curtain that already spans the client area is reused if HoldTheme
            // accepts it, skipping a fresh capture.
            if(pageTransitionCurtain.Bounds==content.ClientRectangle && pageTransitionCurtain.HoldTheme()) return true;
            pageTransitionSpare.TransitionReport=ReportPageTransition;
            pageTransitionSpare.Bounds=content.ClientRectangle;
            pageTransitionSpare.BackColor=content.BackColor;
            pageTransitionSpare.CoverTheme();
            // When no frame was captured the curtain is left in place and the caller gets false.
            if(!pageTransitionSpare.HasFrame) return false;
            // Swaps the layers so the fresh capture becomes the curtain and the old curtain is
            // finished and kept as the next spare.
            var oldLayer=pageTransitionCurtain;
            pageTransitionCurtain=pageTransitionSpare;
            pageTransitionSpare=oldLayer;
            pageTransitionSpare.Finish();
            return true;
        }
        /// <summary>
        /// The overlay is built on the first call and reused afterwards; each call records the page
        /// name that the retry button navigates to.
        /// </summary>
        private void ShowNavigationLoading(string name) {
            if(navigationLoading==null){
                navigationLoading=new BufferedPanel{Dock=DockStyle.Fill,Tag="navigation-loading"};
                navigationLoadingText=L("",15,TextPrimary);
                navigationLoadingText.AutoSize=false; navigationLoadingText.TextAlign=ContentAlignment.MiddleCenter;
                navigationRetry=B("重试当前页面",delegate{RequestPageNavigation(navigationFailedTarget);});
                navigationRetry.Size=new Size(210,48);
                navigationLoading.Controls.Add(navigationLoadingText); navigationLoading.Controls.Add(navigationRetry); content.Controls.Add(navigationLoading);
                navigationLoading.Resize+=delegate{
                    // Puts the text 75 pixels above the centre but at least 20 from the top; at
                    // height 600 it starts at 225, and the retry button sits 16 pixels below it,
                    // centred.
                    navigationLoadingText.SetBounds(25,Math.Max(20,navigationLoading.Height/2-75),Math.Max(1,navigationLoading.Width-50),80);
                    navigationRetry.Location=new Point(Math.Max(0,(navigationLoading.Width-navigationRetry.Width)/2),navigationLoadingText.Bottom+16);
                };
            }
            navigationFailedTarget=name;
            // Colours are set on every call so a theme change since the overlay was built is
            // picked up.
            navigationLoading.BackColor=bg; navigationLoadingText.BackColor=bg; navigationLoadingText.ForeColor=TextPrimary;
            navigationLoadingText.Text="正在准备“"+name+"”…"; navigationRetry.Visible=false;
            navigationLoading.Visible=true; navigationLoading.BringToFront();
        }
        private void HideNavigationLoading() { if(navigationLoading!=null) navigationLoading.Visible=false; }
        private void ShowNavigationFailure(string name, Exception error) {
            // Transitions are finished first so no curtain stays over the failure message.
            FinishPageTransitions(); ShowNavigationLoading(name);
            navigationLoadingText.Text="“"+name+"”未能完成准备。\r\n请重试或切换其他页面。";
            navigationRetry.Visible=true; StationDiagnostics.RecordSeriousFailure("切页/准备失败:"+name,error);
        }
        /// <summary>
        /// Runs entirely under csvLock; any exception, including one from the writer, goes to
        /// HandleCsvRecordingFailure.
        /// </summary>
        private void TryWriteRealtimeCsv(Sample sample) {
            try {
                lock (csvLock) {
                    if (!csvRecording || csvWriter == null) return;
                    // A NaN start time marks a recording with no rows yet, so the first sample
                    // fixes the time origin; a missing receive time falls back to the current UTC
                    // time.
                    if (double.IsNaN(csvStartTime)) {
                        csvStartTime = sample.T;
                        csvRecordingOriginUtc=sample.ReceivedUtc==DateTime.MinValue ? DateTime.UtcNow : sample.ReceivedUtc;
                    }
                    double t = Math.Max(0, sample.T - csvStartTime); int updated = sample.UpdatedMask;
                    // A sample with no updated fields is due once a full period of 1/csvHz has
                    // passed since the last row; at csvHz 10 that is 0.1 s, with a 1e-9 tolerance
                    // for rounding.
                    bool due = updated == 0 && t - lastCsvSampleT + 1e-9 >= 1.0 / csvHz;
                    // Bit i of the mask pairs with csvLastFieldTimes[i]; any updated field whose
                    // own last write is a period old makes the row due.
                    for (int i = 0; i < csvLastFieldTimes.Length; i++) if ((updated & (1 << i)) != 0 && t - csvLastFieldTimes[i] + 1e-9 >= 1.0 / csvHz) due = true;
                    if (!due) return;
                    var row = CloneSampleAtTime(sample, t);
                    // If the recorder refuses the row, the method returns before any timestamps
                    // advance, so the next sample can still be written.
                    if (csvRecorder != null){ if(!csvRecorder.Enqueue(row)) return; }
                    else csvWriter.WriteLine(TeeLine(row));
                    // Only the fields present in this row get new timestamps, so the others stay
                    // due on their own schedule.
                    for (int i = 0; i < csvLastFieldTimes.Length; i++) if ((updated & (1 << i)) != 0) csvLastFieldTimes[i] = t;
                    lastCsvSampleT = t;
                    // The wall-clock time of the last row is the recording origin plus the
                    // relative time t.
                    csvLastRecordedUtc=csvRecordingOriginUtc.AddSeconds(t);
                }
            }
            catch (Exception ex){ HandleCsvRecordingFailure(ex); }
        }
        private void StopCsvRecordingWithFeedback() {
            ToggleCsvStop();
        }
        private FlowLayoutPanel BuildAnalysisRangeTools() {
            var bar=new FlowLayoutPanel{BackColor=bg,Padding=new Padding(6),WrapContents=true};
            // Three decimals and 0.1 steps; the upper bound here is replaced by the data's
            // duration in SetAnalysisSource.
            analysisRangeStart=new StationNumericUpDown{DecimalPlaces=3,Increment=.1M,Maximum=1000000000,Width=165,Font=new Font("Microsoft YaHei UI",11.5f)};
            analysisRangeEnd=new StationNumericUpDown{DecimalPlaces=3,Increment=.1M,Maximum=1000000000,Width=165,Font=analysisRangeStart.Font};
            bar.Controls.Add(L("分析时间（秒）",11.5f,TextPrimary)); bar.Controls.Add(analysisRangeStart); bar.Controls.Add(L("至",11.5f,TextPrimary)); bar.Controls.Add(analysisRangeEnd);
            // Apply uses the two boxes; the restore button ignores them and analyses the full
            // span.
            var apply=B("分析选定时间段",delegate{ApplyAnalysisRange(false);}); apply.Width=205;
            var all=B("恢复全部时间",delegate{ApplyAnalysisRange(true);}); all.Width=175;
            bar.Controls.Add(apply); bar.Controls.Add(all);
            analysisRangeStatus=L("导入 CSV 后可选择时间段。",11.5f,MutedText); analysisRangeStatus.AutoSize=false;
            return bar;
        }
        private TabControl BuildAnalysisResultTabs() {
            var tabs=new ThemedTabControl{MinimalChrome=true,Cursor=Cursors.Arrow,Dock=DockStyle.Fill,Font=new Font("Microsoft YaHei UI",11.5f),ItemSize=new Size(220,42),SizeMode=TabSizeMode.Fixed};
            var metrics=new TabPage("现有指标"){BackColor=panel,Cursor=Cursors.Arrow};
            // metricGrid is moved into the first tab, so the tabs must be built after the grid
            // exists.
            metrics.Controls.Add(metricGrid);
            analysisDistribution=new RichTextBox{Dock=DockStyle.Fill,ReadOnly=true,BorderStyle=BorderStyle.None,Font=new Font("Microsoft YaHei UI",11.5f),BackColor=panel,ForeColor=TextPrimary};
            analysisActuators=new RichTextBox{Dock=DockStyle.Fill,ReadOnly=true,BorderStyle=BorderStyle.None,Font=analysisDistribution.Font,BackColor=panel,ForeColor=TextPrimary};
            var dist=new TabPage("信号分布"){BackColor=panel,Cursor=Cursors.Arrow}; dist.Controls.Add(analysisDistribution);
            var act=new TabPage("执行器与关联"){BackColor=panel,Cursor=Cursors.Arrow}; act.Controls.Add(analysisActuators);
            tabs.TabPages.AddRange(new[]{metrics,dist,act});
            return tabs;
        }
        /// <summary>
        /// Fewer than two samples throws before analysisSource changes, so the previous analysis
        /// stays intact; -2 asks ApplyAnalysisRange for a new achievement ticket.
        /// </summary>
        private void SetAnalysisSource(List<Sample> data,int achievementTicket=-2) {
            if(data.Count<2) throw new InvalidDataException("CSV 有效样本不足两行，原分析保留。");
            analysisSource.Clear(); analysisSource.AddRange(data);
            double duration=data.Count<2?0:data.Last().T-data.First().T;
            // Both maxima become the duration clamped to 0.001 through 1e9; a 12.5 s recording
            // gives 12.5, and a zero-length one gives 0.001.
            analysisRangeStart.Maximum=analysisRangeEnd.Maximum=Math.Max(.001M,(decimal)Math.Min(1000000000,duration));
            // Values are set after the maxima so the end box accepts the full duration.
            analysisRangeStart.Value=0; analysisRangeEnd.Value=(decimal)Math.Max(0,Math.Min(duration,(double)analysisRangeEnd.Maximum));
            ApplyAnalysisRange(true,achievementTicket);
        }
        /// <summary>
        /// Times are measured from the first sample with 1e-9 inclusive tolerance; with origin 100,
        /// start 2 and end 5, samples with T from 102 to 105 are kept.
        /// </summary>
        private void ApplyAnalysisRange(bool all,int achievementTicket=-2) {
            if(analysisSource.Count==0) return;
            double origin=analysisSource[0].T,duration=analysisSource.Last().T-origin;
            double start=all?0:(double)analysisRangeStart.Value,end=all?duration:(double)analysisRangeEnd.Value;
            var selected=analysisSource.Where(s=>s.T-origin>=start-1e-9 && s.T-origin<=end+1e-9).ToList();
            // An invalid range or fewer than two rows only updates the status text; analysisData
            // and the chart keep the last valid range.
            if((!all && end<=start) || selected.Count<2){ analysisRangeStatus.Text="请选取起点小于终点、且至少含两行记录的时间段；原分析保留。"; return; }
            // Restoring everything also resets the boxes to 0 and the duration, capped by the box
            // maximum.
            if(all){ analysisRangeStart.Value=0; analysisRangeEnd.Value=Math.Min(analysisRangeEnd.Maximum,(decimal)duration); }
            analysisData.Clear(); analysisData.AddRange(selected);
            analysisRangeStatus.Text="当前分析："+start.ToString("0.###")+"～"+end.ToString("0.###")+" s，"+selected.Count+" 行；图表、指标与导出使用此范围。";
            analysisFlightMode.Text="分析模式："+(IsGuidedMode(selected)?"制导":"自稳");
            // The chart, the metrics and the flight mode text are all taken from the same filtered
            // rows.
            PlotSimple(analysisChart,analysisData); FillMetrics(analysisData); RecordAchievement("analysis",achievementTicket==-2?AchievementTicket():achievementTicket);
        }
        /// <summary>
        /// Any extension other than .csv, compared case-insensitively, is rejected before LoadTable
        /// reads the file.
        /// </summary>
        private List<Sample> LoadAnalysisCsv(string file){if(!Path.GetExtension(file).Equals(".csv",StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("数据分析只读取 CSV。TEE 请在数据波形中查看。");return LoadTable(file);}
        private void QueueAnalysisObservations(List<Sample> data) {
            if(analysisDistribution==null || data.Count<2) return;
            // Each call gets a higher generation number, which is passed to the task with the
            // snapshot.
            int generation=++observationsGeneration;
            // The rows, the variable names and the PWM limits are copied here so the task works on
            // values fixed at the time it was queued.
            var copy=new List<Sample>(data);
            // The array stays index-aligned with userDataNames, with null for each unchecked
            // variable.
            var variables=userDataNames.Select((name,i)=>userDataEnabled[i].Checked?name.Text:null).ToArray();
            double low=alertPwmMinimum,high=alertPwmMaximum;
            analysisDistribution.Text=analysisActuators.Text="正在计算当前时间段…";
            observationsTask=BuildAnalysisObservationsAsync(copy,variables,low,high,generation);
        }
    }
}
