/*
 * Connects the form's camera controls to two capture paths: a DirectShow session object, or a
 * legacy capture window driven through SendMessage. Starting a recording on the DirectShow path
 * disposes the preview session and rebuilds it with an output file. Stopping rebuilds it with no
 * file, so live preview resumes. Each recording's start and end times are registered with
 * recordingPairs. The flags cameraRecording, cameraConfiguring and cameraDisconnecting keep these
 * steps from overlapping.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

namespace WaterRocketGroundStation {
public partial class MainFormV2 : StationForm {
    private void DisconnectCamera() {
      cameraSettingsGeneration++;
      // Set before StopCameraRecording so that the stop step does not rebuild a preview session
      // that is disposed right after.
      cameraDisconnecting = true;
      StopCameraRecording(false);
      if (cameraDirectShowSession != null) {
        try { cameraDirectShowSession.Dispose(); } catch { }
        cameraDirectShowSession = null;
      }
      // Preview is switched off, then the driver is disconnected, then the window is destroyed;
      // each step has its own try so one failure does not skip the rest.
      if (cameraCaptureWindow != IntPtr.Zero) {
        try { SendMessage(cameraCaptureWindow, WM_CAP_SET_PREVIEW, IntPtr.Zero, IntPtr.Zero); } catch { }
        try { SendMessage(cameraCaptureWindow, WM_CAP_DRIVER_DISCONNECT, IntPtr.Zero, IntPtr.Zero); } catch { }
        try { if (IsWindow(cameraCaptureWindow)) DestroyWindow(cameraCaptureWindow); } catch { }
      }
      cameraCaptureWindow = IntPtr.Zero;
      cameraSelectedDeviceIndex = -1;
      cameraDeviceBox.Enabled = true;
      cameraLegacyMode.Enabled = true;
      cameraDisconnecting = false;
      cameraConnectButton.Text = "连接摄像头";
      SetButtonState(cameraConnectButton, "normal");
      cameraState.Text = "● 摄像头未连接";
      cameraState.ForeColor = Color.Silver;
    }

    /// <summary>
    /// On the DirectShow path, WM_CAP_DLG_VIDEOFORMAT opens the format dialog and any other message
    /// opens the parameters dialog; the legacy path forwards the message to the capture window and
    /// then re-fits the preview.
    /// </summary>
    private void ShowCameraDialog(uint message) {
      if (!CameraConnected) { StationMessageBox.Show("请先连接摄像头。", Text); return; }
      if (cameraRecording) { StationMessageBox.Show("请先停止录像，再修改摄像头参数。", Text); return; }
      if (cameraDirectShowSession != null) {
        if (cameraConfiguring) return;
        if (message == WM_CAP_DLG_VIDEOFORMAT) ShowModernCameraFormat(); else ShowModernCameraParameters();
        return;
      }
      SendMessage(cameraCaptureWindow, message, IntPtr.Zero, IntPtr.Zero);
      ResizeCameraPreview();
    }

    private void ToggleCameraRecording(Object sender, EventArgs e) {
      if (cameraRecording) StopCameraRecording(true); else StartCameraRecording(false);
    }

    /// <summary>
    /// startedWithWave picks a suggested file name instead of asking the user; the result is true
    /// when a recording is running after the call, including one that was already running.
    /// </summary>
    private bool StartCameraRecording(bool startedWithWave) {
      // Refuses while a format is being applied, leaving all recording state untouched.
      if (cameraConfiguring) { cameraState.Text = "● 正在应用格式，请稍后开始录像"; return false; }
      if (!CameraConnected) {
        cameraState.Text = "● 波形已开始，但摄像头未连接，未启动录像";
        cameraState.ForeColor = Color.DarkOrange;
        return false;
      }
      if (cameraRecording) return true;
      string file = null;
      bool wasDirectShow = cameraDirectShowSession != null;
      try {
        string directory = Path.Combine(dataDir, "视频");
        file = startedWithWave ? SuggestedFile(directory, ".avi", "真实视频") : ChooseOutputFile(directory, ".avi", "真实视频", "AVI 摄像头录像");
        // A null or empty name means no file was chosen, so nothing has changed yet and false is
        // returned.
        if (String.IsNullOrEmpty(file)) return false;
        // The DirectShow preview session cannot simply be switched to recording: it is disposed,
        // and after a 350 ms pause a new session is built with the output file.
        if (wasDirectShow) {
          cameraDirectShowSession.Dispose();
          cameraDirectShowSession = null;
          Thread.Sleep(350);
          cameraDirectShowSession = new DirectShowCameraSession(
              cameraSelectedDeviceIndex, cameraPreviewHost.Handle,
              Math.Max(1, cameraPreviewHost.ClientSize.Width), Math.Max(1, cameraPreviewHost.ClientSize.Height),
              file, cameraPreferredFormat);
        } else {
          // A zero result means the capture window did not accept the file.
          IntPtr fileResult = SendMessage(cameraCaptureWindow, WM_CAP_FILE_SET_CAPTURE_FILE, IntPtr.Zero, file);
          if (fileResult == IntPtr.Zero) throw new IOException("无法创建录像文件");
          CaptureParameters parameters = new CaptureParameters();
          int size = Marshal.SizeOf(typeof(CaptureParameters));
          // The current setup is read first so that fields not set below keep the driver's values.
          SendMessage(cameraCaptureWindow, WM_CAP_GET_SEQUENCE_SETUP, (IntPtr)size, ref parameters);
          // 33333 µs per frame is 1,000,000 / 33333 ≈ 30 frames per second.
          parameters.RequestMicrosecondsPerFrame = 33333;
          parameters.MakeUserHitOkToCapture = 0;
          // At 100, no level of dropped frames is treated as a capture error.
          parameters.PercentDropForError = 100;
          // Yield = 1 runs capture on a background thread, so WM_CAP_SEQUENCE returns instead of
          // blocking the UI.
          parameters.Yield = 1;
          parameters.CaptureAudio = 0;
          parameters.AbortVirtualKey = 0;
          parameters.AbortLeftMouse = 0;
          parameters.AbortRightMouse = 0;
          parameters.LimitEnabled = 0;
          if (SendMessage(cameraCaptureWindow, WM_CAP_SET_SEQUENCE_SETUP, (IntPtr)size, ref parameters) == IntPtr.Zero)
            throw new InvalidOperationException("摄像头不接受当前录像参数");
          if (SendMessage(cameraCaptureWindow, WM_CAP_SEQUENCE, IntPtr.Zero, IntPtr.Zero) == IntPtr.Zero)
            throw new InvalidOperationException("摄像头未能开始录像");
        }
        cameraRecording = true;
        cameraRecordingStartedWithWave = startedWithWave;
        cameraRecordingFile = file;
        cameraRecordingClock.Restart();
        cameraRecordingOriginUtc = wasDirectShow ? cameraDirectShowSession.CaptureStartedUtc : DateTime.UtcNow;
        // DateTime.MinValue marks the end as open; StopCameraRecording registers the same file
        // again with the real end time.
        recordingPairs.Register(file, true, cameraRecordingOriginUtc, DateTime.MinValue);
        cameraRecordButton.Text = "停止并保存录像";
        SetButtonState(cameraRecordButton, "positive");
        cameraState.Text = "● 正在录像 · 00:00:00";
        cameraState.ForeColor = Color.OrangeRed;
        cameraFileState.Text = "当前文件：\r\n" + file + (wasDirectShow ? "\r\n编码：" + cameraDirectShowSession.RecordingCodec : "");
        cameraFileState.ForeColor = ThemePalette.SuccessDark;
        return true;
      } catch (Exception ex) {
        StationDiagnostics.RecordException("StartCameraRecording", ex);
        // If the failure came after the old session was disposed, a preview-only session (null
        // file) is rebuilt so the camera keeps previewing, unless a disconnect is underway.
        if (wasDirectShow && cameraDirectShowSession == null && !cameraDisconnecting) {
          try {
            Thread.Sleep(350);
            cameraDirectShowSession = new DirectShowCameraSession(
                cameraSelectedDeviceIndex, cameraPreviewHost.Handle,
                Math.Max(1, cameraPreviewHost.ClientSize.Width), Math.Max(1, cameraPreviewHost.ClientSize.Height),
                null, cameraPreferredFormat);
          } catch { }
        }
        cameraRecording = false;
        cameraRecordingStartedWithWave = false;
        cameraRecordingClock.Reset();
        cameraRecordButton.Text = "开始录像";
        SetButtonState(cameraRecordButton, "normal");
        cameraState.Text = "● 录像启动失败";
        cameraState.ForeColor = Color.OrangeRed;
        StationMessageBox.Show("无法开始录像：" + ex.Message, Text);
        return false;
      }
    }

    /// <summary>
    /// The end time is taken before teardown, so the 350 ms pause and the session rebuild are not
    /// counted in the recording's span.
    /// </summary>
    private void StopCameraRecording(bool showMessage) {
      if (!cameraRecording) return;
      DateTime end = DateTime.UtcNow;
      bool wasDirectShow = cameraDirectShowSession != null;
      if (wasDirectShow) {
        try { cameraDirectShowSession.Dispose(); } catch { }
        cameraDirectShowSession = null;
        // During a disconnect no preview session is rebuilt, because DisconnectCamera clears the
        // session next.
        if (!cameraDisconnecting) {
          try {
            Thread.Sleep(350);
            cameraDirectShowSession = new DirectShowCameraSession(
                cameraSelectedDeviceIndex, cameraPreviewHost.Handle,
                Math.Max(1, cameraPreviewHost.ClientSize.Width), Math.Max(1, cameraPreviewHost.ClientSize.Height),
                null, cameraPreferredFormat);
          } catch { }
        }
      } else {
        try { if (cameraCaptureWindow != IntPtr.Zero) SendMessage(cameraCaptureWindow, WM_CAP_STOP, IntPtr.Zero, IntPtr.Zero); } catch { }
      }
      cameraRecording = false;
      cameraRecordingStartedWithWave = false;
      cameraRecordingClock.Stop();
      // Closes the open entry that StartCameraRecording registered.
      recordingPairs.Register(cameraRecordingFile, true, cameraRecordingOriginUtc, end);
      cameraRecordButton.Text = "开始录像";
      SetButtonState(cameraRecordButton, "normal");
      // The stop can happen while disconnecting, so the status text depends on whether the camera
      // is still connected.
      cameraState.Text = CameraConnected ? "● 录像已保存 · 实时预览中" : "● 摄像头未连接";
      cameraState.ForeColor = CameraConnected ? ThemePalette.SuccessDark : Color.Silver;
      cameraFileState.Text = "已保存：\r\n" + cameraRecordingFile;
      cameraFileState.ForeColor = ThemePalette.SuccessDark;
      if (showMessage) ShowSuccessNotice("摄像头录像已保存：\n" + cameraRecordingFile);
    }
}
}
