/*
 * Builds and runs the full-screen monitoring view, and also adds a PWM channel-naming panel and a
 * routine that renders a rich text box to an image file. Entry and exit both go through
 * BeginMonitorHandoff, which stores the window change and covers the screen with a curtain.
 * AdvanceMonitorHandoff is then called repeatedly with clock readings. It fades the curtain in,
 * runs the stored change once, waits when entering until the page and sprites are ready, and fades
 * the curtain out. The Enter and Exit cores share the monitorReturn fields, which save and restore
 * window state. Between them, CaptureMonitorSample stores the latest sample per channel and
 * RefreshMonitor pushes those samples and status text to the surface.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace WaterRocketGroundStation {
  public partial class MainFormV2 : StationForm {
    /// <summary>
    /// Lays out four caption and editor pairs in a two-column grid and replaces pwmNameEditors with
    /// the new editors on each call.
    /// </summary>
    Panel PwmNamingSettings() {
      var panel = new Panel { Name = "PwmNamingSettings", Height = 210 };
      var heading = L("PWM 通道显示名称", 15, cyan);
      heading.Font = new Font("Microsoft YaHei UI", 15, FontStyle.Bold);
      heading.Name = "PwmNamingHeading";
      heading.Tag = "settings-heading";
      heading.AutoSize = false;
      heading.SetBounds(16, 4, 420, 44);
      panel.Controls.Add(heading);
      pwmNameEditors = new TextBox[4];
      for (int i = 0; i < 4; i++) {
        var l = new BufferedLabel { Text = "通道 " + (i + 1), AutoSize = false, Font = new Font("Microsoft YaHei UI", 12), TextAlign = ContentAlignment.MiddleLeft };
        // Column is i % 2 and row is i / 2. For example, i = 3 gives x = 16 + 340 = 356 and y = 49
        // + 48 = 97.
        l.SetBounds(16 + (i % 2) * 340, 49 + (i / 2) * 48, 90, 40);
        panel.Controls.Add(l);
        var text = new TextBox { Text = pwmDisplayNames[i], MaxLength = 24, Name = "PwmChannelName" + i, Font = new Font("Microsoft YaHei UI", 12) };
        text.SetBounds(112 + (i % 2) * 340, 54 + (i / 2) * 48, 215, 34);
        panel.Controls.Add(text);
        pwmNameEditors[i] = text;
      }
      var apply = B("应用通道名称", delegate {
        // Names are trimmed first, so a name of only spaces counts as empty. Any empty name
        // rejects the whole set, leaving pwmDisplayNames, saved settings and the displayed names
        // unchanged.
        var names = pwmNameEditors.Select(x => x.Text.Trim()).ToArray();
        if (names.Any(x => x.Length == 0)) { MessageBox.Show("四个 PWM 通道都需要显示名称。", "通道名称", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        Array.Copy(names, pwmDisplayNames, 4);
        StationSettings.SavePwmNames(names);
        ApplyPwmDisplayNames();
      });
      apply.Name = "ApplyPwmDisplayNames";
      apply.SetBounds(16, 154, 210, 44);
      panel.Controls.Add(apply);
      // Keeps the heading at most 420 wide, shrinking it to 80 less than the panel width. A
      // 300-wide panel gives a 220-wide heading.
      panel.Resize += delegate { heading.Width = Math.Min(420, panel.ClientSize.Width - 80); };
      return panel;
    }
    /// <summary>
    /// Only one handoff can be pending, so a call made while another is in progress is dropped and
    /// its change never runs. A hidden form applies the change at once. Exits also apply at once
    /// when animation is off, but entries always use the curtain, shown at full opacity if not
    /// animated.
    /// </summary>
    void BeginMonitorHandoff(Action change, bool entering = false) {
      if (monitorHandoff != null) return;
      if (!Visible) { change(); return; }
      bool animated = !SystemInformation.TerminalServerSession && !SystemInformation.HighContrast && StationCheckBox.AnimationsEnabled;
      if (!entering && !animated) { change(); return; }
      monitorHandoff = change;
      monitorHandoffEntering = entering;
      monitorNoticePresented = false;
      monitorHandoffCommitted = false;
      monitorMotionPrimed = false;
      // Sprite loading starts only for an entry with monitor motion enabled. The readiness check
      // in AdvanceMonitorHandoff waits for it.
      if (entering && savedMonitorMotion) StationMonitorSprites.Prepare();
      monitorHandoffMs = 0;
      // Sets the baseline for the elapsed-time steps that AdvanceMonitorHandoff adds up.
      monitorHandoffAt = uiRefreshClock.ElapsedMilliseconds;
      // The curtain covers the whole screen holding the form. Only an entry blocks input and shows
      // a title.
      monitorCurtain = new StationMonitorCurtain { Bounds = Screen.FromControl(this).Bounds, BackColor = lightThemeActive ? Color.FromArgb(240, 247, 250) : Color.FromArgb(8, 15, 27), Opacity = animated ? 0 : .995, BlocksInput = entering, TitleText = entering ? "正在进入监测模式…" : "", DetailText = savedMonitorMotion ? "正在准备实时页面与监测动效" : "正在准备实时页面" };
      monitorCurtain.Show(this);
      buttonMotionTimer.Start();
    }
    /// <summary>
    /// Entry runs in phases: fade in, show the notice, run the change on the next call, wait for
    /// readiness, then fade out with the committed flag still set. Exit runs in phases too: fade
    /// in, run the change, fade out, clear.
    /// </summary>
    void AdvanceMonitorHandoff(long now) {
      if (monitorHandoff == null) return;
      // Minimizing abandons the handoff. A change that has not yet run is discarded.
      if (WindowState == FormWindowState.Minimized) { ClearMonitorHandoff(); return; }
      bool animated = !SystemInformation.TerminalServerSession && !SystemInformation.HighContrast && StationCheckBox.AnimationsEnabled;
      if (monitorHandoffEntering && monitorNoticePresented) {
        if (monitorCurtain != null) monitorCurtain.AdvanceNotice(now, animated);
        if (!monitorHandoffCommitted) {
          monitorHandoffCommitted = true;
          // The change runs once, on the first call after the notice appears. If it throws, the
          // flag is reset, because the cores set it before changing the window and clear it only
          // at their end. The curtain is then removed and the failure recorded.
          try { monitorHandoff(); Update(); } catch (Exception x) { monitorBoundsChanging = false; ClearMonitorHandoff(); StationDiagnostics.RecordSeriousFailure("监测模式/交接", x); return; }
        }
        // A sprite failure counts as ready, so entry continues without animation instead of
        // waiting forever.
        bool animationReady = !savedMonitorMotion || StationMonitorSprites.Ready || StationMonitorSprites.Failed;
        if (monitorSurface != null) monitorSurface.Update();
        // The page counts as ready only when it fills the content area exactly and the surface
        // reports a drawn frame.
        bool pageReady = monitorFullScreen && currentPageName == "监测模式" && pages["监测模式"].Visible && pages["监测模式"].Bounds == content.ClientRectangle && monitorSurface.FrameReady;
        // One forced repaint happens per entry, once both conditions hold.
        if (pageReady && animationReady && !monitorMotionPrimed) { monitorSurface.Invalidate(); monitorSurface.Update(); monitorMotionPrimed = true; }
        if (monitorCurtain != null) monitorCurtain.DetailText = !pageReady ? "正在准备实时页面" : !animationReady ? "正在加载监测动效" : StationMonitorSprites.Failed && savedMonitorMotion ? "动效加载失败，将以静态界面进入" : "页面已准备完成";
        // The curtain stays up, and its detail text keeps updating, until both the page and the
        // animation are ready.
        if (!pageReady || !animationReady) return;
        RecordAchievement("explore_monitor");
        // This switches to the fade-out path. The committed flag stays true, so later calls lower
        // the opacity, and ClearMonitorHandoff runs when the fade ends. Without animation, the
        // curtain is removed at once.
        monitorNoticePresented = false;
        monitorHandoffEntering = false;
        monitorHandoffMs = 0;
        monitorHandoffAt = now;
        if (!animated) ClearMonitorHandoff();
        return;
      }
      // Each call adds at most 40 ms, so a stall cannot skip the fade. A 120 ms gap adds 40, and a
      // backwards clock adds 0.
      monitorHandoffMs += Math.Max(0, Math.Min(40, now - monitorHandoffAt));
      monitorHandoffAt = now;
      // Progress reaches 1 after 100 ms of accumulated time. Without animation it is 1 at once.
      double raw = animated ? Math.Min(1, monitorHandoffMs / 100) : 1;
      // Smoothstep easing: raw 0.25 gives 0.15625, and raw 0.5 gives 0.5.
      double eased = raw * raw * (3 - 2 * raw);
      // Opacity rises toward 0.995 before the change runs and falls back toward 0 after it.
      if (monitorCurtain != null) monitorCurtain.Opacity = .995 * (monitorHandoffCommitted ? 1 - eased : eased);
      if (raw < 1) return;
      // Once an entry has faded in, it shows the notice and leaves the change to the notice branch
      // on the next call.
      if (monitorHandoffEntering && !monitorHandoffCommitted) {
        monitorNoticePresented = true;
        monitorNoticeAt = now;
        if (monitorCurtain != null) { monitorCurtain.ShowNotice = true; monitorCurtain.Invalidate(); monitorCurtain.Update(); }
        return;
      }
      if (!monitorHandoffCommitted) {
        monitorHandoffCommitted = true;
        monitorHandoffMs = 0;
        // For an exit, the fade-out starts from zero. Its clock baseline is taken after the
        // change, so time spent rebuilding the window is not counted as fade progress.
        try { monitorHandoff(); Update(); monitorHandoffAt = uiRefreshClock.ElapsedMilliseconds; } catch (Exception x) { monitorBoundsChanging = false; ClearMonitorHandoff(); StationDiagnostics.RecordSeriousFailure("监测模式/交接", x); }
      } else ClearMonitorHandoff();
    }
    void CancelMonitorEntry() {
      // Reads the flag before clearing. If the core already ran, the window is restored directly,
      // with no curtain.
      bool enteredMonitor = monitorFullScreen;
      ClearMonitorHandoff();
      if (enteredMonitor) ExitMonitoringCore();
    }
    /// <summary>
    /// monitorHandoffCommitted is not reset here; BeginMonitorHandoff resets it for the next
    /// handoff.
    /// </summary>
    void ClearMonitorHandoff() {
      if (monitorCurtain != null) { monitorCurtain.Close(); monitorCurtain.Dispose(); monitorCurtain = null; }
      monitorHandoff = null;
      monitorHandoffEntering = false;
      monitorNoticePresented = false;
    }
    void EnterMonitoringMode(object sender, EventArgs e) {
      if (monitorFullScreen) return;
      // Updates PWM availability before the curtain covers the screen, for the case where the
      // protocol profile changed since the page was built.
      if (monitorSurface != null) monitorSurface.SetPwmAvailability(ProtocolProfile.HasPwm);
      BeginMonitorHandoff(EnterMonitoringCore, true);
    }
    void EnterMonitoringCore() {
      if (monitorFullScreen) return;
      monitorReturnPage = currentPageName;
      monitorReturnState = WindowState;
      // When the window is maximized or minimized, RestoreBounds is saved, so exiting returns to
      // the normal-size rectangle.
      monitorReturnBounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
      monitorReturnBorder = FormBorderStyle;
      monitorReturnPadding = Padding;
      FinishPageTransitions();
      monitorLegacyFormatHandle = IntPtr.Zero;
      // Only direct children of the form are searched, so the header may be null. That null is
      // checked wherever the header is used.
      monitorHeader = Controls.Cast<Control>().FirstOrDefault(c => Convert.ToString(c.Tag) == "top-header");
      monitorBoundsChanging = true;
      // The resize timer is stopped before and after each layout step below, so it is not left
      // running when the flag clears.
      resizeTimer.Stop();
      Panel oldPage;
      // The previous page is hidden and suspended before the window reshapes, so it does no layout
      // at full-screen size.
      if (pages.TryGetValue(currentPageName, out oldPage)) {
        oldPage.Visible = false;
        oldPage.SuspendLayout();
      }
      SuspendLayout();
      mainBody.SuspendLayout();
      content.SuspendLayout();
      try {
        monitorFullScreen = true;
        if (monitorHeader != null) monitorHeader.Visible = false;
        navigation.Visible = false;
        // The window returns to Normal before the border is removed and the screen bounds are
        // applied, so the Bounds assignment sizes the visible window.
        WindowState = FormWindowState.Normal;
        FormBorderStyle = FormBorderStyle.None;
        Padding = Padding.Empty;
        Bounds = Screen.FromControl(this).Bounds;
        mainBody.Padding = Padding.Empty;
      } finally {
        // Layout resumes in reverse order without laying out, even if a step throws. The explicit
        // PerformLayout calls then run from the outside in.
        content.ResumeLayout(false);
        mainBody.ResumeLayout(false);
        ResumeLayout(false);
        if (oldPage != null) oldPage.ResumeLayout(false);
      }
      PerformLayout();
      mainBody.PerformLayout();
      content.PerformLayout();
      resizeTimer.Stop();
      ShowPage("监测模式", true);
      FinishPageTransitions();
      monitorBoundsChanging = false;
      resizeTimer.Stop();
      // Fills the surface with current data straight away, instead of waiting for the next
      // refresh.
      RefreshMonitor(uiRefreshClock.ElapsedMilliseconds);
    }
    void ExitMonitoringMode(object sender, EventArgs e) {
      if (!monitorFullScreen) return;
      BeginMonitorHandoff(ExitMonitoringCore, false);
    }
    void ExitMonitoringCore() {
      if (!monitorFullScreen) return;
      monitorBoundsChanging = true;
      resizeTimer.Stop();
      FinishPageTransitions();
      // Hides the monitoring page first, so it does not redraw while the window shrinks back.
      if (monitorSurface != null) monitorSurface.Parent.Visible = false;
      SuspendLayout();
      mainBody.SuspendLayout();
      content.SuspendLayout();
      try {
        monitorFullScreen = false;
        FormBorderStyle = monitorReturnBorder;
        Padding = monitorReturnPadding;
        // Normal comes first, so the saved Bounds apply to the normal rectangle. The saved state
        // is then applied last; a window that was maximized before entry is restored to its bounds
        // and maximized again.
        WindowState = FormWindowState.Normal;
        Bounds = monitorReturnBounds;
        navigation.Visible = true;
        if (monitorHeader != null) monitorHeader.Visible = true;
        // Exit always sets a bottom padding of 4 here, whatever the padding was before entry.
        mainBody.Padding = new Padding(0, 0, 0, 4);
        WindowState = monitorReturnState;
      } finally {
        content.ResumeLayout(false);
        mainBody.ResumeLayout(false);
        ResumeLayout(false);
      }
      PerformLayout();
      mainBody.PerformLayout();
      content.PerformLayout();
      resizeTimer.Stop();
      // Falls back to the flight-status page when there is no return page, or when the return page
      // is the monitor page itself.
      ShowPage(string.IsNullOrEmpty(monitorReturnPage) || monitorReturnPage == "监测模式" ? "飞控状态" : monitorReturnPage, true);
      FinishPageTransitions();
      monitorBoundsChanging = false;
      resizeTimer.Stop();
    }
    Panel MonitorPage() {
      // The action bar sits on top with the exit button on the right, and the status text fills
      // the rest.
      Panel p = Page("监测模式"), action = new Panel { Dock = DockStyle.Top, Height = 68, Padding = new Padding(0, 8, 4, 8) };
      Button exit = B("退出监测 · Esc", ExitMonitoringMode);
      exit.Dock = DockStyle.Right; exit.Width = 190; exit.Font = new Font("Microsoft YaHei UI", 16, FontStyle.Regular);
      baseFontSizes[exit] = 16; buttonDesignFontSizes[exit] = 16; exit.Name = "ExitMonitoringMode";
      monitorStatus = new StationMonitorHeader { Dock = DockStyle.Fill, Text = "监测模式 · 等待实时数据", Font = new Font("Microsoft YaHei UI", 10), AutoEllipsis = true };
      action.Controls.Add(monitorStatus); action.Controls.Add(exit);
      // The surface is added before the bar. WinForms docks controls in reverse z-order, so the
      // top bar is placed first and the surface fills what remains. The status and exit button
      // follow the same pattern.
      monitorSurface = new StationMonitorSurface { Dock = DockStyle.Fill, Name = "StationMonitorSurface" }; monitorSurface.SetPwmAvailability(ProtocolProfile.HasPwm); p.Controls.Add(monitorSurface); p.Controls.Add(action);
      // While the camera host sits on the surface, each layout pass moves it to the surface's
      // camera area.
      monitorSurface.Layout += delegate { if (cameraPreviewHost.Parent == monitorSurface) cameraPreviewHost.Bounds = monitorSurface.CameraBounds; };
      monitorSurface.SetTheme(lightThemeActive);
      return p;
    }
    void CaptureMonitorSample(Sample sample) {
      int mask = sample.UpdatedMask;
      // A zero mask is treated as updating all five channels. Otherwise each bit replaces only its
      // own slot and timestamp; a mask of 3, for example, updates angles and rates and leaves
      // position with its older sample.
      if (mask == 0) mask = 1 | 2 | 4 | 64 | 1048576;
      long now = uiRefreshClock.ElapsedMilliseconds;
      if ((mask & 1) != 0) { monitorAngles = sample; monitorAngleAt = now; }
      if ((mask & 2) != 0) { monitorRates = sample; monitorRateAt = now; }
      if ((mask & 4) != 0) { monitorAcceleration = sample; monitorAccelerationAt = now; }
      if ((mask & 64) != 0) { monitorPosition = sample; monitorPositionAt = now; }
      if ((mask & 1048576) != 0) { monitorPwm = sample; monitorPwmAt = now; }
    }
    void MoveMonitorCamera(string pageName) {
      // The camera host moves onto the surface only while the monitor page is shown and a
      // video-tracking page exists.
      if (pageName == "监测模式" && monitorSurface != null && pages.ContainsKey("视频跟踪")) {
        if (cameraPreviewHost.Parent != monitorSurface) {
          // The original parent and bounds are saved only on the first move, so repeat calls keep
          // the real home.
          monitorCameraHome = cameraPreviewHost.Parent;
          monitorCameraHomeBounds = cameraPreviewHost.Bounds;
          monitorSurface.Controls.Add(cameraPreviewHost);
          cameraPreviewHost.Dock = DockStyle.None;
          cameraPreviewHost.Bounds = monitorSurface.CameraBounds;
        }
        cameraPreviewHost.Visible = CameraConnected;
        ResizeCameraPreview();
      } else if (monitorCameraHome != null && !monitorCameraHome.IsDisposed && cameraPreviewHost.Parent == monitorSurface) {
        monitorCameraHome.Controls.Add(cameraPreviewHost);
        cameraPreviewHost.Bounds = monitorCameraHomeBounds;
        cameraPreviewHost.Visible = true;
        monitorCameraHome = null;
        ResizeCameraPreview();
      }
    }
    void RefreshMonitor(long now) {
      // Does nothing unless the monitor page is current and the form is visible and not minimized.
      if (monitorSurface == null || currentPageName != "监测模式" || !Visible || WindowState == FormWindowState.Minimized) return;
      monitorSurface.SetPwmAvailability(ProtocolProfile.HasPwm);
      monitorSurface.Angles = monitorAngles;
      monitorSurface.Rates = monitorRates;
      monitorSurface.Acceleration = monitorAcceleration;
      monitorSurface.Position = monitorPosition;
      monitorSurface.Pwm = monitorPwm;
      // A channel is fresh when it has a sample no older than alertLinkLossMs. With a limit of
      // 1000, angles stored at 5000 are stale at now = 6200.
      monitorSurface.AnglesFresh = monitorAngles != null && now - monitorAngleAt <= alertLinkLossMs;
      monitorSurface.RatesFresh = monitorRates != null && now - monitorRateAt <= alertLinkLossMs;
      monitorSurface.AccelerationFresh = monitorAcceleration != null && now - monitorAccelerationAt <= alertLinkLossMs;
      monitorSurface.PositionFresh = monitorPosition != null && now - monitorPositionAt <= alertLinkLossMs;
      monitorSurface.PwmFresh = monitorPwm != null && now - monitorPwmAt <= alertLinkLossMs;
      monitorSurface.MotionRequested = savedMonitorMotion && ContainsFocus && StationUiLoadBudget.AnimationAllowed;
      // Multi-line status texts become one line: carriage returns are dropped and line feeds
      // become separators.
      monitorSurface.Link = topFrameStatus.Text.Replace("\r", "").Replace("\n", " · ");
      monitorSurface.Recording = topRecordStatus.Text.Replace("\r", "").Replace("\n", " · ");
      monitorSurface.Camera = CameraConnected ? cameraState.Text.Replace("\r", "").Replace("\n", " · ") : "摄像头未连接 · 在摄像头设置中连接";
      // A negative arrival time means no telemetry has arrived yet.
      monitorSurface.Age = lastSampleArrivalMs < 0 ? "尚无遥测" : "最后遥测距今 " + Math.Max(0, now - lastSampleArrivalMs) + " ms";
      monitorStatus.Text = (serial.IsOpen ? "遥测已连接" : "遥测未连接") + "  ·  " + DateTime.Now.ToString("HH:mm:ss");
      // Copies the names only when they differ, so the surface gets its own array instead of
      // sharing pwmDisplayNames.
      if (!monitorSurface.PwmNames.SequenceEqual(pwmDisplayNames)) monitorSurface.PwmNames = (string[])pwmDisplayNames.Clone();
      monitorSurface.VideoRecording = cameraRecording;
      monitorSurface.CsvRecording = csvRecording;
      monitorSurface.WaveCollecting = liveWavePlotting;
      monitorSurface.VideoRecordText = cameraRecording ? "录像中 · " + cameraRecordingClock.Elapsed.ToString(@"hh\:mm\:ss") : "未录像";
      monitorSurface.CsvRecordText = csvRecording ? "CSV 正在写入" : !string.IsNullOrEmpty(csvRecordingFailure) ? "CSV 写入失败" : "CSV 未记录";
      // The failure flag is set only while not recording and a failure message exists.
      monitorSurface.CsvFailed = !csvRecording && !string.IsNullOrEmpty(csvRecordingFailure);
      monitorSurface.WaveRecordText = liveWavePlotting ? "采集中 · " + waveTelemetry.Count + " 帧" : "未采集";
      monitorSurface.WaveRecordDetail = liveWavePlotting ? "WRW 需在波形页另行保存" : "波形缓存与文件保存独立";
      monitorSurface.SetVideoSize(MonitorVideoSize());
      monitorSurface.PwmMinimum = alertPwmMinimum;
      monitorSurface.PwmMaximum = alertPwmMaximum;
      monitorSurface.Advance(now);
      // Restarts the timer when motion is wanted in full screen and the timer has stopped.
      if (monitorSurface.MotionRequested && monitorFullScreen && !buttonMotionTimer.Enabled) buttonMotionTimer.Start();
      if (cameraPreviewHost.Parent == monitorSurface) cameraPreviewHost.Visible = CameraConnected;
    }
    /// <summary>
    /// Picks the video size in order: the DirectShow preview size, then its capture format, then
    /// the legacy capture window's format. It returns Size.Empty if none is known. It also sets the
    /// surface's format label as a side effect.
    /// </summary>
    Size MonitorVideoSize() {
      var directShowSession = cameraDirectShowSession;
      if (directShowSession != null) {
        if (directShowSession.PreviewWidth > 0 && directShowSession.PreviewHeight > 0) {
          monitorSurface.VideoFormatLabel = "预览 " + directShowSession.PreviewWidth + " × " + directShowSession.PreviewHeight;
          return new Size(directShowSession.PreviewWidth, directShowSession.PreviewHeight);
        }
        if (directShowSession.CaptureFormat != null) { monitorSurface.VideoFormatLabel = "采集 " + directShowSession.CaptureFormat.Width + " × " + directShowSession.CaptureFormat.Height + " · 预览尺寸未知"; return new Size(directShowSession.CaptureFormat.Width, directShowSession.CaptureFormat.Height); }
      }
      // The legacy format is queried once per capture-window handle and then cached. Entering
      // monitor mode resets the cached handle, so each entry queries again.
      if (cameraCaptureWindow != IntPtr.Zero && monitorLegacyFormatHandle != cameraCaptureWindow) {
        monitorLegacyFormatHandle = cameraCaptureWindow; monitorLegacyFrameSize = Size.Empty;
        int formatSize = SendMessage(cameraCaptureWindow, 1068, IntPtr.Zero, IntPtr.Zero).ToInt32();
        // The first query gives the buffer size, which must be between 40 bytes and 1 MiB before
        // allocation. Width is read at offset 4 and height at offset 8. A negative height is made
        // positive. int.MinValue is excluded because Math.Abs throws for it. The buffer is freed
        // even if reading fails.
        if (formatSize >= 40 && formatSize <= 1048576) { IntPtr format = Marshal.AllocHGlobal(formatSize); try { if (SendMessage(cameraCaptureWindow, 1068, (IntPtr)formatSize, format) != IntPtr.Zero) { int width = Marshal.ReadInt32(format, 4), height = Marshal.ReadInt32(format, 8); if (width > 0 && height != 0 && height != int.MinValue) monitorLegacyFrameSize = new Size(width, Math.Abs(height)); } } finally { Marshal.FreeHGlobal(format); } }
      }
      monitorSurface.VideoFormatLabel = cameraCaptureWindow != IntPtr.Zero && monitorLegacyFrameSize.Width > 0 ? "VFW 格式 " + monitorLegacyFrameSize.Width + " × " + monitorLegacyFrameSize.Height : "等待实际视频尺寸";
      return cameraCaptureWindow != IntPtr.Zero ? monitorLegacyFrameSize : Size.Empty;
    }
    void CaptureFormulaPage(RichTextBox text, string path) {
      using (Bitmap bitmap = new Bitmap(text.Width, text.Height))
      using (Graphics graphics = Graphics.FromImage(bitmap)) {
        graphics.Clear(text.BackColor);
        // Converts the control's pixel size into units of 1/1440 inch at the bitmap's DPI. For
        // example, 600 px at 96 DPI gives 9000.
        FormulaPrintRect area = new FormulaPrintRect { Right = (int)(text.Width * 1440 / graphics.DpiX), Bottom = (int)(text.Height * 1440 / graphics.DpiY) };
        IntPtr dc = graphics.GetHdc();
        FormulaPrintRange range;
        // The device context is released before the bitmap is saved, since the Graphics object
        // cannot be used while its HDC is held.
        try { range = new FormulaPrintRange { Dc = dc, TargetDc = dc, Area = area, Page = area, End = -1 }; PrintFormulaRange(text.Handle, 1081, new IntPtr(1), ref range); SendMessage(text.Handle, 1081, IntPtr.Zero, IntPtr.Zero); } finally { graphics.ReleaseHdc(dc); }
        bitmap.Save(path);
      }
    }
  }
}
