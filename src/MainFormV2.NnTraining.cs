/*
 * Fills the training page's input and output column lists from the metadata of the checked
 * datasets, launches the Python training script as a background process with a command line built
 * from the page's controls, and lists finished models for inference. The column lists are rebuilt
 * only when the checked files or the custom constants change, and previous ticks are carried over
 * by column name. Training reads those ticks, runs the script, and stores the process on the
 * current session object so it can be interrupted. Completion and per-line callbacks write back
 * into that captured session and touch the shared controls only while it is still the current one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using System.Xml.Serialization;
using System.Web.Script.Serialization;
using System.Security.Cryptography;

namespace WaterRocketGroundStation
{
    public partial class MainFormV2 : StationForm
    {
        #region ==== NN training & inference (UI implementation) ====

        /// <summary>
        /// Rebuilds both column lists from dataset metadata and the custom constants, but skips the
        /// rebuild when the source signature matches the last one, so repeated calls keep the lists
        /// and the user's ticks untouched.
        /// </summary>
        private void NnPopulateTrainColumns()
        {
            if (nnTrainInputs == null) return;
            // The generation is bumped and the queued and dirty flags are cleared before the early
            // return, so a call that finds nothing changed still counts as handled.
            nnTrainColumnsGeneration++;
            nnTrainColumnsQueued = false;
            nnTrainColumnsDirty = false;
            // The signature joins each checked dataset's path, last-write ticks and length (-1 if
            // the file is gone) with the constants in round-trip format, e.g.
            // "a.json:123:2048|mass=0.35"; editing, deleting or re-checking a file, or adding a
            // constant, changes it.
            string sourceSignature = string.Join(";", nnTrainSets.CheckedItems.Cast<NnDatasetItem>().Select(delegate(NnDatasetItem item)
            {
                FileInfo fileInfo = new FileInfo(item.Path);
                return item.Path + ":" + fileInfo.LastWriteTimeUtc.Ticks + ":" + (fileInfo.Exists ? fileInfo.Length : -1);
            })) + "|" + string.Join(";", nnExtraConsts.Select(delegate(KeyValuePair<string, double> pair)
            {
                return pair.Key + "=" + pair.Value.ToString("R", CultureInfo.InvariantCulture);
            }));
            if (nnTrainColumnsSignature == sourceSignature) return;
            nnTrainColumnsSignature = sourceSignature;
            nnTrainColumnBuildCount++;
            // Ticks are saved by column name. GroupBy keeps the first tick when a name appears
            // twice, such as a const_ column from metadata that also exists as a custom constant,
            // where a plain ToDictionary would throw on the duplicate key.
            var savedInputs = nnTrainInputs.Items.Cast<NnTrainColumnItem>().Select((item, i) => new { Name = item.Name, Checked = nnTrainInputs.GetItemChecked(i) }).GroupBy(item => item.Name).ToDictionary(g => g.Key, g => g.First().Checked);
            var savedOutputs = nnTrainOutputs.Items.Cast<NnTrainColumnItem>().Select((item, i) => new { Name = item.Name, Checked = nnTrainOutputs.GetItemChecked(i) }).GroupBy(item => item.Name).ToDictionary(g => g.Key, g => g.First().Checked);
            // Paired with EndUpdate in the finally block so the lists repaint once and are never
            // left frozen if metadata handling throws.
            nnTrainInputs.BeginUpdate(); nnTrainOutputs.BeginUpdate();
            try
            {
            nnTrainInputs.Items.Clear(); nnTrainOutputs.Items.Clear();
            var ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            // The sets compare names case-insensitively, so "Alt" and "alt" from different
            // datasets merge into one entry that keeps the spelling seen first.
            var inCols = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var outCols = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // 字段出现在哪些模型中（用于标记「部分组缺失」）
            var inModels = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var outModels = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Display names from later datasets overwrite earlier ones for the same column.
            Dictionary<string, string> importedNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Counts checked datasets before the metadata is read, so an unreadable dataset still
            // counts: with three checked and one failing, a column present in the other two gets
            // count 2 < 3 and is marked as missing in some groups.
            int totalDatasets = 0;
            if (nnTrainSets != null)
            for (int i = 0; i < nnTrainSets.Items.Count; i++)
            {
                if (!nnTrainSets.GetItemChecked(i)) continue;
                totalDatasets++;
                try
                {
                    // Any exception while reading this dataset's metadata is swallowed by the
                    // empty catch. If the failure comes from output_columns, the inputs already
                    // counted for this dataset stay counted.
                    var meta = NnReadMetadata(((NnDatasetItem)nnTrainSets.Items[i]).Path);
                    object displayObject;
                    if (meta.TryGetValue("display_names", out displayObject))
                    {
                        var dict = displayObject as Dictionary<string, object>;
                        if (dict != null)
                            foreach (var pair in dict) importedNames[pair.Key] = Convert.ToString(pair.Value, CultureInfo.InvariantCulture);
                    }
                    // The time, updated_mask and frame_id columns are left out of both lists;
                    // NnTrain adds time back as a fixed first input. Each column's count records
                    // how many datasets list it.
                    foreach (var c in NnJson.Arr(meta["input_columns"])) { string s = c.ToString(); if (s == "time" || s == "updated_mask" || s == "frame_id") continue; inCols.Add(s); int n; inModels.TryGetValue(s, out n); inModels[s] = n + 1; }
                    foreach (var c in NnJson.Arr(meta["output_columns"])) { string s = c.ToString(); if (s == "time" || s == "updated_mask" || s == "frame_id") continue; outCols.Add(s); int n; outModels.TryGetValue(s, out n); outModels[s] = n + 1; }
                } catch { }
            }
            // Ordinal sorting gives a stable order. Every item is added ticked, and the saved
            // ticks are applied afterwards. Names starting with const_ are shown by their part
            // after the six-character prefix.
            foreach (var name in inCols.OrderBy(x => x, StringComparer.Ordinal))
            {
                string missing = "";
                // The missing marker is used only when more than one dataset is checked, because
                // with a single dataset every column it lists has full coverage.
                int cnt; if (totalDatasets > 1 && inModels.TryGetValue(name, out cnt) && cnt < totalDatasets) missing = "（部分组缺失）";
                if (name.StartsWith("const_", StringComparison.Ordinal)) nnTrainInputs.Items.Add(new NnTrainColumnItem { Name = name, Display = "常量 " + name.Substring(6) + missing }, true);
                else if (outCols.Contains(name)) nnTrainInputs.Items.Add(new NnTrainColumnItem { Name = name, Display = NnTrainingColumnDisplay(name, importedNames) + "（=输出列，自动作为上一时刻状态）" + missing }, true);
                else nnTrainInputs.Items.Add(new NnTrainColumnItem { Name = name, Display = NnTrainingColumnDisplay(name, importedNames) + missing }, true);
            }
            foreach (var name in outCols.OrderBy(x => x, StringComparer.Ordinal))
            {
                string missing = "";
                int cnt; if (totalDatasets > 1 && outModels.TryGetValue(name, out cnt) && cnt < totalDatasets) missing = "（部分组缺失）";
                if (name.StartsWith("const_", StringComparison.Ordinal)) nnTrainOutputs.Items.Add(new NnTrainColumnItem { Name = name, Display = "常量 " + name.Substring(6) + "（恒定输出）" + missing }, true);
                else nnTrainOutputs.Items.Add(new NnTrainColumnItem { Name = name, Display = NnTrainingColumnDisplay(name, importedNames) + missing }, true);
            }
            // Custom constants are always appended as ticked const_ inputs after the metadata
            // columns, without checking whether metadata already listed the same name.
            foreach (var kv in nnExtraConsts) nnTrainInputs.Items.Add(new NnTrainColumnItem { Name = "const_" + kv.Key, Display = "常量 " + kv.Key }, true);
            // 恢复上次勾选
            foreach (var pair in new[] { new { Box = nnTrainInputs, Saved = savedInputs }, new { Box = nnTrainOutputs, Saved = savedOutputs } })
                for (int i = 0; i < pair.Box.Items.Count; i++) { bool v; if (pair.Saved.TryGetValue(((NnTrainColumnItem)pair.Box.Items[i]).Name, out v)) pair.Box.SetItemChecked(i, v); }
            }
            finally{nnTrainInputs.EndUpdate();nnTrainOutputs.EndUpdate();}
        }
        /// <summary>
        /// Prefers the imported label and adds the raw column in brackets when the two differ, e.g.
        /// label "Altitude" for column "alt" gives "Altitude  [alt]". A blank or absent label falls
        /// back to NnDisplayName.
        /// </summary>
        private string NnTrainingColumnDisplay(string column, Dictionary<string, string> importedNames)
        {
            string label;
            if (importedNames != null && importedNames.TryGetValue(column, out label) && !string.IsNullOrWhiteSpace(label))
                return label + (string.Equals(label, column, StringComparison.Ordinal) ? "" : "  [" + column + "]");
            return NnDisplayName(column);
        }
        /// <summary>
        /// Shows a modal dialog for a named numeric constant, validates it, appends it to
        /// nnExtraConsts, and rebuilds the columns. The constants are part of the signature, so the
        /// rebuild is not skipped.
        /// </summary>
        private void NnAddTrainConst(object sender, EventArgs e)
        {
            using (var form = new StationForm())
            {
                form.Text = "添加自定义输入参数（不在回传信息中的参数）";
                form.StartPosition = FormStartPosition.CenterParent;
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.ClientSize = new Size(430, 200);
                form.BackColor = Color.FromArgb(4, 14, 25); form.ForeColor = Color.White;
                form.Font = new Font("Microsoft YaHei UI", 12);
                var nameLabel = new Label { Text = "参数名称（如：重量、风速、发射角）", Location = new Point(22, 18), AutoSize = true, ForeColor = Color.White };
                var nameBox = new TextBox { Location = new Point(22, 46), Width = 386, Font = new Font("Microsoft YaHei UI", 11) };
                var valLabel = new Label { Text = "参数值（训练时该组数据共享此值）", Location = new Point(22, 82), AutoSize = true, ForeColor = Color.White };
                var valBox = new TextBox { Location = new Point(22, 110), Width = 386, Font = new Font("Microsoft YaHei UI", 11) };
                var okBtn = new Button { Text = "确定", DialogResult = DialogResult.OK, Location = new Point(210, 156), Size = new Size(95, 40), BackColor = Color.FromArgb(12, 54, 82), ForeColor = Color.White, Font = new Font("Microsoft YaHei UI", 11.5F, FontStyle.Bold) };
                var cancelBtn = new Button { Text = "取消", DialogResult = DialogResult.Cancel, Location = new Point(313, 156), Size = new Size(95, 40), BackColor = Color.FromArgb(12, 54, 82), ForeColor = Color.White, Font = new Font("Microsoft YaHei UI", 11.5F, FontStyle.Bold) };
                form.Controls.AddRange(new Control[] { nameLabel, nameBox, valLabel, valBox, okBtn, cancelBtn });
                form.AcceptButton = okBtn; form.CancelButton = cancelBtn;
                if (form.ShowDialog(this) != DialogResult.OK) return;
                // 清洗名称：去掉逗号/引号/换行/冒号，避免元数据格式被破坏
                string name = nameBox.Text.Trim();
                name = name.Replace(",", "").Replace("\"", "").Replace("\r", "").Replace("\n", "").Replace(":", "").Trim();
                if (name.Length == 0) { StationMessageBox.Show("参数名称不能为空。", this.Text); return; }
                double val;
                // The value is parsed with the invariant culture and NumberStyles.Float, so "0.35"
                // and "1e3" are accepted while "1,5" is rejected.
                if (!double.TryParse(valBox.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out val)) { StationMessageBox.Show("参数值必须是数字。", this.Text); return; }
                // The duplicate check is case-sensitive, so "Mass" and "mass" can both be added.
                if (nnExtraConsts.Any(k => k.Key == name)) { StationMessageBox.Show("该参数已存在：" + name + "。如需修改请先删除后重新添加。", this.Text); return; }
                nnExtraConsts.Add(new KeyValuePair<string, double>(name, val));
                NnPopulateTrainColumns();
                ShowSuccessNotice("已添加自定义输入：常量 " + name + " = " + val + "（将注入所有数据集参与训练）");
            }
        }

        /// <summary>
        /// Wraps a value in double quotes for a Windows command line. Backslashes are doubled only
        /// when they precede a quote or the closing quote. Examples: a\"b becomes "a\\\"b" and
        /// c:\dir\ becomes "c:\dir\\", while inner backslashes followed by other characters stay
        /// single. Null is treated as empty and gives "".
        /// </summary>
        private static string NnQuoteArg(string value)
        {
            var sb = new StringBuilder("\"");
            int slashes = 0;
            foreach (char ch in value ?? "")
            {
                if (ch == '\\') { slashes++; continue; }
                if (ch == '"') sb.Append('\\', slashes * 2 + 1).Append('"');
                else sb.Append('\\', slashes).Append(ch);
                slashes = 0;
            }
            return sb.Append('\\', slashes * 2).Append('"').ToString();
        }

        /// <summary>
        /// Validates the current session and its selections, builds the script arguments, starts
        /// training in the background, and wires the completion and progress callbacks. It refuses
        /// to start while the session already has a running process.
        /// </summary>
        private void NnTrain(object sender, EventArgs e)
        {
            // The session is captured here because the callbacks run later, when the user may have
            // switched to another session.
            NnSessionInfo s = nnCurrentSession;
            if (s == null) { StationMessageBox.Show("请先点击“新开模型”并收集数据，再开始训练。", this.Text); return; }
            if (s.TrainProcess != null) { StationMessageBox.Show("该模型正在后台训练中，可继续其他操作；如需重训请先中断。", this.Text); return; }
            int checkedN = 0; for (int i = 0; i < nnTrainSets.Items.Count; i++) if (nnTrainSets.GetItemChecked(i)) checkedN++;
            if (checkedN == 0) { StationMessageBox.Show("请先在左侧勾选至少一组数据集（默认全部勾选）。", this.Text); return; }
            // 训练固定注入 t，至少还要选 1 个输入
            var inputs = new List<string> { "time" };
            for (int i = 0; i < nnTrainInputs.Items.Count; i++) if (nnTrainInputs.GetItemChecked(i)) inputs.Add(((NnTrainColumnItem)nnTrainInputs.Items[i]).Name);
            if (inputs.Count == 1) { StationMessageBox.Show("请至少选择一个输入字段（时间 t 之外的字段）。字段列表来自勾选的数据集，收集数据后会自动出现。", this.Text); return; }
            var outputs = new List<string>();
            for (int i = 0; i < nnTrainOutputs.Items.Count; i++) if (nnTrainOutputs.GetItemChecked(i)) outputs.Add(((NnTrainColumnItem)nnTrainOutputs.Items[i]).Name);
            if (outputs.Count == 0) { StationMessageBox.Show("请至少选择一个输出字段。", this.Text); return; }
            // CreateDirectory does nothing when the directory already exists; a failure is logged
            // and stops the start.
            string dsDir = NnSessionDataDir; string outDir = s.Dir;
            try { Directory.CreateDirectory(outDir); } catch (Exception exDir) { StationDiagnostics.RecordException("神经网络操作", exDir); StationMessageBox.Show("无法创建模型目录：" + exDir.Message, this.Text); return; }
            var sb = new StringBuilder();
            sb.Append("--dataset-dir \"").Append(dsDir).Append('"');
            if (nnTrainSets.Items.Count > 0)
            {
                var files = new List<string>();
                // Each checked dataset's path is sent with its extension changed to .csv, e.g.
                // run1.json becomes run1.csv, and the paths are joined with semicolons.
                for (int i = 0; i < nnTrainSets.Items.Count; i++) if (nnTrainSets.GetItemChecked(i)) files.Add(Path.ChangeExtension(((NnDatasetItem)nnTrainSets.Items[i]).Path, ".csv"));
                if (files.Count > 0) sb.Append(" --files \"").Append(string.Join(";", files.ToArray())).Append('"');
            }
            // Input and output names are comma-joined and then passed through NnQuoteArg, so the
            // script receives each list as one argument.
            sb.Append(" --inputs ").Append(NnQuoteArg(string.Join(",", inputs.ToArray())));
            sb.Append(" --outputs ").Append(NnQuoteArg(string.Join(",", outputs.ToArray())));
            // The values of the constants added on this page ("name=value", comma-separated like
            // the inputs); the script fills their const_ columns in every dataset.
            if (nnExtraConsts.Count > 0) sb.Append(" --consts ").Append(NnQuoteArg(string.Join(",", nnExtraConsts.Select(kv => kv.Key + "=" + kv.Value.ToString("R", CultureInfo.InvariantCulture)).ToArray())));
            // The numeric options are formatted with the invariant culture so decimals use '.'
            // whatever the system locale is.
            sb.Append(" --epochs ").Append(((int)nnEpochs.Value).ToString(CultureInfo.InvariantCulture));
            sb.Append(" --layers ").Append(((int)nnLayers.Value).ToString(CultureInfo.InvariantCulture));
            sb.Append(" --width1 ").Append(((int)nnWidth1.Value).ToString(CultureInfo.InvariantCulture));
            sb.Append(" --width2 ").Append(((int)nnWidth2.Value).ToString(CultureInfo.InvariantCulture));
            sb.Append(" --width3 ").Append(((int)nnWidth3.Value).ToString(CultureInfo.InvariantCulture));
            sb.Append(" --lr ").Append(((double)nnLearningRate.Value).ToString("G", CultureInfo.InvariantCulture));
            sb.Append(" --wd ").Append(((double)nnWeightDecay.Value).ToString("G", CultureInfo.InvariantCulture));
            sb.Append(" --patience ").Append(((int)nnPatience.Value).ToString(CultureInfo.InvariantCulture));
            sb.Append(" --seed ").Append(((int)nnSeed.Value).ToString(CultureInfo.InvariantCulture));
            sb.Append(" --ensembles ").Append(((int)nnEnsembles.Value).ToString(CultureInfo.InvariantCulture));
            // Validation strategy index 2 selects k-fold mode; any other choice sends a validation
            // group count of at least 1.
            if (nnValStrategy.SelectedIndex == 2) sb.Append(" --kfold 1"); // 全IO随训折交叉
            else sb.Append(" --val-groups ").Append(Math.Max(1, (int)nnValGroups.Value).ToString(CultureInfo.InvariantCulture));
            // The time range is sent when either bound is positive, so a min of 5 with a max of 0
            // is sent as "5:0".
            if (nnFilterTimeMin.Value > 0 || nnFilterTimeMax.Value > 0)
                sb.Append(" --time-range ").Append(((double)nnFilterTimeMin.Value).ToString("G",CultureInfo.InvariantCulture)).Append(':').Append(((double)nnFilterTimeMax.Value).ToString("G",CultureInfo.InvariantCulture));
            if (nnFilterSigma.Value > 0) sb.Append(" --outlier-sigma ").Append(((double)nnFilterSigma.Value).ToString("G",CultureInfo.InvariantCulture));
            sb.Append(" --model \"").Append(Path.Combine(outDir, "model.json")).Append('"');
            sb.Append(" --metrics \"").Append(Path.Combine(outDir, "metrics.json")).Append('"');
            string script = RuntimeComponentPath("nn_training", "nn_training.py");
            if (!File.Exists(script)) { StationMessageBox.Show("缺少训练脚本：" + script, this.Text); return; }
            // Used as the divisor for the progress percentage; the floor of 1 avoids division by
            // zero.
            int maxEpochs = Math.Max(1, (int)nnEpochs.Value);
            s.State = "训练中";
            s.Progress = 0;
            s.Interrupted = false;
            // Splitting the argument string on "--" puts each option on its own space-separated
            // chunk in the log header.
            s.LogText = "正在启动训练…\r\n\r\n输入：" + string.Join(", ", inputs.ToArray()) + "\r\n输出：" + string.Join(", ", outputs.ToArray()) + "\r\n参数：" + string.Join(" ", sb.ToString().Split(new[] { "--" }, StringSplitOptions.None)) + "\r\n\r\n";
            if (nnTrainOutput != null && !nnTrainOutput.IsDisposed) nnTrainOutput.Text = s.LogText;
            if (nnTrainingState != null) { nnTrainingState.ForeColor = Color.Lime; nnTrainingState.Text = "● 训练中…（后台进行，界面可继续操作）"; }
            nnTrainButton.Enabled = false;
            if (nnInterruptButton != null) nnInterruptButton.Enabled = true;
            if (nnProgressBar != null) nnProgressBar.Value = 0;
            NnRefreshSessions();
            NnSessionInfo captured = s;
            // RunPythonAsync takes the script, the arguments, the output box, a completion
            // callback given a success flag, and a per-line callback used for progress parsing.
            Process proc = RunPythonAsync(script, sb.ToString(), nnTrainOutput, delegate(bool ok)
            {
                // Clearing the process lets a new training start and makes NnInterruptTrain do
                // nothing for this session.
                captured.TrainProcess = null;
                // Interrupted is checked first, so a killed run is reported as interrupted rather
                // than failed.
                captured.State = captured.Interrupted ? "已中断" : (ok ? "训练完成" : "训练失败");
                if (ok) captured.Progress = 100;
                // HasModel depends only on model.json existing, so an interrupted run that saved
                // its progress still counts as having a model.
                captured.HasModel = File.Exists(Path.Combine(captured.Dir, "model.json"));
                captured.LogText = (nnTrainOutput != null && !nnTrainOutput.IsDisposed) ? nnTrainOutput.Text : captured.LogText;
                // 训练失败自动弹出明确诊断，避免与“成功”一样低调
                if (!ok && !captured.Interrupted)
                {
                    string log = captured.LogText;
                    string tail = "";
                    if (!string.IsNullOrEmpty(log))
                    {
                        // Keeps the last six log lines and drops the blank ones for the dialog.
                        string[] lines = log.Replace("\r", "").Split('\n');
                        for (int i = Math.Max(0, lines.Length - 6); i < lines.Length; i++)
                            if (lines[i].Trim().Length > 0) tail += lines[i].Trim() + "\r\n";
                    }
                    // 常见原因提示
                    string hint = "";
                    // The first key in list order that appears in the log becomes the hint; a log
                    // containing both "缺少列" and "训练失败" gets "训练失败".
                    string[] keys = new string[] { "训练失败", "缺少列", "没有可用的数据集", "已自动跳过", "时间筛选后数据不足", "有效相邻时刻对", "数据行过少" };
                    for (int i = 0; i < keys.Length; i++)
                    {
                        string k = keys[i];
                        if (log.IndexOf(k, StringComparison.Ordinal) >= 0) { hint = k; break; }
                    }
                    StationMessageBox.Show("训练失败。可能原因：" + (hint.Length > 0 ? "（日志包含：" + hint + "）" : "见日志尾部。") + "\r\n\r\n常见原因：\r\n1. 该模型全部数据集无效（收集太短/缺列/时间筛选后不足）——请检查日志中的[警告]\r\n2. 各组数据收集时的输入/输出勾选不一致——缺列组会被跳过，若全部被跳过则无数据可训\r\n3. 数据全为恒值或异常\r\n\r\n日志尾部：\r\n" + tail, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                // The shared buttons, bar, status and log box are updated only if this session is
                // still the current one; otherwise only the session object and the lists are
                // refreshed.
                if (captured == nnCurrentSession)
                {
                    if (nnTrainButton != null) nnTrainButton.Enabled = true;
                    if (nnInterruptButton != null) nnInterruptButton.Enabled = false;
                    if (nnProgressBar != null) nnProgressBar.Value = (int)Math.Min(100, captured.Progress);
                    if (nnTrainingState != null) { nnTrainingState.ForeColor = captured.Interrupted ? Color.FromArgb(242, 172, 70) : (ok ? Color.White : Color.FromArgb(242, 108, 108)); nnTrainingState.Text = captured.Interrupted ? "训练已中断（模型已保存当前进度，可打包用于推理）" : (ok ? "训练完成：模型已保存，可在“模型推理”中加载" : "训练失败，详见日志。"); }
                    if (nnTrainOutput != null && !nnTrainOutput.IsDisposed) AppendPythonOutput(nnTrainOutput, "\r\n" + (captured.Interrupted ? "训练已中断。" : (ok ? "训练完成。" : "训练失败。")) + "\r\n");
                }
                NnRefreshSessions();
                // The model list is refreshed only when model.json exists, so failed runs without
                // a model leave the dropdown as it is.
                if (captured.HasModel) NnRefreshModels();
            }, delegate(string line)
            {
                // Parses lines such as "epoch=12 loss=0.1". With 200 epochs this gives 6%.
                // Progress is capped at 99 so only completion sets 100, and non-numeric or
                // non-positive epochs are ignored.
                int ep = line.IndexOf("epoch=", StringComparison.Ordinal);
                if (ep < 0) return;
                string arg = line.Substring(ep + 6);
                int sp = arg.IndexOf(' ');
                if (sp < 0) sp = arg.Length;
                int epochVal;
                if (!int.TryParse(arg.Substring(0, sp), out epochVal) || epochVal <= 0) return;
                double pct = Math.Min(99, epochVal * 100.0 / maxEpochs);
                captured.Progress = pct;
                try
                {
                    // BeginInvoke needs a created handle: the form's, since the hidden bar never
                    // gets one. The post goes through the UI thread's message queue.
                    if (nnProgressBar != null && !nnProgressBar.IsDisposed && IsHandleCreated)
                    {
                        BeginInvoke((MethodInvoker)(() =>
                        {
                            // The post can run after the bar has been disposed, so disposal is
                            // checked again on the UI thread.
                            if (nnProgressBar.IsDisposed) return;
                            // The bar follows only the current session, while each session's
                            // Progress value is kept anyway for the session list.
                            if (captured == nnCurrentSession) nnProgressBar.Value = (int)Math.Min(100, pct);
                            NnRefreshSessions();
                        }));
                    }
                }
                catch { }
            });
            // The process is stored so NnInterruptTrain can kill it and so NnTrain refuses a
            // second start while it runs.
            if (proc != null) s.TrainProcess = proc;
        }
        /// <summary>
        /// Sets Interrupted before killing the process so the completion callback reports the run
        /// as interrupted. Kill exceptions, for example from a process that already exited, are
        /// ignored. The status text stays "interrupting" until that callback replaces it.
        /// </summary>
        private void NnInterruptTrain(object sender, EventArgs e)
        {
            NnSessionInfo s = nnCurrentSession;
            if (s == null || s.TrainProcess == null) return;
            s.Interrupted = true;
            try { s.TrainProcess.Kill(); } catch { }
            if (nnTrainingState != null) { nnTrainingState.ForeColor = Color.FromArgb(242, 172, 70); nnTrainingState.Text = "正在中断训练…"; }
        }

        // 模型下拉框列出模型目录中所有含 model.json 的模型
        private void NnRefreshModels()
        {
            if (nnModelBox == null || nnModelBox.IsDisposed) return;
            nnModelBox.Items.Clear();
            if (!Directory.Exists(NnModelDir)) return;
            // Folders are listed in reverse default string order and skipped unless they contain
            // model.json. The label is the name from session.json when present; a read or parse
            // failure keeps the folder name. The first entry is selected.
            foreach (string d in Directory.GetDirectories(NnModelDir).OrderByDescending(x => x))
            {
                if (!File.Exists(Path.Combine(d, "model.json"))) continue;
                string label = Path.GetFileName(d);
                string meta = Path.Combine(d, "session.json");
                if (File.Exists(meta))
                    try { var m = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(meta)); if (m.ContainsKey("name")) label = Convert.ToString(m["name"]); } catch { }
                nnModelBox.Items.Add(new NnModelItem { Path = d, Text = label });
            }
            if (nnModelBox.Items.Count > 0) nnModelBox.SelectedIndex = 0;
        }
        #endregion
    }
}
