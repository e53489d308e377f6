using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace WaterRocketGroundStation
{
    /// <summary>
    /// The startup animation shown while the main window prepares its pages behind it (hidden
    /// at opacity 0). A rocket climbs from its pad over the station title; when the animation
    /// has completed an enter button appears, which works once the main window reports that
    /// every view is prepared. The main window reveals itself when Completed, Prepared and
    /// EnterRequested all hold, and then calls RevealStation to fade the intro away. Closing the
    /// intro window before that cancels startup.
    /// </summary>
    internal sealed class StartupAnimationSession
    {
        internal const int DurationMs = 2400;
        private const int FadeMs = 220;
        private readonly IntroWindow window;
        private readonly Timer timer = new Timer { Interval = 16 };
        private readonly Stopwatch clock = new Stopwatch();
        private readonly Stopwatch fadeClock = new Stopwatch();
        private Action revealed;
        private bool revealing, stopped;
        private double paintMsTotal;

        public bool Light { get; private set; }
        public bool Completed { get; private set; }
        public bool Prepared { get; private set; }
        public bool EnterRequested { get; private set; }
        public bool Cancelled { get; private set; }
        public int PaintedFrames { get; private set; }
        public double MeanPaintMs { get { return PaintedFrames == 0 ? 0 : paintMsTotal / PaintedFrames; } }

        /// <summary>Shows the intro window for the theme and starts the animation.</summary>
        public StartupAnimationSession(bool light)
        {
            Light = light;
            window = new IntroWindow(this);
            window.EnterButton.Click += delegate { EnterRequested = true; UpdateEnterButton(); };
            window.FormClosing += delegate(object sender, FormClosingEventArgs e)
            {
                // A close the session did not ask for is the user leaving during startup.
                if (!revealing && !stopped) Cancelled = true;
                timer.Stop();
                MainFormAnimationLifetime.Unregister(this);
            };
            timer.Tick += delegate { Advance(); };
            MainFormAnimationLifetime.Register(this);
            clock.Start();
            timer.Start();
            window.Show();
        }

        /// <summary>
        /// Reads a True/False setting from the station's settings file (Key=Value lines; the
        /// first line with the key wins, keys ignore case). A missing file, key or value gives
        /// the fallback.
        /// </summary>
        public static bool Preference(string configPath, string key, bool fallback)
        {
            try
            {
                if (string.IsNullOrEmpty(configPath) || !File.Exists(configPath)) return fallback;
                string prefix = key + "=";
                string line = File.ReadAllLines(configPath).FirstOrDefault(x => x.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
                bool value;
                return line != null && bool.TryParse(line.Substring(prefix.Length).Trim(), out value) ? value : fallback;
            }
            catch (IOException) { return fallback; }
            catch (UnauthorizedAccessException) { return fallback; }
        }

        /// <summary>Puts the intro window back above the main window once that is shown behind it.</summary>
        public void Raise()
        {
            if (!window.IsDisposed) window.BringToFront();
        }

        /// <summary>The main window calls this once every queued view has been prepared.</summary>
        public void SetPrepared()
        {
            if (Prepared) return;
            Prepared = true;
            UpdateEnterButton();
        }

        /// <summary>Enter or Escape: jumps to the end of the animation and asks to enter.</summary>
        public void Skip()
        {
            Finish();
            EnterRequested = true;
            UpdateEnterButton();
        }

        /// <summary>Stands in for the enter button in the self-test.</summary>
        public void EnterForTest()
        {
            EnterRequested = true;
            UpdateEnterButton();
        }

        /// <summary>
        /// Fades the intro out and closes it; done runs once the window is gone.
        /// </summary>
        public void RevealStation(Action done)
        {
            revealed = done;
            revealing = true;
            if (window.IsDisposed || !window.Visible) { Close(); return; }
            fadeClock.Restart();
            timer.Start();
        }

        /// <summary>Saves the frame now on screen as a PNG.</summary>
        public void SavePreview(string path)
        {
            Size size = window.IsDisposed || window.ClientSize.Width < 1 || window.ClientSize.Height < 1 ? new Size(960, 540) : window.ClientSize;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            using (var frame = new Bitmap(size.Width, size.Height, PixelFormat.Format32bppArgb))
            {
                using (Graphics graphics = Graphics.FromImage(frame)) Draw(graphics, new Rectangle(Point.Empty, size), Progress);
                frame.Save(path, ImageFormat.Png);
            }
        }

        /// <summary>Ends the animation without revealing, when the main window closes.</summary>
        internal void Stop()
        {
            stopped = true;
            timer.Stop();
            if (!window.IsDisposed) window.Close();
        }

        private double Progress { get { return Completed ? 1 : Math.Min(1, clock.ElapsedMilliseconds / (double)DurationMs); } }

        private void Advance()
        {
            if (window.IsDisposed) { timer.Stop(); return; }
            if (revealing)
            {
                double fade = fadeClock.ElapsedMilliseconds / (double)FadeMs;
                if (fade >= 1) { Close(); return; }
                window.Opacity = 1 - fade;
                return;
            }
            if (!Completed && clock.ElapsedMilliseconds >= DurationMs) Finish();
            window.Invalidate();
            if (Completed) timer.Stop();
        }

        private void Finish()
        {
            if (Completed) return;
            Completed = true;
            clock.Stop();
            UpdateEnterButton();
            if (!window.IsDisposed) window.Invalidate();
        }

        private void Close()
        {
            timer.Stop();
            if (!window.IsDisposed) window.Close();
            Action done = revealed;
            revealed = null;
            if (done != null) done();
        }

        /// <summary>
        /// The button shows once the animation has completed; it reads "正在准备…" and is
        /// disabled until the views are prepared, unless entry has already been asked for.
        /// </summary>
        private void UpdateEnterButton()
        {
            if (window.IsDisposed) return;
            window.EnterButton.Visible = Completed;
            window.EnterButton.Enabled = Prepared && !EnterRequested;
            window.EnterButton.Text = EnterRequested ? "正在进入…" : Prepared ? "进入地面站" : "正在准备…";
            window.PositionEnter();
        }

        private void Paint(Graphics graphics, Rectangle bounds)
        {
            Stopwatch watch = Stopwatch.StartNew();
            Draw(graphics, bounds, Progress);
            paintMsTotal += watch.Elapsed.TotalMilliseconds;
            PaintedFrames++;
        }

        /// <summary>
        /// One frame at progress t (0 to 1): the sky, the pad and the ground line, the rocket
        /// rising on an eased curve with its water trail, and the title fading in.
        /// </summary>
        private void Draw(Graphics graphics, Rectangle bounds, double t)
        {
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            Color top = Light ? Color.FromArgb(232, 243, 247) : ThemePalette.PageBgSmoothDark;
            Color bottom = Light ? Color.White : Color.FromArgb(9, 40, 56);
            using (var sky = new LinearGradientBrush(bounds, top, bottom, 90f)) graphics.FillRectangle(sky, bounds);
            Color accent = Light ? ThemePalette.AccentLight : ThemePalette.AccentBrightDark;
            Color ink = Light ? ThemePalette.TextOnLight : Color.White;
            float ground = bounds.Top + bounds.Height * 0.78f;
            using (var line = new Pen(Color.FromArgb(120, accent), 2f)) graphics.DrawLine(line, bounds.Left + bounds.Width * 0.1f, ground, bounds.Right - bounds.Width * 0.1f, ground);
            // Ease-in climb: the rocket leaves the pad slowly and accelerates out of view.
            double climb = t * t;
            float rocketHeight = Math.Max(30, bounds.Height * 0.16f), rocketWidth = rocketHeight * 0.32f;
            float cx = bounds.Left + bounds.Width * 0.5f;
            float bodyBottom = ground - (float)(climb * (ground - bounds.Top + rocketHeight * 1.5));
            if (t > 0.05)
                using (var trail = new LinearGradientBrush(new RectangleF(cx - rocketWidth, bodyBottom, rocketWidth * 2, Math.Max(1, ground - bodyBottom + 1)),
                    Color.FromArgb(170, accent), Color.FromArgb(0, accent), 90f))
                    graphics.FillPolygon(trail, new[] { new PointF(cx - rocketWidth * 0.3f, bodyBottom), new PointF(cx + rocketWidth * 0.3f, bodyBottom), new PointF(cx + rocketWidth * 0.9f, ground), new PointF(cx - rocketWidth * 0.9f, ground) });
            using (var body = new GraphicsPath())
            {
                float noseTop = bodyBottom - rocketHeight;
                body.AddLines(new[] {
                    new PointF(cx, noseTop), new PointF(cx + rocketWidth / 2, noseTop + rocketHeight * 0.3f),
                    new PointF(cx + rocketWidth / 2, bodyBottom - rocketHeight * 0.12f), new PointF(cx + rocketWidth, bodyBottom),
                    new PointF(cx - rocketWidth, bodyBottom), new PointF(cx - rocketWidth / 2, bodyBottom - rocketHeight * 0.12f),
                    new PointF(cx - rocketWidth / 2, noseTop + rocketHeight * 0.3f) });
                body.CloseFigure();
                using (var fill = new SolidBrush(Light ? Color.FromArgb(24, 39, 52) : Color.FromArgb(225, 240, 248))) graphics.FillPath(fill, body);
                using (var rim = new Pen(accent, 1.5f)) graphics.DrawPath(rim, body);
            }
            int alpha = (int)Math.Round(255 * Math.Max(0, Math.Min(1, (t - 0.25) / 0.5)));
            using (var title = new Font("Microsoft YaHei UI", Math.Max(12f, bounds.Height / 18f), FontStyle.Bold))
            using (var subtitle = new Font("Microsoft YaHei UI", Math.Max(9f, bounds.Height / 42f)))
            using (var titleBrush = new SolidBrush(Color.FromArgb(alpha, ink)))
            using (var subtitleBrush = new SolidBrush(Color.FromArgb(alpha, accent)))
            using (var format = new StringFormat { Alignment = StringAlignment.Center })
            {
                float y = bounds.Top + bounds.Height * 0.3f;
                graphics.DrawString("水火箭地面站", title, titleBrush, new RectangleF(bounds.Left, y, bounds.Width, title.Height * 1.4f), format);
                graphics.DrawString("Water Rocket Ground Station", subtitle, subtitleBrush, new RectangleF(bounds.Left, y + title.Height * 1.4f, bounds.Width, subtitle.Height * 1.5f), format);
            }
        }

        /// <summary>The borderless, double-buffered intro window.</summary>
        private sealed class IntroWindow : Form
        {
            private readonly StartupAnimationSession session;
            internal readonly Button EnterButton;

            internal IntroWindow(StartupAnimationSession owner)
            {
                session = owner;
                Text = "水火箭地面站";
                FormBorderStyle = FormBorderStyle.None;
                StartPosition = FormStartPosition.CenterScreen;
                Size = new Size(960, 540);
                ShowInTaskbar = true;
                DoubleBuffered = true;
                SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
                BackColor = owner.Light ? Color.White : ThemePalette.PageBgSmoothDark;
                KeyPreview = true;
                EnterButton = new Button
                {
                    Visible = false,
                    Size = new Size(220, 52),
                    FlatStyle = FlatStyle.Flat,
                    Font = new Font("Microsoft YaHei UI", 13f, FontStyle.Bold),
                    BackColor = owner.Light ? ThemePalette.AccentLight : ThemePalette.ButtonBgDark,
                    ForeColor = Color.White,
                    UseVisualStyleBackColor = false
                };
                EnterButton.FlatAppearance.BorderColor = owner.Light ? ThemePalette.AccentLight : ThemePalette.AccentBrightDark;
                Controls.Add(EnterButton);
                PositionEnter();
                Resize += delegate { PositionEnter(); };
                KeyDown += delegate(object sender, KeyEventArgs e)
                {
                    if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Escape) { session.Skip(); e.Handled = true; }
                };
            }

            internal void PositionEnter()
            {
                EnterButton.Location = new Point((ClientSize.Width - EnterButton.Width) / 2, (int)(ClientSize.Height * 0.84) - EnterButton.Height / 2);
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                session.Paint(e.Graphics, ClientRectangle);
            }
        }
    }
}
