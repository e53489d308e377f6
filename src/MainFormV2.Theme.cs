/*
 * Recolors the form and its controls for a light or dark theme, with a second "smooth UI" palette
 * that replaces the classic one whenever smoothUi is set. ApplyTheme runs ApplyThemeCore, which
 * ends pending transitions, sets the shared bg, panel and cyan fields, recolors the control tree
 * and board parameter grid, then repaints. Only after that, and only for a visible form with a
 * handle, is a page transition committed. ApplyButtonTheme chooses colors from a state key stored
 * in the button's AccessibleDescription. ApplyDataGridTheme sets every grid cell style, and
 * SeriesThemeColor maps a chart series to a slot in a palette array.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO.Ports;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

namespace WaterRocketGroundStation
{
    public partial class MainFormV2 : StationForm
    {
        /// <summary>
        /// Works out five colors in two passes: first the classic palette for light or dark and the
        /// button's state, then, when smoothUi is on, a full replacement from the smooth palette.
        /// The settings-button adjustment comes after both passes, and the colors are written to
        /// the button only at the end.
        /// </summary>
        private void ApplyButtonTheme(Button button, bool light)
        {
            string accessibleDescription = button.AccessibleDescription ?? "";
            // The literal 13 is the length of "button-state:", so "button-state:warning" yields
            // "warning". An unknown key such as "button-state:foo" yields "foo". That key falls
            // through to the final else branches and gets the normal colors, but it does not count
            // as "normal" for the settings-button check below.
            string stateKey = accessibleDescription.StartsWith("button-state:", StringComparison.Ordinal)
                ? accessibleDescription.Substring(13)
                : "normal";
            // These are left unassigned here because every branch of the light/dark chain assigns
            // all five, which satisfies definite assignment before they are used.
            Color foreColor;
            Color borderColor;
            Color hoverColor;
            Color downColor;
            Color backColor;
            if (light)
            {
                foreColor = Color.FromArgb(12, 32, 44);
                if (stateKey == "positive")
                {
                    backColor = Color.FromArgb(218, 242, 226);
                    borderColor = Color.FromArgb(30, 121, 70);
                    hoverColor = Color.FromArgb(197, 233, 210);
                    downColor = Color.FromArgb(174, 220, 193);
                }
                else if (stateKey == "warning")
                {
                    backColor = Color.FromArgb(255, 239, 204);
                    borderColor = Color.FromArgb(171, 103, 0);
                    hoverColor = Color.FromArgb(250, 224, 169);
                    downColor = Color.FromArgb(241, 207, 139);
                }
                else if (stateKey == "danger")
                {
                    backColor = Color.FromArgb(255, 226, 226);
                    borderColor = Color.FromArgb(165, 50, 50);
                    hoverColor = Color.FromArgb(248, 207, 207);
                    downColor = Color.FromArgb(239, 187, 187);
                }
                else if (stateKey == "busy")
                {
                    backColor = Color.FromArgb(218, 238, 248);
                    borderColor = Color.FromArgb(25, 105, 145);
                    hoverColor = Color.FromArgb(197, 226, 240);
                    downColor = Color.FromArgb(176, 213, 232);
                }
                else
                {
                    backColor = Color.FromArgb(250, 252, 253);
                    borderColor = Color.FromArgb(62, 101, 122);
                    hoverColor = Color.FromArgb(225, 237, 243);
                    downColor = Color.FromArgb(203, 223, 233);
                }
            }
            else
            {
                foreColor = Color.FromArgb(232, 248, 255);
                if (stateKey == "positive")
                {
                    backColor = Color.FromArgb(21, 132, 74);
                    borderColor = Color.FromArgb(76, 211, 132);
                    hoverColor = Color.FromArgb(27, 151, 86);
                    downColor = Color.FromArgb(15, 105, 57);
                }
                else if (stateKey == "warning")
                {
                    backColor = Color.FromArgb(156, 91, 13);
                    borderColor = Color.FromArgb(244, 172, 70);
                    hoverColor = Color.FromArgb(181, 108, 18);
                    downColor = Color.FromArgb(126, 71, 8);
                }
                else if (stateKey == "danger")
                {
                    backColor = Color.FromArgb(150, 45, 45);
                    borderColor = Color.FromArgb(242, 108, 108);
                    hoverColor = Color.FromArgb(174, 54, 54);
                    downColor = Color.FromArgb(119, 31, 31);
                }
                else if (stateKey == "busy")
                {
                    backColor = Color.FromArgb(20, 105, 160);
                    borderColor = Color.FromArgb(76, 194, 240);
                    hoverColor = Color.FromArgb(27, 124, 183);
                    downColor = Color.FromArgb(13, 82, 128);
                }
                else
                {
                    // Only the dark normal state takes its colors from ThemePalette; every other
                    // state uses literal values.
                    backColor = ThemePalette.ButtonBgDark;
                    borderColor = ThemePalette.ButtonBorderDark;
                    hoverColor = ThemePalette.ButtonHoverDark;
                    downColor = ThemePalette.ButtonDownDark;
                }
            }

            // This pass must come after the classic one because it overwrites all five colors. The
            // classic values reach the button only when smoothUi is false.
            if (smoothUi && light)
            {
                foreColor = Color.FromArgb(20, 43, 56);
                if (stateKey == "positive")
                {
                    backColor = Color.FromArgb(226, 245, 235);
                    borderColor = Color.FromArgb(48, 143, 92);
                    hoverColor = Color.FromArgb(210, 238, 224);
                    downColor = Color.FromArgb(191, 226, 208);
                }
                else if (stateKey == "warning")
                {
                    backColor = Color.FromArgb(255, 244, 220);
                    borderColor = Color.FromArgb(185, 126, 25);
                    hoverColor = Color.FromArgb(248, 233, 198);
                    downColor = Color.FromArgb(239, 217, 170);
                }
                else if (stateKey == "danger")
                {
                    backColor = Color.FromArgb(253, 232, 232);
                    borderColor = Color.FromArgb(180, 75, 75);
                    hoverColor = Color.FromArgb(246, 217, 217);
                    downColor = Color.FromArgb(236, 199, 199);
                }
                else if (stateKey == "busy")
                {
                    backColor = Color.FromArgb(225, 241, 249);
                    borderColor = Color.FromArgb(38, 126, 167);
                    hoverColor = Color.FromArgb(209, 232, 244);
                    downColor = Color.FromArgb(191, 221, 236);
                }
                else
                {
                    backColor = Color.White;
                    borderColor = Color.FromArgb(104, 143, 163);
                    hoverColor = Color.FromArgb(232, 243, 247);
                    downColor = Color.FromArgb(215, 234, 241);
                }
            }
            else if (smoothUi)
            {
                // Dark smooth palette. For each state, hover is a little lighter than the back
                // color and down is a little darker, matching the pattern of the other palettes.
                foreColor = Color.FromArgb(224, 244, 250);
                if (stateKey == "positive")
                {
                    backColor = Color.FromArgb(10, 101, 77);
                    borderColor = Color.FromArgb(60, 211, 157);
                    hoverColor = Color.FromArgb(14, 123, 93);
                    downColor = Color.FromArgb(7, 79, 60);
                }
                else if (stateKey == "warning")
                {
                    backColor = Color.FromArgb(126, 82, 19);
                    borderColor = Color.FromArgb(239, 175, 71);
                    hoverColor = Color.FromArgb(151, 99, 23);
                    downColor = Color.FromArgb(100, 63, 13);
                }
                else if (stateKey == "danger")
                {
                    backColor = Color.FromArgb(124, 44, 51);
                    borderColor = Color.FromArgb(239, 104, 115);
                    hoverColor = Color.FromArgb(149, 52, 60);
                    downColor = Color.FromArgb(98, 31, 38);
                }
                else if (stateKey == "busy")
                {
                    backColor = Color.FromArgb(12, 83, 120);
                    borderColor = Color.FromArgb(57, 191, 235);
                    hoverColor = Color.FromArgb(16, 103, 145);
                    downColor = Color.FromArgb(8, 64, 94);
                }
                else
                {
                    backColor = Color.FromArgb(10, 48, 66);
                    borderColor = Color.FromArgb(31, 143, 174);
                    hoverColor = Color.FromArgb(14, 67, 88);
                    downColor = Color.FromArgb(7, 38, 54);
                }
            }

            // Convert.ToString returns an empty string for a null Tag, so an untagged button is
            // never treated as a settings button.
            bool isSettings = Convert.ToString(button.Tag) == "settings-button";
            // Only the normal state gets the softer settings background. A settings button in a
            // positive, warning, danger or busy state keeps that state's back color but still
            // loses its border below.
            if (isSettings && stateKey == "normal")
            {
                backColor = light ? Color.FromArgb(232, 242, 247) : Color.FromArgb(14, 54, 72);
            }
            button.BackColor = backColor;
            button.ForeColor = foreColor;
            button.FlatAppearance.BorderColor = borderColor;
            button.FlatAppearance.MouseOverBackColor = hoverColor;
            button.FlatAppearance.MouseDownBackColor = downColor;
            button.FlatAppearance.BorderSize = isSettings ? 0 : 1;
            if (smoothUi)
            {
                // This runs only in smooth mode and only after every color property has been
                // assigned.
                SyncSmoothButtonBase(button);
            }
        }
        /// <summary>
        /// Sets the grid's own colors and every default cell style, row and column headers, and
        /// button columns, from a classic pair of palettes or, under smoothUi, a smooth pair.
        /// </summary>
        private void ApplyDataGridTheme(DataGridView grid, bool light)
        {
            var foreground = light ? Color.FromArgb(12, 30, 42) : Color.FromArgb(232, 245, 250);
            Color background = light ? Color.White : ThemePalette.GridBgDark;
            var alternateBackground = light ? Color.FromArgb(234, 240, 244) : Color.FromArgb(14, 37, 59);
            var selectedBackground = light ? Color.FromArgb(196, 224, 236) : Color.FromArgb(14, 103, 137);
            Color headerBackground = light ? Color.FromArgb(215, 231, 239) : ThemePalette.GridHeaderBgDark;
            if (smoothUi)
            {
                foreground = light ? Color.FromArgb(25, 45, 56) : Color.FromArgb(220, 240, 247);
                background = light ? Color.White : Color.FromArgb(7, 29, 42);
                alternateBackground = light ? Color.FromArgb(244, 247, 249) : Color.FromArgb(9, 38, 54);
                selectedBackground = light ? Color.FromArgb(216, 235, 242) : Color.FromArgb(10, 85, 111);
                headerBackground = light ? Color.FromArgb(230, 237, 241) : Color.FromArgb(10, 51, 69);
            }
            // With header visual styles enabled, WinForms draws headers with the system theme and
            // ignores the header BackColor set below.
            grid.EnableHeadersVisualStyles = false;
            grid.BackgroundColor = light
                ? Color.FromArgb(244, 247, 249)
                : smoothUi ? Color.FromArgb(3, 18, 28) : Color.FromArgb(5, 19, 31);
            grid.GridColor = light
                ? Color.FromArgb(192, 205, 212)
                : smoothUi ? Color.FromArgb(20, 66, 84) : Color.FromArgb(35, 75, 100);
            // The board parameter grid keeps whatever cell border style it already has. Every
            // other grid gets full borders in light mode and horizontal-only borders in dark mode.
            if (!ReferenceEquals(grid, boardParameterGrid))
            {
                grid.CellBorderStyle = light ? DataGridViewCellBorderStyle.Single : DataGridViewCellBorderStyle.SingleHorizontal;
            }
            grid.DefaultCellStyle.BackColor = background;
            grid.DefaultCellStyle.ForeColor = foreground;
            grid.RowsDefaultCellStyle.BackColor = background;
            grid.RowsDefaultCellStyle.ForeColor = foreground;
            grid.AlternatingRowsDefaultCellStyle.BackColor = alternateBackground;
            grid.AlternatingRowsDefaultCellStyle.ForeColor = foreground;
            grid.DefaultCellStyle.SelectionBackColor = selectedBackground;
            // In dark mode selected text is forced to white against the darker selection color. In
            // light mode it stays the normal foreground.
            grid.DefaultCellStyle.SelectionForeColor = light ? foreground : Color.White;
            grid.ColumnHeadersDefaultCellStyle.BackColor = headerBackground;
            grid.ColumnHeadersDefaultCellStyle.ForeColor = light ? Color.FromArgb(14, 55, 76) : Color.White;
            // The header selection color equals the header background, so selecting a column does
            // not change how its header looks.
            grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = headerBackground;
            grid.ColumnHeadersDefaultCellStyle.SelectionForeColor = light ? Color.FromArgb(14, 55, 76) : Color.White;
            grid.RowHeadersDefaultCellStyle.BackColor = light ? Color.FromArgb(225, 236, 242) : Color.FromArgb(10, 38, 57);
            grid.RowHeadersDefaultCellStyle.ForeColor = foreground;
            grid.RowHeadersDefaultCellStyle.SelectionBackColor = selectedBackground;
            grid.RowHeadersDefaultCellStyle.SelectionForeColor = light ? foreground : Color.White;
            // Button columns get their own cell colors because their DefaultCellStyle is set per
            // column, separately from the grid-wide style above.
            foreach (DataGridViewButtonColumn buttonColumn in grid.Columns.OfType<DataGridViewButtonColumn>())
            {
                buttonColumn.DefaultCellStyle.BackColor = light ? Color.FromArgb(244, 248, 250) : Color.FromArgb(15, 58, 83);
                buttonColumn.DefaultCellStyle.ForeColor = foreground;
                buttonColumn.DefaultCellStyle.SelectionBackColor = light ? Color.FromArgb(218, 233, 240) : Color.FromArgb(20, 82, 111);
                buttonColumn.DefaultCellStyle.SelectionForeColor = foreground;
            }
        }
        /// <summary>
        /// Applies the colors immediately, then commits a page transition only when the form has a
        /// window handle and is visible.
        /// </summary>
        private void ApplyTheme(bool light)
        {
            ApplyThemeCore(light);
            if (IsHandleCreated && Visible)
            {
                PageTransitionLayer.CommitTarget(this, true, false);
            }
        }
        /// <summary>
        /// The order matters here. Transitions are finished and layout stamps cleared before any
        /// color changes, and bg, panel and cyan are set before the control tree is recolored.
        /// Repainting happens last.
        /// </summary>
        private void ApplyThemeCore(bool light)
        {
            FinishPageTransitions();
            visibleLayoutStamps.Clear();
            QueueViewWarmup();
            // Recorded so other code can tell which theme is active.
            lightThemeActive = light;
            if (themeToggleButton != null)
            {
                // The toggle button names the theme it will switch to: in light mode it reads
                // "switch to dark", and in dark mode "switch to light".
                themeToggleButton.Text = light ? "切换深色" : "切换浅色";
            }
            if (smoothUi)
            {
                // bg, panel and cyan are fields shared with the rest of the form. Each has one
                // smooth and one classic value per theme, and the light panel color is white in
                // both modes.
                bg = light ? ThemePalette.PageBgSmoothLight : ThemePalette.PageBgSmoothDark;
                panel = light ? Color.White : ThemePalette.PanelSmoothDark;
                cyan = light ? ThemePalette.AccentLight : ThemePalette.AccentBrightDark;
            }
            else
            {
                bg = light ? ThemePalette.PageBgLight : ThemePalette.PageBgDark;
                panel = light ? Color.White : ThemePalette.PanelDark;
                cyan = light ? ThemePalette.AccentClassicLight : ThemePalette.AccentClassicDark;
            }
            // Called only after bg, panel and cyan hold the new theme's values.
            ApplyThemeToControl(this, light);
            if (themeToggleButton != null && themeToggleButton.Parent != null)
            {
                // The button groups around the theme toggle are realigned, likely because the
                // toggle's label text has just changed.
                AlignButtonGroups(themeToggleButton.Parent);
            }
            // The board parameter grid is styled after the general pass over the control tree.
            StyleBoardParameterGrid(light);
            BackColor = bg;
            ForeColor = light ? Color.FromArgb(24, 39, 52) : Color.White;
            RefreshAchievements();
            ApplyNavigationStyle(true);
            // Smooth mode invalidates only the form and the content control, not their children.
            // Classic mode invalidates the whole control tree.
            if (smoothUi)
            {
                Invalidate(false);
                content.Invalidate(false);
            }
            else
            {
                Invalidate(true);
            }
        }
        /// <summary>
        /// Returns a color from the light or dark series palette. The wave chart gets special index
        /// rules, and in light mode the inference chart's first palette slot is replaced.
        /// </summary>
        private Color SeriesThemeColor(Chart chart, Series series, int index, bool light)
        {
            var lightCurve = ThemePalette.SeriesLight;
            var darkCurve = ThemePalette.SeriesDark;
            int colorIndex = index;
            if (ReferenceEquals(chart, waveChart))
            {
                // The channel name comes from the series Tag when that is a string, otherwise from
                // the series name.
                string channel = series.Tag as string ?? series.Name;
                // Only the first WaveChannelCount series are searched. If one of them has the same
                // channel tag, its position replaces index, so a later series for the same channel
                // gets the same color as the visible one.
                var visibleSeries = waveChart.Series.Take(WaveChannelCount).FirstOrDefault(s => Convert.ToString(s.Tag) == channel);
                if (visibleSeries != null) index = waveChart.Series.IndexOf(visibleSeries);
                // For a "User" channel the digits after the prefix give the slot, so "User3" maps
                // to 2. A bare "User" or a non-numeric suffix falls back to index. Any other
                // channel cycles through three slots, so index 4 maps to slot 1.
                colorIndex = channel.StartsWith("User", StringComparison.Ordinal) ? (int.TryParse(channel.Substring(4), out int userIndex) ? userIndex - 1 : index) : index % 3;
            }
            var curve = light ? lightCurve : darkCurve;
            // Math.Abs keeps negative results, such as -1 from "User0", inside the array, and the
            // modulo wraps large indexes. In light mode only, a series that lands on slot 0 of the
            // inference chart gets a fixed blue instead of the palette entry.
            if (light && ReferenceEquals(chart, nnInferChart) && Math.Abs(colorIndex) % curve.Length == 0)
                return Color.FromArgb(0, 73, 145);
            else return curve[Math.Abs(colorIndex) % curve.Length];
        }
    }
}
