/*
 * Runs a self-test of achievement tracking that exercises both the persisted progress file and the
 * UI paths that award achievements, then writes a PASS/FAIL report into the given directory. Also
 * shows a startup reminder read from a text file beside the executable, unless the user has
 * suppressed that exact text. Suppression is stored as a hash of the text, so editing the reminder
 * makes it appear again. The last part builds and shows a picker for the formats offered by the
 * current camera session and hands the chosen format to an apply callback.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.IO.Ports;
using System.Diagnostics;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
using System.Windows.Forms.DataVisualization.Charting;
namespace WaterRocketGroundStation{
 public partial class MainFormV2:StationForm{
  /// <summary>
  /// Returns true only when every assertion passes and no exception escapes; the report file is
  /// written in both cases.
  /// </summary>
  internal bool AchievementsSelfTest(string directory){
   Directory.CreateDirectory(directory);
   List<string> report=new List<string>();bool valid=true;
   // Each assertion adds a name=PASS or name=FAIL line and ANDs its result into valid, so one
   // failure fails the run but later checks still execute.
   Action<string,bool> assert=(name,ok)=>{report.Add(name+"="+(ok?"PASS":"FAIL"));valid&=ok;};
   // Pumps the message loop, pauses 20 ms, then pumps again so posted UI work can finish before
   // the next assertion reads state.
   Action settle=()=>{Application.DoEvents();System.Threading.Thread.Sleep(20);Application.DoEvents();};
   try{
    assert("preloadAndSelfTestsDoNotAward",achievements.Count==0&&achievements.Writes==0);
    // Starts from a missing file so the constructor's behaviour without a file is what gets
    // checked.
    string path=Path.Combine(directory,"progress.conf");if(File.Exists(path))File.Delete(path);
    StationAchievementProgress p=new StationAchievementProgress(path);
    assert("enabledWithoutCreatingFile",p.Enabled&&p.Count==0&&!File.Exists(path));
    assert("firstCompletionSaved",p.Complete("navigation")&&p.SaveSucceeded);
    // A thousand repeats of an already-completed id must leave the write counter unchanged.
    int writes=p.Writes;for(int i=0;i<1000;i++)p.Complete("navigation");
    assert("repeatedAndUnknownEventsDoNotWrite",p.Writes==writes&&!p.Complete("unknown"));
    // Completing an id while disabled must not persist it; the reload below checks this.
    p.SetEnabled(false);p.Complete("analysis");
    StationAchievementProgress reloaded=new StationAchievementProgress(path);
    assert("disabledAndProgressPersist",!reloaded.Enabled&&reloaded.Has("navigation")&&!reloaded.Has("analysis"));
    reloaded.Reset();StationAchievementProgress cleared=new StationAchievementProgress(path);
    assert("resetPreservesDisabledPreference",!cleared.Enabled&&cleared.Count==0);
    // A plain file takes the place of the parent directory, so saving underneath it fails and the
    // test can check the failure is reported through SaveSucceeded rather than thrown.
    string blocked=Path.Combine(directory,"blocked-parent");File.WriteAllText(blocked,"file");
    StationAchievementProgress broken=new StationAchievementProgress(Path.Combine(blocked,"progress.conf"));
    assert("writeFailureDoesNotThrow",broken.Complete("analysis")&&!broken.SaveSucceeded);
    // The completed list holds a duplicate and an unknown id; only one valid entry should survive
    // loading.
    File.WriteAllLines(path,new[]{"WRGS-ACHIEVEMENTS 1","Completed=analysis,unknown,analysis","Enabled=1"});
    StationAchievementProgress final=new StationAchievementProgress(path);
    assert("unknownAndDuplicateIdsIgnored",final.Count==1&&final.Has("analysis"));
    // Gives the UI checks a fresh, uniquely named progress file and turns awarding on; the finally
    // block turns it back off.
    achievements=new StationAchievementProgress(Path.Combine(directory,"ui-"+Guid.NewGuid().ToString("N")+".conf"));suppressAchievements=false;
    ShowNeuralTestWindow(this.Handle,4);
    EnsurePage("地面站介绍");ShowPage("地面站介绍",true);FinishPageTransitions();settle();
    TabControl host=(TabControl)achievementTab.Parent;
    assert("dedicatedTabAndNoAutomaticAwards",host.TabPages.Contains(achievementTab)&&achievements.Count==0&&achievements.Writes==0);
    assert("allMainModulesHaveExplorationGoals",
     achievementModules.Values.All(id=>StationAchievement.Items.Any(item=>item.Id==("explore_"+id)))&&
     StationAchievement.Items.Any(item=>item.Id=="explore_monitor"));
    // Queues two explorations and completes the first, which the second has superseded, so only
    // the later one may be awarded.
    QueueAchievementExploration("程序设置");QueueAchievementExploration("神经网络训练");
    CompleteAchievementExploration("程序设置");
    assert("supersededExplorationNotAwarded",!achievements.Has("explore_settings"));
    CompleteAchievementExploration("神经网络训练");
    assert("committedExplorationAwarded",achievements.Has("explore_nn"));
    // A ticket taken between two resets is stale, so recording with it must award nothing.
    ResetAchievements();int staleExploration=AchievementTicket();ResetAchievements();
    RecordAchievement("script",staleExploration);
    assert("resetInvalidatesPendingCompletion",achievements.Count==0);
    // A ticket taken while disabled must stay void after re-enabling.
    achievementsEnabled.Checked=false;int disabledTicket=AchievementTicket();
    RecordAchievement("script");
    achievementsEnabled.Checked=true;RecordAchievement("script",disabledTicket);
    assert("disabledEventsDoNotReappearOnEnable",achievements.Count==0&&achievements.Enabled);
    // Clears focus so the shortcut reaches the global handler, then waits up to 10 seconds for the
    // queued navigation to finish preparing.
    ActiveControl=null;HandleGlobalShortcut(this,new KeyEventArgs(Keys.Alt|Keys.D6));
    Stopwatch preparationWatch=Stopwatch.StartNew();
    while((navigationDispatchQueued||navigationPreparing)&&preparationWatch.ElapsedMilliseconds<10000)settle();
    FinishPageTransitions();settle();
    assert("successfulKeyboardNavigationAwarded",currentPageName=="虚拟仿真"&&achievements.Has("navigation"));
    ShowPage("地面站介绍",true);FinishPageTransitions();settle();
    ActiveControl=null;HandleGlobalShortcut(this,new KeyEventArgs(Keys.E));settle();
    FinishPageTransitions();
    assert("keyboardTabSwitchAwarded",achievements.Has("tabs"));
    EnsurePage("虚拟仿真");calculationProgram.SelectedIndex=0;simulationType.SelectedIndex=0;
    // Runs with the shortest duration and stops the timer straight after, so the award must come
    // from the results the run has already produced.
    duration.Value=duration.Minimum;RunSimulation(null,EventArgs.Empty);simulationTimer.Stop();
    assert("builtinSimulationAwardsAfterResults",simulation.Count>1&&achievements.Has("simulation"));
    assert("invalidScriptNotAwarded",!ApplySelectedSimulationScript(Path.Combine(directory,"missing.py"))&&!achievements.Has("script"));
    // The script only has to exist; selecting it should award without running it.
    string script=Path.Combine(directory,"sample.py");File.WriteAllText(script,"# import-only fixture; never executed\n");
    assert("scriptSelectedWithoutExecution",ApplySelectedSimulationScript(script)&&achievements.Has("script"));
    string csv=Path.Combine(directory,"sample.csv");
    File.WriteAllLines(csv,new[]{"time,roll,pitch,yaw","0,0,0,0","0.5,1,2,3","1,2,3,4"},new UTF8Encoding(false));
    EnsurePage("数据分析");SetAnalysisSource(LoadAnalysisCsv(csv),-2);
    assert("analysisAwardsAfterMetrics",achievements.Has("analysis")&&metricGrid.Rows.Count>0);
    // A ticket from before a disable/enable toggle must not award when its analysis completes
    // afterwards.
    ResetAchievements();int staleAnalysis=AchievementTicket();
    SetAchievementsEnabled(false);SetAchievementsEnabled(true);
    SetAnalysisSource(LoadAnalysisCsv(csv),staleAnalysis);
    assert("pendingAnalysisDoesNotAwardAfterToggle",!achievements.Has("analysis"));
    ApplyAnalysisRange(true,-2);assert("newAnalysisCanAward",achievements.Has("analysis"));
    EnsurePage("串口通讯");
    // Invalid import may throw; the exception is ignored because the check is only that nothing
    // was awarded.
    try{ParseImportedBoardParameters(new[]{"WRGS-PARAMETERS 1","INVALID=abc"});}catch{}
    assert("invalidParameterImportNotAwarded",!achievements.Has("parameters"));
    ApplyConfirmedAchievementParameters(ParseImportedBoardParameters(new[]{"WRGS-PARAMETERS 1","ACHIEVEMENT_TEST=1.000"}));
    // Also checks the award did not open the serial port.
    assert("confirmedLocalParameterImportAwarded",achievements.Has("parameters")&&!serial.IsOpen);
    EnsurePage("数据波形");ShowPage("数据波形",true);FinishPageTransitions();settle();
    waveTelemetry.Clear();waveTelemetry.AddRange(LoadTable(csv));viewingHistoricalData=true;
    waveMode.SelectedIndex=0;UpdateWaveMode();
    // Stores a current ticket so the zoom event below counts as a fresh history view.
    achievementWaveTicket=AchievementTicket();
    var xAxis=waveChart.ChartAreas["A0"].AxisX;
    xAxis.ScaleView.Zoom(0.2,0.8);
    // Calls the chart's non-public view-changed handler through reflection, raising the same path
    // a user zoom would.
    typeof(Chart).GetMethod("OnAxisViewChanged",BindingFlags.NonPublic|BindingFlags.Instance)
     .Invoke(waveChart,new object[]{new ViewEventArgs(xAxis,0.2,0.6,DateTimeIntervalType.Number)});
    assert("historicalFileAndZoomEventAwarded",achievements.Has("history"));
    ShowPage("地面站介绍",true);FinishPageTransitions();host.SelectedTab=achievementTab;settle();
    FinishPageTransitions();
    // Checks four layouts: dark and light themes, each at 1000x720 and 1600x900.
    foreach(bool theme in new[]{false,true})foreach(Size size in new[]{new Size(1000,720),new Size(1600,900)}){
     ClientSize=size;ApplyTheme(theme);System.Threading.Thread.Sleep(180);settle();System.Threading.Thread.Sleep(180);settle();FinishPageTransitions();RefreshAchievements();
     var list=(TableLayoutPanel)AllControls(achievementTab).Single(x=>x.Name=="AchievementList");
     // The list's viewport must fit inside the page, the table inside its viewport, and every
     // state control must be at least its preferred width and one font line high.
     bool layout=list.Parent.ClientSize.Width<=pages["地面站介绍"].ClientSize.Width&&
      list.Width<=list.Parent.ClientSize.Width&&
      achievementStates.All(x=>x.Width>=x.PreferredWidth&&x.Height>=x.Font.Height);
     // Reads the cell at column 2, row 3 of the list only so its bounds and font can go into the
     // report.
     var hint=(Label)list.GetControlFromPosition(2,3);
     report.Add("bounds_"+size.Width+"; page="+pages["地面站介绍"].ClientSize+"; viewport="+list.Parent.ClientSize+"; table="+list.Size+"; hint="+hint.Bounds+"; max="+hint.MaximumSize+"; font="+hint.Font.Size);
     report.Add("tab="+achievementTab.Bounds+"; tabs="+host.Bounds+"; shell="+host.Parent.Bounds);
     assert("layout_"+theme+"_"+size.Width,layout);
     // A null capture is recorded as a failure; otherwise the frame is saved as dark- or light-
     // plus the width, for example light-1600.png.
     using(Bitmap shot=CapturePageFrame(pages["地面站介绍"])){if(shot==null)assert("pageCapture",false);else shot.Save(Path.Combine(directory,(theme?"light-":"dark-")+size.Width+".png"));}
    }
    int beforeToggle=achievements.Count;achievementsEnabled.Checked=false;RecordAchievement("simulation");
    assert("uiTogglePreservesExistingProgress",achievements.Count==beforeToggle&&!achievements.Enabled);
    ResetAchievements();
    // Reset must clear only achievement progress, keeping the disabled setting, the CSV file and
    // the simulation results.
    assert("uiResetClearsOnlyProgress",achievements.Count==0&&!achievements.Enabled&&File.Exists(csv)&&simulation.Count>1);
    // Confirms the run used the isolated self-test config path and not the user's real settings.
    assert("testIsolation",namingConfigPath.IndexOf("self-test-config",StringComparison.Ordinal)>=0);
   }catch(Exception exception){report.Add(exception.ToString());valid=false;}
   finally{suppressAchievements=true;simulationTimer.Stop();}
   File.WriteAllLines(Path.Combine(directory,"validation.txt"),report,new UTF8Encoding(false));
   return valid;
  }

  string ReminderPath{get{return Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"地面站用前提醒.txt");}}
  /// <summary>
  /// Kept next to the naming config, so it follows that config's directory and not the executable.
  /// </summary>
  string ReminderPreferencePath{get{return Path.Combine(Path.GetDirectoryName(namingConfigPath),"startup-reminder.txt");}}
  /// <summary>
  /// The key is a fixed prefix plus the SHA-256 of the UTF-8 text as uppercase hex with the dashes
  /// removed; changing either part invalidates every stored suppression.
  /// </summary>
  string ReminderKey(string text){using(var sha=System.Security.Cryptography.SHA256.Create())return"v1.37:"+BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-","");}
  StationForm CreateStartupReminder(string text,out StationCheckBox suppress){
   var dialog=new StationForm{
    Text="地面站用前提醒",StartPosition=FormStartPosition.CenterParent,ShowInTaskbar=false,MinimizeBox=false,MaximizeBox=false,
    ClientSize=new Size(1020,720),MinimumSize=new Size(760,540),Font=new Font("Microsoft YaHei UI",12f)
   };
   var work=Screen.FromControl(this).WorkingArea.Size;
   // Fits the dialog into the screen's working area less 100 px, clamped to 760–1020 by 540–720; a
   // 1366x768 area gives 1020x668.
   dialog.ClientSize=new Size(Math.Min(1020,Math.Max(760,work.Width-100)),Math.Min(720,Math.Max(540,work.Height-100)));
   var body=new StationReminderText{
    Name="StartupReminderText",Text=text,Dock=DockStyle.Fill,Font=new Font("Microsoft YaHei UI",12.5f),TabStop=false
   };
   var bodyHost=new BufferedPanel{Dock=DockStyle.Fill,Padding=new Padding(28,24,28,20)};
   bodyHost.Controls.Add(body);
   var footer=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=82,Padding=new Padding(22,14,22,14),FlowDirection=FlowDirection.RightToLeft,WrapContents=false};
   var acknowledge=B("我明白了",(sender,e)=>{dialog.DialogResult=DialogResult.OK;dialog.Close();});
   acknowledge.Size=new Size(180,46);
   suppress=new StationCheckBox{Name="SuppressStartupReminder",Text="以后不再提醒",AutoSize=false,Size=new Size(230,46),Font=new Font("Microsoft YaHei UI",11.5f),Margin=new Padding(12,3,16,3)};
   footer.Controls.Add(acknowledge);footer.Controls.Add(suppress);
   dialog.Controls.Add(bodyHost);dialog.Controls.Add(footer);
   // Closing from the title bar leaves the result at None, which is turned into Cancel so that
   // only the acknowledge button can save suppression.
   dialog.AcceptButton=acknowledge;dialog.FormClosing+=(sender,e)=>{if(dialog.DialogResult==DialogResult.None)dialog.DialogResult=DialogResult.Cancel;};
   dialog.KeyPreview=true;
   dialog.KeyDown+=(sender,e)=>{if(e.KeyCode==Keys.Escape){dialog.DialogResult=DialogResult.Cancel;dialog.Close();e.Handled=true;}};
   ApplyThemeToControl(dialog,lightThemeActive);
   // The text control copies its host's colour after theming, so the padding and the text area
   // match.
   body.BackColor=bodyHost.BackColor;
   body.ForeColor=lightThemeActive?ThemePalette.TextOnLight:Color.White;
   // Scrollbar styling is applied once the dialog is shown, and focus goes to the acknowledge
   // button so Enter confirms.
   dialog.Shown+=(sender,e)=>{StationScrollReplacement.Apply(body,lightThemeActive);acknowledge.Focus();};
   return dialog;
  }
  void QueueStartupReminder(){
   // Needs the startup reveal and a live window handle, because the work is posted through
   // BeginInvoke.
   if(reminderQueued||!startupRevealed||IsDisposed||!IsHandleCreated)return;
   // Command-line runs for self-test or queries skip the reminder, so no modal dialog blocks them.
   if(Environment.GetCommandLineArgs().Any(arg=>arg.Contains("self-test")||arg.StartsWith("--query-",StringComparison.Ordinal)))return;
   // Set before posting, so a repeat call while this one is pending does not queue a second
   // dialog.
   reminderQueued=true;
   BeginInvoke(new MethodInvoker(()=>{
    if(formClosing||!File.Exists(ReminderPath))return;
    try{
     string text=File.ReadAllText(ReminderPath,Encoding.UTF8);if(string.IsNullOrWhiteSpace(text))return;
     string key=ReminderKey(text);
     // A stored key matching the current text's hash suppresses the dialog; any other content
     // shows it.
     if(File.Exists(ReminderPreferencePath)&&File.ReadAllText(ReminderPreferencePath,Encoding.UTF8).Trim()==key)return;
     StationCheckBox suppress;using(var dialog=CreateStartupReminder(text,out suppress))
      if(dialog.ShowDialog(this)==DialogResult.OK&&suppress.Checked){
       Directory.CreateDirectory(Path.GetDirectoryName(ReminderPreferencePath));
       File.WriteAllText(ReminderPreferencePath,key,new UTF8Encoding(false));
      }
    }catch(Exception ex){ShowLargeMessage("用前提醒","提醒文件无法读取或偏好无法保存："+ex.Message);}
   }));
  }
  StationForm CreateCameraFormatDialog(IEnumerable<CameraFormat> formats,CameraFormat current,Action<CameraFormat> apply){
   var dialog=new StationForm{Text="摄像头分辨率 / 格式",StartPosition=FormStartPosition.CenterParent,ClientSize=new Size(960,580),
    MinimumSize=new Size(800,480),Font=new Font("Microsoft YaHei UI",12)};
   var help=L("选择摄像头实际支持的采集格式",15,cyan);help.SetBounds(28,22,860,48);
   var choices=new ComboBox{Name="CameraFormatChoices",DropDownStyle=ComboBoxStyle.DropDownList,Bounds=new Rectangle(28,94,880,42),Font=new Font("Microsoft YaHei UI",13),DropDownHeight=360};
   choices.Items.AddRange(formats.Cast<object>().ToArray());
   // Preselects the entry matching the current capture format; if none matches, the first entry is
   // chosen.
   for(int i=0;i<choices.Items.Count;i++)if(((CameraFormat)choices.Items[i]).Matches(current)){choices.SelectedIndex=i;break;}
   if(choices.SelectedIndex<0&&choices.Items.Count>0)choices.SelectedIndex=0;
   var actual=L("当前实际采集：\r\n"+(current==null?"驱动未提供格式信息":current.ToString())+"\r\n\r\n应用后重新连接预览。高分辨率需要设备和连接带宽支持；预览区变大不会增加采集细节。",12,Color.White);
   actual.AutoSize=false;actual.SetBounds(28,168,880,245);
   // The dialog closes before apply runs, and nothing happens when no item is selected.
   Button confirm=B("应用所选格式",(sender,e)=>{var selected=choices.SelectedItem as CameraFormat;if(selected==null)return;dialog.DialogResult=DialogResult.OK;dialog.Close();apply(selected);});
   // With no formats the apply button stays disabled.
   confirm.SetBounds(670,468,240,46);confirm.Enabled=choices.Items.Count>0;
   var cancel=B("取消",(sender,e)=>{dialog.DialogResult=DialogResult.Cancel;dialog.Close();});
   cancel.SetBounds(490,468,150,46);dialog.CancelButton=cancel;
   dialog.Controls.AddRange(new Control[]{help,choices,actual,confirm,cancel});
   // Keeps 28 px side margins, with the apply button at the bottom-right and cancel 24 px to its
   // left.
   dialog.Resize+=(sender,e)=>{choices.Width=dialog.ClientSize.Width-56;actual.Width=choices.Width;confirm.Location=new Point(dialog.ClientSize.Width-confirm.Width-28,dialog.ClientSize.Height-74);cancel.Location=new Point(confirm.Left-cancel.Width-24,confirm.Top);};
   dialog.BackColor=lightThemeActive?ThemePalette.PageBgSmoothLight:ThemePalette.PageBgSmoothDark;
   dialog.ForeColor=lightThemeActive?ThemePalette.TextOnLight:Color.White;
   ApplyThemeToControl(dialog,lightThemeActive);
   return dialog;
  }
  void ShowModernCameraFormat(){
   // Reads the session once, so the null check and the dialog both use the same object.
   var session=cameraDirectShowSession;
   if(session==null)return;
   using(var dialog=CreateCameraFormatDialog(session.Formats,session.CaptureFormat,ApplyModernCameraFormat))dialog.ShowDialog(this);
  }
 }
}
