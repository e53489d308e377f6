/*
 * Self-test routines on the main form that drive the real pages, resize the window, switch theme
 * and wave mode, and check layout, board-parameter command building, alert templates and chart
 * setup, each returning one bool. Pages are created with EnsurePage before they are shown or
 * searched with AllControls. The tests share and change form state such as ClientSize, theme,
 * selected wave mode and grid cell values. Only some of it is put back: the alert template and
 * edited grid cells in the regression test, and ClientSize in the screenshot test.
 */
using System;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO.Ports;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

namespace WaterRocketGroundStation
{
public partial class MainFormV2:StationForm{
 /// <summary>
 /// Passes only if the settings page has exactly three category tabs holding every listed control.
 /// Then, for both theme variants at two window sizes, no tab header may run past the right edge
 /// and no visible button may leave its parent. At width 1600 it saves 2 themes × 3 tabs = 6 PNGs
 /// such as settings-2-light.png into a directory that must already exist.
 /// </summary>
 bool SettingsCategoriesSelfTest(string directory){
  // Single throws unless exactly one TabControl is named SettingsCategories; DoEvents lets the
  // newly shown page finish creating and laying out its controls.
  ShowPage("程序设置",false); Application.DoEvents(); TabControl categories=AllControls(pages["程序设置"]).OfType<TabControl>().Single(t=>t.Name=="SettingsCategories");
  bool ok=categories.TabCount==3;var controls=new Control[]{storageLocationDisplay,themeBox,modelView,modelFaceLimit,modelPathLabel,parserModeBox,alertsEnabledBox,alertSoundEnabledBox,namingTemplate,namingParameters,namingPreview,analysisVisibility};
  // The user-data name and enabled controls are only checked for presence on the page, not for
  // disposal.
  var all=AllControls(pages["程序设置"]).ToList();ok&=controls.All(control=>all.Contains(control)&&!control.IsDisposed)&&userDataNames.All(control=>all.Contains(control))&&userDataEnabled.All(control=>all.Contains(control));
  // Fonts are applied before the theme and layout so each size is measured with its own font tier.
  WindowState=FormWindowState.Normal;foreach(bool light in new[]{false,true})foreach(Size size in new[]{new Size(1280,760),new Size(1600,1000)}){ClientSize=size;ApplyResponsiveFonts();ApplyTheme(light);PerformLayout();pages["程序设置"].PerformLayout();Application.DoEvents();for(int i=0;i<categories.TabCount;i++){categories.SelectedIndex=i;categories.SelectedTab.PerformLayout();Application.DoEvents();
    ok&=categories.GetTabRect(i).Right<=categories.ClientSize.Width;
    // A 2-pixel tolerance on the right and bottom edges allows for borders.
    foreach(Button button in AllControls(categories.SelectedTab).OfType<Button>().Where(b=>b.Visible))ok&=button.Left>=0&&button.Top>=0&&button.Right<=button.Parent.ClientSize.Width+2&&button.Bottom<=button.Parent.ClientSize.Height+2;
    if(size.Width==1600){using(var bitmap=new Bitmap(pages["程序设置"].Width,pages["程序设置"].Height)){pages["程序设置"].DrawToBitmap(bitmap,new Rectangle(Point.Empty,bitmap.Size));bitmap.Save(Path.Combine(directory,"settings-"+i+(light?"-light.png":"-dark.png")));}}}
 }
  // Single throws unless exactly one label reads 存储位置; its font must be at least 12.5 points.
  Label sectionLabel=AllControls(categories).OfType<Label>().Single(label=>label.Text=="存储位置");ok&=sectionLabel.Font.Size>=12.5f;
  // Ends on the first category with ApplyTheme(false), the variant the screenshots label dark,
  // whatever the theme was before.
  categories.SelectedIndex=0;ApplyTheme(false);return ok;
 }
 /// <summary>
 /// Each check is kept as a named bool so all of them can go into the optional report before the
 /// combined result is returned.
 /// </summary>
 internal bool V132RegressionSelfTest(){
  EnsurePage("串口通讯");EnsurePage("程序设置");EnsurePage("数据波形");EnsurePage("飞控状态");
  SetupBoardParameterGrid();
  var commands=BuildAllBoardParameterCommands(boardParameterGrid.Rows.Cast<DataGridViewRow>());
  // One command per grid row, none repeated, each shaped like SET Kp_att_yaw=4.000: a name of 1–64
  // characters starting with a letter, then an optional sign and a decimal number.
  bool commandsOk=commands.Count==boardParameterGrid.Rows.Count&&commands.Count>0&&commands.All(x=>Regex.IsMatch(x,@"^SET [A-Za-z][A-Za-z0-9_]{0,63}=[+-]?\d+(\.\d+)?$"))&&commands.Distinct().Count()==commands.Count;
  // The current template is captured so it can be reapplied after the test template; CRLF and LF
  // both split lines and empty lines are dropped.
  string alertsBefore=CurrentAlertTemplateText();string failure;
  // Success also needs the parsed values to reach the fields, here 2500 ms link loss and 2480 µs
  // PWM maximum.
  bool alertsOk=TryApplyAlertTemplate(new[]{"WRGS-ALERT-TEMPLATE 1","LINK_LOSS_MS=2500","FRAME_WINDOW_MS=1800","MIN_FRAME_RATE_HZ=8","ANGLE_MAX_DEG=170","RATE_MAX_DPS=2500","ACCEL_MAX=120","PWM_MIN_US=520","PWM_MAX_US=2480","MAG_MIN_LSB=60","MAG_MAX_LSB=45000","REPEAT_SUPPRESS_MS=4000","NORMAL_WINDOW_MS=800"},out failure)
   &&Math.Abs(alertLinkLossMs-2500)<0.01&&Math.Abs(alertPwmMaximum-2480)<0.01;
  TryApplyAlertTemplate(alertsBefore.Split(new[]{"\r\n","\n"},StringSplitOptions.RemoveEmptyEntries),out failure);

  // The three sizes must land in tiers 0, 1 and 2 in turn; the form stays at 2560×1440 for the
  // layout checks that follow.
  ClientSize=new Size(1400,820);ApplyResponsiveFonts();bool compact=responsiveLayoutTier==0;
  ClientSize=new Size(1900,1080);ApplyResponsiveFonts();bool standard=responsiveLayoutTier==1;
  ClientSize=new Size(2560,1440);ApplyResponsiveFonts();bool wide=responsiveLayoutTier==2;

  ShowPage("飞控状态",false);PerformLayout();pages["飞控状态"].PerformLayout();
  // The horizon must sit beside statusGrid in the same parent, be at least 260×260 and redraw on
  // resize.
  bool horizonOk=liveHorizon.Parent!=null&&liveHorizon.Parent.Controls.Contains(statusGrid)&&liveHorizon.Width>=260&&liveHorizon.Height>=260&&liveHorizon.ResizeRedrawEnabled;
  ShowPage("数据波形",false);
  var activePageBounds=pages["数据波形"].Bounds;
  // The shown wave page must fill the content area's client size exactly.
  bool activePageLayoutOk=activePageBounds.Size==new Size(content.ClientSize.Width,content.ClientSize.Height);
  var namingDocumentationButton=AllControls(pages["程序设置"]).OfType<Button>().FirstOrDefault(x=>x.Text=="查看完整命名说明");
  bool namingDocumentationOk=namingDocumentationButton!=null&&namingDocumentationButton.Height>=46&&CaptionFits(namingDocumentationButton)&&namingDocumentationButton.Padding.Left==namingDocumentationButton.Padding.Right;
  var parameterButtons=AllControls(pages["串口通讯"]).OfType<Button>().ToList();var addParameterButton=parameterButtons.FirstOrDefault(x=>x.Name=="AddBoardParameterButton");
  // The "+" button must sit below the grid with right edges within 2 pixels, the drag handle
  // column must display first with dropping enabled, and no move-up, move-down, reorder or
  // batch-add caption may remain.
  bool parameterUiOk=addParameterButton!=null&&addParameterButton.Text=="+"&&addParameterButton.Top>=boardParameterGrid.Bottom&&Math.Abs(addParameterButton.Right-boardParameterGrid.Right)<=2
   &&boardParameterGrid.Columns["ReorderHandle"]!=null&&boardParameterGrid.Columns["ReorderHandle"].DisplayIndex==0&&boardParameterGrid.AllowDrop
   &&!parameterButtons.Any(x=>x.Text=="调整参数顺序"||x.Text=="上移参数"||x.Text=="下移参数")&&!parameterButtons.Any(x=>x.Text.Contains("批量新增"));
  bool parameterDialogOk=AddParameterDialogSelfTest();
  var importedSet=BuildAllBoardParameterCommands(boardParameterGrid.Rows.Cast<DataGridViewRow>().Take(3));bool setFallbackOk=importedSet.Count==3&&importedSet.All(x=>x.StartsWith("SET ",StringComparison.Ordinal));
  // First throws if the grid lacks a float row or an integer row.
  var floatRow=boardParameterGrid.Rows.Cast<DataGridViewRow>().First(row=>!BoardParameterIsInteger(row));
  var integerRow=boardParameterGrid.Rows.Cast<DataGridViewRow>().First(row=>BoardParameterIsInteger(row));
  // The two edited cells are restored in finally, so any exception other than the expected
  // FormatException still leaves the grid as it was.
  object originalFloat=floatRow.Cells["Value"].Value,originalInteger=integerRow.Cells["Value"].Value;bool parameterTypeOk=false;
  try{
   // A float value of "2" must be written with three decimals, ending in =2.000.
   floatRow.Cells["Value"].Value="2";bool floatNormalized=BoardParameterAssignment(floatRow).EndsWith("=2.000",StringComparison.Ordinal);
   integerRow.Cells["Value"].Value="2.5";bool integerRejected=false;try{BoardParameterAssignment(integerRow);}catch(FormatException){integerRejected=true;}
   integerRow.Cells["Value"].Value="2";bool integerAccepted=BoardParameterAssignment(integerRow).EndsWith("=2",StringComparison.Ordinal);
   var types=ParseImportedParameterTypes(new[]{"TYPE declared_int=int","TYPE declared_float=float"});
   // Declared TYPE lines decide first; undeclared names fall back to the value text, so "2" is int
   // and "2.0" is float.
   bool importedTypesOk=ResolveImportedParameterType(types,"declared_int","2")=="int"&&ResolveImportedParameterType(types,"declared_float","2")=="float"
    &&ResolveImportedParameterType(types,"legacy_integer","2")=="int"&&ResolveImportedParameterType(types,"legacy_float","2.0")=="float";
   // The repeated Kp_att_yaw keeps its first position but takes the later 5.000, giving 3 entries;
   // spaces around = are accepted and 1500.000 is typed int and stored as 1500.
   var imported=ParseImportedBoardParameters(new[]{"WRGS-PARAMETERS 1","PARSER=extended","Kp_att_yaw = 4.000","YKQ_MODE=1","PWM_CENTER_PE9_US=1500.000","Kp_att_yaw=5.000"});
   bool importedReplaced=imported.Count==3&&imported[0].Name=="Kp_att_yaw"&&imported[0].Value=="5.000"
    &&imported.Any(x=>x.Name=="YKQ_MODE"&&x.ValueType=="int"&&x.Value=="1")
    &&imported.Any(x=>x.Name=="PWM_CENTER_PE9_US"&&x.ValueType=="int"&&x.Value=="1500");
   parameterTypeOk=floatNormalized&&integerRejected&&integerAccepted&&importedTypesOk&&importedReplaced;
  }finally{floatRow.Cells["Value"].Value=originalFloat;integerRow.Cells["Value"].Value=originalInteger;}
  // The report is written only when this variable is set, as key=value lines joined by CRLF in
  // UTF-8, with bounds included beside the pass flags.
  string report=Environment.GetEnvironmentVariable("GROUNDSTATION_V132_TEST_REPORT");
  if(!String.IsNullOrWhiteSpace(report))File.WriteAllText(report,"title="+(Text=="水上火箭地面站 v1.37")+"\r\ncommands="+commandsOk+"\r\nalerts="+alertsOk+"\r\ncompact="+compact+"\r\nstandard="+standard+"\r\nwide="+wide+"\r\nhorizon="+horizonOk+"\r\nhorizonView="+liveHorizon.Bounds+"\r\nactiveLayout="+activePageLayoutOk+"\r\nnaming="+namingDocumentationOk+"\r\nparameterUi="+parameterUiOk+"\r\nparameterDialog="+parameterDialogOk+"\r\nparameterAdd="+(addParameterButton==null?"missing":addParameterButton.Bounds.ToString())+"\r\nparameterGrid="+boardParameterGrid.Bounds+"\r\nsetFallback="+setFallbackOk+"\r\nparameterType="+parameterTypeOk+"\r\npage="+pages["数据波形"].Bounds+"\r\ncontent="+content.ClientSize+"\r\nbutton="+(namingDocumentationButton==null?"missing":namingDocumentationButton.Bounds.ToString()),Encoding.UTF8);
  return Text=="水上火箭地面站 v1.37"&&commandsOk&&alertsOk&&compact&&standard&&wide&&horizonOk&&activePageLayoutOk&&namingDocumentationOk&&parameterUiOk&&parameterDialogOk&&setFallbackOk&&parameterTypeOk;
 }
 /// <summary>
 /// Loads 40 synthetic samples into both analysis and wave data, then checks the metric table, the
 /// analysis chart origin and the shared-axis layout of compare mode.
 /// </summary>
 internal bool AnalysisAndSingleCompareSelfTest(){
  EnsurePage("数据分析");EnsurePage("数据波形");
  bool analysisTableOk=!metricGrid.RowHeadersVisible&&!metricGrid.AllowUserToOrderColumns&&metricGrid.SelectionMode==DataGridViewSelectionMode.CellSelect&&metricGrid.Columns.Cast<DataGridViewColumn>().All(column=>column.SortMode==DataGridViewColumnSortMode.NotSortable);
  // Samples are 0.05 s apart from a large absolute start, so 40 of them span 1.95 s; a first x of
  // 0 and an axis maximum of at most 2.1 show times are plotted relative to the first sample.
  var rows=new List<Sample>();for(int i=0;i<40;i++){var s=new Sample{T=1700000000+i*0.05};for(int axis=0;axis<3;axis++){s.Angle[axis]=Math.Sin(i*.1+axis);s.Rate[axis]=i+axis;s.Acceleration[axis]=Math.Cos(i*.1+axis);}
   s.Pwm[0]=1730+i;s.Pwm[1]=1530-i;s.Pwm[2]=1568+i;s.Pwm[3]=1370-i;rows.Add(s);}
  analysisData.Clear();analysisData.AddRange(rows);PlotSimple(analysisChart,analysisData);FillMetrics(analysisData);
  bool freeAxisOrigin=Math.Abs(analysisChart.Series[0].Points[0].XValue)<1e-9&&analysisChart.ChartAreas["angle"].AxisX.Maximum<=2.1;
  // Three rows must start with 角速度, column 9 must be a PWM column, and its first three cells must
  // not read NULL.
  bool allMetricsOk=metricGrid.Rows.Cast<DataGridViewRow>().Count(row=>Convert.ToString(row.Cells[0].Value).StartsWith("角速度",StringComparison.Ordinal))==3&&metricGrid.Columns[9].HeaderText.Contains("PWM")&&metricGrid.Rows.Cast<DataGridViewRow>().Take(3).All(row=>!String.Equals(Convert.ToString(row.Cells[9].Value),"NULL",StringComparison.OrdinalIgnoreCase));
  // Mode index 1 gives the compare layout whose visible areas have names starting with C.
  waveTelemetry.Clear();waveTelemetry.AddRange(rows);waveMode.SelectedIndex=1;UpdateWaveMode();ApplyWaveScale();
  var compareAreas=waveChart.ChartAreas.Cast<ChartArea>().Where(area=>area.Name.StartsWith("C",StringComparison.Ordinal)&&area.Visible).ToList();
  var orderedCompareAreas=compareAreas.OrderBy(area=>area.Position.Y).ToList();
  bool allSharedAxes=compareAreas.Count>=2&&compareAreas.All(area=>Math.Abs(area.AxisX.Minimum-compareAreas[0].AxisX.Minimum)<1e-9&&Math.Abs(area.AxisX.Maximum-compareAreas[0].AxisX.Maximum)<1e-9);
  // Ordering by vertical position lets the last area be treated as the bottom one.
  bool alignedPlots=orderedCompareAreas.Count>=2&&orderedCompareAreas.All(area=>Math.Abs(area.InnerPlotPosition.X-orderedCompareAreas[0].InnerPlotPosition.X)<.01f&&Math.Abs(area.InnerPlotPosition.Width-orderedCompareAreas[0].InnerPlotPosition.Width)<.01f);
  bool bottomAxisOnly=orderedCompareAreas.Count>=2&&orderedCompareAreas.Take(orderedCompareAreas.Count-1).All(area=>!area.AxisX.LabelStyle.Enabled&&String.IsNullOrEmpty(area.AxisX.Title))
   &&orderedCompareAreas.Last().AxisX.LabelStyle.Enabled&&orderedCompareAreas.Last().AxisX.Title=="时间 (s)";
  // Each compare area needs a two-point series named __axis_ plus its area name, bound to that
  // area.
  bool scaleNeutral=compareAreas.All(area=>waveChart.Series.FindByName("__axis_"+area.Name) is Series secondary&&secondary.ChartArea==area.Name&&secondary.Points.Count==2);
  return analysisTableOk&&freeAxisOrigin&&allMetricsOk&&allSharedAxes&&alignedPlots&&bottomAxisOnly&&scaleNeutral;
 }
 /// <summary>
 /// Saves six page captures and two wave-mode captures at 1600×1000, returns the wave page to mode
 /// 0, and restores the original ClientSize in finally even when a capture throws.
 /// </summary>
 internal bool ScreenshotRegressionSelfTest(string directory){
  Directory.CreateDirectory(directory);var original=ClientSize;ClientSize=new Size(1600,1000);
  try{foreach(var pageName in new[]{"飞控状态","数据波形","虚拟仿真","串口通讯","程序设置","神经网络训练"}){EnsurePage(pageName);ShowPage(pageName,false);PerformLayout();pages[pageName].PerformLayout();
   using(var bitmap=new Bitmap(1600,1000)){DrawToBitmap(bitmap,new Rectangle(0,0,1600,1000));bitmap.Save(Path.Combine(directory,pageName+".png"),ImageFormat.Png);}}
   foreach(var mode in new[]{1,2}){EnsurePage("数据波形");ShowPage("数据波形",false);waveMode.SelectedIndex=mode;UpdateWaveMode();PerformLayout();pages["数据波形"].PerformLayout();
    using(var bitmap=new Bitmap(1600,1000)){DrawToBitmap(bitmap,new Rectangle(0,0,1600,1000));bitmap.Save(Path.Combine(directory,"数据波形-模式"+mode+".png"),ImageFormat.Png);}}
   EnsurePage("数据波形");ShowPage("数据波形",false);waveMode.SelectedIndex=0;UpdateWaveMode();
   // The PNG count covers every PNG in the directory, not only this run's eight.
   return Directory.GetFiles(directory,"*.png").Length>=6&&AllControls(this).Where(x=>x.Visible).All(x=>x.Width>=0&&x.Height>=0);
  }finally{ClientSize=original;}
 }
}
}
