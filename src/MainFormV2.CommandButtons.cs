/*
 * Holds two concerns of the main form: a self-test that drives the parameter naming dialog, the
 * import preview and file naming in both themes, and the configurable command-button bar. The
 * self-test saves screenshots and writes each named check to validation.txt. It then restores the
 * naming template. The command-button code keeps configuredCommandButtons as the source of truth,
 * stored as base64 JSON and validated on load, save and send. RefreshConfiguredCommandButtons
 * rebuilds the panel from that list, reusing the built-in buttons registered by BindCommandButtons
 * and creating new buttons for custom entries. It does nothing until BindCommandButtons has
 * supplied the panel.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
namespace WaterRocketGroundStation{public partial class MainFormV2:StationForm{internal
bool ParameterToolsSelfTest(string directory){Directory.CreateDirectory(directory);var report=new List<string>();bool valid=true;Action<string,bool>check=(name,passed)=>{report.Add(name+"="+passed);if(!passed)valid=false;};string oldTemplate=namingTemplate.Text;try{
ShowNeuralTestWindow(Handle,4);SetupBoardParameterGrid();
// The loop runs the dark pass (false) first, then the light pass. Each check name carries the
// theme, so the report keeps both results apart.
foreach(bool light in new[]{false,true}){ApplyTheme(light);ShowSuccessNotice("当前已绘波形已保存：\r\nC:\\试验数据\\波形.wrw");
// The theme is applied again while the notice is showing, so the visible toast is recoloured. The
// check requires white text on the toast's own background colour, with brightness below 0.5.
ApplyTheme(light);Application.DoEvents();check("savedNoticeContrast_"+light,smoothToastText.BackColor==smoothToast.BackColor&&smoothToastText.ForeColor==Color.White&&smoothToastText.BackColor.GetBrightness()<0.5f);
CaptureValidationFrame(smoothToast,Path.Combine(directory,"saved-notice-"+light+".png"));
// The dialog is shown modeless so the test can keep driving it; the using block disposes it after
// each pass.
using(var dialog=CreateParameterNamingEditor()){dialog.Show(this);Application.DoEvents();
// Single throws if the dialog has more than one grid; the outer catch then marks the run failed.
// The width floor is 1480, or the working area minus 48 if smaller; for example, a 1366 working
// area gives 1318.
var grid=AllControls(dialog).OfType<DataGridView>().Single();check("namingWindowExpanded_"+light,dialog.Width>=Math.Min(1480,Screen.FromControl(this).WorkingArea.Width-48));
var preview=AllControls(dialog).OfType<TextBox>().Single(t=>t.Name=="NamingBatchPreview");check("namingPreviewExpanded_"+light,preview.Height>=90);
// The first drag over rows 0..1 must leave both Use cells checked, and the repeated drag must
// clear them.
ChangeParameterSelection(grid,0);((StationSelectionGrid)(object)grid).DragChecksForTest(0,1);
check("rightDragChecksNamingParameters_"+light,Convert.ToBoolean(grid.Rows[0].Cells["Use"].Value)&&Convert.ToBoolean(grid.Rows[1].Cells["Use"].Value));
((StationSelectionGrid)(object)grid).DragChecksForTest(0,1);check("rightDragUnchecksNamingParameters_"+light,!Convert.ToBoolean(grid.Rows[0].Cells["Use"].Value)&&!Convert.ToBoolean(grid.Rows[1].Cells["Use"].Value));
// Both rows are re-checked and row 0 is labelled "P", so the generated template should contain
// "P{token}" followed by row 1's bare token.
grid.Rows[0].Cells["Use"].Value=true;grid.Rows[1].Cells["Use"].Value=true;grid.Rows[0].Cells["Label"].Value="P";
string firstToken=Convert.ToString(grid.Rows[0].Cells["Name"].Value);var template=AllControls(dialog).OfType<TextBox>().Single(t=>t.Name=="NamingBatchTemplate");
check("batchUsesLiveParameterTokens_"+light,template.Text.Contains("P{"+firstToken+"}")&&template.Text.Contains("{"+grid.Rows[1].Cells["Name"].Value+"}"));
// Edits in the dialog are a draft; the saved namingTemplate must stay as captured until Apply is
// clicked.
check("draftDoesNotChangeSavedTemplate_"+light,namingTemplate.Text==oldTemplate);CaptureValidationFrame(dialog,Path.Combine(directory,"batch-naming-"+light+".png"));
// At 940x760, every button must sit inside its parent's client area and its caption must fit.
dialog.Size=new Size(940,760);Application.DoEvents();check("narrowDialogButtonsFit_"+light,AllControls(dialog).OfType<Button>().All(b=>b.Parent.ClientRectangle.Contains(b.Bounds)&&CaptionFits(b)));
// For each failing button, its bounds and caption measurements go into the report for diagnosis.
foreach(var overflow in AllControls(dialog).OfType<Button>().Where(b=>!b.Parent.ClientRectangle.Contains(b.Bounds)||!CaptionFits(b)))report.Add("buttonFit="+overflow.Text+"; bounds="+overflow.Bounds+"; parent="+overflow.Parent.ClientRectangle+"; caption="+ButtonCaptionRectangle(overflow)+"; measured="+MeasureButtonCaption(overflow,overflow.Font));
CaptureValidationFrame(dialog,Path.Combine(directory,"batch-naming-narrow-"+light+".png"));
// Once the template has been typed by hand, changing a label must not regenerate it.
template.Text="手工_{"+firstToken+"}_{n}";grid.Rows[0].Cells["Label"].Value="改标签";check("manualTemplateSurvivesOptionChanges_"+light,template.Text=="手工_{"+firstToken+"}_{n}");
// Apply runs only in the dark pass, so these check names carry no theme suffix.
if(!light){AllControls(dialog).OfType<Button>().Single(b=>b.Name=="ApplyBatchNaming").PerformClick();check("applyCommitsTemplate",namingTemplate.Text==template.Text);
// The value is raised by 1 with the invariant culture; for example, "20.5" becomes "21.5". The
// experiment stem must change, which shows that values are read at save time. The old value is put
// back afterwards.
var valueRow=FindBoardParameterRow(firstToken);string oldValue=Convert.ToString(valueRow.Cells["Value"].Value);string oldStem=ExperimentStem(1,"真实数据");valueRow.Cells["Value"].Value=(decimal.Parse(oldValue,System.Globalization.CultureInfo.InvariantCulture)+1m).ToString(System.Globalization.CultureInfo.InvariantCulture);
check("newParameterValueUsedAtSaveTime",ExperimentStem(1,"真实数据")!=oldStem);valueRow.Cells["Value"].Value=oldValue;}
dialog.Close();namingTemplate.Text=oldTemplate;}
// Take(2) needs at least two parameter rows; with fewer, the indexing below throws and the run is
// marked failed.
string[] twoNames=boardParameterGrid.Rows.Cast<DataGridViewRow>().Take(2).Select(r=>Convert.ToString(r.Cells["Parameter"].Value)).ToArray();
// The second parameter's value, description and row index are captured before the import.
string preservedNarrow=Convert.ToString(FindBoardParameterRow(twoNames[1]).Cells["Value"].Value),preservedMeaning=Convert.ToString(FindBoardParameterRow(twoNames[1]).Cells["Description"].Value);int preservedOrder=FindBoardParameterRow(twoNames[1]).Index;
// The scheme reorders two existing names and adds a new one. The added name differs per theme, so
// the light pass does not find the dark pass's import.
string addedName="V13622_Selected_"+(light?"L":"D");var parsed=ParseImportedBoardParameters(new[]{"WRGS-PARAMETERS 1","ORDER "+addedName+"=1","ORDER "+twoNames[1]+"=2","ORDER "+twoNames[0]+"=3",twoNames[0]+"=21.000",twoNames[1]+"=22.000",addedName+"=23.000"});
var comparisonRows=parsed.Select(p=>Tuple.Create(p.Name,"当前",p.Value,"变化")).ToList();bool previewVisited=false;EventHandler dismissPreview=null;var timer=new Timer{Interval=100};
// Each 100 ms tick closes the first open window with the diff-preview title by setting its
// DialogResult, which lets the modal call below return. previewVisited records that a tick fired.
try{timer.Tick+=dismissPreview=delegate{previewVisited=true;foreach(Form window in Application.OpenForms)if(window.Text=="参数方案差异预览"&&!window.IsDisposed){window.DialogResult=DialogResult.Cancel;break;}};timer.Start();
// The check expects the call to report apply and to leave parsed with just the first name and the
// added one.
bool apply=ShowParameterDiffPreview("测试方案.wrparam",comparisonRows,parsed);timer.Stop();check("previewFiltersOnlyConfirmedSelection_"+light,previewVisited&&apply&&parsed.Count==2&&parsed.All(p=>p.Name==twoNames[0]||p.Name==addedName));
}finally{if(timer!=null)timer.Dispose();}ApplyImportedParameters(parsed);
// The parameter left out of the import must keep its value, description and grid position.
check("uncheckedParameterRetainsValueDescriptionAndPosition_"+light,Convert.ToString(FindBoardParameterRow(twoNames[1]).Cells["Value"].Value)==preservedNarrow&&Convert.ToString(FindBoardParameterRow(twoNames[1]).Cells["Description"].Value)==preservedMeaning&&FindBoardParameterRow(twoNames[1]).Index==preservedOrder);
check("selectedNewParameterImported_"+light,FindBoardParameterRow(addedName)!=null);int countBeforeCancel=parsed.Count;
// Building a second preview and cancelling it must leave the parsed list untouched.
using(var cancelPreview=CreateBoardParameterPreview("取消方案",comparisonRows.Where(r=>r.Item1==parsed[0].Name||r.Item1==parsed[1].Name).ToList(),parsed))cancelPreview.DialogResult=DialogResult.Cancel;
check("cancelDoesNotChangeImportSelection_"+light,parsed.Count==countBeforeCancel);}
// Long template expansion must keep a unique suffix and the real file numbering path.
namingTemplate.Text=new string('X',210)+"_{n}";check("longNamesKeepUniqueCollisionSuffix",ExperimentStem(2,"Data")!=ExperimentStem(3,"Data")&&ExperimentStem(2,"Data").Length<=180&&ExperimentStem(3,"Data").EndsWith("_N3"));
// After the first suggestion is written to disk, the next suggestion for the same folder must be a
// different path.
string longDir=Path.Combine(directory,"collision-check");Directory.CreateDirectory(longDir);string first=SuggestedFile(longDir,".wrw","测试");File.WriteAllText(first,"test");string second=SuggestedFile(longDir,".wrw","测试");check("longNamesDoNotReuseExistingFile",first!=second);
// EXPORTED= lines are left out of the comparison; everything else must survive an export, parse
// and apply cycle unchanged.
string[] beforeLines=BuildParameterSchemeLines().Where(s=>!s.StartsWith("EXPORTED=")).ToArray();var cleanScheme=ParseImportedBoardParameters(BuildParameterSchemeLines());ApplyImportedParameters(cleanScheme);
check("fullSchemeRoundTripRetainsMetadataAndOrder",beforeLines.SequenceEqual(BuildParameterSchemeLines().Where(s=>!s.StartsWith("EXPORTED="))));check("doesNotConnectOrSend",!serial.IsOpen&&!parameterSendBusy);}
catch(Exception ex){report.Add(ex.ToString());valid=false;}finally{namingTemplate.Text=oldTemplate;SaveNamingSettings();}File.WriteAllLines(Path.Combine(directory,"validation.txt"),report,new UTF8Encoding(false));return valid;}
/// <summary>
/// The six built-in ids here match, in the same order, the ids BindCommandButtons maps to real
/// buttons.
/// </summary>
static List<StationCommandDefinition>DefaultCommandButtons(){string[][] v=new string[][]{new[]{"get","读取参数","GET"},new[]{"set","设置选中参数","发送选中参数的 SET 命令"},new[]{"colors","批量设置颜色","打开参数配色"},new[]{"delete","删除选中","删除选中参数"},new[]{"zero","开始零偏校准","启动零偏校准流程"},new[]{"yaw","偏航归中","YAWZERO"}};
return v.Select(x=>new StationCommandDefinition{Id=x[0],Name=x[1],Payload=x[2],Enabled=true}).ToList();}
/// <summary>
/// The prefix test is ordinal, and a null Id counts as not custom.
/// </summary>
static bool IsCustomCommand(StationCommandDefinition item){return item.Id!=null&&item.Id.StartsWith("custom:",StringComparison.Ordinal);}
/// <summary>
/// Copies each entry, so later edits to the caller's list do not reach the configured list.
/// </summary>
static List<StationCommandDefinition>CloneCommandButtons(IEnumerable<StationCommandDefinition>items){return items.Select(x=>new StationCommandDefinition{Id=x.Id,Name=x.Name,Payload=x.Payload,Enabled=x.Enabled}).ToList();}
/// <summary>
/// 21 is the six built-ins plus 15 custom entries. A null list or an over-long list gets the same
/// 15-button message.
/// </summary>
static string ValidateCommandButtons(List<StationCommandDefinition>items){if(items==null||items.Count>21||items.Count(IsCustomCommand)>15)return "最多配置 15 个自定义按钮。";
var ids=new HashSet<string>(StringComparer.Ordinal);var builtins=new HashSet<string>(DefaultCommandButtons().Select(x=>x.Id));
// Ids must be non-empty and unique, and any id without the custom prefix must be a built-in. Names
// must be 1–24 characters with no control characters.
foreach(var item in items){if(item==null||string.IsNullOrEmpty(item.Id)||!ids.Add(item.Id)||(!IsCustomCommand(item)&&!builtins.Contains(item.Id)))return "按钮定义存在无效或重复项目。";if(string.IsNullOrWhiteSpace(item.Name)||item.Name.Length>24||item.Name.Any(char.IsControl))return "按钮名须为 1～24 个单行字符。";
// The payload is checked only for enabled custom entries; built-ins and disabled custom entries
// pass with any payload.
if(IsCustomCommand(item)&&item.Enabled&&(string.IsNullOrWhiteSpace(item.Payload)||item.Payload.Length>2048||item.Payload.Any(char.IsControl)))return "自定义发送内容须为不超过 2048 字符的非空单行文字。";}
return null;}
/// <summary>
/// The list is serialised to JSON, UTF-8 encoded and base64 wrapped, so it stores as one plain
/// string.
/// </summary>
string SerializeCommandButtonConfiguration(){return Convert.ToBase64String(Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(configuredCommandButtons)));}
/// <summary>
/// A blank string yields the defaults. Bad base64, bad JSON or a validation error falls through to
/// the catch, which installs the defaults and logs the error.
/// </summary>
void LoadCommandButtonConfiguration(string encoded){try{var loaded=string.IsNullOrWhiteSpace(encoded)?DefaultCommandButtons():new JavaScriptSerializer().Deserialize<List<StationCommandDefinition>>(Encoding.UTF8.GetString(Convert.FromBase64String(encoded)));
string error=ValidateCommandButtons(loaded);if(error!=null)throw new ArgumentException(error);configuredCommandButtons=CloneCommandButtons(loaded);RefreshConfiguredCommandButtons();}catch(Exception ex){configuredCommandButtons=DefaultCommandButtons();StationDiagnostics.RecordException("读取命令按钮配置",ex);RefreshConfiguredCommandButtons();}}
/// <summary>
/// The buttons array must hold at least six buttons, in the same order as ids.
/// </summary>
void BindCommandButtons(FlowLayoutPanel flow,Button[] buttons){serialCommandButtons=flow;flow.Name="ConfiguredCommandButtons";string[] ids={"get","set","colors","delete","zero","yaw"};
for(int i=0;i<ids.Length;i++)builtinCommandButtons[ids[i]]=buttons[i];RefreshConfiguredCommandButtons();}
void RefreshConfiguredCommandButtons(){if(serialCommandButtons==null||serialCommandButtons.IsDisposed)return;serialCommandButtons.SuspendLayout();try{serialCommandButtons.Controls.Clear();
// Generated buttons are removed from every tracking collection and disposed. Built-in buttons are
// only detached from the panel and reused.
foreach(Button old in generatedCommandButtons){parameterOperationButtons.Remove(old);baseFontSizes.Remove(old);buttonDesignFontSizes.Remove(old);buttonFitStates.Remove(old);old.Dispose();}generatedCommandButtons.Clear();
// Only enabled entries are shown. Each custom button captures its own entry and is named from the
// Id after the 7-character prefix. Width is the text width plus 38, clamped to 150..460; for
// example, an 80 px caption gives 150. A built-in id with no bound button is skipped.
foreach(var item in configuredCommandButtons.Where(x=>x.Enabled)){Button button;if(IsCustomCommand(item)){var selected=item;button=B(item.Name,delegate{SendConfiguredCommand(selected);});button.Name="CustomCommand_"+item.Id.Substring(7);generatedCommandButtons.Add(button);parameterOperationButtons.Add(button);}
else if(!builtinCommandButtons.TryGetValue(item.Id,out button))continue;button.Text=item.Name;button.Height=46;button.Width=Math.Max(150,Math.Min(460,TextRenderer.MeasureText(item.Name,button.Font).Width+38));button.Enabled=!parameterSendBusy;serialCommandButtons.Controls.Add(button);}
// After layout resumes, the relayout callback runs. The serial page's cached size and layout stamp
// are dropped, so the page is prepared again.
ApplyThemeToControl(serialCommandButtons,lightThemeActive);}finally{serialCommandButtons.ResumeLayout(true);}if(commandButtonsRelayout!=null)commandButtonsRelayout();Panel page;if(pages.TryGetValue("串口通讯",out page)){preparedPageSizes.Remove(page);visibleLayoutStamps.Remove(page);}}
/// <summary>
/// Sending is refused while a parameter send, connection attempt or reconnect is pending. The item
/// is re-validated on its own. The test sender hook, when set, takes the payload instead of the
/// board.
/// </summary>
void SendConfiguredCommand(StationCommandDefinition item){if(parameterSendBusy||connectionAttempting||reconnectScheduled){commandState.Text="命令通道正忙，请完成当前操作后再发送。";commandState.ForeColor=Color.Orange;return;}string error=ValidateCommandButtons(new List<StationCommandDefinition>{item});if(error!=null){commandState.Text=error;return;}if(commandButtonTestSender!=null){commandButtonTestSender(item.Payload);return;}SendBoardCommand(item.Payload);}
/// <summary>
/// Invalid input throws before any state changes. Valid input is copied, shown and persisted.
/// </summary>
void SaveConfiguredCommandButtons(List<StationCommandDefinition>items){string error=ValidateCommandButtons(items);if(error!=null)throw new ArgumentException(error);configuredCommandButtons=CloneCommandButtons(items);RefreshConfiguredCommandButtons();SaveNamingSettings();}
}}
