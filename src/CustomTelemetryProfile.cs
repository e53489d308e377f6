using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

namespace WaterRocketGroundStation
{
    /// <summary>
    /// The parse mode in force: mode 2 adds PWM and magnetometer; a custom profile replaces the
    /// fixed ANO layouts.
    /// </summary>
    public static class ProtocolProfile
    {
        public static volatile bool IncludePwmMag;
        public static volatile CustomTelemetryProfile Custom;
        public static bool LegacyNoPwmMag { get { return !IncludePwmMag; } }
        public static bool HasPwm { get { CustomTelemetryProfile c = Custom; return c != null ? c.HasPwm : IncludePwmMag; } }
    }

    /// <summary>
    /// The user's custom telemetry layout, imported as JSON ("WRGS-TELEMETRY 1"). Parse checks every
    /// rule of the template help and throws InvalidDataException on the first one broken.
    /// </summary>
    public class CustomTelemetryProfile
    {
        public const string FormatName = "WRGS-TELEMETRY 1";
        public string Format = FormatName;
        public string Name = "";
        public string HeaderHex = "";
        public int IdOffset, LengthOffset, LengthBytes = 1, PayloadOffset;
        public string LengthEndian = "little";
        public string Checksum = "sum8";
        public List<CustomTelemetryFrame> Frames = new List<CustomTelemetryFrame>();

        [ScriptIgnore] public byte[] Header { get; private set; }
        [ScriptIgnore] public Dictionary<int, CustomTelemetryFrame> Lookup { get; private set; }
        [ScriptIgnore] public int TailBytes { get { return Checksum == "none" ? 0 : Checksum == "sum8add8" ? 2 : 1; } }
        [ScriptIgnore] public bool HasPwm { get { return Frames.Any(f => f.Fields.Any(x => x.Target.StartsWith("Pwm.", StringComparison.Ordinal))); } }
        [ScriptIgnore] public bool HasMag { get { return Frames.Any(f => f.Fields.Any(x => x.Target.StartsWith("Mag.", StringComparison.Ordinal))); } }

        public static bool Finite(double v) { return !double.IsNaN(v) && !double.IsInfinity(v); }

        public static CustomTelemetryProfile Parse(string json)
        {
            CustomTelemetryProfile p;
            try { p = new JavaScriptSerializer().Deserialize<CustomTelemetryProfile>(json); }
            catch (Exception ex) { throw new InvalidDataException("解析模板不是有效的JSON：" + ex.Message, ex); }
            if (p == null) throw new InvalidDataException("解析模板为空。");
            p.Validate();
            return p;
        }

        /// <summary>The example template: the 0xAA attitude frame (id 1) of parse mode 1.</summary>
        public static string Template()
        {
            var p = new CustomTelemetryProfile { Name = "自定义姿态示例", HeaderHex = "AA AA", IdOffset = 2, LengthOffset = 3, LengthBytes = 1, LengthEndian = "big", PayloadOffset = 4, Checksum = "sum8" };
            p.Frames.Add(new CustomTelemetryFrame
            {
                Id = 1, PayloadLength = 12,
                Fields = new List<CustomTelemetryField>
                {
                    new CustomTelemetryField { Target = "Angle.0", Offset = 0, Type = "i16", Endian = "big", Scale = 0.01 },
                    new CustomTelemetryField { Target = "Angle.1", Offset = 2, Type = "i16", Endian = "big", Scale = 0.01 },
                    new CustomTelemetryField { Target = "Angle.2", Offset = 4, Type = "i16", Endian = "big", Scale = 0.01 },
                    new CustomTelemetryField { Target = "Position.2", Offset = 6, Type = "i32", Endian = "big", Scale = 0.01 }
                }
            });
            return new JavaScriptSerializer().Serialize(p);
        }

        void Validate()
        {
            if (Format != FormatName) throw Bad("Format必须为 " + FormatName);
            string hex = (HeaderHex ?? "").Replace(" ", "").Replace("-", "");
            if (hex.Length == 0 || hex.Length % 2 != 0) throw Bad("HeaderHex无效");
            byte[] header = new byte[hex.Length / 2];
            for (int i = 0; i < header.Length; i++)
                if (!byte.TryParse(hex.Substring(i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out header[i])) throw Bad("HeaderHex无效");
            if (LengthBytes != 1 && LengthBytes != 2) throw Bad("LengthBytes只能为1或2");
            if (LengthEndian != "big" && LengthEndian != "little") throw Bad("LengthEndian只能为big或little");
            if (Checksum != "sum8" && Checksum != "sum8add8" && Checksum != "xor8" && Checksum != "none") throw Bad("Checksum不受支持");
            if (PayloadOffset < header.Length) throw Bad("PayloadOffset超出范围");
            if (IdOffset < 0 || IdOffset >= PayloadOffset) throw Bad("IdOffset超出范围");
            if (LengthOffset < 0 || LengthOffset > PayloadOffset - LengthBytes) throw Bad("LengthOffset超出范围");
            if (Frames == null || Frames.Count == 0 || Frames.Count > 64) throw Bad("Frames数量须为1～64");
            var lookup = new Dictionary<int, CustomTelemetryFrame>();
            int fieldCount = 0;
            foreach (CustomTelemetryFrame f in Frames)
            {
                if (f == null || f.Id < 0 || f.Id > 255 || lookup.ContainsKey(f.Id)) throw Bad("帧Id须为0～255且唯一");
                if (f.PayloadLength < 1 || f.PayloadLength > (LengthBytes == 1 ? 255 : 4096)) throw Bad("PayloadLength超出范围");
                if (f.Fields == null || f.Fields.Count == 0) throw Bad("帧" + f.Id + "没有字段");
                fieldCount += f.Fields.Count;
                if (fieldCount > 256) throw Bad("映射字段超过256个");
                var targets = new HashSet<string>();
                foreach (CustomTelemetryField x in f.Fields)
                {
                    if (x == null) throw Bad("字段为空");
                    x.Bind();
                    if (x.Offset < 0 || x.Offset > f.PayloadLength - x.Width) throw Bad("字段 " + x.Target + " 的Offset超出数据区");
                    if (x.Endian != "big" && x.Endian != "little") throw Bad("Endian只能为big或little");
                    if (!Finite(x.Scale) || !Finite(x.Bias)) throw Bad("Scale/Bias必须为有限数");
                    if (!targets.Add(x.Target)) throw Bad("Target重复：" + x.Target);
                }
                lookup[f.Id] = f;
            }
            Header = header;
            Lookup = lookup;
        }

        static InvalidDataException Bad(string message) { return new InvalidDataException("自定义解析模板无效：" + message); }
    }

    public class CustomTelemetryFrame
    {
        public int Id;
        public int PayloadLength;
        public List<CustomTelemetryField> Fields = new List<CustomTelemetryField>();
    }

    /// <summary>One mapped field: raw value × Scale + Bias goes to Target ("Angle.0", "Pwm.3", "UserData.11", ...).</summary>
    public class CustomTelemetryField
    {
        static readonly string[] Types = { "i8", "u8", "i16", "u16", "i32", "u32", "f32", "f64" };
        static readonly int[] Widths = { 1, 1, 2, 2, 4, 4, 4, 8 };
        static readonly string[] Groups = { "Angle", "Rate", "Acceleration", "Torque", "Position", "Velocity", "Mag", "Pwm", "UserData" };
        static readonly int[] Counts = { 3, 3, 3, 3, 3, 3, 3, 4, 12 };

        public string Target = "";
        public int Offset;
        public string Type = "";
        public string Endian = "little";
        public double Scale = 1;
        public double Bias;

        [ScriptIgnore] public int Width { get; private set; }
        [ScriptIgnore] public int Mask { get; private set; }
        int group = -1, index;

        internal void Bind()
        {
            int t = Array.IndexOf(Types, Type);
            if (t < 0) throw new InvalidDataException("自定义解析模板无效：Type不受支持：" + Type);
            Width = Widths[t];
            string[] parts = (Target ?? "").Split('.');
            group = parts.Length == 2 ? Array.IndexOf(Groups, parts[0]) : -1;
            if (group < 0 || !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out index) || index >= Counts[group])
                throw new InvalidDataException("自定义解析模板无效：Target不受支持：" + Target);
            Mask = group == 0 ? 1 : group == 1 ? 2 : group == 2 ? 4 : group == 3 ? 8 : group <= 5 ? 64 : group == 6 ? 1 << 21 : group == 7 ? 1 << 20 : 1 << (8 + index);
        }

        public void Assign(Sample s, double v)
        {
            double[] target = group == 0 ? s.Angle : group == 1 ? s.Rate : group == 2 ? s.Acceleration : group == 3 ? s.Torque : group == 4 ? s.Position : group == 5 ? s.Velocity : group == 6 ? s.Mag : group == 7 ? s.Pwm : s.UserData;
            target[index] = v;
        }
    }
}
