using System;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace WaterRocketGroundStation
{
    /// <summary>
    /// The "wheel selects choices" preference. While SelectionEnabled is false the mouse wheel
    /// never changes a closed combo box or a spinner; an open list still scrolls.
    /// </summary>
    internal static class StationChoiceWheelFilter
    {
        private static readonly ConditionalWeakTable<ComboBox, object> registered = new ConditionalWeakTable<ComboBox, object>();

        internal static bool SelectionEnabled { get; set; }

        internal static void Register(ComboBox combo)
        {
            object existing;
            if (combo == null || registered.TryGetValue(combo, out existing)) return;
            registered.Add(combo, null);
            combo.MouseWheel += delegate(object sender, MouseEventArgs e)
            {
                HandledMouseEventArgs handled = e as HandledMouseEventArgs;
                if (handled != null && BlocksValueWheel(combo)) handled.Handled = true;
            };
        }

        internal static bool BlocksValueWheel(Control owner)
        {
            if (SelectionEnabled) return false;
            ComboBox combo = owner as ComboBox;
            if (combo != null) return !combo.DroppedDown;
            return owner is NumericUpDown || owner is UpDownBase;
        }

        /// <summary>
        /// With selection enabled, one wheel notch moves a closed combo one item (up selects the
        /// previous item). Returns true when the message was used.
        /// </summary>
        internal static bool HandleWheel(ComboBox combo, ref Message m)
        {
            if (combo.DroppedDown || combo.Items.Count == 0) return false;
            if (!SelectionEnabled) return true;
            int delta = (short)((m.WParam.ToInt64() >> 16) & 0xFFFF);
            if (delta == 0) return true;
            int index = Math.Max(0, Math.Min(combo.Items.Count - 1, combo.SelectedIndex + (delta > 0 ? -1 : 1)));
            if (index != combo.SelectedIndex) combo.SelectedIndex = index;
            return true;
        }
    }
}
