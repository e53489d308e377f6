/*
 * Builds the neural-network inference tab and records live telemetry into per-session CSV
 * datasets. BuildNnInferTab creates the model picker, input panel, single-point prediction column
 * and trace chart, and lays them out with a cached, re-entrancy-guarded closure. NnStartCollection
 * reads the checked input and output items, opens the current session's CSV, writes its header and
 * arms the session under nnLock. From then on NnSampleHook runs for each telemetry sample. Under
 * the same lock it registers newly seen fields through NnDetectFields and appends rows at each
 * collecting session's own rate. Any UI refresh is then posted back with BeginInvoke.
 * NnStopCollection hands the current session to NnStopSessionCollection.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Reflection;
using System.Web.Script.Serialization;
using System.Drawing.Printing;
using System.IO.Compression;

namespace WaterRocketGroundStation
{
    public partial class MainFormV2 : StationForm
    {
        /// <summary>构建“推理”选项卡：左侧选择模型并填写输入参数，中间单点预测，右侧绘制轨迹图表。</summary>
        private void BuildNnInferTab(TabPage page)
        {
            // DropDownList limits the selection to listed models; the fixed 40-pixel item height
            // goes with the owner-drawn mode.
            nnModelBox = new ComboBox { Name = "InferenceModelSelector", DropDownStyle = ComboBoxStyle.DropDownList, DrawMode = DrawMode.OwnerDrawFixed, ItemHeight = 40, Font = new Font("Microsoft YaHei UI", 11.5F), Width = 430 };
            nnRefreshModels = B("刷新模型列表", delegate { NnRefreshModels(); });
            nnModelInfo = L("未选择模型", 12, Color.White); nnModelInfo.AutoSize = false;
            // Every change of the selected model rebuilds the input rows through
            // NnRebuildInference.
            nnModelBox.SelectedIndexChanged += delegate { NnRebuildInference(); };
            nnInputCaption = L("输入参数", 12, Color.FromArgb(145, 185, 210)); nnInputCaption.AutoSize = false;
            nnInputPanel = new Panel { AutoScroll = true, BackColor = Color.FromArgb(9, 29, 47) };
            // Input rows are re-measured whenever the scrolling panel changes size.
            nnInputPanel.Resize += delegate { NnLayoutInputRows(); };
            nnInputTip = new ToolTip();
            nnPredictButton = B("单点预测", NnInferPredict); SetButtonState(nnPredictButton, "positive");
            nnDtCaption = L("经过 Δt(s)", 12, Color.FromArgb(145, 185, 210)); nnDtCaption.AutoSize = false;
            nnDtQueryBox = new TextBox { Text = "1.0", Font = new Font("Microsoft YaHei UI", 11) };
            nnPointHint = L("", 9, Color.FromArgb(145, 185, 210)); nnPointHint.AutoSize = false;
            nnPredictionBox = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.FixedSingle, Font = new Font("Microsoft YaHei UI", 11), BackColor = Color.FromArgb(8, 24, 40), ForeColor = Color.Lime, Text = "点击“单点预测”后，这里显示经过 Δt 后的状态值。" };
            nnTraceButton = B("绘制轨迹", NnInferDrawTrace);
            nnTraceStart = D(0, 0, 100000, 0.5M, 2); nnTraceEnd = D(10, 0, 100000, 0.5M, 2);
            nnTraceHint = L("", 11.5F, Color.FromArgb(145, 185, 210)); nnTraceHint.AutoSize = false;
            var toCaption = L("至", 11, Color.White); toCaption.AutoSize = false;
            nnInferChart = new System.Windows.Forms.DataVisualization.Charting.Chart { BackColor = Color.FromArgb(9, 29, 47) };
            nnInferChart.Legends.Add(LegendDark());
            var area = new System.Windows.Forms.DataVisualization.Charting.ChartArea("main");
            area.BackColor = Color.FromArgb(9, 29, 47);
            area.AxisX.Title = "时间 (s)"; area.AxisY.Title = "输出值";
            area.AxisX.TitleForeColor = area.AxisY.TitleForeColor = Color.White;
            area.AxisX.TitleFont = area.AxisY.TitleFont = new Font("Microsoft YaHei UI", 13, FontStyle.Bold);
            area.AxisX.LabelStyle.ForeColor = area.AxisY.LabelStyle.ForeColor = Color.White;
            area.AxisX.LabelStyle.Font = area.AxisY.LabelStyle.Font = new Font("Microsoft YaHei UI", 12);
            area.AxisX.MajorGrid.LineColor = area.AxisY.MajorGrid.LineColor = Color.FromArgb(35, 75, 100);
            area.AxisX.LineColor = area.AxisY.LineColor = Color.FromArgb(120, 175, 205);
            area.AxisX.IsMarginVisible = false;
            area.AxisX.LabelStyle.IsStaggered = area.AxisY.LabelStyle.IsStaggered = false;
            area.AxisX.IsLabelAutoFit = area.AxisY.IsLabelAutoFit = false;
            nnInferChart.ChartAreas.Add(area); nnInferChart.Legends[0].Font = new Font("Microsoft YaHei UI", 11, FontStyle.Bold);
            nnInferChart.Legends[0].Docking = System.Windows.Forms.DataVisualization.Charting.Docking.Top;
            foreach (var h in new[] { nnInputCaption, nnDtCaption, nnPointHint, nnTraceHint }) h.Tag = "inference-help";
            page.Controls.Add(nnInferChart); page.Controls.Add(nnTraceHint); page.Controls.Add(toCaption); page.Controls.Add(nnTraceEnd); page.Controls.Add(nnTraceStart); page.Controls.Add(nnTraceButton); page.Controls.Add(nnPredictionBox); page.Controls.Add(nnPointHint); page.Controls.Add(nnDtQueryBox); page.Controls.Add(nnDtCaption); page.Controls.Add(nnPredictButton); page.Controls.Add(nnInputPanel); page.Controls.Add(nnInputCaption); page.Controls.Add(nnModelInfo); page.Controls.Add(nnRefreshModels); page.Controls.Add(nnModelBox);
            // These locals are captured by the layout closure and survive between calls: a
            // re-entrancy flag and the key of the last completed layout pass.
            bool inferLayoutRunning = false;
            string inferLayoutKey = null;
            MethodInvoker layout = delegate
            {
                // SetBounds on child controls can raise page.Layout again while this closure is
                // running; the flag turns that nested call into a no-op instead of recursing.
                if (inferLayoutRunning) return;
                // The key joins the page size with the font-derived heights that drive the layout.
                // When none of them changed since the last completed pass, recomputing would give
                // the same bounds, so the pass is skipped.
                string key = page.Size + ":" + nnTraceStart.Font.Height + ":" + nnTraceStart.MinimumSize.Width + ":" + nnInputCaption.Font.Height + ":" + nnModelInfo.Font.Height + ":" + nnDtQueryBox.PreferredHeight;
                if (key == inferLayoutKey) return;
                inferLayoutRunning = true;
                // AutoScrollPosition reads back as negative offsets, but the setter takes positive
                // ones, so the saved point is negated and restored in the finally block.
                Point oldScloc = page.AutoScrollPosition;
                Point autoscroll = new Point(-oldScloc.X, -page.AutoScrollPosition.Y);
                page.SuspendLayout();
                try
                {
                    // Scrolling back to the origin makes the SetBounds coordinates below relative
                    // to the top of the content rather than to the scrolled view.
                    page.AutoScrollPosition = Point.Empty;
                    // The layout is computed on at least 640x480; a smaller page scrolls instead
                    // of squeezing the controls.
                    int width = Math.Max(640, page.Width - 16), height = Math.Max(480, page.Height - 8);
                    int modelInputGap = 15;
                    int controlHeight = Math.Max(46, nnModelBox.PreferredHeight);
                    // Width 900 gives (900-45)/2 = 427, inside the 240..430 clamp. The refresh
                    // button gets the same width to the right of the picker.
                    int modelBoxWidth = Math.Min(430, Math.Max(240, (width - modelInputGap * 3) / 2));
                    nnModelBox.SetBounds(15, 8, modelBoxWidth, controlHeight);
                    nnRefreshModels.SetBounds(nnModelBox.Right + modelInputGap, 8, modelBoxWidth, controlHeight);
                    nnModelInfo.SetBounds(15, Math.Max(nnModelBox.Bottom, nnRefreshModels.Bottom) + 10, width - 30, Math.Max(40, nnModelInfo.Font.Height + 12));
                    int controlTop = nnModelInfo.Bottom + 12;
                    // Three columns are used: inputs get 30% of the usable width (280..380) and
                    // prediction 24% (235..320). At width 1000 that is 282 and 235, so the chart
                    // starts at 562 and is 423 wide.
                    int inputWidth = Math.Max(280, Math.Min(380, (width - 60) * 30 / 100));
                    int predWidth = Math.Max(235, Math.Min(320, (width - 60) * 24 / 100));
                    int predLeft = 15 + inputWidth + 15; int chartLeft = predLeft + predWidth + 15;
                    int chartWidth = width - chartLeft - 15; bool leftLayout = chartWidth < 300;
                    // When the chart column would be under 300 pixels, inputs and prediction split
                    // the width and the chart moves below. At width 640 the chart column would be
                    // 65 wide, so inputs become 297, prediction 298 and the chart spans 610.
                    if (leftLayout) { inputWidth = (width - 45) / 2; predWidth = width - inputWidth - 45; predLeft = 30 + inputWidth; chartLeft = 15; chartWidth = width - 30; }
                    // In the stacked layout the upper band is capped at 480 so the chart stays
                    // reachable below it. Side by side, the band fills down to the bottom, with a
                    // minimum of 350.
                    int upperHeight = leftLayout ? Math.Max(350, Math.Min(480, height - controlTop - 12)) : Math.Max(350, height - controlTop - 12);
                    // The caption is measured with word wrap at the column width so that a long
                    // caption grows taller instead of being clipped; NoPrefix keeps an ampersand
                    // literal.
                    Size captionTextSize = TextRenderer.MeasureText(nnInputCaption.Text, nnInputCaption.Font, new Size(inputWidth - 8, int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
                    int inputCaptionHeight = captionTextSize.Height + 10;
                    nnInputCaption.SetBounds(15, controlTop, inputWidth, inputCaptionHeight);
                    nnInputPanel.SetBounds(15, nnInputCaption.Bottom + 8, inputWidth, Math.Max(240, upperHeight - inputCaptionHeight - 8));
                    nnPredictButton.SetBounds(predLeft, controlTop, predWidth, 42); nnDtCaption.Text = "预测时间 Δt（秒）"; nnDtCaption.SetBounds(predLeft, nnPredictButton.Bottom + 8, predWidth, nnDtCaption.Font.Height + 12);
                    nnDtQueryBox.SetBounds(predLeft, nnDtCaption.Bottom + 6, predWidth, nnDtQueryBox.PreferredHeight); nnPointHint.SetBounds(predLeft, nnDtQueryBox.Bottom + 8, predWidth, Math.Max(42, nnPointHint.Font.Height * 2 + 8));
                    // The prediction box stretches to the bottom of the upper band, with a minimum
                    // height of 160. The Δt caption and box are raised so overlapping neighbours
                    // cannot cover them.
                    nnPredictionBox.SetBounds(predLeft, nnPointHint.Bottom + 8, predWidth, Math.Max(160, controlTop + upperHeight - nnPointHint.Bottom - 8)); nnDtCaption.BringToFront(); nnDtQueryBox.BringToFront();
                    // The trace controls start level with the other columns, or below the upper
                    // band in the stacked layout.
                    int traceTop = leftLayout ? (controlTop + upperHeight + 16) : controlTop;
                    int traceControlWidth = Math.Min(140, Math.Max(105, chartWidth / 4));
                    int numberWidth = Math.Max(92, Math.Max(nnTraceStart.MinimumSize.Width, nnTraceEnd.MinimumSize.Width));
                    int endLabelLeft = chartLeft + traceControlWidth + 6;
                    nnTraceButton.SetBounds(chartLeft, traceTop - 2, traceControlWidth, 40);
                    // If the button, both number boxes and the "至" label do not fit on one row,
                    // the number boxes drop below the button, starting at the chart's left edge.
                    int numberY = traceTop; if (endLabelLeft + numberWidth * 2 + 36 > chartLeft + chartWidth) { endLabelLeft = chartLeft; numberY = nnTraceButton.Bottom + 8; }
                    nnTraceStart.SetBounds(endLabelLeft, numberY, numberWidth, 32);
                    toCaption.SetBounds(nnTraceStart.Right + 4, numberY, 28, 34);
                    nnTraceEnd.SetBounds(toCaption.Right + 2, numberY, numberWidth, 32);
                    // If the end box still overflows the chart width, "至" and the end box wrap to
                    // a further line.
                    if (nnTraceEnd.Right > chartLeft + chartWidth) { toCaption.SetBounds(chartLeft, nnTraceStart.Bottom + 8, 28, 34); nnTraceEnd.SetBounds(toCaption.Right + 4, toCaption.Top, numberWidth, 32); }
                    // The hint moves to its own full-width line when less than 100 pixels remain
                    // to the right of the end box.
                    int hintLeft = nnTraceEnd.Right + 8; bool hintOnLine = chartLeft + chartWidth - hintLeft < 100;
                    nnTraceHint.SetBounds(hintOnLine ? chartLeft : hintLeft, hintOnLine ? nnTraceEnd.Bottom + 8 : nnTraceEnd.Top + 3, hintOnLine ? chartWidth : chartLeft + chartWidth - hintLeft, 30);
                    int inferenceChartTop = Math.Max(nnTraceHint.Bottom, nnTraceButton.Bottom) + 8;
                    // The chart is fixed at 300 pixels tall in the stacked layout; otherwise it
                    // fills the remaining height, with a minimum of 200.
                    nnInferChart.SetBounds(chartLeft, inferenceChartTop, chartWidth, leftLayout ? 300 : Math.Max(200, height - inferenceChartTop - 12));
                    page.AutoScroll = true;
                    // The scroll extent reaches the lower of the chart and the prediction box, so
                    // every control can be scrolled into view.
                    page.AutoScrollMinSize = new Size(0, Math.Max(nnInferChart.Bottom, nnPredictionBox.Bottom) + 12);
                    // The key is stored only after a complete pass; if an exception interrupts it,
                    // the next Resize or Layout event retries.
                    inferLayoutKey = key;
                }
                finally
                {
                    // ResumeLayout(false) avoids forcing an immediate layout, which would raise
                    // Layout again on the way out.
                    page.ResumeLayout(false);
                    page.AutoScrollPosition = autoscroll;
                    inferLayoutRunning = false;
                }
            };
            page.Resize += delegate { layout(); };
            page.Layout += delegate { layout(); };
            // A font change clears the cached key so that the next pass recomputes every bound.
            foreach (var c in new Control[] { nnInputCaption, nnModelInfo, nnDtCaption, nnDtQueryBox }) c.FontChanged += delegate { inferLayoutKey = null; layout(); };
            layout();
            // The model list is loaded once the tab's controls exist.
            NnRefreshModels();
        }

        // 采样钩子：每来一条遥传采样就按该会话自己的频率抽稀写一行，并定期刷新进度
        /// <summary>
        /// 处理一条遥传采样：写入各收集中会话的数据集。
        /// </summary>
        /// <param name="s">参数s：收到的遥传采样。</param>
        private void NnSampleHook(Sample s)
        {
            // These results are gathered under the lock and acted on after it is released, so UI
            // posting never happens while nnLock is held.
            bool writtenAny = false;
            bool newFields;
            NnSessionInfo progRef = null;
            lock (nnLock)
            {
                newFields = NnDetectFields(s);
                foreach (var sess in nnSessions)
                {
                    if (!sess.Collecting || sess.CollectWriter == null) continue;
                    // NnStartCollection leaves StartT as NaN; the first sample afterwards fixes
                    // the origin, so each file's time column starts at 0.
                    if (double.IsNaN(sess.StartT)) sess.StartT = s.T;
                    // Time that runs backwards relative to the start is clamped to 0.
                    double rt = Math.Max(0, s.T - sess.StartT);
                    // A NaN LinkT0 marks the start of link-rate measurement. LinkFrames counts
                    // every received sample, including skipped ones, so the status line can show
                    // the real incoming rate.
                    if (double.IsNaN(sess.LinkT0)) { sess.LinkT0 = rt; sess.LinkFrames = 0; }
                    sess.LinkFrames++;
                    // Decimation writes a row only when at least 1/Hz has passed since the last
                    // written row; the 1e-9 term absorbs rounding. At 10 Hz, rows land at 0, 0.1,
                    // 0.2 and so on, and a sample at 0.05 is dropped. A LastT of negative infinity
                    // lets the first sample through.
                    if (!double.IsNegativeInfinity(sess.LastT) && rt - sess.LastT + 1e-9 < 1.0 / sess.Hz) continue;
                    var sb = new StringBuilder();
                    // G17 with the invariant culture round-trips doubles and never emits a comma
                    // as the decimal mark.
                    sb.Append(rt.ToString("G17", CultureInfo.InvariantCulture));
                    // Column order must match the header built in NnStartCollection: time, inputs,
                    // outputs, input constants, output constants, then the mask. Constants repeat
                    // their fixed value on every row.
                    for (int k = 0; k < sess.CollectInputs.Length; k++) sb.Append(',').Append(NnField(s, sess.CollectInputs[k]).ToString("G17", CultureInfo.InvariantCulture));
                    for (int k = 0; k < sess.CollectOutputs.Length; k++) sb.Append(',').Append(NnField(s, sess.CollectOutputs[k]).ToString("G17", CultureInfo.InvariantCulture));
                    for (int k = 0; k < sess.CollectConstants.Count; k++) sb.Append(',').Append(sess.CollectConstants[k].Value.ToString("G17", CultureInfo.InvariantCulture));
                    for (int k = 0; k < sess.CollectOutputConsts.Count; k++) sb.Append(',').Append(sess.CollectOutputConsts[k].Value.ToString("G17", CultureInfo.InvariantCulture));
                    sb.Append(',').Append(s.UpdatedMask.ToString(CultureInfo.InvariantCulture));
                    sess.CollectWriter.WriteLine(sb.ToString());
                    sess.LastT = rt;
                    sess.FramesWritten++;
                    // Only the current session drives the status line, and only on every fifth
                    // written frame, which keeps BeginInvoke traffic low.
                    if (sess == nnCurrentSession) { writtenAny = (sess.FramesWritten % 5 == 0); progRef = sess; }
                }
            }
            // BeginInvoke needs a created window handle, so the refresh is only attempted while
            // the list is live.
            if (newFields && nnInputList != null && !nnInputList.IsDisposed && nnInputList.IsHandleCreated)
            {
                bool scheduleRefresh;
                lock (nnLock)
                {
                    // The dirty flag coalesces refreshes: while one posted refresh is pending,
                    // further new fields do not queue another.
                    scheduleRefresh = !nnCollectListDirty;
                    if (scheduleRefresh) nnCollectListDirty = true;
                }
                if (scheduleRefresh)
                {
                    try
                    {
                        nnInputList.BeginInvoke((MethodInvoker)delegate
                        {
                            // The flag is cleared before rebuilding, so fields discovered
                            // afterwards schedule a fresh refresh. The list is left untouched
                            // while any session is collecting.
                            lock (nnLock) nnCollectListDirty = false;
                            foreach (var sess in nnSessions) if (sess.Collecting) return;
                            NnRefreshInputList();
                        });
                    }
                    catch { }
                }
            }
            if (writtenAny && progRef != null && nnStatus != null && !nnStatus.IsDisposed && nnStatus.IsHandleCreated)
            {
                var prog = progRef;
                try
                {
                    nnStatus.BeginInvoke((MethodInvoker)delegate
                    {
                        if (nnStatus.IsDisposed) return;
                        // span is the time of the last written row. The receive rate is
                        // (LinkFrames-1)/(span-LinkT0) and the write rate is FramesWritten/span,
                        // and both read 0 until 0.5 s. Example: 101 frames received between 0 and
                        // 2.0 s gives 50 Hz; 21 frames written gives 10.5 Hz.
                        double span = prog.LastT; double recvHz = span > 0.5 ? (prog.LinkFrames - 1) / Math.Max(1e-9, span - prog.LinkT0) : 0; double writeHz = span > 0.5 ? prog.FramesWritten / Math.Max(1e-9, span) : 0;
                        string st = "● 正在收集… 已写 " + prog.FramesWritten + " 帧 / " + span.ToString("F1", CultureInfo.InvariantCulture) + " s　设定 " + prog.Hz.ToString("G3", CultureInfo.InvariantCulture) + " Hz｜实际写 " + writeHz.ToString("F1", CultureInfo.InvariantCulture) + " Hz";
                        // When the set rate exceeds the measured link rate by more than 5% (set
                        // 100 Hz against a 50 Hz link), every frame is already being written, and
                        // the status says so.
                        if (recvHz > 0 && prog.Hz > recvHz * 1.05) st += "｜链路仅 " + recvHz.ToString("F1", CultureInfo.InvariantCulture) + " Hz，已按链路全录（调低设定才会抽稀）";
                        nnStatus.Text = st;
                    });
                }
                catch { } // 窗体正在关闭
            }
        }

        // 记录遥传中出现过的字段。
        // 返回本条样本里是否出现了过去没见过的字段，调用方据此在 UI 线程合批刷新列表，
        // 避免每条样本都向 UI 队列压一次刷新消息，把界面线程淹死。
        /// <summary>
        /// 根据报文类型和更新掩码登记已出现的遥传字段。
        /// </summary>
        /// <param name="s">参数s：收到的遥传采样。</param>
        private bool NnDetectFields(Sample s)
        {
            // The return value compares Count before and after registration; it is true only when
            // this sample made the collection grow.
            int sizeBefore = nnTelemetrySeen.Count;
            int id = s.FrameId, mask = s.UpdatedMask;
            // Frames 1, 3 and 241–252 share the same attitude bits: bit 0 carries the angles and
            // bit 1 the angular rates.
            if (id == 1 || id == 3 || (id >= 241 && id <= 252))
            {
                if ((mask & 1) != 0) AddSeen3("roll", "pitch", "yaw");
                if ((mask & 2) != 0) AddSeen3("rate_roll", "rate_pitch", "rate_yaw");
            }
            if (id == 1 && (mask & 0x40) != 0) { nnTelemetrySeen.Add("altitude"); nnTelemetrySeen.Add("position_z_m"); }
            if (id == 2) { AddSeen3("accel_x", "accel_y", "accel_z"); AddSeen3("rate_roll", "rate_pitch", "rate_yaw"); AddSeen3("mag_x", "mag_y", "mag_z"); }
            // Bit 0x20 of frame 3 brings the stick activity flag, the three targets and ten
            // channels named sbus1 to sbus10.
            if (id == 3 && (mask & 0x20) != 0) { nnTelemetrySeen.Add("sbus_active"); AddSeen3("target_roll", "target_pitch", "target_yaw"); for (int i = 1; i <= 10; i++) nnTelemetrySeen.Add("sbus" + i); }
            if (id == 5) { nnTelemetrySeen.Add("altitude"); nnTelemetrySeen.Add("position_z_m"); }
            if (id == 7) AddSeen3("vx", "vy", "vz");
            if (id == 0x21) AddSeen3("torque_roll", "torque_pitch", "torque_yaw");
            if (id == 0x30) { nnTelemetrySeen.Add("latitude"); nnTelemetrySeen.Add("longitude"); nnTelemetrySeen.Add("altitude"); nnTelemetrySeen.Add("position_z_m"); AddSeen3("vx", "vy", "vz"); }
            if (id == 0x33) { nnTelemetrySeen.Add("position_x_m"); nnTelemetrySeen.Add("position_y_m"); nnTelemetrySeen.Add("position_z_m"); nnTelemetrySeen.Add("altitude"); }
            if (id == 0xF0) { nnTelemetrySeen.Add("pwm_pe9_us"); nnTelemetrySeen.Add("pwm_pe11_us"); nnTelemetrySeen.Add("pwm_pd12_us"); nnTelemetrySeen.Add("pwm_pd13_us"); }
            // In frames 241–252, bit 3 flags torques and bits 8..19 map to user1..user12. For
            // example, mask 0x300 registers user1 and user2.
            if (id >= 241 && id <= 252)
            {
                if ((mask & (1 << 3)) != 0) AddSeen3("torque_roll", "torque_pitch", "torque_yaw");
                for (int i = 0; i < 12; i++)
                    if ((mask & (1 << (8 + i))) != 0) nnTelemetrySeen.Add("user" + (i + 1));
            }
            return nnTelemetrySeen.Count > sizeBefore;
        }

        private void AddSeen3(string a, string b, string c) { nnTelemetrySeen.Add(a); nnTelemetrySeen.Add(b); nnTelemetrySeen.Add(c); }

        // 打开当前会话的 CSV，标题 = 时间 + 所选输入/输出字段（输出可选硬件回传或板卡参数），启动该会话的后台收集
        private void NnStartCollection(object sender, EventArgs e)
        {
            NnSessionInfo sess = nnCurrentSession;
            if (sess == null) { StationMessageBox.Show("请先点击“新开模型”，再开始收集数据。", Text); return; }
            // The same button toggles collection: pressing it while the current session collects
            // stops and saves it.
            if (sess.Collecting) { NnStopCollection(false); return; } // 再点一次 = 停止并保存该会话
            if (!serial.IsOpen) { StationMessageBox.Show("请先连接飞控串口。神经网络数据集只写入真实电路板回传数据。", Text); return; }
            // The list is rebuilt before its checked items are read, so fields seen up to now are
            // offered.
            NnRefreshInputList();
            var inputs = new List<string>(); var chosenConsts = new List<KeyValuePair<string, double>>();
            for (int i = 0; i < nnInputList.Items.Count; i++)
                if (nnInputList.GetItemChecked(i))
                {
                    var it = (NnTrainColumnItem)nnInputList.Items[i];
                    // Items named with const_ resolve to a user constant and those with pd_ to a
                    // board parameter; both are captured as a name and value pair at start. First
                    // throws if the constant is gone, while a missing board parameter comes back
                    // with a null Key and is skipped. Every other checked item becomes a telemetry
                    // input.
                    if (it.Name.StartsWith("const_", StringComparison.Ordinal)) { string cname = it.Name.Substring(6); var c = nnCollectConsts.First(k => k.Key == cname); chosenConsts.Add(new KeyValuePair<string, double>(c.Key, c.Value)); }
                    else if (it.Name.StartsWith("pd_", StringComparison.Ordinal)) { string pname = it.Name.Substring(3); var spec = NnBoardPdParams().FirstOrDefault(k => k.Key == pname); if (spec.Key != null) chosenConsts.Add(new KeyValuePair<string, double>(spec.Key, spec.Value)); }
                    else inputs.Add(it.Name);
                }
            if (inputs.Count + chosenConsts.Count == 0) { StationMessageBox.Show("请至少选择一个输入字段或添加自定义变量（输入逐时刻记录，学变化率后积分）。", Text); return; }
            var outputs = new List<string>(); var outputConsts = new List<KeyValuePair<string, double>>(); var specs = NnBoardPdParams();
            for (int i = 0; i < nnOutputList.Items.Count; i++) if (nnOutputList.GetItemChecked(i))
                {
                    var it = (NnTrainColumnItem)nnOutputList.Items[i];
                    // A board parameter already chosen as an input constant is not added again as
                    // an output, which avoids duplicate const_ columns.
                    if (it.Name.StartsWith("pd_", StringComparison.Ordinal)) { string pname = it.Name.Substring(3); if (!chosenConsts.Any(k => k.Key == pname)) { var spec = specs.FirstOrDefault(k => k.Key == pname); if (spec.Key != null) outputConsts.Add(new KeyValuePair<string, double>(spec.Key, spec.Value)); } }
                    else outputs.Add(it.Name);
                }
            if (outputs.Count + outputConsts.Count == 0) { StationMessageBox.Show("请至少选择一个输出字段（回传信息或板卡参数）。", Text); return; }
            Directory.CreateDirectory(NnSessionDataDir);
            string name = nnDatasetNameBox.Text.Trim(); if (name.Length == 0) name = "数据集_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
            // Commas, double quotes and line breaks are removed from the user-typed name.
            name = name.Replace(",", "").Replace("\"", "").Replace("\r", "").Replace("\n", "");
            string path = Path.Combine(NnSessionDataDir, name + ".csv"); int k2 = 2;
            // Existing files are never overwritten: if "run.csv" exists, "run_N2.csv" is tried
            // next, then "run_N3.csv", and so on.
            while (File.Exists(path)) { path = Path.Combine(NnSessionDataDir, name + "_N" + k2 + ".csv"); k2++; }
            var header = new StringBuilder("time");
            for (int i = 0; i < inputs.Count; i++) header.Append(',').Append(inputs[i]);
            for (int i = 0; i < outputs.Count; i++) header.Append(',').Append(outputs[i]);
            for (int i = 0; i < chosenConsts.Count; i++) header.Append(",const_").Append(chosenConsts[i].Key);
            for (int i = 0; i < outputConsts.Count; i++) header.Append(",const_").Append(outputConsts[i].Key);
            header.Append(",updated_mask");
            lock (nnLock)
            {
                // Each file is written as UTF-8 with a byte-order mark. AutoFlush pushes every row
                // to disk as soon as it is written.
                sess.CollectWriter = new StreamWriter(path, false, new UTF8Encoding(true));
                sess.CollectWriter.AutoFlush = true; sess.CollectWriter.WriteLine(header.ToString());
                // The NaN and negative-infinity sentinels are consumed by NnSampleHook on the
                // first sample.
                sess.Hz = (double)nnHzBox.Value; sess.StartT = double.NaN; sess.LastT = double.NegativeInfinity; sess.FramesWritten = 0;
                sess.CollectCsvPath = path; sess.CollectMetaPath = Path.ChangeExtension(path, ".json");
                // Collecting is set last inside the lock, so the sample hook never sees a
                // collecting session with half-filled fields.
                sess.CollectInputs = inputs.ToArray(); sess.CollectOutputs = outputs.ToArray(); sess.CollectConstants = chosenConsts; sess.CollectOutputConsts = outputConsts; sess.Collecting = true;
            }
            sess.State = "收集中";
            RecordAchievement("nn_collect");
            // Selection, naming, rate and constant editing are disabled while the session
            // collects, so the file's columns cannot change under it.
            nnCollectButton.Text = "停止并保存"; SetButtonState(nnCollectButton, "positive"); nnInputList.Enabled = nnOutputList.Enabled = nnDatasetNameBox.Enabled = nnHzBox.Enabled = nnAddInputConst.Enabled = nnDelInputConst.Enabled = false;
            nnStatus.ForeColor = Color.Lime; nnStatus.Text = "● 正在收集…";
            NnRefreshSessions();
        }

        // 停止收集并保存当前会话
        /// <summary>
        /// 停止当前会话的数据收集。
        /// </summary>
        /// <param name="quiet">参数quiet：是否静默处理。</param>
        private void NnStopCollection(bool quiet)
        {
            NnSessionInfo sess = nnCurrentSession;
            // Without a current session that is collecting, the call does nothing.
            if (sess == null || !sess.Collecting) return;
            NnStopSessionCollection(sess, quiet);
        }
    }
}
