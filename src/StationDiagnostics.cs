/*
 * Keeps a day-stamped JSON-lines runtime log and builds zip crash packages. Each new instance
 * becomes the target of the static helpers and remembers the instance it replaced, which Dispose
 * restores. One lock, gate, guards the swap of that target, every log append and the packing of a
 * zip, so a package does not copy a line this process is still appending. A serious failure sets
 * IntegrityUnknown, and the zip is then written on a background task exposed as PendingIncident.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace WaterRocketGroundStation
{
    /// <summary>
    /// The program's runtime log (runtime-yyyyMMdd.jsonl, one JSON object a line) and its crash
    /// packages (crash-*.zip). The static helpers write to the instance created last; with none
    /// they do nothing. A serious failure leaves IntegrityUnknown set until someone confirms.
    /// </summary>
    internal sealed class StationDiagnostics : IDisposable
    {
        private static readonly object gate = new object();
        private static StationDiagnostics current;
        /// <summary>
        /// Raised from any thread by serious failures; nothing in this class clears it.
        /// </summary>
        internal static volatile bool IntegrityUnknown;
        /// <summary>
        /// Page goes into every log entry and crash report; UiEvidence goes into crash reports
        /// only.
        /// </summary>
        internal static string Page = "";
        internal static string UiEvidence = "";

        /// <summary>
        /// The instance that was current before this one; Dispose puts it back.
        /// </summary>
        private readonly StationDiagnostics previous;
        private readonly string version, directory;
        private readonly bool handlers;
        internal Task PendingIncident { get; private set; }

        internal StationDiagnostics(string version, string directory, bool installHandlers)
        {
            this.version = version; this.directory = directory; handlers = installHandlers;
            // Starts completed, so awaiting it before any serious failure returns at once.
            PendingIncident = Task.FromResult(0);
            Directory.CreateDirectory(directory);
            lock (gate) { previous = current; current = this; }
            if (handlers)
            {
                Application.ThreadException += OnThreadException;
                AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
                TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
            }
            // Every session's log begins with a start entry that carries the version.
            Write("start", "version", version);
        }

        /// <summary>
        /// Recomputed on each call, so entries written after midnight go to the next day's file.
        /// </summary>
        private string LogPath { get { return Path.Combine(directory, "runtime-" + DateTime.Now.ToString("yyyyMMdd") + ".jsonl"); } }

        private void Write(string kind, string name, string detail, double elapsedMs = double.NaN)
        {
            var entry = new Dictionary<string, object> { { "time", DateTime.Now.ToString("o") }, { "kind", kind }, { "name", name }, { "page", Page } };
            if (detail != null) entry["detail"] = detail;
            // Rounded to one decimal, so 203.46 ms is stored as 203.5; the NaN default leaves
            // elapsedMs out.
            if (!double.IsNaN(elapsedMs)) entry["elapsedMs"] = Math.Round(elapsedMs, 1);
            string line = new JavaScriptSerializer().Serialize(entry) + "\n";
            // IO and access errors are dropped, so a locked or read-only log file never reaches
            // the caller.
            lock (gate) { try { File.AppendAllText(LogPath, line, new UTF8Encoding(false)); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
        }

        private static void ToCurrent(Action<StationDiagnostics> action)
        {
            StationDiagnostics target;
            // Only the lookup is locked; the action runs after the lock is released.
            lock (gate) target = current;
            if (target != null) action(target);
        }

        internal static void Note(string stage, string message) { ToCurrent(d => d.Write("note", stage, message)); }

        internal static void RecordException(string where, Exception error) { ToCurrent(d => d.Write("exception", where, error == null ? null : error.ToString())); }

        internal static void RecordSeriousFailure(string stage, Exception error)
        {
            // Set before the instance lookup, so the flag is raised even when no instance exists.
            IntegrityUnknown = true;
            ToCurrent(d => d.CaptureSeriousFailure(stage, error));
        }

        /// <summary>Logs the stage with its elapsed time when it lasted at least thresholdMs.</summary>
        internal static IDisposable Measure(string stage, int thresholdMs = 200) { return new Stage(stage, thresholdMs); }

        /// <summary>Runs work off the UI thread; a failure is logged under name and still reaches the awaiting caller.</summary>
        internal static Task Run(Action work, string name)
        {
            return Run<int>(() => { work(); return 0; }, name);
        }

        internal static Task<T> Run<T>(Func<T> work, string name)
        {
            return Task.Run(() =>
            {
                // A bare throw keeps the stack trace and faults the task, so the awaiting caller
                // still sees the error.
                try { return work(); }
                catch (Exception error) { RecordException(name, error); throw; }
            });
        }

        internal void CaptureSeriousFailure(string stage, Exception error)
        {
            IntegrityUnknown = true;
            Write("serious", stage, error == null ? null : error.ToString());
            // Packing runs on the thread pool; each failure replaces PendingIncident, so only the
            // latest package task is held.
            PendingIncident = Task.Run(() => { WriteCrashPackage(error, stage); });
        }

        internal string WriteCrashPackage(Exception error) { return WriteCrashPackage(error, "fatal"); }

        /// <summary>A zip with report.txt (version, page, UI evidence, exception) and the day's runtime log.</summary>
        private string WriteCrashPackage(Exception error, string stage)
        {
            // A millisecond timestamp plus six GUID characters keeps two packages made in the same
            // millisecond apart.
            string path = Path.Combine(directory, "crash-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + "-" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".zip");
            var report = new StringBuilder();
            report.AppendLine("version=" + version).AppendLine("time=" + DateTime.Now.ToString("o")).AppendLine("stage=" + stage)
                  .AppendLine("page=" + Page).AppendLine("ui=" + UiEvidence).AppendLine("os=" + Environment.OSVersion)
                  .AppendLine(error == null ? "" : error.ToString());
            lock (gate)
            {
                using (var zip = new ZipArchive(File.Create(path), ZipArchiveMode.Create))
                {
                    using (var writer = new StreamWriter(zip.CreateEntry("report.txt").Open(), new UTF8Encoding(false))) writer.Write(report.ToString());
                    if (File.Exists(LogPath))
                        using (var target = zip.CreateEntry(Path.GetFileName(LogPath)).Open())
                        using (var source = new FileStream(LogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) source.CopyTo(target);
                }
            }
            // This entry is written after the zip is closed, so it names the package but is not
            // inside it.
            Write("package", stage, path);
            return path;
        }

        private void OnThreadException(object sender, ThreadExceptionEventArgs e) { CaptureSeriousFailure("UI线程异常", e.Exception); }
        /// <summary>
        /// The package is written synchronously here; any failure is swallowed because nothing is
        /// left to report it.
        /// </summary>
        private void OnUnhandledException(object sender, UnhandledExceptionEventArgs e) { try { WriteCrashPackage(e.ExceptionObject as Exception); } catch { } }
        /// <summary>
        /// SetObserved marks the task exception as handled after logging it.
        /// </summary>
        private void OnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e) { RecordException("UnobservedTask", e.Exception); e.SetObserved(); }

        public void Dispose()
        {
            if (handlers)
            {
                Application.ThreadException -= OnThreadException;
                AppDomain.CurrentDomain.UnhandledException -= OnUnhandledException;
                TaskScheduler.UnobservedTaskException -= OnUnobservedTaskException;
            }
            // Restores the previous instance only while this one is still the target, so a newer
            // instance stays current.
            lock (gate) if (current == this) current = previous;
        }

        private sealed class Stage : IDisposable
        {
            private readonly string name; private readonly int threshold; private readonly Stopwatch clock = Stopwatch.StartNew();
            internal Stage(string name, int threshold) { this.name = name; this.threshold = threshold; }
            /// <summary>
            /// With the default 200 ms threshold, a 150 ms stage logs nothing and a 250 ms stage
            /// logs a stage entry to whichever instance is current at Dispose.
            /// </summary>
            public void Dispose() { double ms = clock.Elapsed.TotalMilliseconds; if (ms >= threshold) ToCurrent(d => d.Write("stage", name, null, ms)); }
        }
    }
}
