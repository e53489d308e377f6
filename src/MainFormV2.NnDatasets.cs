/*
 * Manages neural-network training datasets. Each dataset is a CSV file paired with a JSON metadata
 * file of the same base name, kept either in the current model's library or in a shared library. A
 * collection session ends by closing its CSV writer under nnLock and then writing metadata that
 * describes the time, input, output and constant columns. External CSV files can be imported with
 * cleaned column names and a time column rebased to zero. Both libraries are read through their
 * .json files to fill the dataset lists, the training checklist and the summary, and each method
 * that changes files calls those refresh methods afterwards.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Diagnostics;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using System.Linq;

namespace WaterRocketGroundStation
{
    public partial class MainFormV2 : StationForm
    {
        /// <summary>
        /// Ends a collection session. State is copied and the writer disposed while holding nnLock,
        /// and the file and UI work runs after the lock is released. quiet hides message boxes and
        /// the success notice but still resets the panel.
        /// </summary>
        private void NnStopSessionCollection(NnSessionInfo session, bool quiet)
        {
            string csvPath;
            string metaPath;
            int frames;
            double endTime = 0.0;
            lock (nnLock)
            {
                // Only the call that finds Collecting true goes on, so a repeated stop returns
                // here without writing metadata twice.
                if (!session.Collecting) return;
                session.Collecting = false;
                if (session.CollectWriter != null) { session.CollectWriter.Dispose(); session.CollectWriter = null; }
                csvPath = session.CollectCsvPath;
                metaPath = session.CollectMetaPath;
                frames = session.FramesWritten;
                // A LastT of negative infinity counts as no recorded time, which leaves end_time
                // at 0.0.
                if (!double.IsNegativeInfinity(session.LastT)) endTime = session.LastT;
            }
            // The paths were copied to locals first, so clearing them here detaches the session
            // from these files without affecting the rest of this method.
            session.CollectCsvPath = ""; session.CollectMetaPath = "";
            // Without a CSV on disk, no metadata is written and neither the panel nor the session
            // state is changed.
            if (string.IsNullOrEmpty(csvPath) || !File.Exists(csvPath)) return;
            var constCols = new List<object>();
            // Each constant becomes an entry holding its name, its CSV column (the name prefixed
            // with const_) and its value; input-side constants come before output-side ones.
            foreach (var kv in session.CollectConstants) constCols.Add(new Dictionary<string, object> { { "name", kv.Key }, { "column", "const_" + kv.Key }, { "value", kv.Value } });
            foreach (var kv in session.CollectOutputConsts) constCols.Add(new Dictionary<string, object> { { "name", kv.Key }, { "column", "const_" + kv.Key }, { "value", kv.Value } });
            // input_columns is time, then the chosen inputs, then the input constants' columns;
            // output_columns is the outputs followed by the output constants' columns.
            var inputCols = new List<object>(); inputCols.Add("time"); inputCols.AddRange(session.CollectInputs);
            foreach (var kv in session.CollectConstants) inputCols.Add("const_" + kv.Key);
            var outputCols = new List<object>(); outputCols.AddRange(session.CollectOutputs);
            foreach (var kv in session.CollectOutputConsts) outputCols.Add("const_" + kv.Key);
            // columns gives the full row layout: time, inputs, outputs, input constants, output
            // constants, updated_mask. For example, input a, output b and input constant k give
            // time,a,b,const_k,updated_mask.
            var allCols = new List<object>(); allCols.Add("time"); allCols.AddRange(session.CollectInputs);
            allCols.AddRange(session.CollectOutputs);
            foreach (var kv in session.CollectConstants) allCols.Add("const_" + kv.Key);
            foreach (var kv in session.CollectOutputConsts) allCols.Add("const_" + kv.Key);
            allCols.Add("updated_mask");
            try
            {
                // start_time is fixed at 0.0, and sample_rate_hz is the session's configured rate
                // rather than one derived from frames and end time.
                var meta = new Dictionary<string, object>
                {
                    { "format", "nn_dataset_v1" },
                    { "name", Path.GetFileNameWithoutExtension(csvPath) },
                    { "created", DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") },
                    { "start_time", 0.0 }, { "end_time", endTime }, { "frame_count", frames },
                    { "sample_rate_hz", session.Hz },
                    { "input_columns", inputCols.ToArray() },
                    { "output_columns", outputCols.ToArray() },
                    { "constant_columns", constCols.ToArray() }, { "columns", allCols.ToArray() }
                };
                // The JSON is written as UTF-8 without a BOM. If writing fails, the CSV stays and
                // the error is recorded, and the steps below still run.
                File.WriteAllText(metaPath, new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(meta), new System.Text.UTF8Encoding(false));
            }
            catch (Exception ex)
            {
                StationDiagnostics.RecordException("神经网络操作", ex);
                if (!quiet) StationMessageBox.Show("数据集已保存但元数据写入失败：" + ex.Message, Text);
            }
            // Only a session still in the collecting state moves to the untrained state; any other
            // state is kept.
            if (session.State == "收集中") session.State = "未训练";
            // The panel is reset only when the stopped session is the one currently shown, so
            // stopping another session leaves the controls alone.
            if (nnCollectButton != null && !nnCollectButton.IsDisposed && ReferenceEquals(session, nnCurrentSession))
            {
                nnCollectButton.Text = "开始收集"; SetButtonState(nnCollectButton, "normal");
                nnInputList.Enabled = nnOutputList.Enabled = nnDatasetNameBox.Enabled = nnHzBox.Enabled = nnAddInputConst.Enabled = nnDelInputConst.Enabled = true;
                nnStatus.ForeColor = System.Drawing.Color.White;
                // For example, 250 frames ending at 12.5 s read as run1.csv（250 帧 / 12.5 s）.
                nnStatus.Text = "已保存：" + Path.GetFileName(csvPath) + "（" + frames + " 帧 / " + endTime.ToString("F1", System.Globalization.CultureInfo.InvariantCulture) + " s）";
                NnRefreshDatasetList(); NnRefreshTrainSummary(); NnRefreshTrainSets(); NnPopulateTrainColumns(); NnUpdateSessionLabel();
            }
            if (!quiet) ShowSuccessNotice("数据集已保存：" + Path.GetFileName(csvPath));
        }

        /// <summary>
        /// Rebuilds both library list boxes from their .json files. A file whose metadata cannot be
        /// read or converted is skipped without notice, so it simply does not appear in the list.
        /// </summary>
        private void NnRefreshDatasetList()
        {
            if (nnDatasetList == null || nnDatasetList.IsDisposed) return;
            nnDatasetList.Items.Clear();
            nnSharedDatasetList.Items.Clear();
            // The label shows a placeholder when no model directory is set; otherwise it shows the
            // current model's data directory.
            nnCurrentLibraryPath.Text = string.IsNullOrEmpty(nnSessionDir) ? "尚未开始模型" : NnSessionDataDir;
            // The current model's library and the shared library are listed alike.
            var libraries = new[] { Tuple.Create(NnSessionDataDir, nnDatasetList), Tuple.Create(NnSharedDatasetDir, nnSharedDatasetList) };
            var ser = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            // A library with an empty path or a missing directory contributes no items, which
            // leaves that list empty.
            foreach (var library in libraries.Where(l => !string.IsNullOrEmpty(l.Item1) && Directory.Exists(l.Item1)))
            foreach (var path in Directory.GetFiles(library.Item1, "*.json"))
            {
                try
                {
                    var meta = NnReadMetadata(path);
                    // Any exception from reading the metadata or converting these fields drops
                    // this file only, through the empty catch.
                    int frames = Convert.ToInt32(meta["frame_count"], System.Globalization.CultureInfo.InvariantCulture);
                    double end = Convert.ToDouble(meta["end_time"], System.Globalization.CultureInfo.InvariantCulture);
                    string inputText = string.Join(",", NnJson.Arr(meta["input_columns"]).Select(o => o.ToString()).ToArray());
                    string outputText = string.Join(",", NnJson.Arr(meta["output_columns"]).Select(o => o.ToString()).ToArray());
                    // For example: run1  |  250 帧  |  12.5 s  |  输入:time,a  输出:b.
                    string display = meta["name"] + "  |  " + frames + " 帧  |  " + end.ToString("F1", System.Globalization.CultureInfo.InvariantCulture) + " s  |  输入:" + inputText + "  输出:" + outputText;
                    // The item keeps the JSON path; other methods find the CSV by changing its
                    // extension to .csv.
                    library.Item2.Items.Add(new NnDatasetItem { Path = path, Text = display });
                }
                catch { }
            }
        }

        /// <summary>
        /// The three buttons stay enabled; only their style changes. They are highlighted when the
        /// first library tab is selected (or there is no tab control) and a current-model item is
        /// selected.
        /// </summary>
        private void NnUpdateDatasetActions()
        {
            bool localTab = nnDatasetLibraryTabs == null || nnDatasetLibraryTabs.SelectedIndex == 0;
            bool selected = nnDatasetList != null && nnDatasetList.SelectedItem is NnDatasetItem;
            foreach (var button in new[] { nnShareDataset, nnExportDataset, nnDeleteDataset })
                if (button != null) { button.Enabled = true; SetButtonState(button, localTab && selected ? "positive" : "normal"); }
        }

        private void NnOpenDatasetDirectory(bool shared)
        {
            string directory = shared ? NnSharedDatasetDir : NnSessionDataDir;
            if (string.IsNullOrEmpty(directory)) { StationMessageBox.Show("请先新建或选择一个模型。", Text); return; }
            // The directory is created first so that explorer opens an existing folder even before
            // any dataset is saved; the quotes keep paths with spaces intact.
            try { Directory.CreateDirectory(directory); Process.Start("explorer.exe", "\"" + directory + "\""); }
            catch (Exception ex) { StationDiagnostics.RecordException("神经网络操作", ex); StationMessageBox.Show("打开目录失败：" + ex.Message, Text); }
        }

        private void NnDeleteDataset(object sender, EventArgs e)
        {
            // Deletion reads the selection from the current model's list only.
            var item = nnDatasetList.SelectedItem as NnDatasetItem;
            if (item == null) { StationMessageBox.Show("请先在列表中选择一组数据集。", Text); return; }
            if (StationMessageBox.Show("确定删除数据集：" + Path.GetFileNameWithoutExtension(item.Path) + "？（CSV 与元数据一并删除）",
                Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            // The JSON is deleted first and the CSV only if it exists. If deleting the JSON
            // throws, the CSV is left in place.
            try { File.Delete(item.Path); string csv = Path.ChangeExtension(item.Path, ".csv"); if (File.Exists(csv)) File.Delete(csv); }
            catch (Exception ex) { StationDiagnostics.RecordException("神经网络操作", ex); StationMessageBox.Show("删除失败：" + ex.Message, Text); }
            // The views are refreshed even after a failed delete, so they match whatever remains
            // on disk.
            NnRefreshDatasetList(); NnRefreshTrainSummary(); NnRefreshTrainSets(); NnPopulateTrainColumns(); NnUpdateSessionLabel();
        }

        /// <summary>
        /// Copies the chosen numeric columns of an external CSV into a new dataset pair in
        /// destinationDirectory, or in the shared library when that is null or empty. The ints are
        /// indexes into headers, and timeScale converts time to seconds (0.001 for milliseconds).
        /// On any failure, partly written files are deleted and the exception is rethrown.
        /// </summary>
        private NnCsvImportResult NnImportCsvFile(string source, List<string> headers, int timeIndex, double timeScale,
            List<int> inputs, List<int> outputs, string destinationDirectory = null)
        {
            string directory = string.IsNullOrEmpty(destinationDirectory) ? NnSharedDatasetDir : destinationDirectory;
            Directory.CreateDirectory(directory);
            // time is reserved so that no data column can take the output's time column name;
            // names are compared case-insensitively.
            var safeNames = new Dictionary<int, string>(); var reserved = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "time" };
            // Distinct writes a column chosen as both input and output only once.
            foreach (int index in inputs.Concat(outputs).Distinct())
            {
                // The fallback uses a 1-based position: a header with no usable characters at
                // index 2 becomes column_3.
                string baseName = NnSafeColumnName(headers[index], "column_" + (index + 1));
                string safeName = baseName; int duplicate = 2;
                while (!reserved.Add(safeName)) safeName = baseName + "_" + duplicate++;
                safeNames[index] = safeName;
            }
            // This uses the same order as the naming loop: inputs first, then outputs that are not
            // also inputs.
            var selected = inputs.Concat(outputs).Distinct().ToList();
            string baseDatasetName = NnSafeFileName(Path.GetFileNameWithoutExtension(source));
            if (string.IsNullOrEmpty(baseDatasetName)) baseDatasetName = "导入数据集_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
            // The target name must be free as both .csv and .json, so the new pair never
            // overwrites an existing one.
            string target = NnUniqueDatasetPath(directory, baseDatasetName, ".csv");
            string meta = Path.ChangeExtension(target, ".json");
            // A NaN in first marks that no row has been accepted yet; end keeps the largest
            // rebased time seen.
            int rows = 0; double first = double.NaN, end = 0.0;
            try
            {
                // The reader detects a BOM in the source; the output CSV is written with a UTF-8
                // BOM.
                using (var reader = new StreamReader(source, System.Text.Encoding.UTF8, true))
                using (var writer = new StreamWriter(target, false, new System.Text.UTF8Encoding(true)))
                {
                    // The source's first line is dropped unread because the column names arrive
                    // separately in headers.
                    reader.ReadLine(); // skip original CSV header
                    writer.WriteLine("time," + string.Join(",", selected.Select(i => safeNames[i]).ToArray()));
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        var fields = NnParseCsvLine(line);
                        // A row with a missing, unparsable, NaN or infinite time is skipped
                        // entirely.
                        double t; if (timeIndex >= fields.Count || !double.TryParse(fields[timeIndex].Trim(), System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out t) || double.IsNaN(t) || double.IsInfinity(t)) continue;
                        var values = new double[selected.Count]; bool ok = true;
                        for (int j = 0; j < selected.Count; j++)
                        {
                            int index = selected[j];
                            // One bad selected value rejects the whole row, so every written row
                            // has a value in every column.
                            if (index >= fields.Count || !double.TryParse(fields[index].Trim(), System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture, out values[j]) || double.IsNaN(values[j]) || double.IsInfinity(values[j])) { ok = false; break; }
                        }
                        if (!ok) continue;
                        // Scaling happens before rebasing, so the first accepted row gets time 0.
                        // For example, 1000, 1050 and 1100 ms with scale 0.001 become 0, 0.05 and
                        // 0.1 s.
                        t *= timeScale;
                        if (double.IsNaN(first)) first = t;
                        // A time earlier than the first row is clamped to 0 instead of going
                        // negative; end is a running maximum, so rows that arrive out of order
                        // still give a positive end.
                        t = Math.Max(0, t - first); end = Math.Max(end, t);
                        // G17 with the invariant culture writes doubles that parse back to the
                        // same value and always use a dot as the decimal separator.
                        writer.Write(t.ToString("G17", System.Globalization.CultureInfo.InvariantCulture));
                        foreach (double value in values) writer.Write("," + value.ToString("G17", System.Globalization.CultureInfo.InvariantCulture));
                        writer.WriteLine(); rows++;
                    }
                }
                // This throws inside the try so the catch removes the half-built files. end <= 0
                // means no later row had a larger time than the first.
                if (rows < 2 || end <= 0) throw new InvalidDataException("有效数值行不足 2 行，或时间列没有递增。");

                var displayNames = new Dictionary<string, object>();
                // display_names maps each cleaned column name back to its trimmed original header.
                foreach (var kv in safeNames) displayNames[kv.Value] = headers[kv.Key].Trim();
                // input_columns includes time while output_columns does not. shared is set to true
                // whatever the destination. The sample rate is (rows−1)/end, so 3 rows over 0.1 s
                // give 20 Hz.
                var metadata = new Dictionary<string, object>
                {
                    { "format", "nn_dataset_v1" }, { "name", Path.GetFileNameWithoutExtension(target) },
                    { "created", DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") }, { "source", source },
                    { "shared", true }, { "start_time", 0.0 }, { "end_time", end },
                    { "frame_count", rows }, { "sample_rate_hz", rows > 1 ? (rows - 1) / end : 0.0 },
                    { "input_columns", new object[] { "time" }.Concat(inputs.Select(i => safeNames[i])).ToArray() },
                    { "output_columns", outputs.Select(i => safeNames[i]).ToArray() },
                    { "constant_columns", new object[0] },
                    { "columns", new object[] { "time" }.Concat(selected.Select(i => safeNames[i])).ToArray() },
                    { "display_names", displayNames }
                };
                File.WriteAllText(meta, new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(metadata), new System.Text.UTF8Encoding(false));
                return new NnCsvImportResult { Name = Path.GetFileNameWithoutExtension(target), Rows = rows };
            }
            catch { try { if (File.Exists(target)) File.Delete(target); } catch { } try { if (File.Exists(meta)) File.Delete(meta); } catch { } throw; }
        }

        /// <summary>
        /// Publishes the selected current-model dataset by copying its CSV and then its JSON into
        /// the shared library; the copies do not overwrite existing files.
        /// </summary>
        private void NnShareSelectedDataset(object sender, EventArgs e)
        {
            var item = nnDatasetList.SelectedItem as NnDatasetItem;
            if (item == null) { StationMessageBox.Show("请先选择当前模型中的一组数据集。", Text); return; }
            try
            {
                Directory.CreateDirectory(NnSharedDatasetDir);
                string csv = Path.ChangeExtension(item.Path, ".csv");
                // An existing name gets a numbered suffix: if run1 is taken, the copy becomes
                // run1_N2.
                string target = NnUniqueDatasetPath(NnSharedDatasetDir, Path.GetFileNameWithoutExtension(csv), ".csv");
                File.Copy(csv, target, false);
                File.Copy(item.Path, Path.ChangeExtension(target, ".json"), false);
                NnRefreshDatasetList(); NnRefreshTrainSets(); NnPopulateTrainColumns(); NnRefreshTrainSummary();
                ShowSuccessNotice("数据集已发布到共享库，其他模型现在可以直接调用：" + Path.GetFileNameWithoutExtension(target));
            }
            catch (Exception ex) { StationDiagnostics.RecordException("神经网络操作", ex); StationMessageBox.Show("发布数据集失败：" + ex.Message, Text); }
        }

        private void NnExportSelectedDataset(object sender, EventArgs e)
        {
            var item = nnDatasetList.SelectedItem as NnDatasetItem;
            if (item == null) { StationMessageBox.Show("请先选择要导出的数据集。", Text); return; }
            // The dialog chooses the CSV name, and the JSON is written next to it under the same
            // base name. Both copies overwrite existing files.
            var dialog = new SaveFileDialog { Filter = "CSV 数据|*.csv", FileName = Path.GetFileNameWithoutExtension(item.Path) + ".csv" };
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            try { File.Copy(Path.ChangeExtension(item.Path, ".csv"), dialog.FileName, true); File.Copy(item.Path, Path.ChangeExtension(dialog.FileName, ".json"), true); ShowSuccessNotice("数据集 CSV 与元数据已导出到：" + Path.GetDirectoryName(dialog.FileName)); }
            catch (Exception ex) { StationDiagnostics.RecordException("神经网络操作", ex); StationMessageBox.Show("导出失败：" + ex.Message, Text); }
        }

        /// <summary>
        /// Tries the base name, then base_N2, base_N3 and so on. A name counts as taken if either
        /// its CSV or its JSON exists.
        /// </summary>
        private static string NnUniqueDatasetPath(string directory, string baseName, string extension)
        {
            string path = Path.Combine(directory, baseName + extension); int n = 2;
            while (File.Exists(path) || File.Exists(Path.ChangeExtension(path, ".json"))) path = Path.Combine(directory, baseName + "_N" + n++ + extension);
            return path;
        }
        /// <summary>
        /// Splits on invalid file-name characters, drops empty pieces and joins the rest with
        /// underscores, so a:b and a::b both become a_b. A name made only of invalid characters
        /// becomes empty.
        /// </summary>
        private static string NnSafeFileName(string name) { return string.Join("_", (name ?? "").Split(Path.GetInvalidFileNameChars(), StringSplitOptions.RemoveEmptyEntries)).Trim(); }
        /// <summary>
        /// Each character that is not a letter, digit or underscore becomes an underscore, and
        /// underscores at either end are trimmed. CJK characters count as letters, so 风速 m-s
        /// becomes 风速_m_s. An empty result uses fallback.
        /// </summary>
        private static string NnSafeColumnName(string name, string fallback)
        {
            var sb = new System.Text.StringBuilder();
            foreach (char ch in (name ?? "").Trim()) sb.Append(char.IsLetterOrDigit(ch) || ch == '_' ? ch : '_');
            string value = sb.ToString().Trim('_'); return string.IsNullOrEmpty(value) ? fallback : value;
        }
        /// <summary>
        /// Splits on commas outside quotes. A quote toggles quoted mode and is not kept, and a
        /// doubled quote inside a quoted field yields one literal quote. A null or empty line gives
        /// a single empty field.
        /// </summary>
        private static List<string> NnParseCsvLine(string line)
        {
            var fields = new List<string>(); var sb = new System.Text.StringBuilder(); bool quoted = false;
            for (int i = 0; i < (line ?? "").Length; i++) { char ch = line[i];
                if (ch == '"') { if (quoted && i + 1 < line.Length && line[i + 1] == '"') { sb.Append('"'); i++; } else quoted = !quoted; }
                else if (ch == ',' && !quoted) { fields.Add(sb.ToString()); sb.Clear(); }
                else sb.Append(ch);
            }
            fields.Add(sb.ToString()); return fields;
        }

        /// <summary>
        /// Writes a three-row CSV with millisecond times into a unique temp folder, imports it with
        /// scale 0.001, and checks the row count, the line count, the header prefix, the column
        /// counts and the display_names key. Any exception returns false, and the temp folder is
        /// removed in every case.
        /// </summary>
        internal bool NnCsvImportSelfTest()
        {
            string root = Path.Combine(Path.GetTempPath(), "wrgs_nn_import_test_" + Guid.NewGuid().ToString("N"));
            try
            {
                Directory.CreateDirectory(root);
                string source = Path.Combine(root, "source.csv"), library = Path.Combine(root, "library");
                File.WriteAllText(source, "time_ms,风速 m-s,响应角\r\n1000,2.5,0\r\n1050,2.7,1.2\r\n1100,2.8,2.1\r\n", new System.Text.UTF8Encoding(true));
                var headers = NnParseCsvLine("time_ms,风速 m-s,响应角");
                var result = NnImportCsvFile(source, headers, 0, 0.001, new List<int> { 1 }, new List<int> { 2 }, library);
                // Single throws unless exactly one JSON was produced, and the catch turns that
                // into false.
                string meta = Directory.GetFiles(library, "*.json").Single();
                string csv = Path.ChangeExtension(meta, ".csv");
                var parsed = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(meta));
                string[] contents = File.ReadAllLines(csv, System.Text.Encoding.UTF8);
                // The expected count of two input columns includes time along with the one chosen
                // input.
                return result.Rows == 3 && contents.Length == 4 && contents[0].StartsWith("time,", StringComparison.Ordinal) &&
                    NnJson.Arr(parsed["input_columns"]).Length == 2 && NnJson.Arr(parsed["output_columns"]).Length == 1 && parsed.ContainsKey("display_names");
            }
            catch { return false; }
            finally { try { if (Directory.Exists(root)) Directory.Delete(root, true); } catch { } }
        }

        /// <summary>
        /// Shows totals for the current model: the frame_count values and names of its readable
        /// JSON files summed and listed. The shared count is the raw number of .json files,
        /// including unreadable ones.
        /// </summary>
        private void NnRefreshTrainSummary()
        {
            if (nnTrainSummary == null || nnTrainSummary.IsDisposed) return;
            if (string.IsNullOrEmpty(nnSessionDir) || !Directory.Exists(NnSessionDataDir))
            { nnTrainSummary.Text = "当前模型：未开始\r\n请先点击“开始新模型”，再收集数据。"; return; }
            var ser = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            int totalFrames = 0; var names = new List<string>();
            foreach (var path in Directory.GetFiles(NnSessionDataDir, "*.json"))
            {
                try
                {
                    var meta = ser.Deserialize<Dictionary<string, object>>(File.ReadAllText(path));
                    totalFrames += Convert.ToInt32(meta["frame_count"], System.Globalization.CultureInfo.InvariantCulture);
                    names.Add(meta["name"].ToString());
                }
                catch { }
            }
            // For two current sets of 100 and 150 frames and one shared file, this reports 2
            // groups, about 250 rows, and 1 shared group.
            nnTrainSummary.Text = "当前模型：" + Path.GetFileName(nnSessionDir) +
                "\r\n数据集：" + (names.Count == 0 ? "（无）" : string.Join("、", names.ToArray())) +
                "\r\n当前共 " + names.Count + " 组 / 约 " + totalFrames + " 行样本；共享库 " + (Directory.Exists(NnSharedDatasetDir) ? Directory.GetFiles(NnSharedDatasetDir, "*.json").Length : 0) + " 组。\r\n请在下方按需勾选 [当前] 或 [共享] 数据集。";
        }

        private void NnRefreshTrainSets()
        {
            if (nnTrainSets == null || nnTrainSets.IsDisposed) return;
            // Check states are saved by path, compared case-insensitively, so that choices survive
            // the rebuild below.
            Dictionary<string, bool> selectedPaths = Enumerable.Range(0, nnTrainSets.Items.Count).ToDictionary(i => ((NnDatasetItem)nnTrainSets.Items[i]).Path, i => nnTrainSets.GetItemChecked(i), StringComparer.OrdinalIgnoreCase);
            nnTrainColumnsGeneration++; nnTrainColumnsQueued = false;
            // nnTrainSetsUpdating stays true until the finally block, which covers both the clear
            // and the SetItemChecked calls below.
            nnTrainSetsUpdating = true; nnTrainSets.BeginUpdate();
            try
            {
                nnTrainSets.Items.Clear();
                var ser = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                var paths = new List<KeyValuePair<string, bool>>();
                // Current-model files are listed before shared ones, and each is tagged with the
                // library it came from.
                if (!string.IsNullOrEmpty(nnSessionDir) && Directory.Exists(NnSessionDataDir)) paths.AddRange(Directory.GetFiles(NnSessionDataDir, "*.json").Select(x => new KeyValuePair<string, bool>(x, false)));
                if (Directory.Exists(NnSharedDatasetDir)) paths.AddRange(Directory.GetFiles(NnSharedDatasetDir, "*.json").Select(x => new KeyValuePair<string, bool>(x, true)));
                foreach (var pair in paths)
                {
                    try
                    {
                        string path = pair.Key;
                        // A file whose metadata fails to read or convert is left out of the
                        // checklist.
                        var meta = NnReadMetadata(path);
                        int frames = Convert.ToInt32(meta["frame_count"], System.Globalization.CultureInfo.InvariantCulture);
                        double end = Convert.ToDouble(meta["end_time"], System.Globalization.CultureInfo.InvariantCulture);
                        string display = (pair.Value ? "[共享] " : "[当前] ") + meta["name"] + "  |  " + frames + " 行  |  " + end.ToString("F1", System.Globalization.CultureInfo.InvariantCulture) + " s";
                        nnTrainSets.Items.Add(new NnDatasetItem { Path = path, Text = display, Shared = pair.Value });
                    }
                    catch { }
                }
                bool hasSessionSets = nnTrainSets.Items.Cast<NnDatasetItem>().Any(x => !x.Shared);
                // Items seen before keep their check state. A new item is checked unless
                // current-model sets exist and the item is shared. With 2 current and 3 new shared
                // sets, only the 2 current ones start checked; with no current sets, every shared
                // set starts checked.
                for (int i = 0; i < nnTrainSets.Items.Count; i++) { var item = (NnDatasetItem)nnTrainSets.Items[i]; nnTrainSets.SetItemChecked(i, selectedPaths.TryGetValue(item.Path, out bool was) ? was : !hasSessionSets || !item.Shared); }
            }
            finally { nnTrainSets.EndUpdate(); nnTrainSetsUpdating = false; }
        }
    }
}
