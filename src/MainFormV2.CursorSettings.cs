/*
 * Provides two appearance editors for the main form: a modal dialog that batch-edits the colour
 * and dash style of the displayed wave curves, and a row of buttons that import or reset custom
 * mouse cursors. The curve dialog works on a copy of waveAppearances. That copy is written back
 * only when the user saves, and the old contents are restored if saving throws. After a successful
 * save, every string-tagged chart series is repainted from waveDefaults. Cursor import copies a
 * scheme's cursors into a new local folder, loads the rewritten scheme and persists its path,
 * falling back to the previous scheme if any step fails.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Drawing2D;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Web.Script.Serialization;
using System.Runtime.InteropServices;
using System.Windows.Forms.DataVisualization.Charting;
using System.Net.NetworkInformation;
using System.Linq;

namespace WaterRocketGroundStation
{
    public partial class MainFormV2 : StationForm
    {
        /// <summary>
        /// Returns early with a message when the catalog is empty, because the code below reads
        /// curves[0]. Grid row i always describes curves[i], and selectedKeys, refresh and the
        /// double-click handler all rely on that index match.
        /// </summary>
        private void EditWaveAppearance(object sender,EventArgs e){
            var curves=WaveAppearanceCatalog();if(curves.Count==0){ShowLargeMessage("曲线样式","请先选择要显示的波形通道。");return;}

            using(StationForm dialog=new StationForm()){

                dialog.Text="曲线颜色与样式";dialog.ClientSize=new Size(1020,680);dialog.MinimumSize=new Size(960,620);dialog.StartPosition=FormStartPosition.CenterParent;dialog.Font=new Font("Microsoft YaHei UI",11F);
                // Staging writes only into this copy, so closing with Cancel leaves
                // waveAppearances untouched.
                var pending=new Dictionary<string,WaveAppearance>(waveAppearances);
                var grid=new DataGridView{Dock=DockStyle.Fill,ReadOnly=true,MultiSelect=true,SelectionMode=DataGridViewSelectionMode.FullRowSelect,AllowUserToAddRows=false,AllowUserToDeleteRows=false,AllowUserToResizeRows=false,RowHeadersVisible=false,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill,BackgroundColor=bg};grid.RowTemplate.Height=42;grid.ColumnHeadersHeight=44;
                // Sorting is disabled because a re-sorted grid would break the row-index to
                // curves-index mapping.
                grid.Columns.Add("Curve","物理量 / 通道");grid.Columns.Add("Style","当前线型");grid.Columns[0].FillWeight=72;grid.Columns[1].FillWeight=28;foreach(DataGridViewColumn c in grid.Columns)c.SortMode=DataGridViewColumnSortMode.NotSortable;
                // Parallel arrays: names[i] is the label for styles[i], and the combo box index is
                // used directly as an index into styles.
                var names=new[]{"实线","虚线","点线","点划线","双点划线"};var styles=new[]{ChartDashStyle.Solid,ChartDashStyle.Dash,ChartDashStyle.Dot,ChartDashStyle.DashDot,ChartDashStyle.DashDotDot};
                // A key is the channel id, optionally followed by a tab and a file path. For
                // example, "Alt\tC:\logs\run.csv" with legend "高度" shows as "run.csv · 高度", and
                // "Mag X" shows as "磁力计 X".
                foreach(var group in curves){var id=group.Key.Split('\t');string display=id[0].StartsWith("PWM ",StringComparison.Ordinal)?id[0]:id[0].StartsWith("Mag ",StringComparison.Ordinal)?"磁力计 "+id[0].Substring(4):String.IsNullOrEmpty(group.First().LegendText)?id[0]:group.First().LegendText;grid.Rows.Add(id.Length>1?Path.GetFileName(id[1])+" · "+display:display,"");}
                Color selected=curves[0].First().Color;
                // IndexOf returns -1 for a dash style not in the list; Math.Max clamps that to 0,
                // which selects solid.
                var dash=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Dock=DockStyle.Fill};dash.Items.AddRange(names);dash.SelectedIndex=Math.Max(0,Array.IndexOf(styles,curves[0].First().BorderDashStyle));
                var useColor=new StationCheckBox{Text="应用颜色",Checked=true,AutoSize=false,Dock=DockStyle.Fill,Margin=new Padding(0),TextAlign=ContentAlignment.MiddleLeft};
                var useDash=new StationCheckBox{Text="应用样式",Checked=true,AutoSize=false,Dock=DockStyle.Fill,Margin=new Padding(0),TextAlign=ContentAlignment.MiddleLeft};
                var selection=L("选择曲线",12F,cyan);
                // The combo index is cast straight to DashStyle, whose values Solid, Dash, Dot,
                // DashDot and DashDotDot are 0–4 in the same order. The last point's x is at least
                // 160, so the sample line reaches close to the right edge even when the panel is
                // narrow.
                var preview=new Panel{Dock=DockStyle.Fill};preview.Paint+=(o,paint)=>{paint.Graphics.SmoothingMode=SmoothingMode.AntiAlias;using(var pen=new Pen(selected,3F)){pen.DashStyle=(DashStyle)Math.Max(0,dash.SelectedIndex);paint.Graphics.DrawLines(pen,new[]{new Point(16,46),new Point(70,20),new Point(140,60),new Point(Math.Max(160,preview.Width-16),30)});}};dash.SelectedIndexChanged+=(o,args)=>preview.Invalidate();
                Func<string[]> selectedKeys=()=>grid.SelectedRows.Cast<DataGridViewRow>().Select(row=>curves[row.Index].Key).ToArray();
                // Each row shows the pending value, or the waveDefaults entry when the key is not
                // pending. The style text is drawn in the curve's colour, and an unknown dash
                // falls back to the first label.
                Action refresh=()=>{for(int i=0;i<curves.Count;i++){WaveAppearance v;if(!pending.TryGetValue(curves[i].Key,out v))v=waveDefaults[curves[i].Key];int d=Array.IndexOf(styles,v.Dash);grid.Rows[i].Cells[1].Value=names[Math.Max(0,d)];grid.Rows[i].Cells[1].Style.ForeColor=v.Color;}selection.Text="已选 "+grid.SelectedRows.Count+" / "+curves.Count+" 条曲线";};
                // Double-clicking loads that row's appearance into the editor without staging it.
                // A RowIndex below 0 means the header was clicked.
                grid.SelectionChanged+=(o,args)=>{selection.Text="已选 "+grid.SelectedRows.Count+" / "+curves.Count+" 条曲线";};grid.CellDoubleClick+=(o,args)=>{if(args.RowIndex<0)return;WaveAppearance v;if(!pending.TryGetValue(curves[args.RowIndex].Key,out v))v=waveDefaults[curves[args.RowIndex].Key];selected=v.Color;dash.SelectedIndex=Math.Max(0,Array.IndexOf(styles,v.Dash));preview.Invalidate();};
                var pick=B("选择颜色",(o,args)=>{using(var pickColor=new ColorDialog{Color=selected,FullOpen=true}){if(pickColor.ShowDialog(dialog)==DialogResult.OK){selected=pickColor.Color;preview.Invalidate();}}});
                // An unchecked attribute is passed as null, while reset passes null for both
                // attributes and true as the final argument. In both cases refresh then redraws
                // the grid from pending.
                var stage=B("应用到选中曲线",(o,args)=>{StageWaveAppearanceBatch(pending,selectedKeys(),useColor.Checked?new Color?(selected):null,useDash.Checked?new ChartDashStyle?(styles[dash.SelectedIndex]):null,false);refresh();});
                var reset=B("恢复选中曲线",(o,args)=>{StageWaveAppearanceBatch(pending,selectedKeys(),null,null,true);refresh();});
                // Apply needs at least one selected row and at least one checked attribute; reset
                // needs only a selection.
                Action updateActions=()=>{stage.Enabled=grid.SelectedRows.Count>0&&(useColor.Checked||useDash.Checked);reset.Enabled=grid.SelectedRows.Count>0;};
                grid.SelectionChanged+=(o,args)=>updateActions();useColor.CheckedChanged+=(o,args)=>updateActions();useDash.CheckedChanged+=(o,args)=>updateActions();
                var style=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=9,Padding=new Padding(16,0,0,0)};
                // Nine fixed heights, one for each control placed in rows 0–8 below.
                foreach(int h in new[]{36,44,48,44,44,62,54,54,66})style.RowStyles.Add(new RowStyle(SizeType.Absolute,h));
                style.Controls.Add(selection,0,0);style.Controls.Add(useColor,0,1);style.Controls.Add(pick,0,2);style.Controls.Add(useDash,0,3);style.Controls.Add(dash,0,4);style.Controls.Add(preview,0,5);style.Controls.Add(stage,0,6);style.Controls.Add(reset,0,7);foreach(var button in new[]{pick,stage,reset}){button.Dock=DockStyle.Fill;}var tip=L("Ctrl 追加、Shift 连选。\n先应用到选中曲线，再保存。\n双击读取样式；取消放弃修改。",10F,ThemePalette.MutedDark);tip.AutoSize=false;tip.Dock=DockStyle.Fill;style.Controls.Add(tip,0,8);
                var work=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2};work.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,62F));work.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,38F));work.Controls.Add(grid,0,0);work.Controls.Add(style,1,0);
                // Invert toggles every row's selection individually.
                var selectionTools=new FlowLayoutPanel{Dock=DockStyle.Fill,WrapContents=false};selectionTools.Controls.Add(B("全选",(o,args)=>grid.SelectAll()));selectionTools.Controls.Add(B("反选",(o,args)=>{foreach(DataGridViewRow row in grid.Rows)row.Selected=!row.Selected;}));selectionTools.Controls.Add(B("清空选择",(o,args)=>grid.ClearSelection()));selectionTools.Controls[0].Width=110;selectionTools.Controls[1].Width=110;selectionTools.Controls[2].Width=160;
                // On a save exception, waveAppearances is refilled from the snapshot and the
                // dialog stays open. On success, each string-tagged series is reset to
                // waveDefaults[tag] before ApplyWaveAppearance runs, and then rendering density
                // and the chart are refreshed.
                var actions=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.RightToLeft,WrapContents=false};var save=B("保存设置",(o,args)=>{var old=new Dictionary<string,WaveAppearance>(waveAppearances);try{waveAppearances.Clear();foreach(var item in pending)waveAppearances[item.Key]=item.Value;SaveAppearanceSettings();}catch(Exception error){waveAppearances.Clear();foreach(var item in old)waveAppearances[item.Key]=item.Value;ShowLargeMessage("保存失败",error.Message);return;}foreach(Series series in waveChart.Series)if(series.Tag is string){var value=waveDefaults[(string)series.Tag];series.Color=value.Color;series.BorderDashStyle=value.Dash;ApplyWaveAppearance(series,(string)series.Tag);}UpdateWaveRenderingDensity(WaveMaximumPointCount());waveChart.Invalidate();dialog.DialogResult=DialogResult.OK;});
                var discard=B("取消",(o,args)=>dialog.DialogResult=DialogResult.Cancel);save.Width=160;discard.Width=120;actions.Controls.Add(save);actions.Controls.Add(discard);
                var shell=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(20),ColumnCount=1,RowCount=3};shell.RowStyles.Add(new RowStyle(SizeType.Absolute,58));shell.RowStyles.Add(new RowStyle(SizeType.Percent,100));shell.RowStyles.Add(new RowStyle(SizeType.Absolute,62));shell.Controls.Add(selectionTools,0,0);shell.Controls.Add(work,0,1);shell.Controls.Add(actions,0,2);
                // refresh and updateActions run once so the grid text and button states are
                // correct before the dialog first appears.
                dialog.Controls.Add(shell);dialog.CancelButton=discard;ApplyThemeToControl(dialog,lightThemeActive);refresh();updateActions();
                // With the test flag set, BeginInvoke defers the capture until the Shown handler
                // has returned. The capture saves a theme-specific screenshot under the
                // application's output folder and closes the dialog as cancelled.
                if(waveAppearancePreviewForTest)dialog.Shown+=delegate{dialog.BeginInvoke((MethodInvoker)delegate{using(var image=new Bitmap(dialog.Width,dialog.Height)){dialog.DrawToBitmap(image,new Rectangle(Point.Empty,image.Size));image.Save(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"output","v1.36-validation",lightThemeActive?"curve-batch-light.png":"curve-batch-dark.png"));}dialog.DialogResult=DialogResult.Cancel;});};dialog.ShowDialog(this);
            }
        }
        /// <summary>
        /// Returns a wrapping panel holding the import, reset and help buttons.
        /// </summary>
        private Control CursorSettingsControls(){
            var panel=new FlowLayoutPanel{Dock=DockStyle.Fill,WrapContents=true};
            var importButton=B("鼠标样式导入",ImportCursorScheme);importButton.Width=180;
            // The path is cleared and saved first. If saving fails, the old path is restored and
            // the active cursors are left as they were. Only after a successful save are the
            // imported cursors cleared and the theme reapplied.
            var resetButton=B("恢复默认鼠标",(o,args)=>{var old=cursorSchemePath;cursorSchemePath="";try{SaveAppearanceSettings();}catch(Exception error){cursorSchemePath=old;ShowLargeMessage("保存失败",error.Message);return;}ImportedStationCursors.Active.Clear();ApplyTheme(lightThemeActive);});resetButton.Width=180;
            var helpButton=B("导入格式说明",(o,args)=>ShowLargeMessage("鼠标样式导入","• .cur：同一个箭头在深浅主题共用。\r\n• .wrcursor：导入一次，按当前主题自动选取对应CUR。\r\n• 可加 Scale=1.25 放大25%，支持0.75～3，默认1。\r\n• 方案首行 WRGS-CURSOR 1，随后填写 DarkArrow=深色.cur 与 LightArrow=浅色.cur。两份CUR与方案放在同一文件夹，使用相对路径。\r\n• 程序保存本地副本，原文件移走后仍可使用。\r\n• 可选 LightHand/DarkHand、LightIBeam/DarkIBeam；未提供Hand时按钮沿用导入箭头；文本光标默认不变，缩放、平移和等待不变。\r\n• 点击“恢复默认鼠标”恢复随主题适配的默认光标。"));helpButton.Width=175;
            panel.Controls.Add(importButton);panel.Controls.Add(resetButton);panel.Controls.Add(helpButton);return panel;
        }
        /// <summary>
        /// Any exception restores the previous path and reloads that scheme, or clears the active
        /// cursors when there is none or it fails to load. The exception is then rethrown to the
        /// caller.
        /// </summary>
        private void ImportCursorFile(string path){
            // Kept so the catch block can roll back to the scheme that was active before the
            // import.
            var old=cursorSchemePath;
            // A fresh GUID folder beside namingConfigPath keeps every import's copies separate.
            // Each cursor is saved as Key.cur and referenced by that relative name, so the copy
            // still works after the source files move. The scale is written with the invariant
            // culture, giving "1.25" rather than "1,25". The scheme is loaded before
            // cursorSchemePath is assigned and saved.
            try{var schemePaths=ImportedStationCursors.ReadScheme(path);var directory=Path.GetDirectoryName(namingConfigPath);string folder=Path.Combine(directory,"鼠标样式",Guid.NewGuid().ToString("N"));Directory.CreateDirectory(folder);foreach(var item in schemePaths)File.Copy(item.Value,Path.Combine(folder,item.Key+".cur"));string saved=Path.Combine(folder,"style.wrcursor");File.WriteAllLines(saved,new[]{"WRGS-CURSOR 1","Scale="+ImportedStationCursors.ReadScale(path).ToString(CultureInfo.InvariantCulture)}.Concat(schemePaths.Select(item=>item.Key+"="+item.Key+".cur")),new UTF8Encoding(false));ImportedStationCursors.Load(saved);cursorSchemePath=saved;SaveAppearanceSettings();ApplyTheme(lightThemeActive);}
            catch{cursorSchemePath=old;if(String.IsNullOrEmpty(old))ImportedStationCursors.Active.Clear();else{try{ImportedStationCursors.Load(old);}catch{ImportedStationCursors.Active.Clear();}}ApplyTheme(lightThemeActive);throw;}
        }
        /// <summary>
        /// The dialog filters to .cur and .wrcursor files. The success notice depends on the chosen
        /// file's extension, and any import error is shown as a message instead of propagating.
        /// </summary>
        private void ImportCursorScheme(object sender,EventArgs e){using(var dialog=new OpenFileDialog{Title="鼠标样式导入",Filter="光标或主题方案 (*.cur;*.wrcursor)|*.cur;*.wrcursor|主题光标方案 (*.wrcursor)|*.wrcursor|单个光标 (*.cur)|*.cur"})if(dialog.ShowDialog(this)==DialogResult.OK)try{ImportCursorFile(dialog.FileName);ShowSuccessNotice(Path.GetExtension(dialog.FileName).Equals(".cur",StringComparison.OrdinalIgnoreCase)?"箭头已导入；深浅主题共用当前CUR。":"主题光标方案已导入；深浅主题会自动使用对应配色。");}catch(Exception error){ShowLargeMessage("鼠标样式导入失败",error.Message);}}
    }
}
