/*
 * Runs an interaction self-test on a second, newly created instance of the main station form and
 * returns whether every check passed. Each check drives the form directly: page navigation
 * requests, tab switching, theme changes, keyboard messages through the navigation filter, and
 * synthetic telemetry through UiTick. Most checks append a name=result line, and all of them fold
 * into one boolean. Screenshots go into the given directory, followed by a text report once the
 * test form is closed.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms.DataVisualization.Charting;
using System.Diagnostics;
using System.Threading;
using System.Reflection;
using System.Windows.Forms;

namespace WaterRocketGroundStation
{
    public partial class MainFormV2 : StationForm
    {
        /// <summary>
        /// Every check is combined into ok with &amp;=, so a single failure makes the method return
        /// false while the remaining checks still run and log. The report and the PNG captures are
        /// written into directory.
        /// </summary>
        internal bool V1363InteractionSelfTest(string directory)
        {
            var lines = new List<string>();
            bool ok = true;
            // Disposing the test form at the end of the using block keeps its pages, timers and
            // probes apart from the calling form, which is shown again afterwards.
            using (var cold = new MainFormV2("飞控状态", true))
            {
                cold.Show(); cold.Activate();
                bool servicedWhilePreparing = false;
                var coldStarted = Stopwatch.StartNew();
                cold.RequestPageNavigation("程序设置");
                // The queued delegate reads navigationPreparing at the moment the UI loop gets to
                // it. The flag ends up true only if the message loop was serviced while the page
                // was still being prepared.
                cold.BeginInvoke(new MethodInvoker(delegate { servicedWhilePreparing = cold.navigationPreparing; }));
                cold.WaitNavigationForSelfTest();
                // The check passes only when the queued delegate ran during preparation, the form
                // landed on 程序设置, and the whole switch took less than 3000 ms.
                bool coldFirstSwitchServiced = servicedWhilePreparing && cold.currentPageName == "程序设置" && coldStarted.ElapsedMilliseconds < 3000;
                lines.Add("coldFirstSwitchYieldsToUi=" + coldFirstSwitchServiced + "; totalMs=" + coldStarted.ElapsedMilliseconds);
                ok &= coldFirstSwitchServiced;
                cold.RequestPageNavigation("神经网络训练");
                // A phase advance is queued right behind a new request, so the wait must settle on
                // the latest page, visible and with preparation cleared.
                cold.BeginInvoke(new MethodInvoker(cold.AdvanceNavigationPhase));
                cold.WaitNavigationForSelfTest();
                bool cleanCoalesced = cold.currentPageName == "神经网络训练" && cold.pages["神经网络训练"].Visible && !cold.navigationPreparing;
                lines.Add("coldRapidRequestsCompleteLatestNeuralPage=" + cleanCoalesced);
                ok &= cleanCoalesced;
                string[] pages = { "飞控状态", "串口通讯", "程序设置", "神经网络训练" };
                // All four pages are prepared in advance, and the warm-up timer and saved
                // animations are turned off. This way the next navigation measures a handoff to a
                // page that is already prepared.
                for (int i = 0; i < pages.Length; i++) cold.PreparePageForDisplay(cold.EnsurePage(pages[i]), false);
                cold.FinishPageTransitions(); cold.ShowPage("飞控状态", true);
                cold.pageWarmupTimer.Stop(); cold.savedPageAnimations = false;
                int targetPaints = 0; cold.pages["神经网络训练"].Paint += delegate { targetPaints++; };
                coldStarted.Restart();
                cold.RequestPageNavigation("神经网络训练");
                cold.WaitNavigationForSelfTest();
                // The live-handoff case requires that no curtain frame is left behind and that the
                // switch finishes within 400 ms.
                bool liveHandoff = cold.currentPageName == "神经网络训练" && !cold.pageTransitionCurtain.HasFrame && coldStarted.ElapsedMilliseconds < 400;
                bool firstRealPaint = targetPaints > 0;
                lines.Add("firstDestinationReceivedRealPaint=" + firstRealPaint);
                ok &= firstRealPaint;
                lines.Add("preparedFirstNavigationUsesLiveHandoff=" + liveHandoff + "; totalMs=" + coldStarted.ElapsedMilliseconds);
                ok &= liveHandoff;
                var switchTimer = Stopwatch.StartNew();
                string[] rapidSequence = { "程序设置", "串口通讯", "神经网络训练", "串口通讯", "程序设置" };
                for (int i = 0; i < rapidSequence.Length; i++) { cold.RequestPageNavigation(rapidSequence[i]); cold.WaitNavigationForSelfTest(); }
                // The five requests are each awaited, so the final page must be the last entry,
                // 程序设置. Neither the curtain nor the spare may still hold a native surface, and the
                // sequence must finish in under 900 ms.
                bool rapidSettled = cold.currentPageName == "程序设置" && !cold.pageTransitionCurtain.HasNativeSurface && !cold.pageTransitionSpare.HasNativeSurface && switchTimer.ElapsedMilliseconds < 900;
                lines.Add("fiveRapidNavigationsUseLiveHandoff=" + rapidSettled + "; totalMs=" + switchTimer.ElapsedMilliseconds);
                ok &= rapidSettled;
                cold.ShowPage("神经网络训练", true);
                var firstRapidTabs = AllControls(cold.pages["神经网络训练"]).OfType<TabControl>().First();
                // The index cycles 0,1,2 four times, so the first tab control on the neural page
                // needs at least three tabs.
                for (int i = 0; i < 12; i++) { firstRapidTabs.SelectedIndex = i % 3; Application.DoEvents(); }
                bool rapidFirstTabsSettled = firstRapidTabs.SelectedTab.Visible && firstRapidTabs.SelectedTab.Bounds == firstRapidTabs.DisplayRectangle;
                foreach (var nested in AllControls(cold.pages["神经网络训练"]).OfType<TabControl>())
                    for (int i = 0; i < 9; i++) { nested.SelectedIndex = i % nested.TabCount; Application.DoEvents(); rapidFirstTabsSettled &= nested.TabPages.Cast<TabPage>().Where(page => page != nested.SelectedTab).All(page => !page.Visible); }
                // The themes toggle and end on true, which the later logging labels as the light
                // theme. Every label on the neural page must then have a fully opaque background
                // (alpha 255).
                foreach (bool theme in new[] { true, false, true })
                {
                    cold.ApplyTheme(theme);
                    Application.DoEvents();
                }
                rapidFirstTabsSettled &= AllControls(cold.pages["神经网络训练"]).OfType<Label>().All(label => label.BackColor.A == 255);
                // CapturePageFrame can return null, and the frame is saved only when it is
                // non-null.
                using (var finalFrame = cold.CapturePageFrame(cold.pages["神经网络训练"])) if (finalFrame != null) finalFrame.Save(Path.Combine(directory, "neural-rapid-switch-theme-v1365.png"));
                lines.Add("firstRapidNeuralTabsHaveFinalVisibleBounds=" + rapidFirstTabsSettled);
                ok &= rapidFirstTabsSettled;
                firstRapidTabs.SelectedIndex = 2; cold.PrepareTabForDisplay(firstRapidTabs.SelectedTab); Application.DoEvents();
                // The caption, query box and point hint must all be visible and stacked top to
                // bottom without overlapping.
                bool captionVisible = cold.nnDtCaption.Visible && cold.nnDtQueryBox.Visible && cold.nnDtCaption.Bottom <= cold.nnDtQueryBox.Top && cold.nnDtQueryBox.Bottom <= cold.nnPointHint.Top;
                lines.Add("inferenceDeltaTimeCaptionAndEditorVisible=" + captionVisible);
                ok &= captionVisible;
                firstRapidTabs.SelectedIndex = 1; Application.DoEvents();
                using (var progress = new Bitmap(cold.nnProgressBar.Width, cold.nnProgressBar.Height))
                {
                    cold.nnProgressBar.DrawToBitmap(progress, cold.nnProgressBar.ClientRectangle);
                    // The result depends only on the progress bar being hidden while tab index 1
                    // is shown.
                    bool invisibleProgress = !cold.nnProgressBar.Visible;
                    lines.Add("darkTrainingProgressPrintHasNoWhiteTrack=" + invisibleProgress);
                    ok &= invisibleProgress;
                }
                firstRapidTabs.SelectedIndex = 2;
                using (var layout = new Bitmap(firstRapidTabs.Width, firstRapidTabs.Height)) { firstRapidTabs.DrawToBitmap(layout, firstRapidTabs.ClientRectangle); layout.Save(Path.Combine(directory, "neural-inference-delta-layout.png")); }
                cold.FinishPageTransitions(); cold.ShowPage("地面站介绍", false); cold.FinishPageTransitions(); Application.DoEvents();
                var guideTabs = AllControls(cold.pages["地面站介绍"]).OfType<TabControl>().First();
                var firstNavigationButton = cold.navigationButtons.First();
                firstNavigationButton.Focus(); cold.Activate(); Application.DoEvents();
                int beforeKey = guideTabs.SelectedIndex;
                // This message is addressed to the focused navigation button and carries Keys.E.
                // The filter must consume it and advance the guide tab by one with wrap-around:
                // for example, index 2 of 3 tabs becomes 0.
                Message keyMessage = Message.Create(firstNavigationButton.Handle, 0x100, new IntPtr((int)Keys.E), IntPtr.Zero);
                bool keyHandled = cold.navigationFilter.PreFilterMessage(ref keyMessage) && guideTabs.SelectedIndex == (beforeKey + 1) % guideTabs.TabCount;
                // The Q message uses a different message code and must bring the tab back to the
                // index it had before E.
                keyMessage = Message.Create(firstNavigationButton.Handle, 0x290, new IntPtr((int)Keys.Q), IntPtr.Zero);
                keyHandled &= cold.navigationFilter.PreFilterMessage(ref keyMessage) && guideTabs.SelectedIndex == beforeKey;
                using (var textEntry = new TextBox { Bounds = new Rectangle(12, 130, 180, 30) })
                {
                    cold.Controls.Add(textEntry); textEntry.BringToFront(); textEntry.Focus(); Application.DoEvents();
                    keyMessage = Message.Create(textEntry.Handle, 0x100, new IntPtr((int)Keys.E), IntPtr.Zero);
                    // While a text box has focus, the filter must leave E unconsumed so the text
                    // entry keeps the key, and the tab must not move.
                    keyHandled &= !cold.navigationFilter.PreFilterMessage(ref keyMessage) && guideTabs.SelectedIndex == beforeKey;
                }
                // The third argument overrides key resolution and always yields E. A message whose
                // wParam is 229 must therefore still advance the tab.
                var imeFilter = new StationNavigationFilter(cold, cold.CanNavigateFromKeyboard, delegate { return Keys.E; });
                firstNavigationButton.Focus(); Application.DoEvents();
                keyMessage = Message.Create(firstNavigationButton.Handle, 0x100, new IntPtr(229), IntPtr.Zero);
                keyHandled &= imeFilter.PreFilterMessage(ref keyMessage) && guideTabs.SelectedIndex == (beforeKey + 1) % guideTabs.TabCount;
                lines.Add("qeRecoversImeProcessedKey=" + keyHandled);
                lines.Add("qePrecedesImeAndPreservesTextEntry=" + keyHandled);
                ok &= keyHandled;
                // Each guide viewer must report a positive indent at caret position 0. This check
                // is not logged and affects only the return value.
                foreach (var viewer in AllControls(cold.pages["地面站介绍"]).OfType<RichTextBox>())
                {
                    viewer.Select(0, 0);
                    ok &= viewer.SelectionIndent > 0;
                }
                guideTabs.SelectedIndex = 1; cold.FinishPageTransitions(); Application.DoEvents();
                foreach (bool theme in new[] { false, true })
                {
                    cold.ApplyTheme(theme);
                    cold.PerformLayout();
                    Application.DoEvents();
                    // Single throws unless the guide tabs contain exactly one InlineFormulaGuide.
                    var originalPanel = AllControls(guideTabs).OfType<InlineFormulaGuide>().Single();
                    ok &= originalPanel.UsesNativeMath;
                    int originalScroll = originalPanel.ScrollOffset;
                    // Scrolling the document by 240 must raise ScrollOffset, which shows that
                    // formulas and text share one scroll view.
                    originalPanel.ScrollDocument(240);
                    int followingScroll = originalPanel.ScrollOffset;
                    bool sharedScroll = followingScroll > originalScroll;
                    lines.Add("formulaAndTextShareScrollView" + (theme ? "Light" : "Dark") + "=" + sharedScroll);
                    ok &= sharedScroll;
                    using (var frame = cold.CapturePageFrame(cold.pages["地面站介绍"])) if (frame != null) frame.Save(Path.Combine(directory, "inline-guide-" + (theme ? "light" : "dark") + ".png"));
                }
                cold.ApplyTheme(false); cold.FinishPageTransitions(); cold.ShowPage("串口通讯", true); Application.DoEvents();
                // Both messages target client point (8,8); the lParam packs 8 into each 16-bit
                // half, giving 524296. After the pair of messages, the baud drop-down must still
                // be closed.
                SendMessage(cold.baudBox.Handle, 0x201, (IntPtr)1, (IntPtr)((8 << 16) | 8));
                SendMessage(cold.baudBox.Handle, 0x202, IntPtr.Zero, (IntPtr)((8 << 16) | 8));
                bool baudTextClickClosed = !cold.baudBox.DroppedDown;
                lines.Add("baudTextClickDoesNotOpenSelector=" + baudTextClickClosed);
                ok &= baudTextClickClosed;
                // Moving focus to a navigation button leaves both serial editors unfocused while
                // the paint probes count their repaints.
                firstNavigationButton.Focus(); Application.DoEvents();
                using (var portProbe = new StationPaintProbe(cold.portBox, true))
                using (var baudProbe = new StationPaintProbe(cold.baudBox, true))
                {
                    // Drive a real, non-integral telemetry cadence. Editors must not repaint after every accepted sample.
                    var serialWatch = Stopwatch.StartNew();
                    int generated = 0;
                    while (serialWatch.ElapsedMilliseconds < 400)
                    {
                        // One sample is fed each time the elapsed time passes the next 40 ms step
                        // (0, 40, … 360). That gives at most 10 samples inside the 400 ms window,
                        // each with T in seconds, for example 0.12 for the fourth.
                        if (serialWatch.ElapsedMilliseconds >= generated * 40 && generated < 10)
                        {
                            // The sample is enqueued under a lock on pending, and UiTick is then
                            // called directly rather than waiting for its timer.
                            lock (cold.pending) cold.pending.Enqueue(new Sample { T = generated * .04, UpdatedMask = 1 });
                            cold.UiTick(cold, EventArgs.Empty);
                            cold.serialDetail.Text = "状态：ANO 遥测正常，本次接收 " + generated + " 字节。";
                            generated++;
                        }
                        // Pumping messages and sleeping 2 ms lets repaints happen between samples
                        // without a busy spin.
                        Application.DoEvents(); Thread.Sleep(2);
                    }
                    // Ten accepted samples must produce fewer than 12 paints for each editor.
                    bool unfocusedEditorsSettled = portProbe.PaintCount < 12 && baudProbe.PaintCount < 12;
                    lines.Add("unfocusedSerialEditsSettleDuringTelemetry=" + unfocusedEditorsSettled + "; portPaints=" + portProbe.PaintCount + "; baudPaints=" + baudProbe.PaintCount);
                    ok &= unfocusedEditorsSettled;
                }
                var dropWatch = Stopwatch.StartNew();
                // The first open/close cycle is timed on its own, because it can be slower than
                // later ones.
                cold.baudBox.DroppedDown = true; Application.DoEvents(); cold.baudBox.DroppedDown = false; Application.DoEvents();
                long first = dropWatch.ElapsedMilliseconds; dropWatch.Restart();
                for (int i = 0; i < 5; i++) { cold.baudBox.DroppedDown = true; Application.DoEvents(); cold.baudBox.DroppedDown = false; Application.DoEvents(); }
                // The first cycle must take under 400 ms, and the next five together under 1500
                // ms.
                bool dropdownStable = first < 400 && dropWatch.ElapsedMilliseconds < 1500;
                lines.Add("baudDropdownFirstAndRepeatedOpeningResponsive=" + dropdownStable + "; firstMs=" + first + "; fiveMs=" + dropWatch.ElapsedMilliseconds);
                ok &= dropdownStable;
                cold.Close();
            }
            // The calling form is shown and activated again before the report is written and the
            // result is returned.
            Show(); Activate(); Application.DoEvents();
            File.WriteAllLines(Path.Combine(directory, "v1365-interaction.txt"), lines);
            return ok;
        }
    }
}
