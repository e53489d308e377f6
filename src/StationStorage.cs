using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace WaterRocketGroundStation
{
    /// <summary>
    /// Writes a file so that it is either complete or untouched: the content goes to a temporary
    /// ".wrgs-*" file beside the target, which replaces the target only after it was written
    /// without error. A failed write deletes the temporary file and leaves the old file as it was.
    /// </summary>
    public static class StationAtomicFile
    {
        /// <summary>Writes text through a UTF-8 StreamWriter.</summary>
        public static void Write(string path, Action<StreamWriter> write)
        {
            WriteTo(path, temporary =>
            {
                using (StreamWriter writer = new StreamWriter(temporary, false, Encoding.UTF8)) write(writer);
            });
        }

        /// <summary>Hands the temporary path to a writer that saves by path, such as Chart.SaveImage.</summary>
        public static void WriteTo(string path, Action<string> write)
        {
            string full = Path.GetFullPath(path);
            string temporary = Path.Combine(Path.GetDirectoryName(full), ".wrgs-" + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                write(temporary);
                if (File.Exists(full)) File.Replace(temporary, full, null);
                else File.Move(temporary, full);
            }
            finally
            {
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        }
    }

    /// <summary>
    /// The USER_DATA channel names stored in a WRW / TEE file: one comment line before the column
    /// header, "# USER_NAMES=" followed by each name as Base64 UTF-8, joined by '|', so commas,
    /// '|' and any other text in a name survive. Readers of the table skip it as a comment.
    /// </summary>
    public static class RecordedUserNames
    {
        private const string Prefix = "# USER_NAMES=";

        public static void Write(StreamWriter writer, IEnumerable<string> names)
        {
            writer.WriteLine(Prefix + string.Join("|", names.Select(name => Convert.ToBase64String(Encoding.UTF8.GetBytes(name ?? "")))));
        }

        /// <summary>
        /// The names recorded in the file's comment lines before the column header, or null when
        /// the file has none (a file written without names, or an older one).
        /// </summary>
        public static string[] Read(string path)
        {
            using (StreamReader reader = new StreamReader(path, Encoding.UTF8, true))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    string trimmed = line.Trim();
                    if (trimmed.Length == 0) continue;
                    if (!trimmed.StartsWith("#", StringComparison.Ordinal)) return null;
                    if (trimmed.StartsWith(Prefix, StringComparison.Ordinal))
                        return trimmed.Substring(Prefix.Length).Split('|').Select(part => Encoding.UTF8.GetString(Convert.FromBase64String(part))).ToArray();
                }
            }
            return null;
        }
    }

    /// <summary>The station's settings files in the user's local application data folder.</summary>
    internal static class StationSettings
    {
        private static readonly string ConfigPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WaterRocketGroundStation", "naming.conf");

        /// <summary>
        /// Stores the four PWM display names in naming.conf as the "PwmDisplayNames=" line (each
        /// name Base64 UTF-8, joined by '|', as the settings page reads it), keeping every other
        /// line. A self-test run leaves the user's settings file alone, as the main window does.
        /// </summary>
        public static void SavePwmNames(string[] names)
        {
            if (Environment.GetCommandLineArgs().Any(arg => arg.IndexOf("self-test", StringComparison.Ordinal) >= 0)) return;
            string line = "PwmDisplayNames=" + string.Join("|", names.Select(name => Convert.ToBase64String(Encoding.UTF8.GetBytes(name))));
            List<string> lines = File.Exists(ConfigPath) ? File.ReadAllLines(ConfigPath).ToList() : new List<string>();
            int index = lines.FindIndex(x => x.StartsWith("PwmDisplayNames=", StringComparison.OrdinalIgnoreCase));
            if (index >= 0) lines[index] = line;
            else lines.Add(line);
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            StationAtomicFile.WriteTo(ConfigPath, temporary => File.WriteAllLines(temporary, lines, new UTF8Encoding(false)));
        }
    }

}
