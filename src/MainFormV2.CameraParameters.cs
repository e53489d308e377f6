/*
 * Builds a modal dialog that shows each adjustable camera parameter as a row with a numeric editor
 * and an "auto" box. It writes the chosen values back through the camera session, restores
 * defaults in the editors, or re-reads the device without changing it. RefreshCameraEditors
 * matches editors to a freshly read parameter list by kind and property. A self-test method drives
 * the waveform, neural-network training and settings pages and the camera format dialog in both
 * themes. It records pass or fail checks, saves screenshots and writes a UTF-8 report to the given
 * directory.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

namespace WaterRocketGroundStation
{
    public partial class MainFormV2 : StationForm
    {
        void ShowModernCameraParameters()
        {
            // Without a camera session there is nothing to edit, so no dialog is shown.
            var session=cameraDirectShowSession; if(session==null)return;
            // Parameters are read once here; every editor row and the empty-state message come
            // from this one snapshot.
            var parameters=session.Parameters();
            using(var dialog=new StationForm{Text="摄像头画面参数",StartPosition=FormStartPosition.CenterParent,ClientSize=new Size(1220,780),MinimumSize=new Size(980,620),Font=new Font("Microsoft YaHei UI",11.5f)}){
                var table=new TableLayoutPanel{Dock=DockStyle.Top,AutoSize=true,ColumnCount=3,Padding=new Padding(20)};
                table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,180));table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,165));
                // Each tuple ties a parameter to its editor and auto box; the apply, restore and
                // read handlers all walk this list.
                var editors=new List<System.Tuple<CameraParameter,NumericUpDown,StationCheckBox>>();
                foreach(var parameter in parameters){
                    // RowCount++ yields the old count as the row index, so the first parameter
                    // lands in row 0 and the count becomes 1.
                    int row=table.RowCount++;table.RowStyles.Add(new RowStyle(SizeType.Absolute,58));
                    var label=L(parameter.Name,12,Color.White);label.Dock=DockStyle.Fill;label.TextAlign=ContentAlignment.MiddleLeft;
                    // The step is raised to at least 1, so a parameter reporting step 0 still gets
                    // arrows that move by 1.
                    var number=D((decimal)parameter.Value,(decimal)parameter.Minimum,(decimal)parameter.Maximum,Math.Max(1,(decimal)parameter.Step),0);number.Dock=DockStyle.Fill;number.Margin=new Padding(4,10,12,10);
                    // The box starts checked when bit 1 of CurrentFlags is set, and can only be
                    // toggled when bit 1 of Flags is set.
                    var automatic=new StationCheckBox{Text="自动",Checked=(parameter.CurrentFlags&1)!=0,Enabled=(parameter.Flags&1)!=0,Dock=DockStyle.Fill};
                    // The number is editable only while auto is off and bit 2 of Flags is set; the
                    // handler keeps that rule when the box changes.
                    number.Enabled=!automatic.Checked&&(parameter.Flags&2)!=0;automatic.CheckedChanged+=(s,e)=>number.Enabled=!automatic.Checked&&(parameter.Flags&2)!=0;
                    table.Controls.Add(label,0,row);table.Controls.Add(number,1,row);table.Controls.Add(automatic,2,row);editors.Add(System.Tuple.Create(parameter,number,automatic));
                }
                var host=new BufferedPanel{Dock=DockStyle.Fill,AutoScroll=true};host.Controls.Add(table);
                if(parameters.Count==0)host.Controls.Add(new BufferedLabel{Text="此驱动未提供可编辑的亮度、曝光、对焦等参数。可以打开驱动属性页检查设备自身支持的设置。",Dock=DockStyle.Fill,Padding=new Padding(28)});
                var readStatus=L("显示设备当前参数；应用参数前不会改变摄像头。",11.5f,MutedText);readStatus.Dock=DockStyle.Bottom;readStatus.Height=38;readStatus.Padding=new Padding(20,4,20,4);
                var buttons=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=128,FlowDirection=FlowDirection.RightToLeft,Padding=new Padding(20,10,20,10)};
                // Every row is sent, changed or not, with mode 1 when auto is checked and 2
                // otherwise; names of rows the session rejects are collected.
                var apply=B("应用参数",(s,e)=>{
                    var failed=new List<string>();
                    foreach(var item in editors) if(!session.SetParameter(item.Item1,(int)item.Item2.Value,item.Item3.Checked?1:2))failed.Add(item.Item1.Name);
                    // On any rejection the dialog stays open and lists the rejected names, so the
                    // user can adjust and retry.
                    if(failed.Count>0){ShowLargeMessage("参数未被驱动采用",string.Join("、",failed));return;}
                    dialog.DialogResult=DialogResult.OK;dialog.Close();
                });apply.Width=170;apply.Enabled=parameters.Count>0;
                var properties=B("驱动属性页",(s,e)=>{if(!session.ShowDriverProperties(dialog.Handle))ShowLargeMessage("驱动属性页","此摄像头驱动未提供属性页。");});properties.Width=190;
                var close=B("关闭",(s,e)=>dialog.Close());close.Width=130;
                // Only the editors change here, not the device, until Apply is pressed; a default
                // of 300 with a maximum of 255 shows as 255, and auto is checked wherever Flags
                // allows it.
                var restore=B("恢复默认/自动",(s,e)=>{foreach(var item in editors){item.Item2.Value=Math.Max(item.Item2.Minimum,Math.Min(item.Item2.Maximum,(decimal)item.Item1.Default));item.Item3.Checked=(item.Item1.Flags&1)!=0;}});restore.Width=210;restore.Enabled=parameters.Count>0;
                // Reads a new snapshot into the existing editors without writing to the camera;
                // the status line reports how many rows matched.
                var read=B("读取设备当前参数",(s,e)=>{int changed=RefreshCameraEditors(editors,session.Parameters());readStatus.Text="已读取 "+changed+" 项当前值，未更改设备。Windows“相机”的专有效果不在此列表中。";});read.Width=225;read.Enabled=parameters.Count>0;
                var windows=B("Windows 摄像头设置",(s,e)=>{
                    // Builds below 22000 get a message instead of the settings page, and nothing
                    // is launched.
                    if(Environment.OSVersion.Version.Build<22000){ShowLargeMessage("Windows 摄像头设置","此系统没有 Windows 11 的设备默认设置页，请使用驱动属性页。关闭 Windows“相机”后可重新连接并读取设备当前参数。");return;}
                    // A failed launch is logged to diagnostics and its message shown, and the
                    // dialog stays open.
                    try{System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("ms-settings:camera"){UseShellExecute=true});}catch(Exception ex){StationDiagnostics.RecordException("打开Windows摄像头设置",ex);ShowLargeMessage("Windows 摄像头设置",ex.Message);}
                });windows.Width=250;
                // With right-to-left flow, the first button added, Apply, ends up at the far
                // right.
                buttons.Controls.Add(apply);buttons.Controls.Add(restore);buttons.Controls.Add(read);buttons.Controls.Add(windows);buttons.Controls.Add(properties);buttons.Controls.Add(close);
                // Assigning CancelButton makes Escape act like the Close button.
                dialog.Controls.Add(host);dialog.Controls.Add(readStatus);dialog.Controls.Add(buttons);dialog.CancelButton=close;
                dialog.BackColor=lightThemeActive?ThemePalette.PageBgSmoothLight:ThemePalette.PageBgSmoothDark;dialog.ForeColor=lightThemeActive?ThemePalette.TextOnLight:Color.White;
                // ShowDialog blocks until the dialog closes; the using block then disposes it
                // along with its controls.
                ApplyThemeToControl(dialog,lightThemeActive);dialog.ShowDialog(this);
            }
        }
        /// <summary>
        /// Keys join the kind and the property, so a camera-control property 3 ("camera:3") and a
        /// video property 3 ("video:3") stay distinct. ToDictionary throws if the current list
        /// holds the same key twice. Returns how many editors received a fresh value.
        /// </summary>
        internal static int RefreshCameraEditors(IEnumerable<System.Tuple<CameraParameter,NumericUpDown,StationCheckBox>> editors,IEnumerable<CameraParameter> current)
        {
            var values=current.ToDictionary(parameter=>(parameter.CameraControl?"camera:":"video:")+parameter.Property);int changed=0;
            foreach(var item in editors)
            {
                CameraParameter fresh;
                if(!values.TryGetValue((item.Item1.CameraControl?"camera:":"video:")+item.Item1.Property,out fresh))
                {
                    // A row the device no longer reports is frozen: both its editor and its auto
                    // box are disabled.
                    item.Item2.Enabled=item.Item3.Enabled=false;continue;
                }
                // The device value is clamped to the editor's range, because assigning a value
                // outside it would throw.
                item.Item2.Value=Math.Max(item.Item2.Minimum,Math.Min(item.Item2.Maximum,(decimal)fresh.Value));
                // Enabled states follow the fresh flags with the same rules used when the row was
                // built.
                item.Item3.Checked=(fresh.CurrentFlags&1)!=0;item.Item3.Enabled=(fresh.Flags&1)!=0;item.Item2.Enabled=!item.Item3.Checked&&(fresh.Flags&2)!=0;changed++;
            }
            return changed;
        }
        /// <summary>
        /// Returns true only when every check passes and no exception escapes; the report file is
        /// written in either case.
        /// </summary>
        internal bool V13612InteractionSelfTest(string directory)
        {
            // check records "name=result" and turns valid false on any failed check.
            Directory.CreateDirectory(directory);var report=new List<string>();bool valid=true;Action<string,bool> check=(name,ok)=>{report.Add(name+"="+ok);if(!ok)valid=false;};
            ShowNeuralTestWindow(Handle,4);
            FinishPageTransitions();
            // A fixed client size keeps screenshots comparable, and the pages are created before
            // they are shown.
            ClientSize=new Size(1900,1080);EnsurePage("数据波形");EnsurePage("程序设置");EnsurePage("神经网络训练");
            try{
                ShowPage("数据波形",true);waveMode.SelectedIndex=2;
                // One wave carries only update mask 1 and the other only mask 2. The chart must
                // show a missing-data hint for the first while the second's zero samples still
                // count as data.
                teeComparisonWaves.Clear();var absent=new TeeComparisonWave{Name="只有角度",Quantity=1};var zero=new TeeComparisonWave{Name="真实零角速度",Quantity=1};
                for(int i=0;i<100;i++){absent.Samples.Add(new Sample{T=i*.01,UpdatedMask=1});zero.Samples.Add(new Sample{T=i*.01,UpdatedMask=2});}
                teeComparisonWaves.Add(absent);teeComparisonWaves.Add(zero);RefreshMultiTeeFileList(0);RebuildMultiTeeChart();Application.DoEvents();
                check("missingQuantityShowsHintAndRealZeroRemainsData",waveChart.Titles.Any(t=>t.Name.StartsWith("MultiTeeMissing_"))&&!waveChart.Titles.Any(t=>t.Name.StartsWith("MultiTeeNoCurve_")));
                CaptureValidationFrame(pages["数据波形"],Path.Combine(directory,"missing-wave.png"));
                // Removing file 0, the angle-only wave, must also remove its hint.
                RemoveMultiTeeWithoutRebuildingOthers(0);RelayoutMultiTeeChartElements();
                check("removingFileRemovesItsHint",!waveChart.Titles.Any(t=>t.Name.StartsWith("MultiTeeMissing_")));
                // Hiding every curve of quantity 1 on the remaining wave is a display choice and
                // must not be reported as missing data.
                for(int d=0;d<zero.VisibleCurves[1].Length;d++)zero.VisibleCurves[1][d]=false;RebuildMultiTeeChart();
                check("uncheckedCurvesDoNotMeanMissingData",!waveChart.Titles.Any(t=>t.Name.StartsWith("MultiTeeMissing_")));
                ShowPage("神经网络训练",true);var tabs=AllControls(pages["神经网络训练"]).OfType<TabControl>().First();tabs.SelectedIndex=0;FinishPageTransitions();
                nnCurrentSession=new NnSessionInfo();nnInputList.Items.Clear();
                for(int i=0;i<100;i++)nnInputList.Items.Add(new NnTrainColumnItem{Name="x"+i,Display="长参数测试 "+i});
                // Scrolls 15 rows plus 7 pixels so that clicks land on partly shown rows; with an
                // item height of 30 the offset is 457.
                var list=(StationCheckedListBox)nnInputList;StationScrollReplacement.SynchronizeVisible(list);int itemHeight=Math.Max(list.ItemHeight,list.Font.Height+10);list.PixelOffset=itemHeight*15+7;list.ScrollOffset=9;list.Refresh();Application.DoEvents();int beforeOffset=list.PixelOffset;bool stable=true;
                for(int step=0;step<60;step++)
                {
                    // y cycles through five rows and the clicked index comes from y plus the pixel
                    // offset: for height 30 and offset 457, step 0 gives y=20 and index
                    // (20+457)/30=15.
                    int y=20+(step%5)*itemHeight;int index=(y+list.PixelOffset)/itemHeight;bool before=list.GetItemChecked(index);
                    // Sends a left-button down and up pair with the left-button flag set; lParam
                    // packs y in the high word and x=14 in the low word.
                    SendMessage(list.Handle,0x0201,new IntPtr(1),new IntPtr((y<<16)|14));SendMessage(list.Handle,0x0202,IntPtr.Zero,new IntPtr((y<<16)|14));Application.DoEvents();
                    // Each click must flip the item and leave both scroll offsets untouched; &=
                    // keeps one failure for the whole loop.
                    stable&=list.GetItemChecked(index)!=before&&list.PixelOffset==beforeOffset&&list.ScrollOffset==9;
                }
                check("sixtyMouseChecksKeepPixelViewportAndFinalState",stable);
                CaptureValidationFrame(pages["神经网络训练"],Path.Combine(directory,"checked-parameters.png"));
                // Every settings check runs in dark and then light theme, with the theme value
                // appended to its name.
                foreach(var lightTheme in new[]{false,true})
                {
                    ApplyTheme(lightTheme);ShowPage("程序设置",true);var categories=AllControls(pages["程序设置"]).OfType<TabControl>().First(t=>t.Name=="SettingsCategories");categories.SelectedIndex=0;FinishPageTransitions();Application.DoEvents();
                    var titleMeasure=TextRenderer.MeasureText(startupAnimationBox.Text,startupAnimationBox.Font);
                    // The caption must fit its measured text plus the glyph and 26 pixels of
                    // spacing.
                    check("startupCaptionFits"+lightTheme,startupAnimationBox.Width>=titleMeasure.Width+((StationCheckBox)startupAnimationBox).GlyphSize+26&&startupAnimationBox.Height>=titleMeasure.Height);
                    CaptureValidationFrame(pages["程序设置"],Path.Combine(directory,"settings-common-"+lightTheme+".png"));
                    categories.SelectedIndex=1;FinishPageTransitions();Application.DoEvents();
                    var rows=AllControls(categories).OfType<TableLayoutPanel>().First(t=>t.Name=="SettingsComputationRows");
                    check("computationRowsHaveSpacing"+lightTheme,rows.RowStyles.Cast<RowStyle>().All(r=>r.Height>=78));
                    check("alertsUseSettingsButtonAppearance"+lightTheme,Convert.ToString(alertsEnabledBox.Tag)=="settings-button"&&Convert.ToString(alertSoundEnabledBox.Tag)=="settings-button"&&alertsEnabledBox.Appearance==Appearance.Button);
                    CaptureValidationFrame(pages["程序设置"],Path.Combine(directory,"settings-computation-"+lightTheme+".png"));
                    categories.SelectedIndex=2;FinishPageTransitions();Application.DoEvents();
                    var users=AllControls(categories).OfType<TableLayoutPanel>().First(t=>t.Name=="UserDataSettingsGrid");
                    var userLabels=users.Controls.OfType<Label>().Where(l=>l.Text.EndsWith("：")).ToArray();
                    // Records label sizes and row heights for inspection only; this line does not
                    // affect the result.
                    report.Add("userdataDetails"+lightTheme+"="+string.Join(";",userLabels.Select(l=>l.Text+":"+l.Font.Size+":"+l.Width+":"+TextRenderer.MeasureText(l.Text,l.Font).Width))+";rows="+string.Join(",",users.RowStyles.Cast<RowStyle>().Select(r=>r.Height.ToString())));
                    check("userDataRowsHaveRoomAndHeadingsUniform"+lightTheme,users.RowStyles.Cast<RowStyle>().Skip(1).All(r=>r.Height>=47)&&userLabels.Select(l=>l.Font.Size).Distinct().Count()==1&&userLabels.All(l=>TextRenderer.MeasureText(l.Text,l.Font).Width<=l.Width)&&userDataNames.All(box=>box.Top>=5&&box.Bottom<=box.Parent.ClientSize.Height-5));
                    CaptureValidationFrame(pages["程序设置"],Path.Combine(directory,"settings-userdata-"+lightTheme+".png"));
                    var sample=new[]{new CameraFormat{Width=1920,Height=1080,Fps=30}};
                    using(var dialog=CreateCameraFormatDialog(sample,null,format=>{}))
                    {
                        dialog.Show(this);Application.DoEvents();
                        // Background brightness above 0.5 must match the light theme, and every
                        // label needs a foreground-to-background brightness gap above 0.25.
                        check("cameraDialogThemeAndReadableText"+lightTheme,dialog.BackColor.GetBrightness()>.5==lightTheme&&dialog.Controls.OfType<Label>().All(l=>Math.Abs(l.ForeColor.GetBrightness()-l.BackColor.GetBrightness())>.25f));
                        CaptureValidationFrame(dialog,Path.Combine(directory,"camera-format-"+lightTheme+".png"));dialog.Close();
                    }
                }
            }catch(Exception ex){valid=false;report.Add(ex.ToString());}
            // The final line sums up all checks, including a failure caused by an exception.
            report.Add("overall="+valid);
            File.WriteAllLines(Path.Combine(directory,"v13612-interaction-self-test.txt"),report,Encoding.UTF8);
            return valid;
        }
    }
}
