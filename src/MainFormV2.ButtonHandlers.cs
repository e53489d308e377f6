/*
 * Handles three form events: changing the live camera's capture format, importing a recorded CSV
 * flight file for analysis, and toggling automatic reconnect. A format change releases the
 * DirectShow session, waits briefly, and reopens it with the new format. If that fails, it tries
 * to reopen with the previous format. A generation counter and the cameraConfiguring flag stop
 * overlapping format requests from racing each other. Import loads the CSV off the UI thread, then
 * applies the recorded user names and the samples, using a ticket taken before the dialog opened.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Drawing.Drawing2D;
using System.Media;
using System.Windows.Forms;

namespace WaterRocketGroundStation
{
    public partial class MainFormV2 : StationForm
    {
        private async void ApplyCameraFormat(CameraFormat format)
        {
            // A change already in progress, an active recording, or a missing session leaves
            // nothing to reconfigure, so the call returns without touching the UI.
            if (this.cameraConfiguring || this.cameraRecording || this.cameraDirectShowSession == null)
            {
                return;
            }
            int index = this.cameraSelectedDeviceIndex;
            // Each call bumps the counter. After every await, a mismatch means a newer call has
            // taken over, so this one stops.
            int generation = ++this.cameraSettingsGeneration;
            // Saved before disposal so the failure path can reopen the camera with the format that
            // last worked.
            CameraFormat old = this.cameraDirectShowSession.CaptureFormat;
            this.cameraConfiguring = true;
            this.cameraConnectButton.Enabled = this.cameraRecordButton.Enabled = false;
            this.cameraState.Text = "● 正在应用摄像头格式…";
            // The device is released before a new session is opened on the same index.
            this.cameraDirectShowSession.Dispose();
            this.cameraDirectShowSession = null;
            try
            {
                Exception applyError = null;
                try
                {
                    await System.Threading.Tasks.Task.Delay(350);
                    if (this.formClosing || generation != this.cameraSettingsGeneration)
                    {
                        return;
                    }
                    this.cameraDirectShowSession = new DirectShowCameraSession(index, this.cameraPreviewHost.Handle,
                        this.cameraPreviewHost.ClientSize.Width, this.cameraPreviewHost.ClientSize.Height,
                        null, format);
                    // Stores the format the new session reports, which the session may have
                    // adjusted from the requested one.
                    this.cameraPreferredFormat = this.cameraDirectShowSession.CaptureFormat;
                    this.cameraState.Text = "● 摄像头已连接\r\n" + this.cameraDirectShowSession.CaptureDescription;
                    this.cameraState.ForeColor = ThemePalette.SuccessDark;
                }
                catch (Exception ex)
                {
                    // The error is only recorded here. Recovery and the message to the user happen
                    // after the catch block.
                    applyError = ex;
                }
                if (applyError != null)
                {
                    await System.Threading.Tasks.Task.Delay(350);
                    try
                    {
                        // If the form is closing or a newer request has taken over, no restore is
                        // tried. The session then stays null and the failure branch below runs.
                        if (!this.formClosing && generation == this.cameraSettingsGeneration)
                        {
                            this.cameraDirectShowSession = new DirectShowCameraSession(index, this.cameraPreviewHost.Handle,
                                this.cameraPreviewHost.ClientSize.Width, this.cameraPreviewHost.ClientSize.Height,
                                null, old);
                        }
                    }
                    catch
                    {
                    }
                    this.cameraState.Text = this.cameraDirectShowSession == null
                        ? "● 摄像头恢复失败，请重新连接"
                        : "● 已恢复原采集格式\r\n" + this.cameraDirectShowSession.CaptureDescription;
                    // With no session, the connect button and device choices return to their
                    // disconnected state so the user can reconnect by hand.
                    if (this.cameraDirectShowSession == null)
                    {
                        this.cameraConnectButton.Text = "连接摄像头";
                        this.cameraDeviceBox.Enabled = this.cameraLegacyMode.Enabled = true;
                    }
                    if (!this.formClosing)
                    {
                        this.ShowLargeMessage("格式应用失败", applyError.Message);
                    }
                }
            }
            finally
            {
                // This also runs after the early return on a superseded request, so the flag is
                // always cleared.
                this.cameraConfiguring = false;
                if (!this.formClosing)
                {
                    this.cameraConnectButton.Enabled = this.cameraRecordButton.Enabled = true;
                }
            }
        }

        private async void ImportAnalysisButton_Click(object sender, EventArgs e)
        {
            // Taken before the dialog opens and handed to SetAnalysisSource with the loaded data.
            int ticket = this.AchievementTicket();
            using (OpenFileDialog dialog = new OpenFileDialog { Filter = "CSV 飞行数据|*.csv", InitialDirectory = System.IO.Path.Combine(this.dataDir, "数据") })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                Control source = sender as Control;
                // The clicked control stays disabled until loading ends, blocking a second import
                // meanwhile.
                if (source != null) source.Enabled = false;
                try {
                List<Sample> data = await StationDiagnostics.Run<List<Sample>>(() => this.LoadAnalysisCsv(dialog.FileName), "ImportAnalysis");
                // The form may have closed while the file was loading, so the results are dropped.
                if (this.formClosing || this.IsDisposed) return;
                using (StationDiagnostics.Measure("文件/提交分析结果"))
                { this.ApplyRecordedUserNames(RecordedUserNames.Read(dialog.FileName)); this.SetAnalysisSource(data, ticket); }
                }
                catch (Exception ex) { StationDiagnostics.RecordException("文件/分析导入", ex); StationMessageBox.Show("导入失败：" + ex.Message, this.Text); }
                finally { if (source != null && !source.IsDisposed) source.Enabled = true; }
            }
        }

        private async void AutoReconnectBox_CheckedChanged(object sender, EventArgs e)
        {
            // The setting is saved on every toggle. A pending reconnect is cancelled only when the
            // box is unchecked.
            this.SaveNamingSettings();
            if (!this.autoReconnectBox.Checked && this.reconnectScheduled)
            {
                await this.CancelAutomaticReconnect();
            }
        }
    }
}
