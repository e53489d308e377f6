using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace WaterRocketGroundStation
{
    public partial class MainFormV2 : StationForm
    {
        [DllImport("user32.dll")] static extern void mouse_event(uint flags, uint dx, uint dy, uint data, UIntPtr extraInfo);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] internal static extern IntPtr FindWindow(string className, string title);

        // ---- Control factories ----

        /// <summary>
        /// A station button: StyleButton gives the look and the readable caption; a null handler
        /// leaves the click unwired.
        /// </summary>
        private Button B(string text, EventHandler click)
        {
            Button button = new Button { Text = text };
            if (click != null) button.Click += click;
            StyleButton(button);
            return button;
        }

        /// <summary>A station button whose click is wired by the caller.</summary>
        private Button B(string text) { return B(text, null); }

        /// <summary>
        /// A station button at a fixed place in a hand-laid dialog. A cancel button closes a modal
        /// dialog with DialogResult.Cancel.
        /// </summary>
        private Button B(string text, int x, int y, int width, int height, bool cancel = false)
        {
            Button button = B(text, null);
            button.SetBounds(x, y, width, height);
            if (cancel) button.DialogResult = DialogResult.Cancel;
            return button;
        }

        /// <summary>
        /// A label that sizes itself to its text, in the station font at the given size and
        /// colour. Theme code maps the colour on a theme switch.
        /// </summary>
        private Label L(string text, float size, Color color)
        {
            return new Label { Text = text, AutoSize = true, ForeColor = color, Font = new Font("Microsoft YaHei UI", size) };
        }

        /// <summary>The same as L, painted through an off-screen buffer.</summary>
        private BufferedLabel BL(string text, float size, Color color)
        {
            return new BufferedLabel { Text = text, AutoSize = true, ForeColor = color, Font = new Font("Microsoft YaHei UI", size) };
        }

        /// <summary>A spinner whose range is set before its value, so the value is never clamped.</summary>
        private NumericUpDown D(decimal value, decimal minimum, decimal maximum, decimal increment, int decimals)
        {
            return new NumericUpDown { Minimum = minimum, Maximum = maximum, Increment = increment, DecimalPlaces = decimals, Value = value, Font = new Font("Microsoft YaHei UI", 12f) };
        }

        /// <summary>
        /// Round-trip text for a recorded value: a TEE line read back gives the same double.
        /// </summary>
        private string V(double value) { return value.ToString("R", System.Globalization.CultureInfo.InvariantCulture); }

        /// <summary>Shows a message in the station's themed message box, owned by this form.</summary>
        private void ShowLargeMessage(string title, string text)
        {
            StationMessageBox.Show(this, text, title, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        // ---- DPI ----

        /// <summary>A length in 96-DPI pixels converted to this form's DPI.</summary>
        private int LogicalDpi(int value) { return (int)Math.Round(value * StationDpi.For(this) / 96d); }
        private int ScaleX(int value) { return LogicalDpi(value); }
        private int ScaleY(int value) { return LogicalDpi(value); }

        // ---- Control helpers ----

        /// <summary>DoubleBuffered is protected, so it is set through reflection on this one control.</summary>
        private static void EnableControlDoubleBuffer(Control control)
        {
            PropertyInfo property = typeof(Control).GetProperty("DoubleBuffered", BindingFlags.Instance | BindingFlags.NonPublic);
            if (property != null) property.SetValue(control, true, null);
        }

        /// <summary>
        /// Input controls (text boxes, combo boxes, spinners and lists) all use the station font
        /// family; size and style stay as they are.
        /// </summary>
        private void NormalizeInputFont(Control control)
        {
            if (!(control is TextBoxBase || control is ComboBox || control is NumericUpDown || control is ListBox)) return;
            Font font = control.Font;
            if (font.Name == "Microsoft YaHei UI" || font.OriginalFontName == "Microsoft YaHei UI") return;
            control.Font = new Font("Microsoft YaHei UI", font.Size, font.Style);
        }

        /// <summary>
        /// Rounds the control's corners with the given radius, again after every resize.
        /// </summary>
        private void SetCorners(Control control, int radius)
        {
            EventHandler shape = delegate
            {
                if (control.Width <= 0 || control.Height <= 0) return;
                int fitting = Math.Min(radius, Math.Min(control.Width, control.Height) / 2);
                using (GraphicsPath path = SettingsFieldPanel.RoundedRectangle(new RectangleF(0, 0, control.Width - 1, control.Height - 1), fitting))
                {
                    Region old = control.Region;
                    control.Region = new Region(path);
                    if (old != null) old.Dispose();
                }
            };
            control.Resize += shape;
            shape(control, EventArgs.Empty);
        }

        /// <summary>
        /// Height the flow panel needs to show all its children at the given width, wrapping as
        /// its own layout does, padding included.
        /// </summary>
        private static int FlowContentHeight(FlowLayoutPanel flow, int width)
        {
            return flow.GetPreferredSize(new Size(Math.Max(1, width), 0)).Height;
        }

        /// <summary>
        /// In a settings value cell that holds several controls, the first one that is not a
        /// label is the input the caption lines up with.
        /// </summary>
        private static bool EffectiveSettingsInput(Control control) { return IsNotLabel(control); }

        /// <summary>
        /// A caption in the first column of a settings table, spanning that column only, is
        /// placed by the value control beside it. Full-width notes are not.
        /// </summary>
        private static bool ControlDrivesAdjacentSettingsCaption(Label label)
        {
            TableLayoutPanel table = label.Parent as TableLayoutPanel;
            return table != null && table.GetPositionFromControl(label).Column == 0 && table.GetColumnSpan(label) == 1;
        }

        /// <summary>
        /// Moves a pinned parameter row below every row that is not pinned, keeping it after the
        /// pinned rows already there.
        /// </summary>
        private void MoveParameterToGroupBottom(DataGridViewRow row)
        {
            DataGridView grid = row.DataGridView;
            if (grid == null) return;
            grid.Rows.Remove(row);
            grid.Rows.Add(row);
        }

        // ---- Readable buttons ----

        /// <summary>
        /// Font sizes a caption may shrink to; below this it stops shrinking.
        /// </summary>
        private const float MinimumButtonFontSize = 8.5F;

        /// <summary>
        /// Records the design font size once and refits the caption whenever its text changes,
        /// so a longer state caption never overflows.
        /// </summary>
        private void ConfigureReadableButton(Button button)
        {
            button.AutoSize = false;
            button.TextAlign = ContentAlignment.MiddleCenter;
            if (buttonDesignFontSizes.ContainsKey(button)) return;
            buttonDesignFontSizes[button] = button.Font.Size;
            button.TextChanged += delegate { FitButtonText(button); };
        }

        /// <summary>
        /// Caption size at the given font, line by line: the widest line and the sum of the
        /// line heights.
        /// </summary>
        private static Size MeasureButtonCaption(Button button, Font font)
        {
            TextFormatFlags flags = TextFormatFlags.SingleLine | (button.UseMnemonic ? TextFormatFlags.Default : TextFormatFlags.NoPrefix);
            int width = 0, height = 0;
            foreach (string line in (button.Text ?? "").Replace("\r", "").Split('\n'))
            {
                Size measured = TextRenderer.MeasureText(line, font, new Size(int.MaxValue, int.MaxValue), flags);
                width = Math.Max(width, measured.Width);
                height += measured.Height;
            }
            return new Size(width, height);
        }

        /// <summary>
        /// The room a caption has: the client area less the padding, 4 px on each side and 2 px
        /// above and below.
        /// </summary>
        private static Rectangle ButtonCaptionRectangle(Button button)
        {
            return new Rectangle(button.Padding.Left + 4, button.Padding.Top + 2,
                Math.Max(0, button.ClientSize.Width - button.Padding.Horizontal - 8),
                Math.Max(0, button.ClientSize.Height - button.Padding.Vertical - 4));
        }

        /// <summary>
        /// A button in a horizontal flow that is neither docked nor auto-sized takes the width of
        /// its caption: caption + padding + 12 px.
        /// </summary>
        private static bool ContentWidthButton(Button button)
        {
            FlowLayoutPanel flow = button.Parent as FlowLayoutPanel;
            return flow != null && button.Dock == DockStyle.None && !button.AutoSize &&
                   (flow.FlowDirection == FlowDirection.LeftToRight || flow.FlowDirection == FlowDirection.RightToLeft);
        }

        /// <summary>Width the button needs to show its caption at its readable font size.</summary>
        private int ReadableButtonWidth(Button button)
        {
            using (Font font = new Font(button.Font.FontFamily, ReadableButtonFontSize(button), button.Font.Style))
                return MeasureButtonCaption(button, font).Width + button.Padding.Horizontal + 12;
        }

        /// <summary>
        /// Scale of the current responsive tier, the same one ApplyResponsiveFonts applies.
        /// </summary>
        private float ResponsiveButtonScale()
        {
            return responsiveLayoutTier == 2 ? 1.04F : responsiveLayoutTier == 1 ? 1F : 0.96F;
        }

        /// <summary>
        /// The size a caption starts from: its design size (or base size) at the current tier,
        /// otherwise its present size.
        /// </summary>
        private float ReadableButtonFontSize(Button button)
        {
            float design;
            if (buttonDesignFontSizes.TryGetValue(button, out design) || baseFontSizes.TryGetValue(button, out design))
                return design * ResponsiveButtonScale();
            return button.Font.Size;
        }

        /// <summary>
        /// Width a content-width button may take in its flow row; 0 while the flow has no size yet.
        /// </summary>
        private static int ButtonFlowWidth(Button button)
        {
            FlowLayoutPanel flow = button.Parent as FlowLayoutPanel;
            if (flow == null || flow.ClientSize.Width <= 0) return 0;
            return Math.Max(1, flow.ClientSize.Width - flow.Padding.Horizontal - button.Margin.Horizontal);
        }

        /// <summary>
        /// Starts from the readable font size and steps down by 0.5 pt until the caption fits.
        /// Content-width buttons take their caption width, capped by the flow row; other buttons
        /// keep their size and only the font shrinks. A fit is remembered, so an unchanged button
        /// is not measured again.
        /// </summary>
        private void FitButtonText(Button button)
        {
            if (button == null || button.IsDisposed || button.Parent == null || string.IsNullOrEmpty(button.Text)) return;
            if (!fittingButtons.Add(button)) return;
            try
            {
                float scale = ResponsiveButtonScale();
                float design;
                if (!buttonDesignFontSizes.TryGetValue(button, out design) && !baseFontSizes.TryGetValue(button, out design)) design = 0;
                bool content = ContentWidthButton(button);
                int flowWidth = content ? ButtonFlowWidth(button) : 0;
                ButtonFitState state;
                if (buttonFitStates.TryGetValue(button, out state) && state.Text == button.Text && state.Size == button.Size &&
                    ReferenceEquals(state.Font, button.Font) && state.Padding == button.Padding && state.Scale == scale &&
                    state.Design == design && state.FlowWidth == flowWidth && state.Dock == button.Dock)
                    return;
                float size = ReadableButtonFontSize(button);
                int width = button.Width;
                for (; ; size -= 0.5F)
                {
                    size = Math.Max(MinimumButtonFontSize, size);
                    Size caption;
                    using (Font probe = new Font(button.Font.FontFamily, size, button.Font.Style)) caption = MeasureButtonCaption(button, probe);
                    bool heightFits = caption.Height <= button.ClientSize.Height - button.Padding.Vertical - 4;
                    bool fits;
                    if (content)
                    {
                        width = caption.Width + button.Padding.Horizontal + 12;
                        fits = heightFits && (flowWidth == 0 || width <= flowWidth);
                        if (flowWidth > 0) width = Math.Min(width, flowWidth);
                    }
                    else fits = heightFits && caption.Width <= button.ClientSize.Width - button.Padding.Horizontal - 8;
                    if (fits || size <= MinimumButtonFontSize) break;
                }
                if (Math.Abs(button.Font.Size - size) > 0.05F) button.Font = new Font(button.Font.FontFamily, size, button.Font.Style);
                if (content && button.Width != width) button.Width = width;
                RememberButtonFit(button, scale, design, flowWidth);
            }
            finally { fittingButtons.Remove(button); }
        }

        private void RememberButtonFit(Button button, float scale, float design, int flowWidth)
        {
            buttonFitStates[button] = new ButtonFitState
            {
                Text = button.Text, Size = button.Size, Font = button.Font, Padding = button.Padding,
                Scale = scale, Design = design, FlowWidth = flowWidth, Dock = button.Dock
            };
        }

        /// <summary>
        /// The buttons of one flow panel form a group and share one font size: the smallest any
        /// of them needed. Content-width buttons are resized to the shared size.
        /// </summary>
        private void AlignButtonGroups(Control root)
        {
            if (root == null || root.IsDisposed) return;
            foreach (FlowLayoutPanel group in AllControls(root).OfType<FlowLayoutPanel>().ToList())
            {
                // A hidden group cannot tell hidden buttons apart, so then every button counts.
                List<Button> buttons = group.Controls.OfType<Button>()
                    .Where(b => !b.IsDisposed && !string.IsNullOrEmpty(b.Text) && (b.Visible || !group.Visible)).ToList();
                if (buttons.Count < 2) continue;
                float size = buttons.Min(b => b.Font.Size);
                foreach (Button button in buttons)
                {
                    if (!fittingButtons.Add(button)) continue;
                    try
                    {
                        if (Math.Abs(button.Font.Size - size) > 0.05F) button.Font = new Font(button.Font.FontFamily, size, button.Font.Style);
                        bool content = ContentWidthButton(button);
                        int flowWidth = content ? ButtonFlowWidth(button) : 0;
                        if (content)
                        {
                            int width = MeasureButtonCaption(button, button.Font).Width + button.Padding.Horizontal + 12;
                            if (flowWidth > 0) width = Math.Min(width, flowWidth);
                            if (button.Width != width) button.Width = width;
                        }
                        float design;
                        if (!buttonDesignFontSizes.TryGetValue(button, out design) && !baseFontSizes.TryGetValue(button, out design)) design = 0;
                        RememberButtonFit(button, ResponsiveButtonScale(), design, flowWidth);
                    }
                    finally { fittingButtons.Remove(button); }
                }
            }
        }

        // ---- Theme colours ----

        private Color TextPrimary { get { return lightThemeActive ? ThemePalette.TextOnLight : Color.White; } }
        private Color MutedText { get { return lightThemeActive ? ThemePalette.MutedLight : ThemePalette.MutedDark; } }
        private Color HintText { get { return lightThemeActive ? Color.FromArgb(29, 110, 150) : Color.FromArgb(85, 190, 230); } }
        private Color DimmedText { get { return lightThemeActive ? Color.FromArgb(134, 155, 164) : Color.FromArgb(98, 130, 145); } }
        private Color ToastBg { get { return lightThemeActive ? Color.FromArgb(0, 112, 153) : Color.FromArgb(13, 102, 133); } }
        private Color AccentBright { get { return lightThemeActive ? ThemePalette.AccentLight : ThemePalette.AccentBrightDark; } }
        private Color AccentHover { get { return lightThemeActive ? Color.FromArgb(0, 124, 168) : Color.FromArgb(60, 220, 246); } }

        /// <summary>Unified tab fill: the selected tab is lifted off the page background.</summary>
        private Color NavFill(bool selected)
        {
            if (!selected) return bg;
            return lightThemeActive ? Color.FromArgb(231, 239, 243) : Color.FromArgb(12, 57, 75);
        }
        private Color NavMarker { get { return lightThemeActive ? Color.FromArgb(191, 207, 216) : Color.FromArgb(25, 94, 118); } }
        private Color NavTextMuted { get { return lightThemeActive ? Color.FromArgb(32, 57, 70) : Color.FromArgb(185, 215, 226); } }

        /// <summary>Drop-down rows: the highlighted row as the station popup draws it, others on the input fill.</summary>
        private Color MetricTabBack(bool selected)
        {
            if (selected) return lightThemeActive ? Color.FromArgb(221, 239, 247) : Color.FromArgb(16, 67, 87);
            return lightThemeActive ? Color.White : smoothUi ? Color.FromArgb(7, 35, 49) : ThemePalette.GridBgDark;
        }
        private Color MetricTabText { get { return TextPrimary; } }

        private Color GridLineFaint
        {
            get
            {
                if (smoothUi) return lightThemeActive ? Color.FromArgb(229, 235, 238) : Color.FromArgb(12, 45, 60);
                return lightThemeActive ? Color.FromArgb(218, 226, 231) : Color.FromArgb(18, 50, 70);
            }
        }
        private Color ScrollBarBg { get { return lightThemeActive ? Color.FromArgb(236, 242, 245) : Color.FromArgb(6, 31, 43); } }
        private Color ScrollBarLine { get { return lightThemeActive ? Color.FromArgb(95, 122, 136) : Color.FromArgb(83, 182, 207); } }

        private Color ReadoutBg { get { return lightThemeActive ? Color.FromArgb(248, 252, 253) : Color.FromArgb(8, 40, 61); } }
        private Color ReadoutBorder { get { return cyan; } }
        private Color ReadoutText { get { return lightThemeActive ? Color.FromArgb(35, 55, 68) : Color.FromArgb(220, 235, 242); } }

        private Color TabStripe { get { return lightThemeActive ? Color.FromArgb(184, 201, 210) : Color.FromArgb(20, 70, 88); } }
        private Color TabText { get { return MutedText; } }
    }
}
