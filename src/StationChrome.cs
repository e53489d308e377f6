/*
 * Customizes WinForms field chrome for the ground station: spinner sizing and row alignment, cyan
 * painting of spinner and combo buttons, and a palette-based menu renderer. StationDpi supplies
 * the DPI that StationNumericUpDown uses to scale its width buffer. StationNumericUpDown
 * recomputes its minimum width from its range text on handle creation, on font changes and on
 * every layout, and copies its height from a nearby button whenever its parent lays out.
 * StationFieldChrome subclasses native windows through NativeWindow and keeps one instance per
 * control in a weak table. Before painting, it passes wheel and drag messages to
 * StationChoiceWheelFilter and the combo popup.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace WaterRocketGroundStation
{
    /// <summary>
    /// Reports a control's DPI, never below 96.
    /// </summary>
    internal static class StationDpi
    {
        /// <summary>
        /// Looked up by reflection so the code still loads on frameworks without Control.DeviceDpi;
        /// null there, which sends For to the Graphics route.
        /// </summary>
        private static readonly PropertyInfo deviceDpi = typeof(Control).GetProperty("DeviceDpi");

        internal static int For(Control control)
        {
            if (deviceDpi != null)
            {
                // A failing getter falls through to the Graphics route instead of propagating.
                try { return Math.Max(96, (int)deviceDpi.GetValue(control, null)); }
                catch { }
            }
            try
            {
                // Without a window handle the desktop DC (window handle zero) is measured; any
                // failure on this route yields 96.
                using (Graphics graphics = control.IsHandleCreated
                    ? control.CreateGraphics() : Graphics.FromHwnd(IntPtr.Zero))
                    return Math.Max(96, (int)Math.Round(graphics.DpiX));
            }
            catch { return 96; }
        }
    }

    /// <summary>
    /// Keeps the spinner inside its parent row, with the editor vertically
    /// centered. Range text drives the minimum control width.
    /// </summary>
    internal sealed class StationNumericUpDown : NumericUpDown
    {
        /// <summary>
        /// Reentrancy guards: sizing for EnsureRangeWidth, aligning for RowLayout, settingBounds
        /// for SetBoundsCore. Each is set inside a try and cleared in finally.
        /// </summary>
        private bool sizing, aligning, settingBounds;
        private Control rowOwner;
        /// <summary>
        /// Height copied from the row's reference button; SetBoundsCore and GetPreferredSize never
        /// go below it. Starts at 46 to match the constructor's minimum height.
        /// </summary>
        private int rowHeight = 46;

        /// <summary>
        /// Used to force the native window height when base bounds handling ends at a different
        /// height; the flags keep position, z-order and activation unchanged.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr window, IntPtr after,
            int x, int y, int width, int height, uint flags);

        internal StationNumericUpDown()
        {
            AutoSize = false;
            MinimumSize = new Size(0, 46);
            Height = 46;
        }

        /// <summary>
        /// Width needed to show the widest of Minimum, Maximum and Value in the current format,
        /// plus the up-down buttons and a DPI-scaled buffer.
        /// </summary>
        internal int RequiredWidth
        {
            get
            {
                // Example: ThousandsSeparator false and DecimalPlaces 2 give format F2, so 1234.5
                // is measured as 1234.50 in the current culture.
                string format = (ThousandsSeparator ? "N" : "F") + DecimalPlaces;
                int text = new[] { Minimum, Maximum, Value }.Max(value =>
                    TextRenderer.MeasureText(value.ToString(format, System.Globalization.CultureInfo.CurrentCulture),
                        Font).Width);
                // Widest non-text child, i.e. the up-down buttons; if none exist yet, the system
                // vertical scroll-bar width is used.
                int editor = Controls.Cast<Control>()
                    .Where(child => !(child is TextBoxBase))
                    .Select(child => child.Width)
                    .DefaultIfEmpty(SystemInformation.VerticalScrollBarWidth)
                    .Max();
                // 18 px at 96 DPI, scaled up from there: at 144 DPI it is ceil(18 * 144 / 96) =
                // 27. Example total at 96 DPI: text 60 + buttons 18 + buffer 18 = 96.
                int buffer = Math.Max(18, (int)Math.Ceiling(18 * StationDpi.For(this) / 96.0));
                return text + editor + buffer;
            }
        }

        internal void EnsureRangeWidth()
        {
            // Setting MinimumSize can raise layout, which calls back here through OnLayout; the
            // sizing flag stops that recursion.
            if (sizing || IsDisposed) return;
            sizing = true;
            try
            {
                int required = RequiredWidth;
                // Assigns only on change, so repeated layouts do not keep resetting MinimumSize.
                if (MinimumSize.Width != required)
                    MinimumSize = new Size(required, MinimumSize.Height);
            }
            finally { sizing = false; }
        }

        protected override void SetBoundsCore(int x, int y, int width, int height,
            BoundsSpecified specified)
        {
            // Ignores nested calls raised by its own base call or UpdateBounds.
            if (settingBounds) return;
            // Height never drops below rowHeight: a request for 23 with rowHeight 46 targets 46.
            int requested = Math.Max(rowHeight, height);
            // Skips work when already at the target; width is compared against the larger of the
            // request and MinimumSize.Width.
            if (Left == x && Top == y && Width == Math.Max(width, MinimumSize.Width) && Height == requested) return;
            settingBounds = true;
            try
            {
                // The base call gets the raw height; the check below detects when the resulting
                // height differs from the target.
                base.SetBoundsCore(x, y, width, height, specified);
                if (Height == requested) return;
                // Resizes only the native window, then UpdateBounds brings the managed Width and
                // Height in line with it.
                if (IsHandleCreated) SetWindowPos(Handle, IntPtr.Zero, 0, 0, Width, requested, 0x0002 | 0x0004 | 0x0010);
                UpdateBounds(Left, Top, Width, requested);
            }
            finally { settingBounds = false; }
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            // While the filter disables selection, the wheel is consumed: marking
            // HandledMouseEventArgs handled stops the default wheel processing and the value stays
            // unchanged.
            if (!StationChoiceWheelFilter.SelectionEnabled)
            {
                HandledMouseEventArgs handled = e as HandledMouseEventArgs;
                if (handled != null) handled.Handled = true;
                return;
            }
            base.OnMouseWheel(e);
        }

        public override Size GetPreferredSize(Size proposedSize)
        {
            Size preferred = base.GetPreferredSize(proposedSize);
            // Keeps the preferred width but never reports a height below the row height, so
            // auto-sizing containers do not shrink the spinner.
            return new Size(preferred.Width, Math.Max(rowHeight, preferred.Height));
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            EnsureRangeWidth();
            // Reapplies the row height once a native window exists, so SetWindowPos can now force
            // it.
            SetBoundsCore(Left, Top, Width, Math.Max(Height, rowHeight), BoundsSpecified.Height);
        }

        protected override void OnFontChanged(EventArgs e)
        {
            base.OnFontChanged(e);
            EnsureRangeWidth();
        }

        protected override void OnParentChanged(EventArgs e)
        {
            // Detaches from the previous parent before attaching to the new one, so only the
            // current parent's Layout event is observed.
            if (rowOwner != null) rowOwner.Layout -= RowLayout;
            base.OnParentChanged(e);
            rowOwner = Parent;
            if (rowOwner != null) rowOwner.Layout += RowLayout;
        }

        private void RowLayout(object sender, LayoutEventArgs e)
        {
            if (aligning || Parent == null || Dock == DockStyle.Fill) return;
            // A candidate button is 30 to 100 px tall with its top within max(16, half its height)
            // of ours; the horizontally nearest wins. Example: a 40 px button at top 100 matches a
            // spinner at top 110, since 10 < 20.
            Button reference = Parent.Controls.OfType<Button>()
                .Where(b => b.Height >= 30 && b.Height <= 100 && Math.Abs(b.Top - Top) < Math.Max(16, b.Height / 2))
                .OrderBy(b => Math.Abs(b.Left - Left)).FirstOrDefault();
            if (reference == null) return;
            aligning = true;
            try
            {
                // Setting Height or Top raises parent layout again; the aligning flag keeps that
                // from re-entering.
                rowHeight = reference.Height;
                if (Height != reference.Height) Height = reference.Height;
                // FlowLayoutPanel positions children itself, so the button's vertical margins are
                // copied. TableLayoutPanel also positions children and is left alone, and other
                // parents get Top set directly.
                if (Parent is FlowLayoutPanel)
                    Margin = new Padding(Margin.Left, reference.Margin.Top, Margin.Right, reference.Margin.Bottom);
                else if (!(Parent is TableLayoutPanel) && Top != reference.Top) Top = reference.Top;
            }
            finally { aligning = false; }
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            EnsureRangeWidth();
            base.OnLayout(e);
            // Centers each text editor vertically, at least 1 px from the top. Example: client
            // height 44 and editor height 20 give top 12.
            foreach (TextBoxBase editor in Controls.OfType<TextBoxBase>())
                editor.Top = Math.Max(1, (ClientSize.Height - editor.Height) / 2);
        }

        protected override void Dispose(bool disposing)
        {
            // Unsubscribes so the parent's Layout event no longer references this control.
            if (disposing && rowOwner != null) rowOwner.Layout -= RowLayout;
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Paints spinner buttons and combo drop-down buttons with the station cyan.
    /// Visual-only: focus and keyboard paths stay native.
    /// </summary>
    internal sealed class StationFieldChrome : NativeWindow
    {
        /// <summary>
        /// One chrome per control; weak keys let a disposed control and its chrome be collected
        /// together.
        /// </summary>
        private static readonly ConditionalWeakTable<Control, StationFieldChrome> styles =
            new ConditionalWeakTable<Control, StationFieldChrome>();
        /// <summary>
        /// owner is the field whose colors and state drive painting; surface is the window actually
        /// subclassed, the up-down child for spinners or the field itself otherwise.
        /// </summary>
        private readonly Control owner, surface;
        /// <summary>
        /// True for spinner button windows: selects chevron painting, hot tracking and full custom
        /// paint instead of an overlay on native painting.
        /// </summary>
        private readonly bool spin;
        /// <summary>
        /// Created on the first PrepareDropDown and reused, receiving the list window on each later
        /// call.
        /// </summary>
        private StationComboPopup popup;

        [DllImport("user32.dll")]
        private static extern bool GetComboBoxInfo(IntPtr h, ref ComboInfo info);
        [DllImport("user32.dll")] private static extern bool ValidateRect(IntPtr h, IntPtr r);
        [DllImport("user32.dll")] private static extern bool RedrawWindow(IntPtr h, IntPtr r, IntPtr region, uint flags);
        [DllImport("user32.dll")] private static extern IntPtr GetDC(IntPtr h);
        [DllImport("user32.dll")] private static extern int ReleaseDC(IntPtr h, IntPtr dc);

        /// <summary>
        /// With attach false, only the fields are set and no window is subclassed. Otherwise the
        /// NativeWindow follows the surface's handle as it is created and destroyed, including when
        /// it is recreated.
        /// </summary>
        private StationFieldChrome(Control field, Control painted, bool numeric, bool attach = true)
        {
            owner = field; surface = painted; spin = numeric;
            if (!attach) return;
            painted.HandleCreated += (sender, e) => AssignHandle(painted.Handle);
            painted.HandleDestroyed += (sender, e) => ReleaseHandle();
            if (painted.IsHandleCreated) AssignHandle(painted.Handle);
        }

        internal static void Apply(Control field)
        {
            ComboBox combo = field as ComboBox;
            // Registration runs on every call, while GetValue creates at most one chrome per
            // control.
            if (combo != null) StationChoiceWheelFilter.Register(combo);
            NumericUpDown numeric = field as NumericUpDown;
            if (numeric != null)
            {
                // Only up-down children present at this moment are subclassed; the text box child
                // is skipped so text editing stays native.
                foreach (Control child in numeric.Controls)
                    if (!(child is TextBoxBase))
                        styles.GetValue(child, c => new StationFieldChrome(field, c, true));
                return;
            }
            styles.GetValue(field, c => new StationFieldChrome(c, c, false));
        }

        internal static void PrepareDropDown(ComboBox combo)
        {
            StationFieldChrome chrome;
            // Does nothing for combos that were never passed to Apply.
            if (!styles.TryGetValue(combo, out chrome)) return;
            ComboInfo info = new ComboInfo { Size = Marshal.SizeOf(typeof(ComboInfo)) };
            // COMBOBOXINFO needs its size field set before the call; without a list window handle
            // there is nothing to attach.
            if (!GetComboBoxInfo(combo.Handle, ref info) || info.List == IntPtr.Zero) return;
            if (chrome.popup == null) chrome.popup = new StationComboPopup(combo);
            chrome.popup.Attach(info.List);
        }

        internal static StationComboPopup PopupForTest(ComboBox combo)
        {
            StationFieldChrome chrome;
            return styles.TryGetValue(combo, out chrome) ? chrome.popup : null;
        }

        private void Draw(Graphics graphics)
        {
            if (owner.IsDisposed) return;
            // State is saved and restored so the clipping changes do not leak into the caller's
            // Graphics.
            GraphicsState original = graphics.Save();
            try
            {
                graphics.SetClip(surface.ClientRectangle, CombineMode.Intersect);
                // Intersects the clip with every ancestor's client area, mapped into surface
                // coordinates, so glyphs never paint past a parent that crops the field.
                for (Control parent = surface.Parent; parent != null; parent = parent.Parent)
                {
                    Point origin = surface.PointToClient(parent.PointToScreen(Point.Empty));
                    graphics.SetClip(new Rectangle(origin, parent.ClientSize), CombineMode.Intersect);
                }
                // The palette follows the owner's background brightness; the hot color applies
                // only to spinners whose button window is under the cursor.
                bool light = owner.BackColor.GetBrightness() > .5f;
                bool hot = spin && surface.ClientRectangle.Contains(
                    surface.PointToClient(Control.MousePosition));
                Color fill = light ? (hot ? Color.FromArgb(214, 238, 246) : Color.FromArgb(232, 244, 248))
                    : (hot ? Color.FromArgb(20, 78, 99) : Color.FromArgb(14, 57, 74));
                Color ink = owner.Enabled ? (light ? Color.FromArgb(0, 113, 144) : Color.FromArgb(78, 207, 228)) : Color.Gray;
                Rectangle glyphRegion = surface.ClientRectangle;
                ComboBox combo = owner as ComboBox;
                if (!spin)
                {
                    // Only the combo's own drop-down button area is painted.
                    if (combo == null || Handle != combo.Handle) return;
                    ComboInfo box = new ComboInfo { Size = Marshal.SizeOf(typeof(ComboInfo)) };
                    if (!GetComboBoxInfo(Handle, ref box)) return;
                    // Combo painting is limited to the native drop-down button rectangle reported
                    // by COMBOBOXINFO.
                    glyphRegion = Rectangle.FromLTRB(
                        box.Button.Left, box.Button.Top, box.Button.Right, box.Button.Bottom);
                }
                using (Brush background = new SolidBrush(fill))
                    graphics.FillRectangle(background, glyphRegion);
                using (Pen pen = new Pen(ink, 1.8f))
                {
                    int cx = glyphRegion.Left + glyphRegion.Width / 2, cy = glyphRegion.Top + glyphRegion.Height / 2;
                    if (spin)
                    {
                        // Chevrons sit at a quarter and at three quarters of the height, with a
                        // separator at the middle: for height 40, at y 10, 30 and 20.
                        int top = glyphRegion.Top + glyphRegion.Height / 4, bottom = glyphRegion.Top + glyphRegion.Height * 3 / 4;
                        graphics.DrawLines(pen, new[] { new Point(cx - 4, top + 2), new Point(cx, top - 2), new Point(cx + 4, top + 2) });
                        graphics.DrawLines(pen, new[] { new Point(cx - 4, bottom - 2), new Point(cx, bottom + 2), new Point(cx + 4, bottom - 2) });
                        using (Pen separator = new Pen(light ? Color.FromArgb(200, 220, 228) : Color.FromArgb(34, 85, 105)))
                            graphics.DrawLine(separator, glyphRegion.Left + 3, glyphRegion.Top + glyphRegion.Height / 2,
                                glyphRegion.Right - 3, glyphRegion.Top + glyphRegion.Height / 2);
                    }
                    else if (combo != null)
                    {
                        // The arrow points up while the list is open (direction -1) and down
                        // otherwise.
                        int direction = combo.DroppedDown ? -1 : 1; cy = glyphRegion.Top + glyphRegion.Height / 2;
                        graphics.DrawLines(pen, new[] {
                            new Point(cx - 4, cy - 2 * direction), new Point(cx, cy + 2 * direction),
                            new Point(cx + 4, cy - 2 * direction) });
                    }
                }
            }
            finally { graphics.Restore(original); }
        }

        /// <summary>
        /// Order matters: wheel blocking, popup drag forwarding and combo wheel handling come
        /// before any painting, and each swallows the message it handles.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            // Swallow wheel input while the filter blocks value changes.
            if ((m.Msg == 0x20A || m.Msg == 0x20E) && StationChoiceWheelFilter.BlocksValueWheel(owner))
            { m.Result = IntPtr.Zero; return; }
            if (popup != null && popup.ForwardDrag(ref m)) { m.Result = IntPtr.Zero; return; }
            if (!spin && owner is ComboBox && (m.Msg == 0x20A || m.Msg == 0x20E) &&
                StationChoiceWheelFilter.HandleWheel((ComboBox)owner, ref m))
            { m.Result = IntPtr.Zero; return; }
            // WM_PRINT and WM_PRINTCLIENT paint spinners into the supplied device context.
            if (spin && (m.Msg == 0x317 || m.Msg == 0x318) && m.WParam != IntPtr.Zero)
            {
                using (Graphics graphics = Graphics.FromHdc(m.WParam))
                    Draw(graphics);
                m.Result = IntPtr.Zero;
                return;
            }
            // Background erase is reported as done (result 1), so only Draw paints the spinner.
            if (spin && m.Msg == 0x14) { m.Result = new IntPtr(1); return; }
            // The spinner button is fully custom painted; ValidateRect clears the update region so
            // Windows stops resending WM_PAINT.
            if (spin && m.Msg == 0xF)
            {
                using (Graphics graphics = Graphics.FromHwnd(Handle)) Draw(graphics);
                ValidateRect(Handle, IntPtr.Zero);
                m.Result = IntPtr.Zero;
                return;
            }
            // For a non-spinner window other than the owner's own handle, the background is
            // cleared to the owner's back color.
            if (!spin && m.Msg == 0x14 && Handle != owner.Handle)
            {
                IntPtr dc = GetDC(Handle);
                if (dc != IntPtr.Zero)
                {
                    try { using (Graphics g = Graphics.FromHdc(dc)) g.Clear(owner.BackColor); }
                    finally { ReleaseDC(Handle, dc); }
                }
                m.Result = new IntPtr(1); return;
            }
            base.WndProc(ref m);
            // Repaint the combo button on top of the native painting.
            if (!spin && m.Msg == 0xF)
                using (Graphics graphics = Graphics.FromHwnd(Handle)) Draw(graphics);
            // Printing a combo also overlays the button on the native output.
            if (!spin && (m.Msg == 0x317 || m.Msg == 0x318) && m.WParam != IntPtr.Zero)
                using (Graphics graphics = Graphics.FromHdc(m.WParam)) Draw(graphics);
            // Mouse move, press and release invalidate the spinner so hot color changes show.
            if (spin && (m.Msg == 0x200 || m.Msg == 0x201 || m.Msg == 0x202))
                RedrawWindow(Handle, IntPtr.Zero, IntPtr.Zero, 0x0001);
        }

        private struct Rect { public int Left, Top, Right, Bottom; }
        /// <summary>
        /// Sequential layout matching the Win32 COMBOBOXINFO structure: size, item and button
        /// rectangles, button state, then combo, edit and list window handles.
        /// </summary>
        private struct ComboInfo
        {
            public int Size; public Rect Item, Button; public int State;
            public IntPtr Combo, Edit, List;
        }
    }

    /// <summary>
    /// Menu renderer in the station palette, with light and dark variants.
    /// </summary>
    internal sealed class StationMenuRenderer : ToolStripRenderer
    {
        /// <summary>
        /// Selects the light palette when true and the dark one otherwise; every color property
        /// reads it on each call, so a change shows on the next paint.
        /// </summary>
        internal bool Light;
        internal Color Surface { get { return Light ? Color.FromArgb(238, 246, 249) : Color.FromArgb(8, 29, 43); } }
        private Color Ink { get { return Light ? Color.FromArgb(23, 55, 70) : Color.FromArgb(227, 242, 249); } }
        private Color Accent { get { return Light ? Color.FromArgb(27, 121, 153) : Color.FromArgb(59, 185, 213); } }

        protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
        {
            // Clears the strip, then draws a 3 px accent band down the left edge.
            e.Graphics.Clear(Surface);
            using (Brush brush = new SolidBrush(Accent))
                e.Graphics.FillRectangle(brush, 0, 0, 3, e.ToolStrip.Height);
        }

        protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
        {
            // Width-1 and Height-1 keep the outline inside the strip, clamped at 0 for an empty
            // strip.
            using (Pen pen = new Pen(Light ? Color.FromArgb(144, 184, 201) : Color.FromArgb(36, 104, 129)))
                e.Graphics.DrawRectangle(pen, 0, 0, Math.Max(0, e.ToolStrip.Width - 1), Math.Max(0, e.ToolStrip.Height - 1));
        }

        protected override void OnRenderImageMargin(ToolStripRenderEventArgs e)
        {
            using (Brush brush = new SolidBrush(Light ? Color.FromArgb(223, 237, 243) : Color.FromArgb(11, 39, 55)))
                e.Graphics.FillRectangle(brush, e.AffectedBounds);
        }

        protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
        {
            // Only a selected, enabled item gets a highlight; others keep the background painted
            // beneath them.
            if (!e.Item.Selected || !e.Item.Enabled) return;
            // Inset 2 px horizontally and 1 px vertically, at least 1 px each way, then filled
            // with a horizontal gradient (angle 0) and a 3 px accent bar on its left.
            Rectangle bounds = new Rectangle(2, 1, Math.Max(1, e.Item.Width - 4), Math.Max(1, e.Item.Height - 2));
            using (System.Drawing.Drawing2D.LinearGradientBrush brush =
                new System.Drawing.Drawing2D.LinearGradientBrush(bounds,
                    Light ? Color.FromArgb(201, 230, 239) : Color.FromArgb(19, 80, 104),
                    Light ? Color.FromArgb(218, 240, 247) : Color.FromArgb(13, 55, 77), 0f))
                e.Graphics.FillRectangle(brush, bounds);
            using (Brush accent = new SolidBrush(Accent)) e.Graphics.FillRectangle(accent, bounds.Left, bounds.Top, 3, bounds.Height);
        }

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            // Disabled text uses a muted palette color instead of Ink.
            e.TextColor = e.Item.Enabled ? Ink : (Light ? Color.FromArgb(134, 155, 164) : Color.FromArgb(98, 130, 145));
            base.OnRenderItemText(e);
        }

        protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
        {
            // The line starts at x 28 and ends 8 px before the right edge, but never before its
            // start.
            using (Pen pen = new Pen(Light ? Color.FromArgb(186, 210, 220) : Color.FromArgb(27, 67, 87)))
                e.Graphics.DrawLine(pen, 28, e.Item.Height / 2, Math.Max(28, e.Item.Width - 8), e.Item.Height / 2);
        }

        protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e)
        {
            e.ArrowColor = e.Item.Enabled ? Accent : Color.Gray;
            base.OnRenderArrow(e);
        }

        protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e)
        {
            // Draws a rounded check mark centered in the image rectangle instead of the default
            // check.
            Rectangle box = e.ImageRectangle; int cx = box.Left + box.Width / 2, cy = box.Top + box.Height / 2;
            using (Pen pen = new Pen(Accent, 2f) { StartCap = System.Drawing.Drawing2D.LineCap.Round,
                EndCap = System.Drawing.Drawing2D.LineCap.Round })
                e.Graphics.DrawLines(pen, new[] { new Point(cx - 5, cy), new Point(cx - 1, cy + 4), new Point(cx + 6, cy - 5) });
        }
    }
}
