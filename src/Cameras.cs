using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using WaterRocketGroundStation.Cameras;

namespace WaterRocketGroundStation.Cameras
{
    /// <summary>
    /// The DirectShow names the camera classes share: the property numbers of IAMVideoProcAmp and
    /// IAMCameraControl, and the FourCC media subtypes.
    /// </summary>
    internal static class CameraProperties
    {
        /// <summary>VideoProcAmp_Brightness (0) to VideoProcAmp_Gain (9), indexed by property number.</summary>
        internal static readonly string[] VideoProcAmp = { "亮度", "对比度", "色调", "饱和度", "清晰度", "伽马", "彩色", "白平衡", "逆光补偿", "增益" };
        /// <summary>CameraControl_Pan (0) to CameraControl_Focus (6), indexed by property number.</summary>
        internal static readonly string[] CameraControl = { "水平转动", "垂直转动", "旋转", "缩放", "曝光", "光圈", "对焦" };

        /// <summary>MEDIASUBTYPE_MJPG.</summary>
        internal static readonly Guid Mjpg = FourCCSubtype("MJPG");
        /// <summary>MEDIASUBTYPE_YUY2.</summary>
        internal static readonly Guid Yuy2 = FourCCSubtype("YUY2");

        // FourCC subtypes are the GUID XXXXXXXX-0000-0010-8000-00AA00389B71 with the four
        // characters, first character in the lowest byte, as the first field.
        private const string FourCCTail = "-0000-0010-8000-00aa00389b71";

        internal static Guid FourCCSubtype(string code)
        {
            uint value = 0;
            for (int i = 3; i >= 0; i--) value = (value << 8) | code[i];
            return new Guid(value.ToString("x8", CultureInfo.InvariantCulture) + FourCCTail);
        }

        /// <summary>
        /// The four characters of a FourCC subtype, for example "MJPG"; an empty Guid gives "" and
        /// any other subtype its Guid text.
        /// </summary>
        internal static string SubtypeName(Guid subtype)
        {
            if (subtype == Guid.Empty) return "";
            string text = subtype.ToString("D");
            if (!text.EndsWith(FourCCTail, StringComparison.OrdinalIgnoreCase)) return text;
            uint value = uint.Parse(text.Substring(0, 8), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            var chars = new char[4];
            for (int i = 0; i < 4; i++) chars[i] = (char)((value >> (8 * i)) & 0xFF);
            return new string(chars).Trim();
        }
    }
}

namespace WaterRocketGroundStation
{
    /// <summary>The video capture devices the station can open, listed by DirectShow.</summary>
    internal static class DirectShowCamera
    {
        /// <summary>Device names in device-index order; the index is what a session opens.</summary>
        internal static List<string> DeviceNames()
        {
            return SyntheticCamera.DeviceNames();
        }
    }

    /// <summary>One capture format a camera offers: frame size, frame rate and media subtype.</summary>
    internal sealed class CameraFormat
    {
        internal int Width { get; set; }
        internal int Height { get; set; }
        internal double Fps { get; set; }
        internal Guid Subtype { get; set; }

        /// <summary>
        /// Same size and subtype, and frame rates within half a frame per second, since drivers
        /// report rates such as 29.97 and 30 for the same mode. null never matches.
        /// </summary>
        internal bool Matches(CameraFormat other)
        {
            return other != null && other.Width == Width && other.Height == Height && other.Subtype == Subtype && Math.Abs(other.Fps - Fps) < 0.5;
        }

        public override string ToString()
        {
            string subtype = CameraProperties.SubtypeName(Subtype);
            return Width + " × " + Height + " · " + Fps.ToString("0.##", CultureInfo.InvariantCulture) + " fps" + (subtype.Length > 0 ? " · " + subtype : "");
        }
    }

    /// <summary>
    /// One adjustable camera setting. Property is the IAMVideoProcAmp property number, or the
    /// IAMCameraControl one when CameraControl is set. In Flags and CurrentFlags bit 1 means
    /// automatic and bit 2 manual: Flags says what the device allows, CurrentFlags what is on.
    /// </summary>
    internal sealed class CameraParameter
    {
        internal string Name { get; set; }
        internal bool CameraControl { get; set; }
        internal int Property { get; set; }
        internal int Value { get; set; }
        internal int Minimum { get; set; }
        internal int Maximum { get; set; }
        internal int Step { get; set; }
        internal int Default { get; set; }
        internal int Flags { get; set; }
        internal int CurrentFlags { get; set; }
    }

    /// <summary>
    /// An open camera: the preview drawn into a host window and, when a file is given, the
    /// recording written to it. Changing format or starting a recording means disposing the session
    /// and opening a new one. The capture itself is done by SyntheticCamera (stubs/), the stand-in
    /// for the DirectShow graph and the device.
    /// </summary>
    internal sealed class DirectShowCameraSession : IDisposable
    {
        private readonly SyntheticCamera device;
        private readonly string deviceName;
        private readonly string recordingFile;
        private bool disposed;

        /// <summary>Every format the device offers.</summary>
        internal List<CameraFormat> Formats { get; private set; }
        /// <summary>The format the capture runs in.</summary>
        internal CameraFormat CaptureFormat { get; private set; }
        /// <summary>When capture started, the time origin of a recording.</summary>
        internal DateTime CaptureStartedUtc { get; private set; }
        /// <summary>How the recording is encoded; "" for a preview-only session.</summary>
        internal string RecordingCodec { get; private set; }

        /// <summary>The native size of the preview video, 0 once the session is closed.</summary>
        internal int PreviewWidth { get { return disposed ? 0 : device.VideoSize.Width; } }
        internal int PreviewHeight { get { return disposed ? 0 : device.VideoSize.Height; } }

        internal string CaptureDescription
        {
            get
            {
                return deviceName + "\r\n采集 " + CaptureFormat + (recordingFile == null ? " · 实时预览" : " · 录像 " + RecordingCodec);
            }
        }

        /// <summary>
        /// Opens device deviceIndex and previews it in previewWindow, letterboxed into width ×
        /// height. preferredFormat is used when the device offers a matching format; otherwise the
        /// recommended one is. With a recordingFile the frames are also written there as an AVI.
        /// </summary>
        internal DirectShowCameraSession(int deviceIndex, IntPtr previewWindow, int width, int height, string recordingFile, CameraFormat preferredFormat)
        {
            List<string> names = SyntheticCamera.DeviceNames();
            deviceName = deviceIndex >= 0 && deviceIndex < names.Count ? names[deviceIndex] : "摄像头 " + (deviceIndex + 1);
            this.recordingFile = recordingFile;
            Formats = SyntheticCamera.DeviceFormats(deviceIndex);
            CaptureFormat = Formats.FirstOrDefault(f => f.Matches(preferredFormat)) ?? RecommendedFormat(Formats);
            // A compressed MJPG stream goes into the file as the camera sends it; other subtypes
            // are compressed to MJPG first.
            if (recordingFile == null) RecordingCodec = "";
            else if (CaptureFormat.Subtype == CameraProperties.Mjpg) RecordingCodec = "MJPG（摄像头压缩流直接写入 AVI）";
            else RecordingCodec = "MJPG（由 " + CameraProperties.SubtypeName(CaptureFormat.Subtype) + " 压缩后写入 AVI）";
            device = new SyntheticCamera(deviceIndex, previewWindow, CaptureFormat.Width, CaptureFormat.Height, CaptureFormat.Fps, recordingFile);
            CaptureStartedUtc = device.StartedUtc;
            Resize(width, height);
        }

        /// <summary>
        /// The format to open when none is remembered: the largest frame up to 1920 × 1080 among
        /// the formats running at 25 fps or more (all formats if none does), ties going to the
        /// higher frame rate. Above 1080p the smallest such frame is taken. null for no formats.
        /// </summary>
        internal static CameraFormat RecommendedFormat(IEnumerable<CameraFormat> formats)
        {
            List<CameraFormat> all = formats.ToList();
            if (all.Count == 0) return null;
            List<CameraFormat> smooth = all.Where(f => f.Fps >= 25).ToList();
            if (smooth.Count == 0) smooth = all;
            CameraFormat best = smooth.Where(f => (long)f.Width * f.Height <= 1920L * 1080)
                .OrderByDescending(f => (long)f.Width * f.Height).ThenByDescending(f => f.Fps).FirstOrDefault();
            return best ?? smooth.OrderBy(f => (long)f.Width * f.Height).ThenByDescending(f => f.Fps).First();
        }

        /// <summary>
        /// Fits the video into a width × height window keeping its aspect ratio, centred with black
        /// bars on the two free sides.
        /// </summary>
        internal void Resize(int width, int height)
        {
            if (disposed) return;
            Size video = device.VideoSize;
            double scale = Math.Min((double)width / video.Width, (double)height / video.Height);
            int w = Math.Max(1, (int)Math.Round(video.Width * scale)), h = Math.Max(1, (int)Math.Round(video.Height * scale));
            device.SetPreviewBounds(new Rectangle((width - w) / 2, (height - h) / 2, w, h));
        }

        /// <summary>
        /// Every VideoProcAmp and CameraControl property the device supports, with its range and
        /// current value. Unsupported properties are left out.
        /// </summary>
        internal List<CameraParameter> Parameters()
        {
            var result = new List<CameraParameter>();
            foreach (bool cameraControl in new[] { false, true })
            {
                string[] names = cameraControl ? CameraProperties.CameraControl : CameraProperties.VideoProcAmp;
                for (int property = 0; property < names.Length; property++)
                {
                    int min, max, step, def, flags, value, currentFlags;
                    if (!device.GetRange(cameraControl, property, out min, out max, out step, out def, out flags)) continue;
                    if (!device.Get(cameraControl, property, out value, out currentFlags)) continue;
                    result.Add(new CameraParameter { Name = names[property], CameraControl = cameraControl, Property = property, Minimum = min, Maximum = max, Step = step, Default = def, Flags = flags, Value = value, CurrentFlags = currentFlags });
                }
            }
            return result;
        }

        /// <summary>Sends one value with flags 1 (automatic) or 2 (manual); false when the device rejects it.</summary>
        internal bool SetParameter(CameraParameter parameter, int value, int flags)
        {
            return device.Set(parameter.CameraControl, parameter.Property, value, flags);
        }

        /// <summary>Shows the driver's own property page owned by owner; false when the driver has none.</summary>
        internal bool ShowDriverProperties(IntPtr owner)
        {
            return device.ShowPropertyPage(owner);
        }

        /// <summary>Stops the capture, closes the recording file and releases the device.</summary>
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            device.Dispose();
        }
    }

    /// <summary>
    /// The type of MainFormV2.cameraTx, a field that nothing reads or writes.
    /// </summary>
    internal sealed class CamTx
    {
    }
}
