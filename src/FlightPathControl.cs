using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace WaterRocketGroundStation
{
    /// <summary>
    /// A flight path seen from above. Track holds the points: (longitude, latitude) for differential
    /// GPS fixes, or (X, Y) in metres for relative positions and guidance paths. The view fits the
    /// whole track with one scale on both axes and marks the start and the latest point.
    /// </summary>
    public class FlightPathControl : Control
    {
        /// <summary>Live points kept at most; the oldest go first.</summary>
        const int LiveLimit = 20000;

        public List<PointF> Track { get; private set; }
        public bool LightTheme { get; private set; }

        public FlightPathControl()
        {
            Track = new List<PointF>();
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            DoubleBuffered = true;
            BackColor = Color.FromArgb(8, 18, 34);
            UpdateStyles();
        }

        public void SetTheme(bool light)
        {
            LightTheme = light;
            BackColor = light ? Color.FromArgb(246, 250, 252) : Color.FromArgb(8, 18, 34);
            Invalidate();
        }

        public void AddGps(double latitude, double longitude)
        {
            Add(new PointF((float)longitude, (float)latitude));
        }

        public void AddRelative(double x, double y)
        {
            Add(new PointF((float)x, (float)y));
        }

        public void SetTrack(IEnumerable<PointF> points)
        {
            Track.Clear();
            Track.AddRange(points);
            Invalidate();
        }

        void Add(PointF point)
        {
            Track.Add(point);
            if (Track.Count > LiveLimit) Track.RemoveRange(0, Track.Count - LiveLimit);
            if (Visible) Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Color text = LightTheme ? Color.FromArgb(35, 55, 68) : Color.FromArgb(220, 235, 242);
            Color grid = LightTheme ? Color.FromArgb(206, 220, 228) : Color.FromArgb(28, 58, 78);
            Rectangle plot = new Rectangle(40, 16, Math.Max(10, Width - 56), Math.Max(10, Height - 52));
            using (Pen pen = new Pen(grid))
            {
                for (int i = 0; i <= 10; i++)
                {
                    float x = plot.Left + plot.Width * i / 10f, y = plot.Top + plot.Height * i / 10f;
                    g.DrawLine(pen, x, plot.Top, x, plot.Bottom);
                    g.DrawLine(pen, plot.Left, y, plot.Right, y);
                }
            }
            using (Font font = new Font("Microsoft YaHei UI", 9.5f, FontStyle.Bold))
            using (Brush brush = new SolidBrush(text))
            {
                if (Track.Count == 0)
                {
                    using (StringFormat center = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                        g.DrawString("暂无路径数据", font, brush, plot, center);
                    return;
                }
                float minX = Track.Min(p => p.X), maxX = Track.Max(p => p.X), minY = Track.Min(p => p.Y), maxY = Track.Max(p => p.Y);
                // One scale for both axes keeps the shape; a single point or a straight line still
                // gets a non-zero span.
                double span = Math.Max(Math.Max(maxX - minX, maxY - minY), 1e-6);
                double scale = Math.Min(plot.Width, plot.Height) * 0.9 / span;
                float cx = (minX + maxX) / 2, cy = (minY + maxY) / 2;
                Func<PointF, PointF> toScreen = p => new PointF(
                    (float)(plot.Left + plot.Width / 2.0 + (p.X - cx) * scale),
                    (float)(plot.Top + plot.Height / 2.0 - (p.Y - cy) * scale));
                PointF[] line = Track.Select(toScreen).ToArray();
                if (line.Length >= 2)
                    using (Pen path = new Pen(LightTheme ? Color.FromArgb(0, 111, 170) : Color.FromArgb(38, 211, 255), 2.2f))
                        g.DrawLines(path, line);
                using (Brush start = new SolidBrush(Color.FromArgb(49, 200, 120))) g.FillEllipse(start, line[0].X - 5, line[0].Y - 5, 10, 10);
                PointF last = line[line.Length - 1];
                using (Brush end = new SolidBrush(Color.FromArgb(255, 148, 66))) g.FillEllipse(end, last.X - 6, last.Y - 6, 12, 12);
                g.DrawString(string.Format(CultureInfo.InvariantCulture, "{0} 点　X {1:G7} ～ {2:G7}　Y {3:G7} ～ {4:G7}", Track.Count, minX, maxX, minY, maxY),
                    font, brush, plot.Left, plot.Bottom + 8);
            }
        }
    }
}
