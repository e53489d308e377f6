/*
 * Builds the main ground-station window. It sizes the form to the working area of the screen under
 * the cursor and loads the saved naming, appearance, achievement and storage settings. From those
 * settings it restores the model, user-data, interpreter, script and theme choices before building
 * the shell and pages. After showing the first page it routes parser samples into the telemetry
 * hub and sets up timers for UI refresh, reconnect, playback, resize settling and background view
 * warm-up. Window events keep the current page laid out, and closing waits briefly for a pending
 * pair snapshot before recording, timers and the serial port are stopped.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.IO.Compression;
using System.IO.Ports;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

namespace WaterRocketGroundStation {
    public partial class MainFormV2 : StationForm {
        CamTx cameraTx;
        Panel nnSessionsList;

        // ========================================================================
        // 外部 AI（神经网络）控制模块 —— 采集上传 + 推理结果读回
        // ========================================================================


        internal MainFormV2(string startPage, bool smoothMode, StartupAnimationSession animation) {
            // These two values are stored first because later steps read them: the opacity choice,
            // smooth interactions, whether uiTimer starts now, and the warm-up interval.
            smoothUi = smoothMode;
            startupAnimation = animation;
            string autoStartCommunicationSoftwareText = "自动打开通讯软件：关闭";
            // The click handler flips savedCommunicationAutoStart, rebuilds the label from the new
            // value and persists it at once through SaveNamingSettings.
            autoStartCommunicationSoftware = B(autoStartCommunicationSoftwareText, delegate {
                savedCommunicationAutoStart = !savedCommunicationAutoStart;
                autoStartCommunicationSoftware.Text =
                    "自动打开通讯软件：" + (savedCommunicationAutoStart ? "开启" : "关闭");
                SaveNamingSettings();
            });
            autoStartCommunicationSoftware.Name = "AutoStartCommunicationSoftwareButton";
            autoStartCommunicationSoftware.Width = 280;
            // WinForms auto scaling is off; font sizing is done by ApplyResponsiveFonts in the
            // resize handlers below.
            AutoScaleMode = AutoScaleMode.None;
            Text = "水上火箭地面站 v1.37";
            KeyPreview = true;
            FormBorderStyle = FormBorderStyle.Sizable;
            // The screen containing the cursor is used, so the window opens where the user is
            // working, not necessarily on the primary monitor.
            Rectangle marginedArea = Screen.FromPoint(System.Windows.Forms.Cursor.Position).WorkingArea;
            this.Padding = new Padding(3, 3, 3, 7);
            StartPosition = FormStartPosition.Manual;
            WindowState = FormWindowState.Normal;
            // 最小尺寸随屏幕工作区收缩，否则 1280×760 最小尺寸可能超出较小屏幕的工作区。
            this.MinimumSize = new Size(Math.Min(1280, marginedArea.Width - 4),
                                        Math.Min(760, marginedArea.Height - 4));
            // Maximizing is limited to the working area, so the taskbar stays uncovered. The
            // normal bounds leave a 2-pixel margin: a 1920×1040 area at (0,0) gives bounds
            // (2,2,1916,1036) and a minimum size of 1280×760.
            MaximizedBounds = marginedArea;
            this.Bounds = new Rectangle(marginedArea.X + 2, marginedArea.Y + 2,
                                        marginedArea.Width - 4, marginedArea.Height - 4);
            // 平滑模式先按 Opacity=0 建界面，避免在正常显示状态下看到控件逐个出现。
            // PerformLayout 等读取 Visible 的路径会临时显示窗口，因此布局设定不能替代这里的透明度。
            // 启动动画也先保持透明：它在首帧不透明背景层之上启动，窗口只负责准备真实界面。
            if (smoothUi || startupAnimation != null) Opacity = 0;
            // Double buffering plus full redraw on resize keeps the custom-painted surfaces from
            // tearing while the window is dragged.
            DoubleBuffered = true;
            ResizeRedraw = true;
            SetStyle(ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = bg;
            ForeColor = Color.White;
            Font = new Font("Microsoft YaHei UI", 10.5f);
            namingConfigPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WaterRocketGroundStation", "naming.conf");
            // 自检模式使用隔离基线，避免运行测试的当前上下文覆盖真实工程基线。
            if (Environment.GetCommandLineArgs().Any(arg => arg.IndexOf("self-test", StringComparison.Ordinal) >= 0))
                namingConfigPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "output",
                    "self-test-config", Guid.NewGuid().ToString("N"), "naming.conf");
            LoadNamingSettings();                  // 先读配置（外观命名空间要从里边取）
            LoadAppearanceSettings();              // 再应用外观，让启动就是开机配置
            InitializeAchievements();              // 局部成就，必须在首帧内容和全局导航之前装载
            InitializeStorageLocation();
            // This must follow LoadNamingSettings, which supplies savedParserMode. The extra
            // PWM/magnetometer fields are enabled by extended mode or by a custom profile that
            // declares either field.
            ProtocolProfile.IncludePwmMag = savedParserMode == "extended" ||
                (ProtocolProfile.Custom != null && (ProtocolProfile.Custom.HasPwm || ProtocolProfile.Custom.HasMag));
            // A saved model is kept only if its file still exists. The label only announces a
            // deferred load; the model is not loaded here.
            activeModelPath = !string.IsNullOrEmpty(savedModelPath) && File.Exists(savedModelPath) ? savedModelPath : "";
            string startupModelText = string.IsNullOrEmpty(activeModelPath) ? "尚未导入模型" : "模型将在窗口显示后后台加载";
            statusModel.ModelName = simModel.ModelName = startupModelText;
            // Bottom parameters are stored pipe-separated; empty segments are dropped and a null
            // setting adds nothing.
            foreach (string item in (savedBottomParameters ?? "").Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries)) bottomParameters.Add(item);
            modelView.Items.AddRange(new object[] { "斜二轴测", "前视图", "侧视图", "顶视图" });
            modelView.SelectedIndex = 0; modelView.DropDownStyle = ComboBoxStyle.DropDownList;
            // A saved view is applied only if it matches one of the four items; otherwise the
            // first item stays selected.
            if (!string.IsNullOrEmpty(savedModelView) && modelView.Items.Contains(savedModelView)) modelView.SelectedItem = savedModelView;
            modelView.SelectedIndexChanged += delegate { statusModel.ViewMode = simModel.ViewMode = modelView.Text; statusModel.Invalidate(); simModel.Invalidate(); };
            statusModel.ViewMode = simModel.ViewMode = modelView.Text;
            // Names are pipe-separated and enabled flags comma-separated. A slot counts as enabled
            // only when its flag is exactly "1".
            string[] userNames = string.IsNullOrEmpty(savedUserNames) ? new string[0] : savedUserNames.Split('|');
            string[] userEnabled = string.IsNullOrEmpty(savedUserEnabled) ? new string[0] : savedUserEnabled.Split(',');
            string[] channelDefaults = { "PWM PE9 (us)", "PWM PE11 (us)", "PWM PD12 (us)", "PWM PD13 (us)" };
            // Twelve user-data slots are built. A slot with no saved name gets "User Data n" with
            // n = i + 1.
            for (int i = 0; i < 12; i++) {
                string defaultText = "User Data " + (i + 1);
                string text = i < userNames.Length ? DecodeConfigText(userNames[i], defaultText) : defaultText;
                // In the first four slots, a name equal to the old PWM channel label is reset to
                // the default. For example, slot 0 saved as "PWM PE9 (us)" becomes "User Data 1".
                if (i < channelDefaults.Length && string.Equals(text, channelDefaults[i], StringComparison.Ordinal))
                    text = defaultText;
                userDataNames[i] = new TextBox { Text = text, Width = 150 };
                userDataEnabled[i] = new StationCheckBox { Text = "", ForeColor = Color.White, AutoSize = true, Checked = i < userEnabled.Length && string.Equals(userEnabled[i], "1", StringComparison.Ordinal) };
            }
            // Any change to the PID gain or deadband inputs refreshes the naming preview.
            foreach (NumericUpDown numeric in currentKp.Concat(currentKi).Concat(currentKd).Concat(currentDb)) numeric.ValueChanged += delegate { UpdateNamingPreview(); };
            // python/ 放在软件文件夹内部，本机已有的 3.x 安装仅作为兼容候选。
            string localPython = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "python", "python.exe");
            string localPythonScripts = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "python", "Scripts", "python.exe");
            string installedPython = RuntimeComponentPath("python", "python.exe");
            string installedPythonScripts = RuntimeComponentPath("python", "Scripts", "python.exe");
            string codexPython = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                ".cache", "codex-runtimes", "codex-primary-runtime", "dependencies", "python", "python.exe");
            // Interpreter search order: the saved path if it exists, the bundled python folder and
            // its Scripts copy, the installed runtime-component copies, then a runtime under the
            // user profile's .cache folder. If none exists, pythonPath keeps its existing value.
            if (!string.IsNullOrEmpty(savedPythonPath) && File.Exists(savedPythonPath)) pythonPath = savedPythonPath;
            else if (File.Exists(localPython)) pythonPath = localPython;
            else if (File.Exists(localPythonScripts)) pythonPath = localPythonScripts;
            else if (File.Exists(installedPython)) pythonPath = installedPython;
            else if (File.Exists(installedPythonScripts)) pythonPath = installedPythonScripts;
            else if (File.Exists(codexPython)) pythonPath = codexPython;
            // Unlike the Python choice, the MATLAB path is not checked for existence, and it falls
            // back to a bare file name.
            matlabPath = !string.IsNullOrWhiteSpace(savedMatlabPath) ? savedMatlabPath : "matlab.exe";
            // A saved custom script is restored only if the file still exists; the label shows
            // only its file name.
            if (!string.IsNullOrEmpty(savedCustomScriptPath) && File.Exists(savedCustomScriptPath)) {
                customScriptPath = savedCustomScriptPath; customScriptLabel.Text = Path.GetFileName(customScriptPath);
            }
            themeBox.Items.AddRange(new object[] { "深色模式", "浅色模式" });
            themeBox.DropDownStyle = ComboBoxStyle.DropDownList;
            // Dark is selected while the pages are built. The saved theme is applied afterwards,
            // and the change handler is attached last, so restoring the theme does not trigger a
            // save.
            themeBox.SelectedIndex = 0;
            // If the icon cannot be extracted from the executable, the default icon is kept.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            BuildShell();
            BuildPages(startPage);
            if (smoothUi) InitializeSmoothInteractions();
            themeBox.SelectedIndex = savedLightTheme ? 1 : 0;
            ApplyTheme(savedLightTheme);
            themeBox.SelectedIndexChanged += delegate { ApplyTheme(themeBox.SelectedIndex == 1); SaveNamingSettings(); };
            // An unknown start page falls back to the flight status page, so ShowPage gets a name
            // that has a factory.
            if (!pageFactories.ContainsKey(startPage)) startPage = "飞控状态";
            ShowPage(startPage, false);
            telemetryHub.SamplePublished += OnTelemetrySourceSample;
            // Samples with an empty UpdatedMask are dropped. The source label is the port name
            // while the port is open.
            parser.SampleReady += s => {
                if (s.UpdatedMask == 0) return;
                telemetryHub.Publish(s, TelemetrySourceKind.LiveSerial, serial.IsOpen ? serial.PortName : "实时串口");
            };
            serial.DataReceived += SerialData;
            serial.ErrorReceived += SerialError;
            // A 33 ms tick gives about 30 UI refreshes per second. With a startup animation the
            // timer is left stopped here.
            uiTimer.Interval = 33;
            uiTimer.Tick += UiTick;
            if (startupAnimation == null) uiTimer.Start();
            userNameRefreshTimer.Tick += delegate { FlushUserDataNames(); };
            FormClosed += delegate {
                userNameRefreshTimer.Stop();
                userNameRefreshTimer.Dispose();
                FinishPageTransitions();
            };
            // Minimizing completes any running page transition immediately.
            Resize += delegate {
                if (WindowState == FormWindowState.Minimized) FinishPageTransitions();
            };
            LocationChanged += delegate {
                // Moving the window finishes transitions only once the first startup frame is
                // ready.
                if (startupFirstFrameReady) FinishPageTransitions();
            };
            serialReconnectTimer.Interval = 1000; serialReconnectTimer.Tick += SerialReconnectTick;
            // Playback ticks every 25 ms. A rate change during playback restarts the playback
            // clock so elapsed time is not rescaled.
            simulationTimer.Interval = 25; simulationTimer.Tick += SimulationPlayback;
            simulationRate.ValueChanged += delegate { if (simulationTimer.Enabled) RestartSimulationPlaybackClock(); };
            // The Resize handler below restarts this timer each time, so the tick runs once, 120
            // ms after the last size change.
            resizeTimer.Interval = 120;
            resizeTimer.Tick += delegate {
                resizeTimer.Stop();
                // 先同步内容区与当前页面的边界，再应用只会波及该页详细控件的字号。
                // 字号接口保留全部控件实例：用户字段、实时指标、表格滚动与导出状态不重建。
                Panel currentContentPage;
                if (pages.TryGetValue(currentPageName, out currentContentPage) &&
                    !currentContentPage.IsDisposed) {
                    // The page is never smaller than 640×480. A 500×400 content area still gives a
                    // 640×480 page.
                    currentContentPage.SetBounds(0, 0, Math.Max(640, content.ClientSize.Width),
                        Math.Max(480, content.ClientSize.Height));
                    currentContentPage.PerformLayout();
                    currentContentPage.Invalidate(false);
                }
                ApplyResponsiveFonts();
                QueueViewWarmup();
            };
            // The warm-up timer is one-shot per tick: it stops itself, warms one view, then
            // restarts only if work remains.
            pageWarmupTimer.Interval = startupAnimation == null ? 80 : 100;
            pageWarmupTimer.Tick += delegate {
                pageWarmupTimer.Stop();
                try {
                    WarmNextView();
                } finally {
                    pageWarmupTimer.Stop();
                    // The finally block reschedules even if WarmNextView throws. Incremental
                    // control warm-up uses 20 ms, an unrevealed startup animation uses 100 ms, and
                    // otherwise 80 ms; the timer stays stopped once closing begins or nothing is
                    // queued.
                    pageWarmupTimer.Interval = incrementalWarmupControls != null ? 20
                        : startupAnimation != null && !startupRevealed ? 100 : 80;
                    if (!formClosing && (incrementalWarmupControls != null || pageWarmupQueue.Count > 0
                        || tabWarmupQueue.Count > 0 ||
                        startupAnimation != null && !startupRevealed)) pageWarmupTimer.Start();
                }
            };
            Resize += delegate {
                // Resizes during closing or during a monitor bounds change are ignored.
                if (formClosing || monitorBoundsChanging) return;
                FormWindowState observedState = WindowState;
                bool restoredFromMinimized = lastObservedWindowState == FormWindowState.Minimized &&
                    observedState != FormWindowState.Minimized;
                lastObservedWindowState = observedState;
                resizeTimer.Stop();
                resizeTimer.Start();
                // Restoring from minimized posts the reflow with BeginInvoke, so it runs after the
                // restore finishes rather than inside this event.
                if (restoredFromMinimized && IsHandleCreated)
                    BeginInvoke(new MethodInvoker(ReflowVisiblePageAfterWindowRestore));
            };
            ResizeEnd += delegate {
                if (formClosing || monitorBoundsChanging) return;
                // At the end of a drag the pending debounce tick is cancelled and its work is done
                // directly, so the layout is not repeated.
                resizeTimer.Stop();
                ApplyResponsiveFonts();
                Panel resizedPage;
                if (pages.TryGetValue(currentPageName, out resizedPage) && !resizedPage.IsDisposed) {
                    resizedPage.SetBounds(0, 0, Math.Max(640, content.ClientSize.Width),
                        Math.Max(480, content.ClientSize.Height));
                    resizedPage.PerformLayout();
                    resizedPage.Invalidate(false);
                }
                content.Invalidate(false);
                QueueViewWarmup();
            };
            // The keyboard navigation filter is registered application-wide. It is removed on
            // Disposed so it does not outlive the form.
            navigationFilter = new StationNavigationFilter(this, CanNavigateFromKeyboard, null);
            Application.AddMessageFilter(navigationFilter);
            Disposed += delegate { Application.RemoveMessageFilter(navigationFilter); };
            Activated += delegate {
                // Activation holds off background warm-up for 650 ms on the navigation clock. Once
                // startup is revealed, scroll geometry is restored after the activation message
                // completes.
                deferWarmupUntil = navigationClock.ElapsedMilliseconds + 650;
                if (startupRevealed && IsHandleCreated)
                    BeginInvoke(new MethodInvoker(() => {
                        if (!formClosing) StationScrollReplacement.RestoreVisibleGeometry(content);
                    }));
            };
            KeyDown += HandleGlobalShortcut;
            // With a startup animation, the real interface is presented only after the form is
            // shown.
            Shown += (_, __) => { if (startupAnimation != null) PresentStartup(); };
            // While the pair final snapshot is still pending, closing is cancelled and waits up to
            // 4 seconds for it. Close is then posted again, so this handler runs a second time and
            // gets past this check once the task has completed or the wait has already run.
            bool pairFinalWaited = false;
            FormClosing += async (sender, e) => {
                if ((recordingPairs.AttachWrite || recordingPairs.ExitRecording) && !pairFinalTask.IsCompleted && !pairFinalWaited) {
                    e.Cancel = true;
                    pairFinalWaited = true;
                    try {
                        SamplePair pair = await pairFinalTask.WaitAsync(TimeSpan.FromSeconds(4)).ConfigureAwait(true);
                        recordingPairs.RecvFinalSnapshot = pair;
                    } catch (TimeoutException) {
                    } catch (Exception ex) {
                        AddEventLog("发送端令人最终空闲快照失败：" + ex.GetType().Name + ": " + ex.Message);
                    }
                    BeginInvoke(new MethodInvoker(Close));
                    return;
                }
                // formClosing is set first so the timer and resize handlers above stop
                // rescheduling work during shutdown.
                formClosing = true;
                FinishPageTransitions();
                FinishCameraRecording(needsLock: false);
                // Join waits for the CSV writer to finish before the timers and serial port are
                // stopped.
                if (csvAsyncWriter != null) csvAsyncWriter.Join();
                simulationTimer.Stop();
                uiTimer.Stop();
                MainFormAnimationLifetime.Stop();
                // Errors while closing the serial port are ignored so shutdown continues.
                try { if (serial.IsOpen) serial.Close(); } catch { }
            };
            // This handler is attached after the async one and runs after it on each close
            // attempt. On the waiting pass, it sees e.Cancel already set.
            FormClosing += MainFormClosing;
        }
    }
}
