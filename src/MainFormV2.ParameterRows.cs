/*
 * Manages the board parameter grid's rows: custom per-row colors kept in parameterRowColors, a
 * dialog for coloring many rows at once, pinning rows to the bottom through bottomParameters, and
 * reordering based on the positions stored in boardParameterOriginalOrder. Color changes flow from
 * the dialog's checked names into ApplyBatchParameterColors, which updates the map, restyles the
 * whole grid and calls SaveNamingSettings. Row positions are recorded when rows are added or
 * captured, and both ApplyBottomParameterOrder and ApplyParameterOrder rebuild the grid from them.
 * Styling layers category colors first and custom colors last, so a custom color wins over both
 * the row and Value cell defaults.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Globalization;
using System.Linq;

namespace WaterRocketGroundStation
{
    public partial class MainFormV2 : StationForm
    {
        /// <summary>
        /// Sets or, when color is null, removes the custom color of each named row. Names with no
        /// row in the board grid are dropped and case-only duplicates collapse, so ["A","a","X"]
        /// with no X row gives one valid name and the status reads 1. The whole grid is restyled
        /// because a removed color must fall back to its category color.
        /// </summary>
        private void ApplyBatchParameterColors(IEnumerable<string> names, Color? color)
        {
            var valid = names.Where(name => FindBoardParameterRow(name) != null).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            foreach (var name in valid)
                if (color.HasValue) parameterRowColors[name] = color.Value; else parameterRowColors.Remove(name);
            StyleBoardParameterGrid(lightThemeActive);
            SaveNamingSettings();
            commandState.Text = "已" + (color.HasValue ? "设置" : "恢复默认") + " " + valid.Count + " 项参数行颜色";
            commandState.ForeColor = Color.LimeGreen;
        }
        /// <summary>
        /// Builds the batch color dialog without showing it; the caller shows and disposes it. It
        /// lists every board row in current grid order. Apply and reset close it with OK; cancel
        /// closes it with Cancel.
        /// </summary>
        private Form CreateBatchParameterColorDialog()
        {
            var dialog = new StationForm { Text = "批量设置参数颜色", StartPosition = FormStartPosition.CenterParent, Size = new Size(980, 760), MinimumSize = new Size(900, 650), Font = new Font("Microsoft YaHei UI", 11F) };
            // Snapshot of the names selected in the main grid when the dialog opens. It drives the
            // initial checks, the third bulk button and the seed color.
            var selected = new HashSet<string>(SelectedBoardParameterRows().Select(row => Convert.ToString(row.Cells["Parameter"].Value)), StringComparer.OrdinalIgnoreCase);
            var grid = new ParameterColorSelectionGrid { Name = "BatchParameterColorGrid", Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false,
                AllowUserToDeleteRows = false, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect, EditMode = DataGridViewEditMode.EditProgrammatically };
            grid.RowTemplate.Height = 42;
            grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Include", HeaderText = "勾选", AutoSizeMode = DataGridViewAutoSizeColumnMode.None, Width = 65, SortMode = DataGridViewColumnSortMode.NotSortable });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name="Parameter", HeaderText="参数名", ReadOnly=true, FillWeight=45, SortMode=DataGridViewColumnSortMode.NotSortable });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name="Description", HeaderText="中文说明", ReadOnly=true, FillWeight=55, SortMode=DataGridViewColumnSortMode.NotSortable });
            foreach (DataGridViewRow row in boardParameterGrid.Rows) {
                string name = Convert.ToString(row.Cells["Parameter"].Value);
                grid.Rows.Add(selected.Contains(name), name, Convert.ToString(row.Cells["Description"].Value));
            }
            // Commits a checkbox click at once, so CellValueChanged fires and the count updates
            // without leaving the cell.
            grid.CurrentCellDirtyStateChanged += delegate { if (grid.IsCurrentCellDirty) grid.CommitEdit(DataGridViewDataErrorContexts.Commit); };
            // Ends any pending edit first so the last click is counted, then returns checked names
            // in grid order.
            Func<List<string>> checkedNames = delegate { grid.EndEdit(); return grid.Rows.Cast<DataGridViewRow>().Where(row => Convert.ToBoolean(row.Cells["Include"].Value)).Select(row => Convert.ToString(row.Cells["Parameter"].Value)).ToList(); };
            Label title = L("按住鼠标上下框选；从未勾选行开始为勾选，从已勾选行开始为取消。拖至边缘自动滚动。", 10F, Color.Silver); title.AutoSize = false; title.Dock = DockStyle.Fill;
            Label count = L("", 11F, cyan); count.AutoSize = false; count.Width = 180; count.Height = 42; count.TextAlign = ContentAlignment.MiddleLeft;
            Button apply = B("", null), reset = B("", null), cancel = B("取消", delegate { dialog.DialogResult = DialogResult.Cancel; });
            apply.Name = "ApplyBatchParameterColor"; reset.Name = "ResetBatchParameterColor";
            // Apply and reset are disabled while nothing is checked, so the empty-list guards in
            // their click handlers only back this up.
            Action updateCount = delegate { int c = grid.Rows.Cast<DataGridViewRow>().Count(row => Convert.ToBoolean(row.Cells["Include"].Value)); count.Text = "已勾选 " + c + " 项"; apply.Enabled = reset.Enabled = c > 0; };
            // Mode 1 checks every row, 0 clears all, and 2 checks only names in the opening
            // snapshot, not the main grid's current selection. Row selection is set to match the
            // checks so the highlight follows them.
            Action<int> selectRows = delegate(int mode) { grid.EndEdit(); foreach (DataGridViewRow row in grid.Rows) { bool value = mode == 1 || (mode == 2 && selected.Contains(Convert.ToString(row.Cells["Parameter"].Value))); row.Cells["Include"].Value = value; row.Selected = value; } updateCount(); };
            Button all = B("全选", delegate { selectRows(1); }), none = B("清空勾选", delegate { selectRows(0); }), current = B("仅勾选表内选中", delegate { selectRows(2); });
            all.Name = "BatchColorSelectAll"; none.Name = "BatchColorSelectNone"; all.Width = 110; none.Width = 140; current.Width = 200;
            var bulk = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false }; bulk.Controls.Add(all); bulk.Controls.Add(none); bulk.Controls.Add(current); bulk.Controls.Add(count);
            // Starts from a default blue, replaced by the saved color of whichever selected name
            // the set yields first, if that name has one.
            Color chosen = Color.FromArgb(57, 116, 150); Color colorSeed;
            if (selected.Count > 0 && parameterRowColors.TryGetValue(selected.First(), out colorSeed)) chosen = colorSeed;
            Label swatch = L("颜色预览", 11F, Color.White); swatch.AutoSize = false; swatch.Width = 220; swatch.Height = 42; swatch.TextAlign = ContentAlignment.MiddleCenter;
            // Picks dark or white preview text by weighted brightness. The default (57,116,150)
            // gives about 17.0+68.1+17.1=102.2, below 145, so the text is white; pure white gives
            // 255 and dark text.
            Action updateSwatch = delegate { swatch.BackColor = chosen; swatch.ForeColor = chosen.R * .299 + chosen.G * .587 + chosen.B * .114 >= 145 ? Color.FromArgb(12, 28, 38) : Color.White; };
            // chosen is shared by the lambdas, so apply uses whatever color is current when it is
            // clicked.
            Button pick = B("选择颜色…", delegate { using (var c = new ColorDialog { FullOpen = true, Color = chosen }) if (c.ShowDialog(dialog) == DialogResult.OK) { chosen = c.Color; updateSwatch(); } }); pick.Width = 170;
            var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false }; actions.Controls.Add(pick); actions.Controls.Add(swatch);
            // Setting DialogResult closes the modal dialog after the colors are applied.
            apply.Click += delegate { var names = checkedNames(); if (names.Count == 0) return; ApplyBatchParameterColors(names, chosen); dialog.DialogResult = DialogResult.OK; };
            // Passing null removes the custom color of each checked row.
            reset.Click += delegate { var names = checkedNames(); if (names.Count == 0) return; ApplyBatchParameterColors(names, null); dialog.DialogResult = DialogResult.OK; };
            apply.Width = reset.Width = 180; cancel.Width = 120; SetButtonState(apply, "positive");
            // Right-to-left flow puts apply at the far right, then reset, then cancel.
            var bottom = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
            bottom.Controls.Add(apply); bottom.Controls.Add(reset); bottom.Controls.Add(cancel);
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(14), ColumnCount = 1, RowCount = 5 };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 56)); layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 58)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
            layout.Controls.Add(title, 0, 0); layout.Controls.Add(bulk, 0, 1); layout.Controls.Add(grid, 0, 2); layout.Controls.Add(actions, 0, 3); layout.Controls.Add(bottom, 0, 4);
            // CancelButton lets Escape close the dialog as Cancel.
            dialog.Controls.Add(layout); dialog.CancelButton = cancel; ApplyThemeToControl(dialog, lightThemeActive);
            AttachParameterColorPainting(grid);
            // Previews the saved colors in the dialog's rows using the same conversion as the main
            // grid.
            foreach (DataGridViewRow row in grid.Rows) { Color c; if (parameterRowColors.TryGetValue(Convert.ToString(row.Cells["Parameter"].Value), out c)) SetParameterRowColor(row, c); }
            // Drops any selection the grid holds, then selects exactly the checked rows.
            grid.ClearSelection();
            foreach (DataGridViewRow row in grid.Rows) row.Selected = Convert.ToBoolean(row.Cells["Include"].Value);
            // CellValueChanged is hooked only after the rows are filled, and both update helpers
            // run once so the preview and count are correct on first show.
            updateSwatch(); updateCount(); grid.CellValueChanged += delegate { updateCount(); }; return dialog;
        }
        /// <summary>
        /// Adds each selected row's name to the pinned set, reorders and saves. The status counts
        /// every selected row, including ones already pinned.
        /// </summary>
        private void PinSelectedParametersBottom(object sender, EventArgs e)
        {
            var rows = SelectedBoardParameterRows();
            if (rows.Count == 0) { ShowLargeMessage("参数置底", "请先选择一个或多个参数单元格。"); return; }
            foreach (var row in rows) bottomParameters.Add(Convert.ToString(row.Cells["Parameter"].Value));
            ApplyBottomParameterOrder(); SaveNamingSettings();
            commandState.Text = "已将 " + rows.Count + " 个参数固定在表格底部"; commandState.ForeColor = Color.LimeGreen;
        }
        /// <summary>
        /// Removes the selected names from the pinned set; the rows return to their recorded
        /// positions on reorder.
        /// </summary>
        private void UnpinSelectedParametersBottom(object sender, EventArgs e)
        {
            var rows = SelectedBoardParameterRows();
            if (rows.Count == 0) { ShowLargeMessage("取消参数置底", "请先选择一个或多个参数单元格。"); return; }
            foreach (var row in rows) bottomParameters.Remove(Convert.ToString(row.Cells["Parameter"].Value));
            ApplyBottomParameterOrder(); SaveNamingSettings();
            commandState.Text = "已取消 " + rows.Count + " 个参数的置底记忆"; commandState.ForeColor = Color.LimeGreen;
        }
        /// <summary>
        /// Stable sort: unpinned rows first, pinned rows after, each group by recorded position,
        /// with unknown names treated as position 0. With A,B,C at 0,1,2, pinning A gives B,C,A and
        /// unpinning it restores A,B,C. Rows are removed and then re-added as the same row objects.
        /// Nothing happens before the grid has columns.
        /// </summary>
        private void ApplyBottomParameterOrder()
        {
            if (boardParameterGrid.Columns.Count == 0) return;
            var rows = boardParameterGrid.Rows.Cast<DataGridViewRow>().OrderBy(row => bottomParameters.Contains(Convert.ToString(row.Cells["Parameter"].Value)) ? 1 : 0)
                .ThenBy(row => { int index; return boardParameterOriginalOrder.TryGetValue(Convert.ToString(row.Cells["Parameter"].Value), out index) ? index : 0; }).ToList();
            foreach (var row in rows) boardParameterGrid.Rows.Remove(row);
            foreach (var row in rows) boardParameterGrid.Rows.Add(row);
        }
        /// <summary>
        /// Makes the grid's current order the new baseline. Blank names are skipped, and a repeated
        /// name keeps its last index.
        /// </summary>
        private void CaptureBoardParameterOrder()
        {
            boardParameterOriginalOrder.Clear();
            for (int row = 0; row < boardParameterGrid.Rows.Count; row++) {
                string name = Convert.ToString(boardParameterGrid.Rows[row].Cells["Parameter"].Value);
                if (!string.IsNullOrWhiteSpace(name)) boardParameterOriginalOrder[name] = row;
            }
        }
        /// <summary>
        /// Integer only when the ValueType cell exactly equals the integer label; a null row counts
        /// as not integer.
        /// </summary>
        private bool BoardParameterIsInteger(DataGridViewRow row) { return row != null && string.Equals(Convert.ToString(row.Cells["ValueType"].Value), "整型", StringComparison.Ordinal); }
        /// <summary>
        /// Records a new name at the next position, so it sorts after all known names; a name
        /// already known keeps its position.
        /// </summary>
        private void AddBoardParameterRow(string name, string value, string description, string category, string valueType = null)
        {
            if (!boardParameterOriginalOrder.ContainsKey(name)) boardParameterOriginalOrder[name] = boardParameterOriginalOrder.Count;
            // && binds tighter than ||: "int" in any case or the integer label gives integer, and
            // so does a blank type with a PWM_ prefix. Type null with name "PWM_MAX" is integer;
            // type "float" with name "PWM_X" is float.
            string type = string.Equals(valueType, "int", StringComparison.OrdinalIgnoreCase) || string.Equals(valueType, "整型", StringComparison.Ordinal)
                || string.IsNullOrWhiteSpace(valueType) && name.StartsWith("PWM_", StringComparison.OrdinalIgnoreCase) ? "整型" : "浮点型";
            decimal number;
            // Parsable values are reformatted with the invariant culture: "1500.0" becomes "1500"
            // for integer and "0.5" becomes "0.500" for float. Unparsable text is kept as given.
            if (decimal.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                value = number.ToString(type == "整型" ? "0" : "0.000", CultureInfo.InvariantCulture);
            // Cell order is the drag glyph, name, value, type, then description, with null
            // description stored as empty.
            int index = boardParameterGrid.Rows.Add("☰", name, value, type, description ?? "");
            DataGridViewRow row = boardParameterGrid.Rows[index];
            // The category lives in Tag, and a blank category becomes the custom label;
            // StyleBoardParameterGrid reads it to pick the background.
            row.Tag = string.IsNullOrWhiteSpace(category) ? "自定义" : category;
            row.Cells["Value"].Style.Font = new Font("Consolas", 11, FontStyle.Bold);
        }
        private void CopyBoardParameterSelection()
        {
            // When there is nothing to copy, data is null and neither the clipboard nor the status
            // changes. The true argument keeps the data after the program exits.
            DataObject data = boardParameterGrid.GetClipboardContent();
            if (data != null) { Clipboard.SetDataObject(data, true); commandState.Text = "已复制选中的单元格"; commandState.ForeColor = Color.LimeGreen; }
        }
        /// <summary>
        /// Applies the light or dark palette to the grid and each row. Rows get one of three
        /// backgrounds: attitude, PWM amplitude, or any other category. The Value cell gets its own
        /// style, which overrides the row style.
        /// </summary>
        private void StyleBoardParameterGrid(bool light)
        {
            if (boardParameterGrid.Columns.Count == 0) return;
            boardParameterGrid.BackgroundColor = light ? Color.FromArgb(244, 247, 249) : Color.FromArgb(2,10,18);
            boardParameterGrid.GridColor = light ? Color.FromArgb(153, 171, 181) : Color.FromArgb(18, 48, 67);
            boardParameterGrid.ColumnHeadersDefaultCellStyle.BackColor = light ? Color.FromArgb(215,231,239) : Color.FromArgb(5,29,45);
            boardParameterGrid.ColumnHeadersDefaultCellStyle.ForeColor = light ? Color.FromArgb(14, 55, 76) : Color.White;
            boardParameterGrid.ColumnHeadersDefaultCellStyle.SelectionBackColor = boardParameterGrid.ColumnHeadersDefaultCellStyle.BackColor;
            boardParameterGrid.ColumnHeadersDefaultCellStyle.SelectionForeColor = boardParameterGrid.ColumnHeadersDefaultCellStyle.ForeColor;
            boardParameterGrid.DefaultCellStyle.ForeColor = light ? Color.FromArgb(12, 28, 38) : Color.FromArgb(232,245,250);
            boardParameterGrid.DefaultCellStyle.SelectionBackColor = light ? Color.FromArgb(196, 224, 236) : Color.FromArgb(16,94,126);
            boardParameterGrid.DefaultCellStyle.SelectionForeColor = light ? Color.FromArgb(12, 28, 38) : Color.White;
            foreach (DataGridViewRow row in boardParameterGrid.Rows) {
                string category = Convert.ToString(row.Tag);
                Color background = light ? (category == "姿态" ? Color.FromArgb(235,242,246) : category == "PWM幅度" ? Color.FromArgb(228,235,243) : Color.FromArgb(229,240,235)) : (category == "姿态" ? Color.FromArgb(5,27,39) : category == "PWM幅度" ? Color.FromArgb(13,22,41) : Color.FromArgb(8,31,29));
                row.DefaultCellStyle.BackColor = background;
                row.DefaultCellStyle.ForeColor = light ? Color.FromArgb(12, 28, 38) : Color.FromArgb(232,245,250);
                row.DefaultCellStyle.SelectionBackColor = boardParameterGrid.DefaultCellStyle.SelectionBackColor;
                row.DefaultCellStyle.SelectionForeColor = boardParameterGrid.DefaultCellStyle.SelectionForeColor;
                row.Cells["Value"].Style.BackColor = light ? Color.FromArgb(255,249,220) : Color.FromArgb(28,34,30);
                row.Cells["Value"].Style.ForeColor = light ? Color.FromArgb(116,65,0) : Color.FromArgb(255,211,78);
                row.Cells["Value"].Style.SelectionBackColor = light ? Color.FromArgb(245,230,164) : Color.FromArgb(16,94,126);
                row.Cells["Value"].Style.SelectionForeColor = light ? Color.FromArgb(90,50,0) : Color.White;
                // A custom color is applied last with the requested theme passed explicitly, so it
                // matches the theme being styled rather than lightThemeActive.
                Color custom; if (parameterRowColors.TryGetValue(Convert.ToString(row.Cells["Parameter"].Value), out custom)) SetParameterRowColor(row, custom, light);
            }
        }
        /// <summary>
        /// Same brightness threshold as the dialog swatch: at or above 145 gives dark text,
        /// otherwise white.
        /// </summary>
        private static Color ParameterContrast(Color color) { return color.R * 0.299 + color.G * 0.587 + color.B * 0.114 >= 145 ? Color.FromArgb(12, 28, 38) : Color.White; }
        /// <summary>
        /// Light theme shows the stored color as is; dark theme blends it with a dark navy through
        /// MixColor at factor 0.38.
        /// </summary>
        private Color ParameterDisplayColor(Color color, bool light) { return light ? color : MixColor(color, Color.FromArgb(21, 32, 43), 0.38); }
        /// <summary>
        /// Converts the stored color to its display color and derives a selection color by mixing
        /// toward the contrasting text color. Text colors are chosen separately for the normal and
        /// selected backgrounds.
        /// </summary>
        private void SetParameterRowColor(DataGridViewRow row, Color color, bool? light = null)
        {
            color = ParameterDisplayColor(color, light ?? lightThemeActive);
            var selection = MixColor(color, ParameterContrast(color), .18);
            row.DefaultCellStyle.BackColor = color;
            row.DefaultCellStyle.ForeColor = ParameterContrast(color);
            row.DefaultCellStyle.SelectionBackColor = selection;
            row.DefaultCellStyle.SelectionForeColor = ParameterContrast(selection);
            // The Value cell has its own cell style that would override the row colors, so it is
            // set too. The dialog grid has no Value column, hence the check.
            if (row.DataGridView.Columns.Contains("Value")) {
                row.Cells["Value"].Style.BackColor = color;
                row.Cells["Value"].Style.ForeColor = ParameterContrast(color);
                row.Cells["Value"].Style.SelectionBackColor = selection;
                row.Cells["Value"].Style.SelectionForeColor = ParameterContrast(selection);
            }
        }

        /// <summary>
        /// Replaces the selection look of colored rows: the cell is painted normally and then
        /// framed with a 2-pixel border inset by one pixel. Header cells, unselected cells, cells
        /// smaller than 3 pixels and rows without a custom color keep default painting.
        /// </summary>
        private void AttachParameterColorPainting(DataGridView grid)
        {
            grid.CellPainting += delegate(object sender, DataGridViewCellPaintingEventArgs e) {
                if (e.RowIndex < 0 || e.ColumnIndex < 0 || (e.State & DataGridViewElementStates.Selected) == 0 || e.CellBounds.Width < 3 || e.CellBounds.Height < 3) return;
                Color color; if (!parameterRowColors.TryGetValue(Convert.ToString(grid.Rows[e.RowIndex].Cells["Parameter"].Value), out color)) return;
                // The looked-up color only proves the row is colored. The border uses the row's
                // displayed back color, which already carries the theme conversion.
                color = grid.Rows[e.RowIndex].DefaultCellStyle.BackColor;
                e.Paint(e.ClipBounds, DataGridViewPaintParts.Background | DataGridViewPaintParts.Border | DataGridViewPaintParts.ContentBackground | DataGridViewPaintParts.ContentForeground | DataGridViewPaintParts.ErrorIcon | DataGridViewPaintParts.SelectionBackground);
                using (var pen = new Pen(MixColor(color, ParameterContrast(color), .38), 2F)) e.Graphics.DrawRectangle(pen, e.CellBounds.X + 1, e.CellBounds.Y + 1, e.CellBounds.Width - 3, e.CellBounds.Height - 3);
                // Marks the event handled so the grid's own painting doesn't draw over the border.
                e.Handled = true;
            };
        }
        /// <summary>
        /// Puts the named rows first in the given order and appends the rest in their current
        /// order. Unknown names and repeats are dropped, so A,B,C with [C,X,C] becomes C,A,B.
        /// Throws if a pending edit can't be committed.
        /// </summary>
        private void ApplyParameterOrder(IEnumerable<string> names)
        {
            if (!boardParameterGrid.EndEdit()) throw new InvalidOperationException("请先修正参数值，再调整顺序。");
            var ordered = names.Select(FindBoardParameterRow).Where(row => row != null).Distinct().ToList();
            ordered.AddRange(boardParameterGrid.Rows.Cast<DataGridViewRow>().Where(row => !ordered.Contains(row)).ToArray());
            // Clears the current cell before the rows are cleared and re-added.
            boardParameterGrid.CurrentCell = null;
            boardParameterGrid.SuspendLayout();
            try {
                boardParameterGrid.Rows.Clear();
                foreach (var row in ordered) boardParameterGrid.Rows.Add(row);
            } finally { boardParameterGrid.ResumeLayout(); }
            // The new order becomes the baseline and all pins are forgotten.
            bottomParameters.Clear(); CaptureBoardParameterOrder();
        }

        /// <summary>
        /// Returns silently if the current edit can't be committed. The order dialog is shown
        /// modally and disposed when it closes.
        /// </summary>
        private void ShowParameterOrder(object sender, EventArgs e)
        {
            if (!boardParameterGrid.EndEdit()) return;
            using (Form dialog = CreateParameterOrderDialog()) dialog.ShowDialog(this);
        }
    }
}
