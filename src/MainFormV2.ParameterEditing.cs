/*
 * Provides two modal dialogs for the board-parameter grid: one reorders its visible rows, and one
 * appends new custom parameters. Each method builds a form on demand, wires lambdas that share
 * local state through closures, and returns true only when the user confirms. Confirming the order
 * dialog applies and saves the new order. Confirming the entry dialog validates every card before
 * any rows are added, then restyles the grid, syncs the naming parameters and saves the settings.
 * DeleteSelectedParametersAsync only awaits SendBoardParameters.
 */
using System;using System.Collections.Generic;using System.ComponentModel;using System.Drawing;using System.Drawing.Drawing2D;using System.IO;
using System.IO.Ports;using System.Linq;using System.Reflection;using System.Runtime.InteropServices;using System.Security.Cryptography;
using System.Text;using System.Text.RegularExpressions;using System.Threading;using System.Threading.Tasks;using System.Web.Script.Serialization;
using System.Windows.Forms;using System.Windows.Forms.DataVisualization.Charting;

namespace WaterRocketGroundStation
{
    public partial class MainFormV2 : StationForm
    {
        /// <summary>
        /// Being async void, the caller resumes at the first await and cannot observe completion or
        /// exceptions; all work is delegated to SendBoardParameters.
        /// </summary>
        async void DeleteSelectedParametersAsync()
        {
            await SendBoardParameters();
        }
        /// <summary>
        /// Shows the reorder dialog for the visible parameters. It returns true only when OK closed
        /// it, after the new order has been applied and saved.
        /// </summary>
        bool EditParameterOrder()
        {
            var dialog=new Form{Text="编辑参数上传顺序",StartPosition=FormStartPosition.CenterParent,ClientSize=new Size(660,580),BackColor=lightThemeActive?Color.FromArgb(248,252,252):Color.FromArgb(7,18,24),Font=new Font("Microsoft YaHei UI",10f)};
            // Hidden parameters are filtered out here, so the dialog, the reset order and the
            // names passed to ApplyParameterOrder contain only visible rows.
            var source=boardParameterGrid.Rows.Cast<DataGridViewRow>().Where(row=>!IsHiddenBoardParameter(Convert.ToString(row.Cells["Parameter"].Value))).ToList();
            var grid=new DataGridView{Left=22,Top=58,Width=600,Height=390,AllowUserToAddRows=false,AllowUserToDeleteRows=false,AllowUserToOrderColumns=false,AllowUserToResizeRows=false,AllowDrop=true,RowHeadersVisible=false,SelectionMode=DataGridViewSelectionMode.FullRowSelect,BackgroundColor=lightThemeActive?Color.FromArgb(248,252,252):Color.FromArgb(7,18,24),BorderStyle=BorderStyle.FixedSingle,EnableHeadersVisualStyles=false,AlternatingRowsDefaultCellStyle={BackColor=lightThemeActive?Color.FromArgb(238,247,248):Color.FromArgb(5,22,29)},Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right|AnchorStyles.Bottom,ColumnHeadersHeight=34,ColumnHeadersVisible=true};
            grid.DefaultCellStyle.Font=new Font("Microsoft YaHei UI",11f);
            grid.ColumnHeadersDefaultCellStyle.Font=new Font("Microsoft YaHei UI",11f,FontStyle.Bold);
            grid.ColumnHeadersDefaultCellStyle.Alignment=DataGridViewContentAlignment.MiddleLeft;
            grid.Columns.Add("Order","顺序");grid.Columns.Add("Parameter","参数");grid.Columns.Add("Caption","中文说明");
            grid.Columns["Order"].Width=70;grid.Columns["Order"].SortMode=DataGridViewColumnSortMode.NotSortable;
            grid.Columns["Parameter"].Width=240;grid.Columns["Parameter"].SortMode=DataGridViewColumnSortMode.NotSortable;
            grid.Columns["Caption"].SortMode=DataGridViewColumnSortMode.NotSortable;
            grid.Columns["Caption"].Width=sendPortCombo.Width;
            foreach(DataGridViewRow row in source)
            {
                var parameter=Convert.ToString(row.Cells["Parameter"].Value);
                // The first Order values are the main grid's index+1, so numbers skip where hidden
                // rows sit (for example 1, 3, 4 when row 2 is hidden) until refresh renumbers them
                // after the first move.
                grid.Rows.Add(row.Index+1,parameter,Convert.ToString(row.Cells["Caption"].Value));
            }
            // Renumbers the Order column 1..n from the current row positions; it runs after every
            // rebuild.
            Action refresh=()=>{foreach(DataGridViewRow row in grid.Rows)row.Cells["Order"].Value=row.Index+1;};
            // Rebuilds the grid with the moving rows placed as one block at position. Position
            // counts rows of the grid as it was before the move, including the moving rows
            // themselves.
            Action<List<DataGridViewRow>,int> insert=(moving,position)=>{
                if(moving==null||moving.Count==0)return;
                var rows=grid.Rows.Cast<DataGridViewRow>().ToList();
                // Position is clamped to 0..Count, then converted to an index among the non-moving
                // rows. Example: rows A B C D, moving [B], position 4 gives Take(4)=A,B,C,D with
                // three non-moving rows, so B lands after D.
                var insertAt=rows.Take(Math.Max(0,Math.Min(rows.Count,position))).Count(row=>!moving.Contains(row));
                var ordered=rows.Where(row=>!moving.Contains(row)).ToList();
                // The moving block keeps its current grid order, not the order in which the rows
                // were selected.
                ordered.InsertRange(insertAt,rows.Where(row=>moving.Contains(row)));
                grid.CurrentCell=null;
                grid.Rows.Clear();
                // The same DataGridViewRow instances are re-added after Clear, so cell values
                // travel with them.
                foreach(var row in ordered)grid.Rows.Add(row);
                grid.ClearSelection();
                // Reselecting the moved rows lets repeated button presses or Ctrl+arrow keep
                // moving the same block.
                foreach(var row in moving)row.Selected=true;
                refresh();
            };
            Action<int> move=direction=>{
                var selected=grid.SelectedRows.Cast<DataGridViewRow>().OrderBy(row=>row.Index).ToList();
                if(selected.Count==0) return;
                // Codes -2/2 mean top/bottom; -1 targets one before the first selected row. +1
                // uses last index+2 because insert discounts the moving rows: with A B C D and B
                // selected, down gives position 3, two non-moving rows precede it, so the result
                // is A C B D.
                var position=direction==-2?0:direction==2?grid.Rows.Count:direction<0?Math.Max(0,selected[0].Index-1):Math.Min(grid.Rows.Count,selected[selected.Count-1].Index+2);
                insert(selected,position);
            };
            // Drag state shared by the mouse and drag handlers; dropPosition -1 means no insertion
            // line is drawn.
            Point start=Point.Empty;bool canDrag=false;int dropPosition=-1;
            // Maps a client point to an insert position in 0..Count.
            Func<Point,int> positionAt=point=>{
                // X is clamped to 1..Width-22, so only the vertical position decides which row is
                // hit.
                var hit=grid.HitTest(Math.Max(1,Math.Min(grid.Width-22,point.X)),point.Y);
                // A miss above the headers maps to the first displayed row; any other miss maps to
                // the end of the list.
                if(hit.RowIndex<0)return point.Y<grid.ColumnHeadersHeight?Math.Max(0,grid.FirstDisplayedScrollingRowIndex):grid.Rows.Count;
                var rectangle=grid.GetRowDisplayRectangle(hit.RowIndex,false);
                // The lower half of a row targets the slot after it: a pointer in the bottom half
                // of row 3 returns 4.
                return hit.RowIndex+(point.Y>rectangle.Top+grid.Rows[hit.RowIndex].Height/2?1:0);
            };
            grid.Paint+=(sender,e)=>{
                if(dropPosition<0||grid.Rows.Count==0||grid.Width<4)return;
                var rectangle=grid.GetRowDisplayRectangle(Math.Min(dropPosition,grid.Rows.Count-1),false);
                // The line sits at the top of the target row, or at the bottom of the last row
                // when dropPosition equals Count.
                var y=dropPosition>=grid.Rows.Count?rectangle.Bottom-1:rectangle.Top;
                using(var pen=new Pen(cyan,3)){e.Graphics.DrawLine(pen,0,y,grid.Width-20,y);}
            };
            // A drag is armed only by a left press on a data row, not on a header or empty space.
            grid.MouseDown+=(sender,e)=>{start=e.Location;canDrag=e.Button==MouseButtons.Left&&grid.HitTest(e.X,e.Y).RowIndex>=0;};
            grid.MouseMove+=(sender,e)=>{
                // Only vertical movement past half the system drag height starts a drag.
                if(!canDrag||e.Button!=MouseButtons.Left||Math.Abs(e.Y-start.Y)<SystemInformation.DragSize.Height/2)return;
                // Disarming first makes one press start at most one drag.
                canDrag=false;
                var selected=grid.SelectedRows.Cast<DataGridViewRow>().OrderBy(row=>row.Index).ToList();
                // The payload type List<DataGridViewRow> is what DragOver and DragDrop test for,
                // so other drag data is ignored.
                grid.DoDragDrop(selected,DragDropEffects.Move);
            };
            grid.MouseUp+=(sender,e)=>canDrag=false;
            grid.DragOver+=(sender,e)=>{
                if(!e.Data.GetDataPresent(typeof(List<DataGridViewRow>)))return;
                e.Effect=DragDropEffects.Move;
                var point=grid.PointToClient(new Point(e.X,e.Y));
                var first=grid.FirstDisplayedScrollingRowIndex;
                // Each DragOver near the top or bottom edge scrolls one row, which lets a drag
                // reach rows out of view.
                if(first>=0&&point.Y<grid.ColumnHeadersHeight+20&&first>0)grid.FirstDisplayedScrollingRowIndex=first-1;
                else if(first>=0&&point.Y>grid.Height-24&&first<grid.Rows.Count-1)grid.FirstDisplayedScrollingRowIndex=first+1;
                dropPosition=positionAt(point);grid.Invalidate();
            };
            grid.DragLeave+=(sender,e)=>{dropPosition=-1;grid.Invalidate();};
            grid.DragDrop+=(sender,e)=>{
                if(!e.Data.GetDataPresent(typeof(List<DataGridViewRow>)))return;
                var point=grid.PointToClient(new Point(e.X,e.Y));
                var position=positionAt(point);
                // The indicator is cleared before insert rebuilds the rows and refresh runs.
                dropPosition=-1;
                insert((List<DataGridViewRow>)e.Data.GetData(typeof(List<DataGridViewRow>)),position);
            };
            // SuppressKeyPress keeps the grid from also moving its current row on Ctrl+Up/Down.
            grid.KeyDown+=(sender,e)=>{if(e.Control&&(e.KeyCode==Keys.Up||e.KeyCode==Keys.Down)){move(e.KeyCode==Keys.Up?-1:1);e.Handled=e.SuppressKeyPress=true;}};
            var buttonPanel=new FlowLayoutPanel{Left=22,Top=458,Width=600,Height=45,WrapContents=false,BackColor=Color.Transparent,Anchor=AnchorStyles.Left|AnchorStyles.Right|AnchorStyles.Bottom};
            // The numbers are the direction codes that move interprets.
            foreach(var choice in new[]{Tuple.Create("置顶",-2),Tuple.Create("↑",-1),Tuple.Create("↓",1),Tuple.Create("置底",2)})
            {
                var direction=choice.Item2;
                var button=B(choice.Item1);
                button.Size=button.MinimumSize=button.MaximumSize=new Size(70,42);
                button.Padding=Padding.Empty;
                button.Click+=(sender,e)=>move(direction);
                buttonPanel.Controls.Add(button);
            }
            var hint=L("拖动参数行，或按 Ctrl+↑ / Ctrl+↓ 使参数上移或下移。",9f,lightThemeActive?Color.FromArgb(29,110,150):Color.FromArgb(85,190,230));
            hint.Left=26;hint.Top=504;hint.Width=640;hint.Height=24;hint.Anchor=AnchorStyles.Left|AnchorStyles.Bottom|AnchorStyles.Right;
            var reset=B("恢复默认顺序",grid.Right-120,530,120,40);reset.Anchor=AnchorStyles.Right|AnchorStyles.Bottom;
            reset.Click+=(sender,e)=>{
                var names=boardParameterGrid.Rows.Cast<DataGridViewRow>().Select(row=>Convert.ToString(row.Cells["Parameter"].Value)).ToList();
                // Reset sorts the dialog rows by their position in the main grid. OrderBy is
                // stable and every dialog row comes from that grid, so each name is found.
                var order=grid.Rows.Cast<DataGridViewRow>().OrderBy(row=>names.IndexOf(Convert.ToString(row.Cells["Parameter"].Value))).ToList();
                grid.CurrentCell=null;grid.Rows.Clear();foreach(var row in order)grid.Rows.Add(row);refresh();
            };
            var cancel=B("取消",reset.Left-76,reset.Top,70,40,true);cancel.Anchor=AnchorStyles.Right|AnchorStyles.Bottom;
            var done=B("OK",cancel.Left-76,reset.Top,70,40);done.Anchor=AnchorStyles.Right|AnchorStyles.Bottom;
            // Setting DialogResult closes the dialog after the order is applied, the grid is
            // restyled, the settings are saved and the status text is set.
            done.Click+=(sender,e)=>{ApplyParameterOrder(grid.Rows.Cast<DataGridViewRow>().Select(row=>Convert.ToString(row.Cells["Parameter"].Value)).ToArray());StyleBoardParameterGrid(lightThemeActive);SaveNamingSettings();commandState.Text="参数顺序已保存";dialog.DialogResult=DialogResult.OK;};
            cancel.Click+=(sender,e)=>dialog.DialogResult=DialogResult.Cancel;
            dialog.Controls.AddRange(new Control[]{grid,buttonPanel,hint,done,cancel,reset});
            // The form is disposed once ShowDialog returns, whatever the result.
            var ok=dialog.ShowDialog(this)==DialogResult.OK;dialog.Dispose();return ok;
        }
        /// <summary>
        /// Shows a dialog of input cards for new parameters. Each card is a Panel whose Tag holds
        /// its four input controls, and the method returns true only when the cards are valid and
        /// have been added.
        /// </summary>
        bool EditParameterEntries()
        {
            var dialog=new Form{Text="编辑附加板端参数",StartPosition=FormStartPosition.CenterParent,ClientSize=new Size(820,760),BackColor=lightThemeActive?Color.FromArgb(248,252,252):Color.FromArgb(7,18,24),Font=new Font("Microsoft YaHei UI",10f)};
            // AutoScroll is off; scrolling is done by moving entries' Top from the themed scroll
            // bar's value.
            var entriesViewport=new BufferedPanel{Left=22,Top=60,Width=776,Height=612,AutoScroll=false,Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right|AnchorStyles.Bottom,BackColor=Color.Transparent,BorderStyle=BorderStyle.None};
            var entries=new FlowLayoutPanel{Dock=DockStyle.None,FlowDirection=FlowDirection.TopDown,WrapContents=false,AutoScroll=false,BackColor=Color.Transparent,Padding=new Padding(0,0,0,14)};
            var entriesScroll=new ThemedVerticalScrollBar{Left=776-32,Top=0,Width=28,Height=612,Anchor=AnchorStyles.Top|AnchorStyles.Right|AnchorStyles.Bottom};
            var emptyState=new Label{Text="点击左下角\u201c+\u201d添加一组参数",Left=22,Top=60,Width=740,Height=612,TextAlign=ContentAlignment.MiddleCenter,Font=new Font("Microsoft YaHei UI",16f,FontStyle.Bold),BackColor=Color.Transparent,Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right|AnchorStyles.Bottom};
            // These are declared null first so that lambdas defined earlier can call the later
            // ones; each is assigned before the user can click add.
            Action refreshEntryCards=null;Action updateEntryScroll=null;MouseEventHandler scrollEntries=null;
            var addEntry=new Action(()=>{
            entries.Visible=true;emptyState.Visible=false;
            // Cards are never narrower than 720, and refreshEntryCards recomputes their width.
            var card=new Panel{Height=258,Width=Math.Max(720,entriesViewport.ClientSize.Width-28),BorderStyle=BorderStyle.None,Margin=new Padding(8,7,8,14),Padding=new Padding(22,12,20,12)};
            // Paint the rounded card background and its border.
            card.Paint+=(cardSender,paint)=>{
                paint.Graphics.SmoothingMode=SmoothingMode.AntiAlias;
                // The path is inset by 1 and 3 pixels so the 1-pixel border is not clipped at the
                // right and bottom edges.
                var bounds=new Rectangle(1,1,Math.Max(1,card.ClientSize.Width-3),Math.Max(1,card.ClientSize.Height-3));
                int radius=10;
                using(var path=new GraphicsPath())
                {
                    // Four 90-degree arcs run clockwise from the top-left. Each arc box is radius
                    // wide, so the corners curve over 10 pixels.
                    path.AddArc(bounds.Left,bounds.Top,radius,radius,180,90);
                    path.AddArc(bounds.Right-radius,bounds.Top,radius,radius,270,90);
                    path.AddArc(bounds.Right-radius,bounds.Bottom-radius,radius,radius,0,90);
                    path.AddArc(bounds.Left,bounds.Bottom-radius,radius,radius,90,90);
                    path.CloseFigure();
                    using(var fill=new SolidBrush(lightThemeActive?Color.FromArgb(248,251,252):Color.FromArgb(7,32,44)))
                        paint.Graphics.FillPath(fill,path);
                    using(var border=new Pen(lightThemeActive?Color.FromArgb(194,210,218):Color.FromArgb(27,76,94),1))
                        paint.Graphics.DrawPath(border,path);
                }
            };
            // Column sizes are 138 for labels, the rest for inputs, and 55 for the remove button.
            // Row 0 is the 42-pixel title; rows 1–4 are 46 pixels.
            var layout=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=3,RowCount=5};
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,138));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,55));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute,42));
            for(int row=1;row<5;row++)layout.RowStyles.Add(new RowStyle(SizeType.Absolute,46));
            // The name lets refreshEntryCards find this label and renumber it.
            var title=L("参数",12.5f,cyan);title.Name="ParameterEntryTitle";title.Dock=DockStyle.Fill;title.TextAlign=ContentAlignment.MiddleLeft;title.Font=new Font("Microsoft YaHei UI",12.5f,FontStyle.Bold);
            var parameter=new TextBox{AutoSize=false,Dock=DockStyle.Fill,Margin=new Padding(3,6,3,6)};
            var textValue=new TextBox{AutoSize=false,Text="0.000",Dock=DockStyle.Fill,Margin=new Padding(3,6,3,6)};
            var caption=new TextBox{AutoSize=false,Dock=DockStyle.Fill,Margin=new Padding(3,6,3,6)};
            // The hidden combo holds the type choice, 0 for float and 1 for integer; the two
            // buttons set it and confirm reads it.
            var type=new ComboBox{Visible=false};type.Items.AddRange(new object[]{"浮点型","整型"});type.SelectedIndex=0;
            var typeButtons=new FlowLayoutPanel{Dock=DockStyle.Fill,WrapContents=false,FlowDirection=FlowDirection.LeftToRight,Margin=Padding.Empty,Padding=Padding.Empty};
            var floatType=B("浮点型",null);var integerType=B("整型",null);floatType.Width=integerType.Width=128;floatType.Height=integerType.Height=40;floatType.Margin=new Padding(0,3,10,3);integerType.Margin=new Padding(0,3,0,3);
            Action updateTypeChoice=()=>{SetButtonState(floatType,type.SelectedIndex==0?"positive":"normal");SetButtonState(integerType,type.SelectedIndex==1?"positive":"normal");};
            floatType.Click+=(typeSender,typeEvent)=>{type.SelectedIndex=0;updateTypeChoice();};
            integerType.Click+=(typeSender,typeEvent)=>{type.SelectedIndex=1;updateTypeChoice();};
            typeButtons.Controls.Add(floatType);typeButtons.Controls.Add(integerType);
            // The text is empty because the minus sign is drawn by its Paint handler.
            var remove=B("",null);remove.AccessibleName="删除这一组参数";remove.Size=remove.MinimumSize=remove.MaximumSize=new Size(52,36);remove.Padding=Padding.Empty;remove.Anchor=AnchorStyles.Top|AnchorStyles.Right;
            SetButtonState(remove,"danger");
            remove.Paint+=(removeSender,paint)=>{paint.Graphics.SmoothingMode=SmoothingMode.AntiAlias;using(var line=new Pen(Color.White,3)){line.StartCap=line.EndCap=LineCap.Round;paint.Graphics.DrawLine(line,15,remove.ClientSize.Height/2,remove.ClientSize.Width-15,remove.ClientSize.Height/2);}};
            // Removing a card renumbers the remaining cards and recomputes the scroll range.
            remove.Click+=(parameterSender,parameterEvent)=>{entries.Controls.Remove(card);card.Dispose();refreshEntryCards();};
            layout.Controls.Add(title,0,0);layout.SetColumnSpan(title,2);layout.Controls.Add(remove,2,0);
            var header=Caption("英文参数名");var valueHeader=Caption("参数值");var note=Caption("中文说明");var typeHeader=Caption("参数类型");
            header.Dock=valueHeader.Dock=note.Dock=typeHeader.Dock=DockStyle.Fill;
            layout.Controls.Add(header,0,1);layout.Controls.Add(parameter,1,1);layout.SetColumnSpan(parameter,2);
            layout.Controls.Add(valueHeader,0,2);layout.Controls.Add(textValue,1,2);layout.SetColumnSpan(textValue,2);
            layout.Controls.Add(note,0,3);layout.Controls.Add(caption,1,3);layout.SetColumnSpan(caption,2);
            layout.Controls.Add(typeHeader,0,4);layout.Controls.Add(typeButtons,1,4);layout.SetColumnSpan(typeButtons,2);
            // Confirm casts this tuple back, so its element order must match that cast.
            card.Tag=Tuple.Create(parameter,textValue,caption,type);
            card.Controls.Add(layout);entries.Controls.Add(card);
            ApplyThemeToControl(card,lightThemeActive);layout.BackColor=Color.Transparent;remove.ForeColor=Color.White;remove.BackColor=lightThemeActive?Color.FromArgb(190,51,51):Color.FromArgb(139,45,53);remove.FlatAppearance.BorderColor=lightThemeActive?Color.FromArgb(158,31,31):Color.FromArgb(221,91,101);remove.FlatAppearance.BorderSize=1;SyncSmoothButtonBase(remove);updateTypeChoice();
            // Wheel handlers on the card and layout let the list scroll while the pointer is over
            // a card.
            card.MouseWheel+=scrollEntries;layout.MouseWheel+=scrollEntries;new ToolTip().SetToolTip(remove,"删除这一组参数");
            refreshEntryCards();
            // Scrolling by the largest int is meant to bring the newly appended last card into
            // view.
            entriesScroll.ScrollBy(int.MaxValue);
            parameter.Focus();
            });
            Button add=B("＋",null),confirm=B("确定"),cancel=B("取消");
            // Numbers the titles "参数 1", "参数 2"… in control order, resizes the cards and shows the
            // empty-state label when no card remains.
            refreshEntryCards=()=>{int number=1;foreach(var card in entries.Controls.OfType<Panel>()){var title=card.Controls.Find("ParameterEntryTitle",true).FirstOrDefault() as Label;if(title!=null)title.Text="参数 "+number;card.Width=Math.Max(720,entriesViewport.ClientSize.Width-28);number++;}var any=entries.Controls.OfType<Panel>().Any();entries.Visible=any;emptyState.Visible=!any;if(!any)emptyState.BringToFront();if(updateEntryScroll!=null)updateEntryScroll();};
            updateEntryScroll=()=>{
                int width=Math.Max(720,entriesViewport.ClientSize.Width);
                entries.Width=width;
                entries.PerformLayout();
                // Content height is the lowest card bottom plus the 14-pixel bottom padding, or
                // the viewport height when there are no cards.
                int contentHeight=entries.Controls.OfType<Panel>().Any()?entries.Controls.OfType<Panel>().Max(card=>card.Bottom)+entries.Padding.Bottom:entriesViewport.ClientSize.Height;
                // Entries is at least as tall as the viewport, so an empty or short list still
                // fills it.
                entries.Height=Math.Max(entriesViewport.ClientSize.Height,contentHeight);
                entriesScroll.SetRange(contentHeight,entriesViewport.ClientSize.Height);
                entries.Top=-entriesScroll.Value;
                entries.Left=0;
            };
            entriesScroll.Scrolled+=(scrollSender,scrollEvent)=>entries.Top=-entriesScroll.Value;
            // One notch (Delta 120) scrolls 72 pixels, and positive deltas scroll up. Integer
            // division turns deltas under 120 into no scroll.
            scrollEntries=(scrollSender,wheel)=>entriesScroll.ScrollBy(-(wheel.Delta/120)*72);
            new ToolTip().SetToolTip(add,"点击添加一组参数");
            add.Size=add.MinimumSize=add.MaximumSize=new Size(55,40);add.Left=34;add.Top=702;add.AccessibleName="添加一组参数";add.Anchor=AnchorStyles.Bottom|AnchorStyles.Left;SetButtonState(add,"dark");
            confirm.Size=cancel.Size=new Size(90,40);cancel.Left=dialog.ClientSize.Width-22-cancel.Width;cancel.Top=confirm.Top=702;confirm.Left=cancel.Left-106;cancel.Anchor=confirm.Anchor=AnchorStyles.Right|AnchorStyles.Bottom;
            // Each card must pass four checks: a name of 1–64 characters starting with a letter; a
            // name not already in the grid or repeated in this batch, ignoring case; a value that
            // parses in the invariant or current culture; and, for integers, optional sign plus
            // digits only. The first failing card shows a message and gets focus, and no rows are
            // added. Values are normalised: float "1e3" becomes "1000.000" and integer "+7"
            // becomes "7".
            add.Click+=delegate{addEntry();};confirm.Click+=(sender,e)=>{if(!entries.Controls.OfType<Panel>().Any()){ShowLargeMessage("新增参数","当前没有参数输入组，请先点击左下角“+”增加一组。");return;}var values=new List<Tuple<string,string,string,string>>();var names=new HashSet<string>(StringComparer.OrdinalIgnoreCase);foreach(var card in entries.Controls.OfType<Panel>()){var tag=(Tuple<TextBox,TextBox,TextBox,ComboBox>)card.Tag;var p=tag.Item1.Text.Trim();var v=tag.Item2.Text.Trim();var c=tag.Item3.Text.Trim();var isInteger=tag.Item4.SelectedIndex==1;if(!Regex.IsMatch(p,"^[A-Za-z][A-Za-z0-9_]{0,63}$")){ShowLargeMessage("新增参数","英文参数名必须以字母开头，只能包含字母、数字和下划线，最长 64 个字符。");tag.Item1.Focus();return;}if(FindBoardParameterRow(p)!=null||!names.Add(p)){ShowLargeMessage("新增参数","参数已存在或本次重复："+p);tag.Item1.Focus();return;}decimal d;if(!decimal.TryParse(v,System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out d)&&!decimal.TryParse(v,System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.CurrentCulture,out d)){ShowLargeMessage("新增参数",p+" 的参数值不是有效数字。");tag.Item2.Focus();return;}if(isInteger&&!Regex.IsMatch(v,"^[+-]?\\d+$")){ShowLargeMessage("新增参数",p+" 是整型参数，不能输入小数。");tag.Item2.Focus();return;}values.Add(Tuple.Create(p,d.ToString(isInteger?"0":"0.000",System.Globalization.CultureInfo.InvariantCulture),c,isInteger?"int":"float"));}foreach(var value in values)AddBoardParameterRow(value.Item1,value.Item2,value.Item3,"自定义",value.Item4);CaptureBoardParameterOrder();StyleBoardParameterGrid(lightThemeActive);SyncNamingParameters(boardParameterGrid.Rows.Cast<DataGridViewRow>());SaveNamingSettings();commandState.Text="已新增 "+values.Count+" 个调试参数";commandState.ForeColor=Color.LimeGreen;dialog.DialogResult=DialogResult.OK;};
            cancel.Click+=(sender,e)=>dialog.DialogResult=DialogResult.Cancel;
            // The empty-state label shares the viewport with the list and is brought to the front
            // while no cards exist.
            entriesViewport.Controls.Add(emptyState);
            entriesViewport.Controls.Add(entries);
            entriesViewport.Controls.Add(entriesScroll);
            // Resizing the viewport re-fits card widths and the scroll range.
            entriesViewport.SizeChanged+=(sizeSender,sizeEvent)=>refreshEntryCards();
            dialog.Controls.AddRange(new Control[]{entriesViewport,add,confirm,cancel});emptyState.BringToFront();
            var ok=dialog.ShowDialog(this)==DialogResult.OK;dialog.Dispose();return ok;
        }
    }
}
