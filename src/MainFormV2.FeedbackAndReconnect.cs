/*
 * Runs a scripted self-test of the form's interactive features and handles several pieces of UI
 * state: serial auto-reconnect, export and recording feedback, analysis imports paired with
 * videos, clicks on multi-plot titles, and validation of recorded data rows. Reconnect state is
 * held in reconnectScheduled, pendingReconnectPort, serialReconnectTimer and
 * receivedTelemetrySinceManualConnect. AutoReconnectPreferenceChanged sets that state up,
 * ConfirmEffectiveReconnect clears it once telemetry arrives, and CancelAutomaticReconnect tears
 * it down. Export and CSV failures are reported through SetExportFeedback and
 * SetRecordingFeedback, which marshal to the UI thread where needed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Media;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

namespace WaterRocketGroundStation
{
    public partial class MainFormV2 : StationForm
    {
        /// <summary>
        /// Returns true only if every assert passes and nothing throws. The report is written
        /// either way, one "name=condition" line per check, plus any exception text.
        /// </summary>
        internal bool V13613InteractionSelfTest(string directory)
        {
            Directory.CreateDirectory(directory); List<string> report = new List<string>(); bool valid = true;
            // Records each check in the report and clears valid on the first failure. Later checks
            // still run.
            Action<string, bool> assert = delegate(string name, bool condition) { report.Add(name + "=" + condition); if (!condition) valid = false; };
            // Fixes the client size so that the captured frames and the scroll offsets below have
            // a known layout.
            ShowNeuralTestWindow(Handle, 4); FinishPageTransitions(); ClientSize = new Size(1900, 1080);
            try {
            EnsurePage("数据波形"); ShowPage("数据波形", true); waveMode.SelectedIndex = 2; teeComparisonWaves.Clear();
            for (int i = 0; i < 3; i++) {
                TeeComparisonWave wave = new TeeComparisonWave { Name = "增量图 " + i };
                // Each of the three waves gets 10000 samples, with T running from 0 to 99.99 in
                // steps of 0.01 and a sine angle.
                for (int j = 0; j < 10000; j++) wave.Samples.Add(new Sample { T = j * 0.01, Angle = new[] { Math.Sin(j * 0.03) } });
                teeComparisonWaves.Add(wave);
            }
            RefreshMultiTeeFileList(0); RebuildMultiTeeChart(); waveChart.Refresh(); Application.DoEvents();
            // Keeps the first plot's series so that later checks can confirm by reference identity
            // that the chart reused it rather than rebuilding it.
            TeeComparisonWave first = teeComparisonWaves[0], last = teeComparisonWaves[2]; Series persistent = waveChart.Series.First(s => s.Name.EndsWith("_value_0"));
            // Scrolls the header plus two slots down so that the third plot is on screen before
            // the delete.
            waveChartViewport.AutoScrollPosition = new Point(0, waveChart.StackHeaderHeight + waveChart.StackSlotHeight * 2);
            waveChart.Refresh(); Application.DoEvents(); int afterIdlePaints = waveChart.PlotPaintCount(MultiAreaName(last));
            report.Add("beforeDelete=" + afterIdlePaints + ";view=" + last.ViewStart + "/" + last.ViewSpan);
            report.Add("stateBefore=" + waveChart.PlotState(MultiAreaName(last)));
            // After the middle plot is removed, the last plot moves up to slot 1, so the viewport
            // scrolls one slot less.
            RemoveMultiTeeAt(1); waveChartViewport.AutoScrollPosition = new Point(0, waveChart.StackHeaderHeight + waveChart.StackSlotHeight); waveChart.Refresh(); Application.DoEvents();
            report.Add("afterDelete=" + waveChart.PlotPaintCount(MultiAreaName(last)) + ";view=" + last.ViewStart + "/" + last.ViewSpan + ";seriesRetained=" + ReferenceEquals(persistent, waveChart.Series.First(s => s.Name.EndsWith("_value_0"))));
            report.Add("stateAfter=" + waveChart.PlotState(MultiAreaName(last)));
            // Passes only if the moved plot's paint count is unchanged and the same series object
            // is still in the chart.
            assert("deleteMiddleMovesRetainedPlotWithoutRenderingItAgain", waveChart.PlotPaintCount(MultiAreaName(last)) == afterIdlePaints && ReferenceEquals(persistent, waveChart.Series.First(s => s.Name.EndsWith("_value_0"))));
            // Resets the baseline so the append check measures only repaints caused by adding a
            // plot.
            afterIdlePaints = waveChart.PlotPaintCount(MultiAreaName(last));
            // The appended wave copies the first wave's sample list into a new list.
            teeComparisonWaves.Add(new TeeComparisonWave { Name = "新增图", Samples = new List<Sample>(first.Samples) }); RefreshMultiTeeFileList(2); RebuildMultiTeeChart(); waveChart.Refresh(); Application.DoEvents();
            assert("batchAppendRetainsExistingSeriesAndTiles", ReferenceEquals(persistent, waveChart.Series.First(s => s.Name.EndsWith("_value_0"))) && waveChart.PlotPaintCount(MultiAreaName(last)) == afterIdlePaints);
            CaptureValidationFrame(pages["数据波形"], Path.Combine(directory, "incremental-wave.png"));
            // After the first call every item must be checked. The second call must leave none
            // checked.
            EnsurePage("神经网络训练"); ShowPage("神经网络训练", true); FinishPageTransitions(); NnSelectParameters(nnInputList, true, false); Application.DoEvents(); bool collectionAll = nnInputList.CheckedItems.Count == nnInputList.Items.Count; NnSelectParameters(nnInputList, false, true); Application.DoEvents();
            assert("collectionAllInvertClearAndViewport", collectionAll && nnInputList.CheckedItems.Count == 0);
            NnSelectParameters(nnTrainInputs, true, false); NnSelectParameters(nnTrainInputs, false, false); Application.DoEvents(); assert("trainingAllAndClear", nnTrainInputs.CheckedItems.Count == 0 && AllControls(pages["神经网络训练"]).Any(c => c.Name == "NnTrainInputSelectionAll"));
            CaptureValidationFrame(pages["神经网络训练"], Path.Combine(directory, "selection-tools.png"));
            // Runs once per theme. On settings tab 2, each user-data name input must sit inside a
            // SettingsFieldPanel with at least 4 pixels of space above and below. Tabs 2 and 1 are
            // both captured.
            foreach (bool lightTheme in new[] { false, true }) { ApplyTheme(lightTheme); EnsurePage("程序设置"); ShowPage("程序设置", true); TabControl page = AllControls(pages["程序设置"]).OfType<TabControl>().First(t => t.Name == "SettingsCategories"); page.SelectedIndex = 2; FinishPageTransitions(); Application.DoEvents(); assert("allSixNameRowsKeepTextInsideBorder" + lightTheme, userDataNames.All(input => input.Parent is SettingsFieldPanel && input.Top >= 4 && input.Bottom <= input.Parent.ClientSize.Height - 4)); CaptureValidationFrame(pages["程序设置"], Path.Combine(directory, "userdata-" + lightTheme + ".png")); page.SelectedIndex = 1; FinishPageTransitions(); Application.DoEvents(); CaptureValidationFrame(pages["程序设置"], Path.Combine(directory, "alert-switches-" + lightTheme + ".png")); }

            string pairedTeePath = Path.Combine(directory, "paired.tee");
            string pairedVideoPath = Path.Combine(directory, "camera.avi");
            File.WriteAllText(pairedTeePath, "time,roll,pitch,yaw\n0,0,0,0\n10,1,2,3\n");
            File.WriteAllText(pairedVideoPath, "resolver fixture only, not an encoded camera sample");
            DateTime utcStart = DateTime.UtcNow;
            StationRecordingPairs pairs = new StationRecordingPairs();
            // The data file starts 3 seconds after the video's start time, so the manifest must
            // record an offset of exactly 3.
            pairs.Register(pairedTeePath, false, utcStart.AddSeconds(3), utcStart.AddSeconds(13));
            pairs.Register(pairedVideoPath, true, utcStart, utcStart.AddSeconds(15));
            // Waits up to 5 seconds for the background manifest write before reading it back.
            pairs.PendingWrite.Wait(5000);
            RecordingPairManifest pairedManifest = StationRecordingPairs.Read(pairedTeePath);
            assert("pairingUsesIndependentStartTimesAndRelativePaths", pairedManifest != null && pairedManifest.Videos.Count == 1 && pairedManifest.Videos[0].OffsetSeconds == 3 && StationRecordingPairs.ResolveVideo(pairedTeePath, pairedManifest.Videos[0]) == pairedVideoPath);
            // Appending changes the data file, so reading the manifest must now yield null.
            File.AppendAllText(pairedTeePath, "changed");
            assert("stalePairManifestIsRejected", StationRecordingPairs.Read(pairedTeePath) == null);
            string diagnosticPath = Path.Combine(directory, "diagnostics");
            // The diagnostics instance is disposed before the check, and the check then looks for
            // "IOException" in any .jsonl file in the folder.
            using (StationDiagnostics diagnostics = new StationDiagnostics(GroundStationVersion, diagnosticPath, false)) StationDiagnostics.RecordException("验证错误记录", new IOException("验证：保存目录不可写"));
            assert("localErrorFileContainsOperationAndException", Directory.GetFiles(diagnosticPath, "*.jsonl").Any(delegate(string file) { return File.ReadAllText(file, Encoding.UTF8).Contains("IOException"); }));
            } catch (Exception error) { valid = false; report.Add(error.ToString()); }
            report.Add("overall=" + valid);
            File.WriteAllLines(Path.Combine(directory, "v13613-interaction-self-test.txt"), report, Encoding.UTF8);
            return valid;
        }

        private void ConfirmEffectiveReconnect()
        {
            // Ignores stale calls after closing, after disposal, or when no reconnect is pending.
            if (formClosing || IsDisposed || !reconnectScheduled) return;
            // Re-posts itself to the UI thread. Failures of BeginInvoke are ignored.
            if (InvokeRequired) { try { BeginInvoke((MethodInvoker)ConfirmEffectiveReconnect); } catch { } return; }
            // Confirms only after telemetry has arrived since the manual connect and the port is
            // open. Otherwise the reconnect stays scheduled.
            if (!receivedTelemetrySinceManualConnect || !serial.IsOpen) return;
            // Clears the pending port and the flag and stops the timer, ending the reconnect
            // cycle.
            pendingReconnectPort = ""; reconnectScheduled = false; serialReconnectTimer.Stop();
            SetConnectionUi("● ANO 帧正常接收\n" + serial.PortName, ThemePalette.SuccessDark, "状态：自动重连完成，ANO 接收正常", "断开 " + serial.PortName, ThemePalette.SuccessDark);
            AppendCommunicationLog("自动重连完成：已恢复有效 ANO 遥测。");
        }

        private void ExportFailure(Exception exception)
        {
            // The exception is recorded first, then the same message is shown inline and in a
            // modal box.
            StationDiagnostics.RecordException("文件/导出失败", exception);
            string message = "导出失败，未完成的目标未替换：" + exception.Message;
            SetExportFeedback(message, true);
            StationMessageBox.Show(message, "导出失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        private void SetExportFeedback(string message, bool error)
        {
            // On the analysis page the message goes to the export status label, with a
            // theme-dependent success colour. On other pages it goes to the recording status.
            if (currentPageName == "数据分析") { analysisExportStatus.Text = message; analysisExportStatus.ForeColor = error ? Color.OrangeRed : (lightThemeActive ? Color.FromArgb(0, 113, 99) : ThemePalette.SuccessDark); shortcutToolTip.SetToolTip(analysisExportStatus, message); }
            else SetRecordingFeedback(message, error);
        }

        /// <summary>The data file whose samples are in teeAnalysis, paired with a video imported later.</summary>
        private string analysisDataPath = "";

        /// <summary>
        /// Imports either a telemetry file or an AVI video. A video imported next to loaded data,
        /// or data imported next to a loaded video, is saved as an imported pairing.
        /// </summary>
        private async void ImportAnalysis(object sender, EventArgs e)
        {
            using (OpenFileDialog dialog = new OpenFileDialog { Filter = "支持的遥测或视频(*.csv;*.json;*.bin;*.tee;*.avi)|*.csv;*.json;*.bin;*.tee;*.avi|CSV(*.csv)|*.csv|JSON(*.json)|*.json|BIN(*.bin)|*.bin|TEE 记录(*.tee)|*.tee|AVI 视频(*.avi)|*.avi|所有文件(*.*)|*.*" })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                // Captures the analysis page controls so that a failed load can put them back.
                ControlSnapshot controlSnapshot = CaptureControlSnapshot(pages["数据分析"]);
                string selectedFile = dialog.FileName;
                // The two flags are always opposite: video files set only restoreVideoManifest,
                // and all other files set only restoreTeeManifest.
                bool restoreTeeManifest = !StationRecordingPairs.IsVideo(selectedFile), restoreVideoManifest = StationRecordingPairs.IsVideo(selectedFile);
                try
                {
                    // LoadAnalysis runs on a pool thread inside a timed diagnostics scope. If it
                    // throws, the pairing steps below are skipped.
                    using (StationDiagnostics.Measure("文件/导入", 1)) await Task.Run(delegate { LoadAnalysis(selectedFile); });
                    // Only non-video files become analysisDataPath, so a later video import knows
                    // which data file to pair with.
                    if (restoreTeeManifest) analysisDataPath = selectedFile;
                    if (restoreTeeManifest && !string.IsNullOrEmpty(analysisVideoPath)) StationRecordingPairs.WriteImportedSelection(selectedFile, analysisVideoPath);
                    // A video is paired only when samples are already loaded, using the previously
                    // remembered data path.
                    if (restoreVideoManifest && teeAnalysis.Count > 0) StationRecordingPairs.WriteImportedSelection(analysisDataPath, selectedFile);
                }
                catch (Exception exception)
                {
                    StationDiagnostics.RecordException("文件/导入", exception);
                    // Puts the controls back as they were before the dialog, so the earlier data
                    // stays in view.
                    RestoreControlSnapshot(controlSnapshot);
                    StationMessageBox.Show("导入失败，已保留原数据：" + exception.Message, "导入失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        private void HandleMultiTeeTitle(string name)
        {
            // Handles a click on a multi-plot title or remove button, identified by control name.
            if (!IsMultiTeeMode || formClosing) return;
            const string removePrefix = "MultiTeeRemoveTitle_", titlePrefix = "MultiTeeTitle_";
            // For example, "MultiTeeRemoveTitle_abc" yields key "abc" and removes that plot, while
            // "MultiTeeTitle_abc" selects it for editing.
            string prefix = name.StartsWith(removePrefix, StringComparison.Ordinal) ? removePrefix : titlePrefix;
            // Names with neither prefix are ignored.
            if (!name.StartsWith(prefix, StringComparison.Ordinal)) return;
            string key = name.Substring(prefix.Length); int index = teeComparisonWaves.FindIndex(item => item.ChartKey == key);
            // A key that no longer matches any wave is ignored.
            if (index < 0) return;
            if (prefix == removePrefix) { using (StationDiagnostics.Measure("绘图/删除单图", 0)) RemoveMultiTeeAt(index); }
            else SelectMultiTeeForEditing(index);
        }

        /// <summary>
        /// Throws InvalidDataException for a bad row. time, roll, pitch and yaw are column indexes
        /// into values. parsed holds the samples accepted so far and is used for the ordering
        /// check.
        /// </summary>
        private static void ValidateRecordedRow(string file, int line, string[] headers, string[] values, int time, int roll, int pitch, int yaw, List<Sample> parsed)
        {
            foreach (int index in new[] { time, roll, pitch, yaw })
            {
                double value;
                // The four required columns must be present and parse as finite invariant-culture
                // numbers. A missing column, NaN or infinity all fail.
                if (index >= values.Length || !double.TryParse(values[index], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value) || double.IsNaN(value) || double.IsInfinity(value)) throw new InvalidDataException(Path.GetFileName(file) + " 第 " + line + " 行：" + headers[index] + " 必须是有限数字。原数据未替换。");
                // Time may repeat but must not go backwards. For example, 9.5 after a sample at 10
                // throws.
                if (index == time && parsed.Count > 0 && value < parsed[parsed.Count - 1].T) throw new InvalidDataException(Path.GetFileName(file) + " 第 " + line + " 行：time 倒退。原数据未替换。");
            }
            // Other columns may be blank, NaN or NULL. Any other text must parse, and infinity is
            // rejected. Values beyond the header count are not checked.
            for (int i = 0; i < Math.Min(values.Length, headers.Length); i++)
            {
                string text = values[i].Trim(); if (text.Length == 0 || text.Equals("NaN", StringComparison.OrdinalIgnoreCase) || text.Equals("NULL", StringComparison.OrdinalIgnoreCase)) continue;
                // The invalid text is cut to 48 characters in the message.
                double numeric; if (!double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out numeric) || double.IsInfinity(numeric)) throw new InvalidDataException(Path.GetFileName(file) + " 第 " + line + " 行：" + headers[i] + " 数值无效（" + text.Substring(0, Math.Min(48, text.Length)) + "）。原数据未替换。");
            }
        }

        private async void AutoReconnectPreferenceChanged(object sender, EventArgs e)
        {
            // The checkbox is read before the guard, but mode and closing still stop any change.
            bool enabled = checkBox6.Checked;
            if (IsMultiTeeMode || formClosing) return;
            if (enabled)
            {
                // Enabling does nothing if a reconnect is already pending or telemetry has already
                // been received.
                if (reconnectScheduled || receivedTelemetrySinceManualConnect) return;
                // Records the start time and closes the open port. Errors from either step are
                // ignored.
                if (serial.IsOpen) { try { StationRecordingPairs.SaveStart(DateTime.Now, serial.PortName); serial.Close(); } catch { } }
                // The pending port is taken from serial.PortName, which keeps its value after
                // Close.
                reconnectScheduled = true; pendingReconnectPort = serial.PortName;
                SetConnectionUi("● 等待有效 ANO 数据帧\n" + pendingReconnectPort, Color.Orange, "状态：正在重连，需完整 ANO 帧确认", "连接中…", Color.Orange);
                // The cycle ends when ConfirmEffectiveReconnect stops this timer, or when
                // reconnect is switched off.
                serialReconnectTimer.Start();
                return;
            }
            // Switching off cancels any pending reconnect and closes the port before the UI shows
            // disconnected.
            await CancelAutomaticReconnect();
            reconnectScheduled = false; pendingReconnectPort = "";
            SetConnectionUi("未连接", ThemePalette.Muted, "状态：未连接", "连接 " + selectedPort.SelectedItem, ThemePalette.Muted);
            AppendCommunicationLog("用户关闭自动串口断线重连。");
        }

        private async Task CancelAutomaticReconnect()
        {
            // The timer is stopped and the state cleared before the close, so nothing still treats
            // the reconnect as pending while the port shuts.
            serialReconnectTimer.Stop();
            reconnectScheduled = false; pendingReconnectPort = "";
            // With the port already closed there is nothing to await.
            if (!serial.IsOpen) return;
            // The close runs through RunSerialOperation. A failure is shown in the status text
            // instead of being rethrown.
            try { await RunSerialOperation(delegate { serial.Close(); }); SetConnectionState(false, false); }
            catch (Exception exception) { SetConnectionUi("已断开", ThemePalette.Neutral, "状态：关闭重连时失败 " + exception.Message, "连接 " + serial.PortName, ThemePalette.Muted); }
        }

        private void SetRecordingFeedback(string message, bool error = false)
        {
            if ((formClosing || IsDisposed)) return;
            // Calls from other threads are re-posted to the UI thread, and a BeginInvoke failure
            // is ignored.
            if (InvokeRequired) { try { MethodInvoker update = delegate { SetRecordingFeedback(message, error); }; BeginInvoke(update); } catch { } return; }
            recordingStatus.Text = message; recordingStatus.ForeColor = error ? Color.OrangeRed : (lightThemeActive ? Color.FromArgb(0, 113, 99) : ThemePalette.SuccessDark);
            // The message also goes to the accessible description and the tooltip, so long text
            // can still be read.
            recordingStatus.AccessibleDescription = message; shortcutToolTip.SetToolTip(recordingStatus, message);
        }

        private void HandleCsvRecordingFailure(Exception error)
        {
            // Under csvLock, recording is switched off and the writer detached, so no other writer
            // path can use it afterwards.
            lock (csvLock)
            {
                csvRecording = false; StreamWriter writer = csvWriter; csvWriter = null;
                // The writer is disposed here only when csvRecorder is null, and dispose errors
                // are ignored.
                if (csvRecorder == null && writer != null) { try { writer.Dispose(); } catch { } }
            }
            StationDiagnostics.RecordException("文件/持续CSV记录", error);
            // The failure text is kept in csvRecordingFailure, and the status says that the
            // already written part is kept.
            csvRecordingFailure = error.Message; SetRecordingFeedback("CSV 记录已停止，文件可能未写完；保留已写部分：" + error.Message, true);
            if (formClosing || IsDisposed) return;
            MethodInvoker update = delegate { csvRecordButton.Text = "开始实时 CSV 记录"; SetButtonState(csvRecordButton, "danger"); };
            // The button reset runs on the UI thread, directly or through BeginInvoke.
            if (InvokeRequired) { try { BeginInvoke(update); } catch { } } else update();
        }
    }
}
