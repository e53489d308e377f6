/*
 * Handles cancelling serial auto-reconnect, starting and stopping real-time CSV recording of
 * telemetry, and filling the analysis observation texts. Starting a recording checks the frequency
 * and the port, creates a new file, writes a header, and hands the writer to a StationCsvRecorder
 * under csvLock. Stopping drains that recorder, registers the file's time span in recordingPairs,
 * and restores the button. The csvStopping and csvRecording flags decide whether a click starts,
 * stops or is ignored. Observation results are applied only if their ticket still matches
 * observationsGeneration.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.IO.Compression;
using System.IO.Ports;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms.DataVisualization.Charting;
using System.Windows.Forms;

namespace WaterRocketGroundStation
{
    public partial class MainFormV2: StationForm
    {
        private async Task StopSerialReconnectCompletely()
        {
            // Reconnect state is cleared and the cancel flag is raised before waiting, so the loop
            // below only has to outlast a parameter write already in progress.
            connectionAttemptId++;
            reconnectScheduled = false;
            pendingReconnectPort = "";
            serialReconnectTimer.Stop();
            parameterSendCancelRequested = true;
            if (parameterSendBusy) SetConnectionUi("● 正在取消重连", Color.DarkOrange, "状态：等待当前参数写入结束后关闭连接", "连接", Color.DarkOrange);
            while (parameterSendBusy && !formClosing && !IsDisposed) await Task.Delay(50);
            if (formClosing || IsDisposed) return;
            SerialPort old;
            // The port is swapped for a placeholder and serialGeneration is bumped under
            // serialCommandLock, so the old port is no longer reachable through serial before it
            // is disposed below.
            lock (serialCommandLock)
            {
                old = serial;
                serial = CreateSerialPlaceholder();
                serialGeneration++;
            }
            boardCommandChannelReady = false;
            connectionAttempting = false;
            receivedTelemetrySinceManualConnect = false;
            SetConnectionUi("● 已断开连接", Color.OrangeRed, "状态：自动重连已取消；单击连接可手动连接", "连接", Color.OrangeRed);
            await StationDiagnostics.Run(delegate { if (old != null) old.Dispose(); }, "CancelAutomaticReconnect");
        }

        async void CsvRecordButtonClicked(object sender, EventArgs e)
        {
            // A click during a stop is ignored, and a click while recording stops it.
            if (csvStopping) return;
            if (csvRecording)
            {
                await StopCsvRecorderAsync();
                return;
            }
            double hz = (double)csvFrequency.Value;
            // For example, 0.05 Hz or 2000 Hz is rejected before any file is chosen.
            if (hz < 0.1 || hz > 1000) { StationMessageBox.Show("记录频率应为 0.1～1000 Hz。", Text); return; }
            if (!serial.IsOpen) { StationMessageBox.Show("请先连接飞控串口。CSV 只记录真实回传数据。", Text); return; }
            string path = ChooseOutputFile(Path.Combine(dataDir, "数据"), ".csv", "真实数据", "CSV 飞行数据");
            if (string.IsNullOrEmpty(path)) return;
            try
            {
                if (csvRecorder != null) await csvRecorder.Stop();
                lock (csvLock)
                {
                    // FileMode.CreateNew throws if the file exists, and the catch below routes
                    // that to HandleCsvRecordingFailure. FileShare.Read lets other programs read
                    // the file while it grows, and UTF8Encoding(true) writes a byte-order mark.
                    csvWriter = new StreamWriter(new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read), new UTF8Encoding(true));
                    // The header is flushed at once, then AutoFlush is turned off.
                    WriteRawDataHeader(csvWriter, true); csvWriter.Flush(); csvWriter.AutoFlush = false;
                    // The origin is reset to MinValue, the start time to NaN, and the last sample
                    // times to negative infinity, so any real time compares greater.
                    csvHz = hz; csvRecordingFailure = ""; csvRecordingFile = path; csvRecordingOriginUtc = csvLastRecordedUtc = DateTime.MinValue; csvStartTime = double.NaN;
                    lastCsvSampleT = double.NegativeInfinity; for (int i = 0; i < csvLastFieldTimes.Length; i++) csvLastFieldTimes[i] = double.NegativeInfinity;
                    csvRecorder = new StationCsvRecorder(csvWriter, TeeLine, HandleCsvRecordingFailure);
                    csvRecording = true;
                }
                csvRecordButton.Text = "停止实时 CSV 记录";
                SetButtonState(csvRecordButton, "positive");
                RecordAchievement("csv_record");
                SetRecordingFeedback("CSV 记录中：" + Path.GetFileName(path) + "（各更新类别最高 " + hz.ToString("G") + " Hz）");
            }
            catch (Exception ex) { HandleCsvRecordingFailure(ex); }
        }

        async Task StopCsvRecorderAsync()
        {
            if (csvStopping) return;
            csvStopping = true;
            csvRecordButton.Enabled = false;
            // Both flags are set and the button disabled before the first await, so a repeated
            // click cannot re-enter.
            csvRecording = false;
            StationCsvRecorder recorder;
            lock (csvLock) recorder = csvRecorder;
            try
            {
                SetRecordingFeedback("CSV 正在完成写入…");
                using (var stopSpan = StationDiagnostics.Measure("文件/CSV队列排空与提交"))
                    if (recorder != null) await recorder.Stop(); else { if (csvWriter != null) { csvWriter.Flush(); csvWriter.Dispose(); } }
                // Fields are cleared only if no newer recorder has replaced the one just stopped.
                lock (csvLock) if (csvRecorder == recorder) { csvRecorder = null; csvWriter = null; }
                // Registration happens whether or not the recorder reported a failure.
                recordingPairs.Register(csvRecordingFile, false, csvRecordingOriginUtc, csvLastRecordedUtc);
                if (recorder == null || recorder.Failure == null)
                {
                    csvRecordingFailure = "";
                    SetRecordingFeedback("CSV 已停止并保存：" + Path.GetFileName(csvRecordingFile));
                    SetButtonState(csvRecordButton, "normal");
                }
                else HandleCsvRecordingFailure(recorder.Failure);
            }
            catch (Exception ex) { HandleCsvRecordingFailure(ex); }
            finally
            {
                csvStopping = false;
                if (!csvRecordButton.IsDisposed) { csvRecordButton.Text = "开始实时 CSV 记录"; csvRecordButton.Enabled = true; }
            }
        }

        /// <summary>
        /// Errors are already caught inside StopCsvRecorderAsync, so this async void wrapper does
        /// not throw.
        /// </summary>
        async void BeforeCsvPortChange()
        {
            await StopCsvRecorderAsync();
        }

        async Task BuildAnalysisObservationsAsync(List<Sample> data, string[] names, double low, double high, int ticket)
        {
            try
            {
                string[] texts = await StationDiagnostics.Run(() => new string[] { StationRecordedObservations.Distribution(data, names), StationRecordedObservations.Actuators(data, low, high) }, "BuildAnalysisObservationsAsync");
                // A newer request has bumped observationsGeneration, so the stale texts are
                // discarded.
                if (formClosing || IsDisposed || ticket != observationsGeneration) return;
                analysisDistribution.Text = texts[0];
                analysisActuators.Text = texts[1];
            }
            catch (Exception ex)
            {
                StationDiagnostics.RecordException("分析/观察结果", ex);
                // The error is shown only for the current ticket. It is always logged.
                if (ticket == observationsGeneration && !formClosing) analysisActuators.Text = "观察结果计算失败：" + ex.Message;
            }
        }
    }
}
