/*
 * Builds the board parameter table once and wires all of its behaviour: the columns, the rows
 * (from saved definitions or a built-in default table), editing and value checks, a context menu
 * for row colours and bottom pinning, and drag reordering through a handle column. Rows are
 * identified by the text of their Parameter cell, which keys both parameterRowColors and
 * bottomParameters. Colour changes, reorders and most edits end by restyling the grid and/or
 * calling SaveNamingSettings. Drag state lives in locals captured by the mouse, drag and paint
 * handlers, and MoveParameterRows rebuilds the row collection in its new order.
 */
using System; using System.IO; using System.IO.Ports; using System.Text; using System.Collections.Generic; using System.Windows.Forms; using System.Drawing; using System.Windows.Forms.DataVisualization.Charting;  using System.Web.Script.Serialization; using System.Diagnostics; using System.Linq; using System.Text.RegularExpressions; using System.Runtime.InteropServices; using System.Drawing.Drawing2D; using System.Collections; using System.Globalization; using System.Xml.Serialization; using System.ComponentModel; using System.Windows.Forms.VisualStyles; using System.IO.Compression;
namespace WaterRocketGroundStation
{
    public partial class MainFormV2 : StationForm
    {
        private void SetupBoardParameterGrid()
        {
            // Columns exist only after an earlier run, so returning here keeps a second call from
            // adding duplicate columns, rows and event handlers.
            if (boardParameterGrid.Columns.Count > 0) { return; }

            boardParameterGrid.AllowUserToAddRows = false;
            boardParameterGrid.AllowUserToDeleteRows = false;
            boardParameterGrid.AllowUserToResizeRows = false;
            boardParameterGrid.MultiSelect = true;
            boardParameterGrid.SelectionMode = DataGridViewSelectionMode.CellSelect;
            boardParameterGrid.RowHeadersVisible = false;
            boardParameterGrid.EditMode = DataGridViewEditMode.EditOnEnter;
            boardParameterGrid.ClipboardCopyMode = DataGridViewClipboardCopyMode.EnableWithoutHeaderText;
            var menu = new ContextMenuStrip();
            var copy = new ToolStripMenuItem("复制选中内容");
            copy.Click += (s, e) => CopyBoardParameterSelection();
            var pinParameterBottom = new ToolStripMenuItem("将选中参数置底");
            pinParameterBottom.Click += PinSelectedParametersBottom;
            var unpinParameterBottom = new ToolStripMenuItem("取消选中参数置底");
            unpinParameterBottom.Click += UnpinSelectedParametersBottom;
            // The colour dialog opens on the first selected row's back colour, and the chosen
            // colour is stored under each selected parameter name so it follows the row through
            // reorders. Cancelling returns before anything is stored, restyled or saved.
            var rowColor = new ToolStripMenuItem("设置选中参数行颜色…"); rowColor.Click += (s, e) => { var rows = SelectedBoardParameterRows(); if (rows.Count == 0) { return; } using (var dialog = new ColorDialog { FullOpen = true, Color = rows[0].DefaultCellStyle.BackColor }) { if (dialog.ShowDialog(this) != DialogResult.OK) { return; } foreach (var row in rows) { parameterRowColors[Convert.ToString(row.Cells["Parameter"].Value)] = dialog.Color; } } StyleBoardParameterGrid(lightThemeActive); SaveNamingSettings(); };
            // Dropping the name key lets StyleBoardParameterGrid fall back to the default row
            // styling for those rows; the settings are saved afterwards.
            var clearRowColor = new ToolStripMenuItem("恢复选中参数行默认颜色"); clearRowColor.Click += (s, e) => { foreach (var row in SelectedBoardParameterRows()) { parameterRowColors.Remove(Convert.ToString(row.Cells["Parameter"].Value)); } StyleBoardParameterGrid(lightThemeActive); SaveNamingSettings(); };
            menu.Items.Add(rowColor); menu.Items.Add(clearRowColor); menu.Items.Add(new ToolStripSeparator());
            var batchColors = new ToolStripMenuItem("批量设置参数颜色…"); batchColors.Click += ShowBatchParameterColors; menu.Items.Add(batchColors);
            menu.Items.Add(copy);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(pinParameterBottom);
            menu.Items.Add(unpinParameterBottom);
            boardParameterGrid.ContextMenuStrip = menu;
            // Pin shows only if some selected row is not yet at the bottom, and unpin only if some
            // selected row is; a mixed selection shows both. The menu does not open at all when no
            // rows are selected.
            menu.Opening += (sender, e) =>
            {
                var rows = SelectedBoardParameterRows();
                var hasBottomRows = rows.Any(row => bottomParameters.Contains(Convert.ToString(row.Cells["Parameter"].Value)));
                var hasNormalRows = rows.Any(row => !bottomParameters.Contains(Convert.ToString(row.Cells["Parameter"].Value)));
                pinParameterBottom.Visible = hasNormalRows;
                unpinParameterBottom.Visible = hasBottomRows;
                e.Cancel = rows.Count == 0;
            };
            boardParameterGrid.BackgroundColor = Color.FromArgb(5, 19, 31);
            boardParameterGrid.BorderStyle = BorderStyle.FixedSingle;
            boardParameterGrid.GridColor = Color.FromArgb(31, 83, 108);
            boardParameterGrid.ColumnHeadersDefaultCellStyle.BackColor = ThemePalette.ButtonBgDark;
            boardParameterGrid.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
            boardParameterGrid.EnableHeadersVisualStyles = false;
            boardParameterGrid.DefaultCellStyle.BackColor = Color.FromArgb(8, 28, 44);
            boardParameterGrid.DefaultCellStyle.ForeColor = Color.White;
            boardParameterGrid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(18, 94, 125);
            boardParameterGrid.DefaultCellStyle.SelectionForeColor = Color.White;
            boardParameterGrid.Font = new Font("Microsoft YaHei UI", 11);
            boardParameterGrid.RowTemplate.Height = 40;
            boardParameterGrid.ColumnHeadersHeight = 42;
            boardParameterGrid.CellBorderStyle = DataGridViewCellBorderStyle.SingleVertical;
            boardParameterGrid.AllowDrop = true;
            AttachParameterColorPainting(boardParameterGrid);

            // Handle cells hold no value, so NullValue supplies the ☰ glyph; MouseDown only arms a
            // drag when the press lands in this column.
            boardParameterGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "ReorderHandle", HeaderText = "", ReadOnly = true, SortMode = DataGridViewColumnSortMode.NotSortable, Width = 48, MinimumWidth = 48, Resizable = DataGridViewTriState.False, DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleCenter, Font = new Font("Segoe UI Symbol", 14, FontStyle.Bold), ForeColor = cyan, NullValue = "☰" } });
            boardParameterGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Parameter", HeaderText = "参数名", ReadOnly = true, SortMode = DataGridViewColumnSortMode.NotSortable, AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, FillWeight = 48 });
            boardParameterGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Value", HeaderText = "参数值", ReadOnly = false, SortMode = DataGridViewColumnSortMode.NotSortable, Width = 135 });
            // The type column is hidden and read-only, and it accepts only the two listed items:
            // floating point and integer.
            var valueTypeColumn = new DataGridViewComboBoxColumn { Name = "ValueType", HeaderText = "类型", ReadOnly = true, Visible = false, SortMode = DataGridViewColumnSortMode.NotSortable, Width = 100, FlatStyle = FlatStyle.Flat };
            valueTypeColumn.Items.AddRange(new object[] { "浮点型", "整型" });
            boardParameterGrid.Columns.Add(valueTypeColumn);
            boardParameterGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Description", HeaderText = "中文说明", ReadOnly = false, SortMode = DataGridViewColumnSortMode.NotSortable, AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, FillWeight = 52 });

            // Each default entry holds a group, a display name, the parameter name, a default
            // value text and a unit, which may be empty. The table is used only when no saved
            // definitions exist.
            object[,] parameters =
            {
                {"姿态","Pitch Kp","Kp_att_pitch","120.000",""}, {"姿态","Roll Kp","Kp_att_roll","10.000",""},
                {"姿态","Pitch Kd","Kd_att_pitch","0.000",""}, {"姿态","Roll Kd","Kd_att_roll","0.000",""},
                {"姿态","Pitch 死区","ATTITUDE_DEADBAND_PITCH_DEG","2.000","°"}, {"姿态","Roll 死区","ATTITUDE_DEADBAND_ROLL_DEG","0.500","°"},
                {"姿态","偏航舵机附加角度限幅","YAW_SERVO_ANGLE_LIMIT_DEG","10.000","°"},
                {"PWM幅度","PE9 幅度","PWM_AMPLITUDE_PE9_US","161","μs"}, {"PWM幅度","PE11 幅度","PWM_AMPLITUDE_PE11_US","161","μs"},
                {"PWM幅度","PD12 幅度","PWM_AMPLITUDE_PD12_US","222","μs"}, {"PWM幅度","PD13 幅度","PWM_AMPLITUDE_PD13_US","222","μs"},
                {"PWM中心","PE9 中心","PWM_CENTER_PE9_US","1730","μs"}, {"PWM中心","PE11 中心","PWM_CENTER_PE11_US","1530","μs"},
                {"PWM中心","PD12 中心","PWM_CENTER_PD12_US","1568","μs"}, {"PWM中心","PD13 中心","PWM_CENTER_PD13_US","1370","μs"}
            };
            // Saved values override defaults only in the fallback path below; saved definitions
            // already carry their own values.
            var savedValues = ParseSavedBoardParameters(savedBoardParameters);
            var savedDefinitions = ParseBoardParameterDefinitions(savedBoardParameterDefinitions);
            if (savedDefinitions.Count > 0)
            {
                // A definition supplies the name, value, description and group, an optional fifth
                // field, and an optional sixth field read as an invariant integer and unpacked
                // with Color.FromArgb into a stored row colour.
                foreach (var definition in savedDefinitions) { AddBoardParameterRow(definition[0], definition[1], definition[2], definition[3], definition.Length >= 5 ? definition[4] : null); if (definition.Length >= 6 && int.TryParse(definition[5], NumberStyles.Integer, CultureInfo.InvariantCulture, out int savedColor)) { parameterRowColors[definition[0]] = Color.FromArgb(savedColor); } }
            }
            else
            {
            for (int i = 0; i < parameters.GetLength(0); i++)
            {
                string group = (string)parameters[i, 0];
                string displayName = (string)parameters[i, 1];
                string parameterName = (string)parameters[i, 2];
                string value = (string)parameters[i, 3];
                string notation = (string)parameters[i, 4];
                if (savedValues.ContainsKey(parameterName)) { value = savedValues[parameterName]; }
                // The description appends the unit in full-width parentheses, so "PE9 幅度" with
                // "μs" becomes "PE9 幅度（μs）"; an empty unit appends nothing.
                AddBoardParameterRow(parameterName, value, displayName + (string.IsNullOrEmpty(notation) ? "" : "（" + notation + "）"), group, null);
            }
            }
            // Saved definitions may lack the yaw limit, so the row is added afterwards if missing,
            // taking the saved value when present and 10.000 otherwise.
            if (FindBoardParameterRow("YAW_SERVO_ANGLE_LIMIT_DEG") == null) { string value = savedValues.ContainsKey("YAW_SERVO_ANGLE_LIMIT_DEG") ? savedValues["YAW_SERVO_ANGLE_LIMIT_DEG"] : "10.000"; AddBoardParameterRow("YAW_SERVO_ANGLE_LIMIT_DEG", value, "偏航舵机附加角度限幅（°）", "姿态", null); }
            // Only the Value and Description columns may enter edit mode; any edit starting in
            // another column is cancelled.
            boardParameterGrid.CellBeginEdit += (sender, e) => { if (e.ColumnIndex != boardParameterGrid.Columns["Value"].Index && e.ColumnIndex != boardParameterGrid.Columns["Description"].Index) { e.Cancel = true; } };
            boardParameterGrid.CellClick += (sender, e) =>
            {
                if (e.RowIndex < 0) { return; }
                if (e.ColumnIndex == boardParameterGrid.Columns["Parameter"].Index)
                {
                    string parameterName = Convert.ToString(boardParameterGrid.Rows[e.RowIndex].Cells["Parameter"].Value);
                    // Clipboard access can throw, so a failure is recorded and shown in red in the
                    // status text instead of escaping the click handler.
                    if (!string.IsNullOrWhiteSpace(parameterName)) { try { Clipboard.SetText(parameterName); commandState.Text = "已复制参数名：" + parameterName; commandState.ForeColor = Color.LimeGreen; } catch (Exception ex) { StationDiagnostics.RecordException(nameof(string.IsNullOrWhiteSpace), ex); commandState.Text = "复制失败：" + ex.Message; commandState.ForeColor = Color.OrangeRed; } }
                    return;
                }
                if (e.ColumnIndex != boardParameterGrid.Columns["Value"].Index && e.ColumnIndex != boardParameterGrid.Columns["Description"].Index) { return; }
                // If the grid refuses to move to the clicked cell, no edit is started.
                if (!boardParameterGrid.TryNavigateToCell(boardParameterGrid.Rows[e.RowIndex].Cells[e.ColumnIndex])) { return; }
                boardParameterGrid.BeginEdit(true);
                // Selecting the text is deferred until the editing control has been shown and
                // filled, so typing replaces the old value.
                BeginInvoke((MethodInvoker)(() => { if (boardParameterGrid.EditingControl is TextBox text) { text.SelectAll(); } }));
            };
            boardParameterGrid.CellValidating += (sender, e) =>
            {
                if (e.RowIndex < 0 || e.ColumnIndex != boardParameterGrid.Columns["Value"].Index) { return; }
                // The invariant culture is tried first, then the current one. For example, "1,5"
                // fails under invariant because NumberStyles.Float permits no thousands separator,
                // but it parses as 1.5 under a culture whose decimal separator is a comma.
                string value = Convert.ToString(e.FormattedValue).Trim();
                decimal decimalValue;
                if (!decimal.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out decimalValue) && !decimal.TryParse(value, NumberStyles.Float, CultureInfo.CurrentCulture, out decimalValue))
                {
                    // Cancelling keeps the cell in edit mode until the text is valid.
                    e.Cancel = true;
                    commandState.Text = "参数值必须是有效数字";
                    commandState.ForeColor = Color.OrangeRed;
                    return;
                }
                // Integer rows additionally require an optional sign followed by digits only, so
                // "12.0" parses as a decimal but is still rejected here.
                if (BoardParameterIsInteger(boardParameterGrid.Rows[e.RowIndex]) && !Regex.IsMatch(value, @"^[+-]?\d+$"))
                {
                    e.Cancel = true;
                    commandState.Text = "整型参数不能输入小数";
                    commandState.ForeColor = Color.OrangeRed;
                }
            };
            boardParameterGrid.CellEndEdit += (sender, e) =>
            {
                // The keystroke handlers are detached when editing ends, so they do not pile up on
                // the reused editing control.
                if (parameterValueEditor != null) { parameterValueEditor.KeyPress -= ParameterValueKeyPress; parameterValueEditor.TextChanged -= ParameterValueTextChanged; parameterValueEditor = null; }
                if (e.RowIndex < 0) { return; }
                DataGridViewRow editedRow = boardParameterGrid.Rows[e.RowIndex];
                // The work is deferred until the grid has finished ending the edit, and skipped if
                // the form is gone or the row has left the grid. A Value edit is validated unless
                // that same Value cell is editing again; any other edit just saves.
                BeginInvoke((MethodInvoker)(() => { if (IsDisposed || editedRow.DataGridView != boardParameterGrid) { return; } if (e.ColumnIndex == boardParameterGrid.Columns["Value"].Index && (!boardParameterGrid.IsCurrentCellInEditMode || !ReferenceEquals(boardParameterGrid.CurrentCell, editedRow.Cells["Value"]))) { ValidateBoardParameterRow(editedRow.Index); } else { SaveNamingSettings(); } }));
            };
            boardParameterGrid.KeyDown += (sender, e) =>
            {
                // Ctrl+C goes through the grid's own copy routine, and SuppressKeyPress stops the
                // default copy from also running.
                if (!e.Control || e.KeyCode != Keys.C) { return; }
                CopyBoardParameterSelection();
                e.Handled = true;
                e.SuppressKeyPress = true;
            };
            boardParameterGrid.ParameterEnter += HandleParameterEnter;
            boardParameterGrid.EditingControlShowing += (sender, e) =>
            {
                if (e.Control is TextBox parameterText)
                {
                    // The IME is disabled in Value cells so that only plain numeric characters
                    // arrive, while Description cells keep normal IME input.
                    parameterText.ImeMode = boardParameterGrid.CurrentCell != null &&
                                            boardParameterGrid.Columns[boardParameterGrid.CurrentCell.ColumnIndex].Name == "Value"
                                            ? ImeMode.Disable
                                            : ImeMode.NoControl;
                }
                // Any previous editor is detached first, because the editing control can be reused
                // across cells and columns.
                if (parameterValueEditor != null) { parameterValueEditor.KeyPress -= ParameterValueKeyPress; parameterValueEditor.TextChanged -= ParameterValueTextChanged; }
                parameterValueEditor = null;
                if (boardParameterGrid.CurrentCell == null || boardParameterGrid.Columns[boardParameterGrid.CurrentCell.ColumnIndex].Name != "Value") { return; }
                parameterValueEditor = e.Control as TextBox;
                if (parameterValueEditor == null) { return; }
                // The text present when editing starts is recorded in
                // parameterValueEditorValidText before the KeyPress and TextChanged handlers are
                // attached.
                parameterValueEditorValidText = parameterValueEditor.Text;
                parameterValueEditor.KeyPress += ParameterValueKeyPress;
                parameterValueEditor.TextChanged += ParameterValueTextChanged;
            };
            // These captured locals are shared by the mouse, drag and paint handlers below; -1
            // means no armed drag or no drop target.
            int draggedParameterRow = -1;
            int parameterDropRow = -1;
            Point parameterDragStart = Point.Empty;
            boardParameterGrid.CellMouseEnter += (sender, e) =>
            {
                if (e.ColumnIndex == boardParameterGrid.Columns["ReorderHandle"].Index && e.RowIndex >= 0) { boardParameterGrid.Cursor = ThemeCursors.Hand(lightThemeActive); }
            };
            boardParameterGrid.CellMouseLeave += (sender, e) =>
            {
                if (e.ColumnIndex == boardParameterGrid.Columns["ReorderHandle"].Index) { boardParameterGrid.Cursor = ThemeCursors.Arrow(lightThemeActive); }
            };
            boardParameterGrid.MouseDown += (sender, e) =>
            {
                var hit = boardParameterGrid.HitTest(e.X, e.Y);
                // A right-click on a row with no selected cell replaces the selection with that
                // whole row, so the context menu acts on it; a row that is already selected keeps
                // the existing multi-row selection.
                if (e.Button == MouseButtons.Right && hit.RowIndex >= 0 && hit.ColumnIndex >= 0)
                {
                    bool rowAlreadySelected = boardParameterGrid.Rows[hit.RowIndex].Cells.Cast<DataGridViewCell>().Any(cell => cell.Selected);
                    if (!rowAlreadySelected)
                    {
                        if (!boardParameterGrid.TryNavigateToCell(boardParameterGrid.Rows[hit.RowIndex].Cells["Parameter"])) { return; }
                        boardParameterGrid.ClearSelection();
                        foreach (DataGridViewCell cell in boardParameterGrid.Rows[hit.RowIndex].Cells) { cell.Selected = true; }
                    }
                }
                // A drag is armed only by a left press on a row's handle cell; any other press
                // disarms it.
                draggedParameterRow = e.Button == MouseButtons.Left && hit.RowIndex >= 0 &&
                    hit.ColumnIndex == boardParameterGrid.Columns["ReorderHandle"].Index ? hit.RowIndex : -1;
                parameterDragStart = e.Location;
            };
            boardParameterGrid.MouseMove += (sender, e) =>
            {
                if (e.Button != MouseButtons.Left || draggedParameterRow < 0 || draggedParameterRow >= boardParameterGrid.Rows.Count) { return; }
                var dragSize = SystemInformation.DragSize;
                // The drag starts once the pointer moves at least half the system drag size along
                // either axis. For example, with a 4×4 drag size a 2-pixel move is enough.
                if (Math.Abs(e.X - parameterDragStart.X) < dragSize.Width / 2 &&
                    Math.Abs(e.Y - parameterDragStart.Y) < dragSize.Height / 2) { return; }
                // Dragging a selected row carries the whole selection, while dragging an
                // unselected row moves only that row.
                var moving = SelectedBoardParameterRows();
                if (!moving.Contains(boardParameterGrid.Rows[draggedParameterRow])) {
                    moving = new List<DataGridViewRow> { boardParameterGrid.Rows[draggedParameterRow] };
                }
                boardParameterGrid.DoDragDrop(moving, DragDropEffects.Move);
                // DoDragDrop returns only after the drop or cancel, so the drag is disarmed
                // afterwards.
                draggedParameterRow = -1;
            };
            boardParameterGrid.DragOver += (sender, e) =>
            {
                if (!e.Data.GetDataPresent(typeof(List<DataGridViewRow>))) { e.Effect = DragDropEffects.None; return; }
                var clientPoint = boardParameterGrid.PointToClient(new Point(e.X, e.Y));
                var hit = boardParameterGrid.HitTest(clientPoint.X, clientPoint.Y);
                // The drop index counts gaps between rows: pointing below all rows gives Count,
                // and the lower half of row 2 gives 3, meaning after that row.
                int proposed = hit.RowIndex < 0 ? boardParameterGrid.Rows.Count : hit.RowIndex;
                if (hit.RowIndex >= 0) {
                    var displayRect = boardParameterGrid.GetRowDisplayRectangle(hit.RowIndex, false);
                    if (clientPoint.Y > displayRect.Top + displayRect.Height / 2) { proposed += 1; }
                }
                // Invalidate forces Paint to redraw the insertion line at the new position.
                parameterDropRow = Math.Max(0, Math.Min(proposed, boardParameterGrid.Rows.Count));
                e.Effect = DragDropEffects.Move;
                boardParameterGrid.Invalidate();
            };
            boardParameterGrid.Paint += (sender, e) =>
            {
                if (parameterDropRow < 0 || boardParameterGrid.Rows.Count == 0) { return; }
                var displayRect = boardParameterGrid.GetRowDisplayRectangle(Math.Min(parameterDropRow, boardParameterGrid.Rows.Count - 1), false);
                // The line is drawn at the top of the target row, or at the bottom of the last row
                // when the drop index is past the end.
                int lineY = parameterDropRow >= boardParameterGrid.Rows.Count ? displayRect.Bottom - 1 : displayRect.Top;
                using (var pen = new Pen(cyan, 3)) { e.Graphics.DrawLine(pen, 0, lineY, boardParameterGrid.Width - 20, lineY); }
            };
            boardParameterGrid.DragLeave += (sender, e) => { parameterDropRow = -1; boardParameterGrid.Invalidate(); };
            boardParameterGrid.DragDrop += (sender, e) =>
            {
                if (!e.Data.GetDataPresent(typeof(List<DataGridViewRow>)) || parameterDropRow < 0) { return; }
                MoveParameterRows(boardParameterGrid, (List<DataGridViewRow>)e.Data.GetData(typeof(List<DataGridViewRow>)), parameterDropRow);
                parameterDropRow = -1;
                // A manual reorder clears all bottom pins, and the resulting order is captured
                // before restyling and saving.
                bottomParameters.Clear();
                CaptureBoardParameterOrder();
                StyleBoardParameterGrid(lightThemeActive);
                SaveNamingSettings();
                commandState.Text = "已拖动调整参数顺序";
                commandState.ForeColor = Color.LimeGreen;
            };
            new ToolTip().SetToolTip(boardParameterGrid,
                "按住参数名或右键框选多行（Ctrl 追加、Shift 连选）；拖动选中行左侧三横线可一起排序，放置后保持视角");
            // Bottom pins are applied before styling, and the selection is cleared so the table
            // opens with nothing highlighted.
            ApplyBottomParameterOrder();
            StyleBoardParameterGrid(lightThemeActive);
            boardParameterGrid.ClearSelection();
            SyncNamingParameters(boardParameterGrid.Rows.Cast<DataGridViewRow>());
        }

        private void ShowBatchParameterColors(object sender, EventArgs e) { using (Form dialog = CreateBatchParameterColorDialog()) { dialog.ShowDialog(this); } }
        /// <summary>
        /// Moves the given rows to a gap index counted in the current order and keeps them selected
        /// and in view. For rows A B C D E, moving B and D to position 4: two moved rows lie before
        /// it, so insertAt is 2 and A C E becomes A C B D E.
        /// </summary>
        private static void MoveParameterRows(DataGridView grid, List<DataGridViewRow> moving, int position)
        {
            int scrollingRow = grid.FirstDisplayedScrollingRowIndex;
            int horizontalOffset = grid.HorizontalScrollingOffset;
            var rows = grid.Rows.Cast<DataGridViewRow>().ToList();
            // Keeps only moving rows still in the grid, in grid order rather than selection order.
            moving = rows.Where(moving.Contains).ToList();
            position = Math.Max(0, Math.Min(position, rows.Count));
            int insertAt = position - rows.Take(position).Count(moving.Contains);
            var reordered = rows.Where(row => !moving.Contains(row)).ToList();
            reordered.InsertRange(insertAt, moving);
            // The current cell is cleared before Rows.Clear so the grid holds no current cell on a
            // row that is being removed.
            grid.CurrentCell = null;
            grid.Rows.Clear();
            foreach (var row in reordered) { grid.Rows.Add(row); }
            grid.ClearSelection();
            foreach (var row in moving) { foreach (DataGridViewCell cell in row.Cells) { cell.Selected = true; } }
            // The saved scroll row is clamped to the new row count before being restored, and the
            // horizontal offset is restored afterwards.
            if (scrollingRow >= 0 && grid.Rows.Count > 0) { grid.FirstDisplayedScrollingRowIndex = Math.Min(scrollingRow, grid.Rows.Count - 1); }
            grid.HorizontalScrollingOffset = horizontalOffset;
        }
    }
}
