/*
 * Saves the form's settings to a key=value text file, reads them back, and turns a naming template
 * into file names for recorded and simulated data. LoadNamingSettings fills controls and saved*
 * fields from the file. CaptureNamingSettings builds the same keys back into lines.
 * SaveNamingSettings and SaveAnimationPreferencesAsync pass those lines to WriteNamingSnapshot,
 * which writes under a lock only if no newer save has started. RenderExperimentStem fills {token}
 * placeholders from NamingTokens, and SuggestedFile numbers candidates until a path is free. The
 * remaining helpers write CSV headers and rows, spread user-data names across charts and lists,
 * and thin sample lists for plotting.
 */
using System;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Sockets;
using System.Web.Script.Serialization;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Linq;
namespace WaterRocketGroundStation
{
    public partial class MainFormV2 : StationForm
    {
        /// <summary>
        /// A missing file leaves every control as it is. Any exception, such as malformed Base64,
        /// stops loading at that point: values applied before it stay, and the rest keep their
        /// current values.
        /// </summary>
        private void LoadNamingSettings()
        {
            try
            {
                if (!File.Exists(namingConfigPath)) return;
                var lines = File.ReadAllLines(namingConfigPath, Encoding.UTF8);
                // Prefixes are matched case-insensitively and only the first matching line counts,
                // so later duplicates are ignored.
                var templateLine = lines.FirstOrDefault(x => x.StartsWith("Template=", StringComparison.OrdinalIgnoreCase));
                var paramsLine = lines.FirstOrDefault(x => x.StartsWith("Parameters=", StringComparison.OrdinalIgnoreCase));
                // 9 is the length of "Template=". The check skips a key with no payload, and
                // Substring(9) is the Base64 text after the prefix.
                if (templateLine != null && templateLine.Length > 9)
                {
                    namingTemplate.Text = Encoding.UTF8.GetString(Convert.FromBase64String(templateLine.Substring(9)));
                    // A stored template identical to the legacy default is swapped for the current
                    // default, so older files pick up the new default while custom templates are
                    // kept.
                    if (string.Equals(namingTemplate.Text, LegacyDefaultNamingTemplate, StringComparison.Ordinal))
                        namingTemplate.Text = DefaultNamingTemplate;
                }
                // 11 is the length of "Parameters=", with the same empty-payload guard.
                if (paramsLine != null && paramsLine.Length > 11)
                    namingParameters.Text = Encoding.UTF8.GetString(Convert.FromBase64String(paramsLine.Substring(11)));
                // Each key string must match the one CaptureNamingSettings writes for the same
                // controls, or that value is silently not restored.
                RestoreValues(lines, "CurrentKp", currentKp); RestoreValues(lines, "CurrentKi", currentKi); RestoreValues(lines, "CurrentKd", currentKd); RestoreValues(lines, "CurrentDb", currentDb);
                RestoreValues(lines, "SimKp", kp); RestoreValues(lines, "SimKi", ki); RestoreValues(lines, "SimKd", kd); RestoreValues(lines, "SimDeadband", deadband);
                RestoreValues(lines, "InitialAngle", r0, p0, y0); RestoreValues(lines, "DesiredAngle", desiredAngle);
                RestoreValues(lines, "TargetPosition", targetPosition);
                RestoreValues(lines, "PositionKp", positionKp); RestoreValues(lines, "PositionKi", positionKi); RestoreValues(lines, "PositionKd", positionKd);
                RestoreValues(lines, "VelocityKp", velocityKp); RestoreValues(lines, "VelocityKi", velocityKi); RestoreValues(lines, "VelocityKd", velocityKd);
                // Display packs six controls under one key. Their order here must match the
                // Values(...) call in CaptureNamingSettings.
                RestoreValues(lines, "Display", xSpan, manualY, waveLineWidth, modelFaceLimit, simulationRate, duration);
                var autoYText = ConfigValue(lines, "AutoY"); if (bool.TryParse(autoYText, out bool yOn)) autoY.Checked = yOn;
                var csvRaw = ConfigValue(lines, "CsvFrequency"); decimal csvFreq;
                // The parsed value is clamped to the control's Minimum..Maximum before assignment,
                // because a NumericUpDown rejects out-of-range values. For example, a stored 250
                // with a Maximum of 100 loads as 100.
                if (!string.IsNullOrWhiteSpace(csvRaw) && decimal.TryParse(csvRaw, NumberStyles.Float, CultureInfo.InvariantCulture, out csvFreq)) csvFrequency.Value = Math.Max(csvFrequency.Minimum, Math.Min(csvFrequency.Maximum, csvFreq));
                savedPort = DecodeConfigText(ConfigValue(lines, "SerialPort"), "");
                // Port and baud go into fields rather than controls; a missing baud falls back to
                // "9600".
                savedBaud = ConfigValue(lines, "SerialBaud") ?? "9600";
                savedCommunicationSoftwarePath = DecodeConfigText(ConfigValue(lines, "CommSoftware"), "");
                bool storedCommunicationAutoStart;
                // Auto-start is on only when the key parses as true; a missing or unparsable value
                // means off. Only CommAutoStartOptIn is read back.
                savedCommunicationAutoStart = bool.TryParse(ConfigValue(lines, "CommAutoStartOptIn"), out storedCommunicationAutoStart) && storedCommunicationAutoStart;
                autoStartCommunicationSoftware.Text = "自动打开通讯软件：" + (savedCommunicationAutoStart ? "开启" : "关闭");
                savedModelView = DecodeConfigText(ConfigValue(lines, "ModelView"), "");
                savedPythonPath = DecodeConfigText(ConfigValue(lines, "PythonPath"), "");
                savedMatlabPath = DecodeConfigText(ConfigValue(lines, "MatlabPath"), "");
                savedParserMode = ConfigValue(lines, "ParserMode") ?? "original";
                LoadCustomParser(ConfigValue(lines, "CustomParserProfile"));
                savedConnectionMode = ConfigValue(lines, "ConnectionMode") ?? "single";
                bool storedAutoReconnect;
                // Keys handled with if-TryParse keep the current value when missing or invalid.
                // Keys assigned with the "TryParse && value" form are forced to false instead.
                if (bool.TryParse(ConfigValue(lines, "AutoReconnectTelemetry"), out storedAutoReconnect)) autoReconnectBox.Checked = storedAutoReconnect;
                bool storedAlertsEnabled;
                if (bool.TryParse(ConfigValue(lines, "AlertsEnabled"), out storedAlertsEnabled)) savedAlertsEnabled = storedAlertsEnabled;
                bool storedAlertSoundEnabled;
                if (bool.TryParse(ConfigValue(lines, "AlertSoundEnabled"), out storedAlertSoundEnabled)) savedAlertSoundEnabled = storedAlertSoundEnabled;
                bool storedLightTheme;
                if (bool.TryParse(ConfigValue(lines, "LightTheme"), out storedLightTheme)) savedLightTheme = storedLightTheme;
                bool storedMonitorMotion;
                savedMonitorMotion = bool.TryParse(ConfigValue(lines, "MonitorAmbientMotion"), out storedMonitorMotion) && storedMonitorMotion;
                UpdateMonitorMotionButton();
                bool storedAnimations;
                // Ordinary page animations default on.
                savedPageAnimations = bool.TryParse(ConfigValue(lines, "PageAnimations"), out storedAnimations) ? storedAnimations : true;
                UpdatePageAnimationButton();
                LoadCommandButtonConfiguration(ConfigValue(lines, "CommandButtons"));
                bool storedWheelSelection;
                savedChoiceWheelSelection = bool.TryParse(ConfigValue(lines, "ChoiceWheelSelection"), out storedWheelSelection) && storedWheelSelection;
                UpdateChoiceWheelPreference();
                bool storedStartup;
                if (bool.TryParse(ConfigValue(lines, "StartupAnimation"), out storedStartup)) startupAnimationBox.Checked = storedStartup;
                savedAlertTemplate = DecodeConfigText(ConfigValue(lines, "AlertTemplate"), "");
                // A stored alert template is split into non-empty lines and applied. The reason
                // text is discarded, so a template that fails to apply is simply ignored here.
                if (!string.IsNullOrWhiteSpace(savedAlertTemplate)) { string storedAlertReason; TryApplyAlertTemplate(savedAlertTemplate.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries), out storedAlertReason); }
                int storedWaveQuantity;
                // Negative quantities load as 0.
                if (int.TryParse(ConfigValue(lines, "WaveQuantity"), out storedWaveQuantity)) savedWaveQuantity = Math.Max(0, storedWaveQuantity);
                int storedWaveMode;
                // Clamped to 0 or 1, e.g. 5 loads as 1 and -2 loads as 0.
                if (int.TryParse(ConfigValue(lines, "WaveMode"), out storedWaveMode)) savedWaveMode = Math.Max(0, Math.Min(1, storedWaveMode));
                savedWaveVisibility = ConfigValue(lines, "WaveVisibility") ?? "";
                savedCustomScriptPath = DecodeConfigText(ConfigValue(lines, "CustomScript"), "");
                savedModelPath = DecodeConfigText(ConfigValue(lines, "ModelPath"), "");
                LoadPwmDisplayNames(ConfigValue(lines, "PwmDisplayNames"));
                // These stay raw strings because the pages that use them may not be built yet.
                // CaptureNamingSettings writes them back unchanged until then.
                savedUserNames = ConfigValue(lines, "UserNames") ?? "";
                savedUserEnabled = ConfigValue(lines, "UserEnabled") ?? "";
                savedAnalysisVisibility = ConfigValue(lines, "AnalysisVisibility") ?? "";
                savedBoardParameters = ConfigValue(lines, "BoardParameters") ?? "";
                savedBoardParameterDefinitions = ConfigValue(lines, "BoardParameterDefinitions") ?? "";
                savedBottomParameters = DecodeConfigText(ConfigValue(lines, "BottomParameters"), "");
            }
            catch { }
        }
        /// <summary>
        /// The key names must match those read in LoadNamingSettings. Free-text values are Base64
        /// UTF-8, so separators like '|', ';' and newlines inside them cannot break the line
        /// format. A page is built on its first visit; until then the values loaded for its
        /// controls are the ones written.
        /// </summary>
        private string[] CaptureNamingSettings()
        {
            // SerialPort and SerialBaud fall back to savedPort and savedBaud while baudBox has no
            // items, so an unpopulated serial page does not erase the stored choice.
            // AnalysisVisibility and the two BoardParameter keys apply the same rule using item
            // and column counts. BoardParameters is written as name=value pairs joined by ';', and
            // PwmDisplayNames and UserNames as Base64 items joined by '|'.
            return new[] { "Template=" + Convert.ToBase64String(Encoding.UTF8.GetBytes(namingTemplate.Text ?? "")),
                "Parameters=" + Convert.ToBase64String(Encoding.UTF8.GetBytes(namingParameters.Text ?? "")),
                "CurrentKp=" + Values(currentKp), "CurrentKi=" + Values(currentKi), "CurrentKd=" + Values(currentKd), "CurrentDb=" + Values(currentDb),
                "SimKp=" + Values(kp), "SimKi=" + Values(ki), "SimKd=" + Values(kd), "SimDeadband=" + Values(deadband), "InitialAngle=" + Values(r0, p0, y0),
                "DesiredAngle=" + Values(desiredAngle), "TargetPosition=" + Values(targetPosition), "PositionKp=" + Values(positionKp), "PositionKi=" + Values(positionKi), "PositionKd=" + Values(positionKd),
                "VelocityKp=" + Values(velocityKp), "VelocityKi=" + Values(velocityKi), "VelocityKd=" + Values(velocityKd), "Display=" + Values(xSpan, manualY, waveLineWidth, modelFaceLimit, simulationRate, duration), "AutoY=" + autoY.Checked,
                "CsvFrequency=" + V(csvFrequency.Value), "SerialPort=" + Convert.ToBase64String(Encoding.UTF8.GetBytes((baudBox.Items.Count > 0 ? portBox.Text : savedPort) ?? "")), "SerialBaud=" + ((baudBox.Items.Count > 0 ? baudBox.Text : savedBaud) ?? "9600").Trim(), "CommSoftware=" + Convert.ToBase64String(Encoding.UTF8.GetBytes(savedCommunicationSoftwarePath ?? "")), "CommAutoStart=" + savedCommunicationAutoStart, "CommAutoStartOptIn=" + savedCommunicationAutoStart, "ModelView=" + Convert.ToBase64String(Encoding.UTF8.GetBytes(modelView.Text ?? "")), "PythonPath=" + Convert.ToBase64String(Encoding.UTF8.GetBytes(pythonPath ?? "")), "MatlabPath=" + Convert.ToBase64String(Encoding.UTF8.GetBytes(matlabPath ?? "")),
                "ParserMode=" + savedParserMode, "CustomParserProfile=" + EncodeCustomParser(),
                "ConnectionMode=" + savedConnectionMode, "AlertsEnabled=" + savedAlertsEnabled, "AlertSoundEnabled=" + savedAlertSoundEnabled, "LightTheme=" + lightThemeActive, "ChoiceWheelSelection=" + savedChoiceWheelSelection, "CommandButtons=" + SerializeCommandButtonConfiguration(), "PwmDisplayNames=" + (string.Join("|", pwmDisplayNames.Select(name => Convert.ToBase64String(Encoding.UTF8.GetBytes(name))))), "MonitorAmbientMotion=" + savedMonitorMotion, "PageAnimations=" + savedPageAnimations, "StartupAnimation=" + startupAnimationBox.Checked, "AutoReconnectTelemetry=" + autoReconnectBox.Checked, "AlertTemplate=" + Convert.ToBase64String(Encoding.UTF8.GetBytes(CurrentAlertTemplateText())),
                "WaveQuantity=" + Math.Max(0, savedWaveQuantity), "WaveMode=" + Math.Max(0, savedWaveMode), "WaveVisibility=" + savedWaveVisibility,
                "CustomScript=" + Convert.ToBase64String(Encoding.UTF8.GetBytes(customScriptPath ?? "")), "ModelPath=" + Convert.ToBase64String(Encoding.UTF8.GetBytes(activeModelPath ?? "")),
                "UserNames=" + string.Join("|", userDataNames.Select(x => Convert.ToBase64String(Encoding.UTF8.GetBytes(x.Text ?? "")))),
                "UserEnabled=" + string.Join(",", userDataEnabled.Select(x => x.Checked ? "1" : "0")),
                "AnalysisVisibility=" + (analysisVisibility.Items.Count == 0 ? savedAnalysisVisibility : string.Join(",", Enumerable.Range(0, analysisVisibility.Items.Count).Select(i => analysisVisibility.GetItemChecked(i) ? "1" : "0"))),
                "BoardParameters=" + (boardParameterGrid.Columns.Count == 0 ? savedBoardParameters : string.Join(";", boardParameterGrid.Rows.Cast<DataGridViewRow>().Select(row => Convert.ToString(row.Cells["Parameter"].Value) + "=" + Convert.ToString(row.Cells["Value"].Value)))),
                "BoardParameterDefinitions=" + (boardParameterGrid.Columns.Count == 0 ? savedBoardParameterDefinitions : SerializeBoardParameterDefinitions()),
                "BottomParameters=" + Convert.ToBase64String(Encoding.UTF8.GetBytes(string.Join("|", bottomParameters))) };
        }
        /// <summary>
        /// The write goes ahead only if generation still equals the latest namingWriteGeneration,
        /// so a stale snapshot cannot overwrite a newer one. For example, if saves get generations
        /// 5 and 6 and 6 writes first, 5 then sees 5 != 6 and returns. The lock makes that check
        /// and the write one step relative to other writers.
        /// </summary>
        private void WriteNamingSnapshot(string[] lines, long generation)
        {
            bool lockTaken = false;
            try
            {
                // The ref lockTaken form lets finally release the lock only when it was actually
                // acquired.
                Monitor.Enter(namingWriteLock, ref lockTaken);
                if (generation != Interlocked.Read(ref namingWriteGeneration)) return;
                // The parent folder is created if missing, and the file is written as UTF-8
                // without a byte-order mark.
                Directory.CreateDirectory(Path.GetDirectoryName(namingConfigPath));
                File.WriteAllLines(namingConfigPath, lines, new UTF8Encoding(false));
            }
            finally { if (lockTaken) Monitor.Exit(namingWriteLock); }
        }
        private void SaveNamingSettings()
        {
            try
            {
                // Incrementing first marks any pending background write as stale. The new snapshot
                // is then written on the calling thread.
                long generation = Interlocked.Increment(ref namingWriteGeneration);
                WriteNamingSnapshot(CaptureNamingSettings(), generation);
            }
            catch { }
        }
        // Animation choices are read in the normal event path, but disk access
        // remains off the message thread. Rapid changes supersede older writes.
        private void SaveAnimationPreferencesAsync()
        {
            try
            {
                // The snapshot is captured here because it reads controls; only the file write
                // moves to the thread pool, and errors there are discarded.
                string[] lines = CaptureNamingSettings();
                long generation = Interlocked.Increment(ref namingWriteGeneration);
                Task.Run(() => { try { WriteNamingSnapshot(lines, generation); } catch { } });
            }
            catch { }
        }

        /// <summary>
        /// Builds the case-insensitive token table for naming templates. Later sources override
        /// earlier ones: first the built-ins, then valid board-grid rows, then namingParameters
        /// entries. So a user entry "date=x" replaces the date token. Roll and pitch PID tokens
        /// prefer board-grid rows over the controls; yaw tokens come only from the controls.
        /// </summary>
        private Dictionary<string, string> NamingTokens(int number, string type)
        {
            // One DateTime.Now reading keeps the date, time and datetime tokens consistent with
            // each other.
            DateTime now = DateTime.Now;
            Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
                { "date", now.ToString("yyyyMMdd") }, { "time", now.ToString("HHmmss") }, { "datetime", now.ToString("yyyyMMdd_HHmmss") },
                { "type", type ?? "Data" }, { "n", number.ToString(CultureInfo.InvariantCulture) },
                { "R_Kp", BoardParameterValue("Kp_att_roll", V(currentKp[0].Value)) }, { "R_Ki", BoardParameterValue("Ki_att_roll", V(currentKi[0].Value)) }, { "R_Kd", BoardParameterValue("Kd_att_roll", V(currentKd[0].Value)) }, { "R_DB", BoardParameterValue("ATTITUDE_DEADBAND_ROLL_DEG", V(currentDb[0].Value)) },
                { "P_Kp", BoardParameterValue("Kp_att_pitch", V(currentKp[1].Value)) }, { "P_Ki", BoardParameterValue("Ki_att_pitch", V(currentKi[1].Value)) }, { "P_Kd", BoardParameterValue("Kd_att_pitch", V(currentKd[1].Value)) }, { "P_DB", BoardParameterValue("ATTITUDE_DEADBAND_PITCH_DEG", V(currentDb[1].Value)) },
                { "Y_Kp", V(currentKp[2].Value) }, { "Y_Ki", V(currentKi[2].Value) }, { "Y_Kd", V(currentKd[2].Value) }, { "Y_DB", V(currentDb[2].Value) } };
            foreach (DataGridViewRow row in boardParameterGrid.Rows)
            {
                string name = Convert.ToString(row.Cells["Parameter"].Value).Trim();
                string value = Convert.ToString(row.Cells["Value"].Value).Trim();
                // Row names become tokens only if they are a letter followed by up to 63 letters,
                // digits or underscores. Other rows still work through BoardParameterValue.
                if (Regex.IsMatch(name, @"^[A-Za-z][A-Za-z0-9_]{0,63}$")) values[name] = value;
            }
            // Entries are separated by ';' or line breaks. Only the first '=' splits an entry, so
            // "mass=1.2;note=a=b" yields mass→1.2 and note→a=b.
            foreach (var pair in (namingParameters.Text ?? "").Split(new[] { ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // split <= 0 skips entries with no '=' and entries with an empty name such as
                // "=5".
                int split = pair.IndexOf('='); if (split <= 0) continue;
                string name = pair.Substring(0, split).Trim(); string value = pair.Substring(split + 1).Trim();
                // User names are limited to 32 characters, against 64 for board-grid rows.
                if (Regex.IsMatch(name, @"^[A-Za-z][A-Za-z0-9_]{0,31}$")) values[name] = value;
            }
            return values;
        }
        /// <summary>
        /// Returns the trimmed grid value of the named row, or the fallback when
        /// FindBoardParameterRow finds no row.
        /// </summary>
        private string BoardParameterValue(string name, string fallback)
        {
            DataGridViewRow row = FindBoardParameterRow(name);
            return row == null ? fallback : Convert.ToString(row.Cells["Value"].Value).Trim();
        }
        private string ExperimentStem(int number, string type = "Data") { return RenderExperimentStem(namingTemplate.Text, number, type); }
        private string RenderExperimentStem(string template, int number, string type)
        {
            string format = string.IsNullOrWhiteSpace(template) ? DefaultNamingTemplate : template.Trim();
            Dictionary<string, string> values = NamingTokens(number, type);
            // Unknown tokens become "UNSET-name", so a typo shows up in the file name instead of
            // vanishing. Token lookup ignores case through the dictionary's comparer.
            string text = Regex.Replace(format, @"\{([A-Za-z][A-Za-z0-9_]*)\}", match => values.TryGetValue(match.Groups[1].Value, out string value) ? value : "UNSET-" + match.Groups[1].Value);
            // Every character invalid in a file name becomes '_', e.g. a parameter value "a/b"
            // renders as "a_b".
            foreach (char unsafeChar in Path.GetInvalidFileNameChars()) text = text.Replace(unsafeChar, '_');
            // Leading and trailing spaces and dots are trimmed. If nothing is left, a timestamp
            // plus the type is used.
            text = text.Trim(' ', '.'); if (string.IsNullOrWhiteSpace(text)) text = DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_" + type;
            // Without an {n} token, numbers above 1 get "_N" appended so SuggestedFile can still
            // produce distinct names. For example, template "{type}" with type Data and number 3
            // gives "Data_N3", while number 1 stays "Data".
            if (!Regex.IsMatch(format, @"\{n\}", RegexOptions.IgnoreCase) && number > 1) text += "_N" + number;
            // Names over 180 characters are cut short enough to keep the "_N" suffix. For example,
            // 200 characters with number 12 keep 176 characters plus "_N12".
            if (text.Length > 180) { string suffix = number > 1 ? "_N" + number.ToString(CultureInfo.InvariantCulture) : ""; return text.Substring(0, 180 - suffix.Length).TrimEnd(' ', '.') + suffix; }
            return text;
        }
        private void UpdateNamingPreview()
        {
            if (namingPreview == null) return;
            // Number 1 is used, so the preview never carries an "_N" suffix.
            try { namingPreview.Text = "命名预览：" + ExperimentStem(1, "真实数据") + ".csv"; namingPreview.ForeColor = ThemePalette.SuccessDark; }
            catch (Exception ex) { StationDiagnostics.RecordException("UpdateNamingPreview", ex); namingPreview.Text = "命名格式错误：" + ex.Message; namingPreview.ForeColor = Color.OrangeRed; }
        }
        /// <summary>
        /// Tries numbers 1 to 9999 and returns the first candidate path that does not exist yet.
        /// </summary>
        private string SuggestedFile(string folder, string extension, string type)
        {
            Directory.CreateDirectory(folder);
            for (int n=1;n<10000;n++)
            {
                // max keeps folder, separator, stem and extension at 259 characters or fewer,
                // capped at 180 and never below 1. A 200-character folder with ".csv" gives
                // 258-200-4 = 54; a 60-character folder gives 194, capped to 180.
                string stem = ExperimentStem(n,type); int max = Math.Max(1, Math.Min(180, 258 - Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar).Length - extension.Length));
                // Same truncation as RenderExperimentStem, but against the path-based limit, so
                // the "_N" suffix survives.
                if (stem.Length > max) { string suffix = n > 1 ? "_N" + n.ToString(CultureInfo.InvariantCulture) : ""; stem = stem.Substring(0, Math.Max(1, max - suffix.Length)).TrimEnd(' ', '.') + suffix; }
                string candidate = Path.Combine(folder, stem + extension); if (!File.Exists(candidate)) return candidate;
            }
            // Reached only when all 9999 candidates already exist.
            throw new IOException("同类文件编号已超过 9999");
        }
        /// <summary>
        /// Suggests the next free name, but the user may pick any file; OverwritePrompt asks before
        /// replacing an existing one. Returns null when the dialog is cancelled.
        /// </summary>
        private string ChooseOutputFile(string folder, string extension, string type, string description)
        {
            string suggestion = SuggestedFile(folder, extension, type);
            SaveFileDialog dialog = new SaveFileDialog { InitialDirectory = folder, FileName = Path.GetFileName(suggestion), DefaultExt = extension.TrimStart('.'), AddExtension = true, OverwritePrompt = true, Filter = description + "|*" + extension + "|所有文件|*.*" };
            return dialog.ShowDialog() == DialogResult.OK ? dialog.FileName : null;
        }
        /// <summary>
        /// Uses prefix plus timestamp instead of the naming template. On a clash it tries "_N2",
        /// "_N3" and so on until a name is free, e.g. an existing name.csv leads to name_N2.csv.
        /// </summary>
        private string ChooseNamedOutputFile(string folder, string extension, string prefix, string description)
        {
            if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);
            string name = prefix + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
            string suggestion = Path.Combine(folder, name + extension);
            int number = 2;
            while (File.Exists(suggestion)) { suggestion = Path.Combine(folder, name + "_N" + number + extension); number++; }
            SaveFileDialog dialog = new SaveFileDialog { InitialDirectory = folder, FileName = Path.GetFileName(suggestion), DefaultExt = extension.TrimStart('.'), AddExtension = true, OverwritePrompt = true, Filter = description + "|*" + extension + "|所有文件|*.*" };
            return dialog.ShowDialog() == DialogResult.OK ? dialog.FileName : null;
        }
        private string NextExperimentFile(string subfolder,string extension)
        {
            string folder = Path.Combine(dataDir, subfolder); Directory.CreateDirectory(folder);
            return SuggestedFile(folder, extension, "真实数据");
        }
        private string NextSimulationFile(string subfolder,string extension)
        {
            string folder = Path.Combine(simulationDir,subfolder); Directory.CreateDirectory(folder); return SuggestedFile(folder,extension,"虚拟仿真");
        }
        /// <summary>
        /// The column order must match TeeLine's value order. The header has 4 pwm, 3 mag, 12 user
        /// and 10 sbus columns, so the Sample arrays must have those lengths for columns to line
        /// up.
        /// </summary>
        private string DataHeader() { return "time,roll,pitch,yaw,target_roll,target_pitch,target_yaw,rate_roll,rate_pitch,rate_yaw,accel_x,accel_y,accel_z,torque_roll,torque_pitch,torque_yaw,position_x_m,position_y_m,position_z_m,altitude,vx,vy,vz,latitude,longitude,pwm_pe9_us,pwm_pe11_us,pwm_pd12_us,pwm_pd13_us,mag_x,mag_y,mag_z,user1,user2,user3,user4,user5,user6,user7,user8,user9,user10,user11,user12,sbus_active,sbus1,sbus2,sbus3,sbus4,sbus5,sbus6,sbus7,sbus8,sbus9,sbus10,frame_id,updated_mask"; }
        /// <summary>
        /// Pushes the current user-data names into every chart and list that shows them, then saves
        /// settings. It does nothing unless names are dirty and the form is still alive. The timer
        /// is stopped first so a pending tick cannot run the flush a second time.
        /// </summary>
        private void FlushUserDataNames()
        {
            userNameRefreshTimer.Stop();
            if (!userNamesDirty || formClosing || IsDisposed) return;
            userNamesDirty = false;
            userNameRefreshCount++;
            // User-data series sit at waveChart indices 12 to 23; the Count check skips series the
            // chart does not have.
            for (int i=0;i<12;i++) if (waveChart.Series.Count>12+i) waveChart.Series[12+i].LegendText=userDataNames[i].Text;
            // The visibility list is renamed only while it shows the user-data group: selected
            // index 4 with exactly 12 items.
            if (waveQuantity.SelectedIndex==4 && waveVisibility.Items.Count==12) { for (int i=0;i<userDataNames.Length;i++) waveVisibility.Items[i]=userDataNames[i].Text; }
            for (int i=0;i<userDataNames.Length && 12+i<waveCompareCurves.Items.Count;i++) waveCompareCurves.Items[12+i]="用户数据 · "+userDataNames[i].Text;
            foreach (CheckedListBox source in new[] { nnInputList, nnOutputList, nnTrainInputs, nnTrainOutputs })
            {
                if (source == null) continue;
                // Only items whose Name begins with "user" are relabelled; Invalidate then
                // repaints the list so the new text appears.
                foreach (NnTrainColumnItem item in source.Items.OfType<NnTrainColumnItem>())
                    if (item.Name != null && item.Name.StartsWith("user", StringComparison.OrdinalIgnoreCase)) item.Display = NnDisplayName(item.Name);
                source.Invalidate();
            }
            if (nnInferChart != null)
                foreach (Series series in nnInferChart.Series)
                    if (series.Name.StartsWith("user", StringComparison.OrdinalIgnoreCase)) series.LegendText = NnDisplayName(series.Name);
            // Settings are written synchronously on every flush that gets this far.
            SaveNamingSettings();
        }
        private void ApplyRecordedUserNames(string[] names)
        {
            if (names == null) return;
            applyingRecordedNames = true;
            // Copies at most the shorter of the two lengths. A null entry keeps that field's
            // current name, and the finally resets applyingRecordedNames even if an assignment
            // throws.
            try { for (int i=0;i<Math.Min(names.Length,userDataNames.Length);i++) if (names[i]!=null) userDataNames[i].Text=names[i]; }
            finally { applyingRecordedNames = false; }
            // Marking dirty and flushing straight away updates charts and saves without waiting
            // for userNameRefreshTimer.
            userNamesDirty = true;
            FlushUserDataNames();
        }
        private void WriteRawDataHeader(StreamWriter writer, bool includeUserNames = false)
        {
            string header = DataHeader();
            var columns = new HashSet<string>(header.Split(',').Select(x => x.Trim()), StringComparer.OrdinalIgnoreCase);
            string[] required = new[] { "time", "roll", "pitch", "yaw" };
            string[] missing = required.Where(x => !columns.Contains(x)).ToArray();
            // Validation happens before anything is written, so a bad header leaves the writer
            // untouched.
            if (missing.Length > 0) throw new InvalidOperationException("原始数据表头缺少：" + string.Join("、", missing));
            // Recorded user names, when requested, are written ahead of the column header line.
            if (includeUserNames) RecordedUserNames.Write(writer, userDataNames.Select(x => x.Text));
            writer.WriteLine(header);
        }
        private string TeeLine(Sample s)
        {
            // Position[2] appears twice: once for position_z_m and again for the altitude column.
            List<double> values = new List<double> { s.T, s.Angle[0], s.Angle[1], s.Angle[2], s.Setpoint[0], s.Setpoint[1], s.Setpoint[2], s.Rate[0], s.Rate[1], s.Rate[2], s.Acceleration[0], s.Acceleration[1], s.Acceleration[2], s.Torque[0], s.Torque[1], s.Torque[2], s.Position[0], s.Position[1], s.Position[2], s.Position[2], s.Velocity[0], s.Velocity[1], s.Velocity[2], s.Latitude, s.Longitude };
            values.AddRange(s.Pwm);
            values.AddRange(s.Mag);
            values.AddRange(s.UserData);
            // sbus_active is written as 1 or 0.
            values.Add(s.HasSbus ? 1 : 0);
            values.AddRange(s.Sbus.Select(x => (double)x));
            values.Add(s.FrameId);
            values.Add(s.UpdatedMask);
            return string.Join(",", values.Select(x => V(x)));
        }
        private List<Sample> DecimateWaveSamples(List<Sample> data, int maximumPoints)
        {
            // At or under the limit, including an empty list, a copy is returned; null yields an
            // empty list.
            if (data == null || data.Count <= maximumPoints) return data == null ? new List<Sample>() : new List<Sample>(data);
            List<Sample> result = new List<Sample>(maximumPoints);
            // Dividing by Count-1 over maximumPoints-1 maps the first pick to index 0 and the last
            // to Count-1. For example, 10 samples and 4 points give step 3 and indices 0, 3, 6 and
            // 9.
            double step = (data.Count - 1d) / (maximumPoints - 1d);
            int previous = -1;
            for (int i=0;i<maximumPoints;i++)
            {
                int index = Math.Min(data.Count - 1, (int)Math.Round(i * step));
                // When rounding maps two picks to the same index, it is added only once.
                if (index != previous) { result.Add(data[index]); previous = index; }
            }
            // Guarantees the newest sample is always the last point plotted.
            if (!ReferenceEquals(result[result.Count - 1], data[data.Count - 1])) result.Add(data[data.Count - 1]);
            return result;
        }
    }
}
