/*
 * Two handlers for the main form. The first lets the user pick several waveform record files,
 * reads each one and adds it to the shared teeComparisonWaves list, then refreshes the file list
 * and the comparison chart. The second encodes the custom text box and writes it to the open
 * serial port. Both disable the control that started them while they run and re-enable it in a
 * finally block. The text sender records the port and its generation number, then checks them
 * again under serialCommandLock just before writing, so a reconnect in between cancels the send.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Media;
using System.Runtime.CompilerServices;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using Microsoft.Win32;

namespace WaterRocketGroundStation
{
    public partial class MainFormV2 : StationForm
    {
        private async void ImportMultiTeeFiles(object sender)
        {
            // AutoScrollPosition.Y is negative when the view is scrolled down, so negating it
            // gives the current offset.
            int oldScroll = Math.Max(0, -waveChartViewport.AutoScrollPosition.Y);
            int maxScroll = Math.Max(0, waveChartViewport.AutoScrollMinSize.Height - waveChartViewport.ClientSize.Height);
            // The view stays pinned to the bottom if the dedicated import button started this, or
            // if the user was within 100 pixels of the bottom. For example, with maxScroll 900 and
            // oldScroll 820, 820 >= 800 gives true.
            bool keepNewImportVisible = sender == waveMultiImportButton || oldScroll >= Math.Max(0, maxScroll - 100);
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Filter = "遥测记录|*.wrw;*.tee;*.csv|WRW 波形|*.wrw|旧 TEE|*.tee|CSV|*.csv";
            dialog.InitialDirectory = Path.Combine(dataDir, "波形");
            dialog.Multiselect = true;
            dialog.Title = "选择需要对比的波形文件";
            if (dialog.ShowDialog() != DialogResult.OK) return;
            Control button = sender as Control;
            List<string> failedFiles = new List<string>();
            bool reachedLimit = false;
            try
            {
                if (button != null) { button.Enabled = false; button.Text = "正在读取对比文件…"; }
                waveMultiImportProgress.Minimum = 0;
                // Math.Max keeps the progress bar's Maximum at least 1.
                waveMultiImportProgress.Maximum = Math.Max(1, dialog.FileNames.Length);
                waveMultiImportProgress.Value = 0;
                waveMultiImportState.Text = "波形导入中（0/" + dialog.FileNames.Length + "）";
                waveMultiImportStatus.Visible = true;
                waveMultiImportStatus.BringToFront();
                waveMultiImportStatus.Refresh();
                for (int fileIndex = 0; fileIndex < dialog.FileNames.Length; fileIndex++)
                {
                    string file = dialog.FileNames[fileIndex];
                    waveMultiImportState.Text = "波形导入中（" + (fileIndex + 1) + "/"
                        + dialog.FileNames.Length + "）：" + Path.GetFileName(file);
                    waveMultiImportStatus.Refresh();
                    // A file whose path is already loaded (compared ignoring case) is skipped
                    // silently. It only advances the progress bar and is not reported as a
                    // failure.
                    if (teeComparisonWaves.Any(w => string.Equals(w.FilePath, file, StringComparison.OrdinalIgnoreCase)))
                    {
                        waveMultiImportProgress.Value = Math.Min(waveMultiImportProgress.Maximum, fileIndex + 1);
                        continue;
                    }
                    // The limit is checked only after the duplicate test. Breaking here leaves the
                    // remaining selected files unread, and the user is told after the loop.
                    if (teeComparisonWaves.Count >= MaxMultiTeeFiles) { reachedLimit = true; break; }
                    try
                    {
                        // The method awaits the read, so the list updates below run back in this
                        // method's context.
                        List<Sample> exactSamples = await StationDiagnostics.Run(
                            () => TeeReader.Read(file), "LoadMultiTeeFiles");
                        List<Sample> samples = exactSamples;
                        // A file that parses to zero samples is treated like a read error and ends
                        // up in failedFiles.
                        if (samples.Count == 0) throw new InvalidDataException("文件没有有效采样点");
                        string name = Path.GetFileNameWithoutExtension(file);
                        string displayName = name;
                        int suffix = 2;
                        while (teeComparisonWaves.Any(w => w.Name == displayName)) displayName = name + " (" + suffix++ + ")";
                        teeComparisonWaves.Add(new TeeComparisonWave { Name = displayName, FilePath = file,
                            Samples = samples, Quantity = 0, UserNames = RecordedUserNames.Read(file) });
                    }
                    catch (Exception ex)
                    {
                        StationDiagnostics.RecordException("LoadMultiTeeFiles", ex);
                        failedFiles.Add(Path.GetFileName(file) + "：" + ex.Message);
                    }
                    finally
                    {
                        // The progress bar advances whether the read succeeded or threw.
                        waveMultiImportProgress.Value = Math.Min(waveMultiImportProgress.Maximum, fileIndex + 1);
                    }
                }
                // This selects the last wave. The index falls back to 0 when the list is empty.
                RefreshMultiTeeFileList(Math.Max(0, teeComparisonWaves.Count - 1));
                RebuildMultiTeeChart();
                // The scroll is queued with BeginInvoke so it runs after the current message
                // finishes, when the rebuilt chart's scroll range is in place.
                if (keepNewImportVisible && waveMultiImportButton.Visible)
                    BeginInvoke(new MethodInvoker(() =>
                        waveChartViewport.AutoScrollPosition =
                        new Point(0, Math.Max(0, waveChartViewport.VerticalScroll.Maximum - waveChartViewport.ClientSize.Height))));
                if (failedFiles.Count > 0) StationMessageBox.Show("以下文件读取失败：\r\n" + string.Join("\r\n", failedFiles), Text);
                if (reachedLimit)
                    StationMessageBox.Show("为保证大量波形稳定显示，多波形对比最多同时保留 " +
                        MaxMultiTeeFiles + " 个文件。可批量删除不需要的文件后继续添加。"
                        , Text);
            }
            finally
            {
                waveMultiImportStatus.Visible = false;
                // The button may be disposed if the form closed during the awaited reads.
                if (button != null && !button.IsDisposed) { button.Enabled = true; button.Text = "添加波形文件"; }
            }
        }

        private async void SendCustomBoardText(object sender, EventArgs e)
        {
            // This guard prevents a second send from starting while one is still awaiting.
            if (customBoardTextSending) return;
            Button button = sender as Button;
            try
            {
                try
                {
                    // Encoding happens first, so an encoding exception is reported through the
                    // same catch as connection errors.
                    byte[] payload = EncodeCustomBoardText(customBoardText.Text);
                    if (connectionAttempting || reconnectScheduled || parameterSendBusy)
                        throw new InvalidOperationException("正在连接、重连或发送参数，请稍后发送文字。");
                    SerialPort target = serial;
                    // The generation number taken here lets the locked block detect that the port
                    // was replaced or reconnected after this point.
                    int generation = serialGeneration;
                    if (!target.IsOpen)
                        throw new InvalidOperationException("请先连接 COM 串口；文字发送使用地面站直连串口。");
                    string portName = target.PortName;
                    string text = customBoardText.Text;
                    customBoardTextSending = true;
                    if (button != null) button.Enabled = false;
                    customBoardTextState.Text = "正在发送到 " + portName + "…";
                    await StationDiagnostics.Run(() =>
                    {
                        lock (serialCommandLock)
                        {
                            // All the state is checked again while holding serialCommandLock,
                            // because it may have changed while the task was queued.
                            if (generation != serialGeneration || !ReferenceEquals(target, serial) || !target.IsOpen
                                || connectionAttempting || reconnectScheduled || parameterSendBusy)
                                throw new InvalidOperationException("连接状态已变化或正在调参，本次文字未发送。");
                            target.Write(payload, 0, payload.Length);
                        }
                    }, "SendCustomBoardText");
                    // After the form starts closing, UI updates are skipped, but the finally block
                    // still clears the sending flag.
                    if (formClosing || IsDisposed) return;
                    // Success here only means the bytes were written to the port. No reply from
                    // the board is awaited.
                    customBoardTextState.Text = "已写入 " + portName + "（" + payload.Length + " 字节，含行尾）；板端未确认。";
                    customBoardTextState.ForeColor = cyan;
                    AppendCommunicationLog("自定义文字已写入 " + portName + "（UTF-8 / CRLF）：" + text + "；板端未确认。");
                }
                catch (Exception ex)
                {
                    StationDiagnostics.RecordException("SendCustomBoardText", ex);
                    if (formClosing || IsDisposed) return;
                    customBoardTextState.Text = "文字发送失败：" + ex.Message;
                    customBoardTextState.ForeColor = Color.OrangeRed;
                    AppendCommunicationLog(customBoardTextState.Text);
                }
            }
            finally
            {
                // Clearing the flag in finally keeps a failed or abandoned send from blocking
                // every later one.
                customBoardTextSending = false;
                if (button != null && !button.IsDisposed) button.Enabled = true;
            }
        }
    }
}
