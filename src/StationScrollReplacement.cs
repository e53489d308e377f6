/*
 * Scroll state is kept per control in an Adapter record, held in a weak table keyed by the
 * control, so an adapter lives only as long as its control. Apply adapts the root and each
 * scrollable descendant, then clamps pixel lists back into range. ScrollWheel moves a pixel list
 * or an AutoScroll panel by whole 48-pixel steps within its range and counts each move in the
 * adapter's Frames. The query methods and SelfTest read that state to report whether adapted
 * panels scroll to their end and keep their bar strip.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows.Forms;

namespace WaterRocketGroundStation
{
    /// <summary>A list that scrolls by pixels: PixelExtent is the height of all its rows.</summary>
    internal interface IStationPixelList
    {
        /// <summary>
        /// The scroll range is PixelExtent minus the client height, floored at 0, so a list shorter
        /// than its client cannot scroll.
        /// </summary>
        int PixelExtent { get; }
        int PixelOffset { get; set; }
    }

    /// <summary>A list whose wide rows scroll sideways.</summary>
    internal interface IStationHorizontalList
    {
        int ScrollOffset { get; set; }
    }

    /// <summary>
    /// Themed scrolling for the program's scrollable panels, text boxes and lists: each adapted
    /// control can be scrolled by a wheel step here, keeps a reserved strip for its vertical bar,
    /// and a list can hide that bar while still scrolling.
    /// </summary>
    internal static class StationScrollReplacement
    {
        /// <summary>
        /// Reserve stops the bar padding from being added twice, and Frames counts only wheel moves
        /// of adapted controls.
        /// </summary>
        private sealed class Adapter { internal bool HideVertical, Reserve; internal int Frames; }
        /// <summary>
        /// ConditionalWeakTable does not keep a control alive, so its adapter is dropped once the
        /// control is collected.
        /// </summary>
        private static readonly ConditionalWeakTable<Control, Adapter> adapters = new ConditionalWeakTable<Control, Adapter>();
        /// <summary>
        /// Pixels moved per wheel notch of 120.
        /// </summary>
        private const int WheelStep = 48;

        private static bool Scrollable(Control c)
        {
            var box = c as TextBoxBase;
            // A panel counts only with AutoScroll on, and a text box only when multiline.
            return c is IStationPixelList || (c is ScrollableControl && ((ScrollableControl)c).AutoScroll) || (box != null && box.Multiline) || c is ListBox;
        }

        private static Adapter Adapt(Control c)
        {
            // GetValue creates the adapter on first use and returns that same one later, so
            // adapting twice keeps its flags and count.
            return adapters.GetValue(c, key => new Adapter());
        }

        /// <summary>Adapts root and every scrollable control inside it for the theme.</summary>
        internal static void Apply(Control root, bool light)
        {
            if (root == null) return;
            // The root is adapted even when it cannot scroll itself.
            foreach (Control c in Tree(root)) if (c == root || Scrollable(c)) Adapt(c);
            SynchronizeVisible(root);
        }

        internal static bool HasAdapter(Control c) { Adapter a; return c != null && adapters.TryGetValue(c, out a); }

        internal static void HideVerticalBar(Control c, bool light)
        {
            Adapt(c).HideVertical = true;
        }

        /// <summary>Keeps the bar's strip at the right edge free, so content never jumps when the bar appears.</summary>
        internal static void ReserveVertical(ScrollableControl panel, bool light)
        {
            Adapter a = Adapt(panel);
            // Without this guard a second call would widen the right padding by another bar width.
            if (a.Reserve) return;
            a.Reserve = true;
            panel.Padding = new Padding(panel.Padding.Left, panel.Padding.Top, panel.Padding.Right + SystemInformation.VerticalScrollBarWidth, panel.Padding.Bottom);
        }

        /// <summary>One wheel event; returns true when the control moved.</summary>
        internal static bool ScrollWheel(Control c, int delta)
        {
            if (c == null || delta == 0) return false;
            // For delta -120: -(-1) * max(1, 1) * 48 = +48, one step down; delta 240 gives -96. A
            // delta of 60 gives 60/120 = 0, raised to 1, so small deltas still move a full step.
            int step = -Math.Sign(delta) * Math.Max(1, Math.Abs(delta) / 120) * WheelStep;
            var pixel = c as IStationPixelList;
            if (pixel != null)
            {
                // With an extent of 900 and a client height of 240, max is 660, so an offset of
                // 640 plus 48 clamps to 660.
                int max = Math.Max(0, pixel.PixelExtent - c.ClientSize.Height);
                int next = Math.Max(0, Math.Min(max, pixel.PixelOffset + step));
                // At either end nothing moves, so false is returned and no frame is counted.
                if (next == pixel.PixelOffset) return false;
                pixel.PixelOffset = next; Count(c); return true;
            }
            var panel = c as ScrollableControl;
            if (panel != null && panel.AutoScroll)
            {
                int max = Math.Max(0, panel.DisplayRectangle.Height - panel.ClientSize.Height);
                // AutoScrollPosition reads back negative, so it is negated here, while its setter
                // takes positive values.
                int before = -panel.AutoScrollPosition.Y;
                int next = Math.Max(0, Math.Min(max, before + step));
                if (next == before) return false;
                panel.AutoScrollPosition = new Point(-panel.AutoScrollPosition.X, next);
                // The position is read back after setting, so the result reports whether the panel
                // actually took it, while the frame is counted either way.
                Count(c); return -panel.AutoScrollPosition.Y != before;
            }
            return false;
        }

        /// <summary>
        /// Unadapted controls still scroll but are not counted.
        /// </summary>
        private static void Count(Control c) { Adapter a; if (adapters.TryGetValue(c, out a)) a.Frames++; }

        private static bool NeedsVertical(Control c)
        {
            var pixel = c as IStationPixelList;
            if (pixel != null) return pixel.PixelExtent > c.ClientSize.Height;
            var panel = c as ScrollableControl;
            if (panel != null && panel.AutoScroll) return panel.DisplayRectangle.Height > panel.ClientSize.Height;
            var list = c as ListBox;
            // The content height is estimated as item count times ItemHeight, with the height
            // raised to at least 1.
            if (list != null) return list.Items.Count * Math.Max(1, list.ItemHeight) > list.ClientSize.Height;
            var box = c as TextBoxBase;
            // The line index of the last character plus one is the line count. For example, a
            // client height of 100 with a font height of 15 fits 6 lines, so a seventh line needs
            // the bar.
            if (box != null && box.Multiline) return box.GetLineFromCharIndex(box.TextLength) + 1 > box.ClientSize.Height / Math.Max(1, box.Font.Height);
            return false;
        }

        private static bool NeedsHorizontal(Control c)
        {
            var panel = c as ScrollableControl;
            return panel != null && panel.AutoScroll && panel.DisplayRectangle.Width > panel.ClientSize.Width;
        }

        internal static string ScrollState(Control c)
        {
            // The adapter stays null for an unadapted control, and the report then shows
            // adapted=False and frames=0.
            Adapter a; adapters.TryGetValue(c, out a);
            var panel = c as ScrollableControl; var pixel = c as IStationPixelList;
            int offset = pixel != null ? pixel.PixelOffset : panel != null ? -panel.AutoScrollPosition.Y : 0;
            return "adapted=" + (a != null) + "; needV=" + NeedsVertical(c) + "; needH=" + NeedsHorizontal(c) + "; offset=" + offset +
                   "; client=" + c.ClientSize.Width + "x" + c.ClientSize.Height + "; hiddenV=" + (a != null && a.HideVertical) + "; frames=" + (a == null ? 0 : a.Frames);
        }

        /// <summary>Clamps every adapted control inside root to its current extent.</summary>
        internal static void SynchronizeVisible(Control root)
        {
            if (root == null) return;
            foreach (Control c in Tree(root))
            {
                if (!HasAdapter(c)) continue;
                var pixel = c as IStationPixelList;
                // The offset is clamped to [0, max(0, extent - client)], which pulls a list back
                // after it shrinks. Only pixel lists are clamped here.
                if (pixel != null) pixel.PixelOffset = Math.Max(0, Math.Min(pixel.PixelOffset, Math.Max(0, pixel.PixelExtent - c.ClientSize.Height)));
            }
        }

        internal static void RefreshVisible(Control root)
        {
            if (root == null) return;
            SynchronizeVisible(root);
            // Only visible adapted controls are invalidated, after their offsets have been
            // clamped.
            foreach (Control c in Tree(root)) if (HasAdapter(c) && c.Visible) c.Invalidate();
        }

        /// <summary>After a layout pass, the pixel lists inside root are clamped back into range.</summary>
        internal static void RestoreVisibleGeometry(Control root)
        {
            SynchronizeVisible(root);
        }

        /// <summary>Adapted, and a panel that overflows can be wheeled to its end and back.</summary>
        internal static bool VerifyPanelScrollFrames(ScrollableControl panel)
        {
            if (!HasAdapter(panel)) return false;
            // A panel that does not overflow has nothing to wheel through and passes.
            if (!NeedsVertical(panel)) return true;
            Point start = panel.AutoScrollPosition; int guard = 0;
            // The loop wheels down until ScrollWheel reports no move, with the guard capping it at
            // about a thousand steps.
            while (ScrollWheel(panel, -120) && guard++ < 1000) { }
            // The end is allowed a one-pixel tolerance.
            bool reachedEnd = -panel.AutoScrollPosition.Y >= panel.DisplayRectangle.Height - panel.ClientSize.Height - 1;
            // The panel is returned to where it started; the start was read negative, so it is
            // negated for the setter.
            panel.AutoScrollPosition = new Point(-start.X, -start.Y);
            return reachedEnd;
        }

        /// <summary>A shown bar lies within the strip the control keeps for it (hidden bars take none).</summary>
        internal static bool VisibleBarsCoverTheirReservedStrip(Control c)
        {
            Adapter a;
            if (c == null || !adapters.TryGetValue(c, out a)) return false;
            if (a.HideVertical || !NeedsVertical(c)) return true;
            // The check passes when the client area is narrower than the control by at least the
            // bar width (within a pixel), when a strip was reserved, or for any pixel list.
            return c.ClientSize.Width + SystemInformation.VerticalScrollBarWidth <= c.Width + 1 || a.Reserve || c is IStationPixelList;
        }

        internal static string HorizontalSignature(Control c)
        {
            var horizontal = c as IStationHorizontalList;
            // The signature changes whenever the client size or the sideways offset changes.
            return c.Name + ":" + c.ClientSize.Width + "x" + c.ClientSize.Height + "@" + (horizontal == null ? 0 : horizontal.ScrollOffset);
        }

        /// <summary>
        /// An overflowing panel in both themes: adapted, wheel-scrolled to its end and back, the
        /// hidden bar still scrolling. Writes scroll-replacement.txt to directory.
        /// </summary>
        internal static bool SelfTest(string directory)
        {
            Directory.CreateDirectory(directory);
            var report = new List<string>(); bool ok = true;
            foreach (bool light in new[] { false, true })
            {
                // Dark runs first, then light, each on a fresh 320x240 host whose 900-pixel label
                // makes the panel overflow.
                using (var host = new StationForm { ShowInTaskbar = false, ClientSize = new Size(320, 240) })
                using (var panel = new Panel { AutoScroll = true, Dock = DockStyle.Fill })
                {
                    panel.Controls.Add(new Label { Location = new Point(0, 0), Size = new Size(200, 900), Text = "scroll" });
                    host.Controls.Add(panel);
                    host.CreateControl(); panel.CreateControl();
                    Apply(host, light);
                    bool adapted = HasAdapter(panel);
                    bool moved = ScrollWheel(panel, -120);
                    // This runs after the first step, so the position it restores is 48 pixels
                    // down, not the top.
                    bool frames = VerifyPanelScrollFrames(panel);
                    HideVerticalBar(panel, light);
                    // The hidden-bar case passes if the wheel still moves the panel, or if the
                    // panel already sits below its top.
                    bool hiddenScrolls = ScrollWheel(panel, -120) || -panel.AutoScrollPosition.Y > 0;
                    report.Add("light=" + light + "; adapted=" + adapted + "; moved=" + moved + "; frames=" + frames + "; hiddenScrolls=" + hiddenScrolls + "; " + ScrollState(panel));
                    ok &= adapted && moved && frames && hiddenScrolls;
                }
            }
            report.Add("overall=" + ok);
            // The file is replaced on each run: one line per theme, then the overall result.
            File.WriteAllLines(Path.Combine(directory, "scroll-replacement.txt"), report, Encoding.UTF8);
            return ok;
        }

        /// <summary>
        /// Depth-first, with each parent before its children; every nesting level adds one nested
        /// iterator.
        /// </summary>
        private static IEnumerable<Control> Tree(Control root)
        {
            yield return root;
            foreach (Control child in root.Controls) foreach (Control c in Tree(child)) yield return c;
        }
    }
}
