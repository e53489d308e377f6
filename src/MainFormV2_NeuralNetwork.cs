/*
 * Manages neural-network model sessions for the ground station form. It creates a session folder
 * and a session.json file, marks a session as packed, and switches the current session. On each
 * switch it saves the outgoing session's collection settings and restores the new one's. It also
 * builds and lays out the data-collection tab. The shared state is nnSessions, nnCurrentSession
 * and nnCollectConsts. The nnRestoringConfig flag stops control events from writing back into the
 * session while NnSelectSession loads that session's values into the controls.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace WaterRocketGroundStation
{
    public partial class MainFormV2
    {
        /// <summary>
        /// Creates a new session folder under NnModelDir with a 数据集 subfolder and a session.json
        /// whose status is "collecting". It then adds the session to nnSessions, makes it current
        /// and selects it in the UI.
        /// </summary>
        private void NnStartNewModel(object sender, EventArgs e)
        {
            string modelName = "";
            // The default name is 模型_ plus a timestamp in yyyyMMdd_HHmmss form, so it holds only
            // digits and one underscore after the prefix.
            if (modelName.Length == 0) modelName = "模型_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
            // Removes colons, both slashes, commas, quotes and line breaks, so the name is a
            // single folder-name component.
            modelName = modelName.Replace(":", "").Replace("/", "").Replace("\\", "")
                .Replace(",", "").Replace("\"", "").Replace("\r", "").Replace("\n", "");
            string dir = Path.Combine(NnModelDir, modelName);
            // If the folder exists, suffixes _2, _3 and so on are tried until a free one is found.
            // For example, 模型_A taken and 模型_A_2 taken gives 模型_A_3. The session Name is read back
            // from the chosen folder, so it includes any suffix.
            int guard = 2;
            while (Directory.Exists(dir))
            {
                dir = Path.Combine(NnModelDir, modelName + "_" + guard);
                guard++;
            }
            try
            {
                // Creates the session folder and its 数据集 subfolder in one call.
                Directory.CreateDirectory(Path.Combine(dir, "数据集"));
                NnSessionInfo s = new NnSessionInfo { Dir = dir, Name = Path.GetFileName(dir), State = "未训练" };
                Dictionary<string, object> o = new Dictionary<string, object>();
                o["format"] = "nn_session_v1";
                o["name"] = s.Name;
                o["status"] = "collecting";
                o["created"] = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
                // UTF8Encoding(false) writes the JSON without a byte-order mark.
                File.WriteAllText(Path.Combine(dir, "session.json"), new JavaScriptSerializer().Serialize(o), new System.Text.UTF8Encoding(false));
                // The session is added to the list before NnSynchronizeSessions runs, so the
                // refreshed list can include it.
                nnSessions.Add(s);
                nnCurrentSession = s;
                NnSynchronizeSessions(true);
                NnSelectSession(s);
                ShowSuccessNotice("已新开模型：" + s.Name + "。可继续新开其他模型并行收集与后台训练；推理共用模型列表。");
            }
            catch (Exception ex)
            {
                // On any failure the session is not added to nnSessions and the error is logged
                // and shown.
                StationDiagnostics.RecordException("神经网络操作", ex);
                StationMessageBox.Show("创建模型失败：" + ex.Message, Text);
            }
        }

        /// <summary>
        /// Packing is refused while the current session is collecting or has a training process
        /// running. The user confirms or edits the name in a dialog, and Cancel returns before
        /// anything changes. Then session.json is rewritten with status "completed" and a dataset
        /// count, and the session state is mapped to a packed label.
        /// </summary>
        private void NnPackModel(object sender, EventArgs e)
        {
            NnSessionInfo s = nnCurrentSession;
            if (s == null) { StationMessageBox.Show("请先点击“新开模型”。", Text); return; }
            if (s.Collecting)
            {
                StationMessageBox.Show("请先停止当前数据收集，再打包模型。", Text);
                return;
            }
            if (s.TrainProcess != null)
            {
                StationMessageBox.Show("该模型正在后台训练中，请先点击“中断训练”再打包。", Text);
                return;
            }
            TextBox nb, fill;
            using (Form n = NnCreateInputDialog("输入模型名", s.Name, false, out nb, out fill))
            {
                if (n.ShowDialog(this) != DialogResult.OK) return;
                s.Name = nb.Text.Trim();
            }
            // Only checks whether trained weights exist; the result changes nothing but the
            // wording of the final notice.
            bool hasWeights = File.Exists(Path.Combine(s.Dir, "model.json"));
            try
            {
                Dictionary<string, object> o = new Dictionary<string, object>();
                o["format"] = "nn_session_v1";
                o["name"] = s.Name;
                o["status"] = "completed";
                o["created"] = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
                o["packed"] = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
                // Counts the .csv files in the session data folder, or 0 when the folder does not
                // exist.
                o["dataset_count"] = Directory.Exists(NnSessionDataDir)
                    ? Directory.GetFiles(NnSessionDataDir, "*.csv").Length
                    : 0;
                File.WriteAllText(NnSessionJson, new JavaScriptSerializer().Serialize(o), new System.Text.UTF8Encoding(false));
            }
            catch (Exception ex) { StationDiagnostics.RecordException("神经网络操作", ex); StationMessageBox.Show("打包失败：" + ex.Message, Text); return; }
            // Reached only when the JSON write succeeded, because the catch above returns.
            s.Packed = true;
            // State mapping: 训练完成 becomes 已打包, 已中断 becomes 已打包（中断）, and every other state becomes
            // 已打包（未训练）.
            if (s.State == "训练完成") s.State = "已打包";
            else if (s.State == "已中断") s.State = "已打包（中断）";
            else s.State = "已打包（未训练）";
            NnRefreshSessions();
            NnRefreshModels();
            ShowSuccessNotice("模型已打包：" + s.Name + (hasWeights ? "（含训练好的模型，可在“模型推理”中选择加载）" : "（无训练模型，仅有数据集）"));
        }

        private void NnDeleteSession(object sender, EventArgs e)
        {
            // Copies the selected items into a list before passing them, so the deletion works on
            // a snapshot rather than on the live selection.
            NnDeleteSessions(nnSessionList.SelectedItems.Cast<NnSessionInfo>().ToList(), false);
        }

        // ── 会话数据集管理 ──────────────────────────────────────────
        private void NnRefreshSessions()
        {
            NnSynchronizeSessions(false);
            // The label above the tabs shows the current model's state and training percent.
            NnUpdateSessionLabel();
        }

        /// <summary>输入/输出列表变动 → 延后保存。用 BeginInvoke 把保存挪到事件返回后，
        /// 不在 ItemCheck 未完成时重排列表。</summary>
        private void NnQueueCollectConfig()
        {
            // Skips the save while NnSelectSession is restoring checks, when a save is already
            // pending (so several ItemCheck events collapse into one), or before the window handle
            // exists, because BeginInvoke needs a handle.
            if (nnRestoringConfig || nnCollectConfigQueued || !IsHandleCreated) return;
            nnCollectConfigQueued = true;
            BeginInvoke((MethodInvoker)delegate
            {
                // The pending flag is cleared first so that a change made during the save can
                // queue another one.
                nnCollectConfigQueued = false;
                // ItemCheck is raised before the checked state changes, so deferring the save lets
                // GetItemChecked return the new state.
                if (!formClosing) NnSaveCollectConfig();
            });
        }

        /// <summary>把当前收集页（输入/输出/采样频率/数据集名/自定义变量）写回当前会话。</summary>
        private void NnSaveCollectConfig()
        {
            // Copies the collection page into the current session. Each control is null-checked
            // because this is wired to events during tab construction, when some controls do not
            // exist yet.
            if (nnRestoringConfig || nnCurrentSession == null) return;
            NnSessionInfo s = nnCurrentSession;
            // The selections are rebuilt from the checked items' Name values, so unchecked or
            // removed columns drop out of the session.
            s.InputSel.Clear();
            s.OutputSel.Clear();
            if (nnInputList != null)
                for (int i = 0; i < nnInputList.Items.Count; i++)
                    if (nnInputList.GetItemChecked(i)) s.InputSel.Add(((NnTrainColumnItem)nnInputList.Items[i]).Name);
            if (nnOutputList != null)
                for (int i = 0; i < nnOutputList.Items.Count; i++)
                    if (nnOutputList.GetItemChecked(i)) s.OutputSel.Add(((NnTrainColumnItem)nnOutputList.Items[i]).Name);
            // Replaces the session's custom constants with a copy of the page's list, not a shared
            // reference.
            s.CustomConsts.Clear();
            s.CustomConsts.AddRange(nnCollectConsts);
            if (nnHzBox != null) s.CollectHz = (double)nnHzBox.Value;
            if (nnDatasetNameBox != null) s.DatasetName = nnDatasetNameBox.Text;
        }

        /// <summary>选中某会话：刷新数据集/训练区，并把收集页参数装载成该会话自己的。</summary>
        private void NnSelectSession(NnSessionInfo session)
        {
            // The outgoing session's page settings are saved before the switch; otherwise its
            // selections would be lost when the controls are reloaded below.
            if (nnCurrentSession != null && nnCurrentSession != session)
                NnSaveCollectConfig();
            nnCurrentSession = session;
            NnUpdateSessionLabel();
            NnRefreshDatasetList();
            NnRefreshTrainSummary();
            NnRefreshTrainSets();
            NnPopulateTrainColumns();
            if (nnTrainOutput != null && !nnTrainOutput.IsDisposed)
                nnTrainOutput.Text = session != null && session.LogText.Length > 0 ? session.LogText : "训练日志显示在这里。";
            // Train is enabled only when no training process is running, and Interrupt only when
            // one is.
            if (nnTrainButton != null) nnTrainButton.Enabled = session == null || session.TrainProcess == null;
            if (nnInterruptButton != null) nnInterruptButton.Enabled = session != null && session.TrainProcess != null;
            // Progress is clamped to 100 before the int cast; for example, 100.4 becomes 100.
            if (nnProgressBar != null) nnProgressBar.Value = session == null ? 0 : (int)Math.Min(100, session.Progress);

            // 收集页参数 → 本会话
            nnRestoringConfig = true;
            // nnRestoringConfig was set just before this block, so the ItemCheck, TextChanged and
            // ValueChanged handlers neither save nor queue saves while values are loaded. The
            // finally block clears the flag even if loading throws.
            try
            {
                // The constants are loaded before the input list is rebuilt, so the session's own
                // const_ items exist when their check marks are applied.
                nnCollectConsts.Clear();
                if (session != null) nnCollectConsts.AddRange(session.CustomConsts);
                NnRefreshInputList();
                // Each item is checked only if its Name is in the session's saved set. With no
                // session, every item is unchecked.
                if (nnOutputList != null)
                    for (int i = 0; i < nnOutputList.Items.Count; i++)
                        nnOutputList.SetItemChecked(i, session != null && session.OutputSel.Contains(((NnTrainColumnItem)nnOutputList.Items[i]).Name));
                if (nnInputList != null)
                    for (int i = 0; i < nnInputList.Items.Count; i++)
                        nnInputList.SetItemChecked(i, session != null && session.InputSel.Contains(((NnTrainColumnItem)nnInputList.Items[i]).Name));
                if (nnHzBox != null)
                {
                    // Assigning a NumericUpDown value outside its Minimum/Maximum throws, and the
                    // exception is swallowed, so the box keeps its previous value. With no session
                    // the value is 20.
                    try { nnHzBox.Value = (decimal)(session == null ? 20.0 : session.CollectHz); } catch { }
                }
                if (nnDatasetNameBox != null) nnDatasetNameBox.Text = session == null ? "" : session.DatasetName;
            }
            finally { nnRestoringConfig = false; }
            if (nnCollectButton != null)
            {
                // While this session is collecting, the button reads 停止并保存, and every control that
                // defines the dataset is locked so the columns cannot change mid-recording.
                bool col = session != null && session.Collecting;
                nnCollectButton.Text = col ? "停止并保存" : "开始收集";
                SetButtonState(nnCollectButton, col ? "positive" : "normal");
                nnInputList.Enabled = nnOutputList.Enabled = nnDatasetNameBox.Enabled
                    = nnHzBox.Enabled = nnAddInputConst.Enabled = nnDelInputConst.Enabled = !col;
                if (nnStatus != null)
                {
                    // The status line shows how many frames this session has written so far.
                    if (col) { nnStatus.ForeColor = Color.Lime; nnStatus.Text = "● 正在收集… 已写 " + session.FramesWritten + " 帧"; }
                    else nnStatus.ForeColor = Color.White;
                }
            }
        }

        /// <summary>结束所有会话中正在进行的数据收集。</summary>
        private void NnStopAllCollections(bool quiet)
        {
            // Collecting sessions are gathered first and stopped afterwards, so the enumeration of
            // nnSessions ends before any stop call runs.
            List<NnSessionInfo> cols = new List<NnSessionInfo>();
            foreach (NnSessionInfo s in nnSessions) if (s.Collecting) cols.Add(s);
            foreach (NnSessionInfo s in cols) NnStopSessionCollection(s, quiet);
        }

        private void NnUpdateSessionLabel()
        {
            if (nnSessionLabel == null || nnSessionLabel.IsDisposed) return;
            if (nnCurrentSession == null)
            {
                nnSessionLabel.Text = "当前模型：未开始（请先点击“新开模型”）";
                return;
            }
            // The count is the number of .csv files in the current session's data folder.
            int n = Directory.Exists(NnSessionDataDir) ? Directory.GetFiles(NnSessionDataDir, "*.csv").Length : 0;
            // While training, the label shows the progress as a whole percent, truncated and
            // capped at 100; for example, 42.7 shows as 42%. In any other state it shows the state
            // text.
            string trainTag = nnCurrentSession.State == "训练中"
                ? "　● 训练中 " + (int)Math.Min(100, nnCurrentSession.Progress) + "%"
                : "　" + nnCurrentSession.State;
            nnSessionLabel.Text = "当前模型：" + nnCurrentSession.Name + "　|　数据集 " + n + " 组" + trainTag;
        }

        // ════════ 选项卡  数据收集（每模型独立数据集 & 自定义变量） ════════

        private void BuildNnCollectTab(TabPage page)
        {
            // Builds every control on the collection tab, wires the events that keep the current
            // session in sync, and installs a scrolling layout that reruns whenever the page size
            // or font heights change.
            nnInputList = new StationCheckedListBox { CheckOnClick = true, HorizontalScrollbar = true, Font = new Font("Microsoft YaHei UI", 12f) };
            nnOutputList = new StationCheckedListBox { CheckOnClick = true, HorizontalScrollbar = true, Font = new Font("Microsoft YaHei UI", 12f) };
            // Check changes go through the deferred queue, because they are reported before the
            // new state is applied.
            nnInputList.ItemCheck += (obj, itemArgs) => NnQueueCollectConfig();
            nnOutputList.ItemCheck += (obj, itemArgs) => NnQueueCollectConfig();
            NnRefreshInputList();

            nnDatasetNameBox = new TextBox { Text = "", Font = new Font("Microsoft YaHei UI", 12f) };
            // Text and rate changes are saved immediately, since their new value is already
            // present when the event fires.
            nnDatasetNameBox.TextChanged += (obj, itemArgs) => NnSaveCollectConfig();
            nnHzBox = D(20, 1, 500, 1, 0);
            nnHzBox.ValueChanged += (obj, itemArgs) => NnSaveCollectConfig();
            nnCollectButton = B("开始收集", NnStartCollection);
            nnStatus = L("未开始收集", 12f, Color.Silver);
            nnStatus.AutoSize = false;
            nnAddInputConst = B("＋ 添加自定义变量", (obj, itemArgs) =>
            {
                string name; double val;
                if (!NnAskCustomValue(out name, out val)) return;
                // Names must be unique among the custom variables, and a duplicate is rejected
                // before anything is added.
                if (nnCollectConsts.Any(kv => kv.Key == name)) { StationMessageBox.Show("该自定义变量已存在：" + name, Text); return; }
                nnCollectConsts.Add(new KeyValuePair<string, double>(name, val));
                // The input list is rebuilt so the new variable appears, and then the session is
                // saved so it keeps it.
                NnRefreshInputList();
                NnSaveCollectConfig();
                NnVariableNotice("已添加自定义变量：" + name + " = " + val);
            });
            SetButtonState(nnAddInputConst, "positive");
            nnDelInputConst = B("－ 删除选中自定义", (obj, itemArgs) =>
            {
                List<string> toRemove = new List<string>();
                for (int i = 0; i < nnInputList.Items.Count; i++)
                    if (nnInputList.GetItemChecked(i))
                    {
                        NnTrainColumnItem col = (NnTrainColumnItem)nnInputList.Items[i];
                        // Only checked items whose name starts with const_ are removed.
                        // Substring(6) strips that six-character prefix to get the key; for
                        // example, const_mass becomes mass. Other checked inputs are ignored.
                        if (col.Name.StartsWith("const_", StringComparison.Ordinal)) toRemove.Add(col.Name.Substring(6));
                    }
                if (toRemove.Count == 0) { StationMessageBox.Show("请先在输入列表中勾选要删除的自定义变量。", Text); return; }
                // Every constant whose key is among the collected names is removed.
                nnCollectConsts.RemoveAll(kv => toRemove.Contains(kv.Key));
                NnRefreshInputList();
                NnSaveCollectConfig();
                NnVariableNotice("已删除选中自定义变量。");
            });
            nnRefreshList = B("刷新列表", (obj, itemArgs) => { NnRefreshInputList(); NnRefreshDatasetList(); });
            nnRefreshParams = B("刷新参数列表", (obj, itemArgs) => NnRefreshInputList());
            nnDeleteDataset = B("删除选中数据集", NnDeleteDataset);
            nnImportCsv = B("导入 CSV 到共享库", (obj, itemArgs) => NnImportSharedCsv());
            nnShareDataset = B("发布到共享库", NnShareSelectedDataset);
            nnExportDataset = B("导出本地副本", NnExportSelectedDataset);
            nnDatasetActions = new FlowLayoutPanel { WrapContents = true, AutoScroll = false, Margin = Padding.Empty, Padding = Padding.Empty, BackColor = Color.Transparent };
            foreach (Button button in new[] { nnRefreshList, nnImportCsv, nnShareDataset, nnExportDataset, nnDeleteDataset })
            {
                // Button widths are 186 for import, 160 for delete and 146 for the others, all 46
                // high.
                button.Width = ReferenceEquals(button, nnImportCsv) ? 186 : ReferenceEquals(button, nnDeleteDataset) ? 160 : 146;
                button.Height = 46;
                button.Margin = new Padding(0, 0, 8, 8);
                nnDatasetActions.Controls.Add(button);
            }
            nnDatasetList = new StationListBox { HorizontalScrollbar = true, IntegralHeight = false, Font = new Font("Microsoft YaHei UI", 12f) };
            nnSharedDatasetList = new StationListBox { HorizontalScrollbar = true, IntegralHeight = false, Font = new Font("Microsoft YaHei UI", 12f) };
            // Selecting a dataset in either list switches the library tabs to that list's page:
            // index 0 for the current model, 1 for shared.
            nnDatasetList.SelectedIndexChanged += (obj, itemArgs) =>
            {
                if (nnDatasetList.SelectedIndex >= 0 && nnDatasetLibraryTabs != null)
                    nnDatasetLibraryTabs.SelectedIndex = 0;
                NnUpdateDatasetActions();
            };
            nnSharedDatasetList.SelectedIndexChanged += (obj, itemArgs) =>
            {
                if (nnSharedDatasetList.SelectedIndex >= 0 && nnDatasetLibraryTabs != null)
                    nnDatasetLibraryTabs.SelectedIndex = 1;
                NnUpdateDatasetActions();
            };
            nnDatasetSummary = L("训练数据集库", 11f, Color.White);
            nnDatasetSummary.AutoSize = false;
            nnDatasetSummary.Font = new Font("Microsoft YaHei UI", 11f, FontStyle.Bold);
            nnDatasetLibraryTabs = new ThemedTabControl { Font = new Font("Microsoft YaHei UI", 12f, FontStyle.Bold), ItemSize = new Size(150, 42), SizeMode = TabSizeMode.Fixed, DrawMode = TabDrawMode.OwnerDrawFixed };
            TabPage currentLibraryPage = new TabPage("当前模型库") { BackColor = bg, Padding = new Padding(8) };
            TabPage sharedLibraryPage = new TabPage("共享库") { BackColor = bg, Padding = new Padding(8) };
            nnCurrentLibraryPath = L("尚未开始模型", 11.5f, Color.FromArgb(145, 185, 210));
            nnCurrentLibraryPath.AutoSize = false;
            nnSharedLibraryPath = L(NnSharedDatasetDir, 11.5f, Color.FromArgb(145, 185, 210));
            nnSharedLibraryPath.AutoSize = false;
            Button openCurrentLibrary = B("打开当前库目录", (obj, itemArgs) => NnOpenDatasetDirectory(false));
            Button openSharedLibrary = B("打开共享库目录", (obj, itemArgs) => NnOpenDatasetDirectory(true));
            currentLibraryPage.Controls.Add(nnCurrentLibraryPath);
            currentLibraryPage.Controls.Add(openCurrentLibrary);
            currentLibraryPage.Controls.Add(nnDatasetList);
            sharedLibraryPage.Controls.Add(nnSharedLibraryPath);
            sharedLibraryPage.Controls.Add(openSharedLibrary);
            sharedLibraryPage.Controls.Add(nnSharedDatasetList);
            // The open-folder button is right-aligned, the path label takes the rest of the top
            // row, and the list fills below. For example, with a page width of 600, the button
            // sits at x=402, the label is 386 wide and the list is 584 wide. The Math.Max floors
            // keep sizes positive on tiny pages.
            MethodInvoker currentLibraryLayout = () =>
            {
                int pageWidth = currentLibraryPage.ClientSize.Width, pageHeight = currentLibraryPage.ClientSize.Height;
                openCurrentLibrary.SetBounds(Math.Max(8, pageWidth - 198), 6, 190, 46);
                nnCurrentLibraryPath.SetBounds(8, 8, Math.Max(80, pageWidth - 214), 42);
                nnDatasetList.SetBounds(8, 58, Math.Max(80, pageWidth - 16), Math.Max(60, pageHeight - 66));
            };
            MethodInvoker sharedLibraryLayout = () =>
            {
                int pageWidth = sharedLibraryPage.ClientSize.Width, pageHeight = sharedLibraryPage.ClientSize.Height;
                openSharedLibrary.SetBounds(Math.Max(8, pageWidth - 198), 6, 190, 46);
                nnSharedLibraryPath.SetBounds(8, 8, Math.Max(80, pageWidth - 214), 42);
                nnSharedDatasetList.SetBounds(8, 58, Math.Max(80, pageWidth - 16), Math.Max(60, pageHeight - 66));
            };
            currentLibraryPage.Resize += (obj, itemArgs) => currentLibraryLayout();
            sharedLibraryPage.Resize += (obj, itemArgs) => sharedLibraryLayout();
            nnDatasetLibraryTabs.TabPages.Add(currentLibraryPage);
            nnDatasetLibraryTabs.TabPages.Add(sharedLibraryPage);
            // The tab at index 0 is drawn in blue and the tab at index 1 in green.
            nnDatasetLibraryTabs.DrawItem += (sender, e) => DrawUnifiedTab(nnDatasetLibraryTabs, e,
                e.Index == 0 ? Color.FromArgb(18, 151, 194) : Color.FromArgb(31, 158, 111));
            nnDatasetLibraryTabs.SelectedIndexChanged += (obj, itemArgs) => NnUpdateDatasetActions();
            // Both library pages are laid out once now, because Resize may not fire before they
            // are first shown.
            currentLibraryLayout();
            sharedLibraryLayout();
            Label inCaption = Caption("输入参数（多选）");
            Label outCaption = Caption("输出参数（多选）");
            inCaption.AutoSize = outCaption.AutoSize = false;
            inCaption.TextAlign = outCaption.TextAlign = ContentAlignment.MiddleLeft;
            nnCollectDetectLabel = L("", 11.5f, Color.FromArgb(145, 185, 210));
            nnCollectDetectLabel.AutoSize = false;
            Label nameCaption = Caption("数据集名称");
            nameCaption.AutoSize = false;
            Label hzCaption = Caption("采样频率(Hz)，≤链路帧率才抽稀");
            hzCaption.AutoSize = false;
            page.Controls.Add(nnDatasetLibraryTabs);
            page.Controls.Add(nnDatasetSummary);
            page.Controls.Add(nnDatasetActions);
            page.Controls.Add(nnStatus);
            page.Controls.Add(nnCollectButton);
            page.Controls.Add(nnHzBox);
            page.Controls.Add(hzCaption);
            page.Controls.Add(nnDatasetNameBox);
            page.Controls.Add(nameCaption);
            page.Controls.Add(nnDelInputConst);
            page.Controls.Add(nnAddInputConst);
            page.Controls.Add(nnRefreshParams);
            page.Controls.Add(nnOutputList);
            page.Controls.Add(nnCollectDetectLabel);
            page.Controls.Add(outCaption);
            page.Controls.Add(nnInputList);
            page.Controls.Add(inCaption);
            FlowLayoutPanel inputSelection = NnSelectionBar(nnInputList, "NnCollectInputSelection");
            FlowLayoutPanel outputSelection = NnSelectionBar(nnOutputList, "NnCollectOutputSelection");
            page.Controls.Add(inputSelection);
            page.Controls.Add(outputSelection);
            // collectLayoutRunning blocks re-entry, since SetBounds inside the layout raises the
            // page's Layout event again. collectLayoutKey records the page size and font heights,
            // so the layout repeats only when one of them changes.
            bool collectLayoutRunning = false; string collectLayoutKey = null;
            MethodInvoker layout = () =>
            {
                if (collectLayoutRunning) return;
                string nextCollectLayoutKey = page.Size + ":" + inCaption.Font.Height + ":" + nnDatasetNameBox.Font.Height + ":" + nnRefreshParams.Font.Height;
                if (nextCollectLayoutKey == collectLayoutKey) return;
                // AutoScrollPosition reads as negative offsets, so they are negated here to get
                // the form that is assigned back in the finally block.
                Point collectScrollPosition = new Point(-page.AutoScrollPosition.X, -page.AutoScrollPosition.Y);
                collectLayoutRunning = true; page.SuspendLayout();
                try
                {
                    // 滚动版面不完全按显示窗口等比例压缩：父区域可滚动、浏览、伸展，并可增加日后不遮挡列表的操作区高度。
                    page.AutoScrollPosition = Point.Empty;
                    // The page is scrolled to the origin first, so bounds are computed in
                    // unscrolled coordinates. The width and height floors keep the layout usable
                    // in small windows.
                    int pageWidth = Math.Max(640, page.Width - 16), viewportHeight = Math.Max(300, page.ClientSize.Height - 8);
                    // The page has three equal columns: input, output, and the right-hand panel,
                    // which takes the remainder. For example, pageWidth 1000 gives pairWidth
                    // (1000-40)/3=320, rightLeft 15+2*330=675 and rightWidth 1000-675-15=310.
                    int pairWidth = (pageWidth - 40) / 3, rightLeft = 15 + 2 * (pairWidth + 10), rightWidth = pageWidth - rightLeft - 15;
                    int captionHeight = Math.Max(32, inCaption.Font.Height + 8);
                    int paramButtonsHeight = Math.Max(44, nnRefreshParams.Font.Height + 18); // 按钮随字号增长且保留额外呼吸间距。
                    // The two custom-variable buttons are stacked vertically when their readable
                    // widths plus the 8-pixel gap do not fit within one column.
                    bool stackParamButtons = ReadableButtonWidth(nnAddInputConst) + ReadableButtonWidth(nnDelInputConst) + 8 > pairWidth;
                    int paramButtonWidth = (pairWidth - 8) / 2, outputLeft = 15 + pairWidth + 10;
                    inCaption.SetBounds(15, 4, pairWidth, captionHeight);
                    outCaption.SetBounds(outputLeft, 4, pairWidth, captionHeight);
                    inputSelection.SetBounds(15, inCaption.Bottom + 6, pairWidth, 44);
                    outputSelection.SetBounds(outputLeft, outCaption.Bottom + 6, pairWidth, 44);
                    nnCollectDetectLabel.SetBounds(outputLeft, outputSelection.Bottom + 4, pairWidth, Math.Max(30, nnCollectDetectLabel.Font.Height + 6));
                    int inputTop = nnCollectDetectLabel.Bottom + 6;
                    int paramRows = stackParamButtons ? paramButtonsHeight * 2 + 6 : paramButtonsHeight;
                    // The lists stretch down to just above the parameter buttons, but never below
                    // 100 pixels tall; when the viewport is too short, the page scrolls instead.
                    int contentBottom = Math.Max(inputTop + 100, viewportHeight - paramRows - 20);
                    nnInputList.SetBounds(15, inputTop, pairWidth, contentBottom - inputTop); nnOutputList.SetBounds(outputLeft, inputTop, pairWidth, nnInputList.Height);
                    int paramTop = contentBottom + 8;
                    nnAddInputConst.SetBounds(15, paramTop, stackParamButtons ? pairWidth : paramButtonWidth, paramButtonsHeight);
                    nnDelInputConst.SetBounds(stackParamButtons ? 15 : 15 + paramButtonWidth + 8, stackParamButtons ? nnAddInputConst.Bottom + 6 : paramTop, stackParamButtons ? pairWidth : pairWidth - paramButtonWidth - 8, paramButtonsHeight);
                    nnRefreshParams.SetBounds(outputLeft, paramTop, pairWidth, paramButtonsHeight);
                    int rightHeight = Math.Max(32, nameCaption.Font.Height + 8);
                    nameCaption.SetBounds(rightLeft, 4, rightWidth, rightHeight);
                    nnDatasetNameBox.SetBounds(rightLeft, nameCaption.Bottom + 6, rightWidth, Math.Max(34, nnDatasetNameBox.PreferredHeight));
                    int hzTop = nnDatasetNameBox.Bottom + 10;
                    int hzInputWidth = Math.Max(110, nnHzBox.MinimumSize.Width);
                    hzCaption.SetBounds(rightLeft, hzTop, Math.Max(100, rightWidth - hzInputWidth - 10), Math.Max(44, hzCaption.Font.Height * 2 + 6));
                    nnHzBox.SetBounds(rightLeft + rightWidth - hzInputWidth, hzTop + 4, hzInputWidth, nnHzBox.PreferredHeight);
                    int startButtonTop = Math.Max(hzCaption.Bottom, nnHzBox.Bottom) + 8;
                    nnCollectButton.SetBounds(rightLeft, startButtonTop, rightWidth, 46);
                    nnStatus.SetBounds(rightLeft, nnCollectButton.Bottom + 8, rightWidth, 46);
                    nnDatasetSummary.SetBounds(rightLeft, nnStatus.Bottom + 8, rightWidth, Math.Max(28, nnDatasetSummary.Font.Height + 6));
                    int actionsHeight = FlowContentHeight(nnDatasetActions, rightWidth);
                    int actionsTop = nnDatasetSummary.Bottom + 8; // 操作面板位于数据集库下方，增字号后空间优先扩张数据集库。
                    int libraryTop = actionsTop;
                    // The action panel sits at the bottom of the viewport and the library tabs
                    // fill the space above it. The library keeps at least 140 pixels before the
                    // panel is pushed lower.
                    int actionBottom = Math.Max(libraryTop + 140, viewportHeight - actionsHeight - 12);
                    nnDatasetActions.SetBounds(rightLeft, actionBottom, rightWidth, actionsHeight);
                    nnDatasetLibraryTabs.SetBounds(rightLeft, libraryTop, rightWidth, Math.Max(100, actionBottom - libraryTop - 8));
                    // Each tab header takes half the control's width, with a minimum of 110.
                    nnDatasetLibraryTabs.ItemSize = new Size(Math.Max(110, (nnDatasetLibraryTabs.ClientSize.Width - 6) / 2), 42);
                    page.AutoScroll = true;
                    // The scroll height reaches the lower of the left-hand buttons and the
                    // right-hand actions, so nothing is cut off on short windows.
                    page.AutoScrollMinSize = new Size(0, Math.Max(nnDelInputConst.Bottom, nnDatasetActions.Bottom) + 12);
                    collectLayoutKey = nextCollectLayoutKey;
                }
                finally { page.ResumeLayout(false); page.AutoScrollPosition = collectScrollPosition; collectLayoutRunning = false; }
            };
            // Both Resize and Layout trigger the layout, and the key check makes repeated calls
            // cheap.
            page.Resize += (obj, itemArgs) => layout();
            page.Layout += (obj, itemArgs) => layout();
            layout();
            // Fills the current model's dataset list once the controls exist.
            NnRefreshDatasetList();
        }
    }
}
