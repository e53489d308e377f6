using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace WaterRocketGroundStation
{
    /// <summary>
    /// What a data recording (CSV / WRW / TEE) was recorded together with: the videos whose
    /// recording overlapped it, each with its path relative to the data file and OffsetSeconds, the
    /// data file's start measured on the video's clock (data start − video start). The manifest
    /// holds the data file's length and SHA-256, so a changed file no longer matches it. Restarts
    /// are the link restarts (UTC) that fell inside the recording.
    /// </summary>
    public class RecordingPairManifest
    {
        public class Video
        {
            public string Path;
            public double OffsetSeconds;
        }

        public long Length;
        public string Sha256;
        public List<Video> Videos = new List<Video>();
        public List<DateTime> Restarts = new List<DateTime>();
    }

    /// <summary>
    /// Pairs the CSV and video recordings made at the same time. Every finished (or started)
    /// recording is registered with its wall-clock start and end; each data file that overlaps
    /// videos gets a manifest "&lt;file&gt;.pair.json" beside it, written in the background
    /// (PendingWrite), so analysis can open the matching video at the right offset later.
    /// </summary>
    public class StationRecordingPairs
    {
        private sealed class Recording
        {
            public string Path;
            public bool IsVideo;
            public DateTime StartUtc, EndUtc;
        }

        private const string ManifestSuffix = ".pair.json";
        private static readonly string[] VideoExtensions = { ".avi", ".mp4", ".wmv", ".mkv", ".mov" };
        private static readonly object restartGate = new object();
        private static readonly List<KeyValuePair<string, DateTime>> restarts = new List<KeyValuePair<string, DateTime>>();

        private readonly object gate = new object();
        private readonly List<Recording> recordings = new List<Recording>();
        private SamplePair finalSnapshot;

        public StationRecordingPairs()
        {
            PendingWrite = Task.FromResult(true);
        }

        /// <summary>The manifest writes still in progress, in order.</summary>
        public Task PendingWrite { get; private set; }

        /// <summary>True while a manifest write has not finished.</summary>
        public bool AttachWrite { get { return !PendingWrite.IsCompleted; } }

        /// <summary>True while a registered recording has no end yet (still recording).</summary>
        public bool ExitRecording { get { lock (gate) return recordings.Any(x => x.EndUtc == DateTime.MinValue); } }

        /// <summary>
        /// The receiver's last two samples at exit. Setting it closes the recordings still open at
        /// the later sample's receive time and writes their manifests.
        /// </summary>
        public SamplePair RecvFinalSnapshot
        {
            get { return finalSnapshot; }
            set
            {
                finalSnapshot = value;
                DateTime end = value == null || value.Second == null ? DateTime.MinValue : value.Second.ReceivedUtc;
                if (end == DateTime.MinValue) return;
                lock (gate)
                {
                    foreach (Recording open in recordings.Where(x => x.EndUtc == DateTime.MinValue && x.StartUtc <= end)) open.EndUtc = end;
                    QueueManifests();
                }
            }
        }

        /// <summary>
        /// Adds or updates (same path) a recording. An end of DateTime.MinValue means it is still
        /// running. A blank path is ignored.
        /// </summary>
        public void Register(string path, bool isVideo, DateTime startUtc, DateTime endUtc)
        {
            if (string.IsNullOrEmpty(path) || startUtc == DateTime.MinValue) return;
            lock (gate)
            {
                Recording recording = recordings.FirstOrDefault(x => string.Equals(x.Path, path, StringComparison.OrdinalIgnoreCase));
                if (recording == null) recordings.Add(recording = new Recording { Path = path });
                recording.IsVideo = isVideo;
                recording.StartUtc = startUtc;
                recording.EndUtc = endUtc;
                QueueManifests();
            }
        }

        public static bool IsVideo(string path)
        {
            return !string.IsNullOrEmpty(path) && VideoExtensions.Contains(System.IO.Path.GetExtension(path).ToLowerInvariant());
        }

        /// <summary>The manifest of a data file, or null when there is none or the file has changed since.</summary>
        public static RecordingPairManifest Read(string dataPath)
        {
            try
            {
                string manifestPath = dataPath + ManifestSuffix;
                if (!File.Exists(manifestPath) || !File.Exists(dataPath)) return null;
                var manifest = new JavaScriptSerializer().Deserialize<RecordingPairManifest>(File.ReadAllText(manifestPath, Encoding.UTF8));
                if (manifest == null || manifest.Videos == null) return null;
                if (manifest.Length != new FileInfo(dataPath).Length || manifest.Sha256 != Hash(dataPath)) return null;
                return manifest;
            }
            catch (Exception) { return null; }
        }

        /// <summary>The full path of a paired video, resolved against the data file's folder.</summary>
        public static string ResolveVideo(string dataPath, RecordingPairManifest.Video video)
        {
            if (video == null || string.IsNullOrEmpty(video.Path)) return null;
            if (System.IO.Path.IsPathRooted(video.Path)) return video.Path;
            return System.IO.Path.Combine(System.IO.Path.GetDirectoryName(dataPath) ?? "", video.Path);
        }

        /// <summary>
        /// Notes that the link on a port starts again (after it was closed for a reconnect), so a
        /// recording spanning that moment lists the restart in its manifest.
        /// </summary>
        public static void SaveStart(DateTime time, string portName)
        {
            lock (restartGate) restarts.Add(new KeyValuePair<string, DateTime>(portName ?? "", time.ToUniversalTime()));
        }

        /// <summary>
        /// Records that the user opened a data file and a video together (either argument order):
        /// the data file's manifest then names that video, keeping a known offset, else 0.
        /// </summary>
        public static void WriteImportedSelection(string first, string second)
        {
            string video = IsVideo(first) ? first : second, data = IsVideo(first) ? second : first;
            if (string.IsNullOrEmpty(data) || IsVideo(data) || !IsVideo(video) || !File.Exists(data)) return;
            RecordingPairManifest old = Read(data);
            string relative = Relative(data, video);
            RecordingPairManifest.Video known = old == null ? null : old.Videos.FirstOrDefault(x => string.Equals(ResolveVideo(data, x), video, StringComparison.OrdinalIgnoreCase));
            var manifest = new RecordingPairManifest { Restarts = old == null ? new List<DateTime>() : old.Restarts };
            manifest.Videos.Add(new RecordingPairManifest.Video { Path = relative, OffsetSeconds = known == null ? 0 : known.OffsetSeconds });
            if (old != null) manifest.Videos.AddRange(old.Videos.Where(x => x != known));
            Write(data, manifest);
        }

        /// <summary>Schedules a manifest for every data recording that overlaps a video. Called under gate.</summary>
        private void QueueManifests()
        {
            var work = new List<KeyValuePair<string, RecordingPairManifest>>();
            foreach (Recording data in recordings.Where(x => !x.IsVideo && x.EndUtc != DateTime.MinValue))
            {
                var videos = recordings.Where(v => v.IsVideo && v.StartUtc <= data.EndUtc && (v.EndUtc == DateTime.MinValue || v.EndUtc >= data.StartUtc)).ToList();
                if (videos.Count == 0) continue;
                var manifest = new RecordingPairManifest();
                foreach (Recording video in videos)
                    manifest.Videos.Add(new RecordingPairManifest.Video { Path = Relative(data.Path, video.Path), OffsetSeconds = (data.StartUtc - video.StartUtc).TotalSeconds });
                lock (restartGate) manifest.Restarts.AddRange(restarts.Select(x => x.Value).Where(x => x >= data.StartUtc && x <= data.EndUtc));
                work.Add(new KeyValuePair<string, RecordingPairManifest>(data.Path, manifest));
            }
            if (work.Count == 0) return;
            PendingWrite = PendingWrite.ContinueWith(_ =>
            {
                foreach (var item in work)
                {
                    try { if (File.Exists(item.Key)) Write(item.Key, item.Value); }
                    catch (Exception) { }
                }
            }, TaskScheduler.Default);
        }

        private static void Write(string dataPath, RecordingPairManifest manifest)
        {
            manifest.Length = new FileInfo(dataPath).Length;
            manifest.Sha256 = Hash(dataPath);
            string json = new JavaScriptSerializer().Serialize(manifest);
            StationAtomicFile.WriteTo(dataPath + ManifestSuffix, temporary => File.WriteAllText(temporary, json, new UTF8Encoding(false)));
        }

        private static string Hash(string path)
        {
            using (var sha = SHA256.Create())
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
        }

        /// <summary>The video's path relative to the data file's folder (a full path on another drive).</summary>
        private static string Relative(string dataPath, string videoPath)
        {
            string folder = System.IO.Path.GetFullPath(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(dataPath)) ?? "");
            if (!folder.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString())) folder += System.IO.Path.DirectorySeparatorChar;
            string full = System.IO.Path.GetFullPath(videoPath);
            Uri relative = new Uri(folder).MakeRelativeUri(new Uri(full));
            if (relative.IsAbsoluteUri) return full;
            return Uri.UnescapeDataString(relative.ToString()).Replace('/', System.IO.Path.DirectorySeparatorChar);
        }
    }
}
