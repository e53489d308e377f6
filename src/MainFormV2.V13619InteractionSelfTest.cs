/*
 * Drives the live main form through a scripted interaction pass and records each outcome as a
 * "name=True/False" line in a text report inside the given directory. It also saves screenshots
 * there for both themes. The pass walks the guide page, the settings tabs, parser-mode switching,
 * the monitor surface's layout, recording indicators, PWM display names and motion, then enters
 * and leaves full-screen monitoring and round-trips a .wrw file. Steps share and change the form's
 * own fields (theme, parser mode, recording flags, window state), and several of them save a value
 * first and put it back afterwards. Order matters: each page is created with EnsurePage before its
 * controls are searched, and later checks read state that earlier steps left behind.
 */
using System;
using System.Drawing;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

namespace WaterRocketGroundStation
{
public partial class MainFormV2 : StationForm {
        /// <summary>
        /// Returns true only when every check passes and no exception escapes; the report file is
        /// written in both cases.
        /// </summary>
        internal bool V13619InteractionSelfTest(string directory) {
            Directory.CreateDirectory(directory);
            List<string> report = new List<string>();
            bool valid = true;
            // Records one line per check, with the bool printed as True or False. A single false
            // result clears valid for good, while the remaining checks still run and still report.
            Action<string,bool> check = (name,ok)=>{ report.Add(name+"="+ok); if(!ok) valid=false; };
            // Pumps the message queue, waits 10 ms, then pumps again, so that layout and paint
            // messages posted by the first pass are handled before the next assertion.
            Action drain = ()=>{ Application.DoEvents(); Thread.Sleep(10); Application.DoEvents(); };
            Action<string> setConfigLine = p=>{};
            try {
                ShowNeuralTestWindow(Handle,4);
                // Fixes the client size so that every layout-dependent check and screenshot starts
                // from the same 1900×1080 area.
                ClientSize=new Size(1900,1080);
                drain();
                // The page is shown with transitions finished before its controls are searched, so
                // that the guide and tab control already exist and are laid out.
                EnsurePage("地面站介绍"); ShowPage("地面站介绍",true); FinishPageTransitions();
                // Single throws if there is no guide or more than one; that exception reaches the
                // outer catch and fails the whole run.
                InlineFormulaGuide guide=AllControls(pages["地面站介绍"]).OfType<InlineFormulaGuide>().Single();
                TabControl introTabs=AllControls(pages["地面站介绍"]).OfType<TabControl>().First();
                introTabs.SelectedIndex=1; drain();
                // Each theme block runs light first (false) and then dark (true), and leaves the
                // form in dark theme at the end.
                foreach(bool dark in new[]{false,true}){
                    ApplyTheme(dark); drain();
                    // A very large negative scroll clamps the guide to its top, so the offset read
                    // next is the smallest one possible.
                    guide.ScrollDocument(-100000);
                    // The < binds tighter than ==, so the test is (brightness below 0.5) == dark:
                    // dark text passes in light theme only if dark is false, and the reverse.
                    check("nativeMathAdaptsColor"+dark,guide.UsesNativeMath && guide.ForeColor.GetBrightness()<0.5f==dark);
                    int topScroll=guide.ScrollOffset;
                    guide.ScrollDocument(350); drain();
                    check("textAndMathScrollTogether"+dark,guide.ScrollOffset>topScroll);
                    // The bool becomes part of the file name, giving math-False.png for light and
                    // math-True.png for dark.
                    using(Bitmap b=new Bitmap(guide.Width,guide.Height)) { guide.DrawToBitmap(b,guide.ClientRectangle); b.Save(Path.Combine(directory,"math-"+dark+".png")); }
                    // The first child is captured on its own as well, because the parent's bitmap
                    // may not show everything drawn inside it.
                    Control doc=guide.Controls[0];
                    using(Bitmap b=new Bitmap(doc.Width,doc.Height)) { doc.DrawToBitmap(b,doc.ClientRectangle); b.Save(Path.Combine(directory,"math-document-"+dark+".png")); }
                }
                EnsurePage("程序设置"); ShowPage("程序设置",true); FinishPageTransitions();
                drain();
                TabControl settings=AllControls(pages["程序设置"]).OfType<TabControl>().First();
                settings.SelectedIndex=2; drain();
                // PixelExtent is reached through the IStationPixelList cast; the check passes when
                // the visible client height is at least the full content extent, so no candidate
                // row is cut off.
                check("allMetricCandidatesFit",analysisVisibility.ClientSize.Height>=((IStationPixelList)analysisVisibility).PixelExtent);
                // A throwaway row, disposed afterwards, lays out a numeric box beside a stock
                // button so their sizes can be compared without touching any real page.
                using(FlowLayoutPanel honestRow=new FlowLayoutPanel{Width=600,Height=80}) {
                    using(StationNumericUpDown honest=new StationNumericUpDown{Width=150})
                    using(Button honestButton=B("",null)) {
                        honestRow.Controls.Add(honest); honestRow.Controls.Add(honestButton);
                        honestRow.PerformLayout();
                        // Writes the raw bounds, AutoSize and MinimumSize into the report so that
                        // a height mismatch can be diagnosed from the text alone.
                        report.Add("numericBounds="+honest.Bounds+";buttonBounds="+honestButton.Bounds+";auto="+honest.AutoSize+";minimum="+honest.MinimumSize);
                        check("numbersMatchAdjacentButtonHeight",honest.Height==honestButton.Height && honest.Top==honestButton.Top);
                    }
                }
                // Builds the tracking page without showing it and stores the camera host's current
                // parent, which later checks compare against after the monitor borrows the host.
                EnsurePage("视频跟踪"); Control homeCameraParent=cameraPreviewHost.Parent;
                // Requires exactly two parser modes with these exact labels, a box no wider than
                // 240 px, and a control named ParserModeHelp somewhere on the settings page.
                check("parserModeNamesAndCompactHelp",parserModeBox.Items.Count==2 && parserModeBox.Items[0].ToString()=="解析模式1" && parserModeBox.Items[1].ToString()=="解析模式2" && parserModeBox.Width<=240 && AllControls(pages["程序设置"]).Any(c=>c.Name=="ParserModeHelp"));
                ShowPage("程序设置",true); FinishPageTransitions();
                settings.SelectedIndex=1; drain();
                foreach(bool dark in new[]{false,true}) {
                    ApplyTheme(dark); drain();
                    using(Bitmap b=new Bitmap(pages["程序设置"].Width,pages["程序设置"].Height)) { pages["程序设置"].DrawToBitmap(b,pages["程序设置"].ClientRectangle); b.Save(Path.Combine(directory,"parser-mode-settings-"+dark+".png")); }
                }
                EnsurePage("监测模式"); ShowPage("监测模式",true); FinishPageTransitions(); drain();
                // The starting parser mode and wave series count are saved: the mode is restored
                // later, and the count shows whether the switch built the wave page.
                int selectedParserMode=parserModeBox.SelectedIndex;
                int waveSeriesBeforeColdModeSwitch=waveChart.Series.Count;
                // Update forces the monitor to repaint right away, so the PWM flag and region 4
                // reflect mode 2 before they are checked.
                parserModeBox.SelectedIndex=1; RefreshMonitor(uiRefreshClock.ElapsedMilliseconds); monitorSurface.Update();
                check("realMode2SelectionShowsPwm",monitorSurface.IncludesPwm && !monitorSurface.LayoutRegions[4].IsEmpty);
                ShowPage("程序设置",true); FinishPageTransitions();
                // Mode 1 is picked from the settings page and then the monitor is shown again,
                // which checks that the switch clears the PWM panel the monitor had cached.
                parserModeBox.SelectedIndex=0; ShowPage("监测模式",true); FinishPageTransitions(); RefreshMonitor(uiRefreshClock.ElapsedMilliseconds); monitorSurface.Update();
                check("realMode1SelectionRemovesCachedPwm",!ProtocolProfile.IncludePwmMag && !monitorSurface.IncludesPwm && monitorSurface.LayoutRegions[4].IsEmpty && monitorSurface.FrameReady);
                check("coldModeSwitchDoesNotBuildWavePage",waveSeriesBeforeColdModeSwitch==waveChart.Series.Count);
                // The config file must contain the exact line ParserMode=original; a differently
                // spelled or padded line fails.
                check("modeSelectionSavedWithoutWavePage",File.ReadAllLines(namingConfigPath).Contains("ParserMode=original"));
                using(Bitmap b=new Bitmap(monitorSurface.Width,monitorSurface.Height)) { monitorSurface.DrawToBitmap(b,monitorSurface.ClientRectangle); b.Save(Path.Combine(directory,"real-mode1-after-mode2.png")); }
                parserModeBox.SelectedIndex=selectedParserMode; RefreshMonitor(uiRefreshClock.ElapsedMilliseconds);
                // Now the wave page exists ("warm"). Mode 2 is picked, wave quantity index 5 is
                // chosen, and the mode returns to 1; the check that follows expects the quantity
                // to fall back to index 0.
                EnsurePage("数据波形"); parserModeBox.SelectedIndex=1; waveQuantity.SelectedIndex=5; parserModeBox.SelectedIndex=0;
                check("warmPwmSelectionFallsBackSafely",!ProtocolProfile.IncludePwmMag && waveQuantity.SelectedIndex==0 && !monitorSurface.IncludesPwm);
                parserModeBox.SelectedIndex=selectedParserMode; RefreshMonitor(uiRefreshClock.ElapsedMilliseconds);
                // Showing the monitor must re-parent the same camera host object, and nothing in
                // these steps may open a camera connection.
                check("monitorUsesExistingCameraHost",ReferenceEquals(cameraPreviewHost.Parent,monitorSurface) && ReferenceEquals(monitorCameraHome,homeCameraParent) && !CameraConnected);
                // Before any sample arrives, the angle and PWM channels stay null instead of
                // holding placeholder data.
                check("missingChannelsStayMissing",monitorSurface.Angles==null && monitorSurface.Pwm==null);
                for(int i=0;i<40;i++) {
                    // Forty synthetic samples at 0.1 s steps; PWM channel 0 climbs from 1500 to
                    // 1539, and channels 1–3 stay at 1600, 1700 and 1800.
                    Sample s=new Sample{T=i*0.1,UpdatedMask=0x100047,HasDifferentialGps=true}; s.Angle=new[]{2.0,-3.0,170.0}; s.Rate=new[]{Math.Sin(i*0.2),Math.Cos(i*0.2),0.2}; s.Acceleration=new[]{0.1,0.2,9.8}; s.Position=new[]{Math.Sin(i*0.07)*2,Math.Cos(i*0.07)*2,i*0.1}; s.Pwm=new[]{1500.0+i,1600,1700,1800};
                    // Each refresh is stamped 20 ms after the last, so the monitor sees a running
                    // timeline and not forty refreshes at one instant.
                    CaptureMonitorSample(s); RefreshMonitor(uiRefreshClock.ElapsedMilliseconds+i*20);
                }
                // The surface has to hold the form's own monitorPwm object, not a copy, and its
                // channel 3 has to read the last value fed in, 1800.
                check("monitorUsesRealChannelReferences",ReferenceEquals(monitorSurface.Pwm,monitorPwm) && monitorSurface.Pwm.Pwm[3]==1800.0);
                // On a fresh 1600×900 surface, PWM off leaves region 4 empty and widens region 2
                // to meet region 1 on the right while sharing region 3's left edge. Turning PWM
                // back on must fill region 4 and narrow region 2 below that width.
                foreach(bool dark in new[]{false,true}) using(StationMonitorSurface surface=new StationMonitorSurface{Size=new Size(1600,900)}) { surface.SetTheme(dark); surface.SetPwmAvailability(false); Rectangle[] closedLayout=surface.LayoutRegions; check("mode1HidesPwmAndExpandsMotion"+dark,closedLayout[4].IsEmpty && closedLayout[2].Right==closedLayout[1].Right && closedLayout[2].Left==closedLayout[3].Left && !closedLayout[2].IntersectsWith(closedLayout[3])); using(Bitmap b=new Bitmap(surface.Width,surface.Height)) { surface.DrawToBitmap(b,surface.ClientRectangle); b.Save(Path.Combine(directory,"monitor-mode1-"+dark+".png")); } surface.SetPwmAvailability(true); check("mode2RestoresPwm"+dark,!surface.LayoutRegions[4].IsEmpty && surface.LayoutRegions[2].Width<closedLayout[2].Width); using(Bitmap b=new Bitmap(surface.Width,surface.Height)) { surface.DrawToBitmap(b,surface.ClientRectangle); b.Save(Path.Combine(directory,"monitor-mode2-"+dark+".png")); } }
                bool adaptiveOk=true,layoutOk=true,recordingOk=true;
                // Sixteen cases: four surface sizes, each tried with four video sizes that include
                // 4:3 and portrait 9:16.
                foreach(Size size in new[]{new Size(1280,720),new Size(1920,1080),new Size(2560,1600),new Size(3440,1440)}) using(StationMonitorSurface surface=new StationMonitorSurface{Size=size}) {
                    foreach(Size requested in new[]{new Size(1280,720),new Size(640,480),new Size(1980,1280),new Size(720,1280)}) {
                        surface.SetVideoSize(requested); Rectangle cameraBounds=surface.CameraBounds; Rectangle[] bounds=surface.LayoutRegions;
                        // The camera box must keep the video's aspect within 0.02 (720×1280 gives
                        // 0.5625) and sit inside the client area. Because the flag is combined
                        // with &=, one failing case also marks every later cameraAspect line
                        // false.
                        adaptiveOk &= Math.Abs(cameraBounds.Width/(double)cameraBounds.Height-requested.Width/(double)requested.Height)<0.02 && surface.ClientRectangle.Contains(cameraBounds);
                        // The plot rows have to be between 130 px and 28% of the height; at
                        // 1280×720 that allows 130–201 px, and both rows must be the same height.
                        layoutOk &= bounds[5].Height<=size.Height*.28 && bounds[5].Height>=130 && bounds[6].Height==bounds[5].Height;
                        // There must be exactly ten regions, the two plots together must cover
                        // over 90% of the width (over 1152 px at 1280), and regions 8 and 9 must
                        // lie inside the surface without overlapping region 6 or each other.
                        layoutOk &= bounds.Length==10 && bounds[5].Width+bounds[6].Width>size.Width*.9 && surface.ClientRectangle.Contains(bounds[8]) && surface.ClientRectangle.Contains(bounds[9]) && !bounds[6].IntersectsWith(bounds[8]) && !bounds[8].IntersectsWith(bounds[9]);
                        check("cameraAspect"+size.Width+"_"+requested.Width+"x"+requested.Height,adaptiveOk);
                    }
                }
                check("monitorAdaptsActualVideoAndReservesPlotHeight",adaptiveOk && layoutOk);
                // The three real recording flags are saved here, and the finally block restores
                // them and refreshes even if a check in between throws.
                bool savedCamera=cameraRecording,savedCsv=csvRecording,savedPlot=liveWavePlotting;
                // Every flag is switched on and then off together, and after each refresh the
                // surface's matching indicator has to agree, which proves the indicators follow
                // the flags.
                try { cameraRecording=true;csvRecording=true;liveWavePlotting=true;RefreshMonitor(uiRefreshClock.ElapsedMilliseconds);recordingOk &= monitorSurface.VideoRecording && monitorSurface.CsvRecording && monitorSurface.WaveCollecting;
                    cameraRecording=false;csvRecording=false;liveWavePlotting=false;RefreshMonitor(uiRefreshClock.ElapsedMilliseconds);recordingOk &= !monitorSurface.VideoRecording && !monitorSurface.CsvRecording && !monitorSurface.WaveCollecting; }
                finally { cameraRecording=savedCamera;csvRecording=savedCsv;liveWavePlotting=savedPlot;RefreshMonitor(uiRefreshClock.ElapsedMilliseconds); }
                check("recordingIndicatorsFollowActualIndependentStates",recordingOk);
                // Motion must start off, read from the saved preference before any step here
                // toggles it.
                check("motionDefaultsOff",!savedMonitorMotion);
                // Inside regions 8 and 9, inset by 10 px, every tenth pixel in both directions has
                // to match the first sampled pixel; any drawn detail there fails the check.
                using(Bitmap b=new Bitmap(monitorSurface.Width,monitorSurface.Height)) { monitorSurface.DrawToBitmap(b,monitorSurface.ClientRectangle); bool blank=true; foreach(int reserved in new[]{8,9}) { Rectangle r=monitorSurface.LayoutRegions[reserved]; Color color=b.GetPixel(r.Left+10,r.Top+10); for(int y=r.Top+10;y<r.Bottom-10;y+=10) for(int x=r.Left+10;x<r.Right-10;x+=10) blank &= b.GetPixel(x,y)==color; } check("reservedMonitorPanelsAreEmpty",blank); }
                // The current names are saved in the same form LoadPwmDisplayNames takes: each
                // name as UTF-8 Base64, joined with |.
                string savedPwmNames=String.Join("|",pwmDisplayNames.Select(n=>Convert.ToBase64String(Encoding.UTF8.GetBytes(n))));
                // One named entry followed by three empty ones, so only the first of the four
                // channels gets a new name.
                LoadPwmDisplayNames(Convert.ToBase64String(Encoding.UTF8.GetBytes("俯仰执行器"))+"|||");
                RefreshMonitor(uiRefreshClock.ElapsedMilliseconds);
                check("pwmNamesApplyWithoutChangingProtocol",monitorSurface.PwmNames[0]=="俯仰执行器" && MultiTeeCurveLabels(5,null)[0]=="俯仰执行器");
                LoadPwmDisplayNames(savedPwmNames);
                RefreshMonitor(uiRefreshClock.ElapsedMilliseconds);
                Button applyNames=AllControls(pages["程序设置"]).OfType<Button>().Single(b=>b.Name=="ApplyPwmDisplayNames");
                string originalName=pwmNameEditors[0].Text; pwmNameEditors[0].Text="俯仰口";
                // Button.OnClick is protected, so it is called through reflection to raise Click
                // directly, whereas PerformClick raises it only when the button can be selected.
                typeof(Button).GetMethod("OnClick",System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic).Invoke(applyNames,new object[]{EventArgs.Empty});
                // The new name has to be saved as a PwmDisplayNames= line starting with its
                // Base64, while the data header still contains the pwm_pe9_us column, so display
                // names never rename protocol columns.
                check("pwmNamesPersistFromSettings",File.ReadAllLines(namingConfigPath).Any(line=>line.StartsWith("PwmDisplayNames="+Convert.ToBase64String(Encoding.UTF8.GetBytes("俯仰口")))) && DataHeader().Contains("pwm_pe9_us"));
                pwmNameEditors[0].Text=originalName;
                typeof(Button).GetMethod("OnClick",System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic).Invoke(applyNames,new object[]{EventArgs.Empty});
                // Clicks the motion preference button once to turn motion on; the second click
                // further down turns it off again, and after each click the saved field and the
                // config line must agree.
                typeof(Button).GetMethod("OnClick",System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic).Invoke(MonitorMotionPreferenceButton(),new object[]{EventArgs.Empty});
                setConfigLine("MonitorAmbientMotion=True");
                check("motionPreferencePersists",savedMonitorMotion && File.ReadAllLines(namingConfigPath).Contains("MonitorAmbientMotion=True"));
                typeof(Button).GetMethod("OnClick",System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic).Invoke(MonitorMotionPreferenceButton(),new object[]{EventArgs.Empty});
                setConfigLine("MonitorAmbientMotion=False");
                check("motionCanBeDisabled",!savedMonitorMotion && File.ReadAllLines(namingConfigPath).Contains("MonitorAmbientMotion=False"));
                using(StationMonitorSurface motionSurface=new StationMonitorSurface{Size=new Size(1280,720)}) {
                    // A new surface without MotionRequested must keep its phase at exactly 0
                    // however far time advances.
                    motionSurface.Advance(100); motionSurface.Advance(150);
                    check("disabledMotionDoesNotAdvance",motionSurface.MotionPhase==0.0);
                    motionSurface.MotionRequested=true; motionSurface.Advance(200); motionSurface.Advance(250);
                    // Once motion is requested, the phase moves only when the Windows animation
                    // setting is on; with animations off it has to stay at 0.
                    check("enabledMotionFollowsWindowsAnimationPolicy",StationCheckBox.AnimationsEnabled ? motionSurface.MotionPhase>0 : motionSurface.MotionPhase==0.0);
                    using(Bitmap b=new Bitmap(motionSurface.Width,motionSurface.Height)) { motionSurface.DrawToBitmap(b,motionSurface.ClientRectangle); b.Save(Path.Combine(directory,"monitor-motion-on.png")); }
                    // A jump of about 99.75 s must move the phase by under 0.02, so the animation
                    // resumes from where it stopped instead of catching up.
                    double beforePause=motionSurface.MotionPhase; motionSurface.Advance(100000);
                    check("motionDoesNotCatchUpAfterLongPause",!StationCheckBox.AnimationsEnabled || motionSurface.MotionPhase-beforePause<0.02);
                    motionSurface.Advance(100025);
                    using(Bitmap b=new Bitmap(motionSurface.Width,motionSurface.Height)) { motionSurface.DrawToBitmap(b,motionSurface.ClientRectangle); b.Save(Path.Combine(directory,"monitor-motion-next.png")); }
                    // Withdrawing the request has to reset the phase to exactly 0, not just freeze
                    // it.
                    motionSurface.MotionRequested=false; motionSurface.Advance(300);
                    check("disabledMotionResetsPhase",motionSurface.MotionPhase==0.0);
                    using(Bitmap draw=new Bitmap(motionSurface.Width,motionSurface.Height)) {
                        motionSurface.DrawToBitmap(draw,motionSurface.ClientRectangle);
                        // DataFrameBuilds counts rebuilds of the instrument layer; ten advances
                        // and redraws with no new data must leave it unchanged.
                        int frames=motionSurface.DataFrameBuilds;
                        for(int i=0;i<10;i++) { motionSurface.Advance(400+i*33); motionSurface.DrawToBitmap(draw,motionSurface.ClientRectangle); }
                        check("unchangedMonitorReusesDataFrame",motionSurface.DataFrameBuilds==frames);
                        // The sprites load off the UI thread, so readiness is polled every 10 ms
                        // for up to 5 s before the check.
                        StationMonitorSprites.Prepare(); Stopwatch spriteWait=Stopwatch.StartNew(); while(!StationMonitorSprites.Ready && spriteWait.ElapsedMilliseconds<5000) Thread.Sleep(10);
                        check("embeddedMotionAtlasesReady",StationMonitorSprites.Ready);
                        // Both atlases must be 12·64·12 = 9216 px tall, and the light one 12·96 =
                        // 1152 px wide.
                        check("twelveDistinctMotionTracks",StationMonitorSprites.Ready && StationMonitorSprites.Get(false).Height==12*64*12 && StationMonitorSprites.Get(true).Height==12*64*12 && StationMonitorSprites.Get(false).Width==12*96);
                        motionSurface.MotionRequested=true; motionSurface.Advance(1000); motionSurface.Advance(1050); motionSurface.DrawToBitmap(draw,motionSurface.ClientRectangle);
                        // Drawing motion frames has to blit sprites without rebuilding the
                        // instrument frame counted earlier.
                        check("spritePlaybackDoesNotRebuildInstruments",motionSurface.SpriteBlits>0 && motionSurface.DataFrameBuilds==frames);
                        check("orbitUsesNativeVectorCache",motionSurface.UsesVectorOrbit && motionSurface.FrameReady);
                        int framesBeforeTelemetryScene=motionSurface.DataFrameBuilds;
                        // Thirty new angle samples arrive 33 ms apart, from 2000 to 2957 ms; the
                        // rebuild count has to rise but stay at 10 or under, so data repaints are
                        // throttled and not one per sample.
                        for(int i=0;i<30;i++) {
                            motionSurface.Angles=new Sample{T=i*0.033}; motionSurface.Advance(2000+i*33); motionSurface.DrawToBitmap(draw,motionSurface.ClientRectangle);
                        }
                        int repaintedTelemetry=motionSurface.DataFrameBuilds-framesBeforeTelemetryScene;
                        check("telemetryPaintingIsBounded",repaintedTelemetry>1 && repaintedTelemetry<=10);
                    }
                }
                ShowPage("程序设置",true); FinishPageTransitions(); settings.SelectedIndex=0; drain();
                // Tab 0 of the settings control must show the motion toggle at 200 px wide and 40
                // px tall or more.
                check("motionButtonFitsSettings",monitorMotionToggle.Visible && monitorMotionToggle.Width>=200 && monitorMotionToggle.Height>=40);
                foreach(bool dark in new[]{false,true}) {
                    ApplyTheme(dark); drain();
                    using(Bitmap b=new Bitmap(pages["程序设置"].Width,pages["程序设置"].Height)) { pages["程序设置"].DrawToBitmap(b,pages["程序设置"].ClientRectangle); b.Save(Path.Combine(directory,"monitor-motion-settings-"+dark+".png")); }
                }
                int settingsParserMode=parserModeBox.SelectedIndex;
                // Mode 2 is picked temporarily, presumably so the PWM name editors appear on tab
                // 2, and the tab's scroller is pushed to the bottom so the last editors are
                // checked where they actually sit.
                parserModeBox.SelectedIndex=1; settings.SelectedIndex=2; drain();
                ThemedVerticalScrollBar settingsScroller=settings.SelectedTab.Controls.OfType<ThemedVerticalScrollBar>().Single();
                settingsScroller.ScrollBy(100000); drain();
                // Every name editor has to end inside its parent's width and height.
                check("pwmSettingsNamesFit",pwmNameEditors.All(input=>input.Right<=input.Parent.Width && input.Bottom<=input.Parent.Height));
                parserModeBox.SelectedIndex=settingsParserMode;
                foreach(bool dark in new[]{false,true}) {
                    ApplyTheme(dark); drain();
                    using(Bitmap b=new Bitmap(pages["程序设置"].Width,pages["程序设置"].Height)) { pages["程序设置"].DrawToBitmap(b,pages["程序设置"].ClientRectangle); b.Save(Path.Combine(directory,"pwm-naming-settings-"+dark+".png")); }
                }
                ShowPage("监测模式",true); FinishPageTransitions(); drain();
                // Renders every quantity symbol on a 720×360 sheet at 48 px and 32 px, one sheet
                // per theme, without touching the live monitor.
                foreach(bool dark in new[]{false,true}) using(StationMonitorSurface emblems=new StationMonitorSurface()) {
                    using(Bitmap sample=new Bitmap(720,360))
                    using(Graphics g=Graphics.FromImage(sample))
                    using(Font label=new Font("Microsoft YaHei UI",12,GraphicsUnit.Pixel)) {
                        emblems.SetTheme(dark); g.Clear(emblems.BackColor); g.SmoothingMode=System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                        TextRenderer.DrawText(g,"监测徽记 · 48 px / 面板尺寸 32 px",label,new Point(12,8),emblems.ForeColor);
                        string[] names={"视频","姿态","运动","位置","PWM","趋势","高度","垂速","X 位置","Y 位置","角速度","加速度"};
                        for(int i=0;i<names.Length;i++) {
                            // Four columns 180 px wide and rows 108 px high starting at y=32;
                            // symbol 5 lands at x=180, y=140. The index is cast directly to the
                            // symbol enum.
                            int x=i%4*180,y=32+i/4*108; StationMonitorSurface.QuantitySymbol kind=(StationMonitorSurface.QuantitySymbol)i;
                            Color color=dark ? Color.FromArgb(0,110,143) : Color.FromArgb(61,201,225);
                            emblems.DrawQuantitySymbol(g,new Rectangle(x+12,y+5,48,48),kind,color);
                            emblems.DrawQuantitySymbol(g,new Rectangle(x+88,y+12,32,32),kind,color);
                            TextRenderer.DrawText(g,names[i],label,new Point(x+12,y+65),emblems.ForeColor);
                        }
                        sample.Save(Path.Combine(directory,"monitor-emblems-"+dark+".png"));
                    }
                }
                foreach(bool dark in new[]{false,true}) foreach(Size windowSize in new[]{new Size(1366,768),new Size(1900,1080)}) {
                    // The page is resized to content.ClientSize by hand and laid out again, so the
                    // camera check sees the new window size before the next pump.
                    ClientSize=windowSize; ApplyResponsiveFonts(); ApplyTheme(dark); pages["监测模式"].Size=content.ClientSize; pages["监测模式"].PerformLayout(); drain();
                    check("cameraFitsMonitor"+windowSize.Width+dark,monitorSurface.ClientRectangle.Contains(monitorSurface.CameraBounds));
                    using(Bitmap b=new Bitmap(monitorSurface.Width,monitorSurface.Height)) { monitorSurface.DrawToBitmap(b,monitorSurface.ClientRectangle); b.Save(Path.Combine(directory,"monitor-"+windowSize.Width+"-"+dark+".png")); }
                }
                ShowPage("数据分析",true); FinishPageTransitions(); drain();
                // Leaving the monitor for another page must give the camera host back to its
                // original parent, still without connecting a camera.
                check("cameraReturnsWithoutReconnect",ReferenceEquals(cameraPreviewHost.Parent,homeCameraParent) && !CameraConnected);
                // While the hand-off object exists, each pump samples the curtain; any partial
                // opacity counts as a real fade frame, and the exact title counts as the entry
                // notice.
                EnterMonitoringMode(null,EventArgs.Empty); bool motionPreviewSeen=false; bool entryNoticeSeen=false;
                while(monitorHandoff!=null) {
                    drain(); if(monitorCurtain!=null) {
                        if(monitorCurtain.Opacity>0 && monitorCurtain.Opacity<1) motionPreviewSeen=true;
                        if(monitorCurtain.ShowNotice && monitorCurtain.TitleText=="正在进入监测模式…") entryNoticeSeen=true;
                    }
                } drain();
                check("monitorShowsEntryPreparationNotice",entryNoticeSeen);
                // Renders standalone 1280×720 curtains with the notice visible for screenshots,
                // one per theme.
                foreach(bool dark in new[]{false,true}) using(StationMonitorCurtain notice=new StationMonitorCurtain{Size=new Size(1280,720),BackColor=dark?Color.FromArgb(240,247,250):Color.FromArgb(8,15,27),ShowNotice=true,TitleText="正在进入监测模式…"}) {
                    using(Bitmap b=new Bitmap(1280,720)) { notice.CreateControl(); notice.DrawToBitmap(b,notice.ClientRectangle); b.Save(Path.Combine(directory,"monitor-entry-notice-"+dark+".png")); }
                }
                // Missing fade frames are accepted only when animations are disabled, high
                // contrast is on, or the session is a remote terminal session.
                check("monitorEntryUsesRealFadeFrames",!StationCheckBox.AnimationsEnabled || SystemInformation.HighContrast || SystemInformation.TerminalServerSession || motionPreviewSeen);
                // Full-screen monitoring needs a borderless form, hidden navigation and header, no
                // combo boxes on the page, and no button other than ExitMonitoringMode.
                check("monitorEntryIsFullScreenAndReadOnly",monitorFullScreen && !navigation.Visible && FormBorderStyle==FormBorderStyle.None && monitorHeader!=null && !monitorHeader.Visible && !AllControls(pages["监测模式"]).OfType<ComboBox>().Any() && AllControls(pages["监测模式"]).OfType<Button>().All(b=>b.Name=="ExitMonitoringMode"));
                check("monitorShellFillsWholeWindow",mainBody.Bounds==ClientRectangle && content.Bounds==mainBody.ClientRectangle && pages["监测模式"].Bounds==content.ClientRectangle);
                report.Add("fullscreenBounds="+Bounds+";client="+ClientRectangle+";mainBody="+mainBody.Bounds+";content="+content.Bounds+";page="+pages["监测模式"].Bounds);
                bool wavePlottingBeforeShortcut=liveWavePlotting;
                KeyEventArgs recordShortcut=new KeyEventArgs(Keys.Control|Keys.R);
                // Ctrl+R has to be handled without leaving full screen or the monitor page, and
                // has to flip live wave plotting.
                HandleGlobalShortcut(this,recordShortcut);
                check("monitorRecordShortcutKeepsFullscreen",recordShortcut.Handled && monitorFullScreen && currentPageName=="监测模式" && liveWavePlotting!=wavePlottingBeforeShortcut);
                // A second Ctrl+R flips plotting back to the value it had before the shortcut
                // test.
                HandleGlobalShortcut(this,new KeyEventArgs(Keys.Control|Keys.R));
                using(Bitmap b=new Bitmap(pages["监测模式"].Width,pages["监测模式"].Height)) { pages["监测模式"].DrawToBitmap(b,pages["监测模式"].ClientRectangle); b.Save(Path.Combine(directory,"monitor-fullscreen.png")); }
                ApplyTheme(false); drain(); monitorSurface.SetVideoSize(new Size(1280,720)); monitorSurface.VideoFormatLabel="测试比例 · 1280 × 720";
                using(Bitmap b=new Bitmap(ClientSize.Width,ClientSize.Height)) { DrawToBitmap(b,ClientRectangle); b.Save(Path.Combine(directory,"monitor-entire-window-dark.png")); }
                using(Bitmap b=new Bitmap(pages["监测模式"].Width,pages["监测模式"].Height)) { pages["监测模式"].DrawToBitmap(b,pages["监测模式"].ClientRectangle); b.Save(Path.Combine(directory,"monitor-fullscreen-dark.png")); }
                monitorSurface.MotionRequested=true;
                // Sixteen ambient frames 50 ms apart, starting at 200000 ms, each saved as a
                // numbered page screenshot.
                for(int i=0;i<16;i++) {
                    monitorSurface.Advance(200000+i*50);
                    using(Bitmap b=new Bitmap(pages["监测模式"].Width,pages["监测模式"].Height)) { pages["监测模式"].DrawToBitmap(b,pages["监测模式"].ClientRectangle); b.Save(Path.Combine(directory,"monitor-ambient-frame-"+i.ToString("00")+".png")); }
                }
                // Advances 192 more frames of 50 ms (200800 to 210350 ms) and captures the surface
                // at frames 96 and 160 only.
                for(int frame=1;frame<=192;frame++) { monitorSurface.Advance(200750+frame*50); if(frame==96 || frame==160) using(Bitmap b=new Bitmap(monitorSurface.Width,monitorSurface.Height)) { monitorSurface.DrawToBitmap(b,monitorSurface.ClientRectangle); b.Save(Path.Combine(directory,"monitor-accent-stage-"+frame+".png")); } }
                // Motion is then turned off at 211000 ms, after the last frame above, and the 4:3
                // video size is set so the final full-screen capture shows the letterboxed layout.
                monitorSurface.MotionRequested=false; monitorSurface.Advance(211000);
                monitorSurface.SetVideoSize(new Size(640,480)); monitorSurface.VideoFormatLabel="测试比例 · 640 × 480";
                using(Bitmap b=new Bitmap(pages["监测模式"].Width,pages["监测模式"].Height)) { pages["监测模式"].DrawToBitmap(b,pages["监测模式"].ClientRectangle); b.Save(Path.Combine(directory,"monitor-fullscreen-4x3.png")); }
                // Escape leaves monitoring, and the wait loop below pumps until the hand-off ends;
                // afterwards the page shown before entry has to be current again.
                HandleGlobalShortcut(this,new KeyEventArgs(Keys.Escape));
                while(monitorHandoff!=null) drain(); drain();
                check("escapeRestoresPreviousPageAndChrome",!monitorFullScreen && navigation.Visible && currentPageName=="数据分析" && ReferenceEquals(cameraPreviewHost.Parent,homeCameraParent));
                // The normal shell puts mainBody right under the header and ends it at the client
                // height minus the bottom padding.
                check("normalShellLayoutRestored",mainBody.Top==monitorHeader.Bottom && mainBody.Bottom==ClientSize.Height-Padding.Bottom);

                FormWindowState[] restoreStates={FormWindowState.Normal,FormWindowState.Maximized};
                foreach(FormWindowState restoreState in restoreStates) {
                    WindowState=restoreState; drain();
                    // In Normal state the current bounds are what should come back; in Maximized
                    // state RestoreBounds is read, but only Normal compares bounds after exit.
                    Rectangle expectedRestoreBounds=restoreState==FormWindowState.Normal ? Bounds : RestoreBounds;
                    EnterMonitoringMode(null,EventArgs.Empty);
                    while(monitorHandoff!=null) drain(); drain();
                    // After entering from either state, the form must cover the whole screen it is
                    // on, with body, content and page each filling its parent.
                    check("monitorOccupiesScreenFrom"+restoreState,Bounds==Screen.FromControl(this).Bounds && mainBody.Bounds==ClientRectangle && content.Bounds==mainBody.ClientRectangle && pages["监测模式"].Bounds==content.ClientRectangle);
                    ExitMonitoringMode(null,EventArgs.Empty);
                    // Leaving has to happen without the loading notice, checked right after the
                    // exit call and before the hand-off finishes.
                    check("monitorExitHasNoLoadingNotice"+restoreState,monitorCurtain==null || !monitorCurtain.ShowNotice);
                    while(monitorHandoff!=null) drain(); drain();
                    check("monitorExitRestoresWindow"+restoreState,WindowState==restoreState && mainBody.Top==monitorHeader.Bottom && mainBody.Bottom==ClientSize.Height-Padding.Bottom && (restoreState!=FormWindowState.Normal || Bounds==expectedRestoreBounds));
                }
                string roundTripPath=Path.Combine(directory,"roundtrip.wrw");

                // Writes a header line, the raw data header and two rows whose PWM channel 0 is
                // 1234, all through the atomic file writer.
                StationAtomicFile.Write(roundTripPath,writer=>{writer.WriteLine("# WATERPOCKET WRW 1");WriteRawDataHeader(writer,true);for(int i=0;i<2;i++){Sample s=new Sample{T=i,UpdatedMask=0x100000};s.Pwm[0]=1234;writer.WriteLine(TeeLine(s));}});
                List<Sample> roundTrip=LoadTable(roundTripPath);
                // Reading the file back must return exactly two samples, with 1234 still in
                // channel 0 of the second one.
                check("wrwPreservesRowsAndPwm",roundTrip.Count==2 && roundTrip[1].Pwm[0]==1234);
                string foreignPath=Path.Combine(directory,"foreign.wrw"); File.WriteAllText(foreignPath,"time,roll,pitch,yaw\n0,0,0,0\n1,1,1,1");
                // A plain CSV without that header has to be rejected with InvalidDataException;
                // any other exception type ends up in the outer catch and fails the run.
                bool rejectedForeign=false; try { LoadTable(foreignPath); } catch(InvalidDataException) { rejectedForeign=true; }
                check("wrwRejectsForeignContents",rejectedForeign);
            } catch(Exception error) { report.Add(error.ToString()); valid=false; }
            // The report is written whether or not an exception occurred, as UTF-8 without a byte
            // order mark.
            File.WriteAllLines(Path.Combine(directory,"v13619-interaction-self-test.txt"),report,new UTF8Encoding(false));
            return valid;
        }
    }
}
