/*
 * Creates the muted caption labels used in the layout, keeps the window from taking focus while a
 * startup animation exists but is not yet revealed, and chains the short constructor to the
 * three-argument one.
 */
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace WaterRocketGroundStation
{
    public partial class MainFormV2 : StationForm
    {
        private Label Caption(string text)
        {
            return new Label { Text = text, ForeColor = ThemePalette.MutedDark, Font = new Font("Microsoft YaHei UI", 11f), AutoSize = true, Margin = new Padding(4, 9, 4, 3) };
        }
        /// <summary>
        /// Unlike Caption, fills its cell and vertically centres the text, with an ellipsis when it
        /// overflows.
        /// </summary>
        private Label GridCaption(string text)
        {
            return new Label { Text = text, ForeColor = ThemePalette.MutedDark, Font = new Font("Microsoft YaHei UI", 11f), AutoSize = false, Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleLeft, Margin = new Padding(4, 4, 4, 4), AutoEllipsis = true };
        }

        protected override bool ShowWithoutActivation
        {
            // Both conditions are needed: with no animation, the form activates normally.
            get { return startupAnimation != null && !startupRevealed; }
        }

        /// <summary>
        /// Passes null as the third argument.
        /// </summary>
        public MainFormV2(string startPage, bool smoothMode = false)
            : this(startPage, smoothMode, null)
        {
        }
    }
}
