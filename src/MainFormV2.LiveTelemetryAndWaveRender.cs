/*
 * Shows incoming flight samples on the live status controls and renders the waveform chart from
 * the buffered samples in waveTelemetry. UpdateLive pushes one sample into labels, grids, trend
 * cells, the attitude views and the path. AppendWave adds points as they arrive, and
 * RebuildSingleWaveRender re-projects a visible time window. That rebuild reads a hierarchical
 * min/max envelope index, which EnsureWaveEnvelopeIndex extends lazily and QueryWaveEnvelope
 * reads. waveRenderStates caches the last projection for each render target so that unchanged
 * views are not rebuilt, and ClearWaveData resets the samples, that cache and the index together.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

namespace WaterRocketGroundStation
{
    public partial class MainFormV2 : StationForm
    {
        /// <summary>
        /// The text controls are refreshed only while the flight-status page is showing and the
        /// form is not minimised. The horizon, the 3D model and the path are updated for every
        /// sample so they stay current when the page comes back.
        /// </summary>
        void UpdateLive(Sample s, bool updatePath = true)
        {
            if (currentPageName == "飞控状态" && Visible && WindowState != FormWindowState.Minimized)
            {
                // The mode is judged from at most the last 400 samples. With 1000 samples the scan
                // starts at index 600, and with 100 it starts at 0.
                int start = Math.Max(0, telemetry.Count - 400); bool guided = IsGuidedMode(telemetry, start); string mode = guided ? "制导模式" : "自稳模式";
                liveFlightMode.Text = "飞行模式：" + mode; liveFlightMode.ForeColor = guided ? Color.Lime : Color.Orange;
                liveRoll.Text = s.Angle[0].ToString("F2") + "°"; livePitch.Text = s.Angle[1].ToString("F2") + "°"; liveYaw.Text = s.Angle[2].ToString("F2") + "°";
                liveRate.Text = string.Format("{0:F1} / {1:F1} / {2:F1} °/s", s.Rate[0], s.Rate[1], s.Rate[2]);
                liveAccel.Text = string.Format("{0:F2} / {1:F2} / {2:F2} m/s²", s.Acceleration[0], s.Acceleration[1], s.Acceleration[2]);
                liveTorque.Text = string.Format("{0:F1} / {1:F1} / {2:F1}", s.Torque[0], s.Torque[1], s.Torque[2]);
                // Horizontal speed is the magnitude of the X/Y velocity. For example, 3 and 4 m/s
                // give 5 m/s.
                double horizontal = Math.Sqrt(s.Velocity[0] * s.Velocity[0] + s.Velocity[1] * s.Velocity[1]);
                flightInfo.Text = string.Format("高度 {0:F2} m    水平速度 {1:F2} m/s    垂直速度 {2:F2} m/s", s.Position[2], horizontal, s.Velocity[2]);
                // The row-count guard stops writes before the grid rows exist. The trend cells are
                // grouped in threes: indices 0–2 hold angle, 3–5 hold rate and 6–8 hold
                // acceleration, one per axis.
                if (statusGrid.Rows.Count >= 3)
                {
                    SetStatusRow(0, string.Format("{0:F2} °", s.Angle[0]), string.Format("{0:F2} °", s.Angle[1]), string.Format("{0:F2} °", s.Angle[2]));
                    SetStatusRow(1, string.Format("{0:F2} °/s", s.Rate[0]), string.Format("{0:F2} °/s", s.Rate[1]), string.Format("{0:F2} °/s", s.Rate[2]));
                    SetStatusRow(2, string.Format("{0:F3} m/s²", s.Acceleration[0]), string.Format("{0:F3} m/s²", s.Acceleration[1]), string.Format("{0:F3} m/s²", s.Acceleration[2]));
                    for (int axis = 0; axis < 3; axis++)
                    {
                        statusTrends[axis].AddValue(s.Angle[axis]);
                        statusTrends[3 + axis].AddValue(s.Rate[axis]);
                        statusTrends[6 + axis].AddValue(s.Acceleration[axis]);
                    }
                }
                if (statusDetailGrid.Rows.Count >= 7)
                {
                    statusDetailGrid.Rows[0].Cells[2].Value = mode;
                    statusDetailGrid.Rows[1].Cells[2].Value = s.HasDifferentialGps ? "有效" : "NULL";
                    statusDetailGrid.Rows[2].Cells[2].Value = s.Position[2].ToString("F2") + " m";
                    statusDetailGrid.Rows[3].Cells[2].Value = horizontal.ToString("F2") + " m/s";
                    statusDetailGrid.Rows[4].Cells[2].Value = s.Velocity[2].ToString("F2") + " m/s";
                    // Latitude and longitude are written only for samples with GPS, so the last
                    // known values stay in the grid for samples without it.
                    if (s.HasGps)
                    {
                        statusDetailGrid.Rows[5].Cells[2].Value = s.Latitude.ToString("F7") + " °";
                        statusDetailGrid.Rows[6].Cells[2].Value = s.Longitude.ToString("F7") + " °";
                    }
                }
            }
            liveHorizon.Roll = s.Angle[0]; liveHorizon.Pitch = s.Angle[1]; liveHorizon.Yaw = s.Angle[2];
            // Invalidate is skipped for hidden controls to avoid repaint work, but the angles are
            // still stored so the view is correct once it is shown.
            if (liveHorizon.Visible) liveHorizon.Invalidate();
            statusModel.Roll = s.Angle[0]; statusModel.Pitch = s.Angle[1]; statusModel.Yaw = s.Angle[2];
            statusModel.MoveX = s.Position[0]; statusModel.MoveY = s.Position[1]; statusModel.MoveZ = s.Position[2]; if (statusModel.Visible) statusModel.Invalidate();
            // Path points are added only for samples flagged as differential. An absolute GPS fix
            // is used when present, otherwise the local X/Y position in metres.
            if (updatePath && s.HasDifferentialGps)
            {
                if (s.HasGps) { gpsText.Text = gpsPathText.Text = string.Format("差分 GPS：{0:F7}, {1:F7}", s.Latitude, s.Longitude); path.AddGps(s.Latitude, s.Longitude); }
                else { gpsText.Text = gpsPathText.Text = string.Format("差分位置：X {0:F2} m, Y {1:F2} m", s.Position[0], s.Position[1]); path.AddRelative(s.Position[0], s.Position[1]); }
            }
        }
        /// <summary>
        /// Fills columns 1–3 of a status row with the X, Y and Z texts.
        /// </summary>
        void SetStatusRow(int row, string x, string y, string z) { statusGrid.Rows[row].Cells[1].Value = x; statusGrid.Rows[row].Cells[2].Value = y; statusGrid.Rows[row].Cells[3].Value = z; }
        void ToggleLiveWavePlotting(object sender, EventArgs e)
        {
            // When plotting is already on, the same button stops it and re-applies the axis scale.
            if (liveWavePlotting) { StopLiveWavePlotting(); ApplyWaveScale(); return; }
            liveWavePlotting = true; viewingHistoricalData = false; liveWaveButton.Text = "停止实时绘图"; SetButtonState(liveWaveButton, "positive");
            // Clearing between BeginInit/EndInit batches the chart changes. The finally block
            // makes sure the chart leaves init mode even if clearing throws.
            waveChart.SuspendLayout(); waveChart.BeginInit();
            try { ClearWaveData(); }
            finally { waveChart.EndInit(); waveChart.ResumeLayout(false); }
            // NaN and DateTime.MinValue mark the start time and origin as not yet known.
            // SaveCurrentTee checks for MinValue before registering a recording pair.
            liveWaveStartTime = double.NaN; liveWaveOriginUtc = DateTime.MinValue; lastWaveScaleUpdateMs = -1000;
            // The camera is started only if synchronisation is ticked and no recording is running.
            // StopLiveWavePlotting stops it again only when cameraRecordingStartedWithWave is set.
            waveChart.Invalidate(false); if (cameraWaveSync.Checked && !cameraRecording) StartCameraRecording(true);
        }
        void SaveCurrentTee(object sender, EventArgs e)
        {
            if (waveTelemetry.Count == 0) { StationMessageBox.Show("当前还没有已绘出的波形，请先开始实时绘图或读取 WRW / 旧 TEE 文件。", Text); return; }
            // An empty result from the file chooser means the user cancelled, so nothing is
            // written.
            string file = ChooseOutputFile(Path.Combine(dataDir, "波形"), ".wrw", "真实波形", "WRW 遥测波形"); if (string.IsNullOrEmpty(file)) return;
            try {
                // The list is copied so that the file, the recording pair and the comparison entry
                // all use the same fixed set of samples, even if waveTelemetry changes later.
                List<Sample> snapshot = waveTelemetry.ToList();
                double firstTime = snapshot[0].T;
                StationAtomicFile.Write(file, writer =>
                {
                    writer.WriteLine("# WATERPOCKET WRW 1");
                    WriteRawDataHeader(writer, true);
                    // Times are rebased so the first sample is at zero, and negative results are
                    // clamped. If the first T is 12.5, a sample at 13.0 is written as 0.5.
                    foreach (Sample sample in snapshot) writer.WriteLine(TeeLine(CloneSampleAtTime(sample, Math.Max(0d, sample.T - firstTime))));
                });
                // A pair is registered only for live data with a known start time. Its end is the
                // origin plus the rebased duration, so 8.2 s of data ends 8.2 s after the origin.
                if (!viewingHistoricalData && liveWaveOriginUtc != DateTime.MinValue)
                    recordingPairs.Register(file, false, liveWaveOriginUtc, liveWaveOriginUtc.AddSeconds(Math.Max(0d, snapshot.Last().T - firstTime)));
                // Paths are compared case-insensitively so that re-saving the same file does not
                // add a second comparison entry. The entry holds rebased clones, not the live
                // Sample objects.
                if (!teeComparisonWaves.Any(x => string.Equals(x.FilePath, file, StringComparison.OrdinalIgnoreCase)))
                { teeComparisonWaves.Add(new TeeComparisonWave { Name = Path.GetFileNameWithoutExtension(file), FilePath = file, Samples = snapshot.Select(x => CloneSampleAtTime(x, Math.Max(0d, x.T - firstTime))).ToList(), Quantity = 0 }); RefreshMultiTeeFileList(teeComparisonWaves.Count - 1); }
                SetRecordingFeedback("WRW 已完整保存：" + Path.GetFileName(file), false);
                ShowSuccessNotice("当前已绘波形已保存：\n" + file);
            }
            catch (Exception ex) { StationDiagnostics.RecordException("SaveCurrentTee", ex); SetRecordingFeedback("WRW 保存失败，原文件保留：" + ex.Message, true); StationMessageBox.Show("无法保存当前 WRW 波形：" + ex.Message, Text); }
        }
        void StopLiveWavePlotting()
        {
            // The flag is cleared before the rebuild so the view is re-projected as a stopped,
            // non-live chart.
            liveWavePlotting = false; RebuildSingleWaveRenderForCurrentView(); liveWaveStartTime = double.NaN; liveWaveButton.Text = "开始实时绘图"; SetButtonState(liveWaveButton, "normal");
            if (cameraRecording && cameraRecordingStartedWithWave) StopCameraRecording(false);
        }
        /// <summary>
        /// Makes a copy with a new time and its own arrays, so changing the copy does not touch the
        /// source. The fixed copy lengths (3, 4, 12 and 10) require source arrays at least that
        /// long, or Array.Copy throws.
        /// </summary>
        Sample CloneSampleAtTime(Sample source, double time)
        {
            Sample sample = new Sample { T = time, Latitude = source.Latitude, Longitude = source.Longitude, HasGps = source.HasGps, HasDifferentialGps = source.HasDifferentialGps, HasSbus = source.HasSbus, FrameId = source.FrameId, UpdatedMask = source.UpdatedMask };
            Array.Copy(source.Angle, sample.Angle, 3); Array.Copy(source.Setpoint, sample.Setpoint, 3); Array.Copy(source.Rate, sample.Rate, 3); Array.Copy(source.Servo, sample.Servo, 3); Array.Copy(source.Torque, sample.Torque, 3); Array.Copy(source.Position, sample.Position, 3); Array.Copy(source.Velocity, sample.Velocity, 3); Array.Copy(source.Acceleration, sample.Acceleration, 3); Array.Copy(source.Control, sample.Control, 3); Array.Copy(source.Pwm, sample.Pwm, 4); Array.Copy(source.Mag, sample.Mag, 3); Array.Copy(source.UserData, sample.UserData, 12); Array.Copy(source.Sbus, sample.Sbus, 10);
            return sample;
        }
        void AppendWave(Sample s, bool updateDensity = true)
        {
            // An UpdatedMask of 0 means every channel group is new. Otherwise bits 0–3 select
            // angle, rate, acceleration and torque, bits 8–19 the twelve user channels, bit 20 PWM
            // and bit 21 Mag. For example, mask 5 appends only angle and acceleration.
            bool full = s.UpdatedMask == 0;
            for (int axis = 0; axis < 3; axis++)
            {
                // The series layout is fixed: 0–11 hold the four three-axis groups, 12–23 the user
                // data, 24–27 PWM and 28–30 Mag.
                if (full || (s.UpdatedMask & 1) != 0) waveChart.Series[axis].Points.AddXY(s.T, s.Angle[axis]);
                if (full || (s.UpdatedMask & 2) != 0) waveChart.Series[3 + axis].Points.AddXY(s.T, s.Rate[axis]);
                if (full || (s.UpdatedMask & 4) != 0) waveChart.Series[6 + axis].Points.AddXY(s.T, s.Acceleration[axis]);
                if (full || (s.UpdatedMask & 8) != 0) waveChart.Series[9 + axis].Points.AddXY(s.T, s.Torque[axis]);
            }
            for (int c = 0; c < 12; c++) if (full || (s.UpdatedMask & (1 << (8 + c))) != 0) waveChart.Series[12 + c].Points.AddXY(s.T, s.UserData[c]);
            if (full || (s.UpdatedMask & (1 << 20)) != 0) for (int x = 0; x < 4; x++) waveChart.Series[24 + x].Points.AddXY(s.T, s.Pwm[x]);
            if (full || (s.UpdatedMask & (1 << 21)) != 0) for (int x = 0; x < 3; x++) waveChart.Series[28 + x].Points.AddXY(s.T, s.Mag[x]);
            if (updateDensity)
            {
                int pointCount = WaveMaximumPointCount();
                // The density is recomputed only when the largest series reaches 1, 201 or 501
                // points. These are the counts where UpdateWaveRenderingDensity changes markers or
                // line type, so each point avoids a restyle of every series.
                switch (pointCount) { case 1: case 201: case 501: UpdateWaveRenderingDensity(pointCount); break; }
            }
        }
        /// <summary>
        /// Binary search for the first index whose T is not below the given time, or Count if there
        /// is none. It assumes waveTelemetry is in ascending T order. For T = {0, 1, 2} and time
        /// 1.5 it returns 2.
        /// </summary>
        int WaveSampleLowerBound(double time)
        {
            int low = 0, high = waveTelemetry.Count;
            while (low < high)
            {
                int mid = low + (high - low) / 2;
                if (waveTelemetry[mid].T < time) low = mid + 1; else high = mid;
            }
            return low;
        }
        void RebuildSingleWaveRenderForCurrentView()
        {
            using (StationDiagnostics.Measure("绘图/视窗数据准备", 50))
            {
            // The method returns early in multi-file mode, with no data, or after the chart is
            // disposed.
            if (IsMultiTeeMode || waveTelemetry.Count == 0 || waveChart.IsDisposed) return;
            double first = waveTelemetry[0].T, last = waveTelemetry[waveTelemetry.Count - 1].T;
            if (IsSingleQuantityCompareMode)
            {
                // Each visible compare area is rebuilt from its own zoom window.
                int compareBudget = Math.Max(400, Math.Min(2000, waveChart.ClientSize.Width * 2));
                foreach (ChartArea area in waveChart.ChartAreas.Cast<ChartArea>().Where(a => a.Visible && a.Name.StartsWith("C", StringComparison.Ordinal)))
                {
                    double areaMinimum = area.AxisX.ScaleView.IsZoomed ? area.AxisX.ScaleView.ViewMinimum : area.AxisX.Minimum;
                    double areaMaximum = area.AxisX.ScaleView.IsZoomed ? area.AxisX.ScaleView.ViewMaximum : area.AxisX.Maximum;
                    // A NaN or inverted axis range falls back to the full data range.
                    if (double.IsNaN(areaMinimum) || double.IsNaN(areaMaximum) || areaMaximum <= areaMinimum) { areaMinimum = first; areaMaximum = last; }
                    // An 8% margin is added on each side, then clamped to the data. The range
                    // 10–20 becomes 9.2–20.8.
                    double areaMargin = Math.Max(0.000001, (areaMaximum - areaMinimum) * 0.08);
                    RebuildSingleWaveRender(Math.Max(first, areaMinimum - areaMargin), Math.Min(last, areaMaximum + areaMargin), compareBudget, area.Name);
                }
                return;
            }
            double span = Math.Max(0.001, (double)xSpan.Value);
            // If the data is no longer than the span, the window starts at the first sample.
            // Otherwise it starts at the first sample plus the scroll offset. With data from 0 to
            // 30, a span of 10 and a scroll of 5, the window is 5–15.
            double maximumStart = Math.Max(0, last - first - span), minimum = maximumStart <= 0 ? first : first + waveScroll.Value, maximum = Math.Min(last, minimum + span);
            // In scroll mode the margin is at least 1 time unit. A zoomed area replaces both the
            // window and the margin with its own view.
            double margin = Math.Max(1d, span * 0.08);
            ChartArea zoomed = waveChart.ChartAreas.Cast<ChartArea>().FirstOrDefault(a => a.Visible && a.AxisX.ScaleView.IsZoomed);
            if (zoomed != null) { minimum = zoomed.AxisX.ScaleView.ViewMinimum; maximum = zoomed.AxisX.ScaleView.ViewMaximum; margin = Math.Max(0.000001, (maximum - minimum) * 0.08); }
            int renderBudget = Math.Max(400, Math.Min(2000, waveChart.ClientSize.Width * 2));
            RebuildSingleWaveRender(Math.Max(first, minimum - margin), Math.Min(last, maximum + margin), renderBudget);
            }
        }
        /// <summary>
        /// Maps a flat channel number to its sample field, using the same layout as the chart
        /// series.
        /// </summary>
        double WaveChannelValue(Sample s, int c) { return c < 3 ? s.Angle[c] : c < 6 ? s.Rate[c - 3] : c < 9 ? s.Acceleration[c - 6] : c < 12 ? s.Torque[c - 9] : c < 24 ? s.UserData[c - 12] : c < 28 ? s.Pwm[c - 24] : s.Mag[c - 28]; }
        /// <summary>
        /// Converts a channel number to its UpdatedMask bit. Channels 0–11 map to bits 0–3 (c/3),
        /// channels 12–23 to bits 8–19 (c-4), PWM to bit 20 and Mag to bit 21. For example, channel
        /// 15 uses bit 11. NaN and infinite values count as not updated, so they never reach the
        /// chart.
        /// </summary>
        bool WaveChannelUpdated(Sample s, int c) { int group = c < 12 ? c / 3 : c < 24 ? c - 4 : c < 28 ? 20 : 21; double value = WaveChannelValue(s, c); return (s.UpdatedMask == 0 || (s.UpdatedMask & (1 << group)) != 0) && !double.IsNaN(value) && !double.IsInfinity(value); }
        /// <summary>
        /// Envelopes store sample indices, not values, and a negative First marks a channel with no
        /// sample yet. Because the comparisons are strict, ties keep the earlier index.
        /// </summary>
        void AddEnvelopeSample(WaveEnvelope target, int index)
        {
            Sample sample = waveTelemetry[index];
            for (int channel = 0; channel < WaveChannelCount; channel++)
            {
                if (!WaveChannelUpdated(sample, channel)) continue;
                if (target.First[channel] < 0) target.First[channel] = target.Min[channel] = target.Max[channel] = index;
                target.Last[channel] = index;
                double value = WaveChannelValue(sample, channel);
                if (value < WaveChannelValue(waveTelemetry[target.Min[channel]], channel)) target.Min[channel] = index;
                if (value > WaveChannelValue(waveTelemetry[target.Max[channel]], channel)) target.Max[channel] = index;
            }
        }
        /// <summary>
        /// Assumes source covers samples after target. First is kept from target and Last comes
        /// from source, while Min and Max take whichever sample value is more extreme.
        /// </summary>
        void MergeEnvelope(WaveEnvelope target, WaveEnvelope source)
        {
            for (int channel = 0; channel < WaveChannelCount; channel++)
            {
                if (source.First[channel] < 0) continue;
                if (target.First[channel] < 0) { target.First[channel] = source.First[channel]; target.Min[channel] = source.Min[channel]; target.Max[channel] = source.Max[channel]; }
                target.Last[channel] = source.Last[channel];
                if (WaveChannelValue(waveTelemetry[source.Min[channel]], channel) < WaveChannelValue(waveTelemetry[target.Min[channel]], channel)) target.Min[channel] = source.Min[channel];
                if (WaveChannelValue(waveTelemetry[source.Max[channel]], channel) > WaveChannelValue(waveTelemetry[target.Max[channel]], channel)) target.Max[channel] = source.Max[channel];
            }
        }
        /// <summary>
        /// Extends the index only over samples not yet indexed. If the list has shrunk, or its
        /// first Sample object has changed, the list was cleared or trimmed and the whole index is
        /// rebuilt.
        /// </summary>
        void EnsureWaveEnvelopeIndex()
        {
            if (waveTelemetry.Count == 0) return;
            if (waveEnvelopeIndexed > waveTelemetry.Count || !ReferenceEquals(waveEnvelopeFirstSample, waveTelemetry[0]))
            { waveEnvelopeLevels.Clear(); waveEnvelopeIndexed = 0; waveEnvelopeFirstSample = waveTelemetry[0]; }
            if (waveEnvelopeLevels.Count == 0) waveEnvelopeLevels.Add(new List<WaveEnvelope>());
            while (waveEnvelopeIndexed < waveTelemetry.Count)
            {
                int blockIndex = waveEnvelopeIndexed++;
                // A new level-0 block starts at every multiple of WaveEnvelopeBlockSize, so the
                // last block may still be partial.
                if (blockIndex % WaveEnvelopeBlockSize == 0) waveEnvelopeLevels[0].Add(new WaveEnvelope());
                AddEnvelopeSample(waveEnvelopeLevels[0][blockIndex / WaveEnvelopeBlockSize], blockIndex);
                // When a block fills, blocks merge like a binary counter. After 4 full blocks,
                // level-0 blocks 2 and 3 form level-1 entry 1, then level-1 entries 0 and 1 form
                // level-2 entry 0, and the loop stops when the halved count becomes odd.
                if (waveEnvelopeIndexed % WaveEnvelopeBlockSize == 0)
                {
                    int pair = waveEnvelopeIndexed / WaveEnvelopeBlockSize;
                    for (int level = 0; pair % 2 == 0; pair /= 2)
                    {
                        if (waveEnvelopeLevels.Count <= level + 1) waveEnvelopeLevels.Add(new List<WaveEnvelope>());
                        WaveEnvelope merged = new WaveEnvelope();
                        MergeEnvelope(merged, waveEnvelopeLevels[level][pair - 2]);
                        MergeEnvelope(merged, waveEnvelopeLevels[level][pair - 1]);
                        waveEnvelopeLevels[++level].Add(merged);
                    }
                }
            }
        }
        /// <summary>
        /// Covers [begin, end) with single samples at unaligned edges and the largest aligned node
        /// that fits. With block size B, a range from 4B to 10B uses level-2 node 1 (4B–8B), then
        /// level-1 node 4 (8B–10B). The index must already extend to end.
        /// </summary>
        WaveEnvelope QueryWaveEnvelope(int begin, int end)
        {
            WaveEnvelope result = new WaveEnvelope();
            while (begin < end)
            {
                if (begin % WaveEnvelopeBlockSize != 0 || end - begin < WaveEnvelopeBlockSize) { AddEnvelopeSample(result, begin++); continue; }
                int block = begin / WaveEnvelopeBlockSize, level = 0, span = WaveEnvelopeBlockSize;
                while (level + 1 < waveEnvelopeLevels.Count && block % 2 == 0 && (long)span * 2 <= end - begin) { block /= 2; span *= 2; level++; }
                MergeEnvelope(result, waveEnvelopeLevels[level][block]);
                begin += span;
            }
            return result;
        }
        // Renders the given time range either into all waveform series or only
        // into the series of one chart area.
        void RebuildSingleWaveRender(double minimum, double maximum, int maximumSamples, string chartArea = null)
        {
            if (waveTelemetry.Count == 0 || IsMultiTeeMode) return;
            // The key "*" stands for a whole-chart render, and an area name for a single compare
            // area.
            string renderKey = chartArea ?? "*";
            // The signature records each channel's Enabled flag and chart area, so toggling or
            // moving a series forces a rebuild.
            string signature = string.Join(";", waveChart.Series.Cast<Series>().Take(WaveChannelCount).Select(series => series.Enabled + ":" + series.ChartArea));
            WaveRenderState previous;
            if (waveRenderStates.TryGetValue(renderKey, out previous))
            {
                // Reused configuration must not rebuild unchanged projections.
                bool sameProjection = ReferenceEquals(previous.First, waveTelemetry[0]) && ReferenceEquals(previous.Last, waveTelemetry[waveTelemetry.Count - 1]) && previous.Count == waveTelemetry.Count && previous.Budget == maximumSamples && previous.Minimum == minimum && previous.Maximum == maximum && previous.Channels == signature;
                if (sameProjection) return;
            }
            // A whole-chart render replaces every cached state. An area render removes the
            // whole-chart state because the points it described are being changed.
            if (chartArea == null) waveRenderStates.Clear(); else waveRenderStates.Remove("*");
            waveRenderStates[renderKey] = new WaveRenderState { First = waveTelemetry[0], Last = waveTelemetry[waveTelemetry.Count - 1], Count = waveTelemetry.Count, Budget = maximumSamples, Minimum = minimum, Maximum = maximum, Channels = signature };
            waveRenderBuildCount++;
            // Keep one context sample on each side.
            int firstInput = Math.Max(0, WaveSampleLowerBound(minimum) - 1);
            // The tiny offset includes a sample that lies exactly at the maximum. The +1 adds one
            // context sample past it, so lines run to the window edge.
            int lastInput = Math.Min(waveTelemetry.Count, WaveSampleLowerBound(maximum + 0.000000001) + 1);
            // At least one sample is always taken.
            lastInput = Math.Min(waveTelemetry.Count, Math.Max(firstInput + 1, lastInput));
            EnsureWaveEnvelopeIndex();
            // Each bucket can emit up to four points per channel, so the budget is divided by
            // four. A budget of 1600 gives 400 buckets.
            int buckets = Math.Max(1, Math.Max(100, maximumSamples) / 4);
            waveChart.BeginInit();
            try
            {
                // Helper series ("__") and multi-file series keep their points.
                foreach (Series series in waveChart.Series)
                    if (!series.Name.StartsWith("__", StringComparison.Ordinal) && !series.Name.StartsWith("MultiTeeSeries", StringComparison.Ordinal) && (chartArea == null || series.ChartArea == chartArea)) series.Points.Clear();
                // When the window fits within the budget, every sample is plotted and the bucket
                // loop below does nothing.
                bool direct = lastInput - firstInput <= maximumSamples;
                if (direct)
                {
                    for (int i = firstInput; i < lastInput; i++)
                        for (int c = 0; c < WaveChannelCount; c++)
                            if (waveChart.Series[c].Enabled && (chartArea == null || waveChart.Series[c].ChartArea == chartArea) && WaveChannelUpdated(waveTelemetry[i], c)) waveChart.Series[c].Points.AddXY(waveTelemetry[i].T, WaveChannelValue(waveTelemetry[i], c));
                }
                // Min/Max/First/Last buckets retain zero-crossings, spikes and channel
                // gaps while bounding every rebuild to a fixed visible sample budget.
                int firstBucketSample = direct ? lastInput : firstInput;
                for (int b = 0; b < buckets && firstBucketSample < lastInput; b++)
                {
                    // Bucket edges split the time range evenly, not the sample count, and the last
                    // bucket takes everything that remains. A time gap can therefore leave a
                    // bucket empty.
                    int lastBucketSample = b == buckets - 1 ? lastInput : Math.Min(lastInput, WaveSampleLowerBound(minimum + (maximum - minimum) * (b + 1) / buckets));
                    if (lastBucketSample <= firstBucketSample) continue;
                    WaveEnvelope envelope = QueryWaveEnvelope(firstBucketSample, lastBucketSample); firstBucketSample = lastBucketSample;
                    for (int c = 0; c < WaveChannelCount; c++)
                    {
                        if (!waveChart.Series[c].Enabled || (chartArea != null && waveChart.Series[c].ChartArea != chartArea) || envelope.First[c] < 0) continue;
                        // The four indices are sorted so points go in time order, and repeated
                        // indices are emitted once. First = 10, Min = 10, Max = 14, Last = 17
                        // plots 10, 14 and 17.
                        int[] order = new[] { envelope.First[c], envelope.Min[c], envelope.Max[c], envelope.Last[c] };
                        Array.Sort(order);
                        int lastAdded = -1;
                        foreach (int idx in order)
                        {
                            if (idx == lastAdded) continue;
                            lastAdded = idx;
                            waveChart.Series[c].Points.AddXY(waveTelemetry[idx].T, WaveChannelValue(waveTelemetry[idx], c));
                        }
                    }
                }
            }
            finally { waveChart.EndInit(); }
            // The restyle uses the new point count because the rebuild can move it across the 200
            // or 500 thresholds.
            UpdateWaveRenderingDensity(WaveMaximumPointCount());
            waveChart.Invalidate(false);
        }
        /// <summary>
        /// Returns the largest point count among non-helper series, or 0 if all are empty.
        /// </summary>
        int WaveMaximumPointCount()
        {
            int result = 0; foreach (Series series in waveChart.Series) if (!series.Name.StartsWith("__", StringComparison.Ordinal) && series.Points.Count > result) result = series.Points.Count; return result;
        }
        void UpdateWaveRenderingDensity(int pointCount)
        {
            // Markers are shown only for 1–200 points, which keeps sparse data visible without
            // cluttering dense data.
            bool showMarkers = pointCount > 0 && pointCount <= 200;
            // FastLine is used only above 500 points with no zoomed area.
            // Dashed series always stay Line.
            bool useLines = pointCount > 500 && !waveChart.ChartAreas.Cast<ChartArea>().Any(a => a.Visible && a.AxisX.ScaleView.IsZoomed);
            foreach (Series series in waveChart.Series) if (!series.Name.StartsWith("__", StringComparison.Ordinal))
            {
                series.MarkerStyle = showMarkers ? MarkerStyle.Circle : MarkerStyle.None;
                series.MarkerSize = showMarkers ? 3 : 0;
                series.ChartType = useLines && series.BorderDashStyle == ChartDashStyle.Solid ? SeriesChartType.FastLine : SeriesChartType.Line;
                // The line width is at least 1 pixel, even when the width control is set to zero.
                series.BorderWidth = Math.Max(1, (int)waveLineWidth.Value);
            }
        }
        /// <summary>
        /// The samples, render cache and envelope index are reset together so no cached projection
        /// or index node refers to removed samples. The scroll returns to its end with
        /// tail-following on.
        /// </summary>
        void ClearWaveData()
        {
            waveTelemetry.Clear(); waveRenderStates.Clear();
            waveEnvelopeLevels.Clear(); waveEnvelopeIndexed = 0; waveEnvelopeFirstSample = null;
            ClearChart(waveChart); waveFollowTail = true; waveScroll.SetValue(waveScroll.Maximum); waveScroll.Enabled = false; waveScrollPanel.Visible = false; liveWaveStartTime = double.NaN; lastWaveScaleUpdateMs = lastWaveRenderRebuildMs = -1000;
        }
        void ClearChart(Chart c)
        {
            // Unlike a rebuild, this clears every series, including helper and multi-file series.
            foreach (Series s in c.Series) s.Points.Clear(); if (c == waveChart) waveRenderStates.Clear();
            // Zoom-reset errors are ignored so that one failing axis does not stop the rest of the
            // reset.
            if (c != waveChart) return; foreach (ChartArea a in waveChart.ChartAreas) { try { a.AxisX.ScaleView.ZoomReset(0); a.AxisY.ScaleView.ZoomReset(0); } catch { } }
            // Calling UpdateWaveRenderingDensity(0) removes markers and restores the plain Line
            // type before new data arrives.
            waveMarkerTime = waveMarkerValue = double.NaN; waveMarkerAreaName = waveMarkerReadout = ""; waveShowingAllData = false; if (waveShowAllButton != null) waveShowAllButton.Text = "显示全部数据"; UpdateWaveRenderingDensity(0); EnsureWaveAxes();
        }
        void SelectCommunicationSoftware(object sender, EventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog { Filter = "通讯软件|*.exe|所有文件|*.*", Title = "选择外部通讯软件" };
            // A cancelled dialog leaves the stored path and status unchanged.
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            communicationSoftwarePath.Text = dialog.FileName; savedCommunicationSoftwarePath = dialog.FileName;
            communicationSoftwareState.Text = "外部通讯软件：已导入"; AppendCommunicationLog("已导入外部通讯软件：" + dialog.FileName);
        }
    }
}
