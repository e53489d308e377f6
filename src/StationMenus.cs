using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace WaterRocketGroundStation
{
    /// <summary>
    /// Context menus in the station palette: a control's own menu and its submenus get the station
    /// renderer for the theme.
    /// </summary>
    internal static class StationContextMenus
    {
        internal static void Apply(Control control, bool light)
        {
            if (control.ContextMenuStrip != null) Style(control.ContextMenuStrip, light);
        }

        private static void Style(ToolStrip strip, bool light)
        {
            var renderer = strip.Renderer as StationMenuRenderer;
            if (renderer == null)
            {
                renderer = new StationMenuRenderer();
                strip.Renderer = renderer;
            }
            renderer.Light = light;
            strip.BackColor = renderer.Surface;
            strip.ForeColor = light ? Color.FromArgb(23, 55, 70) : Color.FromArgb(227, 242, 249);
            foreach (ToolStripItem item in strip.Items)
            {
                item.ForeColor = strip.ForeColor;
                var dropDown = item as ToolStripDropDownItem;
                if (dropDown != null && dropDown.HasDropDownItems) Style(dropDown.DropDown, light);
            }
            strip.Invalidate();
        }

        /// <summary>
        /// Checks a control's own menu and its submenu in both themes: the station renderer with
        /// the theme's flag and surface colour, the same menu kept however often the theme is
        /// applied. Writes context-menu-validation.txt and a picture of each theme's menu.
        /// </summary>
        internal static bool SelfTest(string directory)
        {
            Directory.CreateDirectory(directory);
            var report = new List<string>();
            bool valid = true;
            Action<string, bool> check = (name, ok) => { report.Add(name + "=" + ok); valid &= ok; };
            try
            {
                using (var owned = new ContextMenuStrip())
                using (var panel = new Panel { ContextMenuStrip = owned })
                {
                    var sub = new ToolStripMenuItem("子菜单");
                    sub.DropDownItems.Add("项目");
                    owned.Items.Add(sub);
                    foreach (bool light in new[] { false, true, false })
                    {
                        Apply(panel, light);
                        var renderer = owned.Renderer as StationMenuRenderer;
                        check("ownedMenuThemed_" + light, renderer != null && renderer.Light == light && owned.BackColor == renderer.Surface);
                        var subRenderer = sub.DropDown.Renderer as StationMenuRenderer;
                        check("subMenuThemed_" + light, subRenderer != null && subRenderer.Light == light);
                        using (var picture = new Bitmap(Math.Max(1, owned.PreferredSize.Width), Math.Max(1, owned.PreferredSize.Height)))
                        {
                            owned.Size = picture.Size;
                            owned.DrawToBitmap(picture, new Rectangle(Point.Empty, picture.Size));
                            picture.Save(Path.Combine(directory, "context-menu-" + (light ? "light" : "dark") + ".png"));
                        }
                    }
                    check("ownMenuKept", ReferenceEquals(panel.ContextMenuStrip, owned));
                }
            }
            catch (Exception exception)
            {
                report.Add(exception.ToString());
                valid = false;
            }
            File.WriteAllLines(Path.Combine(directory, "context-menu-validation.txt"), report, new UTF8Encoding(false));
            return valid;
        }
    }

    /// <summary>
    /// Typography for the long guides shown in rich text boxes: bullet and numbered paragraphs
    /// get a hanging indent, so wrapped lines start under the text rather than under the marker.
    /// </summary>
    internal static class StationGuideTypography
    {
        internal static void Apply(RichTextBox box)
        {
            int selectionStart = box.SelectionStart, selectionLength = box.SelectionLength;
            string[] lines = box.Lines;
            for (int i = 0; i < lines.Length; i++)
            {
                string marker = Marker(lines[i]);
                if (marker == null) continue;
                int start = box.GetFirstCharIndexFromLine(i);
                if (start < 0) continue;
                box.Select(start, lines[i].Length);
                Font font = box.SelectionFont ?? box.Font;
                box.SelectionHangingIndent = TextRenderer.MeasureText(marker, font, Size.Empty, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix).Width;
            }
            box.Select(selectionStart, selectionLength);
        }

        /// <summary>
        /// The leading marker of a list paragraph: "• ", "1. ", "1、" or "（1）"; null for other
        /// lines.
        /// </summary>
        private static string Marker(string line)
        {
            if (line.StartsWith("• ", StringComparison.Ordinal)) return "• ";
            int digits = 0;
            while (digits < line.Length && char.IsDigit(line[digits])) digits++;
            if (digits > 0 && digits < line.Length)
            {
                if (line[digits] == '、') return line.Substring(0, digits + 1);
                if (line[digits] == '.' && digits + 1 < line.Length && line[digits + 1] == ' ') return line.Substring(0, digits + 2);
                if (line[digits] == '.') return line.Substring(0, digits + 1);
            }
            if (line.StartsWith("（", StringComparison.Ordinal))
            {
                int close = line.IndexOf('）');
                if (close > 1 && close <= 4 && line.Substring(1, close - 1).All(char.IsDigit)) return line.Substring(0, close + 1);
            }
            return null;
        }
    }
}
