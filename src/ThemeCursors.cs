using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace WaterRocketGroundStation
{
    /// <summary>
    /// The pixels of one cursor as drawn or read from a file: ARGB image, hotspot, the role it
    /// plays (Arrow, Hand or IBeam) and whether it came from an imported file. Scaled copies keep
    /// their own image and remember the cursors already made at each size.
    /// </summary>
    internal sealed class CursorArt
    {
        public Bitmap Image;
        public Point HotSpot;
        public string Role;
        public bool Imported;
        public readonly Dictionary<int, Cursor> Scaled = new Dictionary<int, Cursor>();
    }

    /// <summary>
    /// The station's own cursors. Each theme has an arrow, a hand and a text cursor drawn to suit
    /// it (silver on the dark theme, black on the light theme); an imported scheme replaces them.
    /// Apply gives a control the cursor of its role for the theme, and keeps doing so when code
    /// later assigns a stock cursor to it.
    /// </summary>
    internal static class ThemeCursors
    {
        private const int ArtSize = 32;
        private static readonly Dictionary<string, Cursor> builtIn = new Dictionary<string, Cursor>();
        private static readonly ConditionalWeakTable<Control, Binding> bindings = new ConditionalWeakTable<Control, Binding>();

        /// <summary>What a control's cursor stands for, and the theme it was last given.</summary>
        private sealed class Binding
        {
            public string Role;
            public bool Light;
            public bool Setting;
        }

        /// <summary>The arrow for the theme: the imported one when a scheme is active.</summary>
        internal static Cursor Arrow(bool light)
        {
            Cursor imported;
            if (ImportedStationCursors.Active.TryGetValue(ThemeKey("Arrow", light), out imported)) return imported;
            return BuiltIn("Arrow", light);
        }

        /// <summary>
        /// The hand for the theme. A scheme without a hand keeps its arrow on buttons, so the
        /// imported arrow comes before the built-in hand.
        /// </summary>
        internal static Cursor Hand(bool light)
        {
            Cursor imported;
            if (ImportedStationCursors.Active.TryGetValue(ThemeKey("Hand", light), out imported)) return imported;
            if (ImportedStationCursors.Active.TryGetValue(ThemeKey("Arrow", light), out imported)) return imported;
            return BuiltIn("Hand", light);
        }

        /// <summary>The text cursor stays the built-in one unless the scheme names its own.</summary>
        private static Cursor IBeam(bool light)
        {
            Cursor imported;
            if (ImportedStationCursors.Active.TryGetValue(ThemeKey("IBeam", light), out imported)) return imported;
            return BuiltIn("IBeam", light);
        }

        private static string ThemeKey(string role, bool light)
        {
            return (light ? "Light" : "Dark") + role;
        }

        /// <summary>
        /// Gives the control the themed cursor of its role. The role comes from the cursor the
        /// control shows (Arrow/Default, Hand, IBeam); other cursors such as WaitCursor or SizeAll
        /// are left alone. Later assignments of a stock or station cursor are mapped again.
        /// </summary>
        internal static void Apply(Control control, bool light)
        {
            Binding binding;
            if (!bindings.TryGetValue(control, out binding))
            {
                binding = new Binding();
                bindings.Add(control, binding);
                Binding captured = binding;
                control.CursorChanged += delegate
                {
                    if (captured.Setting) return;
                    captured.Role = RoleOf(control.Cursor);
                    SetCursor(control, captured);
                };
            }
            binding.Light = light;
            if (binding.Role == null) binding.Role = RoleOf(control.Cursor);
            SetCursor(control, binding);
        }

        private static string RoleOf(Cursor cursor)
        {
            if (cursor == null) return null;
            if (cursor == Cursors.Hand) return "Hand";
            if (cursor == Cursors.IBeam) return "IBeam";
            if (cursor == Cursors.Arrow || cursor == Cursors.Default) return "Arrow";
            CursorArt art = ImportedStationCursors.ArtOf(cursor);
            return art == null ? null : art.Role;
        }

        private static void SetCursor(Control control, Binding binding)
        {
            if (binding.Role == null) return;
            Cursor source = binding.Role == "Hand" ? Hand(binding.Light)
                : binding.Role == "IBeam" ? IBeam(binding.Light) : Arrow(binding.Light);
            Cursor target = ImportedStationCursors.ScaledFor(source, control);
            if (control.Cursor == target) return;
            binding.Setting = true;
            try { control.Cursor = target; }
            finally { binding.Setting = false; }
        }

        /// <summary>
        /// Draws the theme's current arrow at its native pixel size with its top-left corner at
        /// (x, 0).
        /// </summary>
        internal static void DrawNativeCursor(Graphics graphics, bool light, int x)
        {
            CursorArt art = ImportedStationCursors.ArtOf(Arrow(light));
            graphics.DrawImage(art.Image, new Rectangle(x, 0, art.Image.Width, art.Image.Height));
        }

        /// <summary>
        /// Saves the built-in artwork as a PNG: the dark-theme cursors on the dark page colour
        /// above the light-theme cursors on white, each drawn twice its size.
        /// </summary>
        internal static void SaveArtworkPreview(string path)
        {
            string[] roles = { "Arrow", "Hand", "IBeam" };
            int cell = ArtSize * 2 + 16;
            using (var preview = new Bitmap(cell * roles.Length, cell * 2))
            using (Graphics graphics = Graphics.FromImage(preview))
            {
                graphics.InterpolationMode = InterpolationMode.NearestNeighbor;
                graphics.PixelOffsetMode = PixelOffsetMode.Half;
                for (int row = 0; row < 2; row++)
                {
                    bool light = row == 1;
                    using (var back = new SolidBrush(light ? Color.White : ThemePalette.PageBgSmoothDark))
                        graphics.FillRectangle(back, 0, row * cell, preview.Width, cell);
                    for (int i = 0; i < roles.Length; i++)
                    {
                        CursorArt art = ImportedStationCursors.ArtOf(BuiltIn(roles[i], light));
                        graphics.DrawImage(art.Image, new Rectangle(i * cell + 8, row * cell + 8, ArtSize * 2, ArtSize * 2));
                    }
                }
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
                preview.Save(path, ImageFormat.Png);
            }
        }

        /// <summary>
        /// Writes the built-in arrow of a theme as a 32-bit .cur file, the kind of file a user
        /// imports.
        /// </summary>
        internal static void WriteTestCursor(string path, bool light)
        {
            using (Bitmap image = DrawArt("Arrow", light))
                File.WriteAllBytes(path, ImportedStationCursors.EncodeCur(image, ArtHotSpot("Arrow")));
        }

        private static Cursor BuiltIn(string role, bool light)
        {
            string key = ThemeKey(role, light);
            Cursor cursor;
            if (!builtIn.TryGetValue(key, out cursor))
            {
                var art = new CursorArt { Image = DrawArt(role, light), HotSpot = ArtHotSpot(role), Role = role, Imported = false };
                cursor = ImportedStationCursors.Create(art);
                builtIn[key] = cursor;
            }
            return cursor;
        }

        private static Point ArtHotSpot(string role)
        {
            return role == "Hand" ? new Point(11, 1) : role == "IBeam" ? new Point(15, 15) : new Point(1, 1);
        }

        /// <summary>
        /// Draws one built-in cursor at 32 × 32. The dark theme uses a silver body with a dark
        /// rim, the light theme a black body with a white rim; a second tone on one side gives the
        /// body its facets.
        /// </summary>
        private static Bitmap DrawArt(string role, bool light)
        {
            var image = new Bitmap(ArtSize, ArtSize, PixelFormat.Format32bppArgb);
            Color rim = light ? Color.FromArgb(120, 124, 130) : Color.FromArgb(70, 80, 92);
            Color bodyTop = light ? Color.FromArgb(48, 52, 58) : Color.FromArgb(255, 255, 255);
            Color bodyBottom = light ? Color.FromArgb(0, 0, 0) : Color.FromArgb(200, 206, 214);
            Color facet = light ? Color.FromArgb(24, 26, 30) : Color.FromArgb(176, 184, 194);
            using (Graphics graphics = Graphics.FromImage(image))
            {
                graphics.Clear(Color.Transparent);
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                if (role == "IBeam")
                {
                    using (var path = new GraphicsPath())
                    {
                        path.AddLines(new[] { new Point(11, 4), new Point(14, 6), new Point(17, 6), new Point(20, 4) });
                        path.StartFigure(); path.AddLine(15.5f, 6, 15.5f, 25);
                        path.StartFigure(); path.AddLines(new[] { new Point(11, 27), new Point(14, 25), new Point(17, 25), new Point(20, 27) });
                        path.StartFigure(); path.AddLine(13, 15.5f, 18, 15.5f);
                        using (var outline = new Pen(rim, 4f) { LineJoin = LineJoin.Round, StartCap = LineCap.Round, EndCap = LineCap.Round })
                            graphics.DrawPath(outline, path);
                        using (var stroke = new Pen(bodyTop, 2f) { LineJoin = LineJoin.Round, StartCap = LineCap.Round, EndCap = LineCap.Round })
                            graphics.DrawPath(stroke, path);
                    }
                    return image;
                }
                using (var body = new GraphicsPath())
                using (var side = new GraphicsPath())
                {
                    if (role == "Hand")
                    {
                        body.AddArc(9, 1, 5, 5, 180, 180);
                        body.AddLine(14, 3.5f, 14, 12);
                        body.AddArc(14, 10, 4, 4, 180, 180);
                        body.AddArc(18, 11, 4, 4, 180, 180);
                        body.AddArc(22, 12, 4, 4, 180, 180);
                        body.AddLine(26, 14, 26, 23);
                        body.AddLine(26, 23, 22, 29);
                        body.AddLine(22, 29, 12, 29);
                        body.AddLine(12, 29, 5, 19);
                        body.AddArc(4, 15, 5, 5, 200, 140);
                        body.AddLine(8, 16, 9, 18);
                        body.AddLine(9, 18, 9, 3.5f);
                        body.CloseFigure();
                        side.AddPolygon(new[] { new PointF(18, 20), new PointF(26, 20), new PointF(26, 23), new PointF(22, 29), new PointF(16, 29) });
                    }
                    else
                    {
                        body.AddPolygon(new[] { new PointF(1, 1), new PointF(1, 24), new PointF(7, 18.5f), new PointF(11, 28), new PointF(15, 26.5f), new PointF(11, 17.5f), new PointF(19, 17.5f) });
                        side.AddPolygon(new[] { new PointF(6.5f, 9), new PointF(19, 17.5f), new PointF(11, 17.5f), new PointF(15, 26.5f), new PointF(11, 28) });
                    }
                    using (var fill = new LinearGradientBrush(new Rectangle(0, 0, ArtSize, ArtSize), bodyTop, bodyBottom, 70f))
                        graphics.FillPath(fill, body);
                    graphics.SetClip(body);
                    using (var shade = new SolidBrush(Color.FromArgb(150, facet)))
                        graphics.FillPath(shade, side);
                    graphics.ResetClip();
                    using (var outline = new Pen(rim, 1.2f) { LineJoin = LineJoin.Round })
                        graphics.DrawPath(outline, body);
                }
            }
            return image;
        }
    }

    /// <summary>
    /// Cursors imported from the user's files: a single .cur or .ani file (one arrow for both
    /// themes) or a .wrcursor scheme naming a file for each theme and role. Active holds the
    /// loaded cursors by key (DarkArrow, LightArrow and the optional hand and text keys);
    /// DisplayScale is the scheme's size factor.
    /// </summary>
    internal static class ImportedStationCursors
    {
        internal static readonly Dictionary<string, Cursor> Active = new Dictionary<string, Cursor>();
        internal static double DisplayScale { get; set; } = 1;

        private const string SchemeHeader = "WRGS-CURSOR";
        private static readonly string[] SchemeKeys = { "DarkArrow", "LightArrow", "DarkHand", "LightHand", "DarkIBeam", "LightIBeam" };
        private static readonly ConditionalWeakTable<Cursor, CursorArt> arts = new ConditionalWeakTable<Cursor, CursorArt>();

        /// <summary>A parsed scheme: the scale and the full path of each key's file.</summary>
        private sealed class Scheme
        {
            public double Scale = 1;
            public readonly Dictionary<string, string> Files = new Dictionary<string, string>(StringComparer.Ordinal);
        }

        /// <summary>
        /// The folder holding the two sample cursors the self-tests import: the dark theme's
        /// silver arrow and the light theme's black arrow, written fresh from the built-in art.
        /// </summary>
        internal static string CursorTestFixtures()
        {
            string folder = Path.Combine(Path.GetTempPath(), "WRGS-cursor-fixtures");
            Directory.CreateDirectory(folder);
            ThemeCursors.WriteTestCursor(Path.Combine(folder, "深色界面-银白.cur"), false);
            ThemeCursors.WriteTestCursor(Path.Combine(folder, "浅色界面-黑色.cur"), true);
            return folder;
        }

        /// <summary>
        /// Loads a scheme or a single cursor file. Every file is read before anything changes,
        /// so a scheme that fails leaves the cursors and scale that were active.
        /// </summary>
        internal static void Load(string path)
        {
            Scheme scheme = Parse(path);
            var loaded = new Dictionary<string, Cursor>();
            foreach (var item in scheme.Files)
            {
                CursorArt art = ReadCursorFile(item.Value);
                art.Role = item.Key.StartsWith("Light", StringComparison.Ordinal) ? item.Key.Substring(5) : item.Key.Substring(4);
                art.Imported = true;
                loaded[item.Key] = Create(art);
            }
            Active.Clear();
            foreach (var item in loaded) Active.Add(item.Key, item.Value);
            DisplayScale = scheme.Scale;
        }

        /// <summary>
        /// Width in pixels of the image behind a cursor made here; for any other cursor the size
        /// the framework reports.
        /// </summary>
        internal static int NativeWidth(Cursor cursor)
        {
            CursorArt art = ArtOf(cursor);
            return art != null ? art.Image.Width : cursor.Size.Width;
        }

        /// <summary>The scale a scheme asks for (Scale=, 0.75 to 3, default 1).</summary>
        internal static double ReadScale(string path)
        {
            return Parse(path).Scale;
        }

        /// <summary>
        /// The files a scheme names, by key, as full paths. A .cur or .ani file maps both arrows
        /// to itself.
        /// </summary>
        internal static Dictionary<string, string> ReadScheme(string path)
        {
            return Parse(path).Files;
        }

        /// <summary>
        /// Reads a scheme. "WRGS-CURSOR 1" on the first line marks the current format, whose
        /// files are relative paths inside the scheme's folder; without it (the older format)
        /// a path may also be absolute. Each line is Key=Value; keys may not repeat, unknown
        /// keys and versions are refused, both arrows are required and every file must exist.
        /// </summary>
        private static Scheme Parse(string path)
        {
            string full = Path.GetFullPath(path);
            var scheme = new Scheme();
            string extension = Path.GetExtension(full);
            if (extension.Equals(".cur", StringComparison.OrdinalIgnoreCase) || extension.Equals(".ani", StringComparison.OrdinalIgnoreCase))
            {
                if (!File.Exists(full)) throw new FileNotFoundException("找不到光标文件：" + full, full);
                scheme.Files["DarkArrow"] = full;
                scheme.Files["LightArrow"] = full;
                return scheme;
            }
            string folder = Path.GetDirectoryName(full);
            var lines = File.ReadAllLines(full, Encoding.UTF8).Select(line => line.Trim()).Where(line => line.Length > 0).ToList();
            bool versioned = lines.Count > 0 && lines[0].StartsWith(SchemeHeader, StringComparison.Ordinal);
            if (versioned)
            {
                if (lines[0] != SchemeHeader + " 1") throw new InvalidDataException("不支持的光标方案版本：" + lines[0]);
                lines.RemoveAt(0);
            }
            bool scaleSeen = false;
            foreach (string line in lines)
            {
                int equals = line.IndexOf('=');
                if (equals <= 0) throw new InvalidDataException("光标方案行格式应为 键=值：" + line);
                string key = line.Substring(0, equals).Trim(), value = line.Substring(equals + 1).Trim();
                if (key == "Scale")
                {
                    if (scaleSeen) throw new InvalidDataException("Scale 重复");
                    scaleSeen = true;
                    double scale;
                    if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out scale)
                        || double.IsNaN(scale) || double.IsInfinity(scale) || scale < 0.75 || scale > 3)
                        throw new InvalidDataException("Scale 须为 0.75～3 之间的数字：" + value);
                    scheme.Scale = scale;
                    continue;
                }
                if (!SchemeKeys.Contains(key)) throw new InvalidDataException("未知的光标键：" + key);
                if (scheme.Files.ContainsKey(key)) throw new InvalidDataException("光标键重复：" + key);
                string file;
                if (versioned)
                {
                    if (value.Length == 0 || Path.IsPathRooted(value)) throw new InvalidDataException(key + " 须使用方案文件夹内的相对路径");
                    file = Path.GetFullPath(Path.Combine(folder, value));
                    string inside = folder.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal) ? folder : folder + Path.DirectorySeparatorChar;
                    if (!file.StartsWith(inside, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException(key + " 指向方案文件夹之外：" + value);
                }
                else file = Path.GetFullPath(Path.Combine(folder, value));
                if (!File.Exists(file)) throw new FileNotFoundException("找不到光标文件：" + file, file);
                scheme.Files[key] = file;
            }
            if (!scheme.Files.ContainsKey("DarkArrow") || !scheme.Files.ContainsKey("LightArrow"))
                throw new InvalidDataException("光标方案须同时包含 DarkArrow 与 LightArrow");
            return scheme;
        }

        internal static CursorArt ArtOf(Cursor cursor)
        {
            CursorArt art;
            return cursor != null && arts.TryGetValue(cursor, out art) ? art : null;
        }

        /// <summary>Makes a cursor from the art and remembers the art behind it.</summary>
        internal static Cursor Create(CursorArt art)
        {
            Cursor cursor;
            using (var stream = new MemoryStream(EncodeCur(art.Image, art.HotSpot)))
                cursor = new Cursor(stream);
            arts.Add(cursor, art);
            return cursor;
        }

        /// <summary>
        /// The cursor at the size it should show on the control: imported cursors grow by
        /// DisplayScale, and every station cursor follows the control's DPI. Each size is made
        /// once, so a control set twice gets the same cursor object.
        /// </summary>
        internal static Cursor ScaledFor(Cursor cursor, Control control)
        {
            CursorArt art = ArtOf(cursor);
            if (art == null) return cursor;
            double factor = (art.Imported ? DisplayScale : 1) * StationDpi.For(control) / 96d;
            int width = Math.Max(1, Math.Min(256, (int)Math.Round(art.Image.Width * factor)));
            if (width == art.Image.Width) return cursor;
            Cursor scaled;
            if (art.Scaled.TryGetValue(width, out scaled)) return scaled;
            double ratio = width / (double)art.Image.Width;
            int height = Math.Max(1, Math.Min(256, (int)Math.Round(art.Image.Height * ratio)));
            var image = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            using (Graphics graphics = Graphics.FromImage(image))
            {
                graphics.Clear(Color.Transparent);
                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                graphics.DrawImage(art.Image, new Rectangle(0, 0, width, height));
            }
            var hotSpot = new Point(Math.Min(width - 1, (int)Math.Round(art.HotSpot.X * ratio)), Math.Min(height - 1, (int)Math.Round(art.HotSpot.Y * ratio)));
            scaled = Create(new CursorArt { Image = image, HotSpot = hotSpot, Role = art.Role, Imported = art.Imported });
            art.Scaled[width] = scaled;
            return scaled;
        }

        /// <summary>
        /// Reads a .cur (or .ico) file or an animated .ani cursor, whichever the bytes hold. An
        /// animated cursor gives its first shown frame, since a Windows Forms cursor is still.
        /// </summary>
        internal static CursorArt ReadCursorFile(string path)
        {
            byte[] data = File.ReadAllBytes(path);
            try
            {
                if (data.Length >= 12 && Encoding.ASCII.GetString(data, 0, 4) == "RIFF") return ReadAni(data);
                return ReadCur(data, 0, data.Length);
            }
            catch (IndexOutOfRangeException) { throw new InvalidDataException("光标文件不完整：" + path); }
            catch (ArgumentException) { throw new InvalidDataException("光标文件无法读取：" + path); }
        }

        /// <summary>
        /// RIFF "ACON": an "anih" header, an optional "seq " order and a "fram" list of "icon"
        /// chunks, each a whole .cur or .ico file.
        /// </summary>
        private static CursorArt ReadAni(byte[] data)
        {
            if (Encoding.ASCII.GetString(data, 8, 4) != "ACON") throw new InvalidDataException("不是动画光标（ACON）文件");
            var frames = new List<Tuple<int, int>>();
            int[] sequence = null;
            bool iconFrames = true;
            int end = Math.Min(data.Length, 8 + BitConverter.ToInt32(data, 4));
            for (int at = 12; at + 8 <= end;)
            {
                string id = Encoding.ASCII.GetString(data, at, 4);
                int size = BitConverter.ToInt32(data, at + 4);
                int body = at + 8;
                if (size < 0 || body + size > data.Length) throw new InvalidDataException("动画光标块越界：" + id);
                if (id == "anih" && size >= 36) iconFrames = (BitConverter.ToInt32(data, body + 32) & 1) != 0;
                else if (id == "seq ")
                {
                    sequence = new int[size / 4];
                    for (int i = 0; i < sequence.Length; i++) sequence[i] = BitConverter.ToInt32(data, body + i * 4);
                }
                else if (id == "LIST" && size >= 4 && Encoding.ASCII.GetString(data, body, 4) == "fram")
                {
                    for (int sub = body + 4; sub + 8 <= body + size;)
                    {
                        int subSize = BitConverter.ToInt32(data, sub + 4);
                        if (subSize < 0 || sub + 8 + subSize > body + size) throw new InvalidDataException("动画光标帧越界");
                        if (Encoding.ASCII.GetString(data, sub, 4) == "icon") frames.Add(Tuple.Create(sub + 8, subSize));
                        sub += 8 + subSize + (subSize & 1);
                    }
                }
                at = body + size + (size & 1);
            }
            if (!iconFrames) throw new InvalidDataException("动画光标的帧不是图标数据");
            if (frames.Count == 0) throw new InvalidDataException("动画光标没有帧");
            int first = sequence != null && sequence.Length > 0 ? sequence[0] : 0;
            if (first < 0 || first >= frames.Count) throw new InvalidDataException("动画光标顺序指向不存在的帧");
            return ReadCur(data, frames[first].Item1, frames[first].Item2);
        }

        /// <summary>
        /// An icon directory (type 2 cursor or type 1 icon) whose largest image is used. Images
        /// are PNG or DIB; a DIB has its colour rows bottom-up followed by the 1-bit AND mask.
        /// An icon has no hotspot, so its centre is used.
        /// </summary>
        private static CursorArt ReadCur(byte[] data, int start, int length)
        {
            if (length < 6 || BitConverter.ToUInt16(data, start) != 0) throw new InvalidDataException("不是光标文件");
            int type = BitConverter.ToUInt16(data, start + 2), count = BitConverter.ToUInt16(data, start + 4);
            if ((type != 1 && type != 2) || count == 0 || 6 + count * 16 > length) throw new InvalidDataException("光标目录无效");
            int best = -1, bestWidth = 0;
            for (int i = 0; i < count; i++)
            {
                int width = data[start + 6 + i * 16];
                if (width == 0) width = 256;
                if (width > bestWidth) { best = i; bestWidth = width; }
            }
            int entry = start + 6 + best * 16;
            int bytes = BitConverter.ToInt32(data, entry + 8), offset = BitConverter.ToInt32(data, entry + 12);
            if (bytes <= 0 || offset < 0 || offset + bytes > length) throw new InvalidDataException("光标图像越界");
            Bitmap image = DecodeImage(data, start + offset, bytes);
            Point hotSpot = type == 2
                ? new Point(BitConverter.ToUInt16(data, entry + 4), BitConverter.ToUInt16(data, entry + 6))
                : new Point(image.Width / 2, image.Height / 2);
            hotSpot = new Point(Math.Min(hotSpot.X, image.Width - 1), Math.Min(hotSpot.Y, image.Height - 1));
            return new CursorArt { Image = image, HotSpot = hotSpot };
        }

        private static Bitmap DecodeImage(byte[] data, int offset, int length)
        {
            if (length >= 8 && data[offset] == 0x89 && data[offset + 1] == (byte)'P' && data[offset + 2] == (byte)'N' && data[offset + 3] == (byte)'G')
            {
                using (var stream = new MemoryStream(data, offset, length))
                using (var png = Image.FromStream(stream))
                {
                    var copy = new Bitmap(png.Width, png.Height, PixelFormat.Format32bppArgb);
                    using (Graphics graphics = Graphics.FromImage(copy)) graphics.DrawImage(png, new Rectangle(0, 0, png.Width, png.Height));
                    return copy;
                }
            }
            int header = BitConverter.ToInt32(data, offset);
            int width = BitConverter.ToInt32(data, offset + 4), height = Math.Abs(BitConverter.ToInt32(data, offset + 8)) / 2;
            int bits = BitConverter.ToUInt16(data, offset + 14), compression = BitConverter.ToInt32(data, offset + 16);
            int used = BitConverter.ToInt32(data, offset + 32);
            bool topDown = BitConverter.ToInt32(data, offset + 8) < 0;
            if (header < 40 || width <= 0 || width > 256 || height <= 0 || height > 256) throw new InvalidDataException("光标图像尺寸无效");
            if (bits != 1 && bits != 4 && bits != 8 && bits != 24 && bits != 32) throw new InvalidDataException("不支持的光标色深：" + bits);
            if (compression != 0 && !(compression == 3 && bits == 32)) throw new InvalidDataException("不支持压缩的光标图像");
            int colors = bits <= 8 ? (used > 0 ? used : 1 << bits) : 0;
            int palette = offset + header + (compression == 3 ? 12 : 0);
            int xor = palette + colors * 4, xorStride = (width * bits + 31) / 32 * 4;
            int and = xor + xorStride * height, andStride = (width + 31) / 32 * 4;
            if (xor + xorStride * height > offset + length) throw new InvalidDataException("光标图像数据不完整");
            bool hasMask = and + andStride * height <= offset + length;
            // A 32-bit image whose alpha is zero everywhere relies on its mask alone.
            bool useAlpha = false;
            if (bits == 32)
                for (int i = 0; i < width * height && !useAlpha; i++)
                    useAlpha = data[xor + (i / width) * xorStride + (i % width) * 4 + 3] != 0;
            var pixels = new int[width * height];
            for (int y = 0; y < height; y++)
            {
                int row = topDown ? y : height - 1 - y;
                int line = xor + row * xorStride, maskLine = and + row * andStride;
                for (int x = 0; x < width; x++)
                {
                    int a, r, g, b;
                    if (bits == 32) { b = data[line + x * 4]; g = data[line + x * 4 + 1]; r = data[line + x * 4 + 2]; a = data[line + x * 4 + 3]; }
                    else if (bits == 24) { b = data[line + x * 3]; g = data[line + x * 3 + 1]; r = data[line + x * 3 + 2]; a = 255; }
                    else
                    {
                        int bit = x * bits;
                        int index = (data[line + bit / 8] >> (8 - bits - bit % 8)) & ((1 << bits) - 1);
                        if (index >= colors) index = 0;
                        b = data[palette + index * 4]; g = data[palette + index * 4 + 1]; r = data[palette + index * 4 + 2]; a = 255;
                    }
                    if (!useAlpha)
                    {
                        // A masked pixel with colour bits set inverts the screen on Windows; an
                        // ARGB image cannot invert, so it is drawn black.
                        bool masked = hasMask && (data[maskLine + x / 8] & (0x80 >> (x % 8))) != 0;
                        if (masked) { a = (r | g | b) != 0 ? 255 : 0; r = g = b = 0; }
                        else a = 255;
                    }
                    pixels[y * width + x] = (a << 24) | (r << 16) | (g << 8) | b;
                }
            }
            var image = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            BitmapData locked = image.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            try
            {
                for (int y = 0; y < height; y++)
                    Marshal.Copy(pixels, y * width, locked.Scan0 + y * locked.Stride, width);
            }
            finally { image.UnlockBits(locked); }
            return image;
        }

        /// <summary>
        /// A one-image .cur file: 32-bit BGRA rows bottom-up, then the AND mask marking the fully
        /// transparent pixels.
        /// </summary>
        internal static byte[] EncodeCur(Bitmap image, Point hotSpot)
        {
            int width = image.Width, height = image.Height, maskStride = (width + 31) / 32 * 4;
            var pixels = new int[width * height];
            using (var copy = new Bitmap(width, height, PixelFormat.Format32bppArgb))
            {
                using (Graphics graphics = Graphics.FromImage(copy))
                {
                    graphics.Clear(Color.Transparent);
                    graphics.CompositingMode = CompositingMode.SourceCopy;
                    graphics.DrawImage(image, new Rectangle(0, 0, width, height));
                }
                BitmapData locked = copy.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                try
                {
                    for (int y = 0; y < height; y++)
                        Marshal.Copy(locked.Scan0 + y * locked.Stride, pixels, y * width, width);
                }
                finally { copy.UnlockBits(locked); }
            }
            int imageBytes = 40 + width * height * 4 + maskStride * height;
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write((ushort)0); writer.Write((ushort)2); writer.Write((ushort)1);
                writer.Write((byte)(width >= 256 ? 0 : width)); writer.Write((byte)(height >= 256 ? 0 : height));
                writer.Write((byte)0); writer.Write((byte)0);
                writer.Write((ushort)hotSpot.X); writer.Write((ushort)hotSpot.Y);
                writer.Write(imageBytes); writer.Write(22);
                writer.Write(40); writer.Write(width); writer.Write(height * 2);
                writer.Write((ushort)1); writer.Write((ushort)32);
                writer.Write(0); writer.Write(imageBytes - 40);
                writer.Write(0); writer.Write(0); writer.Write(0); writer.Write(0);
                for (int y = height - 1; y >= 0; y--)
                    for (int x = 0; x < width; x++) writer.Write(pixels[y * width + x]);
                var mask = new byte[maskStride];
                for (int y = height - 1; y >= 0; y--)
                {
                    Array.Clear(mask, 0, mask.Length);
                    for (int x = 0; x < width; x++)
                        if ((pixels[y * width + x] >> 24) == 0) mask[x / 8] |= (byte)(0x80 >> (x % 8));
                    writer.Write(mask);
                }
                writer.Flush();
                return stream.ToArray();
            }
        }
    }
}
