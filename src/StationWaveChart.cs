using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

namespace WaterRocketGroundStation
{
    /// <summary>
    /// The waveform chart. In the multi-file comparison it is a tall stack inside a scrolling
    /// viewport: a header band of StackHeaderHeight pixels, then one slot of StackSlotHeight pixels
    /// per file, each holding a docked title row and a plot area.
    ///
    /// With StableFrame on, the chart keeps its last rendered frame and repaints that frame for
    /// paints that follow no invalidation (viewport scrolling, Refresh, uncovering); only an
    /// invalidation, a size change or DiscardFrame makes it render again (FullPaintCount counts
    /// renders). Each plot area is tracked as a tile: a render that finds a plot's content
    /// unchanged (same data, axes, style and pixel size) only notes its new place, and only a
    /// changed plot counts as painted again (PlotPaintCount).
    /// </summary>
    public class StationWaveChart : Chart
    {
        private sealed class PlotTile
        {
            public string Signature;
            public Rectangle Bounds;
            public int Paints, Moves;
        }

        private sealed class Deferral : IDisposable
        {
            private StationWaveChart owner;
            public Deferral(StationWaveChart owner) { this.owner = owner; }
            public void Dispose()
            {
                StationWaveChart chart = owner;
                owner = null;
                if (chart == null) return;
                if (--chart.deferDepth == 0 && !chart.IsDisposed)
                {
                    chart.frameDirty = true;
                    chart.Invalidate();
                }
            }
        }

        private readonly Dictionary<string, PlotTile> tiles = new Dictionary<string, PlotTile>(StringComparer.Ordinal);
        private Bitmap frame;
        private bool frameDirty = true, refreshing, rendering, stableFrame, swallowClick;
        private int deferDepth;
        private Title pressedTitle;

        /// <summary>Number of times the chart itself rendered; the program resets it for measurements.</summary>
        public int FullPaintCount { get; set; }

        /// <summary>Height in pixels of the band above the first stacked file.</summary>
        public int StackHeaderHeight { get; set; }

        /// <summary>Height in pixels of one stacked file (title row, time bar and plot).</summary>
        public int StackSlotHeight { get; set; }

        /// <summary>Called with the title's name when a docked title of the stack is clicked.</summary>
        public Action<string> StackTitleInvoked { get; set; }

        public bool StableFrame
        {
            get { return stableFrame; }
            set
            {
                if (stableFrame == value) return;
                stableFrame = value;
                if (!value) DiscardFrame();
            }
        }

        /// <summary>
        /// Until the returned object is disposed, paints show the last frame instead of rendering
        /// a half-changed chart. The outermost dispose renders once. Deferrals nest.
        /// </summary>
        public IDisposable DeferPlotPainting()
        {
            deferDepth++;
            return new Deferral(this);
        }

        /// <summary>Drops the kept frame so the next paint renders the chart anew.</summary>
        public void DiscardFrame()
        {
            if (frame != null) { frame.Dispose(); frame = null; }
            frameDirty = true;
        }

        /// <summary>Forgets the tile of a plot area that is being removed.</summary>
        public void RemovePlotTile(string areaName)
        {
            if (areaName != null) tiles.Remove(areaName);
        }

        /// <summary>How many times the named plot was painted with new content (0 for an unknown plot).</summary>
        public int PlotPaintCount(string areaName)
        {
            PlotTile tile = Tile(areaName);
            return tile == null ? 0 : tile.Paints;
        }

        /// <summary>A one-line description of the named plot's tile, for reports.</summary>
        public string PlotState(string areaName)
        {
            PlotTile tile = Tile(areaName);
            if (tile == null) return "none";
            int slot = StackSlotHeight > 0 ? (int)Math.Floor((tile.Bounds.Top - StackHeaderHeight) / (double)StackSlotHeight) : 0;
            return "bounds=" + tile.Bounds.X + "," + tile.Bounds.Y + "," + tile.Bounds.Width + "," + tile.Bounds.Height +
                   ";slot=" + slot + ";paints=" + tile.Paints + ";moves=" + tile.Moves;
        }

        /// <summary>The topmost visible title with a fixed position under the point, or null.</summary>
        public Title StackTitleAt(Point location)
        {
            for (int i = Titles.Count - 1; i >= 0; i--)
            {
                Title title = Titles[i];
                if (!title.Visible || title.Position.Auto) continue;
                RectangleF bounds = PixelBounds(title.Position);
                if (bounds.Contains(location)) return title;
            }
            return null;
        }

        public override void Refresh()
        {
            // A refresh repaints what is already there: it does not make the kept frame stale.
            refreshing = true;
            try { base.Refresh(); }
            finally { refreshing = false; }
        }

        protected override void OnInvalidated(InvalidateEventArgs e)
        {
            if (!refreshing && !rendering) frameDirty = true;
            base.OnInvalidated(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            if (!stableFrame)
            {
                rendering = true;
                try { base.OnPaint(e); }
                finally { rendering = false; }
                FullPaintCount++;
                NotePlots();
                return;
            }
            Size size = new Size(Math.Max(1, ClientSize.Width), Math.Max(1, ClientSize.Height));
            bool kept = frame != null && frame.Size == size;
            if (!kept || (frameDirty && deferDepth == 0)) RenderFrame(size);
            e.Graphics.DrawImageUnscaled(frame, 0, 0);
        }

        private void RenderFrame(Size size)
        {
            rendering = true;
            try
            {
                if (frame == null || frame.Size != size)
                {
                    if (frame != null) frame.Dispose();
                    frame = new Bitmap(size.Width, size.Height);
                }
                using (Graphics graphics = Graphics.FromImage(frame))
                {
                    graphics.Clear(BackColor);
                    base.OnPaint(new PaintEventArgs(graphics, new Rectangle(Point.Empty, size)));
                }
                frameDirty = false;
            }
            finally { rendering = false; }
            FullPaintCount++;
            NotePlots();
        }

        /// <summary>
        /// After a render, compares every visible plot with its tile: new content counts as a
        /// paint, the same content at another place as a move.
        /// </summary>
        private void NotePlots()
        {
            foreach (ChartArea area in ChartAreas)
            {
                if (!area.Visible) continue;
                Rectangle bounds = Rectangle.Round(PixelBounds(area.Position));
                string signature = PlotSignature(area, bounds.Size);
                PlotTile tile;
                if (!tiles.TryGetValue(area.Name, out tile)) tiles[area.Name] = tile = new PlotTile();
                if (tile.Signature != signature) { tile.Signature = signature; tile.Paints++; }
                else if (tile.Bounds != bounds) tile.Moves++;
                tile.Bounds = bounds;
            }
        }

        /// <summary>Everything that decides how a plot looks, apart from where it sits.</summary>
        private string PlotSignature(ChartArea area, Size size)
        {
            var text = new StringBuilder();
            text.Append(size.Width).Append('x').Append(size.Height).Append('|').Append(area.BackColor.ToArgb());
            foreach (Axis axis in new[] { area.AxisX, area.AxisY })
            {
                text.Append('|').Append(N(axis.Minimum)).Append(',').Append(N(axis.Maximum)).Append(',').Append(N(axis.Interval))
                    .Append(',').Append(axis.LineColor.ToArgb()).Append(',').Append(axis.LabelStyle.ForeColor.ToArgb());
                if (axis.ScaleView.IsZoomed) text.Append(',').Append(N(axis.ScaleView.ViewMinimum)).Append(',').Append(N(axis.ScaleView.ViewMaximum));
            }
            foreach (Series series in Series)
            {
                if (series.ChartArea != area.Name) continue;
                text.Append('|').Append(series.Name).Append(',').Append(series.Enabled).Append(',').Append(series.Color.ToArgb())
                    .Append(',').Append(series.BorderWidth).Append(',').Append(series.BorderDashStyle).Append(',').Append(series.Points.Count);
                if (series.Points.Count > 0)
                {
                    DataPoint first = series.Points[0], last = series.Points[series.Points.Count - 1];
                    text.Append(',').Append(N(first.XValue)).Append(',').Append(N(first.YValues[0]))
                        .Append(',').Append(N(last.XValue)).Append(',').Append(N(last.YValues[0]));
                }
            }
            return text.ToString();
        }

        private static string N(double value) { return value.ToString("R", CultureInfo.InvariantCulture); }

        private RectangleF PixelBounds(ElementPosition position)
        {
            float width = ClientSize.Width, height = ClientSize.Height;
            return new RectangleF(position.X * width / 100f, position.Y * height / 100f, position.Width * width / 100f, position.Height * height / 100f);
        }

        /// <summary>Looks a tile up by area name.</summary>
        private PlotTile Tile(string areaName)
        {
            PlotTile tile;
            return areaName != null && tiles.TryGetValue(areaName, out tile) ? tile : null;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            swallowClick = false;
            pressedTitle = e.Button == MouseButtons.Left && StackTitleInvoked != null ? StackTitleAt(e.Location) : null;
            base.OnMouseDown(e);
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            // A click already handed to StackTitleInvoked is not raised again, so the title is
            // acted on once whichever of click and mouse-up arrives first.
            if (swallowClick) { swallowClick = false; return; }
            if (InvokePressedTitle(e)) return;
            base.OnMouseClick(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (InvokePressedTitle(e)) swallowClick = true;
        }

        /// <summary>Acts on the title pressed by this click if the button is released over it.</summary>
        private bool InvokePressedTitle(MouseEventArgs e)
        {
            Title pressed = pressedTitle;
            pressedTitle = null;
            Action<string> invoked = StackTitleInvoked;
            if (pressed == null || invoked == null || e.Button != MouseButtons.Left || !ReferenceEquals(StackTitleAt(e.Location), pressed)) return false;
            invoked(pressed.Name);
            return true;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) DiscardFrame();
            base.Dispose(disposing);
        }
    }
}
