// Stand-in for DirectShow video capture and a physical camera (neither exists here): one synthetic device that draws a moving test pattern and records it as a Motion-JPEG AVI.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using WaterRocketGroundStation.Cameras;

namespace WaterRocketGroundStation
{
    internal sealed class SyntheticCamera : IDisposable
    {
        // Ranges of the properties the device supports: min, max, step, default, flags (1 auto,
        // 2 manual), keyed "video:n" (VideoProcAmp) or "camera:n" (CameraControl).
        private static readonly Dictionary<string, int[]> ranges = new Dictionary<string, int[]>
        {
            { "video:0", new[] { 0, 255, 1, 128, 2 } },
            { "video:1", new[] { 0, 100, 1, 50, 2 } },
            { "video:3", new[] { 0, 100, 1, 64, 2 } },
            { "camera:4", new[] { -11, -2, 1, -6, 3 } },
            { "camera:6", new[] { 0, 250, 5, 0, 3 } },
        };
        // Current value and flags, kept across sessions as a real device keeps its settings.
        private static readonly Dictionary<string, int[]> settings = new Dictionary<string, int[]>();

        internal static List<string> DeviceNames()
        {
            return new List<string> { "合成测试摄像头" };
        }

        /// <summary>
        /// The list is fixed and the device argument is ignored, so any index, even one with no
        /// device, gets these four formats. A physical camera under DirectShow reports the formats
        /// its own driver exposes.
        /// </summary>
        internal static List<CameraFormat> DeviceFormats(int device)
        {
            return new List<CameraFormat>
            {
                new CameraFormat { Width = 640, Height = 480, Fps = 30, Subtype = CameraProperties.Mjpg },
                new CameraFormat { Width = 1280, Height = 720, Fps = 30, Subtype = CameraProperties.Mjpg },
                new CameraFormat { Width = 1920, Height = 1080, Fps = 15, Subtype = CameraProperties.Mjpg },
                new CameraFormat { Width = 640, Height = 480, Fps = 30, Subtype = CameraProperties.Yuy2 },
            };
        }

        private readonly int width, height;
        private readonly double fps;
        private readonly Control host;
        private readonly PictureBox view;
        private readonly Thread worker;
        private readonly AviWriter writer;
        private volatile bool stopping;
        private int previewPending;

        internal DateTime StartedUtc { get; private set; }
        internal Size VideoSize { get { return new Size(width, height); } }

        internal SyntheticCamera(int device, IntPtr previewWindow, int width, int height, double fps, string recordingFile)
        {
            if (device < 0 || device >= DeviceNames().Count) throw new InvalidOperationException("摄像头设备不存在");
            this.width = width; this.height = height; this.fps = fps;
            // A preview appears only when the handle belongs to a Windows Forms control of this
            // process, because Control.FromHandle gives null for any other window. DirectShow's
            // video window can take any window handle as its owner.
            host = Control.FromHandle(previewWindow);
            if (host != null)
            {
                view = new PictureBox { BackColor = Color.Black, SizeMode = PictureBoxSizeMode.StretchImage };
                host.Controls.Add(view);
            }
            if (recordingFile != null) writer = new AviWriter(recordingFile, width, height, fps);
            StartedUtc = DateTime.UtcNow;
            worker = new Thread(Run) { IsBackground = true, Name = "SyntheticCamera" };
            worker.Start();
        }

        internal void SetPreviewBounds(Rectangle bounds)
        {
            if (view != null) view.Bounds = bounds;
        }

        internal bool ShowPropertyPage(IntPtr owner)
        {
            return false;
        }

        internal bool GetRange(bool cameraControl, int property, out int min, out int max, out int step, out int def, out int flags)
        {
            int[] r;
            bool ok = ranges.TryGetValue(Key(cameraControl, property), out r);
            min = ok ? r[0] : 0; max = ok ? r[1] : 0; step = ok ? r[2] : 0; def = ok ? r[3] : 0; flags = ok ? r[4] : 0;
            return ok;
        }

        internal bool Get(bool cameraControl, int property, out int value, out int flags)
        {
            int[] current = Current(Key(cameraControl, property));
            value = current == null ? 0 : current[0];
            flags = current == null ? 0 : current[1];
            return current != null;
        }

        internal bool Set(bool cameraControl, int property, int value, int flags)
        {
            string key = Key(cameraControl, property);
            int[] r;
            if (!ranges.TryGetValue(key, out r) || value < r[0] || value > r[1] || (flags & r[4]) == 0) return false;
            lock (settings) settings[key] = new[] { value, flags };
            return true;
        }

        private static string Key(bool cameraControl, int property) { return (cameraControl ? "camera:" : "video:") + property; }

        private static int[] Current(string key)
        {
            int[] r;
            if (!ranges.TryGetValue(key, out r)) return null;
            lock (settings)
            {
                int[] value;
                // Until set, a property is at its default, automatic where the device allows it.
                return settings.TryGetValue(key, out value) ? value : new[] { r[3], (r[4] & 1) != 0 ? 1 : 2 };
            }
        }

        private void Run()
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            long written = 0;
            try
            {
            for (long frame = 0; !stopping; frame++)
            {
                double t = clock.Elapsed.TotalSeconds;
                Bitmap image = Draw(frame, t);
                if (writer != null)
                {
                    byte[] jpeg;
                    using (var stream = new MemoryStream()) { image.Save(stream, ImageFormat.Jpeg); jpeg = stream.ToArray(); }
                    // Frames that took too long to draw are filled with repeats, so the file plays
                    // as long as the capture ran.
                    long due = (long)(clock.Elapsed.TotalSeconds * fps) + 1;
                    do { writer.WriteFrame(jpeg); written++; } while (written < due);
                }
                ShowPreview(image);
                int wait = (int)((frame + 1) * 1000.0 / fps - clock.Elapsed.TotalMilliseconds);
                if (wait > 0) Thread.Sleep(wait);
            }
            }
            // A failed draw or write (a full disk, say) ends the capture, as a stopped graph would;
            // an exception left on this thread would end the program.
            catch (Exception) { stopping = true; }
        }

        private Bitmap Draw(long frame, double t)
        {
            // Of the listed properties, only video:0 alters the frames: it shifts every bar colour
            // by its distance from 128. The others, and every auto or manual flag, are stored and
            // read back but change nothing in the picture, whereas a physical camera applies its
            // settings to what it captures.
            int brightness = Current("video:0")[0] - 128;
            var image = new Bitmap(width, height, PixelFormat.Format24bppRgb);
            using (Graphics g = Graphics.FromImage(image))
            {
                Color[] bars = { Color.White, Color.Yellow, Color.Cyan, Color.Lime, Color.Magenta, Color.Red, Color.Blue, Color.Black };
                for (int i = 0; i < bars.Length; i++)
                    using (var brush = new SolidBrush(Shift(bars[i], brightness)))
                        g.FillRectangle(brush, i * width / bars.Length, 0, width / bars.Length + 1, height);
                int size = height / 5;
                int x = (int)((Math.Sin(t * 1.3) + 1) / 2 * (width - size));
                int y = (int)((Math.Cos(t * 0.9) + 1) / 2 * (height - size));
                g.FillEllipse(Brushes.OrangeRed, x, y, size, size);
                using (var font = new Font(FontFamily.GenericMonospace, Math.Max(8, height / 24f)))
                using (var back = new SolidBrush(Color.FromArgb(160, 0, 0, 0)))
                {
                    string text = DateTime.Now.ToString("HH:mm:ss.fff") + "  #" + frame + "  " + width + "×" + height;
                    SizeF measured = g.MeasureString(text, font);
                    g.FillRectangle(back, 0, height - measured.Height - 8, measured.Width + 16, measured.Height + 8);
                    g.DrawString(text, font, Brushes.White, 8, height - measured.Height - 4);
                }
            }
            return image;
        }

        private static Color Shift(Color c, int d)
        {
            return Color.FromArgb(Math.Max(0, Math.Min(255, c.R + d)), Math.Max(0, Math.Min(255, c.G + d)), Math.Max(0, Math.Min(255, c.B + d)));
        }

        private void ShowPreview(Bitmap image)
        {
            // One frame at a time is handed to the UI thread; frames drawn while it is busy are dropped.
            if (view == null || stopping || Interlocked.CompareExchange(ref previewPending, 1, 0) != 0) { image.Dispose(); return; }
            try
            {
                view.BeginInvoke((MethodInvoker)delegate
                {
                    previewPending = 0;
                    if (stopping || view.IsDisposed) { image.Dispose(); return; }
                    Image old = view.Image;
                    view.Image = image;
                    if (old != null) old.Dispose();
                });
            }
            catch (InvalidOperationException) { previewPending = 0; image.Dispose(); }
        }

        public void Dispose()
        {
            stopping = true;
            worker.Join(3000);
            if (writer != null) writer.Close();
            if (view != null)
            {
                if (host != null && !host.IsDisposed) host.Controls.Remove(view);
                Image old = view.Image;
                view.Image = null;
                view.Dispose();
                if (old != null) old.Dispose();
            }
        }

        /// <summary>An AVI 1.0 file with one MJPG video stream, its header counts filled in on Close.</summary>
        private sealed class AviWriter
        {
            private readonly FileStream file;
            private readonly BinaryWriter w;
            private readonly List<int[]> index = new List<int[]>();
            private readonly long moviStart, totalFramesAt, lengthAt, bufferAt, streamBufferAt;
            private int maxFrame;

            internal AviWriter(string path, int width, int height, double fps)
            {
                file = new FileStream(path, FileMode.Create, FileAccess.Write);
                w = new BinaryWriter(file);
                Tag("RIFF"); w.Write(0); Tag("AVI ");
                Tag("LIST"); w.Write(4 + 64 + 12 + 64 + 48); Tag("hdrl");
                Tag("avih"); w.Write(56);
                w.Write((int)Math.Round(1000000 / fps)); w.Write(0); w.Write(0); w.Write(0x10);
                totalFramesAt = file.Position; w.Write(0); w.Write(0); w.Write(1);
                bufferAt = file.Position; w.Write(0); w.Write(width); w.Write(height);
                w.Write(0); w.Write(0); w.Write(0); w.Write(0);
                Tag("LIST"); w.Write(4 + 64 + 48); Tag("strl");
                Tag("strh"); w.Write(56);
                Tag("vids"); Tag("MJPG"); w.Write(0); w.Write((short)0); w.Write((short)0); w.Write(0);
                w.Write(1000); w.Write((int)Math.Round(fps * 1000)); w.Write(0);
                lengthAt = file.Position; w.Write(0);
                streamBufferAt = file.Position; w.Write(0); w.Write(-1); w.Write(0);
                w.Write((short)0); w.Write((short)0); w.Write((short)width); w.Write((short)height);
                Tag("strf"); w.Write(40);
                w.Write(40); w.Write(width); w.Write(height); w.Write((short)1); w.Write((short)24);
                Tag("MJPG"); w.Write(width * height * 3); w.Write(0); w.Write(0); w.Write(0); w.Write(0);
                Tag("LIST"); w.Write(0); moviStart = file.Position; Tag("movi");
            }

            private void Tag(string fourcc) { w.Write(Encoding.ASCII.GetBytes(fourcc)); }

            internal void WriteFrame(byte[] jpeg)
            {
                // idx1 offsets count from the "movi" tag.
                index.Add(new[] { (int)(file.Position - moviStart), jpeg.Length });
                Tag("00dc"); w.Write(jpeg.Length); w.Write(jpeg);
                if (jpeg.Length % 2 != 0) w.Write((byte)0);
                maxFrame = Math.Max(maxFrame, jpeg.Length);
            }

            internal void Close()
            {
                long moviEnd = file.Position;
                Tag("idx1"); w.Write(index.Count * 16);
                foreach (int[] entry in index) { Tag("00dc"); w.Write(0x10); w.Write(entry[0]); w.Write(entry[1]); }
                long end = file.Position;
                Patch(4, (int)(end - 8));
                Patch(moviStart - 4, (int)(moviEnd - moviStart));
                Patch(totalFramesAt, index.Count);
                Patch(lengthAt, index.Count);
                Patch(bufferAt, maxFrame + 8);
                Patch(streamBufferAt, maxFrame + 8);
                w.Close();
            }

            private void Patch(long position, int value) { file.Position = position; w.Write(value); }
        }
    }
}
