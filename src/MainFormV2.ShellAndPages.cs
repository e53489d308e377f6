/*
 * Builds the main window and switches between its pages. BuildShell lays out a left rail of ten
 * navigation buttons, a header with status cards, a clock, a monitoring button and a theme button,
 * and two hidden transition layers over the content area. BuildPages registers a factory per page
 * name and creates only the first page; other pages are built on first request by EnsurePage and
 * cached in pages. ShowPage covers the old page, builds or reuses the target, and leaves it as the
 * only visible page. RevealPreparedPage then waits two posted message-loop turns before it commits
 * the first frame and lifts the cover. Because ShowPage ignores names with no factory, BuildPages
 * must register the factories before any navigation.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace WaterRocketGroundStation
{
    public partial class MainFormV2 : StationForm
    {
        /// <summary>
        /// Children are positioned with SetBounds inside resize handlers rather than by docking, so
        /// the two arrange lambdas must run again whenever their panel resizes.
        /// </summary>
        private void BuildShell()
        {
            navigation.Dock = DockStyle.Left;
            navigation.Width = 246;
            navigation.BackColor = Color.FromArgb(3, 17, 27);
            navigation.Padding = new Padding(8);
            Label caption = L("MISSION DECK\r\n任务视图", 8.5f, Color.FromArgb(112, 194, 222));
            caption.AutoSize = false;
            caption.TextAlign = ContentAlignment.MiddleLeft;
            caption.SetBounds(14, 5, 192, 48);
            caption.Tag = "nav-caption";
            navigation.Controls.Add(caption);
            string[] pageNames = new string[] { "飞控状态", "数据波形", "视频跟踪", "数据分析", "神经网络训练", "虚拟仿真", "飞行路径", "串口通讯", "程序设置", "地面站介绍" };
            // The handler reads the page name back from the button's Tag (set on the next lines),
            // so each label here must match a key registered in BuildPages or the request is
            // ignored.
            EventHandler navigate = (sender, e) => RequestPageNavigation((string)((Button)sender).Tag);
            for (int index = 0; index < pageNames.Length; index++)
            {
                string pageName = pageNames[index];
                // The visible text gets a two-digit ordinal, e.g. index 0 gives "01   飞控状态", while
                // the Tag keeps the bare name for lookup.
                Button button = B((index + 1).ToString("00") + "   " + pageName, navigate);
                button.Tag = pageName;
                button.TextAlign = ContentAlignment.MiddleLeft;
                button.Padding = new Padding(9, 0, 5, 1);
                button.Size = new Size(230, 48);
                navigation.Controls.Add(button);
                navigationButtons.Add(button);
            }
            connectionState.AutoSize = frameState.AutoSize = simLamp.AutoSize = false;
            connectionState.Font = new Font("Microsoft YaHei UI", 10.5f, FontStyle.Bold);
            connectionState.TextAlign = ContentAlignment.TopLeft;
            MethodInvoker arrangeNavigation = () =>
            {
                // Example: a client height of 700 gives (700-72-54)/10 = 57, capped to 48. The
                // spare is 700-90-480 = 130, so the gap is 130/9 = 14, limited by
                // 18 and never below 7.
                int buttonHeight = Math.Min(48, Math.Max(30, (navigation.ClientSize.Height - 72 - (navigationButtons.Count - 1) * 6) / navigationButtons.Count));
                int spare = Math.Max(0, navigation.ClientSize.Height - 90 - navigationButtons.Count * buttonHeight);
                int gap = Math.Max(7, Math.Min(18, spare / Math.Max(1, navigationButtons.Count - 1)));
                // The first button starts at 60 so it clears the caption placed at y 5 with height
                // 48.
                int top = 60;
                foreach (Button button in navigationButtons)
                {
                    // A 246-pixel rail gives 246 − 16 = 230, which matches the design width set
                    // above; the 150 floor keeps the buttons usable if the rail is squeezed.
                    button.SetBounds(8, top, Math.Max(150, navigation.ClientSize.Width - 16), buttonHeight);
                    top += buttonHeight + gap;
                }
            };
            // The buttons are placed absolutely, so every height change of the rail recomputes
            // their height and gaps.
            navigation.Resize += (sender, e) => arrangeNavigation();
            arrangeNavigation();
            content.Dock = DockStyle.Fill;
            content.BackColor = bg;
            pageTransitionCurtain.Dock = DockStyle.Fill;
            pageTransitionCurtain.BackColor = Color.FromArgb(17, 27, 38);
            pageTransitionCurtain.Visible = false;
            pageTransitionCurtain.Tag = "page-transition";
            // Both layers are added to content before any page, so each page added later sits
            // behind them in z-order until ShowPage brings it forward.
            content.Controls.Add(pageTransitionCurtain);
            pageTransitionSpare.Dock = DockStyle.Fill;
            pageTransitionSpare.BackColor = pageTransitionCurtain.BackColor;
            pageTransitionSpare.Visible = false;
            pageTransitionSpare.Tag = "page-transition";
            content.Controls.Add(pageTransitionSpare);
            mainBody.Dock = DockStyle.Fill;
            mainBody.BackColor = bg;
            mainBody.Padding = new Padding(0, 0, 0, 4);
            // In WinForms the control added last docks first, so navigation claims its left strip
            // before content fills the rest.
            mainBody.Controls.Add(content);
            mainBody.Controls.Add(navigation);
            Panel title = new BufferedPanel { Dock = DockStyle.Top, Height = 104, BackColor = Color.FromArgb(5, 25, 43), Padding = new Padding(22, 7, 22, 7), Tag = "top-header" };
            Label brand = L("水上火箭地面站 v1.37", 17f, cyan);
            brand.AutoSize = false;
            brand.TextAlign = ContentAlignment.MiddleLeft;
            brand.Tag = "brand-title";
            Label missionCaption = L("WATER ROCKET GROUND STATION", 8.5f, Color.FromArgb(139, 163, 181));
            missionCaption.AutoSize = false;
            missionCaption.TextAlign = ContentAlignment.MiddleLeft;
            missionCaption.Tag = "brand-subtitle";
            // There are eight columns. The first six share the space left after the two fixed
            // 160-pixel button columns, in the ratio 14:13:13:12:14:13.
            TableLayoutPanel topTelemetry = new BufferedTableLayoutPanel { BackColor = Color.FromArgb(22, 34, 47), Padding = new Padding(6), Margin = Padding.Empty, ColumnCount = 8, RowCount = 1, Tag = "status-strip" };
            foreach (float width in new float[] { 14f, 13f, 13f, 12f, 14f, 13f })
                topTelemetry.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, width));
            topTelemetry.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 160f));
            topTelemetry.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 160f));
            topTelemetry.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            Label clock = BL("本地时间\r\n" + DateTime.Now.ToString("HH:mm:ss"), 9.5f, Color.White);
            clock.AutoSize = false;
            clock.TextAlign = ContentAlignment.MiddleCenter;
            System.Windows.Forms.Timer clockTimer = new System.Windows.Forms.Timer { Interval = 1000 };
            // Ticks once a second and rewrites the clock text from the local time.
            clockTimer.Tick += (sender, e) => clock.Text = "本地时间\r\n" + DateTime.Now.ToString("HH:mm:ss");
            clockTimer.Start();
            topLinkStatus.AutoSize = topFrameStatus.AutoSize = topRecordStatus.AutoSize = topDataMode.AutoSize = topAlertStatus.AutoSize = false;
            topLinkStatus.TextAlign = topFrameStatus.TextAlign = topRecordStatus.TextAlign = topDataMode.TextAlign = topAlertStatus.TextAlign = ContentAlignment.MiddleCenter;
            topFrameStatus.Font = new Font("Microsoft YaHei UI", 8f, FontStyle.Bold);
            topLinkStatus.BorderStyle = topFrameStatus.BorderStyle = topRecordStatus.BorderStyle = topDataMode.BorderStyle = topAlertStatus.BorderStyle = BorderStyle.FixedSingle;
            // This must follow the group assignment above, which just gave this label a single
            // border.
            topFrameStatus.BorderStyle = BorderStyle.None;
            topLinkStatus.BackColor = topFrameStatus.BackColor = topRecordStatus.BackColor = topDataMode.BackColor = topAlertStatus.BackColor = Color.FromArgb(34, 49, 64);
            topLinkStatus.Tag = topFrameStatus.Tag = topRecordStatus.Tag = topDataMode.Tag = topAlertStatus.Tag = clock.Tag = "status-card";
            topLinkStatus.Dock = topFrameStatus.Dock = topRecordStatus.Dock = topDataMode.Dock = topAlertStatus.Dock = clock.Dock = DockStyle.Fill;
            topLinkStatus.Margin = topFrameStatus.Margin = topRecordStatus.Margin = topDataMode.Margin = topAlertStatus.Margin = clock.Margin = new Padding(3, 2, 3, 2);
            topAlertStatus.Cursor = Cursors.Hand;
            topAlertStatus.Click += OpenAlertViewer;
            // The button only moves themeBox's selection: to index 0 while the light theme is
            // active, otherwise to 1.
            themeToggleButton = B("切换浅色", (sender, e) => themeBox.SelectedIndex = lightThemeActive ? 0 : 1);
            themeToggleButton.Dock = DockStyle.Fill;
            themeToggleButton.Margin = new Padding(3, 2, 3, 2);
            themeToggleButton.Padding = new Padding(6, 0, 6, 0);
            themeToggleButton.Font = new Font("Microsoft YaHei UI", 13f, FontStyle.Bold);
            // Records the 13-point design size for this button in both size tables, as is also
            // done for the monitoring button.
            baseFontSizes[themeToggleButton] = 13f;
            buttonDesignFontSizes[themeToggleButton] = 13f;
            topTelemetry.Controls.Add(topLinkStatus, 0, 0);
            topTelemetry.Controls.Add(topFrameStatus, 1, 0);
            topTelemetry.Controls.Add(topRecordStatus, 2, 0);
            topTelemetry.Controls.Add(topDataMode, 3, 0);
            topTelemetry.Controls.Add(topAlertStatus, 4, 0);
            topTelemetry.Controls.Add(clock, 5, 0);
            Button monitorButton = B("实时监测", EnterMonitoringMode);
            monitorButton.Name = "EnterMonitoringMode";
            monitorButton.Dock = DockStyle.Fill;
            monitorButton.Margin = new Padding(3, 2, 3, 2);
            monitorButton.Padding = new Padding(6, 0, 6, 0);
            monitorButton.Font = new Font("Microsoft YaHei UI", 13f, FontStyle.Bold);
            baseFontSizes[monitorButton] = 13f;
            buttonDesignFontSizes[monitorButton] = 13f;
            topTelemetry.Controls.Add(monitorButton, 6, 0);
            topTelemetry.Controls.Add(themeToggleButton, 7, 0);
            Panel accentRail = new Panel { BackColor = cyan, Tag = "accent-line" };
            title.Controls.Add(brand);
            title.Controls.Add(missionCaption);
            title.Controls.Add(topTelemetry);
            title.Controls.Add(accentRail);
            MethodInvoker arrangeTitle = () =>
            {
                // The strip takes 68% of the header width, clamped to 900–1120. For example, a
                // width of 1600 gives 1088, so the strip starts at x = 1600 − 1088 − 16 = 496. The
                // brand then gets 1600 − 1088 − 46 = 466 pixels.
                int stripWidth = Math.Min(1120, Math.Max(900, (int)(title.ClientSize.Width * 0.68)));
                topTelemetry.SetBounds(Math.Max(0, title.ClientSize.Width - stripWidth - 16), 8, stripWidth, Math.Max(64, title.ClientSize.Height - 18));
                int brandWidth = Math.Max(250, title.ClientSize.Width - stripWidth - 46);
                brand.SetBounds(22, 3, brandWidth, 51);
                missionCaption.SetBounds(24, 61, brandWidth, 30);
                // The three-pixel accent line stays pinned to the header's bottom edge, at y = 101
                // for the 104-pixel header.
                accentRail.SetBounds(0, Math.Max(0, title.ClientSize.Height - 3), title.ClientSize.Width, 3);
            };
            title.Resize += (sender, e) => arrangeTitle();
            arrangeTitle();
            Controls.Add(mainBody);
            // The title is added last, so it docks to the top first and mainBody fills what
            // remains below it.
            Controls.Add(title);
        }

        /// <summary>
        /// Registers eleven factories, one more than the navigation buttons. The extra "监测模式" key
        /// has no rail button, so only other callers of ShowPage can reach it. An unknown initial
        /// page falls back to "飞控状态", and only that one page is built here.
        /// </summary>
        private void BuildPages(string initialPage)
        {
            pageFactories["飞控状态"] = StatusPage;
            pageFactories["监测模式"] = MonitorPage;
            pageFactories["数据波形"] = WavePage;
            pageFactories["视频跟踪"] = CameraPage;
            pageFactories["数据分析"] = UnifiedAnalysisPage;
            pageFactories["神经网络训练"] = NnTrainingPage;
            pageFactories["虚拟仿真"] = SimulationPage;
            pageFactories["飞行路径"] = PathPage;
            pageFactories["串口通讯"] = SerialCommunicationPage;
            pageFactories["程序设置"] = SettingsPage;
            pageFactories["地面站介绍"] = IntroductionPage;
            if (!pageFactories.ContainsKey(initialPage)) initialPage = "飞控状态";
            EnsurePage(initialPage);
            MethodInvoker arrangePage = () =>
            {
                // Pages are sized to at least 640×480 even when content is smaller, matching the
                // size EnsurePage and ShowPage use.
                if (formClosing || content.IsDisposed) return;
                int width = Math.Max(640, content.ClientSize.Width);
                int height = Math.Max(480, content.ClientSize.Height);
                Panel page;
                if (pages.TryGetValue(currentPageName, out page) && !page.IsDisposed) page.SetBounds(0, 0, width, height);
            };
            content.Resize += (sender, e) =>
            {
                // Resizes restart resizeTimer instead of relaying out at once, so a drag produces
                // a single pending pass; ShowPage flushes that pass before it builds a page.
                if (!formClosing && !monitorBoundsChanging)
                {
                    resizeTimer.Stop();
                    resizeTimer.Start();
                }
            };
            arrangePage();
        }

        /// <summary>
        /// Returns the cached page when one exists, and null when the name has no factory.
        /// Otherwise it builds, sizes, hides and registers the page exactly once.
        /// </summary>
        private Panel EnsurePage(string name)
        {
            Panel existing;
            if (pages.TryGetValue(name, out existing)) return existing;
            Func<Panel> factory;
            if (!pageFactories.TryGetValue(name, out factory)) return null;
            // The "程序设置" page is only built after the "数据分析" page exists, so the analysis factory
            // always runs first.
            if (string.Equals(name, "程序设置", StringComparison.Ordinal) && !pages.ContainsKey("数据分析")) EnsurePage("数据分析");
            Stopwatch watch = Stopwatch.StartNew();
            // The depth counter is raised only while the factory runs. The finally restores it
            // even if the factory throws; the exception then propagates and nothing is cached.
            pageConstructionDepth++;
            Panel page;
            try { page = factory(); }
            finally { pageConstructionDepth--; }
            // Pages are not docked. They get explicit bounds of at least 640×480 and stay hidden
            // until ShowPage reveals one.
            page.Dock = DockStyle.None;
            page.Visible = false;
            page.SetBounds(0, 0, Math.Max(640, content.ClientSize.Width), Math.Max(480, content.ClientSize.Height));
            pages[name] = page;
            content.Controls.Add(page);
            RegisterTabTransitions(page);
            // The simulation model loads lazily here only if background loading has begun, the
            // status model already has vertices, and simModel is still empty.
            if (string.Equals(name, "虚拟仿真", StringComparison.Ordinal) && backgroundModelLoadingStarted && statusModel.VertexCount > 0 && simModel.VertexCount == 0)
                simModel.LoadObj(activeModelPath);
            // When smoothUiReady is false, a new page gets none of the smooth-rendering,
            // smooth-button or theme setup in this method.
            if (smoothUiReady)
            {
                EnableSmoothRendering(page);
                RegisterSmoothButtons(page);
                ApplyThemeToControl(page, lightThemeActive);
            }
            watch.Stop();
            pageCreationTimesMs[name] = watch.ElapsedMilliseconds;
            // When GROUNDSTATION_PAGE_PERF_REPORT names a file, one tab-separated line (page name,
            // build milliseconds) is appended to it, and any write error is ignored.
            string report = Environment.GetEnvironmentVariable("GROUNDSTATION_PAGE_PERF_REPORT");
            if (!string.IsNullOrWhiteSpace(report))
            {
                try { File.AppendAllText(report, name + "\t" + watch.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture) + " ms" + Environment.NewLine, new UTF8Encoding(false)); }
                catch { }
            }
            return page;
        }

        private void ShowPage(string name, bool suppressAnimation = false)
        {
            if (formClosing || IsDisposed || !pageFactories.ContainsKey(name)) return;
            Panel existing;
            // Asking again for the page already visible just dismisses the loading indicator.
            if (!pageSwitching && pages.TryGetValue(name, out existing) && currentPageName == name && existing.Visible)
            {
                HideNavigationLoading();
                return;
            }
            // Every request bumps the generation, even one that is only queued. For example, if
            // request A holds 5 and request B arrives during A's switch, B makes it 6, and A's
            // reveal check later sees 5 ≠ 6 and backs out.
            int generation = ++pageRequestGeneration;
            int selectionGeneration = navigationSelectionGeneration;
            if (pageSwitching)
            {
                // Only the latest request made during a switch survives, because pendingPage is
                // overwritten; the finally block queues it.
                pendingPage = name;
                return;
            }
            pendingPage = null;
            pageSwitching = true;
            Stopwatch switchClock = Stopwatch.StartNew();
            Panel page = null;
            // Once the old page is covered (or cannot be), either every transition is finished or,
            // when animating, only the tab transitions are, so the curtain stays up over the swap.
            bool animated = CoverReadyPreviousPage(name, suppressAnimation);
            navigationLastUsedAnimation = animated;
            navigationCoverTime = switchClock.ElapsedMilliseconds;
            if (!animated) FinishPageTransitions();
            else foreach (TabTransitionState state in tabTransitions.Values) state.Finish();
            content.SuspendLayout();
            try
            {
                try
                {
                    // A pending debounced resize is applied before the page is built, so the new
                    // page starts with the current fonts.
                    if (resizeTimer.Enabled)
                    {
                        resizeTimer.Stop();
                        ApplyResponsiveFonts();
                    }
                    page = EnsurePage(name);
                    if (page == null) throw new InvalidOperationException("页面工厂没有返回有效页面。");
                    PreparePageForDisplay(page, false);
                    // The target is made visible before the other pages are hidden, so content
                    // never shows with no page at all.
                    page.SendToBack();
                    page.Visible = true;
                    foreach (Panel other in pages.Values)
                        if (other != page) other.Visible = false;
                    if (navigationLoading != null && navigationLoading.Visible) navigationLoading.BringToFront();
                    if (name == "数据波形" && waveTransitionRenderPending && waveTelemetry.Count > 0)
                    {
                        RebuildSingleWaveRenderForCurrentView();
                        ApplyWaveScale();
                        waveTransitionRenderPending = false;
                    }
                    content.ResumeLayout(false);
                    MoveMonitorCamera(name);
                    StationScrollReplacement.RestoreVisibleGeometry(page);
                    bool submitted = page.IsHandleCreated;
                    // After startup, the page must have a handle, be visible, and have exactly the
                    // clamped content size. If not, the throw sends control to
                    // ShowNavigationFailure, currentPageName stays unchanged, and the finally
                    // block skips the reveal.
                    if (Visible && startupRevealed && !(submitted && page.Visible && page.Size == new Size(Math.Max(640, content.ClientSize.Width), Math.Max(480, content.ClientSize.Height))))
                        throw new InvalidOperationException("目标页面首帧或边界未完成提交。");
                    currentPageName = name;
                    StationDiagnostics.Page = name;
                    ApplyNavigationStyle(false);
                    RefreshMonitor(uiRefreshClock.ElapsedMilliseconds);
                    HideNavigationLoading();
                    page.BringToFront();
                    // The page is brought to the front, then the curtain is placed above it so the
                    // cover stays in place until RevealPreparedPage lifts it.
                    if (animated) pageTransitionCurtain.BringToFront();
                    RecordUiCrossEvidence(name, page, generation);
                    RecordAchievementNavigation(name);
                    CompleteAchievementExploration(name);
                    ReportPageTransition("live-handoff; page=" + name + "; elapsedMs=" + switchClock.ElapsedMilliseconds + "; submitted=" + submitted);
                    navigationPrepareTime = switchClock.ElapsedMilliseconds;
                    // Only the first visit to the status or simulation page starts background
                    // model loading.
                    if ((name == "飞控状态" || name == "虚拟仿真") && !backgroundModelLoadingStarted) BeginBackgroundModelLoading();
                }
                catch (Exception ex)
                {
                    ShowNavigationFailure(name, ex);
                }
            }
            finally
            {
                // pageSwitching is cleared here on every path, so a failed switch does not block
                // later requests.
                content.ResumeLayout(false);
                pageSwitching = false;
                if (page != null && page.Visible && currentPageName == name)
                {
                    PageTransitionLayer layer = animated && pageTransitionCurtain.HasFrame ? pageTransitionCurtain : null;
                    // The predicate is checked when the deferred reveal runs, not now. Any later
                    // request or navigation selection, or a change of current page, makes it false
                    // and cancels the reveal.
                    RevealPreparedPage(page, layer, () => generation == pageRequestGeneration && selectionGeneration == navigationSelectionGeneration && currentPageName == name, switchClock);
                }
                if (pendingPage != null && IsHandleCreated && !formClosing)
                {
                    string nextPage = pendingPage;
                    // The queued request carries the current generation, so it is the one that
                    // counts as latest.
                    int nextGeneration = pageRequestGeneration;
                    pendingPage = null;
                    QueuePageRequest(nextPage, nextGeneration);
                }
            }
        }

        private bool CanAnimateContent()
        {
            // Animation is allowed only with the saved setting on and after startup is revealed.
            // It is also refused when the window is hidden or minimized, in a terminal-server
            // session, in high-contrast mode, or when client-area animations are off.
            return savedPageAnimations && !formClosing && !IsDisposed && PageTransitionLayer.Supported && startupFirstFrameReady && startupRevealed && Visible && WindowState != FormWindowState.Minimized && ClientAreaAnimationsEnabled() && !SystemInformation.TerminalServerSession && !SystemInformation.HighContrast;
        }

        /// <summary>
        /// Always records the message in StationDiagnostics. The file copy is written only while
        /// GROUNDSTATION_TRANSITION_REPORT is set.
        /// </summary>
        private void ReportPageTransition(string message)
        {
            StationDiagnostics.Note("切页/阶段", message);
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("GROUNDSTATION_TRANSITION_REPORT"))) return;
            try
            {
                string path = Path.Combine(Path.GetDirectoryName(namingConfigPath), "page-transition-runtime.txt");
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // The runtime file sits beside namingConfigPath and is emptied once it grows past
                // 65536 bytes, so it stays bounded. Write errors are ignored.
                if (File.Exists(path) && new FileInfo(path).Length > 65536L) File.WriteAllText(path, "");
                File.AppendAllText(path, DateTime.Now.ToString("O") + " v1.36-fade80-out-80-in; exe=" + Application.ExecutablePath + "; " + message + Environment.NewLine, new UTF8Encoding(false));
            }
            catch { }
        }

        /// <summary>
        /// Defers the first-frame commit of target and then lifts layer, counting the commit as
        /// pending until it resolves. With a null layer, only the commit happens.
        /// </summary>
        private void RevealPreparedPage(Control target, PageTransitionLayer layer, Func<bool> current, Stopwatch switchClock = null)
        {
            using (StationDiagnostics.Measure("切页/首帧提交", 0))
            {
                if (!IsHandleCreated || IsDisposed || formClosing)
                {
                    if (layer != null) layer.Finish();
                    return;
                }
                navigationPendingCommits++;
                bool completed = false;
                // The flag makes sure navigationPendingCommits is decremented only once, whichever
                // of the exit paths below calls this first.
                Action complete = () =>
                {
                    if (!completed)
                    {
                        completed = true;
                        navigationPendingCommits--;
                    }
                };
                // The layer's frame generation at this moment identifies ownership. If another
                // transition has replaced the frame since, owns() turns false and this reveal must
                // not finish the layer.
                long generation = layer != null ? layer.FrameGeneration : 0L;
                if (layer != null) layer.TrackPreparedTarget(target, current);
                Func<bool> owns = () => layer != null && layer.FrameGeneration == generation && layer.HasFrame;
                Func<bool> valid = () =>
                {
                    // When the layer's frame now belongs to someone else, the commit is only
                    // released. A stale request still finishes the layer while it owns the frame,
                    // so the cover is not left up.
                    if (layer != null && !owns())
                    {
                        complete();
                        return false;
                    }
                    if (formClosing || IsDisposed || target.IsDisposed || !current())
                    {
                        if (owns()) layer.Finish();
                        complete();
                        return false;
                    }
                    return true;
                };
                BeginInvoke(new MethodInvoker(() =>
                {
                    if (!valid()) return;
                    // The nested BeginInvoke pushes the commit two posted turns back in the UI
                    // message queue, so work posted in between runs before the first visible
                    // layout.
                    BeginInvoke(new MethodInvoker(() =>
                    {
                        if (!valid()) return;
                        bool revealed = false;
                        try
                        {
                            CompleteFirstVisibleLayout(target);
                            StationScrollReplacement.SynchronizeVisible(target);
                            // The layer is revealed only when the commit succeeds. Otherwise the
                            // finally block removes it, provided it is still owned.
                            if (PageTransitionLayer.CommitTarget(target, true, false))
                            {
                                if (switchClock != null) ReportPageTransition("readyMs=" + switchClock.ElapsedMilliseconds + "; animated=" + (layer != null));
                                if (switchClock != null) navigationReadyTime = switchClock.ElapsedMilliseconds;
                                if (layer != null) layer.Reveal();
                                revealed = true;
                                navigationReadyCommits++;
                            }
                        }
                        finally
                        {
                            if (!revealed && owns()) layer.Finish();
                            complete();
                        }
                    }));
                }));
            }
        }

        /// <summary>
        /// Attaches transition handlers to every TabControl under root. A control that is already
        /// registered is skipped, so calling this again adds no duplicate handlers.
        /// </summary>
        private void RegisterTabTransitions(Control root)
        {
            foreach (TabControl tabs in AllControls(root).OfType<TabControl>())
            {
                TabTransitionBinding binding = new TabTransitionBinding { Tabs = tabs, Owner = this };
                if (!tabTransitions.ContainsKey(tabs))
                {
                    binding.State = new TabTransitionState { Tabs = tabs };
                    binding.State.Active.TransitionReport = binding.State.Spare.TransitionReport = ReportPageTransition;
                    tabTransitions.Add(tabs, binding.State);
                    tabs.Deselecting += binding.OnDeselecting;
                    tabs.Selecting += binding.OnSelecting;
                    tabs.SelectedIndexChanged += binding.OnSelectedIndexChanged;
                    tabs.SizeChanged += binding.OnSizeChanged;
                    tabs.Disposed += binding.OnDisposed;
                }
            }
        }

        private Bitmap CaptureControlFrame(Control source)
        {
            // The capture counter goes up even when the method returns early with null.
            navigationScreenCaptures++;
            Bitmap frame = null;
            if (source.IsDisposed || source.Width < 2 || source.Height < 2) return null;
            try
            {
                frame = new Bitmap(source.ClientSize.Width, source.ClientSize.Height, PixelFormat.Format24bppRgb);
                using (Graphics graphics = Graphics.FromImage(frame))
                {
                    IntPtr hdc = graphics.GetHdc();
                    bool printed;
                    // PrintWindow's flag 1 (PW_CLIENTONLY) asks for the client area only, matching
                    // the bitmap's ClientSize. A control without a handle counts as not printed.
                    try { printed = source.IsHandleCreated && PrintWindow(source.Handle, hdc, 1u); }
                    finally { graphics.ReleaseHdc(hdc); }
                    if (!printed)
                    {
                        frame.Dispose();
                        return null;
                    }
                }
                // origin is the source's top-left in content coordinates. Overlays with content
                // bounds are shifted by it: for a source at (100, 40), an overlay at (150, 60) is
                // drawn at (50, 20).
                Point origin = content.PointToClient(source.PointToScreen(Point.Empty));
                using (Graphics graphics = Graphics.FromImage(frame))
                {
                    // Overlays are drawn from the highest child index to the lowest, so the
                    // frontmost one is painted last, as on screen. Only tab controls that are
                    // visible and hold a frame are included.
                    foreach (TabTransitionState state in tabTransitions.Values.Where(state => state.Active.HasFrame && state.Tabs.Visible).OrderByDescending(state => content.Controls.GetChildIndex(state.Active)))
                    {
                        Rectangle bounds = state.Active.Bounds;
                        bounds.Offset(-origin.X, -origin.Y);
                        state.Active.DrawOverlay(graphics, bounds);
                    }
                }
                return frame;
            }
            catch (ArgumentException)
            {
                if (frame != null) frame.Dispose();
                return null;
            }
            catch (ExternalException)
            {
                if (frame != null) frame.Dispose();
                return null;
            }
            catch (OutOfMemoryException)
            {
                if (frame != null) frame.Dispose();
                return null;
            }
            catch (InvalidOperationException)
            {
                if (frame != null) frame.Dispose();
                return null;
            }
        }
    }
}
