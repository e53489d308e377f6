using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace WaterRocketGroundStation
{
    /// <summary>
    /// Drag over a check column: the pressed row decides the new state (an unchecked row starts
    /// checking, a checked one starts unchecking), every row between the pressed row and the
    /// pointer gets it, and rows the drag leaves again go back to what they had.
    /// </summary>
    internal sealed class StationGridCheckDrag
    {
        private readonly DataGridView grid;
        private readonly string column;
        private readonly Action<DataGridViewRow, bool> follow;
        private int anchor = -1;
        private int last = -1;
        private bool target;
        private bool[] original;

        /// <param name="follow">Called for each row whose check changes, with the new state.</param>
        internal StationGridCheckDrag(DataGridView owner, string checkColumn, Action<DataGridViewRow, bool> follow)
        {
            grid = owner;
            column = checkColumn;
            this.follow = follow;
        }

        internal bool Active { get { return anchor >= 0; } }

        internal bool Begin(int row)
        {
            if (row < 0 || row >= grid.Rows.Count || !grid.Columns.Contains(column)) return false;
            // A half-typed cell is committed first, so the drag works on stored values.
            grid.EndEdit();
            original = grid.Rows.Cast<DataGridViewRow>().Select(r => Convert.ToBoolean(r.Cells[column].Value ?? false)).ToArray();
            anchor = last = row;
            target = !original[row];
            Apply();
            return true;
        }

        internal void Extend(int row)
        {
            if (!Active || row < 0) return;
            row = Math.Min(row, Math.Min(grid.Rows.Count, original.Length) - 1);
            if (row == last) return;
            last = row;
            Apply();
        }

        internal void End()
        {
            anchor = last = -1;
            original = null;
        }

        private void Apply()
        {
            int low = Math.Min(anchor, last), high = Math.Max(anchor, last);
            int count = Math.Min(grid.Rows.Count, original.Length);
            for (int i = 0; i < count; i++)
            {
                bool value = i >= low && i <= high ? target : original[i];
                DataGridViewRow row = grid.Rows[i];
                // Only changed cells are written, so CellValueChanged fires once per real change.
                if (Convert.ToBoolean(row.Cells[column].Value ?? false) == value) continue;
                row.Cells[column].Value = value;
                if (follow != null) follow(row, value);
            }
        }
    }

    /// <summary>
    /// Range selection of whole rows by pointer: rows from the pressed row to the row under the
    /// pointer are selected, plus the rows kept from before (Ctrl). Moving past the top or
    /// bottom edge scrolls one row per move.
    /// </summary>
    internal sealed class StationGridRowRange
    {
        private readonly DataGridView grid;
        private bool[] kept;
        private int current = -1;
        internal int Anchor = -1;
        internal MouseButtons Button;
        internal bool Dragging;

        internal StationGridRowRange(DataGridView owner)
        {
            grid = owner;
        }

        /// <summary>
        /// For each row, whether any of its cells (or the row itself) is selected now.
        /// </summary>
        internal bool[] Snapshot()
        {
            return grid.Rows.Cast<DataGridViewRow>().Select(RowSelected).ToArray();
        }

        internal static bool RowSelected(DataGridViewRow row)
        {
            return row.Selected || row.Cells.Cast<DataGridViewCell>().Any(cell => cell.Selected);
        }

        /// <summary>
        /// Selects rows anchor..current (either order) and every row marked in keep; all other
        /// rows are deselected. Only changed rows are touched.
        /// </summary>
        internal static void Select(DataGridView grid, int anchor, int current, bool[] keep)
        {
            int low = Math.Min(anchor, current), high = Math.Max(anchor, current);
            bool rows = grid.SelectionMode == DataGridViewSelectionMode.FullRowSelect || grid.SelectionMode == DataGridViewSelectionMode.RowHeaderSelect;
            for (int i = 0; i < grid.Rows.Count; i++)
            {
                bool select = (i >= low && i <= high) || (keep != null && i < keep.Length && keep[i]);
                DataGridViewRow row = grid.Rows[i];
                if (rows) { if (row.Selected != select) row.Selected = select; continue; }
                foreach (DataGridViewCell cell in row.Cells)
                    if (cell.Visible && cell.Selected != select) cell.Selected = select;
            }
        }

        internal void Begin(int row, bool[] keep, MouseButtons button)
        {
            Anchor = current = row;
            kept = keep;
            Button = button;
            Dragging = true;
            Select(grid, Anchor, row, kept);
        }

        /// <summary>
        /// Shift-press: selects from the last anchor to this row without starting a drag.
        /// </summary>
        internal void ExtendTo(int row, bool[] keep)
        {
            Select(grid, Anchor, row, keep);
        }

        internal void Track(Point point)
        {
            if (!Dragging || grid.Rows.Count == 0) return;
            int row = StationGridPointer.RowUnder(grid, point);
            if (row < 0 || row == current) return;
            current = row;
            Select(grid, Anchor, row, kept);
        }

        internal void End()
        {
            Dragging = false;
            kept = null;
            current = -1;
        }
    }

    internal static class StationGridPointer
    {
        /// <summary>
        /// Row under a point, scrolling one row when the point is above the rows or below the
        /// client area; -1 when there are no rows.
        /// </summary>
        internal static int RowUnder(DataGridView grid, Point point)
        {
            if (grid.Rows.Count == 0) return -1;
            int first = Math.Max(0, grid.FirstDisplayedScrollingRowIndex);
            if (point.Y < grid.ColumnHeadersHeight)
            {
                if (first > 0) grid.FirstDisplayedScrollingRowIndex = first - 1;
                return Math.Max(0, grid.FirstDisplayedScrollingRowIndex);
            }
            DataGridView.HitTestInfo hit = grid.HitTest(Math.Max(0, Math.Min(point.X, grid.ClientSize.Width - 1)), point.Y);
            if (hit.RowIndex >= 0) return hit.RowIndex;
            if (point.Y >= grid.ClientSize.Height)
            {
                int shown = grid.DisplayedRowCount(false);
                if (first + shown < grid.Rows.Count) grid.FirstDisplayedScrollingRowIndex = first + 1;
                return Math.Min(grid.Rows.Count - 1, first + shown);
            }
            return grid.Rows.Count - 1;
        }
    }

    /// <summary>
    /// Grid with a "Use" check column (naming parameters, command buttons). Holding the right
    /// button and moving over rows checks or unchecks them in one sweep. With
    /// NameEnterToPayload, Enter in an editable Name cell commits the name and continues in
    /// the same row's Payload cell.
    /// </summary>
    internal sealed class StationSelectionGrid : DataGridView
    {
        private readonly StationGridCheckDrag drag;

        internal StationSelectionGrid()
        {
            drag = new StationGridCheckDrag(this, "Use", null);
            DoubleBuffered = true;
        }

        internal bool NameEnterToPayload { get; set; }

        /// <summary>
        /// Performs the right-button sweep from row first to row last, as the pointer would.
        /// </summary>
        internal void DragChecksForTest(int first, int last)
        {
            if (!drag.Begin(first)) return;
            drag.Extend(last);
            drag.End();
        }

        /// <summary>
        /// Hands a key to the grid's dialog-key handling, as if it was pressed in the grid or
        /// its editor. Returns whether the key was used.
        /// </summary>
        internal bool SubmitSelectionKey(Keys key)
        {
            return ProcessDialogKey(key);
        }

        private bool MoveNameToPayload(Keys keyData)
        {
            if (!NameEnterToPayload || keyData != Keys.Return) return false;
            DataGridViewCell cell = CurrentCell;
            if (cell == null || cell.OwningColumn.Name != "Name" || !Columns.Contains("Payload")) return false;
            DataGridViewCell payload = cell.OwningRow.Cells["Payload"];
            // Rows whose payload is fixed keep the ordinary Enter behaviour.
            if (payload.ReadOnly || !payload.Visible) return false;
            // A name that cannot be committed keeps the editor where it is.
            if (!EndEdit()) return true;
            CurrentCell = payload;
            BeginEdit(true);
            return true;
        }

        protected override bool ProcessDialogKey(Keys keyData)
        {
            if (MoveNameToPayload(keyData)) return true;
            return base.ProcessDialogKey(keyData);
        }

        protected override bool ProcessDataGridViewKey(KeyEventArgs e)
        {
            if (MoveNameToPayload(e.KeyData)) return true;
            return base.ProcessDataGridViewKey(e);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Right) return;
            HitTestInfo hit = HitTest(e.X, e.Y);
            if (hit.RowIndex >= 0 && drag.Begin(hit.RowIndex)) Capture = true;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (!drag.Active) return;
            if ((e.Button & MouseButtons.Right) == 0) { drag.End(); return; }
            drag.Extend(StationGridPointer.RowUnder(this, e.Location));
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.Button == MouseButtons.Right && drag.Active) { drag.End(); Capture = false; }
        }
    }

    /// <summary>
    /// The board parameter table. Pressing on a parameter name and moving selects a range of
    /// rows (Ctrl keeps the earlier selection, Shift extends from the last pressed row); the
    /// right button does the same on any cell of a row that is not selected yet. Enter in a
    /// Value cell raises ParameterEnter with whether the S key is held (save and send) or not
    /// (save only).
    /// </summary>
    internal sealed class ParameterRangeSelectionGrid : DataGridView
    {
        private readonly StationGridRowRange range;
        private bool sendKeyHeld;

        internal ParameterRangeSelectionGrid()
        {
            range = new StationGridRowRange(this);
            DoubleBuffered = true;
        }

        /// <summary>
        /// Raised for Enter on a Value cell; the argument is true while S is held.
        /// </summary>
        internal event Action<bool> ParameterEnter;

        /// <summary>
        /// Selects rows anchor..current and every row marked true in kept.
        /// </summary>
        internal void SelectRange(int anchor, int current, bool[] kept)
        {
            if (Rows.Count == 0) return;
            anchor = Math.Max(0, Math.Min(anchor, Rows.Count - 1));
            current = Math.Max(0, Math.Min(current, Rows.Count - 1));
            StationGridRowRange.Select(this, anchor, current, kept);
        }

        /// <summary>
        /// The Enter handling of the Value column: returns false for any other key or cell, or
        /// when nobody listens to ParameterEnter.
        /// </summary>
        internal bool SubmitParameterKey(Keys key, bool send)
        {
            Action<bool> handler = ParameterEnter;
            if (key != Keys.Return || handler == null || CurrentCell == null || CurrentCell.OwningColumn.Name != "Value") return false;
            handler(send);
            return true;
        }

        /// <summary>
        /// Moves the current cell to the given cell, committing the edit in progress. Returns
        /// false when the edit cannot be committed (the editor stays open with its text) or
        /// the cell is not in this grid; a refused move also releases the mouse.
        /// </summary>
        internal bool TryNavigateToCell(DataGridViewCell cell)
        {
            if (cell == null || cell.DataGridView != this) return false;
            if (ReferenceEquals(CurrentCell, cell)) return true;
            try { CurrentCell = cell; }
            catch (InvalidOperationException) { }
            bool moved = ReferenceEquals(CurrentCell, cell);
            if (!moved)
            {
                range.End();
                Capture = false;
            }
            return moved;
        }

        /// <summary>
        /// Runs a full click of the given button at a client point through the grid's pointer
        /// handling (press, click, release) and leaves no capture or drag behind.
        /// </summary>
        internal void TestPointerClick(MouseButtons button, Point point)
        {
            MouseEventArgs e = new MouseEventArgs(button, 1, point.X, point.Y, 0);
            OnMouseDown(e);
            OnClick(e);
            OnMouseClick(e);
            OnMouseUp(e);
            range.End();
            Capture = false;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            HitTestInfo hit = HitTest(e.X, e.Y);
            bool onRow = hit.Type == DataGridViewHitTestType.Cell && hit.RowIndex >= 0;
            bool wasSelected = onRow && StationGridRowRange.RowSelected(Rows[hit.RowIndex]);
            bool[] before = range.Snapshot();
            base.OnMouseDown(e);
            if (!onRow || hit.RowIndex >= Rows.Count) return;
            bool nameCell = Columns[hit.ColumnIndex].Name == "Parameter";
            if (!(e.Button == MouseButtons.Left && nameCell) && !(e.Button == MouseButtons.Right && !wasSelected)) return;
            // A refused move (invalid edit elsewhere) starts no selection.
            if (CurrentCell == null || CurrentCell.RowIndex != hit.RowIndex) { Capture = false; return; }
            Keys modifiers = ModifierKeys;
            bool[] keep = (modifiers & Keys.Control) != 0 ? before : null;
            if ((modifiers & Keys.Shift) != 0 && range.Anchor >= 0 && range.Anchor < Rows.Count)
            {
                range.ExtendTo(hit.RowIndex, keep);
                return;
            }
            range.Begin(hit.RowIndex, keep, e.Button);
            Capture = true;
        }

        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);
            if (!range.Dragging) return;
            if (m.Msg == 0x0200) // WM_MOUSEMOVE
            {
                // The held buttons are read from wParam (MK_LBUTTON 1, MK_RBUTTON 2).
                long held = (long)m.WParam;
                bool down = range.Button == MouseButtons.Left ? (held & 1) != 0 : (held & 2) != 0;
                if (down) range.Track(StationListMouse.Point(m.LParam));
                else { range.End(); Capture = false; }
            }
            else if ((m.Msg == 0x0202 && range.Button == MouseButtons.Left) || (m.Msg == 0x0205 && range.Button == MouseButtons.Right) || m.Msg == 0x0215)
            {
                range.End();
                if (m.Msg != 0x0215) Capture = false;
            }
        }

        protected override bool ProcessDialogKey(Keys keyData)
        {
            if (SubmitParameterKey(keyData, sendKeyHeld)) return true;
            return base.ProcessDialogKey(keyData);
        }

        protected override bool ProcessDataGridViewKey(KeyEventArgs e)
        {
            if (SubmitParameterKey(e.KeyData, sendKeyHeld)) return true;
            return base.ProcessDataGridViewKey(e);
        }

        /// <summary>
        /// Keys typed in the cell editor pass here first; S down and up are noted so Enter knows
        /// whether to send.
        /// </summary>
        protected override bool ProcessKeyPreview(ref Message m)
        {
            NoteSendKey(m.Msg, m.WParam);
            return base.ProcessKeyPreview(ref m);
        }

        private void NoteSendKey(int message, IntPtr key)
        {
            if (((long)key & 0xFFFF) != (long)Keys.S) return;
            if (message == 0x0100) sendKeyHeld = true; // WM_KEYDOWN
            else if (message == 0x0101) sendKeyHeld = false; // WM_KEYUP
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.S) sendKeyHeld = true;
            base.OnKeyDown(e);
        }

        protected override void OnKeyUp(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.S) sendKeyHeld = false;
            base.OnKeyUp(e);
        }

        protected override void OnLeave(EventArgs e)
        {
            sendKeyHeld = false;
            base.OnLeave(e);
        }
    }

    /// <summary>
    /// Grid of the parameter order dialog. Holding the right button and moving selects the rows
    /// from the pressed row to the pointer (Ctrl keeps the earlier selection, Shift extends
    /// from the last pressed row); the dialog then drags the selection with the left button.
    /// </summary>
    internal sealed class ParameterOrderGrid : DataGridView
    {
        private readonly StationGridRowRange range;

        internal ParameterOrderGrid()
        {
            range = new StationGridRowRange(this);
            DoubleBuffered = true;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            bool[] before = range.Snapshot();
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Right) return;
            HitTestInfo hit = HitTest(e.X, e.Y);
            if (hit.RowIndex < 0 || hit.RowIndex >= Rows.Count) return;
            Keys modifiers = ModifierKeys;
            bool[] keep = (modifiers & Keys.Control) != 0 ? before : null;
            if ((modifiers & Keys.Shift) != 0 && range.Anchor >= 0 && range.Anchor < Rows.Count)
            {
                range.ExtendTo(hit.RowIndex, keep);
                return;
            }
            range.Begin(hit.RowIndex, keep, MouseButtons.Right);
            Capture = true;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            // The dialog's own handler moves the current cell first; the range is applied after
            // it so the selection is not reset.
            base.OnMouseMove(e);
            if (!range.Dragging) return;
            if ((e.Button & MouseButtons.Right) == 0) { range.End(); return; }
            range.Track(e.Location);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.Button == MouseButtons.Right && range.Dragging) { range.End(); Capture = false; }
        }
    }

    /// <summary>
    /// Grid of the batch colour dialog. Pressing the left button on a row and moving checks or
    /// unchecks the Include column over the rows passed (the pressed row decides which), and a
    /// row's selection follows its check. Moving past the edges scrolls.
    /// </summary>
    internal sealed class ParameterColorSelectionGrid : DataGridView
    {
        private readonly StationGridCheckDrag drag;

        internal ParameterColorSelectionGrid()
        {
            drag = new StationGridCheckDrag(this, "Include", (row, value) => row.Selected = value);
            DoubleBuffered = true;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            HitTestInfo hit = HitTest(e.X, e.Y);
            if (e.Button == MouseButtons.Left && hit.Type == DataGridViewHitTestType.Cell && hit.RowIndex >= 0)
            {
                // The grid's own click selection is skipped: selection mirrors the checks.
                if (!Focused) Focus();
                if (drag.Begin(hit.RowIndex))
                {
                    Capture = true;
                    SyncSelection();
                }
                return;
            }
            base.OnMouseDown(e);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (!drag.Active) return;
            if ((e.Button & MouseButtons.Left) == 0) { drag.End(); return; }
            drag.Extend(StationGridPointer.RowUnder(this, e.Location));
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.Button == MouseButtons.Left && drag.Active) { drag.End(); Capture = false; SyncSelection(); }
        }

        /// <summary>
        /// Selects exactly the checked rows.
        /// </summary>
        private void SyncSelection()
        {
            foreach (DataGridViewRow row in Rows)
            {
                bool value = Convert.ToBoolean(row.Cells["Include"].Value ?? false);
                if (row.Selected != value) row.Selected = value;
            }
        }
    }
}
