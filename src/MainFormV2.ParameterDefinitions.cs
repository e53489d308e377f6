/*
 * Covers the parameter table's supporting features. These are a dialog for reordering parameters,
 * a dialog for adding new ones, selection, validation and deletion of rows, and typed-value
 * normalization. It also holds the text formats used to store parameter definitions and values and
 * to read TYPE lines. Both dialogs work on their own controls and only write back to
 * boardParameterGrid when confirmed. Each of those write-backs is followed by
 * CaptureBoardParameterOrder and SaveNamingSettings, so the stored order matches the grid. Value
 * checks happen in three layers: keystrokes are filtered, then text is reverted on every change,
 * and finally BoardParameterAssignment parses and rewrites the value. That last step runs before
 * any value is saved or turned into a command.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.IO.Ports;
using System.Globalization;
using System.Text.RegularExpressions;
using System.IO;
using System.Diagnostics;
using System.Windows.Forms.DataVisualization.Charting;
using System.Web.Script.Serialization;

namespace WaterRocketGroundStation
{
    public partial class MainFormV2
    {
    /// <summary>
    /// Builds a modal reorder dialog on a read-only copy of the parameter table, holding only name,
    /// value and description. Rows can be moved by dragging, by keyboard shortcuts or by buttons.
    /// Nothing reaches boardParameterGrid until Apply rebuilds it in the dialog's order. The caller
    /// shows the returned form and reads its DialogResult.
    /// </summary>
    private Form CreateParameterOrderDialog()
        {
            var dialog = new StationForm
            {
                Text = "参数排序",
                StartPosition = FormStartPosition.CenterParent,
                Size = new Size(1080, 760),
                MinimumSize = new Size(960, 640),
                Font = new Font("Microsoft YaHei UI", 11F)
            };
            // Whole-row, multi-row selection lets every reorder path act on blocks of rows.
            // Read-only mode stops the copied values from being edited here.
            var grid = new ParameterOrderGrid {
                Name = "ParameterOrderGrid",
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = true,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                AllowDrop = true,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize
            };
            // The 42-pixel height must match the constant 42 in the Paint handler below, which
            // places the grip marks by arithmetic rather than by row rectangles.
            grid.RowTemplate.Height = 42;
            EnableControlDoubleBuffer(grid);
            // The Position column is the left strip that MouseDown treats as the drag handle (x
            // from 0 to 72).
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Position", HeaderText = "顺序", Width = 68, AutoSizeMode = DataGridViewAutoSizeColumnMode.None });
            grid.Columns.Add("Parameter", "参数名");
            grid.Columns.Add("Value", "当前值");
            grid.Columns.Add("Description", "中文说明");
            grid.Columns["Value"].AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
            grid.Columns["Value"].Width = 140;
            grid.Columns["Parameter"].FillWeight = 48;
            grid.Columns["Description"].FillWeight = 52;
            // Column sorting is turned off so that header clicks cannot reorder rows outside the
            // tools defined here.
            foreach (DataGridViewColumn column in grid.Columns) column.SortMode = DataGridViewColumnSortMode.NotSortable;
            // Cell values are copied into new rows, so later edits to this grid never touch the
            // main table's rows. Position starts at 1 because Count is read before each Add.
            foreach (DataGridViewRow row in boardParameterGrid.Rows)
                grid.Rows.Add(grid.Rows.Count + 1, row.Cells["Parameter"].Value, row.Cells["Value"].Value, row.Cells["Description"].Value);
            // Renumbers Position after every change, so the shown order always equals row index
            // plus one.
            Action refresh = delegate {
                foreach (DataGridViewRow row in grid.Rows) { row.Cells["Position"].Value = row.Index + 1; row.Cells["Position"].Style.ForeColor = Color.Silver; }
            };
            // Takes rows that have already been removed and inserts their values as new rows,
            // starting at target. The target is clamped to the range 0 to Count, so a target of 15
            // with 10 rows left appends at the end. The inserted block is then selected, so
            // repeated moves keep acting on it.
            Action<List<DataGridViewRow>, int> insert = (rows, target) => {
                if (rows == null || rows.Count == 0) return;
                var first = Math.Max(0, Math.Min(target, grid.Rows.Count));
                var position = first;
                var values = new object[grid.Columns.Count];
                foreach (var row in rows) { for (int i=0;i<grid.Columns.Count;i++) values[i]=row.Cells[i].Value; grid.Rows.Insert(position++, values); }
                grid.ClearSelection();
                for (int i=first;i<first+rows.Count && i<grid.Rows.Count;i++) grid.Rows[i].Selected=true;
                refresh();
            };
            // Steps each selected row one place past an unselected neighbour. The loop runs toward
            // the direction of movement, so a block moves as a unit. For example, with rows 2 and
            // 3 selected, moving up swaps 2 with 1 and then 3 with 2, leaving rows 1 and 2
            // selected. A block already at the edge does not move.
            Action<int> move = delegate(int direction) {
                // Exchanges cell values, cell tags and selection between two rows in place. The
                // row objects themselves stay where they are, and indexes outside the grid are
                // ignored.
                Action<int,int> swap = delegate(int a,int b) {
                    if (a < 0 || b < 0 || a >= grid.Rows.Count || b >= grid.Rows.Count) return;
                    var first = grid.Rows[a]; var second = grid.Rows[b];
                    for (int i = 0; i < grid.Columns.Count; i++) {
                        object value = first.Cells[i].Value; first.Cells[i].Value = second.Cells[i].Value; second.Cells[i].Value = value;
                        object tag = first.Cells[i].Tag; first.Cells[i].Tag = second.Cells[i].Tag; second.Cells[i].Tag = tag;
                    }
                    bool selected = first.Selected; first.Selected = second.Selected; second.Selected = selected;
                };
                if (direction < 0) { for (int i = 1; i < grid.Rows.Count; i++) if (grid.Rows[i].Selected && !grid.Rows[i-1].Selected) swap(i,i-1); }
                else { for (int i = grid.Rows.Count - 2; i >= 0; i--) if (grid.Rows[i].Selected && !grid.Rows[i+1].Selected) swap(i,i+1); }
                refresh();
            };
            // Draws a three-line grip at x 20 to 36 on each row. It uses the fixed 42-pixel row
            // height and the first displayed row index, so the marks follow scrolling.
            grid.Paint += delegate(object sender, PaintEventArgs e) {
                foreach (DataGridViewRow row in grid.Rows) {
                    var y = row.Index * 42 - grid.FirstDisplayedScrollingRowIndex * 42 + grid.ColumnHeadersHeight;
                    e.Graphics.DrawLine(new Pen(lightThemeActive ? Color.FromArgb(187,198,221) : Color.FromArgb(70,82,108)), 20, y + 14, 36, y + 14);
                    e.Graphics.DrawLine(new Pen(lightThemeActive ? Color.FromArgb(187,198,221) : Color.FromArgb(70,82,108)), 20, y + 22, 36, y + 22);
                    e.Graphics.DrawLine(new Pen(lightThemeActive ? Color.FromArgb(187,198,221) : Color.FromArgb(70,82,108)), 20, y + 30, 36, y + 30);
                }
            };
            // State shared by the mouse and drag handlers: the press point, whether a drag may
            // start, and the last computed drop index.
            Point start = Point.Empty;
            bool canDrag = false;
            int dropPosition = -1;
            // Returns the index of the visible row under the point. Any point outside every row
            // rectangle yields Count, so such a drop goes to the end.
            Func<Point,int> positionAt = delegate(Point point) {
                for (int i=0;i<grid.Rows.Count;i++) if (grid.GetRowDisplayRectangle(i,false).Contains(point)) return i;
                return grid.Rows.Count;
            };
            // Clicking the left strip on an unselected row makes it the only selection. Clicking
            // an already-selected row keeps the multi-selection, so the whole group can be
            // dragged. A drag is armed only for a left press inside the strip while rows are
            // selected.
            grid.MouseDown += delegate(object sender, MouseEventArgs e) {
                var hit = grid.HitTest(e.X, e.Y);
                if ((e.Button == MouseButtons.Left && e.X >= 30 && e.X <= 44 && hit.RowIndex >= 0)
                    || e.Button == MouseButtons.Right) grid.ClearSelection();
                if (e.Button == MouseButtons.Left && e.X >= 0 && e.X <= 72 && hit.RowIndex >= 0 && !grid.Rows[hit.RowIndex].Selected) {
                    grid.ClearSelection(); grid.CurrentCell = grid.Rows[hit.RowIndex].Cells[0]; grid.Rows[hit.RowIndex].Selected = true;
                }
                start = new Point(e.X, e.Y); canDrag = e.Button == MouseButtons.Left && e.X >= 0 && e.X <= 72 && grid.SelectedRows.Count > 0;
            };
            // A drag starts only after vertical movement beyond the system drag height. The rows
            // are sorted by index so they are reinserted in their existing relative order. While
            // the right button is held, the current cell follows the row under the pointer.
            grid.MouseMove += delegate(object sender, MouseEventArgs e) {
                var hit = grid.HitTest(e.X, e.Y);
                if (canDrag && Math.Abs(start.Y - e.Y) > SystemInformation.DragSize.Height) {
                    var rows = new List<DataGridViewRow>();
                    foreach (DataGridViewRow row in grid.SelectedRows) rows.Add(row);
                    rows.Sort((a,b)=>a.Index-b.Index); grid.DoDragDrop(rows, DragDropEffects.Move); canDrag = false;
                } else if (e.Button == MouseButtons.Right && hit.RowIndex >= 0 && (grid.CurrentCell == null || grid.CurrentCell.RowIndex != hit.RowIndex)) {
                    grid.CurrentCell = grid.Rows[hit.RowIndex].Cells[0];
                }
            };
            // Disarms the drag on release, so a later move without a press cannot start one.
            grid.MouseUp += delegate { canDrag = false; };
            // Recomputes the drop index and scrolls by one row when the pointer is within 30
            // pixels of the top or bottom edge. This lets a drag reach rows that are off screen.
            grid.DragOver += delegate(object sender, DragEventArgs e) {
                var point = grid.PointToClient(new Point(e.X,e.Y)); dropPosition = positionAt(point);
                if (point.Y < 30) grid.FirstDisplayedScrollingRowIndex = Math.Max(0, grid.FirstDisplayedScrollingRowIndex - 1);
                else if (point.Y > grid.ClientSize.Height - 30 && grid.FirstDisplayedScrollingRowIndex < grid.Rows.Count - 1) grid.FirstDisplayedScrollingRowIndex++;
                e.Effect = DragDropEffects.Move; grid.Invalidate();
            };
            grid.DragLeave += delegate { dropPosition=-1; grid.Invalidate(); };
            // Removes the dragged rows and then shifts the target back by the number of them that
            // sat above it. For example, rows 1 and 2 dropped at position 5 are reinserted at 3,
            // which is just before the row that was at 5.
            grid.DragDrop += delegate(object sender, DragEventArgs e) {
                var rows = e.Data.GetData(typeof(List<DataGridViewRow>)) as List<DataGridViewRow>; if (rows == null) return;
                var target = grid.PointToClient(new Point(e.X,e.Y)); int position=positionAt(target); int removedBefore=0;
                foreach (var row in rows) { if (row.Index < position) removedBefore++; grid.Rows.Remove(row); }
                insert(rows, position-removedBefore); dropPosition=-1;
            };
            // Ctrl+A selects all, and Home or End move the current cell. Ctrl+Up and Ctrl+Down
            // step the selection by one row, and Ctrl+Home or Ctrl+End send it to the top or
            // bottom. Plain Home and End require Control to be up, so the Ctrl variants reach
            // their own branches. SuppressKeyPress stops the grid's default handling of these
            // keys.
            grid.KeyDown += delegate(object sender, KeyEventArgs e) { if (e.Control && e.KeyCode == Keys.A) { grid.SelectAll(); e.SuppressKeyPress=true; } else if (!e.Control && e.KeyCode==Keys.Home){ if(grid.Rows.Count>0) grid.CurrentCell=grid.Rows[0].Cells[0]; e.SuppressKeyPress=true; } else if (!e.Control && e.KeyCode==Keys.End){ if(grid.Rows.Count>0) grid.CurrentCell=grid.Rows[grid.Rows.Count-1].Cells[0]; e.SuppressKeyPress=true; } else if (e.Control && e.KeyCode==Keys.Up) { move(-1); e.SuppressKeyPress=true; } else if (e.Control && e.KeyCode==Keys.Down) { move(1); e.SuppressKeyPress=true; } else if (e.Control && e.KeyCode==Keys.Home && grid.SelectedRows.Count>0) { var rows=grid.SelectedRows.Cast<DataGridViewRow>().OrderBy(r=>r.Index).ToList(); foreach(var r in rows) grid.Rows.Remove(r); insert(rows,0); e.SuppressKeyPress=true; } else if (e.Control && e.KeyCode==Keys.End && grid.SelectedRows.Count>0) { var rows=grid.SelectedRows.Cast<DataGridViewRow>().OrderBy(r=>r.Index).ToList(); foreach(var r in rows) grid.Rows.Remove(r); insert(rows,grid.Rows.Count); e.SuppressKeyPress=true; } };
            var tools = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
            // Each tuple holds the caption, a direction code and a control name. The codes are -2
            // for top, -1 for up, 1 for down and 2 for bottom.
            foreach (var item in new[] { Tuple.Create("置顶", -2, "OrderTop"), Tuple.Create("上移", -1, "OrderUp"), Tuple.Create("下移", 1, "OrderDown"), Tuple.Create("置底", 2, "OrderBottom") })
            {
                // The closure uses this copy of the loop item.
                var captured = item;
                var btn = B(captured.Item1, delegate {
                    if (grid.SelectedRows.Count == 0) return;
                    var rows = new List<DataGridViewRow>(); foreach (DataGridViewRow row in grid.SelectedRows) rows.Add(row);
                    rows.Sort((a,b)=>a.Index-b.Index);
                    int first = rows[0].Index, last = rows[rows.Count - 1].Index;
                    foreach (var row in rows) grid.Rows.Remove(row);
                    // The target is computed after the selected rows are removed, with count as
                    // the original row total. For example, with rows 3 and 5 of 10 selected, Down
                    // gives 5 + 2 - 2 = 5. This places the block right after the row that followed
                    // row 5. Up gives 2, just before row 2. Unlike move, the buttons gather the
                    // selection into one contiguous block.
                    int count = grid.Rows.Count + rows.Count, target = captured.Item2 == -2 ? 0 : captured.Item2 == 2 ? count - rows.Count : captured.Item2 < 0 ? Math.Max(0, first + captured.Item2) : Math.Min(count - rows.Count, last + 2 - rows.Count);
                    insert(rows, target);
                });
                btn.Name = captured.Item3; btn.Width = 100; tools.Controls.Add(btn);
            }
            // Rebuilds the copy from boardParameterGrid. That grid has not changed since the
            // dialog opened, because only Apply writes to it.
            var restore = B("恢复打开时顺序", delegate { grid.Rows.Clear(); foreach (DataGridViewRow row in boardParameterGrid.Rows) grid.Rows.Add(grid.Rows.Count+1, row.Cells["Parameter"].Value, row.Cells["Value"].Value, row.Cells["Description"].Value); refresh(); });
            restore.Width = 200; tools.Controls.Add(restore);
            var hint = BL("右键按住框选多个参数，再左键拖动选中行一起移动；Ctrl 追加、Shift 连选。放置后保持当前视角，确认后保存顺序。",10.0F,Color.Silver); hint.AutoSize=false; hint.Dock=DockStyle.Fill;
            // Re-adds the main grid's own row objects in the dialog's order, matched by name
            // ignoring case. Names that are not found are skipped. Rows listed in bottomParameters
            // are then passed to MoveParameterToGroupBottom. Setting DialogResult closes the modal
            // dialog.
            var apply = B("应用顺序", delegate {
                var sources = boardParameterGrid.Rows.Cast<DataGridViewRow>().Select(r => Tuple.Create(Convert.ToString(r.Cells["Parameter"].Value), r)).ToList();
                boardParameterGrid.Rows.Clear();
                for (int i=0;i<grid.Rows.Count;i++) {
                    var name = Convert.ToString(grid.Rows[i].Cells["Parameter"].Value); var source = sources.FirstOrDefault(r => String.Equals(r.Item1, name, StringComparison.OrdinalIgnoreCase)); if (source == null) continue;
                    boardParameterGrid.Rows.Add(source.Item2);
                    if (bottomParameters.Contains(name)) MoveParameterToGroupBottom(source.Item2);
                }
                CaptureBoardParameterOrder(); SaveNamingSettings(); dialog.DialogResult = DialogResult.OK;
            }); apply.Name = "ApplyParameterOrder"; apply.Width = 160; SetButtonState(apply, "positive");
            var cancel = B("取消", delegate { dialog.DialogResult = DialogResult.Cancel; }); cancel.Width = 120;
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft }; buttons.Controls.Add(apply); buttons.Controls.Add(cancel);
            // Lays out four rows for the hint, tools, grid and buttons; the grid takes all
            // remaining height.
            var body = new BufferedTableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(16), RowCount = 4, ColumnCount = 1 };
            body.RowStyles.Add(new RowStyle(SizeType.Absolute,62)); body.RowStyles.Add(new RowStyle(SizeType.Absolute,58)); body.RowStyles.Add(new RowStyle(SizeType.Percent,100)); body.RowStyles.Add(new RowStyle(SizeType.Absolute,60));
            body.Controls.Add(hint,0,0); body.Controls.Add(tools,0,1); body.Controls.Add(grid,0,2); body.Controls.Add(buttons,0,3);
            // Setting CancelButton makes Escape trigger the cancel action.
            dialog.Controls.Add(body); dialog.CancelButton = cancel; ApplyThemeToControl(dialog,lightThemeActive);
            AttachParameterColorPainting(grid);
            // Reapplies saved row colors, looked up by parameter name.
            foreach (DataGridViewRow row in grid.Rows) { Color color; if (parameterRowColors.TryGetValue(Convert.ToString(row.Cells["Parameter"].Value), out color)) SetParameterRowColor(row, color); }
            return dialog;
        }
    /// <summary>
    /// Reads the format written by SerializeBoardParameterDefinitions. Tokens are separated by ';',
    /// and each token is Base64 of UTF-8 text with tab-separated fields. Tokens that fail to
    /// decode, or that have fewer than four fields, are skipped. Null input gives an empty list.
    /// The Base64 alphabet has no ';', so splitting the tokens is unambiguous.
    /// </summary>
    private List<string[]> ParseBoardParameterDefinitions(string text)
        {
            var result=new List<string[]>();
            foreach (var token in (text ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)) {
                try {
                    var parts=Encoding.UTF8.GetString(Convert.FromBase64String(token)).Split('\t');
                    if (parts.Length>=4) result.Add(parts);
                } catch {}
            }
            return result;
        }
    /// <summary>
    /// Writes one token per row with six fields: name, value, description, row Tag, "int" or
    /// "float", and the row color as an invariant ARGB integer. The color field is empty when the
    /// row has no color. A tab inside any field would shift the fields after it when parsed.
    /// </summary>
    private string SerializeBoardParameterDefinitions()
        {
            return String.Join(";", boardParameterGrid.Rows.Cast<DataGridViewRow>().Select(row => Convert.ToBase64String(Encoding.UTF8.GetBytes(
                Convert.ToString(row.Cells["Parameter"].Value) + "\t" + Convert.ToString(row.Cells["Value"].Value) + "\t" +
                Convert.ToString(row.Cells["Description"].Value) + "\t" + Convert.ToString(row.Tag) + "\t" +
                (BoardParameterIsInteger(row) ? "int" : "float") + "\t" + (parameterRowColors.ContainsKey(Convert.ToString(row.Cells["Parameter"].Value)) ? parameterRowColors[Convert.ToString(row.Cells["Parameter"].Value)].ToArgb().ToString(CultureInfo.InvariantCulture) : "")))));
        }
    /// <summary>
    /// Parses "name=value" pairs separated by ';', trimming both sides and splitting at the first
    /// '='. Tokens with no '=' or an empty name are ignored, and later duplicates overwrite earlier
    /// ones without regard to case. For example, "a=1;B = 2;=3;c" gives a→1 and B→2.
    /// </summary>
    private Dictionary<string,string> ParseSavedBoardParameters(string text)
        {
            var values = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
            foreach (var token in (text ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int separator = token.IndexOf('=');
                if (separator > 0) values[token.Substring(0, separator).Trim()] = token.Substring(separator + 1).Trim();
            }
            return values;
        }
    /// <summary>
    /// Returns the first row whose name matches ignoring case, or null when none does.
    /// </summary>
    private DataGridViewRow FindBoardParameterRow(string name)
        {
            return boardParameterGrid.Rows.Cast<DataGridViewRow>().FirstOrDefault(row =>
                String.Equals(Convert.ToString(row.Cells["Parameter"].Value), name, StringComparison.OrdinalIgnoreCase));
        }
    /// <summary>
    /// Checks the name format (a letter followed by up to 63 letters, digits or underscores) and
    /// its uniqueness, ignoring case. On failure it only shows a message and leaves the row as
    /// typed. Otherwise the value is normalized in the cell, synced, restyled and saved. A value
    /// error is reported instead of thrown.
    /// </summary>
    private void ValidateBoardParameterRow(int rowIndex)
        {
            if (rowIndex<0 || rowIndex>=boardParameterGrid.Rows.Count) return;
            var row=boardParameterGrid.Rows[rowIndex];
            string name=Convert.ToString(row.Cells["Parameter"].Value).Trim();
            if (!Regex.IsMatch(name,"^[A-Za-z][A-Za-z0-9_]{0,63}$")) {
                ShowLargeMessage("参数名称","参数名称必须以英文字母开头，只能包含英文字母、数字和下划线，最长 64 个字符。");
                return;
            }
            if (boardParameterGrid.Rows.Cast<DataGridViewRow>().Any(other=>!ReferenceEquals(other,row) && String.Equals(Convert.ToString(other.Cells["Parameter"].Value).Trim(),name,StringComparison.OrdinalIgnoreCase))) {
                ShowLargeMessage("参数名称","参数名称不能重复："+name);
                return;
            }
            try {
                BoardParameterAssignment(row);
                SyncNamingParameters(new[]{row});
                StyleBoardParameterGrid(lightThemeActive);
                SaveNamingSettings();
            } catch (Exception ex) {
                StationDiagnostics.RecordException("ValidateBoardParameterRow", ex);
                ShowLargeMessage("参数数值",ex.Message);
            }
        }
    /// <summary>
    /// Shows a modal form of entry cards, each holding a name, type, value, remark and remove
    /// button. Confirm validates every card and appends all of them to the table, or none of them.
    /// </summary>
    private void AddBoardParameter(object sender,EventArgs e)
        {
            using (var dialog=new StationForm
            {
                Text="新增调试参数",
                Width=980,
                Height=780,
                StartPosition=FormStartPosition.CenterParent,
                MinimumSize=new Size(860,700),
                MaximizeBox=false,
                MinimizeBox=false,
                Font=new Font("Microsoft YaHei UI",11F),
                FormBorderStyle=FormBorderStyle.Sizable
            })
            {
                // AutoScroll is off because scrolling is done by moving this panel's Top through
                // the custom scroll bar.
                var entries=new FlowLayoutPanel {
                    AutoScroll=false,
                    FlowDirection=FlowDirection.TopDown,
                    WrapContents=false,
                    Padding=new Padding(6,4,6,8)
                };
                var emptyState=L("尚未添加参数\r\n点击左下角“+ 添加一组”开始填写",11F,Color.Silver);
                emptyState.AutoSize=false;
                emptyState.Dock=DockStyle.Fill;
                emptyState.TextAlign=ContentAlignment.MiddleCenter;
                emptyState.Visible=false;
                var entriesViewport=new BufferedPanel {Dock=DockStyle.Fill,Padding=Padding.Empty};
                var entriesScroll=new ThemedVerticalScrollBar {Dock=DockStyle.Right};
                var scrollArea=new Panel {Dock=DockStyle.Fill,Padding=new Padding(1)};
                entriesViewport.Controls.Add(entries);
                entriesViewport.Controls.Add(emptyState);
                scrollArea.Controls.Add(entriesViewport);
                scrollArea.Controls.Add(entriesScroll);
                Action updateEntryScroll=null;
                // Sizes every card to the viewport width, with a minimum of 420, leaving room for
                // the scroll bar when it is visible. It then sets the position of each card
                // control from left to right.
                Action refreshEntryCards=()=>{
                    emptyState.Visible=entries.Controls.Count==0;
                    entriesScroll.Visible=entries.Controls.Count>0;
                    int cardHeight=160; int gap=20;
                    entries.MaximumSize=new Size(0,0);
                    entries.SuspendLayout();
                    foreach (Control control in entries.Controls) {
                        const int indexWidth=42;
                        int width=Math.Max(420,entriesViewport.ClientSize.Width-12-(entriesScroll.Visible ? entriesScroll.Width : 0));
                        control.Width=width; control.Height=cardHeight; control.Margin=new Padding(6,0,6,gap);
                        foreach (Control child in control.DescendantsAndSelf()) {
                            // The index label is recognized by its text being the card's 1-based
                            // position. This only holds because renumberEntries relabels cards
                            // before calling here.
                            if ((child as Label)?.Text==(entries.Controls.IndexOf(control)+1).ToString(CultureInfo.InvariantCulture))
                                { child.Width=indexWidth; child.MinimumSize=new Size(indexWidth,0); child.Padding=new Padding(0,24,0,0); child.Font=new Font("Microsoft YaHei UI",9F,FontStyle.Bold); }
                            if (child is Button) { child.Width=42; child.Height=32; child.Dock=DockStyle.None; }
                            if (child is TextBox || child is ComboBox) { child.Width=child is TextBox && child.AccessibleName?.StartsWith("备注")==true ? Math.Max(260,width-indexWidth-230) : Math.Max(160,width-indexWidth-230); child.Height=36; }
                        }
                        // The card's controls come from the anonymous tag object, read by
                        // reflection. The combo and value box are reached through the name.Tag and
                        // type.Tag links set in addEntry.
                        var name=(TextBox)control.Tag.GetType().GetProperty("Name").GetValue(control.Tag,null); var type=(ComboBox)name.Tag; var valueBox=(TextBox)type.Tag; var remarkBox=(TextBox)control.Tag.GetType().GetProperty("Remark").GetValue(control.Tag,null); var remark=(Label)control.Tag.GetType().GetProperty("Label").GetValue(control.Tag,null);
                        int typeX=indexWidth+name.Width+20,valueX=typeX+type.Width+16,remarkX=valueX+valueBox.Width+16;
                        name.Location=new Point(indexWidth,56); type.Location=new Point(typeX,56); valueBox.Location=new Point(valueX,56); valueBox.Width=Math.Max(110,width-remarkX-78);
                        remark.Location=new Point(remarkX,37); remarkBox.Location=new Point(remarkX,56); remarkBox.Width=Math.Max(130,width-remarkX-78);
                        var remove=(Button)control.Tag.GetType().GetProperty("Remove").GetValue(control.Tag,null); remove.Location=new Point(width-(entriesScroll.Visible ? 76 : 62),56); remove.BringToFront();
                        remarkBox.Font=new Font("Microsoft YaHei UI",14F); remarkBox.Height=38; remark.BorderStyle=BorderStyle.FixedSingle; remark.Padding=new Padding(LogicalDpi(8),LogicalDpi(6),LogicalDpi(8),0);
                    }
                    if (updateEntryScroll!=null) updateEntryScroll();
                    entries.ResumeLayout(true);
                };
                // Content height is 180 pixels per card (160 card plus 20 gap). For example, 5
                // cards give 900; in a 500-pixel viewport the scroll bar appears with Maximum 400,
                // and Value 150 moves entries.Top to -150. The value is clamped when cards are
                // removed so the view never scrolls past the content.
                updateEntryScroll=()=>{
                    int total=Math.Max(Math.Max(2,entries.Controls.Count),entries.Controls.Count*(160+20));
                    entriesScroll.Visible=entries.Controls.Count>0 && total>entriesViewport.Height;
                    entriesScroll.Maximum=Math.Max(0,total-entriesViewport.Height);
                    entriesScroll.Value=Math.Min(entriesScroll.Value,entriesScroll.Maximum);
                    entries.Top=-entriesScroll.Value;
                    entries.Height=Math.Max(total,entriesViewport.Height);
                };
                entriesScroll.ValueChanged+=delegate { updateEntryScroll(); };
                // Each wheel notch moves by the larger of half the system wheel delta and the
                // event's own delta, clamped to the range 0 to Maximum.
                MouseEventHandler scrollEntries=delegate(object wheelSender,MouseEventArgs wheel) {
                    if (!entriesScroll.Visible) return;
                    int delta=Math.Max(SystemInformation.MouseWheelScrollDelta/2,Math.Abs(wheel.Delta));
                    entriesScroll.Value=Math.Max(0,Math.Min(entriesScroll.Maximum,entriesScroll.Value+(wheel.Delta>0 ? -delta : delta)));
                };
                // The same handler is attached to the viewport, the panel and, in addEntry, every
                // card control, so the wheel works wherever the pointer rests.
                entriesViewport.MouseWheel+=scrollEntries; entries.MouseWheel+=scrollEntries;
                Action addEntry=null;
                // Builds one card. Its number is taken from the card count before the card is
                // added, so the first card is labelled 1.
                addEntry=()=>{
                    var card=new BufferedPanel {Height=162,Margin=new Padding(6,0,6,20),Padding=new Padding(20),BackColor=Color.FromArgb(23,32,54)};
                    SetCorners(card,14);
                    var index=L((entries.Controls.Count+1).ToString(CultureInfo.InvariantCulture),10.5F,Color.Silver); index.AutoSize=false; index.Size=new Size(32,72); index.TextAlign=ContentAlignment.MiddleLeft; index.Padding=new Padding(0,24,0,0);
                    var name=new TextBox {Text="NewParam",Width=230,Height=34,BackColor=Color.FromArgb(7,13,26),ForeColor=Color.White,BorderStyle=BorderStyle.FixedSingle};
                    var type=new ComboBox {Width=158,DropDownStyle=ComboBoxStyle.DropDownList,BackColor=Color.FromArgb(7,13,26),ForeColor=Color.White,FlatStyle=FlatStyle.Flat};
                    type.Height=36; type.Size=new Size(158,36); foreach (var item in new[]{ "整数","小数","字符" }) type.Items.Add(item); type.SelectedIndex=0;
                    var valueBox=new TextBox {Text="0",Width=150,Height=36,ForeColor=Color.White,BackColor=Color.FromArgb(7,13,26),BorderStyle=BorderStyle.FixedSingle};
                    var label=new Label {Text="备注",AutoSize=false,Width=type.Width, Height=20, ForeColor=Color.Silver};
                    var remark=new TextBox {Text="",Width=320,Height=36,ForeColor=Color.White,BackColor=Color.FromArgb(7,13,26),BorderStyle=BorderStyle.FixedSingle};
                    var remove=new Button {Text="×",Width=42,Height=38,BackColor=Color.FromArgb(8,14,33),ForeColor=Color.Silver,FlatStyle=FlatStyle.Flat,Anchor=AnchorStyles.Top | AnchorStyles.Right};
                    remove.FlatAppearance.BorderSize=1; remove.FlatAppearance.BorderColor=Color.FromArgb(47,58,86);
                    // The anonymous object exposes the controls that refreshEntryCards and Confirm
                    // later read back by reflection.
                    var tag=(object)new {Name=name,Label=label,Remark=remark,Remove=remove};
                    name.Tag=type; type.Tag=valueBox; entries.Controls.Add(card); card.Tag=tag;
                    foreach(Control c in new Control[]{index,name,type,valueBox,label,remark,remove}) card.Controls.Add(c); ApplyThemeToControl(card,lightThemeActive);
                    foreach(Control c in new Control[]{card,index,name,type,valueBox,label,remark,remove}) c.MouseWheel+=scrollEntries;
                    // Relabels every non-empty all-digit label with its card's new position after
                    // a removal. The remark label is not all digits, so it is left alone.
                    Action renumberEntries=delegate {
                        for (int i=0;i<entries.Controls.Count;i++) foreach (Control child in entries.Controls[i].Controls)
                            if (child is Label && ((Label)child).Text.Length>0 && ((Label)child).Text.All(char.IsDigit)) ((Label)child).Text=(i+1).ToString(CultureInfo.InvariantCulture);
                        refreshEntryCards();
                    };
                    remove.Click+=delegate { entries.Controls.Remove(card); renumberEntries(); };
                    // Highlights the focused box in theme colors. SelectAll is queued with
                    // BeginInvoke so that it runs after the Enter event has finished.
                    EventHandler selectText=delegate(object boxSender,EventArgs args) {
                        var box=(Control)boxSender;
                        ApplyThemeToControl(box, lightThemeActive);
                        if (lightThemeActive) { box.BackColor=Color.FromArgb(232,238,249); box.ForeColor=Color.FromArgb(15,23,42); }
                        else { box.BackColor=Color.FromArgb(168,128,24); box.ForeColor=Color.Black; }
                        var textBox=box as TextBox;
                        if (textBox!=null) box.BeginInvoke(new Action(textBox.SelectAll));
                    };
                    // Resets the dark input colors and then lets the theme override them.
                    EventHandler restoreText=delegate(object boxSender,EventArgs args) {
                        var box=(Control)boxSender;
                        box.BackColor=Color.FromArgb(7,13,26); box.ForeColor=Color.White;
                        ApplyThemeToControl(box, lightThemeActive);
                    };
                    name.Enter+=selectText; name.Leave+=restoreText; valueBox.Enter+=selectText; valueBox.Leave+=restoreText; remark.Enter+=selectText; remark.Leave+=restoreText; type.Enter+=selectText; type.Leave+=restoreText;
                    // For the third type choice (character), the remark mirrors the name as it is
                    // typed.
                    name.TextChanged+=delegate { if (type.SelectedIndex==2) remark.Text=name.Text; refreshEntryCards(); };
                    // Changing the type resets the value to that type's default: "0", "0.000" or
                    // "abc". For the character type the value box becomes read-only.
                    type.SelectedIndexChanged+=delegate {
                        if (type.SelectedIndex==2) remark.Text=name.Text;
                        valueBox.Text=type.SelectedIndex==0 ? "0" : type.SelectedIndex==1 ? "0.000" : "abc";
                        valueBox.ReadOnly=type.SelectedIndex==2;
                    };
                    refreshEntryCards(); entries.ScrollControlIntoView(card);
                };
                var content=new Panel {Dock=DockStyle.Fill,Padding=new Padding(12,4,12,4)};
                var info=L("填写参数信息；整型不接受小数，浮点型统一显示三位小数。可一次加入多组参数。",10.5F,Color.Silver); info.AutoSize=false; info.Dock=DockStyle.Fill; info.TextAlign=ContentAlignment.MiddleLeft;
                content.Controls.Add(info);
                var add=B("+  添加参数",delegate { addEntry(); });
                add.AccessibleName="增加一组参数输入"; add.Width=158; add.Height=52; add.Dock=DockStyle.Left;
                SetButtonState(add,"positive");
                var cancel=B("取消",delegate { dialog.DialogResult=DialogResult.Cancel; });
                var confirm=B("确认添加",null);
                confirm.Width=152; cancel.Width=124; confirm.Height=cancel.Height=52; confirm.Dock=DockStyle.Right; cancel.Dock=DockStyle.Right;
                SetButtonState(confirm,"positive");
                // Checks the cards in order, and each new name is compared with the table and with
                // rows already added in this batch. Numbers are parsed in the current culture.
                // Integers are truncated, so 3.9 becomes "3", and decimals keep three places, so
                // 2.5 becomes "2.500". An empty remark takes the name. On the first
                // FormatException the rows added by this click are removed and the dialog stays
                // open.
                confirm.Click+=delegate {
                    var added=new List<DataGridViewRow>();
                    try {
                        foreach (Control control in entries.Controls) {
                            var name=(TextBox)control.Tag.GetType().GetProperty("Name").GetValue(control.Tag,null); var type=(ComboBox)name.Tag; var valueBox=(TextBox)type.Tag; var remark=(TextBox)control.Tag.GetType().GetProperty("Remark").GetValue(control.Tag,null);
                            if (String.IsNullOrWhiteSpace(name.Text) || !System.Text.RegularExpressions.Regex.IsMatch(name.Text.Trim(),"^[A-Za-z][A-Za-z0-9_]{0,63}$"))
                                throw new FormatException("参数名称格式无效："+Convert.ToString(name.Text));
                            if (boardParameterGrid.Rows.Cast<DataGridViewRow>().Concat(added).Any(r => String.Equals(Convert.ToString(r.Cells["Parameter"].Value),name.Text.Trim(),StringComparison.OrdinalIgnoreCase)))
                                throw new FormatException("参数名称重复："+name.Text.Trim());
                            decimal number=0; if (type.Text!="字符" && !decimal.TryParse(valueBox.Text.Trim(),NumberStyles.Float,CultureInfo.CurrentCulture,out number))
                                throw new FormatException("参数数值无效："+name.Text.Trim());
                            var valueText=type.Text=="整数" ? decimal.Truncate(number).ToString("0",CultureInfo.CurrentCulture) : type.Text=="小数" ? number.ToString("0.000",CultureInfo.CurrentCulture) : valueBox.Text.Trim();
                            if (type.Text=="字符" && String.IsNullOrWhiteSpace(valueText)) throw new FormatException("字符类型不能为空："+name.Text.Trim());
                            AddBoardParameterRow(name.Text.Trim(),valueText,String.IsNullOrWhiteSpace(remark.Text) ? name.Text.Trim() : remark.Text.Trim(),"自定义",type.Text=="整数" ? "int" : "float");
                            // AddBoardParameterRow's new row is taken as the grid's last row, so
                            // it can be removed again if a later card fails.
                            added.Add(boardParameterGrid.Rows[boardParameterGrid.Rows.Count-1]);
                        }
                        CaptureBoardParameterOrder(); SaveNamingSettings();
                        ScrollParameterGridToBottom();
                        dialog.DialogResult=DialogResult.OK;
                    } catch (FormatException ex) { foreach (var row in added) boardParameterGrid.Rows.Remove(row); ShowLargeMessage("新增调试参数",ex.Message); }
                };
                var footer=new Panel {Dock=DockStyle.Fill,Padding=new Padding(8,12,8,7)};
                footer.Controls.Add(confirm); footer.Controls.Add(cancel); footer.Controls.Add(add);
                var body=new TableLayoutPanel {Dock=DockStyle.Fill,Padding=new Padding(20,16,20,16),RowCount=3,ColumnCount=1};
                body.RowStyles.Add(new RowStyle(SizeType.Absolute,64));
                body.RowStyles.Add(new RowStyle(SizeType.Percent,100));
                body.RowStyles.Add(new RowStyle(SizeType.Absolute,82));
                body.Controls.Add(content,0,0); body.Controls.Add(scrollArea,0,1); body.Controls.Add(footer,0,2);
                // Reflows the cards to the viewport width whenever it resizes.
                entriesViewport.SizeChanged+=delegate {
                    entries.SuspendLayout();
                    try { refreshEntryCards(); } finally { entries.ResumeLayout(true); }
                };
                // The dialog opens with one card already filled with defaults.
                addEntry();
                dialog.Controls.Add(body); dialog.AcceptButton=confirm; dialog.CancelButton=cancel; ApplyThemeToControl(dialog,lightThemeActive);
                // Runs once after the theme is applied, so the scroll bar starts out matching the
                // initial card count.
                entriesScroll.SetTheme(lightThemeActive); updateEntryScroll();
                dialog.ShowDialog(this);
            }
        }
    /// <summary>
    /// Combines the rows of selected cells with selected whole rows, removes duplicates and sorts
    /// the result ascending. For example, cells in rows 4 and 2 plus row 4 selected give [2, 4].
    /// When nothing is selected the current row is used. The list is empty only when there is no
    /// current row.
    /// </summary>
    private List<DataGridViewRow> SelectedBoardParameterRows()
        {
            var indexes = boardParameterGrid.SelectedCells.Cast<DataGridViewCell>().Select(cell => cell.RowIndex)
                .Concat(boardParameterGrid.SelectedRows.Cast<DataGridViewRow>().Select(row => row.Index))
                .Where(index=>index>=0 && index<boardParameterGrid.Rows.Count).Distinct().OrderBy(index=>index).ToList();
            if (indexes.Count==0 && boardParameterGrid.CurrentRow!=null) indexes.Add(boardParameterGrid.CurrentRow.Index);
            return indexes.Select(index=>boardParameterGrid.Rows[index]).ToList();
        }
    /// <summary>
    /// After confirmation, each row is also removed from bottomParameters so the name leaves no
    /// placement behind. The new-row placeholder is skipped. The remaining rows are then re-synced
    /// and saved.
    /// </summary>
    private void RemoveBoardParameters(object sender,EventArgs e)
        {
            var rows=SelectedBoardParameterRows();
            if (rows.Count==0) { ShowLargeMessage("删除参数","请先选择要删除的参数。"); return; }
            if (StationMessageBox.Show(this,"确认从参数表中删除选中的 "+rows.Count+" 个参数？","删除参数",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes) return;
            foreach (var row in rows)
                if (!row.IsNewRow)
                { bottomParameters.Remove(Convert.ToString(row.Cells["Parameter"].Value)); boardParameterGrid.Rows.Remove(row); }
            CaptureBoardParameterOrder();
            SyncNamingParameters(boardParameterGrid.Rows.Cast<DataGridViewRow>());
            SaveNamingSettings();
        }
    /// <summary>
    /// Validates the name and parses the value, trying the invariant culture first and then the
    /// current culture. The normalized value is written back to the cell using invariant
    /// formatting, and the method returns "name=value". Float examples: "1e3" gives "1000.000", and
    /// "1,5" in a comma-decimal culture gives "1.500". Integer rows must be digits with an optional
    /// sign, so "007" gives "7" and "1e3" is rejected.
    /// </summary>
    private string BoardParameterAssignment(DataGridViewRow row)
        {
            string name=Convert.ToString(row.Cells["Parameter"].Value).Trim();
            string value=Convert.ToString(row.Cells["Value"].Value).Trim();
            if (!Regex.IsMatch(name,"^[A-Za-z][A-Za-z0-9_]{0,63}$")) throw new FormatException("参数名称无效："+name);
            decimal number;
            if (!decimal.TryParse(value,NumberStyles.Float,CultureInfo.InvariantCulture,out number)
                && !decimal.TryParse(value,NumberStyles.Float,CultureInfo.CurrentCulture,out number))
                throw new FormatException(name+" 的数值无效");
            bool integer=BoardParameterIsInteger(row);
            if (integer && !Regex.IsMatch(value,"^[+-]?\\d+$")) throw new FormatException(name+" 是整型参数，不能输入小数");
            string normalized=number.ToString(integer ? "0" : "0.000",CultureInfo.InvariantCulture);
            row.Cells["Value"].Value=normalized;
            return name+"="+normalized;
        }
    /// <summary>
    /// Checks three channels in order. If an imported communication process exists and the HcPc
    /// adapter is active or attaches, its connection report decides the result. Next, a running
    /// external communicationSoftware with externalProtocolReady counts as available, and an
    /// exception from HasExited is ignored. Otherwise the serial port must be open with
    /// boardCommandChannelReady set.
    /// </summary>
    private bool BoardParameterCommandAvailable()
        {
            Process imported=FindImportedCommunicationProcess();
            if (imported!=null) {
                if (hcPcAdapterActive || TryAttachHcPc()) return HcPcReportsConnected();
            }
            if (communicationSoftware!=null) {
                try { if (!communicationSoftware.HasExited && externalProtocolReady) return true; } catch { }
            }
            return serial.IsOpen && boardCommandChannelReady;
        }
    private void ShowParameterShortcuts(object sender, EventArgs e)
        {
            ShowLargeMessage("快捷键提示",
                "在线调参\r\n\r\n" +
                "Enter：保存当前值并跳到下一项，不发送。\r\n" +
                "按住字母 S 再按 Enter：保存并发送当前参数 SET，成功写出后跳到下一项。\r\n\r\n" +
                "按住参数名上下拖动：框选多项，边缘自动滚动。\r\n" +
                "Ctrl + 鼠标框选：追加选择。\r\n" +
                "Shift + 点击参数名：连续选择。\r\n" +
                "Ctrl+C：复制选中内容。\r\n" +
                "最左侧三横线：拖动调整参数顺序。\r\n\r\n" +
                "点击“设置选中参数”：发送所选参数，每条至少间隔 500 ms。\r\n" +
                "数值框仅支持数字及浮点型的一个小数点；整型仅支持数字。");
        }
    /// <summary>
    /// Lets through control characters and digits. A '.' is allowed only when the current row is
    /// not an integer row. Every other key, including '-', is suppressed. Repeated dots are caught
    /// by ParameterValueTextChanged.
    /// </summary>
    private void ParameterValueKeyPress(object sender,KeyPressEventArgs e)
        {
            if (char.IsControl(e.KeyChar)) return;
            if (e.KeyChar>='0' && e.KeyChar<='9') return;
            e.Handled=e.KeyChar!='.' || boardParameterGrid.CurrentRow==null || BoardParameterIsInteger(boardParameterGrid.CurrentRow);
        }
    /// <summary>
    /// Catches text the key filter cannot see, such as pasted text. Text matching the row's pattern
    /// becomes the new last-valid text, including empty text and "12.". Anything else, such as
    /// "1.2.3", is replaced by the last-valid text with the caret clamped to its length. The
    /// restoring flag stops the resulting TextChanged event from running this check again.
    /// </summary>
    private void ParameterValueTextChanged(object sender,EventArgs e)
        {
            if (restoringParameterEditor || parameterValueEditor==null || boardParameterGrid.CurrentRow==null
                || boardParameterGrid.CurrentCell==null || boardParameterGrid.Columns[boardParameterGrid.CurrentCell.ColumnIndex].Name!="Value")
                return;
            string text=parameterValueEditor.Text;
            if (Regex.IsMatch(text,BoardParameterIsInteger(boardParameterGrid.CurrentRow)?"^[0-9]*$":"^[0-9]*(\\.[0-9]*)?$"))
                { parameterValueEditorValidText=text; return; }
            int caret=parameterValueEditor.SelectionStart;
            restoringParameterEditor=true;
            try { parameterValueEditor.Text=parameterValueEditorValidText; parameterValueEditor.SelectionStart=Math.Min(caret,parameterValueEditor.TextLength); }
            finally { restoringParameterEditor=false; }
        }
    /// <summary>
    /// Collects lines of the form "TYPE name = int|float", ignoring case for both the keyword and
    /// the type. The type is stored in lowercase, and later lines override earlier ones for the
    /// same name. For example, "type Gain=FLOAT" maps Gain to "float". Other lines and null entries
    /// are ignored.
    /// </summary>
    private Dictionary<string,string> ParseImportedParameterTypes(IEnumerable<string> lines)
        {
            var types=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
            foreach (string raw in lines ?? Enumerable.Empty<string>())
            {
                var match=Regex.Match((raw ?? "").Trim(),"^TYPE\\s+([A-Za-z][A-Za-z0-9_]{0,63})\\s*=\\s*(int|float)$",RegexOptions.IgnoreCase);
                if (match.Success) types[match.Groups[1].Value]=match.Groups[2].Value.ToLowerInvariant();
            }
            return types;
        }
    }
}
