/*
 * Plays a list of recorded samples back in a window of its own. It shows the roll, pitch and yaw
 * curves of the whole recording with a vertical cursor, a time bar for scrubbing, and a readout of
 * the sample under the cursor. Replay time is held in position, in seconds from the first sample.
 * Play stores that position as clockBase and restarts a stopwatch; each timer tick sets position
 * to clockBase plus the elapsed time and refreshes the bar, cursor and readout. Dragging the bar
 * during playback rebases the stopwatch, so playback carries on from the new point.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

namespace WaterRocketGroundStation
{
    /// <summary>
    /// The independent historical replay window: plays a recorded file back in its own window while
    /// the main window keeps receiving live telemetry. The attitude curves of the whole file are
    /// shown with a cursor at the replay time, the readout shows the sample at that time, and the
    /// time bar scrubs. Playback runs from a stopwatch, so timer jitter does not change the
    /// replay rate.
    /// </summary>
    public class HistoricalReplayForm : StationForm
    {
        /// <summary>
        /// Caps how many points each curve gets through the stride in BuildChart. Integer division
        /// can overshoot the cap: 10000 samples give a stride of 2, which plots 5000 points per
        /// curve.
        /// </summary>
        private const int MaximumPlotPoints = 4000;

        private readonly List<Sample> samples;
        /// <summary>
        /// firstTime is the T of the first sample, and all times on screen are relative to it.
        /// duration is 0 when there are fewer than two samples.
        /// </summary>
        private readonly double firstTime, duration, barWindow;
        private readonly Chart chart = new Chart { Dock = DockStyle.Fill };
        private readonly WaveTimeBar timeBar = new WaveTimeBar { Dock = DockStyle.Bottom, Height = 18 };
        private readonly Button playButton = new Button { Text = "播放", Width = 96, Height = 34, FlatStyle = FlatStyle.Flat };
        private readonly Label readout = new Label { AutoSize = false, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
        private readonly Timer playTimer = new Timer { Interval = 33 };
        private readonly Stopwatch clock = new Stopwatch();
        /// <summary>
        /// clockBase is the position at which the stopwatch was last restarted; elapsed stopwatch
        /// time is added on top of it.
        /// </summary>
        private double position, clockBase;

        public HistoricalReplayForm(List<Sample> samples, string filePath)
        {
            // A null list becomes empty, so SampleAt returns null and the readout shows the
            // no-samples message instead of failing.
            this.samples = samples ?? new List<Sample>();
            firstTime = this.samples.Count > 0 ? this.samples[0].T : 0;
            // Clamped at 0 in case the last sample's T is smaller than the first.
            duration = this.samples.Count > 1 ? Math.Max(0, this.samples[this.samples.Count - 1].T - firstTime) : 0;
            // The bar's thumb stands for a fiftieth of the file, so Maximum is the whole duration.
            barWindow = Math.Max(0.001, duration / 50);
            Text = "历史回放 - " + Path.GetFileName(filePath ?? "");
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(1100, 700);
            MinimumSize = new Size(640, 420);
            BackColor = ThemePalette.PageBgDark;
            ForeColor = Color.White;

            BuildChart();
            timeBar.SetTheme(false);
            timeBar.SetRange(duration + barWindow, barWindow, 0);
            timeBar.ValueChanged += delegate
            {
                position = timeBar.Value;
                // While playing, the scrubbed point becomes the new base. Without this, the next
                // tick would jump back to where the stopwatch time says.
                if (clock.IsRunning) { clockBase = position; clock.Restart(); }
                ShowPosition();
            };

            playButton.BackColor = ThemePalette.ButtonBgDark;
            playButton.FlatAppearance.BorderColor = ThemePalette.ButtonBorderDark;
            playButton.Click += delegate { if (clock.IsRunning) Pause(); else Play(); };
            playTimer.Tick += delegate { Advance(); };

            var bar = new FlowLayoutPanel { Dock = DockStyle.Left, AutoSize = true, WrapContents = false, Padding = new Padding(8, 6, 8, 6), BackColor = ThemePalette.PanelDark };
            bar.Controls.Add(playButton);
            bar.Controls.Add(new Label { Text = "速度", AutoSize = true, Margin = new Padding(12, 10, 4, 0), ForeColor = ThemePalette.MutedDark });
            var controls = new Panel { Dock = DockStyle.Bottom, Height = 48, BackColor = ThemePalette.PanelDark };
            readout.ForeColor = ThemePalette.AccentClassicDark;
            readout.Padding = new Padding(12, 0, 0, 0);
            controls.Controls.Add(readout);
            controls.Controls.Add(bar);
            // The Fill controls (chart, readout) go in before the edge-docked ones, because
            // WinForms docks the last-added control first. The fill then takes only the space left
            // over.
            Controls.Add(chart);
            Controls.Add(timeBar);
            Controls.Add(controls);
            ShowPosition();
        }

        private void BuildChart()
        {
            chart.BackColor = ThemePalette.PageBgDark;
            var area = new ChartArea("replay") { BackColor = ThemePalette.GridBgDark };
            foreach (Axis axis in new[] { area.AxisX, area.AxisY })
            {
                axis.LineColor = ThemePalette.ButtonBorderDark;
                axis.MajorGrid.LineColor = Color.FromArgb(40, ThemePalette.MutedDark);
                axis.LabelStyle.ForeColor = ThemePalette.MutedDark;
                axis.TitleForeColor = ThemePalette.MutedDark;
            }
            area.AxisX.Title = "时间 (s)";
            area.AxisY.Title = "角度 (°)";
            area.AxisX.Minimum = 0;
            area.AxisX.Maximum = Math.Max(0.001, duration);
            area.AxisX.LabelStyle.Format = "0.##";
            area.CursorX.LineColor = ThemePalette.WarnDark;
            area.CursorX.LineWidth = 2;
            // An interval of 0 lets the cursor sit at any position instead of snapping to a grid
            // step.
            area.CursorX.Interval = 0;
            chart.ChartAreas.Add(area);
            var legend = new Legend("replay") { Docking = Docking.Top, BackColor = Color.Transparent, ForeColor = Color.White };
            chart.Legends.Add(legend);
            string[] names = { "Roll", "Pitch", "Yaw" };
            int stride = Math.Max(1, samples.Count / MaximumPlotPoints);
            for (int axis = 0; axis < 3; axis++)
            {
                var series = new Series(names[axis]) { ChartArea = area.Name, Legend = legend.Name, ChartType = SeriesChartType.FastLine, Color = ThemePalette.SeriesDark[axis % ThemePalette.SeriesDark.Length], BorderWidth = 2 };
                // X is T minus firstTime, the same scale as position, so the cursor lines up with
                // the curves.
                for (int i = 0; i < samples.Count; i += stride) series.Points.AddXY(samples[i].T - firstTime, samples[i].Angle[axis]);
                chart.Series.Add(series);
            }
        }

        private void Play()
        {
            // With fewer than two samples, or all samples at one time, there is nothing to play.
            if (duration <= 0) return;
            // Playing from the end starts over.
            if (position >= duration) position = 0;
            clockBase = position;
            clock.Restart();
            playTimer.Start();
            playButton.Text = "暂停";
        }

        private void Pause()
        {
            clock.Stop();
            playTimer.Stop();
            playButton.Text = "播放";
        }

        private void Advance()
        {
            // With clockBase 3.0 and 1.5 s elapsed, position becomes 4.5. The Min keeps a late
            // tick from running past the end.
            position = Math.Min(duration, clockBase + clock.Elapsed.TotalSeconds);
            timeBar.SetValue(position);
            ShowPosition();
            // Stops the timer at the end, so the next Play starts over from 0.
            if (position >= duration) Pause();
        }

        private void ShowPosition()
        {
            chart.ChartAreas[0].CursorX.Position = position;
            // position is relative, so firstTime is added back to search on the samples' own T
            // values.
            Sample sample = SampleAt(firstTime + position);
            if (sample == null) { readout.Text = "文件没有采样点"; return; }
            readout.Text = string.Format(CultureInfo.InvariantCulture,
                "t {0:0.000} / {1:0.000} s    姿态 R {2:0.00}  P {3:0.00}  Y {4:0.00} °    角速度 {5:0.0} / {6:0.0} / {7:0.0} °/s    加速度 {8:0.00} / {9:0.00} / {10:0.00} m/s²",
                position, duration, sample.Angle[0], sample.Angle[1], sample.Angle[2], sample.Rate[0], sample.Rate[1], sample.Rate[2],
                sample.Acceleration[0], sample.Acceleration[1], sample.Acceleration[2]);
        }

        /// <summary>The last sample at or before time t (the first one before the file starts).</summary>
        private Sample SampleAt(double t)
        {
            if (samples.Count == 0) return null;
            int lower = 0, upper = samples.Count - 1;
            while (lower < upper)
            {
                // Rounding the midpoint up makes sure lower = middle always moves forward. With
                // lower 0 and upper 1, middle is 1, not 0, so the loop cannot stall. The search
                // needs the samples to be in order of T. Example: T = 0, 1, 2 and t = 1.5 first
                // keeps index 1, then drops index 2, and returns index 1.
                int middle = (lower + upper + 1) / 2;
                if (samples[middle].T <= t) lower = middle; else upper = middle - 1;
            }
            return samples[lower];
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Stops the stopwatch and the timer so no tick runs against a closed window.
            Pause();
            base.OnFormClosed(e);
        }

        protected override void Dispose(bool disposing)
        {
            // The timer is not one of the form's controls, so it is disposed here explicitly.
            if (disposing) playTimer.Dispose();
            base.Dispose(disposing);
        }
    }
}
