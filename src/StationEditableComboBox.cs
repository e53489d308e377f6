using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace WaterRocketGroundStation
{
    /// <summary>
    /// An editable combo box whose selector button opens and closes the list. The edit part of
    /// the native combo keeps the control's font.
    /// </summary>
    internal sealed class StationEditableComboBox : ComboBox
    {
        [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll")] private static extern IntPtr FindWindowEx(IntPtr parent, IntPtr after, string className, string title);

        internal StationEditableComboBox() { DropDownStyle = ComboBoxStyle.DropDown; }

        /// <summary>The arrow button at the right edge, in client coordinates.</summary>
        internal Rectangle SelectorButtonBounds
        {
            get { int width = SystemInformation.VerticalScrollBarWidth + 2; return new Rectangle(Math.Max(0, ClientSize.Width - width), 0, width, ClientSize.Height); }
        }

        internal void ClosePopupFromArrow() { if (DroppedDown) DroppedDown = false; }

        /// <summary>
        /// Gives the native edit child (WM_SETFONT) the combo's font; a recreated handle loses it.
        /// Without a handle, or where the edit child cannot be reached, nothing changes.
        /// </summary>
        internal static void MatchNativeEditFont(ComboBox field)
        {
            if (field == null || !field.IsHandleCreated || field.DropDownStyle == ComboBoxStyle.DropDownList) return;
            try
            {
                IntPtr edit = FindWindowEx(field.Handle, IntPtr.Zero, "Edit", null);
                if (edit != IntPtr.Zero) SendMessage(edit, 0x30, field.Font.ToHfont(), new IntPtr(1));
            }
            catch (DllNotFoundException) { }
            catch (EntryPointNotFoundException) { }
        }
    }
}
