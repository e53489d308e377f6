/*
 * Self-tests for the ground-station main form, plus a wheel-scroll helper for the multi-chart wave
 * viewport. Each test drives live form members (chart series, lazily built pages, settings
 * controls, startup warm-up queues) with synthetic samples or simulated input and returns one
 * boolean. Most tests call EnsurePage first so the page and its controls exist before they are
 * inspected. The tests change real state: they clear charts, rewrite persisted settings and switch
 * pages, and StartupPreloadSelfTest shows the originally visible page again at the end.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using System.Web.Script.Serialization;
using System.Linq;
using System.Diagnostics;

namespace WaterRocketGroundStation {
    public partial class MainFormV2 : StationForm {
        /// <summary>
        /// Does nothing for a zero delta or a viewport without auto-scroll, and scrolls by hand
        /// only when StationScrollReplacement.ScrollWheel returns false.
        /// </summary>
        void ScrollMultiWaveViewport(int delta){
            if(delta==0 || !waveChartViewport.AutoScroll) return;
            if(StationScrollReplacement.ScrollWheel(waveChartViewport,delta)) return;
            // WinForms reports AutoScrollPosition as negative offsets, so the Y value is negated
            // to get the current scroll distance.
            int current=Math.Max(0,-waveChartViewport.AutoScrollPosition.Y);
            int maximum=Math.Max(0,waveChartViewport.AutoScrollMinSize.Height-
                waveChartViewport.ClientSize.Height);
            // Each wheel notch moves at least 72 pixels or a sixth of the visible height: 600 px
            // of client height gives 100, while 300 px gives 72.
            int step=Math.Max(72,waveChartViewport.ClientSize.Height/6);
            // A positive delta moves toward the top and the result is clamped to [0, maximum]; for
            // example, current 50, delta 120 and step 72 give -22, which clamps to 0.
            int target=Math.Max(0,Math.Min(maximum,current-Math.Sign(delta)*step));
            waveChartViewport.AutoScrollPosition=new Point(0,target);
        }
        /// <summary>
        /// Places one point at (5, 1.25) on series 0 and sets the read lines at x=5 in area A0. It
        /// then expects the marker fields to be filled and the readout to show both values with
        /// three decimals. Calling SetWaveReadLines with a null area must reset both markers to NaN
        /// and empty the area name. Series 0 still holds the test point afterwards.
        /// </summary>
        internal bool WavePointerLinesSelfTest(){
            var area=waveChart.ChartAreas["A0"];
            waveChart.Series[0].Points.Clear();
            waveChart.Series[0].Points.AddXY(5,1.25);
            waveChart.Series[0].Enabled=true;
            SetWaveReadLines(area,5,0,0,10,-10,10);
            bool values=!double.IsNaN(waveMarkerTime) &&
                !double.IsNaN(waveMarkerValue) &&
                waveMarkerAreaName=="A0";
            bool labels=BuildWaveReadout(area,5,0).Contains("5.000") && BuildWaveReadout(area,5,0).Contains("1.250");
            // A null chart area is the path that clears the pointer lines.
            SetWaveReadLines(null,0,0,0,10,-10,10);
            return values && labels &&
                double.IsNaN(waveMarkerTime) && double.IsNaN(waveMarkerValue) &&
                waveMarkerAreaName.Length==0;
        }
        /// <summary>
        /// Checks how UpdatedMask bits route samples to series. Bit 0 fills the three angle series
        /// with one point each. Bit 1 fills series 3 to 5, and the two gyro samples give two points
        /// each. Series 6 must stay empty. Bits 19, 20 and 21 put UserData[11], Pwm[0] and Mag[2]
        /// into series 23, 24 and 30.
        /// </summary>
        internal bool WavePointMappingSelfTest(){
            ClearChart(waveChart);
            Sample attitude=new Sample{T=0.1,UpdatedMask=1};
            attitude.Angle[0]=1;attitude.Angle[1]=2;attitude.Angle[2]=3;
            Sample gyro=new Sample{T=0.2,UpdatedMask=2};
            gyro.Rate[0]=10;gyro.Rate[1]=20;gyro.Rate[2]=30;
            Sample gyroNext=new Sample{T=0.3,UpdatedMask=2};
            gyroNext.Rate[0]=11;gyroNext.Rate[1]=21;gyroNext.Rate[2]=31;
            Sample user=new Sample{T=0.4,UpdatedMask=1<<19};
            user.UserData[11]=42.5;
            Sample pwm=new Sample{T=0.5,UpdatedMask=1<<20};pwm.Pwm[0]=1500;
            Sample mag=new Sample{T=0.6,UpdatedMask=1<<21};mag.Mag[2]=-321;
            AppendWave(attitude,true);AppendWave(gyro,true);AppendWave(gyroNext,true);
            AppendWave(user,true);AppendWave(pwm,true);AppendWave(mag,true);
            bool counts=waveChart.Series[0].Points.Count==1 &&
                waveChart.Series[1].Points.Count==1 &&
                waveChart.Series[2].Points.Count==1 &&
                waveChart.Series[3].Points.Count==2 &&
                waveChart.Series[4].Points.Count==2 &&
                waveChart.Series[5].Points.Count==2 &&
                waveChart.Series[6].Points.Count==0 &&
                waveChart.Series[23].Points.Count==1 && waveChart.Series[23].Points[0].YValues[0]==42.5 &&
                waveChart.Series[24].Points.Count==1 && waveChart.Series[24].Points[0].YValues[0]==1500 &&
                waveChart.Series[30].Points.Count==1 && waveChart.Series[30].Points[0].YValues[0]==-321;
            // The first rate point's X must equal the sample time 0.2, and the second point must
            // hold the later sample's Rate[0] of 11, so points use T as X and keep arrival order.
            return counts && waveChart.Series[3].Points[0].XValue==0.2 &&
                waveChart.Series[3].Points[1].YValues[0]==11;
        }
        /// <summary>
        /// Requires exactly 12 user channels in the names array, the enabled flags and the chart
        /// series whose names start with "User".
        /// </summary>
        internal bool UserDataExpansionSelfTest() {
            EnsurePage("数据波形"); EnsurePage("程序设置");
            if(userDataNames.Length!=12||userDataEnabled.Length!=12||
                waveChart.Series.Count(x=>x.Name.StartsWith("User",StringComparison.Ordinal))!=12)
                return false;
            // Fills channels with 100.25 to 111.25 and checks that the CSV header from DataHeader
            // lines up with TeeLine's values. The 1-based column "userN" must hold UserData[N-1],
            // parsed with the invariant culture and within 1e-9.
            var header=DataHeader().Split(',');
            var sample=new Sample();
            for(int i=0;i<12;i++) sample.UserData[i]=100+i+0.25;
            var line=TeeLine(sample).Split(',');
            for(int i=0;i<12;i++) {
                int index=Array.IndexOf(header,"user"+(i+1));
                double value;
                if(index<0||index>=line.Length||!double.TryParse(line[index],NumberStyles.Float,
                    CultureInfo.InvariantCulture,out value)||Math.Abs(value-sample.UserData[i])>1e-9)
                    return false;
                // Each channel needs a label showing a frame id counting up from 241: channel 0
                // expects "0xF1" and channel 11 expects "0xFC".
                string frameLabel="0x"+(241+i).ToString("X2");
                if(!AllControls(this).OfType<Label>().Any(x=>string.Equals(x.Text,frameLabel,StringComparison.Ordinal)))
                    return false;
            }
            return true;
        }
        /// <summary>
        /// Builds the neural-network training page and lays it out at 1200x760. Each of its three
        /// tabs must keep its visible direct children inside the client area, with 2 px of slack.
        /// NnField must map 1-based names such as "user6" and "sbus10" to the 0-based UserData[5]
        /// and Sbus[9]. The CSV import self-test must pass, and both Python scripts must exist.
        /// </summary>
        internal bool NnTrainingFeatureSelfTest(){
            EnsurePage("神经网络训练");
            var s=new Sample();s.Angle[0]=12.5;s.UserData[5]=6.25;s.UserData[11]=12.25;
            s.Sbus[9]=1510;s.HasSbus=true;
            string legacyScript=RuntimeComponentPath("nn_training","nn_training.py");
            string crosscheckScript=RuntimeComponentPath("nn_training","crosscheck_python.py");
            var page=pages["神经网络训练"];
            page.SetBounds(0,0,1200,760);page.PerformLayout();
            var tabs=AllControls(page).OfType<TabControl>().FirstOrDefault();
            bool tabsUsable=tabs!=null && tabs.TabPages.Count==3;
            // Each tab is selected before its layout pass so its controls are measured in the
            // shown state; the loop stops at the first tab that overflows.
            if(tabsUsable) foreach(TabPage tab in tabs.TabPages) {
                tabs.SelectedTab=tab;tab.PerformLayout();
                tabsUsable=tab.Controls.Cast<Control>().Where(x=>x.Visible).All(x=>
                    x.Left>=0&&x.Top>=0&&x.Right<=tab.ClientSize.Width+2&&
                    x.Bottom<=tab.ClientSize.Height+2);
                if(!tabsUsable) break;
            }
            return pageFactories.ContainsKey("神经网络训练")&&pages.ContainsKey("神经网络训练")&&
                pages["神经网络训练"].Controls.Count>0&&nnSessionList!=null&&nnInputList!=null&&
                nnTrainInputs!=null&&nnModelBox!=null&&nnInferChart!=null&&
                Math.Abs(NnField(s,"roll")-12.5)<1e-9&&Math.Abs(NnField(s,"user6")-6.25)<1e-9&&
                Math.Abs(NnField(s,"user12")-12.25)<1e-9&&NnField(s,"sbus10")==1510&&tabsUsable&&
                NnCsvImportSelfTest()&&File.Exists(legacyScript)&&File.Exists(crosscheckScript);
        }
        /// <summary>
        /// Combines checks of the window title, the parser-mode combo box, LTTB downsampling, the
        /// simulation bridge script and the parameter-line pattern. When the environment variable
        /// is set, it also writes each result to that file.
        /// </summary>
        internal bool V130RegressionSelfTest(){
            EnsurePage("程序设置");EnsurePage("数据波形");EnsurePage("虚拟仿真");
            bool title=Text=="水上火箭地面站 v1.37";
            bool parser=parserModeBox.DropDownWidth>=500 && parserModeBox.Items.Count==2 &&
                parserModeBox.Items[1].ToString().Contains("4 路 PWM");
            var points=new List<Sample>();
            // Builds 100000 sine samples 0.01 s apart with a single spike of 100 at index 54321.
            // Downsampling to 1200 indices must keep the first and last index and a point above
            // 50, so an isolated extreme survives.
            for(int i=0;i<100000;i++){var p=new Sample{T=i*0.01};p.Angle[0]=Math.Sin(i*0.01);
                if(i==54321)p.Angle[0]=100;points.Add(p);}
            var sampled=LttbIndices(points,1200,p=>p.T,p=>p.Angle[0]);
            bool lttb=sampled.Count==1200&&sampled[0]==0&&sampled.Last()==points.Count-1&&
                sampled.Any(i=>points[i].Angle[0]>50);
            bool adapter=File.Exists(RuntimeComponentPath("python_simulation_bridge.py"));
            var protocol=new[]{"WRGS-PARAMETERS 1","PARSER=extended","Kp_att_roll=65.5","PWM_CENTER_PE9_US=1500"};
            // The pattern takes a letter-led identifier of up to 64 characters, then "=" and a
            // signed decimal. The header line is skipped, and "PARSER=extended" fails because its
            // value is not numeric, so exactly 2 of the remaining 3 lines must match.
            int numeric=protocol.Skip(1).Count(line=>Regex.IsMatch(line,@"^([A-Za-z][A-Za-z0-9_]{0,63})=([-+]?(?:\d+(?:\.\d*)?|\.\d+))$"));
            string report=Environment.GetEnvironmentVariable("GROUNDSTATION_V130_TEST_REPORT");
            if(!string.IsNullOrEmpty(report))File.WriteAllText(report,"title="+title+"\r\nparser="+parser+"\r\nlttb="+lttb+"\r\nexternalAdapter="+adapter+"\r\nparams="+numeric,Encoding.UTF8);
            return title&&parser&&lttb&&adapter&&numeric==2;
        }
        /// <summary>
        /// A 60 ms timer polls for a window titled with the dialog caption and does nothing while
        /// none exists. On the first hit it sends a key press, and on the next tick it records the
        /// result and closes the window. Stage 2 ignores any later ticks.
        /// </summary>
        bool AddParameterDialogSelfTest(){
            bool ok=false;
            var timer=new System.Windows.Forms.Timer{Interval=60};int stage=0;
            timer.Tick+=delegate{
                IntPtr w=MainFormV2.FindWindow(null,"新增参数");if(w==IntPtr.Zero)return;
                // In Win32, messages 0x100 and 0x101 are key-down and key-up, and 0x26 is the
                // up-arrow virtual key.
                if(stage==0){MainFormV2.SendMessage(w,0x100,(IntPtr)0x26,IntPtr.Zero);
                    MainFormV2.SendMessage(w,0x101,(IntPtr)0x26,IntPtr.Zero);stage=1;return;}
                // Passes only if the board layout's first node has children and a naming tab for
                // the onboard software exists, with or without the trailing asterisk that marks
                // unsaved changes.
                if(stage!=1)return;ok=_boardLayout.Nodes[0].Nodes.Count>0 && namingTabs!=null &&
                    namingTabs.TabPages.Cast<TabPage>().Any(p=>p.Text=="板载软件"||p.Text=="板载软件 *");
                // Message 0x10 asks the dialog window to close.
                MainFormV2.SendMessage(w,0x10,IntPtr.Zero,IntPtr.Zero);stage=2;
            };
            // Any exception counts as failure, and the timer is always stopped and disposed.
            try{ApplyTheme(false);timer.Start();AddBoardParameter(null,EventArgs.Empty);}catch{ok=false;}
            finally{timer.Stop();timer.Dispose();}
            return ok;
        }
        /// <summary>
        /// Pumps messages for up to 20 s until the form is revealed and both warm-up queues are
        /// empty. The first time the intro animation completes, it records whether the intro was
        /// still waiting for Enter, logs paint statistics, saves a preview image and presses Enter
        /// itself.
        /// </summary>
        internal bool StartupPreloadSelfTest(List<string> report) {
            // Turns off communication auto-start first, because the later noAutomaticOperations
            // check expects the serial port to be closed.
            savedCommunicationAutoStart=false;
            Stopwatch guard=Stopwatch.StartNew();bool introWaitedForButton=false;
            bool animationCompleted=false;long startupElapsedMs=0;
            while((!startupRevealed || pageWarmupQueue.Count>0 || tabWarmupQueue.Count>0) && guard.ElapsedMilliseconds<20000) {
                Application.DoEvents();Thread.Sleep(5);
                if(!animationCompleted && startupAnimation!=null && startupAnimation.Completed) {
                    introWaitedForButton=!startupRevealed && Opacity==0 && !startupAnimation.EnterRequested;
                    report.Add("native window paints="+startupAnimation.PaintedFrames+
                        "; mean draw="+startupAnimation.MeanPaintMs.ToString("0.00",CultureInfo.InvariantCulture)+"ms");
                    startupAnimation.SavePreview(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                        "output","startup-preload-validation",startupAnimation.Light?"intro-light.png":"intro-dark.png"));
                    startupAnimation.EnterForTest();
                    animationCompleted=true;
                }
            }
            guard.Stop();startupElapsedMs=guard.ElapsedMilliseconds;
            bool warmupFinished=startupRevealed && pageWarmupQueue.Count==0 &&
                tabWarmupQueue.Count==0;
            report.Add("allStartupWarmupFinishedBeforeEntry="+warmupFinished);
            // The intro-wait result counts only if all warm-up also finished before entry.
            introWaitedForButton&=warmupFinished;
            bool pagesPrepared=pages.Count==pageFactories.Count &&
                pages.All(pair=>preparedPageSizes.ContainsKey(pair.Value));
            report.Add("unpreparedBeforeEntry="+string.Join(",",pages.Where(
                pair=>!preparedPageSizes.ContainsKey(pair.Value)
            ).Select(pair=>pair.Key))+"; factories="+pageFactories.Count);
            bool tabsPrepared=pages.Values.SelectMany(page=>
                AllControls(page).OfType<TabControl>())
                .SelectMany(tabs=>tabs.TabPages.Cast<TabPage>())
                .All(tab=>preparedTabSizes.ContainsKey(tab));
            // "Ready" requires the form to be revealed, fully opaque and at exactly the bounds
            // recorded during preparation.
            bool readyAfterStableFrame=startupRevealed && Opacity==1 && Bounds==startupPreparedBounds;
            int typographyBeforePageVisits=pageTypographyPasses;
            int nnSessionsBeforePageVisits=nnSessions.Count;
            string initialVisiblePage=currentPageName;
            // Visits every page. A change in the typography-pass counter means that page was
            // prepared again; it is logged and fails firstVisitsReusedTypography.
            foreach(string name in pageFactories.Keys.ToArray()) {
                int before=pageTypographyPasses;
                ShowPage(name,false);
                FinishPageTransitions();
                Application.DoEvents();
                if(before!=pageTypographyPasses)
                    report.Add("reprepared="+name);
            }
            bool firstVisitsReusedTypography=typographyBeforePageVisits==pageTypographyPasses;
            bool noAutomaticOperations=!serial.IsOpen && !simulationTimer.Enabled &&
                !cameraRecording && nnSessions.Count==nnSessionsBeforePageVisits;
            EnsurePage("程序设置");
            bool animationReadyState=startupAnimationBox.Checked;
            // Round-trips the startup-animation preference: saves it off and reads the file,
            // reloads it into a box forced to true, then saves it on and reads again.
            startupAnimationBox.Checked=false;SaveNamingSettings();
            bool disabledState=!StartupAnimationSession.Preference(namingConfigPath,
                "StartupAnimation",true);
            // The change handler is detached while the box is forced to true, so the value that
            // LoadNamingSettings puts into the box can be seen on its own.
            startupAnimationBox.CheckedChanged-=StartupAnimationPreferenceChanged;
            startupAnimationBox.Checked=true;LoadNamingSettings();
            bool disabledReadBack=!startupAnimationBox.Checked;
            startupAnimationBox.CheckedChanged+=StartupAnimationPreferenceChanged;
            // On close, registers the current recording file with its UTC range and waits up to
            // 250 ms for the pending write, ignoring any error.
            FormClosed+=(s,eventArgs)=>{
                recordingPairs.Register(csvRecordingFile,false,
                    csvRecordingOriginUtc,csvLastRecordedUtc);
                try{recordingPairs.PendingWrite.Wait(250);}catch{}
            };
            startupAnimationBox.Checked=true;SaveNamingSettings();
            bool enabledState=StartupAnimationSession.Preference(namingConfigPath,"StartupAnimation",false);
            report.Add("allMainPagesPrepared="+pagesPrepared+"; pages="+pages.Count+
                "; prepared="+preparedPageSizes.Count+"; warmupRemaining="+pageWarmupQueue.Count+
                "; incremental="+(incrementalWarmupControls!=null));
            report.Add("completedIntroWaitsForEnterButton="+introWaitedForButton);
            report.Add("allSubTabsPrepared="+tabsPrepared+"; tabs="+preparedTabSizes.Count);
            report.Add("readyRealFirstFrameAndStableBounds="+readyAfterStableFrame+
                "; readyMs="+startupElapsedMs);
            report.Add("firstVisitsReusePreparedTypography="+firstVisitsReusedTypography+
                "; noAutomaticOperations="+noAutomaticOperations);
            report.Add("startupAnimationDefaultsOnAndPersistsOffOn="+
                (animationReadyState && disabledState && disabledReadBack && enabledState));
            // Shows the originally visible page again so the page walk does not leave the form on
            // the last factory page.
            ShowPage(initialVisiblePage,false);
            FinishPageTransitions();
            return introWaitedForButton&&pagesPrepared&&tabsPrepared&&readyAfterStableFrame&&
                firstVisitsReusedTypography&&noAutomaticOperations&&animationReadyState&&
                disabledState&&disabledReadBack&&enabledState;
        }
    }
}
