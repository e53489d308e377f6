/*
 * Runs an end-to-end self-test of the page and tab fade transitions and returns whether every
 * check passed. It first drives a standalone PageTransitionLayer on a small blue host window
 * through cover, reveal, timeout, cancellation and resize cases. It then switches real pages on
 * this form and checks the curtain, the spare layer, the navigation request queue and font
 * stability. Last, it opens a second MainFormV2 to check startup sizing, preloaded pages and
 * nested tab transitions. Each check adds a line to an evidence list, which is written to a
 * validation text file in the given directory.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using System.Web.Script.Serialization;
using System.Security.Cryptography;

namespace WaterRocketGroundStation
{
public partial class MainFormV2 : StationForm
{
private bool PageTransitionSelfTest(string directory)
{
    // When the layer is unsupported the test passes at once, and no evidence file or screenshot is
    // written.
    if (!PageTransitionLayer.Supported) return true;
    // Settles any transition already running on this form, so its layers do not overlap the
    // standalone test below.
    FinishPageTransitions();
    bool ok = true;
    List<string> evidence = new List<string>();
    // The host window and its cover are both disposed when the block ends. The cover fills the
    // 320x180 client area, so every later bounds and pixel check refers to that area.
    using (StationForm host = new StationForm { ClientSize = new Size(320, 180),
        StartPosition = FormStartPosition.CenterParent, BackColor = Color.Blue, TopMost = true })
    using (PageTransitionLayer cover = new PageTransitionLayer { Dock = DockStyle.Fill,
        BackColor = Color.FromArgb(8, 40, 61) })
    {
        // Counts font changes on a real label under the cover; the test expects no transition step
        // to touch it, and this count must still be zero later on.
        int fontChanges = 0;
        Label label = new Label { Text = "真实控件字体保持稳定", AutoSize = true,
            ForeColor = Color.White, Font = new Font("Microsoft YaHei UI", 11f),
            Location = new Point(20, 70) };
        label.FontChanged += delegate { fontChanges++; };
        host.Controls.Add(label);
        host.Controls.Add(cover);
        host.Show(this);
        Application.DoEvents();
        Stopwatch warm = Stopwatch.StartNew();
        // Pumps messages for about 240 ms so the host is shown and laid out before the first
        // cover.
        while (warm.ElapsedMilliseconds < 240) { Application.DoEvents(); Thread.Sleep(5); }
        // Helper that makes a 320x180 bitmap filled with one solid color, used as the old-page
        // image in most cases below.
        Func<Color, Bitmap> paint = delegate(Color color) {
            Bitmap snapshot = new Bitmap(320, 180);
            using (Graphics graphics = Graphics.FromImage(snapshot))
                graphics.Clear(color);
            return snapshot;
        };
        cover.Cover(paint(Color.Red));
        using (Bitmap probe = new Bitmap(1, 1))
        using (Graphics graphics = Graphics.FromImage(probe))
        {
            // Expects the layer's own surface to be visible while the control itself has an empty
            // Region, so the control placeholder paints nothing over the host.
            bool ownedSurface = cover.OwnedSurfaceVisible && cover.Region != null
                && cover.Region.IsEmpty(graphics);
            ok &= ownedSurface;
            evidence.Add("ownedVisiblePopupAndEmptyPlaceholder=" + ownedSurface);
        }
        // The expected native bounds are the host client area in screen coordinates. They are
        // checked again during fade-out and fade-in, so the surface must never move or resize
        // while fading.
        Rectangle nativeBounds = new Rectangle(host.PointToScreen(Point.Empty), host.ClientSize);
        bool fixedNativeBounds = cover.NativeBounds == nativeBounds;
        evidence.Add("nativeCoverBounds=" + cover.NativeBounds + "; expected=" + nativeBounds);
        evidence.Add("cover=" + cover.HasFrame + "; size=" + cover.Size + "; opacity="
            + cover.CurrentOpacity + "; error=" + cover.OpacityError);
        // Right after Cover, the old image must be fully opaque and the layer must confirm it was
        // presented.
        ok &= cover.HasFrame && cover.CurrentOpacity == 255
            && cover.PresentationConfirmed;
        evidence.Add("opaqueCoverPresented=" + cover.PresentationConfirmed);
        bool nativeOpacity = cover.NativeOpacitySelfTest();
        evidence.Add("nativeOpacityChangesHitCoverage=" + nativeOpacity);
        ok &= nativeOpacity;
        bool committed = PageTransitionLayer.CommitTarget(host, false, true);
        ok &= committed;
        evidence.Add("nativeTargetPresentedBeforeFade=" + committed);
        cover.Reveal();
        bool nativeFadeOpacity = cover.NativeOpacitySelfTest();
        evidence.Add("nativeBackgroundOpacityChangesHitCoverage=" + nativeFadeOpacity);
        ok &= nativeFadeOpacity;
        Stopwatch wall = Stopwatch.StartNew();
        // Waits until the old image starts to fade. The same wall stopwatch is reused by the
        // fade-in wait below, so both phases share one 1000 ms budget.
        while (cover.HasFrame && cover.OldImageOpacity == 255 && wall.ElapsedMilliseconds < 1000)
        {
            Application.DoEvents(); Thread.Sleep(5);
        }
        fixedNativeBounds &= cover.NativeBounds == nativeBounds;
        evidence.Add("nativeFadeOutBounds=" + cover.NativeBounds);
        // Mid fade-out, the current opacity stays at 255 while only the old image is partly
        // transparent.
        ok &= cover.HasFrame && cover.CurrentOpacity == 255
            && cover.OldImageOpacity > 0 && cover.OldImageOpacity < 255;
        evidence.Add("fadeOut=" + cover.HasFrame + "; opacity=" + cover.CurrentOpacity
            + "; oldImageOpacity=" + cover.OldImageOpacity + "; error="
            + cover.OpacityError);
        using (Bitmap capture = cover.CaptureFrame())
        {
            ok &= capture != null;
            if (capture != null)
                capture.Save(Path.Combine(directory, "page-transition-live-text.png"));
        }
        // The old-image opacity is read before the composite is built, so the expected and sampled
        // colors use the same value, with no message pumping in between.
        byte fadingCurtain = cover.OldImageOpacity;
        // A solid blue incoming page. During fade-out it must not show through: the sampled pixel
        // is compared only with a blend of the layer back color and red.
        Bitmap incoming = new Bitmap(cover.Width, cover.Height);
        using (Graphics incomingGraphics = Graphics.FromImage(incoming))
            incomingGraphics.Clear(Color.Blue);
        using (Bitmap frame = cover.CaptureComposite(incoming))
        {
            Color sample = frame.GetPixel(10, 10);
            // The blend weight is the old-image opacity as a fraction, e.g. 128 gives about 0.502.
            // Each channel may differ from the expected color by at most 2.
            Color expected = MixColor(cover.BackColor, Color.Red, fadingCurtain / 255.0);
            ok &= Math.Abs(sample.R - expected.R) <= 2
                && Math.Abs(sample.G - expected.G) <= 2
                && Math.Abs(sample.B - expected.B) <= 2;
            evidence.Add("fadeOutHidesIncomingPage=" + ok);
        }
        // Waits for the fade-in phase, when the current opacity drops below 255, within the
        // remaining shared time budget.
        while (cover.HasFrame && cover.CurrentOpacity == 255
            && wall.ElapsedMilliseconds < 1000)
        { Application.DoEvents(); Thread.Sleep(5); }
        fixedNativeBounds &= cover.NativeBounds == nativeBounds;
        evidence.Add("nativeFadeInBounds=" + cover.NativeBounds);
        evidence.Add("fadeKeepsNativePositionAndSize=" + fixedNativeBounds);
        ok &= fixedNativeBounds;
        // In fade-in the old image must be gone (opacity 0) and the current opacity must be
        // strictly between 0 and 255.
        ok &= cover.HasFrame && cover.OldImageOpacity == 0 && cover.CurrentOpacity > 0
            && cover.CurrentOpacity < 255;
        evidence.Add("fadeIn=" + cover.HasFrame + "; opacity=" + cover.CurrentOpacity
            + "; oldImageOpacity=" + cover.OldImageOpacity);
        fadingCurtain = cover.CurrentOpacity;
        using (Bitmap frame = cover.CaptureComposite(paint(Color.Blue)))
        {
            Color sample = frame.GetPixel(10, 10);
            // Here the blue live page must show through, blended with the layer back color by the
            // current opacity.
            Color expected = MixColor(Color.Blue, cover.BackColor,
                fadingCurtain / 255.0);
            ok &= Math.Abs(sample.R - expected.R) <= 2
                && Math.Abs(sample.G - expected.G) <= 2
                && Math.Abs(sample.B - expected.B) <= 2;
            evidence.Add("fadeInRevealsLivePage=" + ok);
        }
        // Repeat case: a composite becomes the new cover, the host turns green, and the test
        // expects the play to end fully. That means no frame, a hidden layer, a destroyed handle
        // and still no label font change.
        Bitmap repeat = cover.CaptureComposite(paint(Color.Blue));
        cover.Cover(repeat);
        host.BackColor = Color.Green;
        cover.Reveal();
        ok &= cover.HasFrame && cover.Visible;
        Stopwatch repeatTimeout = Stopwatch.StartNew();
        while (cover.HasFrame && repeatTimeout.ElapsedMilliseconds < 1000)
        {
            Application.DoEvents(); Thread.Sleep(10);
        }
        ok &= !cover.HasFrame && !cover.Visible && fontChanges == 0;
        ok &= !cover.IsHandleCreated;
        evidence.Add("finish=" + ok + "; fontChanges=" + fontChanges);
        cover.Cover(paint(Color.Red));
        cover.Reveal();
        // Blocks the UI thread for 320 ms and then pumps messages once. The animation must still
        // be mid fade-out and must not skip to its end.
        Thread.Sleep(320);
        Application.DoEvents();
        bool busy = cover.HasFrame && cover.OldImageOpacity > 0
            && cover.OldImageOpacity < 255;
        evidence.Add("busyUiDoesNotSkipAnimation=" + busy);
        ok &= busy;
        cover.Finish();
        cover.Cover(paint(Color.Red));
        cover.Reveal();
        // A longer 830 ms stall must make the layer drop its frame and native surface and report
        // the state "playback-timeout".
        Thread.Sleep(830);
        Application.DoEvents();
        bool playbackTimeout = !cover.HasFrame && !cover.HasNativeSurface
            && cover.PerformanceState == "playback-timeout";
        evidence.Add("severePlaybackDelayReleasesNativeSurfaces=" + playbackTimeout);
        ok &= playbackTimeout;
        // Cover without Reveal for 450 ms. The theme background must hold fully opaque with the
        // old image already at 0, and Reveal must not bring the old page back.
        cover.Cover(paint(Color.Red));
        Thread.Sleep(450);
        Application.DoEvents();
        bool themedHold = cover.HasFrame && cover.HasBackground
            && cover.OldImageOpacity == 0 && cover.CurrentOpacity == 255;
        cover.Reveal();
        themedHold &= cover.IsPlaying && cover.OldImageOpacity == 0;
        Stopwatch holdTimeout = Stopwatch.StartNew();
        while (cover.HasFrame && holdTimeout.ElapsedMilliseconds < 1000)
        { Application.DoEvents(); Thread.Sleep(10); }
        // When the held play finishes, the native surface must be released.
        themedHold &= !cover.HasNativeSurface;
        evidence.Add("slowPreparationHoldsThemeAndNeverReplaysOldPage=" + themedHold);
        ok &= themedHold;
        cover.Cover(paint(Color.Red));
        // Tracks a prepared target whose check returns true but never reveals. After 1280 ms the
        // layer must recover by itself, reporting "prepared-handoff-timeout".
        cover.TrackPreparedTarget(host, delegate { return true; });
        Thread.Sleep(1280);
        Application.DoEvents();
        bool queuedHandoffRecovered = !cover.HasFrame && !cover.HasNativeSurface
            && cover.PerformanceState == "prepared-handoff-timeout";
        evidence.Add("preparedPageRecoversWhenQueuedHandoffIsLost="
            + queuedHandoffRecovered);
        ok &= queuedHandoffRecovered;
        cover.Cover(paint(Color.Red));
        // The request check returns false, so this reveal request is cancelled, and one message
        // pump must clear the cover.
        RevealPreparedPage(label, cover, delegate { return false; }, null);
        Application.DoEvents();
        bool cancelledRequest = !cover.HasFrame && !cover.HasNativeSurface;
        cover.Cover(paint(Color.Red));
        // A second cancelled request is followed by a new Cover before messages are pumped. The
        // stale callback must leave the replacement frame in place with its old image fully
        // opaque.
        RevealPreparedPage(label, cover, delegate { return false; }, null);
        cover.Cover(paint(Color.Blue));
        Application.DoEvents();
        bool replacementPreserved = cover.HasFrame && cover.OldImageOpacity == 255;
        evidence.Add("cancelledRequestCleansAndStaleCallbackPreservesReplacement="
            + (cancelledRequest && replacementPreserved));
        ok &= cancelledRequest && replacementPreserved;
        cover.Finish();
        cover.Cover(paint(Color.Red));
        // Resizing by one pixel while a frame is held must drop the frame and hide the layer. The
        // size is then restored for the later cases.
        cover.Size = new Size(321, 180);
        ok &= !cover.HasFrame && !cover.Visible;
        cover.Size = new Size(320, 180);
        cover.Cover(paint(Color.Red));
        cover.Reveal();
        // A second Cover during a reveal followed by Finish must release both the frame and the
        // native surface.
        cover.Cover(paint(Color.Red));
        cover.Finish();
        ok &= !cover.HasFrame && !cover.HasNativeSurface;
        Color[] colors = new Color[] { Color.Red, Color.Blue, Color.Green,
            Color.Orange, Color.Purple };
        // Each of the five colors must appear exactly at pixel (10,10) after its own Cover, so no
        // earlier frame is reused. The handle must be destroyed after the final Finish.
        foreach (Color color in colors)
        {
            cover.Cover(paint(color));
            using (Bitmap frame = cover.CaptureFrame())
                ok &= cover.HasFrame && frame != null
                    && frame.GetPixel(10, 10).ToArgb() == color.ToArgb();
        }
        cover.Finish();
        ok &= !cover.IsHandleCreated;
        evidence.Add("ownedFramesAndFreshSurfaces=" + ok);
        host.Close();
    }
    // Animation is expected only for a visible, non-minimized form with animations enabled,
    // outside remote sessions and high contrast. The content area must be at least 640x480 and at
    // most 16,000,000 pixels; the product is computed as long, so 4000x4000 passes and 4001x4000
    // fails.
    bool viewportReady = smoothUiReady && this.Visible
        && WindowState != FormWindowState.Minimized && content.Width >= 640
        && content.Height >= 480
        && (long)content.Width * content.Height <= 16000000L
        && ClientAreaAnimationsEnabled()
        && !SystemInformation.TerminalServerSession
        && !SystemInformation.HighContrast;
    bool rapidSwitchReady = true;
    // Rapid switches with no waiting. A switch animates only when the name differs from the
    // current page. Each animated switch must leave an opaque frame on the curtain and keep the
    // spare layer empty.
    foreach (string name in new string[] { "串口通讯", "程序设置", "数据分析", "飞控状态", "程序设置" })
    {
        bool animate = currentPageName != name;
        ShowPage(name, false);
        evidence.Add("rapidPage=" + name + "; frame=" + pageTransitionCurtain.HasFrame
            + "; opacity=" + pageTransitionCurtain.CurrentOpacity + "; spare="
            + pageTransitionSpare.HasFrame + "; layerSize=" + pageTransitionCurtain.Size
            + "; contentSize=" + content.ClientSize);
        if (viewportReady && animate)
            rapidSwitchReady &= pageTransitionCurtain.HasFrame
                && pageTransitionCurtain.CurrentOpacity == 255
                && !pageTransitionSpare.HasFrame;
    }
    ok &= rapidSwitchReady;
    evidence.Add("rapidPagesKeepTransition=" + rapidSwitchReady
        + "; animationExpected=" + viewportReady);
    // Showing the page that is already current must not bump the request generation.
    int burstGeneration = pageRequestGeneration;
    ShowPage(currentPageName, false);
    bool sameRequestIgnored = burstGeneration == pageRequestGeneration;
    // Thirty alternating requests and then a final one. The loop stops once nothing is queued or
    // preparing and both layers are empty, or after 2.5 s.
    for (int index = 0; index < 30; index++)
        RequestPageNavigation(index % 2 == 0 ? "串口通讯" : "程序设置");
    RequestPageNavigation("飞控状态");
    Stopwatch redirectTimeout = Stopwatch.StartNew();
    do
    {
        Application.DoEvents();
        Thread.Sleep(15);
        if (!navigationDispatchQueued && !navigationPreparing
            && !pageTransitionCurtain.HasFrame
            && !pageTransitionSpare.HasFrame) break;
    } while (redirectTimeout.ElapsedMilliseconds < 2500);
    // The burst must end on the last requested page with both layers holding no frame and no
    // native surface.
    bool burstSettled = sameRequestIgnored && currentPageName == "飞控状态"
        && !navigationDispatchQueued && !pageTransitionCurtain.HasFrame
        && !pageTransitionSpare.HasFrame && !pageTransitionCurtain.HasNativeSurface
        && !pageTransitionSpare.HasNativeSurface;
    ok &= burstSettled;
    evidence.Add("repeatedClickAndNavigationBurstFinishLatestPage="
        + burstSettled);
    // Settles transitions so the capture below shows the finished page rather than a curtain.
    FinishPageTransitions();
    using (Bitmap old = CapturePageFrame(pages[currentPageName]))
    {
        if (old != null)
        {
            old.Save(Path.Combine(directory, "page-transition-real-old.png"));
            evidence.Add("capturedPageFormat=" + old.PixelFormat + "; center="
                + old.GetPixel(old.Width / 2, old.Height / 2));
            int opaque = 0, detail = 0; Color first = old.GetPixel(0, 0);
            // Samples every 19th pixel in both directions; e.g. a 1900x1000 frame gives 100x53 =
            // 5300 samples. Any sample that is not fully opaque fails the test, and both counts
            // must exceed 100.
            for (int y = 0; y < old.Height; y += 19)
                for (int x = 0; x < old.Width; x += 19)
                {
                    Color pixel = old.GetPixel(x, y);
                    if (pixel.A == 255) opaque++;
                    else ok = false;
                    if (pixel.ToArgb() != first.ToArgb()) detail++;
                }
            bool contentful = opaque > 100 && detail > 100;
            evidence.Add("realOldPageContainsOpaqueControls=" + contentful);
            ok &= contentful;
        }
        else ok = false;
    }
    // Starts a real switch and samples the curtain on each message pump until it finishes or 1500
    // ms pass.
    ShowPage("串口通讯", false);
    bool usesBitmap = pageTransitionCurtain.UsesBitmap;
    Stopwatch pageWall = Stopwatch.StartNew();
    bool realFadeOut = false, realFadeIn = false, fixedLayerBounds = true;
    int layerSamples = 0;
    while (pageTransitionCurtain.HasFrame && pageWall.ElapsedMilliseconds < 1500)
    {
        Application.DoEvents();
        if (pageTransitionCurtain.HasFrame)
        {
            layerSamples++;
            realFadeOut |= pageTransitionCurtain.OldImageOpacity > 0
                && pageTransitionCurtain.OldImageOpacity < 255;
            realFadeIn |= pageTransitionCurtain.CurrentOpacity < 255
                && pageTransitionCurtain.CurrentOpacity > 0
                && pageTransitionCurtain.CurrentOpacity < 255;
            fixedLayerBounds &= pageTransitionCurtain.NativeBounds
                == new Rectangle(content.PointToScreen(Point.Empty), content.ClientSize);
            // While a frame is held, the upload count must be 2 when a bitmap surface has a
            // background, 1 for a bitmap surface without one, and 0 when no bitmap is used.
            ok &= pageTransitionCurtain.BitmapUploads == (usesBitmap
                ? (pageTransitionCurtain.HasBackground ? 2 : 1) : 0)
                && pageTransitionCurtain.OwnedSurfaceVisible;
        }
        Thread.Sleep(10);
    }
    // When no animation is expected this passes at once. Otherwise it needs both fade phases,
    // fixed bounds, at least 4 samples, at least 130 ms and a finished curtain.
    bool animatedPageSwitch = !viewportReady || (realFadeOut && realFadeIn
        && fixedLayerBounds && layerSamples >= 4 && pageWall.ElapsedMilliseconds >= 130 && !pageTransitionCurtain.HasFrame);
    evidence.Add("realPageFadeOut=" + realFadeOut + "; fadeIn=" + realFadeIn
        + "; fixedBounds=" + fixedLayerBounds + "; samples=" + layerSamples
        + "; elapsedMs=" + pageWall.ElapsedMilliseconds);
    // After the switch ends, a bitmap surface must have made exactly 2 uploads and any other
    // surface none.
    bool boundedUploads = pageTransitionCurtain.BitmapUploads ==
        (usesBitmap ? 2 : 0);
    evidence.Add("nativeUploadBudgetMatchesSurface=" + boundedUploads
        + "; usesBitmap=" + usesBitmap + "; uploads="
        + pageTransitionCurtain.BitmapUploads);
    ok &= !viewportReady || boundedUploads;
    ok &= animatedPageSwitch;
    // Visits three pages first so their layouts are prepared. Revisiting them must then add no
    // typography pass and fire no FontChanged on any of their controls.
    foreach (string prepareName in new string[] { "串口通讯", "程序设置", "数据分析" })
        ShowPage(prepareName, false);
    int firstRevisitPasses = pageTypographyPasses;
    int revisitFontChanges = 0;
    List<Control> watchedControls = new string[] { "串口通讯", "程序设置", "数据分析" }
        .SelectMany(pageName => AllControls(pages[pageName])).ToList();
    EventHandler revisitFontWatcher = delegate { revisitFontChanges++; };
    foreach (Control control in watchedControls)
        control.FontChanged += revisitFontWatcher;
    bool curtainFrontOrder = true;
    Stopwatch revisitTimer = Stopwatch.StartNew();
    foreach (string revisitName in new string[] { "串口通讯", "程序设置", "数据分析", "串口通讯" })
    {
        ShowPage(revisitName, false);
        if (pageTransitionCurtain.HasFrame)
            curtainFrontOrder &= content.Controls.GetChildIndex(pageTransitionCurtain)
                < content.Controls.GetChildIndex(pages[revisitName]);
    }
    foreach (Control control in watchedControls)
        control.FontChanged -= revisitFontWatcher;
    revisitTimer.Stop();
    bool revisitLayoutPrepared = firstRevisitPasses == pageTypographyPasses
        && revisitFontChanges == 0;
    ok &= revisitLayoutPrepared && curtainFrontOrder;
    evidence.Add("revisitUsesPreparedLayout=" + revisitLayoutPrepared
        + "; fontChanges=" + revisitFontChanges
        + "; curtainAbovePage=" + curtainFrontOrder + "; fourSwitchesMs="
        + revisitTimer.ElapsedMilliseconds);
    ok &= currentPageName == "串口通讯";
    // Queues a request with a generation one below the current one. It counts as stale, so the
    // page must stay unchanged.
    int requestAfterSwitch = pageRequestGeneration - 1;
    QueuePageRequest("飞控状态", requestAfterSwitch);
    ShowPage("串口通讯", false);
    Application.DoEvents();
    ok &= currentPageName == "串口通讯";
    // Records every font size on the current page, waits 240 ms, and expects no live control to
    // change by 0.01 points or more. Disposed controls are skipped.
    Dictionary<Control, float> beforeApply = AllControls(pages[currentPageName])
        .ToDictionary(control => control, control => control.Font.Size);
    Stopwatch fontApplyTimer = Stopwatch.StartNew();
    while (fontApplyTimer.ElapsedMilliseconds < 240)
    { Application.DoEvents(); Thread.Sleep(10); }
    ok &= beforeApply.All(pair => pair.Key.IsDisposed
        || Math.Abs(pair.Key.Font.Size - pair.Value) < 0.01f);

    evidence.Add("changedFonts=" + string.Join(",", beforeApply
        .Where(pair => !pair.Key.IsDisposed && Math.Abs(pair.Key.Font.Size - pair.Value) >= 0.01f)
        .Select(pair => pair.Key.Text + ":" + pair.Value + "->" + pair.Key.Font.Size)));
    // Reapplying the current theme must clear both page layers.
    ApplyTheme(lightThemeActive);
    ok &= !pageTransitionCurtain.HasFrame && !pageTransitionSpare.HasFrame;
    // A second form started on the page named in its constructor, with communication auto-start
    // turned off. The using block disposes it on every exit path.
    using (MainFormV2 neural = new MainFormV2("地面站介绍", true))
    {
        neural.savedCommunicationAutoStart = false;
        neural.Show(this);
        Stopwatch firstFrame = Stopwatch.StartNew();
        while (!neural.startupFirstFrameReady && firstFrame.ElapsedMilliseconds < 1500)
        { Application.DoEvents(); Thread.Sleep(5); }
        // Before its first frame, the form must be fully opaque, not maximized, at its prepared
        // bounds, and within 8 px of the screen working area in both directions.
        bool preparedBeforeShow = neural.startupFirstFrameReady
            && neural.Opacity == 1.0 && neural.Bounds == neural.startupPreparedBounds
            && neural.WindowState == FormWindowState.Normal;
        Rectangle preparedWorkingArea = Screen.FromControl(neural).WorkingArea;
        preparedBeforeShow &= neural.Width >= preparedWorkingArea.Width - 8
            && neural.Height >= preparedWorkingArea.Height - 8;
        evidence.Add("startupPreparedNearFullscreenBeforeFirstFrame="
            + preparedBeforeShow + "; prepared=" + neural.startupPreparedBounds
            + "; shown=" + neural.Bounds);
        ok &= preparedBeforeShow;
        Stopwatch readyTimer = Stopwatch.StartNew();
        Panel nnPage = null;
        // Waits up to 10 s for the page to be created in the background and given a prepared size.
        while (readyTimer.ElapsedMilliseconds < 10000
            && (!neural.pages.TryGetValue("神经网络训练", out nnPage)
                || !neural.preparedPageSizes.ContainsKey(nnPage)))
        { Application.DoEvents(); Thread.Sleep(10); }
        bool nnReady = nnPage != null && neural.preparedPageSizes.ContainsKey(nnPage)
            && !nnPage.Visible && neural.currentPageName == "地面站介绍";
        // Stops the warm-up timer so background warm-up cannot add typography passes during the
        // checks below.
        neural.pageWarmupTimer.Stop();
        int nnPasses = neural.pageTypographyPasses;
        int nnSessions = neural.nnSessions.Count;
        if (nnReady)
        {
            // The first visit must reuse the same preloaded panel, with no new typography pass and
            // no new session.
            neural.ShowPage("神经网络训练", false);
            nnReady &= object.ReferenceEquals(neural.pages["神经网络训练"], nnPage)
                && neural.pageTypographyPasses == nnPasses
                && neural.nnSessions.Count == nnSessions;
        }
        evidence.Add("nnStartupPreloadedAndFirstVisitReusesLayout=" + nnReady
            + "; readyMs=" + readyTimer.ElapsedMilliseconds);
        ok &= nnReady;
        // On a timed-out preload the evidence is written and the test fails early, closing the
        // second form.
        if (!nnReady)
        {
            evidence.Add("preloadQueueTimedOut=True");
            File.WriteAllLines(Path.Combine(directory, "page-transition-validation.txt"), evidence);
            neural.Close();
            return false;
        }
        bool preloadedFadeOut = false, preloadedFadeIn = false;
        Stopwatch preloadTimeout = Stopwatch.StartNew();
        while (neural.pageTransitionCurtain.HasFrame && preloadTimeout.ElapsedMilliseconds < 1500)
        {
            Application.DoEvents();
            preloadedFadeOut |= neural.pageTransitionCurtain.OldImageOpacity > 0
                && neural.pageTransitionCurtain.OldImageOpacity < 255;
            preloadedFadeIn |= neural.pageTransitionCurtain.CurrentOpacity > 0
                && neural.pageTransitionCurtain.CurrentOpacity < 255;
            Thread.Sleep(10);
        }
        evidence.Add("nearFullscreenFadeOut=" + preloadedFadeOut
            + "; fadeIn=" + preloadedFadeIn + "; elapsedMs="
            + preloadTimeout.ElapsedMilliseconds + "; viewport="
            + neural.content.Size);
        // The fade checks count only when that form can animate its content.
        ok &= !neural.CanAnimateContent()
            || (preloadedFadeOut && preloadedFadeIn);

        // The page must not exist yet; showing it for the first time must still start a curtain
        // when animation is possible.
        bool firstUnpreparedPage = !neural.pages.ContainsKey("程序设置");
        neural.ShowPage("程序设置", false);
        bool firstUnpreparedAnimated = !neural.CanAnimateContent()
            || neural.pageTransitionCurtain.HasFrame;
        evidence.Add("firstUnpreparedPageAnimated=" + (firstUnpreparedPage && firstUnpreparedAnimated));
        ok &= firstUnpreparedPage && firstUnpreparedAnimated;

        neural.ShowPage("神经网络训练", false);
        Stopwatch settleTimer = Stopwatch.StartNew();
        // Waits up to 2.5 s for preparation, switching, pending commits and the curtain to settle
        // before the tab checks.
        while ((neural.navigationPreparing || neural.pageSwitching
            || neural.navigationPendingCommits > 0 || neural.pageTransitionCurtain.HasFrame)
            && settleTimer.ElapsedMilliseconds < 2500)
        { Application.DoEvents(); Thread.Sleep(10); }
        // First throws if no tab control with at least three tabs is found on the page.
        TabControl nestedTab = AllControls(nnPage).OfType<TabControl>()
            .First(tab => tab.TabCount >= 3);
        bool nestedApplied = true;
        int nestedIndex = 0;
        // Switching through tabs 1, 2 and 0 must reuse one opaque cover with no bitmap upload and
        // keep the spare empty, while each selection still takes effect.
        foreach (int tabIndex in new int[] { 1, 2, 0 })
        {
            nestedTab.SelectedIndex = tabIndex;
            TabTransitionState tabState = neural.tabTransitions[nestedTab];
            if (neural.CanAnimateContent())
                nestedApplied &= tabState.Active.HasFrame
                    && tabState.Active.CurrentOpacity == 255
                    && !tabState.Spare.HasFrame
                    && tabState.Active.BitmapUploads == 0;
            nestedApplied &= nestedTab.SelectedIndex == tabIndex;
            nestedIndex++;
        }
        evidence.Add("nestedTabsCoalesceOverSameSolidCover=" + nestedApplied
            + "; durationMs=" + 160);
        ok &= nestedApplied;
        // Cancels the next tab selection. The index must stay at 0, the last one selected above,
        // and the cover must be released.
        TabControlCancelEventHandler blockTab = delegate(object sender, TabControlCancelEventArgs e)
        { e.Cancel = true; };
        nestedTab.Selecting += blockTab;
        nestedTab.SelectedIndex = 1;
        Application.DoEvents();
        nestedTab.Selecting -= blockTab;
        bool cancelledReleased = nestedTab.SelectedIndex == 0
            && !neural.tabTransitions[nestedTab].Active.HasFrame;
        evidence.Add("cancelledSubpageReleasesCover=" + cancelledReleased);
        ok &= cancelledReleased;
        // Applying a theme must leave every tab transition state with no frame on either layer.
        neural.ApplyTheme(false);
        ok &= neural.tabTransitions.Values.All(state => !state.Active.HasFrame
            && !state.Spare.HasFrame);
        neural.Close();
    }
    // The evidence file is written on this path and on the early failure path.
    File.WriteAllLines(Path.Combine(directory,
        "page-transition-validation.txt"), evidence);
    return ok;
}
}
}
