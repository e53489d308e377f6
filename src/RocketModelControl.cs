/*
 * Loads a Wavefront OBJ file into vertex and face arrays, turns each vertex by roll, pitch and yaw
 * about the model's bounding-box centre, projects it for the chosen view and fills the faces
 * farthest-first with flat shading. Parse reads and caches a file, and Apply keeps a limited
 * number of its faces and sets the centre and radius that Rotate and the scale in OnPaint rely on.
 * Every load or clear bumps a generation counter, so a background parse that finishes late is
 * dropped. TrackPosition collects the trail that position mode fits into the view and draws under
 * the model.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace WaterRocketGroundStation
{
    /// <summary>
    /// The 3D view of the rocket: a Wavefront OBJ model turned by Roll (about X), Pitch (about Y)
    /// and Yaw (about Z, the rocket's long axis), drawn with flat shading in painter's order. In
    /// "位置展示" the model moves by MoveX/Y/Z over its position trail; otherwise it stays centred.
    /// </summary>
    public class RocketModelControl : Control
    {
        /// <summary>A parsed OBJ file: vertices and faces as vertex indices.</summary>
        sealed class ObjMesh
        {
            /// <summary>
            /// One float[3] of x, y, z per "v" line, in file order.
            /// </summary>
            public float[][] Vertices;
            /// <summary>
            /// Zero-based indices into Vertices; Parse keeps only faces with at least three
            /// indices, all in range.
            /// </summary>
            public int[][] Faces;
        }

        /// <summary>
        /// The last parsed files, keyed by path, write time and size, so the status and simulation
        /// views (and reloads with another face limit) parse a model only once.
        /// </summary>
        static readonly Dictionary<string, ObjMesh> cache = new Dictionary<string, ObjMesh>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keys in insertion order; once more than CacheSize are held the oldest is removed, and a
        /// cache hit does not move its key.
        /// </summary>
        static readonly Queue<string> cacheOrder = new Queue<string>();
        /// <summary>
        /// The trail keeps only its newest TrailLimit points.
        /// </summary>
        const int CacheSize = 2, TrailLimit = 5000;

        /// <summary>
        /// Angles are in degrees, converted to radians in Rotate; the Move values are shown in
        /// metres in the readout.
        /// </summary>
        public double Roll, Pitch, Yaw, MoveX, MoveY, MoveZ;
        /// <summary>
        /// Project compares this string exactly, and any value it does not name gets the oblique
        /// view.
        /// </summary>
        public string ViewMode = "斜二轴测";
        /// <summary>
        /// Only the exact value "位置展示" switches OnPaint to position mode.
        /// </summary>
        public string DisplayMode = "姿态展示";
        /// <summary>Most faces kept from a file when it is loaded; 0 or less keeps all.</summary>
        public int RenderFaceLimit = 20000;
        /// <summary>
        /// Also carries the loading and failure messages, drawn in the top-left label.
        /// </summary>
        public string ModelName = "尚未导入模型";
        public bool LightTheme { get; private set; }
        public int VertexCount { get { return vertices.Length; } }
        /// <summary>
        /// Counts after Apply has applied the face limit, not the file's own count.
        /// </summary>
        public int FaceCount { get { return faces.Length; } }

        float[][] vertices = new float[0][];
        int[][] faces = new int[0][];
        /// <summary>
        /// Bounding-box centre of the vertices, about which Rotate turns the model.
        /// </summary>
        float[] center = new float[3];
        /// <summary>
        /// Largest distance from the centre to a vertex; OnPaint divides by it to scale the model.
        /// </summary>
        float radius = 1;
        readonly List<double[]> trail = new List<double[]>();
        /// <summary>
        /// Changed by LoadObj, BeginLoadObj and ClearModel; a background load applies only if its
        /// captured value still matches.
        /// </summary>
        int loadGeneration;

        public RocketModelControl()
        {
            // Double-buffered owner painting, repainted whole on every resize.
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

        /// <summary>
        /// Parses on the calling thread, so an exception from Parse reaches the caller; bumping the
        /// generation drops any background load still running.
        /// </summary>
        public void LoadObj(string path)
        {
            loadGeneration++;
            Apply(Parse(path), path);
        }

        /// <summary>
        /// Parses on a worker thread, then shows the model and calls done on the thread that
        /// started the load. While parsing, ModelName says so; a failure is shown in ModelName and
        /// done is not called. Only the latest load or clear takes effect.
        /// </summary>
        public void BeginLoadObj(string path, Action done)
        {
            int load = ++loadGeneration;
            ModelName = "模型加载中…";
            Invalidate();
            // Captured on the starting thread so the result is posted back there; with no context,
            // finish runs on the pool thread.
            SynchronizationContext context = SynchronizationContext.Current;
            ThreadPool.QueueUserWorkItem(delegate
            {
                ObjMesh mesh = null; Exception failure = null;
                try { mesh = Parse(path); }
                catch (Exception ex) { failure = ex; }
                SendOrPostCallback finish = delegate
                {
                    // A load started later, or a clear, has changed the generation, so this result
                    // is discarded.
                    if (IsDisposed || load != loadGeneration) return;
                    if (failure != null) { ModelName = "模型读取失败：" + failure.Message; Invalidate(); return; }
                    Apply(mesh, path);
                    if (done != null) done();
                };
                if (context != null) context.Post(finish, null); else finish(null);
            });
        }

        /// <summary>
        /// Only the mesh is emptied; centre, radius and ModelName keep their last values.
        /// </summary>
        public void ClearModel()
        {
            loadGeneration++;
            vertices = new float[0][];
            faces = new int[0][];
            Invalidate();
        }

        /// <summary>
        /// Does not repaint; the caller invalidates. With 5001 points held, the oldest one is
        /// removed.
        /// </summary>
        public void TrackPosition(double x, double y, double z)
        {
            trail.Add(new[] { x, y, z });
            if (trail.Count > TrailLimit) trail.RemoveRange(0, trail.Count - TrailLimit);
        }

        public void ClearPositionTrail()
        {
            trail.Clear();
            Invalidate();
        }

        /// <summary>
        /// Runs on the UI thread, through LoadObj or the posted finish of BeginLoadObj.
        /// </summary>
        void Apply(ObjMesh mesh, string path)
        {
            vertices = mesh.Vertices;
            // Above the limit, faces are taken evenly across the file so the whole shape stays.
            if (RenderFaceLimit > 0 && mesh.Faces.Length > RenderFaceLimit)
            {
                // With 50000 faces and a limit of 20000 the step is 2.5, so faces 0, 2, 5, 7, 10
                // are kept; the last index, 49997, stays in range.
                double step = mesh.Faces.Length / (double)RenderFaceLimit;
                faces = Enumerable.Range(0, RenderFaceLimit).Select(i => mesh.Faces[(int)(i * step)]).ToArray();
            }
            else faces = mesh.Faces;
            float[] min = { float.MaxValue, float.MaxValue, float.MaxValue }, max = { float.MinValue, float.MinValue, float.MinValue };
            foreach (float[] v in vertices)
                for (int i = 0; i < 3; i++) { min[i] = Math.Min(min[i], v[i]); max[i] = Math.Max(max[i], v[i]); }
            // An empty mesh leaves the min and max at their start values, so the centre is set to
            // the origin instead.
            center = vertices.Length == 0 ? new float[3] : new[] { (min[0] + max[0]) / 2, (min[1] + max[1]) / 2, (min[2] + max[2]) / 2 };
            // The small floor keeps modelScale finite when every vertex is at the centre or there
            // are none.
            radius = 1e-6f;
            foreach (float[] v in vertices)
                radius = Math.Max(radius, (float)Math.Sqrt(Sq(v[0] - center[0]) + Sq(v[1] - center[1]) + Sq(v[2] - center[2])));
            // Library copies are named "<12 hex digits of the hash>_<name>"; only the name is shown.
            ModelName = Regex.Replace(Path.GetFileNameWithoutExtension(path), "^[0-9a-fA-F]{12}_", "");
            Invalidate();
        }

        static float Sq(float x) { return x * x; }

        static ObjMesh Parse(string path)
        {
            // A file rewritten in place gets a new key from its write time or size, so it is
            // parsed again.
            var info = new FileInfo(path);
            string key = info.FullName + "|" + info.LastWriteTimeUtc.Ticks + "|" + info.Length;
            // Parse runs on pool threads from BeginLoadObj, so the cache is only touched under
            // this lock.
            lock (cache)
            {
                ObjMesh cached;
                if (cache.TryGetValue(key, out cached)) return cached;
            }
            // Parsing happens outside the lock, so two loads of one file may both parse it; the
            // first mesh stored is the one kept.
            var points = new List<float[]>();
            var polygons = new List<int[]>();
            char[] spaces = { ' ', '\t' };
            foreach (string raw in File.ReadLines(path))
            {
                string line = raw.Trim();
                // The space or tab after "v" keeps "vt" and "vn" lines out; fields past the third
                // are ignored, and a line with fewer than three numbers throws, failing the load.
                if (line.StartsWith("v ") || line.StartsWith("v\t"))
                {
                    string[] parts = line.Split(spaces, StringSplitOptions.RemoveEmptyEntries);
                    points.Add(new[] { Number(parts[1]), Number(parts[2]), Number(parts[3]) });
                }
                else if (line.StartsWith("f ") || line.StartsWith("f\t"))
                {
                    string[] parts = line.Split(spaces, StringSplitOptions.RemoveEmptyEntries);
                    var face = new List<int>();
                    for (int i = 1; i < parts.Length; i++)
                    {
                        // "v", "v/vt", "v//vn" or "v/vt/vn"; negative indices count back from the
                        // vertices read so far.
                        int index = int.Parse(parts[i].Split('/')[0], CultureInfo.InvariantCulture);
                        // OBJ indices start at 1: "1" becomes 0, and "-1" with 10 vertices read
                        // becomes 9. An index of 0 becomes -1 and makes the face be dropped.
                        face.Add(index < 0 ? points.Count + index : index - 1);
                    }
                    // Faces naming a vertex that does not exist are left out.
                    if (face.Count >= 3 && face.All(i => i >= 0 && i < points.Count)) polygons.Add(face.ToArray());
                }
            }
            var mesh = new ObjMesh { Vertices = points.ToArray(), Faces = polygons.ToArray() };
            lock (cache)
            {
                // The key may already be there if another thread stored the same file meanwhile.
                if (!cache.ContainsKey(key)) { cache[key] = mesh; cacheOrder.Enqueue(key); }
                while (cacheOrder.Count > CacheSize) cache.Remove(cacheOrder.Dequeue());
            }
            return mesh;
        }

        /// <summary>
        /// The invariant culture reads "1.5" the same under any system locale.
        /// </summary>
        static float Number(string text) { return float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture); }

        /// <summary>
        /// World point (Z up) to screen offset and depth (larger is farther) for the view mode:
        /// "前视图" looks along +Y, "侧视图" along −X, "顶视图" down Z, and the default "斜二轴测"
        /// is the cabinet oblique view with Y receding at 45° and half scale.
        /// </summary>
        void Project(double x, double y, double z, out float sx, out float sy, out double depth)
        {
            // Screen Y grows downward, so height is negated in every case.
            switch (ViewMode)
            {
                case "前视图": sx = (float)x; sy = (float)-z; depth = y; break;
                case "侧视图": sx = (float)y; sy = (float)-z; depth = -x; break;
                case "顶视图": sx = (float)x; sy = (float)-y; depth = -z; break;
                default:
                    // 0.7071 is cos 45° and sin 45°; the point (0, 1, 0) lands at about (0.354,
                    // −0.354), up and to the right.
                    sx = (float)(x + 0.5 * y * 0.7071); sy = (float)(-z - 0.5 * y * 0.7071); depth = y - 0.5 * z - 0.5 * x; break;
            }
        }

        /// <summary>Rotation yaw·pitch·roll of a model point about its centre.</summary>
        double[] Rotate(float[] v)
        {
            // Coordinates are taken relative to the centre, so the model turns in place.
            double x = v[0] - center[0], y = v[1] - center[1], z = v[2] - center[2];
            double r = Roll * Math.PI / 180, p = Pitch * Math.PI / 180, w = Yaw * Math.PI / 180;
            // Roll mixes y and z, pitch then mixes x with the rolled z, and yaw mixes the pitched
            // x with the rolled y.
            double y1 = y * Math.Cos(r) - z * Math.Sin(r), z1 = y * Math.Sin(r) + z * Math.Cos(r);
            double x2 = x * Math.Cos(p) + z1 * Math.Sin(p), z2 = -x * Math.Sin(p) + z1 * Math.Cos(p);
            double x3 = x2 * Math.Cos(w) - y1 * Math.Sin(w), y3 = x2 * Math.Sin(w) + y1 * Math.Cos(w);
            return new[] { x3, y3, z2 };
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Color text = LightTheme ? Color.FromArgb(35, 55, 68) : Color.FromArgb(220, 235, 242);
            Color faint = LightTheme ? Color.FromArgb(190, 206, 216) : Color.FromArgb(34, 70, 92);
            bool positionMode = DisplayMode == "位置展示";
            // Height less 40 leaves room for the title and readout rows; the size never goes below
            // 20 pixels.
            float size = Math.Max(20, Math.Min(Width, Height - 40));
            // The middle of the area below the 24-pixel title row.
            PointF origin = new PointF(Width / 2f, 24 + (Height - 24) / 2f);
            // The model's radius covers 0.42 of the size when centred, and 0.12 in position mode
            // so the trail stays visible.
            float modelScale = (positionMode ? 0.12f : 0.42f) * size / radius;
            float worldScale = 1;
            if (positionMode)
            {
                // The trail, the current position and the origin are fitted into the view.
                var points = trail.Concat(new[] { new[] { MoveX, MoveY, MoveZ }, new double[3] }).ToList();
                // Starting at 1 keeps at least one unit visible on each side when everything sits
                // at the origin.
                double extent = 1;
                foreach (double[] q in points)
                {
                    float sx, sy; double depth;
                    Project(q[0], q[1], q[2], out sx, out sy, out depth);
                    extent = Math.Max(extent, Math.Max(Math.Abs(sx), Math.Abs(sy)));
                }
                // The farthest projected point ends at 0.38 of the size from the centre.
                worldScale = (float)(0.38 * size / extent);
                DrawGround(g, origin, worldScale, extent, faint);
                if (trail.Count >= 2)
                {
                    PointF[] line = trail.Select(q => { float sx, sy; double depth; Project(q[0], q[1], q[2], out sx, out sy, out depth); return new PointF(origin.X + sx * worldScale, origin.Y + sy * worldScale); }).ToArray();
                    using (Pen pen = new Pen(LightTheme ? Color.FromArgb(0, 111, 170) : Color.FromArgb(38, 211, 255), 2)) g.DrawLines(pen, line);
                }
                float mx, my; double md;
                Project(MoveX, MoveY, MoveZ, out mx, out my, out md);
                // The model is then drawn at the current position rather than at the centre.
                origin = new PointF(origin.X + mx * worldScale, origin.Y + my * worldScale);
            }
            else DrawAxes(g, origin, 0.45f * size, faint, text);
            DrawModel(g, origin, modelScale);
            using (Font font = new Font("Microsoft YaHei UI", 9.5f, FontStyle.Bold))
            using (Brush brush = new SolidBrush(text))
            {
                g.DrawString(ModelName + "　" + ViewMode, font, brush, 8, 6);
                string readout = string.Format(CultureInfo.InvariantCulture, "ROLL {0:F1}°   PITCH {1:F1}°   YAW {2:F1}°", Roll, Pitch, Yaw);
                if (positionMode) readout += string.Format(CultureInfo.InvariantCulture, "   X {0:F2}  Y {1:F2}  Z {2:F2} m", MoveX, MoveY, MoveZ);
                g.DrawString(readout, font, brush, 8, Math.Max(24, Height - 24));
            }
        }

        void DrawAxes(Graphics g, PointF origin, float length, Color line, Color label)
        {
            string[] names = { "X", "Y", "Z" };
            using (Font font = new Font("Consolas", 9, FontStyle.Bold))
            using (Brush brush = new SolidBrush(label))
            using (Pen pen = new Pen(line, 1.5f) { DashStyle = DashStyle.Dash })
                for (int i = 0; i < 3; i++)
                {
                    float sx, sy; double depth;
                    Project(i == 0 ? 1 : 0, i == 1 ? 1 : 0, i == 2 ? 1 : 0, out sx, out sy, out depth);
                    // An axis that projects to a point, such as Y in the front view, has no line
                    // to draw.
                    if (Math.Abs(sx) + Math.Abs(sy) < 1e-3) continue;
                    PointF end = new PointF(origin.X + sx * length, origin.Y + sy * length);
                    g.DrawLine(pen, origin, end);
                    g.DrawString(names[i], font, brush, end.X + 3, end.Y - 7);
                }
        }

        void DrawGround(Graphics g, PointF origin, float scale, double extent, Color line)
        {
            // The grid step is the power of ten not above the extent: an extent of 37 gives step
            // 10 and count 4, lines from −40 to 40.
            double step = Math.Pow(10, Math.Floor(Math.Log10(extent)));
            int count = (int)Math.Ceiling(extent / step);
            using (Pen pen = new Pen(line, 1))
                for (int i = -count; i <= count; i++)
                {
                    float x1, y1, x2, y2; double depth;
                    // Lines parallel to Y at each x, then parallel to X at each y, all on the
                    // ground plane z = 0.
                    Project(i * step, -count * step, 0, out x1, out y1, out depth); Project(i * step, count * step, 0, out x2, out y2, out depth);
                    g.DrawLine(pen, origin.X + x1 * scale, origin.Y + y1 * scale, origin.X + x2 * scale, origin.Y + y2 * scale);
                    Project(-count * step, i * step, 0, out x1, out y1, out depth); Project(count * step, i * step, 0, out x2, out y2, out depth);
                    g.DrawLine(pen, origin.X + x1 * scale, origin.Y + y1 * scale, origin.X + x2 * scale, origin.Y + y2 * scale);
                }
        }

        void DrawModel(Graphics g, PointF origin, float scale)
        {
            if (faces.Length == 0) return;
            // Rotation is redone for every vertex on every paint.
            double[][] turned = vertices.Select(Rotate).ToArray();
            var screen = new PointF[turned.Length];
            var depth = new double[turned.Length];
            for (int i = 0; i < turned.Length; i++)
            {
                float sx, sy;
                Project(turned[i][0], turned[i][1], turned[i][2], out sx, out sy, out depth[i]);
                screen[i] = new PointF(origin.X + sx * scale, origin.Y + sy * scale);
            }
            // Painter's order: the farthest faces first.
            var order = Enumerable.Range(0, faces.Length).Select(f => new { f, d = faces[f].Average(i => depth[i]) }).OrderByDescending(x => x.d).Select(x => x.f);
            Color baseColor = LightTheme ? Color.FromArgb(40, 120, 175) : Color.FromArgb(70, 190, 235);
            foreach (int f in order)
            {
                int[] face = faces[f];
                // The normal comes from the first three vertices, so a face that is not flat is
                // shaded as its first triangle.
                double[] a = turned[face[0]], b = turned[face[1]], c = turned[face[2]];
                double ux = b[0] - a[0], uy = b[1] - a[1], uz = b[2] - a[2], vx = c[0] - a[0], vy = c[1] - a[1], vz = c[2] - a[2];
                double nx = uy * vz - uz * vy, ny = uz * vx - ux * vz, nz = ux * vy - uy * vx;
                double length = Math.Sqrt(nx * nx + ny * ny + nz * nz);
                // Light from the front, above and left; both sides of a face are lit alike.
                double light = length < 1e-12 ? 0.5 : Math.Abs(nx * -0.4 + ny * -0.5 + nz * 0.77) / length;
                // A face edge-on to the light is drawn at 35% of the base colour, one facing it at
                // full colour.
                float shade = (float)(0.35 + 0.65 * light);
                using (Brush brush = new SolidBrush(Color.FromArgb((int)(baseColor.R * shade), (int)(baseColor.G * shade), (int)(baseColor.B * shade))))
                    g.FillPolygon(brush, face.Select(i => screen[i]).ToArray());
            }
        }
    }
}
