using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace WaterRocketGroundStation
{
    /// <summary>
    /// One wave file loaded into the multi-file comparison. Each file keeps its own samples,
    /// displayed quantity, visible curves and time window; ChartKey names its chart area, series
    /// and titles, so it stays the same when other files are removed.
    /// </summary>
    public class TeeComparisonWave
    {
        public readonly string ChartKey = Guid.NewGuid().ToString("N");
        public string Name;
        public string FilePath;
        public List<Sample> Samples = new List<Sample>();
        /// <summary>0 angle, 1 rate, 2 acceleration, 3 torque, 4 user data, 5 PWM, 6 magnetometer.</summary>
        public int Quantity;
        /// <summary>The USER_DATA names recorded in the file, or null when it holds none.</summary>
        public string[] UserNames;
        /// <summary>Per quantity, one flag per curve (user data has the most curves: 12).</summary>
        public bool[][] VisibleCurves = Enumerable.Range(0, 7).Select(q => Enumerable.Repeat(true, 12).ToArray()).ToArray();
        /// <summary>Start of the shown time window, in seconds from the file's first sample.</summary>
        public double ViewStart;
        /// <summary>Width of the shown time window in seconds.</summary>
        public double ViewSpan = 10;
        /// <summary>The preparation signature the chart row was last built with; null forces a rebuild.</summary>
        public string PreparedSignature;

        public override string ToString() { return Name ?? Path.GetFileName(FilePath ?? ""); }
    }

    /// <summary>
    /// Reads the program's own wave files back: .wrw (first line "# WATERPOCKET WRW 1"), the older
    /// .tee and the CSV recordings. All are written by WriteRawDataHeader and TeeLine: optional
    /// comment lines ("# USER_NAMES=..."), the column header, then one comma-separated row per
    /// sample in invariant culture. Columns are found by name, so older files with fewer columns
    /// read too. Its column and line rules are those of the main window's table loader (LoadTable), which
    /// also publishes what it reads and so cannot serve the multi-file comparison's worker thread.
    /// </summary>
    public static class TeeReader
    {
        public static List<Sample> Read(string file)
        {
            var samples = new List<Sample>();
            int line = 0;
            using (var reader = new StreamReader(file, Encoding.UTF8, true, 65536))
            {
                string header = null, l;
                if (Path.GetExtension(file).Equals(".wrw", StringComparison.OrdinalIgnoreCase))
                {
                    string version = reader.ReadLine(); line++;
                    if (version == null || version.Trim() != "# WATERPOCKET WRW 1") throw new InvalidDataException("不是本地面站的 WRW 1 波形文件，或文件版本不受支持。");
                }
                while ((l = reader.ReadLine()) != null)
                {
                    line++;
                    if (!l.TrimStart().StartsWith("#") && l.Trim().Length > 0) { header = l; break; }
                }
                if (header == null) return samples;
                string[] h = header.Split(',').Select(x => x.Trim().ToLowerInvariant()).ToArray();
                int ti = Col(h, "time", "t", "时间"), ri = Col(h, "roll", "rol", "横滚"), pi = Col(h, "pitch", "pit", "俯仰"), yi = Col(h, "yaw", "偏航");
                if (ti < 0 || ri < 0 || pi < 0 || yi < 0) throw new InvalidDataException("必须包含 time、roll、pitch、yaw 列");
                int[] si = { Col(h, "target_roll"), Col(h, "target_pitch"), Col(h, "target_yaw") };
                int[] rti = { Col(h, "rate_roll"), Col(h, "rate_pitch"), Col(h, "rate_yaw") };
                int[] ai = { Col(h, "accel_x", "acceleration_x", "acceleration_x_m_s2"), Col(h, "accel_y", "acceleration_y", "acceleration_y_m_s2"), Col(h, "accel_z", "acceleration_z", "acceleration_z_m_s2") };
                int[] tq = { Col(h, "torque_roll"), Col(h, "torque_pitch"), Col(h, "torque_yaw") };
                int[] vi = { Col(h, "vx"), Col(h, "vy"), Col(h, "vz") };
                int[] pos = { Col(h, "position_x_m", "position_x", "pos_x"), Col(h, "position_y_m", "position_y", "pos_y"), Col(h, "position_z_m", "position_z", "pos_z", "altitude", "高度") };
                int[] user = Enumerable.Range(1, 12).Select(i => Col(h, "user" + i, "user_data_" + i)).ToArray();
                int[] pwm = { Col(h, "pwm_pe9_us"), Col(h, "pwm_pe11_us"), Col(h, "pwm_pd12_us"), Col(h, "pwm_pd13_us") };
                int[] mag = { Col(h, "mag_x"), Col(h, "mag_y"), Col(h, "mag_z") };
                int sbusActive = Col(h, "sbus_active", "sbus");
                int[] sbus = Enumerable.Range(1, 10).Select(i => Col(h, "sbus" + i, "rc" + i)).ToArray();
                int lat = Col(h, "latitude", "lat", "纬度"), lon = Col(h, "longitude", "lon", "经度");
                int frame = Col(h, "frame_id"), updated = Col(h, "updated_mask");
                while ((l = reader.ReadLine()) != null)
                {
                    line++;
                    if (l.Trim().Length == 0 || l.TrimStart().StartsWith("#")) continue;
                    string[] v = l.Split(',');
                    // The four required columns must be finite and time must not go backwards.
                    foreach (int index in new[] { ti, ri, pi, yi })
                    {
                        double value = DN(v, index);
                        if (double.IsNaN(value) || double.IsInfinity(value)) throw new InvalidDataException(Path.GetFileName(file) + " 第 " + line + " 行：" + h[index] + " 必须是有限数字。");
                        if (index == ti && samples.Count > 0 && value < samples[samples.Count - 1].T) throw new InvalidDataException(Path.GetFileName(file) + " 第 " + line + " 行：time 倒退。");
                    }
                    var s = new Sample { T = D(v, ti) };
                    s.Angle[0] = D(v, ri); s.Angle[1] = D(v, pi); s.Angle[2] = D(v, yi);
                    for (int i = 0; i < 3; i++)
                    {
                        s.Setpoint[i] = DN(v, si[i]); s.Rate[i] = DN(v, rti[i]); s.Acceleration[i] = DN(v, ai[i]); s.Torque[i] = DN(v, tq[i]);
                        s.Velocity[i] = D(v, vi[i]); s.Position[i] = D(v, pos[i]);
                    }
                    for (int i = 0; i < 12; i++) s.UserData[i] = DN(v, user[i]);
                    for (int i = 0; i < 4; i++) s.Pwm[i] = DN(v, pwm[i]);
                    for (int i = 0; i < 3; i++) s.Mag[i] = DN(v, mag[i]);
                    s.HasSbus = D(v, sbusActive) > .5;
                    for (int i = 0; i < 10; i++) s.Sbus[i] = (int)D(v, sbus[i]);
                    if (s.HasSbus)
                    {
                        // A missing target is taken from the stick: channels 3, 4, 2 (roll, pitch,
                        // yaw), ±500 µs around 1500 mapped to ±45°.
                        int[] stick = { 2, 3, 1 };
                        for (int i = 0; i < 3; i++)
                            if (double.IsNaN(s.Setpoint[i])) s.Setpoint[i] = Math.Max(-45, Math.Min(45, (s.Sbus[stick[i]] - 1500) * 45.0 / 500.0));
                    }
                    s.Latitude = D(v, lat); s.Longitude = D(v, lon);
                    s.HasGps = lat >= 0 && lon >= 0 && s.Latitude != 0 && s.Longitude != 0;
                    s.HasDifferentialGps = s.HasGps || pos[0] >= 0 || pos[1] >= 0;
                    s.FrameId = (int)D(v, frame); s.UpdatedMask = (int)D(v, updated);
                    // Frame 240 rows of files without PWM columns carry the PWM commands in USER_DATA.
                    if (s.FrameId == 240 && pwm[0] < 0)
                    {
                        for (int i = 0; i < 4; i++) s.Pwm[i] = s.UserData[i];
                        s.UpdatedMask = 1 << 20;
                    }
                    samples.Add(s);
                }
            }
            return samples;
        }

        static int Col(string[] h, params string[] names) { for (int i = 0; i < h.Length; i++) if (names.Contains(h[i])) return i; return -1; }

        /// <summary>A missing column or unparsable cell reads as 0.</summary>
        static double D(string[] v, int i) { double x; return i < 0 || i >= v.Length || !double.TryParse(v[i], NumberStyles.Float, CultureInfo.InvariantCulture, out x) ? 0 : x; }

        /// <summary>A missing column or unparsable cell reads as NaN ("no data").</summary>
        static double DN(string[] v, int i) { double x; return i < 0 || i >= v.Length || !double.TryParse(v[i], NumberStyles.Float, CultureInfo.InvariantCulture, out x) ? double.NaN : x; }
    }
}
