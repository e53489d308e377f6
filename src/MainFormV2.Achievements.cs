/*
 * Runs a scripted check of the form's page navigation, records exploration achievements and builds
 * the tab that lists them. UnifiedNavigationSelfTest drives RequestPageNavigation and nested tab
 * changes on the live form, pumping the message loop between steps, and writes one pass/fail line
 * per check to validation.txt. Achievement recording is gated by a ticket: AchievementTicket
 * returns the current epoch only while recording is allowed, and RecordAchievement drops any
 * ticket from an older epoch, so enabling, disabling or resetting cancels pending records.
 * CreateAchievementTab builds one table row per StationAchievement item, and RefreshAchievements
 * repaints those rows from the progress store by the same index.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.IO.Compression;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.Threading;
using System.Reflection;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using System.Windows.Forms.DataVisualization;
using System.Windows.Forms.DataVisualization.Charting;

namespace WaterRocketGroundStation
{
public partial class MainFormV2 : StationForm
{
    /// <summary>
    /// Returns true only if every check passes and no exception escapes the steps. The report file
    /// is written after the finally block, so a failed run still leaves its partial results and the
    /// exception text.
    /// </summary>
    internal bool UnifiedNavigationSelfTest(string directory)
    {
        Directory.CreateDirectory(directory);
        List<string> report = new List<string>();
        bool valid = true;
        // The closure captures valid, so one failing check latches the whole run to false and
        // later passes cannot clear it.
        Action<string, bool> check = delegate(string name, bool ok)
        {
            report.Add(name + "=" + (ok ? "pass" : "fail"));
            if (!ok)
            {
                valid = false;
            }
        };
        // The loops below run on the UI thread, so pumping messages here lets timers, animation
        // ticks and BeginInvoke callbacks advance while the test waits.
        Action drain = delegate()
        {
            Application.DoEvents();
            Thread.Sleep(5);
            Application.DoEvents();
        };
        // Settled means no commit pending, no preparation or queued dispatch, no page switch, and
        // no frame held by the page curtain, its spare, or any tab transition layer.
        Func<bool> settled = delegate()
        {
            return navigationPendingCommits == 0 && !navigationPreparing && !navigationDispatchQueued &&
                   !pageSwitching && !pageTransitionCurtain.HasFrame && !pageTransitionSpare.HasFrame &&
                   !tabTransitions.Values.Any(t => t.Active.HasFrame || t.Spare.HasFrame);
        };
        // Waits at most four seconds and does not report a timeout itself; each following check
        // calls settled() again, so a stall shows up there as a fail.
        Action settle = delegate()
        {
            DateTime end = DateTime.UtcNow.AddSeconds(4);
            while (DateTime.UtcNow < end && !settled())
            {
                drain();
            }
        };
        try
        {
            // The window is shown and given a fixed 1600x900 client size so every pass lays out
            // pages at the same dimensions.
            ShowNeuralTestWindow(Handle, WindowState == FormWindowState.Minimized ? 4 : 0);
            ClientSize = new Size(1600, 900);
            drain();
            // Stopping the warmup timer means pages are prepared only by the test's own requests,
            // which keeps the cold-navigation measurement honest.
            pageWarmupTimer.Stop();
            savedPageAnimations = true;

            // The cold check requires the ready-commit counter to have grown past this value,
            // proving a real commit happened rather than a stale visible page.
            int before = navigationReadyCommits;
            bool animateReal = CanAnimateContent();
            Stopwatch sw = Stopwatch.StartNew();
            RequestPageNavigation("神经网络训练");
            settle();
            check("coldTargetCommitsRealPage", settled() && currentPageName == "神经网络训练" &&
                  pages[currentPageName].Visible && navigationReadyCommits > before);
            // Animation is required only when CanAnimateContent allowed it at the start; otherwise
            // this check passes regardless.
            check("coldNavigationUsesSameAnimationPolicy", !animateReal || navigationLastUsedAnimation);
            report.Add("coldReadyMs=" + sw.ElapsedMilliseconds.ToString());

            string[] everyPage = { "飞控状态", "串口通讯", "程序设置", "数据分析", "数据波形", "虚拟仿真" };
            // Each listed page is built and prepared up front, so the warm passes below measure
            // navigation between already prepared pages.
            foreach (string pageName in everyPage)
            {
                PreparePageForDisplay(EnsurePage(pageName), false);
            }

            // The same sequence runs twice, first with the animation preference off and then on,
            // and every check name carries the flag value.
            foreach (bool animationsOn in new bool[] { false, true })
            {
                FinishPageTransitions();
                savedPageAnimations = animationsOn;
                UpdatePageAnimationButton();
                RequestPageNavigation("飞控状态");
                settle();
                bool normalAnimationPolicy = CanAnimateContent();
                bool runtimeAnimated = false;
                bool singleSurface = true;
                before = navigationReadyCommits;
                Stopwatch warmWatch = Stopwatch.StartNew();
                int captureBefore = navigationScreenCaptures;
                RequestPageNavigation("串口通讯");
                // Samples the curtain on every pump for up to 12 seconds: runtimeAnimated records
                // whether a frame ever appeared, and singleSurface stays true only if no sampled
                // frame had a background, a bitmap upload or a bitmap.
                while (!settled() && warmWatch.ElapsedMilliseconds < 12000)
                {
                    drain();
                    runtimeAnimated |= pageTransitionCurtain.HasFrame;
                    if (pageTransitionCurtain.HasFrame)
                    {
                        singleSurface &= !pageTransitionCurtain.HasBackground && pageTransitionCurtain.BitmapUploads == 0 &&
                                         !pageTransitionCurtain.UsesBitmap;
                    }
                }
                // One request must produce exactly one ready commit, so the counter must be before
                // + 1.
                check("sameRealCommitPipeline_" + animationsOn, settled() && currentPageName == "串口通讯" &&
                      navigationReadyCommits == before + 1);
                // Animation must match the policy read before the request: if it allowed animation
                // the curtain must have appeared, otherwise it must never have.
                check("animationPolicy_" + animationsOn, normalAnimationPolicy ? runtimeAnimated : !runtimeAnimated);
                report.Add("warmReadyMs_" + animationsOn + "=" + warmWatch.ElapsedMilliseconds);
                report.Add("stageMs_" + animationsOn + "; cover=" + navigationCoverTime +
                           "; handoff=" + navigationPrepareTime +
                           "; ready=" + navigationReadyTime);
                check("warmNavigationWithinBudget_" + animationsOn, warmWatch.ElapsedMilliseconds < 500);
                check("navigationDoesNotCapturePage_" + animationsOn, navigationScreenCaptures == captureBefore);
                check("animationUsesOneSurface_" + animationsOn, singleSurface);

                // Waits up to three seconds for the curtain to show a frame, then issues a second
                // request while that transition is still running.
                RequestPageNavigation("程序设置");
                Stopwatch transitionWatch = Stopwatch.StartNew();
                while (!pageTransitionCurtain.HasFrame && !settled() && transitionWatch.ElapsedMilliseconds < 3000)
                {
                    drain();
                }
                PageTransitionLayer reusedSurface = pageTransitionCurtain;
                // Reuse is only expected when animations are on and a frame was actually showing;
                // in every other case the reuse check passes trivially.
                bool expectedReuse = animationsOn && reusedSurface.HasFrame;
                RequestPageNavigation("数据分析");
                settle();
                check("continuousNavigationReusesSurface_" + animationsOn,
                      !expectedReuse || ReferenceEquals(reusedSurface, pageTransitionCurtain));
                check("requestDuringHandoffShowsLatest_" + animationsOn, settled() &&
                      currentPageName == "数据分析" && pages[currentPageName].Visible);

                before = navigationReadyCommits;
                // Five requests in a row with no pumping between them; only the last one may
                // commit, so the counter rises by exactly one and the last page is shown.
                foreach (string pageName in new string[] { "程序设置", "神经网络训练", "串口通讯", "数据分析", "数据波形" })
                {
                    RequestPageNavigation(pageName);
                }
                settle();
                check("burstCommitsOnlyLatest_" + animationsOn, settled() && currentPageName == "数据波形" &&
                      navigationReadyCommits == before + 1);

                Panel nestedTabs = EnsurePage("神经网络训练");
                // Dropping the cached prepared size forces this page to be prepared again, and the
                // BeginInvoke queues two newer requests that run during that preparation; the last
                // request must win and the older preparation must not reveal its page.
                preparedPageSizes.Remove(nestedTabs);
                RequestPageNavigation("神经网络训练");
                BeginInvoke(new MethodInvoker(delegate()
                {
                    RequestPageNavigation("串口通讯");
                    RequestPageNavigation("程序设置");
                }));
                settle();
                check("supersededPreparationCannotReveal_" + animationsOn, settled() &&
                      currentPageName == "程序设置" && pages[currentPageName].Visible);
                RequestPageNavigation("神经网络训练");
                settle();
                TabControl nested = AllControls(nestedTabs).OfType<TabControl>().First();
                captureBefore = navigationScreenCaptures;
                Stopwatch nestedWatch = Stopwatch.StartNew();
                // Seven selections cycle through indices 0, 1, 2; the last pass has i = 6 and 6 %
                // 3 = 0, which is why the check expects index 0.
                for (int i = 0; i < 7; i++)
                {
                    nested.SelectedIndex = i % 3;
                }
                settle();
                check("nestedTabsShareCommitPolicy_" + animationsOn, settled() && nested.SelectedIndex == 0 &&
                      nested.SelectedTab.Visible && nested.DisplayRectangle.Contains(nested.SelectedTab.Bounds));
                check("nestedNavigationDoesNotCapturePage_" + animationsOn, navigationScreenCaptures == captureBefore);
                report.Add("nestedBurstMs_" + animationsOn + "=" + nestedWatch.ElapsedMilliseconds);

                // Revisiting pages that are already warm must not run another typography pass, so
                // the counter must stay unchanged.
                int typographyPasses = pageTypographyPasses;
                RequestPageNavigation("程序设置");
                settle();
                RequestPageNavigation("神经网络训练");
                settle();
                check("warmPagesReuseTypography_" + animationsOn, pageTypographyPasses == typographyPasses);

                int telemetryBefore = telemetry.Count;
                // Samples are enqueued under the same pending lock the UI tick consumes from;
                // navigation then runs and the loop waits up to 2.5 seconds for telemetry to grow.
                lock (pending)
                {
                    for (int i = 0; i < 2000; i++)
                    {
                        pending.Enqueue(new Sample { T = telemetry.Count + i * 0.002, UpdatedMask = 2 });
                    }
                }
                RequestPageNavigation("串口通讯");
                settle();
                Stopwatch liveWatch = Stopwatch.StartNew();
                while (telemetry.Count <= telemetryBefore && liveWatch.ElapsedMilliseconds < 2500)
                {
                    drain();
                }
                check("telemetryContinuesDuringNavigation_" + animationsOn, telemetry.Count > telemetryBefore &&
                      currentPageName == "串口通讯");
                // bool.ToString gives "True" or "False", so the saved config must contain the
                // exact line "PageAnimations=True" or "PageAnimations=False" for this pass.
                SaveNamingSettings();
                check("animationPreferencePersists_" + animationsOn,
                      File.ReadAllLines(namingConfigPath).Contains("PageAnimations=" + animationsOn));
            }

            // Confirms the run opened no serial port, camera recording, training session or
            // simulation.
            check("noDeviceOrTrainingStarted", !serial.IsOpen && !cameraRecording && nnSessions.Count == 0 &&
                  !simulationTimer.Enabled);
            FinishPageTransitions();

            // The curtain is covered directly with the theme colour at content size, so its theme
            // path can be checked for a native surface with no bitmap allocation.
            StationUiLoadBudget.ResetForTest();
            pageTransitionCurtain.Bounds = content.ClientRectangle;
            pageTransitionCurtain.BackColor = content.BackColor;
            pageTransitionCurtain.CoverTheme();
            check("themeTransitionHasNoBitmapAllocation", pageTransitionCurtain.HasFrame &&
                  pageTransitionCurtain.HasNativeSurface && !pageTransitionCurtain.UsesBitmap &&
                  pageTransitionCurtain.BitmapUploads == 0);
            check("solidSurfaceAlphaWorks", pageTransitionCurtain.NativeOpacitySelfTest());
            report.Add("solidOpacityTest=" + pageTransitionCurtain.OpacityTestState);
            // Blocking 180 ms without pumping makes the first animation tick late; the animation
            // must still be playing afterwards and then finish within a second, releasing its
            // native surface.
            pageTransitionCurtain.Reveal();
            Thread.Sleep(180);
            Application.DoEvents();
            check("lateFirstTickDoesNotCancelAnimation",
                  pageTransitionCurtain.HasFrame && pageTransitionCurtain.IsPlaying);
            Stopwatch delayedResume = Stopwatch.StartNew();
            while (pageTransitionCurtain.HasFrame && delayedResume.ElapsedMilliseconds < 1000)
            {
                drain();
            }
            check("delayedAnimationStillCompletes", !pageTransitionCurtain.HasFrame &&
                  !pageTransitionCurtain.HasNativeSurface);

            // The budget is expected to tolerate one hundred 25 ms delays and a single 180 ms
            // delay, pause background animation after two more 180 ms delays, and recover after
            // three 15 ms delays. The pause must not change CanAnimateContent, which controls page
            // animations.
            StationUiLoadBudget.ResetForTest();
            for (int i = 0; i < 100; i++)
            {
                StationUiLoadBudget.NoteDelay(25);
            }
            check("ordinaryUiWorkDoesNotPermanentlyPause", StationUiLoadBudget.AnimationAllowed);
            StationUiLoadBudget.NoteDelay(180);
            check("singleDelayDoesNotPause", StationUiLoadBudget.AnimationAllowed);
            bool idleAnimation = CanAnimateContent();
            StationUiLoadBudget.NoteDelay(180);
            StationUiLoadBudget.NoteDelay(180);
            check("sustainedDelayOnlyThrottlesBackground", !StationUiLoadBudget.AnimationAllowed &&
                  CanAnimateContent() == idleAnimation);
            // While the background budget is paused, navigation must still use the animation
            // choice recorded before the pause.
            RequestPageNavigation("串口通讯");
            settle();
            check("busyNavigationKeepsUserAnimationPolicy", currentPageName == "串口通讯" &&
                  navigationLastUsedAnimation == idleAnimation && pages[currentPageName].Visible);
            for (int i = 0; i < 3; i++)
            {
                StationUiLoadBudget.NoteDelay(15);
            }
            check("backgroundThrottleRecoversPromptly", StationUiLoadBudget.AnimationAllowed);

            int busyBefore = telemetry.Count;
            // UiTick is called directly once here, so the 500 queued samples, with T from 100 in
            // 0.002 steps, must all land in telemetry in that single call.
            lock (pending)
            {
                // One UI tick must move all 500 samples into telemetry, none dropped.
                for (int i = 0; i < 500; i++)
                {
                    pending.Enqueue(new Sample { T = 100 + i * 0.002, UpdatedMask = 2 });
                }
            }
            UiTick(null, EventArgs.Empty);
            check("busyUiKeepsEveryQueuedSample", telemetry.Count == busyBefore + 500);
            // The second tick finds the queue empty, and the idle path is expected to leave the UI
            // timer at 125 ms.
            UiTick(null, EventArgs.Empty);
            check("idleUiUsesLowerWakeRate", uiTimer.Interval == 125);
            StationUiLoadBudget.ResetForTest();

            RequestPageNavigation("程序设置");
            settle();
            // Captures the settings page once per theme and saves a PNG for each; CapturePageFrame
            // may return null, in which case nothing is written.
            foreach (bool themeColor in new bool[] { false, true })
            {
                ApplyTheme(themeColor);
                drain();
                using (Bitmap animationFrame = CapturePageFrame(pages[currentPageName]))
                {
                    if (animationFrame != null)
                    {
                        animationFrame.Save(Path.Combine(directory,
                            "animation-setting-" + themeColor + ".png"));
                    }
                }
            }
            using (Bitmap liveFrame = CapturePageFrame(pages[currentPageName]))
            {
                if (liveFrame != null)
                {
                    liveFrame.Save(Path.Combine(directory, "final-live-page.png"));
                }
            }
        }
        catch (Exception ex)
        {
            // Any exception becomes a report line and fails the run; the finally block still
            // completes pending page transitions so the form is not left mid-animation.
            report.Add(ex.ToString());
            valid = false;
        }
        finally
        {
            FinishPageTransitions();
        }
        // UTF8Encoding(false) writes the report without a byte-order mark.
        File.WriteAllLines(Path.Combine(directory, "validation.txt"), report, new UTF8Encoding(false));
        return valid;
    }
    /// <summary>
    /// Alternating row shades for the achievement list, one pair per theme: even rows take the
    /// first colour, odd rows the second. For example, row 3 in the dark theme gives (9, 28, 41).
    /// </summary>
    Color AchievementRowColor(int row)
    {
        return lightThemeActive
            ? (row % 2 == 0 ? Color.FromArgb(243, 248, 251) : Color.FromArgb(250, 252, 253))
            : (row % 2 == 0 ? Color.FromArgb(11, 33, 47) : Color.FromArgb(9, 28, 41));
    }

    /// <summary>
    /// Stores the target page together with the ticket and the selection generation current at
    /// request time, so completion can tell whether a newer selection has happened since.
    /// </summary>
    void QueueAchievementExploration(string name)
    {
        achievementExploreTarget = name;
        achievementExploreTicket = AchievementTicket();
        achievementExploreGeneration = navigationSelectionGeneration;
    }

    void CompleteAchievementExploration(string name)
    {
        // A different name or a changed generation means another selection replaced this one, so
        // the old request is dropped and the target is kept.
        if (name != achievementExploreTarget || achievementExploreGeneration != navigationSelectionGeneration)
        {
            return;
        }
        string module;
        // The explore record uses the ticket taken when the request was queued, so a reset or
        // toggle in between cancels it. The target is cleared even when the name has no module
        // entry.
        if (achievementModules.TryGetValue(name, out module))
        {
            RecordAchievement("explore_" + module, achievementExploreTicket);
        }
        achievementExploreTarget = null;
    }

    void InitializeAchievements()
    {
        // GetCommandLineArgs includes the program path as its first entry, and the match is
        // ordinal and case-sensitive, so any argument containing "self-test" turns recording off
        // for the session.
        suppressAchievements = Environment.GetCommandLineArgs().Any(x => x.IndexOf("self-test", StringComparison.Ordinal) >= 0);
        // Progress is kept in achievements.conf in the same directory as the naming config file.
        achievements = new StationAchievementProgress(Path.Combine(Path.GetDirectoryName(namingConfigPath), "achievements.conf"));
    }

    int AchievementTicket()
    {
        // Returns the current epoch only when the store exists, recording is not suppressed and is
        // enabled; every other case gives -1, which RecordAchievement rejects.
        return achievements != null && !suppressAchievements && achievements.Enabled ? achievementEpoch : -1;
    }

    void RecordAchievement(string id)
    {
        RecordAchievement(id, AchievementTicket());
    }

    /// <summary>
    /// Rejects negative tickets, tickets from an older epoch, and calls made while the form is
    /// closing or disposed. For example, a ticket of 3 taken before a reset bumps the epoch to 4 is
    /// ignored. Exceptions from the store are swallowed so recording never disrupts the caller, and
    /// the view refreshes only when Complete returns true.
    /// </summary>
    void RecordAchievement(string id, int ticket)
    {
        if (ticket < 0 || ticket != AchievementTicket() || formClosing || IsDisposed)
        {
            return;
        }
        try
        {
            if (achievements.Complete(id))
            {
                RefreshAchievements();
            }
        }
        catch
        {
        }
    }
    void RecordAchievementNavigation(string name)
    {
        // Same gating as exploration: only the latest navigation target in the current selection
        // generation is recorded, using the ticket saved when that target was set.
        if (name != achievementNavigationTarget || achievementNavigationGeneration != navigationSelectionGeneration)
        {
            return;
        }
        RecordAchievement("navigation", achievementNavigationTicket);
        achievementNavigationTarget = null;
    }

    void SetAchievementsEnabled(bool enabled)
    {
        // The epoch is bumped first so every ticket handed out earlier, including a queued
        // exploration, is rejected. The wave ticket and navigation target are cleared as well.
        achievementEpoch++;
        achievementWaveTicket = -1;
        achievementNavigationTarget = null;
        achievements.SetEnabled(enabled);
        RefreshAchievements();
    }

    void ResetAchievements()
    {
        // Same invalidation as toggling, so no record queued before the reset can land in the
        // cleared progress.
        achievementEpoch++;
        achievementWaveTicket = -1;
        achievementNavigationTarget = null;
        achievements.Reset();
        RefreshAchievements();
    }
    /// <summary>
    /// Builds the achievement tab. Row numbers come from achievementStates.Count, so the list must
    /// be empty when the tab is built for rows to start at 0. Row i then holds
    /// StationAchievement.Items[i], which RefreshAchievements relies on.
    /// </summary>
    TabPage CreateAchievementTab()
    {
        achievementTab = new AchievementTabPage { Name = "AchievementTab", BackColor = bg };
        BufferedPanel shell = new BufferedPanel { Dock = DockStyle.Fill, Padding = new Padding(16), BackColor = panel, Font = new Font("Microsoft YaHei UI", 11.5f) };
        FlowLayoutPanel top = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, Margin = Padding.Empty };
        achievementsEnabled = new StationCheckBox
        {
            Name = "AchievementsEnabled",
            Text = "启用成就记录",
            AutoSize = true,
            Margin = new Padding(4, 14, 28, 12),
            Checked = achievements.Enabled
        };
        Button reset = B("重置进度", delegate(object sender, EventArgs args)
        {
            // Progress is cleared only when the user answers Yes; the prompt states that settings,
            // flight data and models are untouched.
            if (StationMessageBox.Show(this, "清空全部成就进度？此操作不改变功能设置、飞行数据或模型。", "重置成就进度",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                ResetAchievements();
            }
        });
        reset.Name = "ResetAchievements";
        reset.Size = new Size(180, 46);
        reset.Margin = new Padding(4, 4, 4, 8);
        top.Controls.Add(achievementsEnabled);
        top.Controls.Add(reset);
        achievementSummary = new BufferedLabel { Name = "AchievementSummary", Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(12, 14, 12, 22), Font = new Font("Microsoft YaHei UI", 15f, FontStyle.Bold) };
        achievementRail = new AchievementProgressRail { Dock = DockStyle.Top };
        BufferedPanel viewport = new BufferedPanel { Dock = DockStyle.Fill, AutoScroll = true, Margin = Padding.Empty };
        TableLayoutPanel table = new TableLayoutPanel
        {
            Name = "AchievementList",
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 3,
            RowCount = StationAchievement.Items.Length,
            Padding = new Padding(0, 0, 12, 0)
        };
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 104f));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 155f));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        // Paints each cell with its row shade, adds an accent marker inset 12 px from the top and
        // bottom of column 0, and draws a faint separator along the bottom edge.
        table.CellPaint += delegate(object sender, TableLayoutCellPaintEventArgs e)
        {
            Color accent = lightThemeActive ? Color.FromArgb(0, 113, 143) : Color.FromArgb(114, 183, 209);
            using (SolidBrush row = new SolidBrush(AchievementRowColor(e.Row)))
            {
                e.Graphics.FillRectangle(row, e.CellBounds);
            }
            if (e.Column == 0)
            {
                using (Pen marker = new Pen(Color.FromArgb(90, accent), 3f))
                {
                    e.Graphics.DrawLine(marker, e.CellBounds.Left + 1, e.CellBounds.Top + 12,
                        e.CellBounds.Left + 1, e.CellBounds.Bottom - 12);
                }
            }
            using (Pen separator = new Pen(Color.FromArgb(30, accent)))
            {
                e.Graphics.DrawLine(separator, e.CellBounds.Left, e.CellBounds.Bottom - 1,
                    e.CellBounds.Right, e.CellBounds.Bottom - 1);
            }
        };
        foreach (StationAchievement item in StationAchievement.Items)
        {
            int row = achievementStates.Count;
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Label state = new BufferedLabel
            {
                Name = "AchievementState_" + item.Id,
                AutoSize = true,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.TopLeft,
                Margin = new Padding(8, 18, 10, 18)
            };
            Label title = new BufferedLabel
            {
                Text = item.Title,
                AutoSize = true,
                Dock = DockStyle.Fill,
                Margin = new Padding(8, 18, 10, 18),
                Font = new Font("Microsoft YaHei UI", 12f, FontStyle.Bold)
            };
            Label hint = new BufferedLabel
            {
                Text = item.Hint,
                AutoSize = true,
                Dock = DockStyle.Fill,
                Margin = new Padding(8, 18, 8, 18)
            };
            achievementStates.Add(state);
            table.Controls.Add(state, 0, row);
            table.Controls.Add(title, 1, row);
            table.Controls.Add(hint, 2, row);
        }
        viewport.Controls.Add(table);
        shell.Controls.Add(viewport);
        // Docking places the last-added control first, so controls are added in reverse visual
        // order: checkbox row, summary, rail, and then the scrolling list fills the rest.
        shell.Controls.Add(achievementRail);
        shell.Controls.Add(achievementSummary);
        shell.Controls.Add(top);
        achievementTab.Controls.Add(shell);
        // Resizing the table and hint labels can raise SizeChanged or FontChanged again, so this
        // flag stops layout from re-entering itself.
        bool layingOut = false;
        Action layout = delegate()
        {
            if (layingOut || viewport.ClientSize.Width <= 0)
            {
                return;
            }
            layingOut = true;
            try
            {
            // The list width leaves room for the vertical scrollbar plus 4 px and never drops
            // below 260 px.
            int width = Math.Max(260, viewport.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 4);
            achievementSummary.MaximumSize = new Size(Math.Max(1, shell.ClientSize.Width - shell.Padding.Horizontal), 0);
            // The state column is sized from the pending-state text in each label's font plus its
            // margin and 10 px of slack.
            int state = achievementStates.Max(x => TextRenderer.MeasureText("待完成", x.Font).Width + x.Margin.Horizontal + 10);
            // The title column is as wide as the widest title in the table, measured the same way.
            int name = Enumerable.Range(0, StationAchievement.Items.Length).Max(i =>
            {
                Control title = table.GetControlFromPosition(1, i);
                return TextRenderer.MeasureText(title.Text, title.Font).Width + title.Margin.Horizontal + 10;
            });
            table.SuspendLayout();
            table.MinimumSize = new Size(width, 0);
            table.MaximumSize = new Size(width, 0);
            table.Width = width;
            table.ColumnStyles[0].Width = state;
            table.ColumnStyles[1].Width = name;
            foreach (Label hint in table.Controls.OfType<Label>().Where(x => table.GetColumn(x) == 2))
            {
                // Hints get whatever width remains and wrap inside it, with a floor of 50 px. For
                // example, width 900, state 110, title 250, padding 12 and margin 16 leave 512 px.
                hint.MaximumSize = new Size(Math.Max(50, width - state - name - table.Padding.Horizontal - hint.Margin.Horizontal), 0);
            }
            table.ResumeLayout(true);
            }
            finally
            {
                layingOut = false;
            }
        };
        // Layout reruns on viewport resize, on any cell font change, and whenever the tab becomes
        // visible.
        viewport.SizeChanged += delegate(object sender, EventArgs args) { layout(); };
        foreach (Control child in table.Controls)
        {
            child.FontChanged += delegate(object sender, EventArgs args) { layout(); };
        }
        achievementTab.VisibleChanged += delegate(object sender, EventArgs args) { if (achievementTab.Visible) { layout(); } };
        achievementsEnabled.CheckedChanged += delegate(object sender, EventArgs args)
        {
            // RefreshAchievements sets Checked itself, so those programmatic changes are ignored
            // instead of bumping the epoch again.
            if (!updatingAchievementView)
            {
                SetAchievementsEnabled(achievementsEnabled.Checked);
            }
        };
        achievementTab.Enter += delegate(object sender, EventArgs args) { RefreshAchievements(); };
        achievementTab.VisibleChanged += delegate(object sender, EventArgs args) { if (achievementTab.Visible) { RefreshAchievements(); } };
        RefreshAchievements();
        layout();
        return achievementTab;
    }

    /// <summary>
    /// Returns early until the tab has been built, so it is safe to call from recording paths
    /// before the tab exists.
    /// </summary>
    void RefreshAchievements()
    {
        if (achievementSummary == null || achievementSummary.IsDisposed)
        {
            return;
        }
        updatingAchievementView = true;
        try
        {
            achievementsEnabled.Checked = achievements.Enabled;
            achievementRail.Completed = achievements.Count;
            achievementRail.Total = StationAchievement.Items.Length;
            achievementRail.Light = lightThemeActive;
            achievementRail.Invalidate();
            // The summary shows count / total, adds a notice when recording is off, and adds a
            // second line when the last save did not succeed.
            achievementSummary.Text = "探索地面站　" + achievements.Count.ToString() + " / " +
                StationAchievement.Items.Length.ToString() + (achievements.Enabled ? "" : "　记录已关闭。") +
                (achievements.SaveSucceeded ? "" : "\r\n进度暂未保存，请检查本机配置目录的写入权限。");
            for (int i = 0; i < achievementStates.Count; i++)
            {
                bool done = achievements.Has(StationAchievement.Items[i].Id);
                // Each cell's BackColor is set to its row shade so the labels match the row colour
                // painted in CellPaint.
                TableLayoutPanel table = achievementStates[i].Parent as TableLayoutPanel;
                if (table != null)
                {
                    for (int column = 0; column < 3; column++)
                    {
                        Control cell = table.GetControlFromPosition(column, i);
                        if (cell != null)
                        {
                            cell.BackColor = AchievementRowColor(i);
                        }
                    }
                }
                achievementStates[i].Text = done ? "已完成" : "待完成";
                achievementStates[i].ForeColor = done
                    ? (lightThemeActive ? Color.FromArgb(0, 112, 95) : Color.FromArgb(105, 212, 185))
                    : (lightThemeActive ? ThemePalette.MutedLight : ThemePalette.MutedDark);
            }
        }
        finally
        {
            updatingAchievementView = false;
        }
    }

    /// <summary>
    /// Accepts only an existing file ending in .py or .m, case-insensitive; a missing or null path
    /// returns false before the extension is read. A .m file selects index 2 and a .py file index
    /// 1, and the achievement is recorded only after the script is applied.
    /// </summary>
    bool ApplySelectedSimulationScript(string file)
    {
        string extension = Path.GetExtension(file);
        if (!File.Exists(file) || (!extension.Equals(".py", StringComparison.OrdinalIgnoreCase) &&
            !extension.Equals(".m", StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }
        customScriptPath = file;
        customScriptLabel.Text = Path.GetFileName(file);
        calculationProgram.SelectedIndex = extension.Equals(".m", StringComparison.OrdinalIgnoreCase) ? 2 : 1;
        RecordAchievement("script");
        return true;
    }

    /// <summary>
    /// Returns the result of ApplyImportedParameters unchanged; the achievement depends only on the
    /// list being non-empty, not on that result.
    /// </summary>
    int ApplyConfirmedAchievementParameters(List<ImportedBoardParameter> parameters)
    {
        int value = ApplyImportedParameters(parameters);
        if (parameters.Count > 0)
        {
            RecordAchievement("parameters");
        }
        return value;
    }
}
}
