using System.Drawing;

namespace WaterRocketGroundStation
{
    /// <summary>
    /// Named colours shared by the station's pages. The "Dark" and "Light" members belong to the
    /// dark and light themes; the "Smooth" members to the smooth UI, the "Classic" members to the
    /// classic look. Theme code compares label colours against these values, so each value stays
    /// fixed once written.
    /// </summary>
    internal static class ThemePalette
    {
        // Page and panel backgrounds.
        public static readonly Color PageBgDark = Color.FromArgb(5, 13, 29);
        public static readonly Color PanelDark = Color.FromArgb(10, 25, 45);
        public static readonly Color PageBgLight = Color.FromArgb(244, 247, 249);
        public static readonly Color PageBgSmoothDark = Color.FromArgb(4, 22, 33);
        public static readonly Color PanelSmoothDark = Color.FromArgb(7, 29, 42);
        public static readonly Color PageBgSmoothLight = Color.FromArgb(240, 247, 250);

        // Accents (the form's "cyan").
        public static readonly Color AccentClassicDark = Color.FromArgb(0, 230, 255);
        public static readonly Color AccentClassicLight = Color.FromArgb(0, 122, 255);
        public static readonly Color AccentBrightDark = Color.FromArgb(45, 216, 255);
        public static readonly Color AccentLight = Color.FromArgb(0, 78, 116);

        // Ordinary dark-theme buttons.
        public static readonly Color ButtonBgDark = Color.FromArgb(14, 55, 76);
        public static readonly Color ButtonBorderDark = Color.FromArgb(45, 140, 175);
        public static readonly Color ButtonHoverDark = Color.FromArgb(18, 72, 98);
        public static readonly Color ButtonDownDark = Color.FromArgb(9, 40, 56);

        // Grids and list boxes on the dark theme.
        public static readonly Color GridBgDark = Color.FromArgb(9, 29, 47);
        public static readonly Color GridHeaderBgDark = Color.FromArgb(12, 54, 82);

        // Text.
        public static readonly Color TextOnLight = Color.FromArgb(24, 39, 52);
        public static readonly Color Muted = Color.Silver;
        public static readonly Color MutedDark = Color.FromArgb(145, 185, 210);
        public static readonly Color MutedLight = Color.FromArgb(79, 106, 119);
        public static readonly Color Neutral = Color.FromArgb(150, 160, 170);

        // States.
        public static readonly Color SuccessDark = Color.FromArgb(49, 230, 139);
        public static readonly Color WarnDark = Color.FromArgb(242, 172, 70);
        public static readonly Color WarnLight = Color.FromArgb(196, 91, 0);

        /// <summary>
        /// Curve colours for charts on the dark theme. Slots 0-2 are the attitude colours
        /// (Roll/Pitch/Yaw); user channel N takes slot N-1.
        /// </summary>
        public static readonly Color[] SeriesDark = {
            Color.FromArgb(49, 230, 139), Color.FromArgb(255, 148, 66), Color.FromArgb(54, 197, 240), Color.FromArgb(200, 110, 240),
            Color.FromArgb(244, 166, 91), Color.FromArgb(213, 196, 80), Color.FromArgb(230, 112, 147), Color.FromArgb(80, 220, 255),
            Color.FromArgb(160, 216, 94), Color.FromArgb(155, 166, 201), Color.FromArgb(255, 132, 112), Color.FromArgb(132, 126, 230) };

        /// <summary>Curve colours for charts on the light theme, darker for a white plot.</summary>
        public static readonly Color[] SeriesLight = {
            Color.FromArgb(31, 158, 111), Color.FromArgb(205, 113, 15), Color.FromArgb(0, 111, 170), Color.FromArgb(137, 83, 169),
            Color.FromArgb(174, 61, 153), Color.FromArgb(150, 120, 0), Color.FromArgb(215, 60, 85), Color.FromArgb(0, 126, 160),
            Color.FromArgb(98, 140, 40), Color.FromArgb(58, 117, 185), Color.FromArgb(170, 55, 0), Color.FromArgb(120, 80, 160) };
    }
}
