/*
 * Event handlers and helpers for the main station form. Resize and timer handlers debounce layout,
 * give the current page a minimum size, and queue view warmup. The closing handler cancels the
 * first close, saves settings, releases telemetry and the serial port, then closes again. A group
 * of small static predicates tests series, points, buttons, rows and labels by name, value or
 * font. The model inference section works in a fixed order: selecting a model rebuilds the input
 * rows and chart series, then single-point prediction and trace drawing read those rows and run
 * the loaded model in either direct or incremental mode.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

namespace WaterRocketGroundStation
{
    public partial class MainFormV2 : StationForm
    {
        void ScrollWaveChartBelowMultiImport()
        {
            // The vertical scroll offset is the button's bottom edge, floored at 0, so the
            // viewport's top edge lands just below the multi-import button.
            waveChartViewport.AutoScrollPosition = new Point(
                0,
                Math.Max(0, waveMultiImportButton.Bottom)
            );
        }

        static bool IsUserWaveSeries(Series x)
        {
            // Series whose names begin with two underscores or with "MultiTeeSeries" are treated
            // as internal and excluded; every other name counts as a user series.
            return !x.Name.StartsWith("__") && !x.Name.StartsWith("MultiTeeSeries", StringComparison.Ordinal);
        }

        bool IsWaveCompareCurveChecked(int i)
        {
            return waveCompareCurves.GetItemChecked(i);
        }

        static bool IsTabPageHidden(TabPage t)
        {
            return !t.Visible;
        }

        static bool HasOpaqueBackground(Label l)
        {
            // Only a fully opaque back color (alpha 255) counts; a partly transparent color fails
            // even if its alpha is 254.
            return l.BackColor.A == 255;
        }

        static Keys ShortcutKeyFor(IntPtr h)
        {
            return Keys.E;
        }

        bool IsNonIntegerBoardParameter(DataGridViewRow r)
        {
            return !BoardParameterIsInteger(r);
        }

        static string BoardParameterName(DataGridViewRow r)
        {
            // Convert.ToString turns a null cell value into an empty string rather than throwing.
            return Convert.ToString(r.Cells["Parameter"].Value);
        }

        static bool IsBatchColorSelectAllButton(Button b)
        {
            return b.Name == "BatchColorSelectAll";
        }

        static bool IsBoardRowIncluded(DataGridViewRow r)
        {
            // Convert.ToBoolean reads a null cell value as false, so a row with an unset Include
            // cell is treated as excluded.
            return Convert.ToBoolean(r.Cells["Include"].Value);
        }

        static bool IsBatchColorSelectNoneButton(Button b)
        {
            return b.Name == "BatchColorSelectNone";
        }

        static bool IsApplyBatchColorButton(Button b)
        {
            return b.Name == "ApplyBatchParameterColor";
        }

        static bool IsResetBatchColorButton(Button b)
        {
            return b.Name == "ResetBatchParameterColor";
        }

        static bool IsSelectStorageLocationButton(Button b)
        {
            return b.Name == "SelectStorageLocationButton";
        }

        static bool IsPointAt800(DataPoint p)
        {
            return p.YValues[0] == 800;
        }

        static bool IsPointAtMinus700(DataPoint p)
        {
            return p.YValues[0] == -700;
        }

        static bool IsPointAt900(DataPoint p)
        {
            return p.YValues[0] == 900;
        }

        bool IsProbeSampleUpdated(Sample sample)
        {
            // The time test is an inclusive window around 12.346, which allows for floating-point
            // error. The sample also has to report channel 3 as updated.
            return sample.T >= 12.345 && sample.T <= 12.347 && WaveChannelUpdated(sample, 3);
        }

        static bool IsProbePoint(DataPoint point)
        {
            // The X value is matched with the same inclusive window as the sample check, not by
            // exact equality.
            return point.XValue >= 12.345 && point.XValue <= 12.347;
        }

        static bool IsLeadingPoint(DataPoint point)
        {
            return point.XValue < 1;
        }

        static bool IsTrailingPoint(DataPoint point)
        {
            return point.XValue > 19;
        }

        static bool IsProbePointAlt(DataPoint point)
        {
            return point.XValue >= 12.345 && point.XValue <= 12.347;
        }

        static bool IsLeadingPointAlt(DataPoint point)
        {
            return point.XValue < 1;
        }

        static bool IsTrailingPointAlt(DataPoint point)
        {
            return point.XValue > 19;
        }

        static string TextOf(TextBox x)
        {
            return x.Text;
        }

        void ApplyThemeToForm(Form form, bool light)
        {
            ApplyThemeToControl(form, light);
        }

        static bool IsLargeFontLabel(Label label)
        {
            // 10.4 is the lowest point size that counts as large; a 10.5pt label passes and a 9pt
            // label does not.
            return label.Font.Size >= 10.4f;
        }

        void OnUserNameRefreshTick(object sender, EventArgs e)
        {
            FlushUserDataNames();
        }

        void OnFormClosedCleanup(object sender, FormClosedEventArgs e)
        {
            // The refresh timer is stopped before it is disposed, so no tick runs after disposal.
            userNameRefreshTimer.Stop();
            userNameRefreshTimer.Dispose();
            FinishPageTransitions();
        }

        void OnMinimizeFinishTransitions(object sender, EventArgs e)
        {
            // Pending page transitions are completed at once when the window is minimized, so no
            // animation is left half-finished while the window is hidden.
            if (WindowState == FormWindowState.Minimized)
            {
                FinishPageTransitions();
            }
        }

        void FinishTransitionsWhenStarted(object sender, EventArgs e)
        {
            // Transitions are forced to finish only after the first startup frame is ready;
            // earlier events do nothing.
            if (startupFirstFrameReady)
            {
                FinishPageTransitions();
            }
        }

        void ResumeSimulationClock(object sender, EventArgs e)
        {
            // The playback clock is restarted only while the simulation timer is running; a paused
            // simulation keeps its clock.
            if (simulationTimer.Enabled)
            {
                RestartSimulationPlaybackClock();
            }
        }

        void OnResizeTimerTick(object sender, EventArgs e)
        {
            // This is the debounced end of a resize. OnFormResize restarts resizeTimer on every
            // resize event, so this tick runs once after the resizing stops.
            resizeTimer.Stop();
            if (pages.TryGetValue(currentPageName, out var page) && !page.IsDisposed)
            {
                // The page is never made smaller than 640x480. For example, a 500x700 content area
                // gives a 640x700 page, and the content area scrolls to show the rest.
                page.SetBounds(
                    0,
                    0,
                    Math.Max(640, content.ClientSize.Width),
                    Math.Max(480, content.ClientSize.Height));
                page.PerformLayout();
                page.Invalidate(false);
            }

            ApplyResponsiveFonts();
            // Warmup is queued again after the layout change, so views that are not shown are
            // prepared at the new size.
            QueueViewWarmup();
        }

        void OnPageWarmupTimerTick(object sender, EventArgs e)
        {
            // The timer works as a one-shot: it is stopped before the work and restarted below
            // only if more work remains.
            pageWarmupTimer.Stop();
            try
            {
                WarmNextView();
            }
            finally
            {
                // The timer is stopped again before the interval changes, so only the condition
                // below can start it.
                pageWarmupTimer.Stop();
                // The interval is 20 ms while incremental warmup controls are pending, 100 ms
                // while the startup animation has not been revealed, and 80 ms otherwise.
                pageWarmupTimer.Interval = incrementalWarmupControls != null
                    ? 20
                    : startupAnimation != null && !startupRevealed
                        ? 100
                        : 80;
                // The timer is rescheduled only if the form is not closing and work remains:
                // incremental controls, queued pages or tabs, or an unrevealed startup animation.
                // Once all of these are clear, the tick chain stops.
                if (!formClosing && (incrementalWarmupControls != null
                    || pageWarmupQueue.Count > 0
                    || tabWarmupQueue.Count > 0
                    || startupAnimation != null && !startupRevealed))
                {
                    pageWarmupTimer.Start();
                }
            }
        }

        void OnFormResize(object sender, EventArgs e)
        {
            // Resize events are ignored during shutdown and while the monitor bounds are changing,
            // so layout is not rebuilt for sizes that are only passing.
            if (formClosing || monitorBoundsChanging)
            {
                return;
            }

            var currentState = WindowState;
            // The state seen last is compared with the current one to detect only the change from
            // Minimized to another state; lastObservedWindowState is then updated for the next
            // event.
            var restoredFromMinimized =
                lastObservedWindowState == FormWindowState.Minimized &&
                currentState != FormWindowState.Minimized;
            lastObservedWindowState = currentState;
            // Stopping the timer and starting it again resets its countdown, so a continuous drag
            // produces one tick after the drag ends.
            resizeTimer.Stop();
            resizeTimer.Start();
            if (restoredFromMinimized && IsHandleCreated)
            {
                // The reflow is posted with BeginInvoke so it runs after the restore has finished
                // being handled, and only when a window handle exists to post to.
                BeginInvoke((MethodInvoker)ReflowVisiblePageAfterWindowRestore);
            }
        }

        void OnFormResizeEnd(object sender, EventArgs e)
        {
            if (formClosing || monitorBoundsChanging)
            {
                return;
            }

            // The pending debounce tick is cancelled because the layout is applied here directly;
            // without this it would run a second time.
            resizeTimer.Stop();
            ApplyResponsiveFonts();
            if (pages.TryGetValue(currentPageName, out var page) && !page.IsDisposed)
            {
                page.SetBounds(
                    0,
                    0,
                    Math.Max(640, content.ClientSize.Width),
                    Math.Max(480, content.ClientSize.Height));
                page.PerformLayout();
                page.Invalidate(false);
            }
            // The content area is repainted as well as the page, since the page can be smaller or
            // larger than the area after the resize.
            content.Invalidate(false);
            QueueViewWarmup();
        }

        bool ProcessShortcutKey(Keys key)
        {
            // The key is wrapped in a KeyEventArgs and sent through the global shortcut handler.
            // The result tells whether that handler marked it Handled.
            var e = new KeyEventArgs(key);
            HandleGlobalShortcut(this, e);
            return e.Handled;
        }

        void RemoveNavigationFilter(object sender, EventArgs e)
        {
            System.Windows.Forms.Application.RemoveMessageFilter(navigationFilter);
        }

        void DeferWarmupAndRestoreGeometry(object sender, EventArgs e)
        {
            // Warmup is held off until 650 ms after the current navigation clock reading.
            deferWarmupUntil = navigationClock.ElapsedMilliseconds + 650;
            if (startupRevealed && IsHandleCreated)
            {
                // The geometry restore is posted so it runs after the current message. The form
                // may be closing by then, so the inner check is made at that point.
                BeginInvoke((MethodInvoker)(() =>
                {
                    if (!formClosing)
                    {
                        StationScrollReplacement.RestoreVisibleGeometry(content);
                    }
                }));
            }
        }

        async void MainFormClosing(object sender, FormClosingEventArgs e)
        {
            // The close is held until the cleanup below has finished, then issued again.
            FormClosing -= MainFormClosing;
            // Cancelling keeps the form open while the awaited cleanup runs. Because the handler
            // has been detached just above, the close posted at the end goes through.
            e.Cancel = true;
            // The timers are stopped first so that no warmup, resize or name-refresh tick runs
            // while the form is being torn down.
            pageWarmupTimer.Stop();
            resizeTimer.Stop();
            userNameRefreshTimer.Stop();
            // The settings are saved first, while every control they read still stands.
            SaveUserData();
            if (startupAnimation != null)
            {
                SaveStartupAnimationConfiguration(startupAnimation);
            }
            // ConfigureAwait(true) resumes on the UI thread, so the session release and serial
            // close below run there.
            await telemetryHub.DisposeAsync().ConfigureAwait(true);
            ReleaseCollectionSession();

            // The port is closed only if it exists and is open, so a session with no serial link
            // closes without error.
            if (serial != null && serial.IsOpen)
            {
                serial.Close();
            }

            // The close is posted rather than called directly, so it runs after this handler has
            // returned.
            BeginInvoke(new MethodInvoker(Close));
        }

        void OnModelViewChanged(object sender, EventArgs e)
        {
            // Both model views are given the same view mode text from the selector, then both are
            // repainted.
            statusModel.ViewMode = simModel.ViewMode = modelView.Text;
            statusModel.Invalidate(); simModel.Invalidate();
        }

        void OnNamingInputChanged(object sender, EventArgs e) { UpdateNamingPreview(); }

        void OnThemeChanged(object sender, EventArgs e)
        {
            // Index 1 passes true to ApplyTheme; any other selection, including -1 when nothing is
            // selected, passes false. The choice is then saved.
            ApplyTheme(themeBox.SelectedIndex == 1);
            SaveNamingSettings();
        }

        void PublishLiveSample(Sample s)
        {
            // Samples with an empty update mask carry no new channel and are not published.
            if (s.UpdatedMask == 0) return;
            telemetryHub.Publish(
                s,
                TelemetrySourceKind.LiveSerial,
                serial.IsOpen ? serial.PortName : "实时串口");
        }

        void NnUpdateModelInfo()
        {
            // The method returns early if the info box is missing or disposed, since the form may
            // be tearing down.
            if (nnModelInfo == null || nnModelInfo.IsDisposed) return;
            var it = nnModelBox.SelectedItem as NnModelItem;
            if (it == null) { nnModelInfo.Text = "未选择模型"; return; }
            try
            {
                var ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                // model.json must provide input_columns, output_columns, val_rmse_total,
                // val_r2_total and val_groups. A missing key, a bad number or an unreadable file
                // falls to the catch block below, which shows a single failure message.
                var d = ser.Deserialize<Dictionary<string, object>>(
                    File.ReadAllText(Path.Combine(it.Path, "model.json")));
                string incols = string.Join(", ", NnJson.Arr(d["input_columns"]).Select(o => o.ToString()).ToArray());
                string outcols = string.Join(", ", NnJson.Arr(d["output_columns"]).Select(o => o.ToString()).ToArray());
                // The metrics are converted with the invariant culture, so the stored numbers are
                // read the same way on any system locale.
                double rmse = Convert.ToDouble(d["val_rmse_total"], System.Globalization.CultureInfo.InvariantCulture);
                double r2 = Convert.ToDouble(d["val_r2_total"], System.Globalization.CultureInfo.InvariantCulture);
                string groups = string.Join(", ", NnJson.Arr(d["val_groups"]).Select(o => o.ToString()).ToArray());
                string packed = "";
                string sj = Path.Combine(it.Path, "session.json");
                // With session.json, a status of "completed" (in any letter case) is shown as
                // packed; any other status, or none, is shown as still collecting. Without the
                // file the model is labelled as old format.
                if (File.Exists(sj))
                {
                    var s = ser.Deserialize<Dictionary<string, object>>(File.ReadAllText(sj));
                    bool done = string.Equals(s.ContainsKey("status") ? s["status"].ToString() : "",
                                              "completed", StringComparison.OrdinalIgnoreCase);
                    packed = done ? "● 已打包（完成）" : "○ 未打包（收集中）";
                }
                else packed = "旧格式模型";
                nnModelInfo.Text = "模型：" + it.Text + "　" + packed + "\r\n"
                    + "输入（含时间）：" + incols + "\r\n"
                    + "输出：" + outcols + "\r\n"
                    + "验证集 RMSE：" + rmse.ToString("F4", System.Globalization.CultureInfo.InvariantCulture)
                    + "　R²：" + r2.ToString("F4", System.Globalization.CultureInfo.InvariantCulture) + "\r\n"
                    + "验证组：" + (groups.Length == 0 ? "无（单组数据集）" : groups);
            }
            catch { nnModelInfo.Text = "模型信息读取失败。"; }
        }

        void NnRebuildInference()
        {
            // The previous model's state is cleared first: input rows, loaded model, index arrays,
            // and chart series, whose points are cleared and disposed. This happens before a new
            // selection is read, so a failed load leaves nothing stale.
            nnInputPanel.Controls.Clear();
            nnLoadedModel = null;
            nnInputBoxes = new TextBox[0];
            nnInputColIdx = new int[0];
            foreach (var sr in nnInferChart.Series) { sr.Points.Clear(); sr.Dispose(); }
            nnInferChart.Series.Clear();
            var it = nnModelBox.SelectedItem as NnModelItem;
            // With no selection, or after a load failure on the next line, both the predict and
            // trace buttons are disabled. The handlers also reject a null model.
            if (it == null) { nnModelInfo.Text = "未选择模型"; nnPredictButton.Enabled = nnTraceButton.Enabled = false; return; }
            NnModel mdl;
            try { mdl = NnModel.Load(Path.Combine(it.Path, "model.json")); }
            catch (Exception ex) { StationDiagnostics.RecordException("神经网络操作", ex); nnModelInfo.Text = "模型读取失败：" + ex.Message; nnPredictButton.Enabled = nnTraceButton.Enabled = false; return; }
            nnLoadedModel = mdl;
            nnPredictButton.Enabled = nnTraceButton.Enabled = true;
            NnUpdateModelInfo();

            for (int o = 0; o < mdl.OutputColumns.Length; o++)
            {
                // One series is added per output column, in output order. The trace code depends
                // on this when it indexes Series[o] by output index. Colors cycle through
                // SeriesColors by index and are then adjusted for the active theme.
                var sr = new Series(mdl.OutputColumns[o]) { LegendText = NnDisplayName(mdl.OutputColumns[o]), ChartType = SeriesChartType.FastLine, ChartArea = "main", Color = SeriesColors[o % SeriesColors.Length], BorderWidth = 3 };
                sr.Color = SeriesThemeColor(nnInferChart, sr, o, lightThemeActive);
                nnInferChart.Series.Add(sr);
            }
            nnTraceHint.Text = mdl.Mode == "incremental" ? "内部按固定步长 h 递推积分" : "其他输入不变，仅 t 变化";
            // In incremental mode the step column gets no input row, because its value comes from
            // the integrator step. That gives one row fewer than the number of inputs.
            int rows = mdl.InputCount - (mdl.Mode == "incremental" ? 1 : 0);
            nnInputBoxes = new TextBox[rows];
            nnInputColIdx = new int[rows];
            // The latest live sample, if any, supplies the default values. Without one, every box
            // starts at 0.
            Sample live = latestSample;
            int rowIndex = 0;
            for (int i = 0; i < mdl.InputCount; i++)
            {
                // The step column is skipped here, so nnInputColIdx maps each row to its true
                // input column and leaves a gap at the step column.
                if (mdl.Mode == "incremental" && mdl.InputColumns[i] == mdl.DtColumn) continue;
                string col = mdl.InputColumns[i];
                string displayName, hint;
                double defVal = 0;
                if (mdl.Mode == "incremental")
                {
                    // State columns are labelled as initial values, const_ columns are shown with
                    // the prefix removed, and every other column is labelled as a parameter.
                    if (System.Array.IndexOf(mdl.StateColumns, col) >= 0) { displayName = NnDisplayName(col) + " 初值"; }
                    else if (col.StartsWith("const_", StringComparison.Ordinal)) { displayName = col.Substring(6) + "（恒定）"; }
                    else { displayName = "参数 " + NnDisplayName(col); }
                    if (live != null) defVal = NnField(live, col);
                    hint = displayName;
                }
                else
                {
                    displayName = col == "time" ? "time（时间 s）" : (col.StartsWith("const_", StringComparison.Ordinal) ? col.Substring(6) + "（常量）" : NnDisplayName(col));
                    // In direct mode, time is never filled from the live sample; it starts at 0
                    // for the user to enter.
                    if (live != null && col != "time") defVal = NnField(live, col);
                    hint = displayName;
                }
                var lab = new Label { Text = displayName, Font = new Font("Microsoft YaHei UI", 12F), ForeColor = Color.White, AutoSize = false, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft, BackColor = Color.Transparent };
                nnInputTip.SetToolTip(lab, hint);
                var box = new TextBox { Font = new Font("Microsoft YaHei UI", 12F), Text = defVal.ToString("G6", System.Globalization.CultureInfo.InvariantCulture) };
                nnInputPanel.Controls.Add(lab); nnInputPanel.Controls.Add(box);
                // Each label and its box are added as a pair, so the box for row i is at control
                // index 2i+1. NnLayoutInputRows depends on this.
                nnInputBoxes[rowIndex] = box; nnInputColIdx[rowIndex] = i; rowIndex++;
            }
            NnLayoutInputRows();
            // Setting the axis limits to NaN returns the chart to automatic scaling after any
            // fixed range set by an earlier trace.
            nnInferChart.ChartAreas[0].AxisX.Minimum = double.NaN; nnInferChart.ChartAreas[0].AxisX.Maximum = double.NaN;
            nnInferChart.ChartAreas[0].AxisY.Minimum = double.NaN; nnInferChart.ChartAreas[0].AxisY.Maximum = double.NaN;
            nnPredictionBox.Text = mdl.Mode == "incremental" ? "已加载模型。填写输出量初值与系统常量，点击“单点预测”或“绘制轨迹”。" : "已加载模型。填写各字段值（含时间 t），点击“单点预测”或“绘制轨迹”。";
        }

        void NnLayoutInputRows()
        {
            if (nnInputPanel == null || nnInputPanel.IsDisposed) return;
            // The label takes whatever width is left after 168 px for the box and gaps. For
            // example, a 404 px panel gives 400 px available, a 232 px label, and a 150 px box at
            // x = 246. Narrow panels are held at 220 px available and a 70 px label.
            int availableWidth = Math.Max(220, nnInputPanel.ClientSize.Width - 4);
            int labelWidth = Math.Max(70, availableWidth - 168);
            for (int i = 0; i < nnInputBoxes.Length; ++i)
            {
                // Rows are 48 px apart. Each box is placed 2 px higher than its label so the two
                // look aligned.
                int y = 6 + i * 48;
                nnInputPanel.Controls[2 * i].SetBounds(8, y, labelWidth, 36);
                nnInputPanel.Controls[2 * i + 1].SetBounds(8 + labelWidth + 6, y - 2, 150, 32);
            }
        }

        bool NnReadInferenceInputs(out double[] raw)
        {
            // Columns without a row, such as the step column, start at 0 in raw. The step column
            // is filled in after the loop.
            raw = new double[nnLoadedModel.InputCount];
            int dtIndex = Array.IndexOf(nnLoadedModel.InputColumns, nnLoadedModel.DtColumn);
            for (int k = 0; k < nnInputBoxes.Length; k++)
            {
                int c = nnInputColIdx[k];
                if (c == dtIndex) continue;
                // Values are parsed with the invariant culture, so a decimal comma is rejected.
                // The first bad box shows a message naming its column and stops the read with
                // false.
                if (!double.TryParse(nnInputBoxes[k].Text, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out raw[c]))
                { StationMessageBox.Show("输入格式错误（" + nnLoadedModel.InputColumns[c] + "）：请输入数字。", this.Text); return false; }
            }
            // If the model has a step column, it gets IntegratorStep. If the model has no step
            // column, IndexOf returns -1 and nothing is written.
            if (dtIndex >= 0) raw[dtIndex] = nnLoadedModel.IntegratorStep;
            return true;
        }

        /// <summary>增量模型：从 vec 出发递推 Δt 秒，Prev 静态量保持，返回最终状态。</summary>
        double[] NnIntegrateFrom(double[] vec, double totalTime)
        {
            int dtIndex = Array.IndexOf(nnLoadedModel.InputColumns, nnLoadedModel.DtColumn);
            // A step that is zero or negative falls back to 0.05 s. Total times below half a step
            // still take one step; for example, 1.0 s at h = 0.05 gives 20 steps, and 0 s gives 1.
            double h = nnLoadedModel.IntegratorStep > 0 ? nnLoadedModel.IntegratorStep : 0.05;
            int steps = Math.Max(1, (int)Math.Round(totalTime / h));
            // The input vector is cloned, so the caller's raw array keeps its initial values.
            double[] cur = (double[])vec.Clone();
            for (int st = 0; st < steps; st++)
            {
                if (dtIndex >= 0)
                    cur[dtIndex] = h;
                var pred = nnLoadedModel.Predict(cur);
                for (int o = 0; o < nnLoadedModel.OutputColumns.Length; o++)
                {
                    // Each output is treated as a change to the input column with the same name
                    // and is added to it. Outputs with no matching input column are dropped. Other
                    // inputs stay constant across steps.
                    int sc = Array.IndexOf(nnLoadedModel.InputColumns, nnLoadedModel.OutputColumns[o]);
                    if (sc >= 0)
                        cur[sc] += pred[o];
                }
            }
            return cur;
        }

        void NnInferPredict(object sender, EventArgs e)
        {
            if (nnLoadedModel == null) { StationMessageBox.Show("请先选择一个模型。", this.Text); return; }
            double[] raw;
            if (!NnReadInferenceInputs(out raw)) return;
            var mdl = nnLoadedModel;
            var sb = new StringBuilder();
            if (mdl.Mode == "incremental")
            {
                double dt = 0;
                // The elapsed time must parse and be at least 0. Zero still runs one integration
                // step.
                if (!double.TryParse(nnDtQueryBox.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out dt) || dt < 0)
                { StationMessageBox.Show("“经过 Δt”必须是大于等于 0 的数字。", this.Text); return; }
                var result = NnIntegrateFrom(raw, dt);
                // The step count shown repeats the rounding used in NnIntegrateFrom, so the
                // message matches the number of steps actually taken.
                sb.AppendLine("经过 Δt = " + dt.ToString("G4", System.Globalization.CultureInfo.InvariantCulture)
                    + " s（内部按固定步长 h = " + (mdl.IntegratorStep > 0 ? mdl.IntegratorStep.ToString("G4", System.Globalization.CultureInfo.InvariantCulture) : "0.05")
                    + " s 积分 " + Math.Max(1, (int)Math.Round(dt / (mdl.IntegratorStep > 0 ? mdl.IntegratorStep : 0.05))) + " 步）后的状态：");
                for (int o = 0; o < mdl.OutputColumns.Length; o++)
                {
                    int idx = Array.IndexOf(mdl.InputColumns, mdl.OutputColumns[o]);
                    // Outputs that have no matching input column are reported as 0, because the
                    // integrated vector holds nothing for them.
                    double v = idx >= 0 ? result[idx] : 0.0;
                    sb.AppendLine("  " + NnDisplayName(mdl.OutputColumns[o]) + " = " + v.ToString("G6", System.Globalization.CultureInfo.InvariantCulture));
                }
            }
            else
            {
                double[] outv = mdl.Predict(raw);
                sb.AppendLine("预测结果（当前输入 / t = " + raw[0].ToString("G6", System.Globalization.CultureInfo.InvariantCulture) + " s）：");
                for (int k = 0; k < outv.Length; k++)
                    sb.AppendLine("  " + NnDisplayName(mdl.OutputColumns[k]) + " = " + outv[k].ToString("G6", System.Globalization.CultureInfo.InvariantCulture));
            }
            nnPredictionBox.Text = sb.ToString();
            // Both prediction paths reach this point only after a successful result.
            RecordAchievement("nn_infer");
        }

        void NnInferDrawTrace(object sender, EventArgs e)
        {
            if (nnLoadedModel == null) { StationMessageBox.Show("请先选择一个模型。", this.Text); return; }
            double[] raw;
            if (!NnReadInferenceInputs(out raw)) return;
            var mdl = nnLoadedModel;
            // The start and end come from numeric controls. An equal start and end is allowed and
            // gives a single point.
            double t0 = (double)nnTraceStart.Value, t1 = (double)nnTraceEnd.Value;
            if (t1 < t0) { StationMessageBox.Show("结束时间不能小于起始时间。", this.Text); return; }
            double h = mdl.IntegratorStep > 0 ? mdl.IntegratorStep : 0.05;
            foreach (var se in nnInferChart.Series) se.Points.Clear();
            if (mdl.Mode == "incremental")
            {
                // Incremental mode rounds the span to whole steps and plots steps+1 points,
                // starting with the unchanged initial values. For example, 0 to 2 s at h = 0.5
                // gives 4 steps and points at 0, 0.5, 1, 1.5 and 2.
                int steps = (int)Math.Round((t1 - t0) / h);
                if (steps > 5000) { StationMessageBox.Show("模拟步数过多（>5000），请缩小时间范围（当前步长 h 固定）。", this.Text); return; }
                var extraCols = new int[mdl.OutputColumns.Length];
                for (int k = 0; k < extraCols.Length; k++)
                    extraCols[k] = Array.IndexOf(mdl.InputColumns, mdl.OutputColumns[k]);
                int dtIndex = Array.IndexOf(mdl.InputColumns, mdl.DtColumn);
                double[] cur = (double[])raw.Clone();
                for (int i = 0; i <= steps; i++)
                {
                    double t = t0 + i * h;
                    for (int o = 0; o < extraCols.Length; o++)
                        nnInferChart.Series[o].Points.AddXY(t, extraCols[o] >= 0 ? cur[extraCols[o]] : 0.0);
                    // Each plotted point shows the state before the next step is applied. The last
                    // point has no step after it, so the model is called exactly steps times.
                    if (i < steps)
                    {
                        if (dtIndex >= 0) cur[dtIndex] = h;
                        var pred = mdl.Predict(cur);
                        for (int o = 0; o < extraCols.Length; o++)
                            if (extraCols[o] >= 0) cur[extraCols[o]] += pred[o];
                    }
                }
                nnPredictionBox.Text = "已递推积分 " + steps + " 步（固定步长 h = " + h.ToString("G4", System.Globalization.CultureInfo.InvariantCulture) + " s），从初值出发模拟整条轨迹；与时间 t 的绝对大小无关。";
            }
            else
            {
                // Direct mode truncates the span and adds one point. For example, 0 to 2 s at h =
                // 0.5 gives 5 points, and a span shorter than one step gives a single point at t0.
                int steps = (int)((t1 - t0) / h) + 1;
                if (steps > 5000) { StationMessageBox.Show("点数过多（>5000），请缩小时间范围。", this.Text); return; }
                int ti = 0;
                // If no input column is named "time", ti stays 0, so the first input column is
                // varied instead.
                for (int i = 0; i < mdl.InputColumns.Length; i++) if (mdl.InputColumns[i] == "time") { ti = i; break; }
                double[] cur = (double[])raw.Clone();
                for (int i = 0; i < steps; i++)
                {
                    double t = t0 + i * h;
                    // Only the time input changes between points. Every other input keeps the
                    // value read from the boxes.
                    cur[ti] = t;
                    double[] outv = mdl.Predict(cur);
                    for (int o = 0; o < outv.Length; o++) nnInferChart.Series[o].Points.AddXY(t, outv[o]);
                }
                nnPredictionBox.Text = "已绘制轨迹：" + steps + " 个点，t 从 " + t0.ToString("G4", System.Globalization.CultureInfo.InvariantCulture) + " 到 " + t1.ToString("G4", System.Globalization.CultureInfo.InvariantCulture) + " s（其他输入保持不变，仅 t 变化）。";
            }
            // The X axis is fixed to the requested range and the Y axis is left to scale
            // automatically to the plotted values.
            nnInferChart.ChartAreas[0].AxisX.Minimum = t0; nnInferChart.ChartAreas[0].AxisX.Maximum = t1;
            nnInferChart.ChartAreas[0].AxisY.Minimum = double.NaN; nnInferChart.ChartAreas[0].AxisY.Maximum = double.NaN;
        }

        void ToggleCommunicationAutoStart(object sender, EventArgs e)
        {
            // The flag is flipped, the button text is updated to match, and the setting is saved
            // straight away.
            savedCommunicationAutoStart = !savedCommunicationAutoStart;
            autoStartCommunicationSoftware.Text = "自动打开通讯软件：" +
                (savedCommunicationAutoStart ? "开启" : "关闭");
            SaveNamingSettings();
        }

        static bool ContainsSelfTestFlag(string arg)
        {
            // The match is ordinal and case-sensitive and finds the text anywhere in the argument.
            return arg.IndexOf("self-test", StringComparison.Ordinal) >= 0;
        }

        private static bool HasThreeTabs(TabControl tab)
        {
            return tab.TabCount == 3;
        }

        private static bool UsesYaHeiFont(TextBoxBase box)
        {
            return box.Font.FontFamily.Name == "Microsoft YaHei UI";
        }

        private static bool IsNeuralTrainingTitle(Label l)
        {
            return l.Text == "神经网络训练";
        }

        private static bool IsTrainingModuleLabel(Label l)
        {
            return l.Text.StartsWith("当前训练模块");
        }
    }
}
