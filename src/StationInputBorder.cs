/*
 * Restyles two native controls by intercepting their window messages. StationInputBorder
 * subclasses a FixedSingle TextBox, one instance per box in a weak table, and sets 6 px side
 * margins. After each native non-client paint it draws a 1 px frame colored by focus and
 * background brightness, and focus changes force that frame to repaint. StationProgressBar
 * suppresses background erase and native painting and fills its track in proportion to Value.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using System.Drawing;
using System.Runtime.InteropServices;

namespace WaterRocketGroundStation
{
    /// <summary>
    /// Draws a 1-px border on a FixedSingle TextBox without changing its
    /// preferred height.
    /// </summary>
    internal sealed class StationInputBorder : NativeWindow
    {
        private readonly TextBox field;
        private static readonly ConditionalWeakTable<TextBox, StationInputBorder> borders =
            new ConditionalWeakTable<TextBox, StationInputBorder>();

        [DllImport("user32.dll")] private static extern IntPtr GetWindowDC(IntPtr h);
        [DllImport("user32.dll")] private static extern int ReleaseDC(IntPtr h, IntPtr dc);
        [DllImport("user32.dll")] private static extern bool RedrawWindow(IntPtr h, IntPtr rect, IntPtr region, uint flags);
        [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr w, IntPtr l);

        private StationInputBorder(TextBox box)
        {
            field = box;
            // The handle can be recreated, so subclassing and margins are reapplied on each handle
            // creation.
            box.HandleCreated += (sender, e) =>
            {
                AssignHandle(box.Handle);
                ConfigureMargins();
            };
            box.HandleDestroyed += (sender, e) => ReleaseHandle();
            box.GotFocus += (sender, e) => Refresh();
            box.LostFocus += (sender, e) => Refresh();
            if (box.IsHandleCreated)
            {
                AssignHandle(box.Handle);
                ConfigureMargins();
            }
        }

        /// <summary>
        /// EM_SETMARGINS with wParam 3 sets both margins; lParam packs left in the low word and
        /// right in the high word, 6 px each. Multiline boxes are left unchanged.
        /// </summary>
        private void ConfigureMargins()
        {
            // Keep text inside the border on both horizontal sides.
            if (!field.Multiline)
                SendMessage(Handle, 0xD3 /* EM_SETMARGINS */, new IntPtr(3 /* left+right */),
                    new IntPtr((6 << 16) | 6));
        }

        private void Refresh()
        {
            // RDW_FRAME also invalidates the non-client area, which brings a new WM_NCPAINT and so
            // a border in the current focus color.
            if (Handle != IntPtr.Zero)
                RedrawWindow(Handle, IntPtr.Zero, IntPtr.Zero, 0x0001 | 0x0400);
        }

        internal static void Apply(TextBox box)
        {
            // Only FixedSingle boxes get a border; a repeated call reuses the instance and just
            // repaints it.
            if (box.BorderStyle != BorderStyle.FixedSingle) return;
            borders.GetValue(box, b => new StationInputBorder(b)).Refresh();
        }

        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);
            // Draws after the native frame so the outline lies on top; the window DC covers the
            // non-client area.
            if (m.Msg != 0x85 /* WM_NCPAINT */ || field.IsDisposed || Handle == IntPtr.Zero) return;
            IntPtr dc = GetWindowDC(Handle);
            if (dc == IntPtr.Zero) return;
            try
            {
                using (Graphics graphics = Graphics.FromHdc(dc))
                using (Pen pen = new Pen(field.Focused ? Color.FromArgb(10, 170, 201)
                    : field.BackColor.GetBrightness() > .5f ? Color.FromArgb(156, 186, 197)
                    : Color.FromArgb(57, 108, 128)))
                    graphics.DrawRectangle(pen, 0, 0, Math.Max(1, field.Width - 1),
                        Math.Max(1, field.Height - 1));
            }
            finally { ReleaseDC(Handle, dc); }
        }
    }

    internal sealed class StationProgressBar : ProgressBar
    {
        [DllImport("user32.dll")] private static extern bool ValidateRect(IntPtr h, IntPtr r);

        private void DrawTrack(Graphics graphics)
        {
            // Track color follows the parent's brightness; with no parent the dark track is used.
            bool light = Parent != null && Parent.BackColor.GetBrightness() > .5f;
            graphics.Clear(light ? Color.FromArgb(225, 237, 242) : Color.FromArgb(12, 47, 63));
            if (Value <= Minimum) return;
            // Fill width is Width times the filled fraction of the range: Width 200, Minimum 0,
            // Maximum 100 and Value 25 give 50 px. Max(1) guards against a zero range.
            using (Brush brush = new SolidBrush(Color.FromArgb(13, 154, 184)))
                graphics.FillRectangle(brush, 0, 0,
                    Width * (Value - Minimum) / Math.Max(1, Maximum - Minimum), Height);
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == 0x14) { m.Result = new IntPtr(1); return; } // no background erase
            // WM_PRINT and WM_PRINTCLIENT draw into the supplied device context.
            if ((m.Msg == 0x317 || m.Msg == 0x318) && m.WParam != IntPtr.Zero)
            {
                using (Graphics graphics = Graphics.FromHdc(m.WParam))
                    DrawTrack(graphics);
                m.Result = IntPtr.Zero;
                return;
            }
            if (m.Msg != 0xF || !IsHandleCreated) { base.WndProc(ref m); return; }
            // Paint the progress fill directly instead of the native
            // progress-chunk rendering.
            using (Graphics graphics = Graphics.FromHwnd(Handle)) DrawTrack(graphics);
            // Validating keeps the same WM_PAINT from arriving again.
            ValidateRect(Handle, IntPtr.Zero);
            m.Result = IntPtr.Zero;
        }
    }
}
