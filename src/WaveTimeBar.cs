using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace WaterRocketGroundStation
{
    /// <summary>
    /// The time scroll bar under the waveforms. The range is a recording of Total seconds of which
    /// Window seconds are shown; Value is the window's start (0..Maximum, fractional). Dragging the
    /// thumb or pressing the track sets a target, and the thumb glides to it in motion steps (a
    /// timer calls AdvanceMotion), raising ValueChanged on each step. SetRange and SetValue are the
    /// program's own updates and raise nothing.
    /// </summary>
    public class WaveTimeBar : Control
    {
        const int MinimumThumb = 24;
        const double Glide = 0.3;

        private readonly Timer motion = new Timer { Interval = 15 };
        private double total, window, value, target;
        private bool dragging;
        private int dragStartX;
        private double dragStartValue;
        private Color track = ThemePalette.GridBgDark, thumb = ThemePalette.AccentClassicDark, border = ThemePalette.ButtonBorderDark;

        public event EventHandler ValueChanged;

        public WaveTimeBar()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
            Height = 16;
            motion.Tick += delegate { AdvanceMotion(); };
        }

        public double Value { get { return value; } }

        /// <summary>The largest start: the recording length minus the shown window.</summary>
        public double Maximum { get { return Math.Max(0, total - window); } }

        /// <summary>True while the thumb has not yet reached its target.</summary>
        public bool MotionPending { get { return value != target; } }

        public void SetRange(double total, double window, double value)
        {
            this.total = Math.Max(0, total);
            this.window = Math.Max(0, Math.Min(this.total, window));
            // A glide in progress keeps its target, so the chart feeding the current position back
            // does not stop the motion.
            bool moving = MotionPending;
            this.value = Clamp(value);
            target = moving ? Clamp(target) : this.value;
            if (!MotionPending) motion.Stop();
            Invalidate();
        }

        public void SetValue(double value)
        {
            this.value = target = Clamp(value);
            motion.Stop();
            Invalidate();
        }

        /// <summary>One motion step: the thumb covers 30 % of its remaining way to the target.</summary>
        public void AdvanceMotion()
        {
            if (!MotionPending) { motion.Stop(); return; }
            double next = value + (target - value) * Glide;
            if (Math.Abs(target - next) < 1e-9 * Math.Max(1, Maximum)) next = target;
            value = next;
            if (!MotionPending) motion.Stop();
            Invalidate();
            EventHandler handler = ValueChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        public void SetTheme(bool light)
        {
            track = light ? Color.FromArgb(222, 230, 235) : ThemePalette.GridBgDark;
            thumb = light ? ThemePalette.AccentClassicLight : ThemePalette.AccentClassicDark;
            border = light ? Color.FromArgb(190, 202, 210) : ThemePalette.ButtonBorderDark;
            BackColor = track;
            Invalidate();
        }

        private double Clamp(double v) { return double.IsNaN(v) ? 0 : Math.Max(0, Math.Min(Maximum, v)); }

        private int ThumbWidth()
        {
            int width = Math.Max(1, ClientSize.Width);
            if (total <= 0) return width;
            return Math.Min(width, Math.Max(MinimumThumb, (int)Math.Round(width * window / total)));
        }

        /// <summary>Pixels the thumb can travel; one pixel is Maximum / TrackPixels seconds.</summary>
        private int TrackPixels() { return Math.Max(1, ClientSize.Width - ThumbWidth()); }

        private float ThumbLeft() { return Maximum <= 0 ? 0 : (float)(value / Maximum * TrackPixels()); }

        private void StartMotion(double to)
        {
            target = Clamp(to);
            if (MotionPending) motion.Start();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left || !Enabled || Maximum <= 0) return;
            float left = ThumbLeft();
            if (e.X < left || e.X > left + ThumbWidth())
            {
                // A press on the track glides the thumb so its middle comes under the pointer, and
                // the drag continues from there.
                double to = (e.X - ThumbWidth() / 2.0) / TrackPixels() * Maximum;
                StartMotion(to);
                dragStartValue = target;
            }
            else
            {
                target = value;
                dragStartValue = value;
            }
            dragging = true;
            dragStartX = e.X;
            Capture = true;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (!dragging) return;
            StartMotion(dragStartValue + (e.X - dragStartX) * Maximum / TrackPixels());
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            dragging = false;
            Capture = false;
        }

        protected override void OnEnabledChanged(EventArgs e)
        {
            base.OnEnabledChanged(e);
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var back = new SolidBrush(track)) g.FillRectangle(back, ClientRectangle);
            if (ClientSize.Width < 2 || ClientSize.Height < 2) return;
            var bounds = new RectangleF(ThumbLeft() + 1, 2, Math.Max(2, ThumbWidth() - 2), Math.Max(2, ClientSize.Height - 4));
            float radius = Math.Min(bounds.Height, bounds.Width) / 2f;
            using (var path = new GraphicsPath())
            {
                path.AddArc(bounds.X, bounds.Y, radius * 2, radius * 2, 90, 180);
                path.AddArc(bounds.Right - radius * 2, bounds.Y, radius * 2, radius * 2, 270, 180);
                path.CloseFigure();
                using (var fill = new SolidBrush(Enabled ? thumb : ThemePalette.Neutral)) g.FillPath(fill, path);
                using (var pen = new Pen(border)) g.DrawPath(pen, path);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) motion.Dispose();
            base.Dispose(disposing);
        }
    }
}
