/*
 * Adds a checkbox column for choosing parameters to grids in two dialogs: board parameter import
 * and batch editing of the file naming format. AddParameterSelectionColumn inserts and
 * custom-paints the "Use" column. ChangeParameterSelection and SelectedImportNames set and read
 * that column. For import, ConfigureParameterImportSelection adds the selection buttons and a live
 * count, and blocks OK while nothing is checked; KeepSelectedImportParameters then trims the list,
 * and ApplySelectedParameterOrder moves the matching board rows. The naming editor copies the
 * board parameter rows, pre-checks those already in namingTemplate, and builds a template from the
 * checked rows until the user types in the template box.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

namespace WaterRocketGroundStation
{
    public partial class MainFormV2 : StationForm
    {
        private void ApplySuccessNoticeTheme()
        {
            // The toast and its text label both get ToastBg as background, and the text is drawn
            // white.
            smoothToast.BackColor=ToastBg; smoothToastText.BackColor=ToastBg; smoothToastText.ForeColor=Color.White;
        }
        private void AddParameterSelectionColumn(DataGridView grid,string heading)
        {
            // The grid is made editable but every existing column is locked, so only the checkbox
            // column inserted next can be edited.
            grid.ReadOnly=false;foreach(DataGridViewColumn c in grid.Columns)c.ReadOnly=true;
            // The column is named "Use", the key every other method here looks up; it is fixed at
            // 72 pixels and cannot be sorted.
            grid.Columns.Insert(0,new DataGridViewCheckBoxColumn{Name="Use",HeaderText=heading,Width=72,MinimumWidth=72,AutoSizeMode=DataGridViewAutoSizeColumnMode.None,SortMode=DataGridViewColumnSortMode.NotSortable});
            // Every existing row starts checked. RowTemplate gives rows added later the same
            // 42-pixel minimum height.
            grid.RowTemplate.Height=42;foreach(DataGridViewRow r in grid.Rows)
            {r.Cells["Use"].Value=true;r.Height=Math.Max(42,r.Height);}
            // A checkbox edit normally stays uncommitted until the cell loses focus. Committing on
            // the dirty-state change makes CellValueChanged fire on the click itself, and the
            // refresh handlers depend on that.
            grid.CurrentCellDirtyStateChanged+=(s,e)=>{if(grid.IsCurrentCellDirty&&grid.CurrentCell is DataGridViewCheckBoxCell)grid.CommitEdit(DataGridViewDataErrorContexts.Commit);};
            grid.CellPainting+=(s,e)=>
            {
                // Header cells (row index -1) and all other columns keep the default painting.
                if(e.RowIndex<0||e.ColumnIndex!=grid.Columns["Use"].Index)return;
                // Paints the background, border and selection but not the content, so the stock
                // checkbox is not drawn under the custom glyph.
                e.Paint(e.ClipBounds,DataGridViewPaintParts.Background|DataGridViewPaintParts.Border|DataGridViewPaintParts.SelectionBackground);
                // The glyph follows the font height, clamped to 16–22 pixels. A font height of 19
                // gives 19; a height of 12 gives 16.
                int size=Math.Max(16,Math.Min(22,grid.Font.Height));
                // Centres the glyph in the cell: a 72×42 cell with size 20 puts it 26 pixels from
                // the left and 11 from the top.
                var r=new Rectangle(e.CellBounds.Left+(e.CellBounds.Width-size)/2,e.CellBounds.Top+(e.CellBounds.Height-size)/2,size,size);
                // A null cell value is drawn unchecked. Setting Handled stops the grid from
                // painting over the glyph.
                StationCheckGlyph.Draw(e.Graphics,r,Convert.ToBoolean(e.Value??false),e.CellStyle.BackColor,true);e.Handled=true;
            };
        }

        /// <summary>
        /// Mode 2 inverts each row, mode 1 checks all, and any other mode clears all. EndEdit first
        /// commits a pending checkbox edit so it cannot overwrite the new values.
        /// </summary>
        private void ChangeParameterSelection(DataGridView grid,int mode)
        {
            grid.EndEdit();
            foreach(DataGridViewRow r in grid.Rows)
                r.Cells["Use"].Value=mode==2?!Convert.ToBoolean(r.Cells["Use"].Value??false):mode==1;
        }

        private HashSet<string> SelectedImportNames(DataGridView grid)
        {
            // Names are compared ignoring case, so names differing only in case count as one
            // entry.
            return new HashSet<string>(grid.Rows.Cast<DataGridViewRow>()
                .Where(r=>Convert.ToBoolean(r.Cells["Use"].Value??false))
                .Select(r=>Convert.ToString(r.Cells["Name"].Value)),StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Any parameter whose name is not checked is dropped, including one with no row in the
        /// grid. With nothing checked, the list ends empty.
        /// </summary>
        private void KeepSelectedImportParameters(List<ImportedBoardParameter> parameters,DataGridView grid)
        {
            grid.EndEdit();
            HashSet<string> selected=SelectedImportNames(grid);
            parameters.RemoveAll(p=>!selected.Contains(p.Name));
        }

        private void ApplySelectedParameterOrder(List<ImportedBoardParameter> parameters)
        {
            // present holds the board rows for the imported parameters, in import order; imported
            // names with no board row are skipped.
            var present=parameters.Select(p=>FindBoardParameterRow(p.Name)).Where(r=>r!=null).ToList();
            var presentNames=new HashSet<string>(parameters.Select(p=>p.Name),StringComparer.OrdinalIgnoreCase);
            // bottomParameters entries that were not imported are captured before the reorder and
            // added again after it.
            string[] missing=bottomParameters.Where(n=>!presentNames.Contains(n)).ToArray();
            var inserting=new HashSet<DataGridViewRow>(present);
            var rows=boardParameterGrid.Rows.Cast<DataGridViewRow>().ToList();
            int next=0;
            // Each slot that held an imported row gets the next row from present, so rows that
            // were not imported keep their positions. Example: grid A,B,C,D with import order D,B
            // fills slots 1 and 3 to give A,D,C,B.
            for(int i=0;i<rows.Count;i++)
                if(inserting.Contains(rows[i]))rows[i]=present[next++];
            ApplyParameterOrder(rows.Select(r=>Convert.ToString(r.Cells["Parameter"].Value)).ToArray());
            foreach(string name in missing)bottomParameters.Add(name);
        }

        private void ConfigureParameterImportSelection(Form dialog,DataGridView grid,FlowLayoutPanel actions,Button apply,Label note)
        {
            grid.Name="ParameterImportSelection";
            AddParameterSelectionColumn(grid,"导入");
            // Apply starts enabled only when the grid has rows; refresh then ties it to the
            // checked count.
            apply.Text="导入勾选项";apply.Width=170;apply.Enabled=grid.Rows.Count>0;
            string explanation="仅导入勾选项的数值、类型、说明和颜色，不自动发送。未勾选项保留。";
            // Shows the count as "checked / total" followed by the fixed explanation text.
            Action refresh=()=>
            {int n=SelectedImportNames(grid).Count;apply.Enabled=n>0;note.Text="已选 "+n+" / "+grid.Rows.Count+" 项。"+explanation;};
            // The numbers are ChangeParameterSelection modes: 2 inverts, 0 clears, 1 checks all.
            foreach(var item in new[]{Tuple.Create("反选",2),Tuple.Create("取消全选",0),Tuple.Create("全选",1)})
            {
                int mode=item.Item2;Button b=B(item.Item1,(s,e)=>{ChangeParameterSelection(grid,mode);refresh();});
                b.Width=155;actions.Controls.Add(b);
            }
            // Only changes in the "Use" column update the count.
            grid.CellValueChanged+=(s,e)=>{if(e.RowIndex>=0&&e.ColumnIndex==grid.Columns["Use"].Index)refresh();};
            // Closing with OK while nothing is checked is cancelled. DialogResult is reset to None
            // so the dialog stays open instead of reporting OK.
            dialog.FormClosing+=(s,e)=>{if(dialog.DialogResult==DialogResult.OK&&SelectedImportNames(grid).Count==0){e.Cancel=true;dialog.DialogResult=DialogResult.None;}};
            refresh();ApplyThemeToControl(dialog,lightThemeActive);AlignButtonGroups(actions);
            // Button alignment is run again once the dialog is on screen.
            dialog.Shown+=(s,e)=>AlignButtonGroups(actions);
        }

        private Form CreateParameterNamingEditor()
        {
            // Called before boardParameterGrid's rows are copied below.
            SetupBoardParameterGrid();
            // The size is capped at the screen's working area minus 48 pixels, but never goes
            // below 1040×800.
            var dialog=new StationForm{Text="按参数表批量编辑命名格式",StartPosition=FormStartPosition.CenterParent,
                Size=new Size(Math.Min(1480,Screen.FromControl(this).WorkingArea.Width-48),Math.Min(1020,Screen.FromControl(this).WorkingArea.Height-48)),
                MinimumSize=new Size(1040,800),Font=new Font("Microsoft YaHei UI",11)};
            var grid=new StationSelectionGrid{Name="NamingParameterSelection",Dock=DockStyle.Fill,AllowUserToAddRows=false,
                AllowUserToDeleteRows=false,RowHeadersVisible=false,ColumnHeadersHeightSizeMode=DataGridViewColumnHeadersHeightSizeMode.AutoSize,
                AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill};
            grid.Columns.Add("Name","参数名");grid.Columns.Add("Value","当前值");grid.Columns.Add("Label","文件名中的前缀");grid.Columns.Add("Description","中文说明");
            foreach(DataGridViewColumn c in grid.Columns)c.SortMode=DataGridViewColumnSortMode.NotSortable;
            // Name and Label both start as the parameter name. Label is the editable text written
            // before the {Name} placeholder.
            foreach(DataGridViewRow row in boardParameterGrid.Rows)
                grid.Rows.Add(row.Cells["Parameter"].Value,row.Cells["Value"].Value,row.Cells["Parameter"].Value,row.Cells["Description"].Value);
            AddParameterSelectionColumn(grid,"选用");
            // AddParameterSelectionColumn locked every column, so Label is reopened for editing.
            grid.Columns["Label"].ReadOnly=false;
            // Rows whose {Name} already appears in namingTemplate start checked, matched ignoring
            // case. Escape makes characters in the name match literally: "X_{alt}" checks the row
            // named alt.
            foreach(DataGridViewRow row in grid.Rows)
                row.Cells["Use"].Value=Regex.IsMatch(namingTemplate.Text,@"\{"+Regex.Escape(Convert.ToString(row.Cells["Name"].Value))+@"\}",RegexOptions.IgnoreCase);
            var prefix=new TextBox{Name="NamingBatchPrefix",Dock=DockStyle.Fill,Text="{datetime}_{type}"};
            var suffix=new TextBox{Name="NamingBatchSuffix",Dock=DockStyle.Fill,Text="N{n}"};
            var template=new TextBox{Name="NamingBatchTemplate",Dock=DockStyle.Fill,Multiline=true,ScrollBars=ScrollBars.Vertical};
            var preview=new TextBox{Name="NamingBatchPreview",Dock=DockStyle.Fill,Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical};
            var mode=new ComboBox{Name="NamingBatchMode",Dock=DockStyle.Fill,DropDownStyle=ComboBoxStyle.DropDownList};
            mode.Items.AddRange(new object[]{"按勾选项重新生成","追加到现有命名格式"});mode.SelectedIndex=0;
            var options=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=4,RowCount=2};
            options.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,140));options.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,60));
            options.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,140));options.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,40));
            options.RowStyles.Add(new RowStyle(SizeType.Percent,50));options.RowStyles.Add(new RowStyle(SizeType.Percent,50));
            options.Controls.Add(GridCaption("生成方式"),0,0);options.Controls.Add(mode,1,0);options.SetColumnSpan(mode,3);
            options.Controls.Add(GridCaption("开头格式"),0,1);options.Controls.Add(prefix,1,1);
            options.Controls.Add(GridCaption("末尾格式"),2,1);options.Controls.Add(suffix,3,1);
            var buttons=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.RightToLeft,WrapContents=false};
            var apply=B("应用命名格式",null);var cancel=B("取消",(s,e)=>dialog.DialogResult=DialogResult.Cancel);
            apply.Name="ApplyBatchNaming";apply.Width=185;cancel.Width=120;apply.Height=cancel.Height=44;
            buttons.Controls.Add(apply);buttons.Controls.Add(cancel);
            var actions=new FlowLayoutPanel{Dock=DockStyle.Fill,WrapContents=false};
            foreach(var item in new[]{Tuple.Create("全选",1),Tuple.Create("取消全选",0),Tuple.Create("反选",2)})
            {
                int setting=item.Item2;var b=B(item.Item1,(s,e)=>ChangeParameterSelection(grid,setting));
                b.Width=130;b.Height=44;actions.Controls.Add(b);
            }
            var help=L("右键按住拖动可批量勾选或取消；前缀可编辑，花括号内保留真实参数名，保存时读取当时的值。",11,MutedText);
            help.Dock=DockStyle.Fill;help.AutoSize=false;
            var shell=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(18),ColumnCount=1,RowCount=8};
            // A height of 0 marks the one percentage row, row 3, so the grid takes all remaining
            // height.
            foreach(int h in new[]{64,100,60,0,32,116,140,58})
                shell.RowStyles.Add(h==0?new RowStyle(SizeType.Percent,100):new RowStyle(SizeType.Absolute,h));
            shell.Controls.Add(help,0,0);shell.Controls.Add(options,0,1);shell.Controls.Add(actions,0,2);shell.Controls.Add(grid,0,3);
            var caption=L("格式 / 实际文件名预览",11,AccentBright);caption.Dock=DockStyle.Fill;
            shell.Controls.Add(caption,0,4);shell.Controls.Add(template,0,5);shell.Controls.Add(preview,0,6);
            shell.Controls.Add(buttons,0,7);dialog.Controls.Add(shell);
            // When the client area is under 860 pixels tall, the template and preview rows shrink
            // to 82 and 92 pixels.
            Action sizePreview=()=>{bool tall=dialog.ClientSize.Height>=860;shell.RowStyles[5].Height=tall?116:82;shell.RowStyles[6].Height=tall?140:92;};
            dialog.SizeChanged+=(s,e)=>sizePreview();sizePreview();
            // manualTemplate stops automatic regeneration once the user types in the template box.
            // generatingTemplate keeps refresh's own writes from setting that flag.
            bool manualTemplate=false;bool generatingTemplate=false;
            // The preview renders the template with 1 and a fixed text as sample arguments and
            // appends ".wrw". Apply is enabled only while the template is not blank.
            Action updatePreview=()=>{preview.Text=RenderExperimentStem(template.Text,1,"真实数据")+".wrw";
                apply.Enabled=!string.IsNullOrWhiteSpace(template.Text);};
            template.TextChanged+=(s,e)=>{if(!generatingTemplate)manualTemplate=true;updatePreview();};
            Action refresh=()=>
            {
                // Each checked row becomes Label followed by {Name}, joined with "_": label "ALT"
                // and name alt give "ALT{alt}". In append mode (index 1), rows already referenced
                // in namingTemplate are left out so they are not added twice.
                string selected=string.Join("_",grid.Rows.Cast<DataGridViewRow>()
                    .Where(r=>Convert.ToBoolean(r.Cells["Use"].Value??false)&&
                        (mode.SelectedIndex==0||!Regex.IsMatch(namingTemplate.Text,@"\{"+Regex.Escape(Convert.ToString(r.Cells["Name"].Value))+@"\}",RegexOptions.IgnoreCase)))
                    .Select(r=>Convert.ToString(r.Cells["Label"].Value)+"{"+r.Cells["Name"].Value+"}"));
                if(!manualTemplate)
                {
                    generatingTemplate=true;
                    // Regenerate mode joins prefix, selection and suffix, dropping blank parts:
                    // "{datetime}_{type}_ALT{alt}_N{n}". Append mode joins the current
                    // namingTemplate with the selection.
                    try{template.Text=mode.SelectedIndex!=1?
                        string.Join("_",new[]{prefix.Text,selected,suffix.Text}.Where(s=>!string.IsNullOrWhiteSpace(s))):
                        string.Join("_",new[]{namingTemplate.Text,selected}.Where(s=>!string.IsNullOrWhiteSpace(s)));}
                    finally{generatingTemplate=false;}
                }
                // Prefix and suffix only take part in regenerate mode, so they are disabled
                // otherwise.
                prefix.Enabled=suffix.Enabled=mode.SelectedIndex==0;updatePreview();
            };
            // Clears the manual flag, so the template is rebuilt and follows the options again.
            var regenerate=B("按选项重新生成",(s,e)=>{manualTemplate=false;refresh();});
            regenerate.Name="RegenerateBatchNaming";regenerate.Size=new Size(195,44);
            actions.Controls.Add(regenerate);
            grid.CellValueChanged+=(s,e)=>refresh();prefix.TextChanged+=(s,e)=>refresh();suffix.TextChanged+=(s,e)=>refresh();
            mode.SelectedIndexChanged+=(s,e)=>refresh();
            apply.Click+=(s,e)=>
            {
                // If the pending cell edit cannot be committed, nothing is applied. Otherwise
                // refresh includes a label edit just committed, unless the template was typed by
                // hand.
                if(!grid.EndEdit())return;
                refresh();namingTemplate.Text=template.Text;
                SaveNamingSettings();dialog.DialogResult=DialogResult.OK;
            };
            dialog.CancelButton=cancel;dialog.AcceptButton=apply;
            // The first refresh builds the initial template and preview.
            ApplyThemeToControl(dialog,lightThemeActive);refresh();return dialog;
        }

        private void ShowParameterNamingEditor()
        {
            // The editor copies values from boardParameterGrid, so a pending edit there must be
            // committed first; if that fails, the editor does not open.
            if(!boardParameterGrid.EndEdit())return;
            // The dialog is disposed once the modal session ends.
            using(var dialog=CreateParameterNamingEditor()){dialog.ShowDialog(this);}
        }
    }
}
