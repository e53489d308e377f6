/*
 * Covers a page switch with a snapshot of the old page, or with a plain back-color fill, and fades
 * it away once the new page is ready. The covering pixels are drawn by native layered popup
 * windows owned by the form, not by this panel. Cover or CoverTheme builds the surface window and
 * starts waiting. While waiting, timer ticks check time budgets, and Reveal starts the fade.
 * Finish tears down every native window, GDI handle and snapshot, and resets the shared opacity
 * and timing state. TrackPreparedTarget and HoldTheme adjust the waiting phase between a cover
 * call and Reveal.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace WaterRocketGroundStation
{
    /// <summary>
    /// The panel itself shows nothing. It gets an empty Region and the WS_EX_TRANSPARENT style,
    /// swallows its own paint messages, and serves as the anchor for position, size, back color and
    /// z-order of the native fade windows.
    /// </summary>
    internal sealed class PageTransitionLayer : Panel
    {
        /// <summary>
        /// While waiting with a tracked prepared target, CheckPreparationBudget gives up after this
        /// many milliseconds. It commits the target if it is still current, then ends the
        /// transition.
        /// </summary>
        internal const int PreparedHandoffLimitMs = 1200;
        /// <summary>
        /// In bitmap mode, once the wait for Reveal passes this many milliseconds, the old image
        /// starts a linear 80 ms fade toward the back color.
        /// </summary>
        internal const int PreparationBudgetMs = 350;
        /// <summary>
        /// Hard cap on playback, measured from Reveal; a tick at or past it ends the transition
        /// with a "playback-timeout" report.
        /// </summary>
        internal const int PlaybackLimitMs = 750;
        /// <summary>
        /// Length of the full crossfade: the first half fades the old image into the back-color
        /// layer, the second half fades that layer out.
        /// </summary>
        public const int DurationMs = 160;
        /// <summary>
        /// Set by Cover, CoverTheme and HoldTheme, and cleared by Reveal and Finish. While set, a
        /// tick only runs the budget check.
        /// </summary>
        private bool awaitingTarget;
        private Control preparedTarget;
        private Func<bool> preparedRequestCurrent;
        /// <summary>
        /// Incremented by HoldTheme and Finish, so a caller can compare values to tell whether the
        /// transition it started has since been replaced or ended.
        /// </summary>
        private long frameGeneration;
        /// <summary>
        /// Animation time accumulated per tick, not wall time. Each tick adds between 1 and 32 ms,
        /// so a stalled timer advances the fade by at most 32 ms at once.
        /// </summary>
        private double animationMs;
        /// <summary>
        /// Set only by CoverTheme; selects the single 100 ms fade of the solid surface instead of
        /// the two-phase crossfade.
        /// </summary>
        private bool lightweightTransition;
        private bool solidThemeFrame;
        /// <summary>
        /// Client size at CoverTheme time; OnSizeChanged ends the transition when the client size
        /// no longer matches.
        /// </summary>
        private Size solidThemeSize;
        private long lastTickMs;
        public Action<string> TransitionReport;
        /// <summary>
        /// The counters and the two flags below feed the summary report that Finish emits.
        /// </summary>
        private int presentedFrames;
        private int bitmapUploads;
        private bool presentedOut;
        private bool presentedIn;
        /// <summary>
        /// Snapshot handed over by Cover; this class owns it and Finish disposes it.
        /// </summary>
        private Bitmap previous;
        private FadeWindow surfaceWindow;
        /// <summary>
        /// Opaque back-color layer created by PrepareBackground and kept directly beneath the
        /// surface window; null in solid-theme mode.
        /// </summary>
        private FadeWindow backgroundWindow;
        /// <summary>
        /// Memory DC holding a GDI copy of the snapshot, used as the source for full uploads.
        /// originalBitmap is put back before the DC and bitmap are deleted.
        /// </summary>
        private IntPtr bitmapDc;
        private IntPtr bitmapHandle;
        private IntPtr originalBitmap;
        internal string OpacityTestState;

        /// <summary>
        /// Win32 style, z-order, redraw and message constants used with the native calls below.
        /// </summary>
        private const int GwlStyle = -16;
        private const int GwlExStyle = -20;
        private const int WsPopup = unchecked((int)0x80000000);
        private const int WsChild = 0x40000000;
        private const int WsExTopmost = 0x8;
        private const int WsExTransparent = 0x20;
        private const int WsExToolWindow = 0x80;
        private const int WsExLayered = 0x80000;
        private const int WsExNoActivate = 0x08000000;
        private const uint GwOwner = 4;
        private const int HwndTopmost = -1;
        private const int HwndNoTopmost = -2;
        private const uint SwpNoSize = 0x1;
        private const uint SwpNoMove = 0x2;
        private const uint SwpNoActivate = 0x10;
        private const uint UlwAlpha = 2;
        private const uint RdwInvalidate = 0x1;
        private const uint RdwErase = 0x4;
        private const uint RdwAllChildren = 0x80;
        private const uint RdwUpdateNow = 0x100;
        private const int WmPaint = 0x0F;
        private const int WmEraseBackground = 0x14;
        private const int WmMouseActivate = 0x21;
        private const int WmNcHitTest = 0x84;
        private const int MaNoActivate = 3;
        private const int Htclient = 1;
        private const int Httransparent = -1;

        /// <summary>
        /// Records the control that should receive the handoff and a predicate saying whether its
        /// request is still current. Only CheckPreparationBudget reads them, after
        /// PreparedHandoffLimitMs.
        /// </summary>
        internal void TrackPreparedTarget(Control target, Func<bool> current)
        {
            preparedTarget = target;
            preparedRequestCurrent = current;
        }
        internal long FrameGeneration { get { return frameGeneration; } }
        internal string PerformanceState { get; private set; }
        /// <summary>
        /// True once Reveal has started playback of a frame, whether a snapshot or a solid fill.
        /// </summary>
        internal bool IsPlaying { get { return HasFrame && !awaitingTarget; } }
        internal bool UsesBitmap { get { return previous != null || bitmapDc != IntPtr.Zero || bitmapHandle != IntPtr.Zero; } }
        internal int BitmapUploads { get { return bitmapUploads; } }
        internal bool HasBackground { get { return backgroundWindow != null; } }
        /// <summary>
        /// Checks that the surface is a visible popup (not a child), carries all four
        /// layered-surface extended styles, and is owned by this panel's form.
        /// </summary>
        internal bool OwnedSurfaceVisible
        {
            get
            {
                Form parent = FindForm();
                if (surfaceWindow == null || parent == null) return false;
                var style = GetWindowLong(surfaceWindow.Handle, GwlStyle);
                var extended = GetWindowLong(surfaceWindow.Handle, GwlExStyle);
                const int surfaceStyles = WsExTransparent | WsExLayered | WsExToolWindow | WsExNoActivate;
                return (style & WsPopup) != 0 && (style & WsChild) == 0
                    && (extended & surfaceStyles) == surfaceStyles
                    && GetWindow(surfaceWindow.Handle, GwOwner) == parent.Handle
                    && IsWindowVisible(surfaceWindow.Handle);
            }
        }
        /// <summary>
        /// Screen rectangle of the surface window; Rectangle.Empty when there is no surface or
        /// GetWindowRect fails.
        /// </summary>
        internal Rectangle NativeBounds
        {
            get
            {
                LayerRect rectangle;
                return surfaceWindow == null || !GetWindowRect(surfaceWindow.Handle, out rectangle)
                    ? Rectangle.Empty
                    : Rectangle.FromLTRB(rectangle.Left, rectangle.Top, rectangle.Right, rectangle.Bottom);
            }
        }

        /// <summary>
        /// Checks that alpha changes really reach hit-testing. The top layer is made hit-testable
        /// for a moment (transparent style removed, TestHit makes WM_NCHITTEST answer HTCLIENT) and
        /// topmost. WindowFromPoint at its centre must then return it at opacity 255 and something
        /// else at opacity 0. When a background layer exists, the surface is set to 0 during the
        /// probe. The finally block restores opacities, styles, TestHit and the topmost state even
        /// on an early return.
        /// </summary>
        internal bool NativeOpacitySelfTest()
        {
            if (surfaceWindow == null || !PresentationConfirmed) return false;
            var top = backgroundWindow ?? surfaceWindow;
            var style = GetWindowLong(top.Handle, GwlExStyle);
            var oldOpacity = CurrentOpacity;
            var oldUnderlay = OldImageOpacity;
            var bounds = NativeBounds;
            var point = new LayerPoint(bounds.Left + bounds.Width / 2, bounds.Top + bounds.Height / 2);
            top.TestHit = true;
            SetWindowLong(top.Handle, GwlExStyle, style & ~WsExTransparent);
            SetWindowPos(top.Handle, new IntPtr(HwndTopmost), 0, 0, 0, 0, SwpNoMove | SwpNoSize | SwpNoActivate);
            if (backgroundWindow != null) UpdateNativeOpacity(surfaceWindow, 0);
            try
            {
                if (!SetOpacity(255)) return false;
                // Flushes pending GDI and DWM work before probing, so the new alpha of a solid
                // window has been applied.
                if (solidThemeFrame) FlushToDesktop();
                var opaque = WindowFromPoint(point);
                bool opaqueHit = opaque == top.Handle;
                if (!SetOpacity(0)) return false;
                if (solidThemeFrame) FlushToDesktop();
                bool transparentHit = WindowFromPoint(point) != top.Handle;
                OpacityTestState = "opaqueHit=" + opaqueHit + ";transparentHit=" + transparentHit + ";bounds=" + bounds
                    + ";visible=" + IsWindowVisible(top.Handle) + ";solid=" + top.Solid + ";actual=" + opaque + ";expected=" + top.Handle;
                if (TransitionReport != null) TransitionReport("nativeOpacityTestOpaqueHit=" + opaqueHit + "; transparentHit=" + transparentHit);
                return opaqueHit && transparentHit;
            }
            finally
            {
                SetOpacity(oldOpacity);
                if (backgroundWindow != null) UpdateNativeOpacity(surfaceWindow, oldUnderlay);
                SetWindowLong(top.Handle, GwlExStyle, style);
                top.TestHit = false;
                // Restores topmost only if the saved extended style had it; otherwise the window
                // is explicitly taken out of the topmost band.
                SetWindowPos(top.Handle, new IntPtr((style & WsExTopmost) != 0 ? HwndTopmost : HwndNoTopmost), 0, 0, 0, 0, SwpNoMove | SwpNoSize | SwpNoActivate);
            }
        }

        public bool HasFrame { get { return solidThemeFrame || previous != null; } }
        internal bool HasNativeSurface
        {
            get { return bitmapDc != IntPtr.Zero || bitmapHandle != IntPtr.Zero || surfaceWindow != null || backgroundWindow != null; }
        }
        public byte CurrentOpacity { get; private set; }
        public byte OldImageOpacity { get; private set; }
        public int OpacityError { get; private set; }
        public bool PresentationConfirmed { get; private set; }
        /// <summary>
        /// Windows 6.2 or later; SetOpacity performs full layer uploads only when this holds.
        /// </summary>
        public static bool Supported { get { return Environment.OSVersion.Version >= new Version(6, 2); } }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams parameters = base.CreateParams;
                parameters.ExStyle |= WsExTransparent;
                return parameters;
            }
        }

        [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr window, int command);
        [DllImport("user32.dll")] private static extern bool SetWindowPos(IntPtr window, IntPtr after, int x, int y, int width, int height, uint flags);
        [DllImport("user32.dll")] private static extern int GetWindowLong(IntPtr window, int index);
        [DllImport("user32.dll")] private static extern int SetWindowLong(IntPtr window, int index, int value);
        [DllImport("user32.dll")] private static extern IntPtr WindowFromPoint(LayerPoint point);
        [DllImport("user32.dll")] private static extern IntPtr GetWindow(IntPtr window, uint command);
        [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr window);
        [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr window, out LayerRect rect);
        /// <summary>
        /// Two imports of one entry point: this one uploads the pixels of a source DC, while the
        /// next passes null size and source to change only the constant alpha of an already
        /// uploaded layer.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "UpdateLayeredWindow", SetLastError = true)] private static extern bool UploadLayer(IntPtr window, IntPtr destination, IntPtr location, ref LayerSize size, IntPtr source, ref LayerPoint origin, uint key, ref LayerBlend blend, uint flags);
        [DllImport("user32.dll", EntryPoint = "UpdateLayeredWindow", SetLastError = true)] private static extern bool UpdateLayerOpacity(IntPtr window, IntPtr destination, IntPtr location, IntPtr size, IntPtr source, IntPtr origin, uint key, ref LayerBlend blend, uint flags);
        [DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleDC(IntPtr dc);
        [DllImport("gdi32.dll")] private static extern IntPtr SelectObject(IntPtr dc, IntPtr item);
        [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr item);
        [DllImport("gdi32.dll")] private static extern bool DeleteDC(IntPtr dc);
        [DllImport("user32.dll")] private static extern bool ValidateRect(IntPtr window, IntPtr rectangle);
        [DllImport("gdi32.dll")] private static extern bool GdiFlush();
        [DllImport("dwmapi.dll")] private static extern int DwmFlush();
        [DllImport("user32.dll")] private static extern bool SetLayeredWindowAttributes(IntPtr window, uint key, byte alpha, uint flags);
        [DllImport("user32.dll")] private static extern bool RedrawWindow(IntPtr window, IntPtr rectangle, IntPtr region, uint flags);

        /// <summary>
        /// A 15 ms WinForms timer, so ticks run on the UI thread together with the calls into this
        /// class.
        /// </summary>
        private readonly Timer timer = new Timer { Interval = 15 };
        /// <summary>
        /// elapsed measures playback from Reveal; preparationWait measures the wait from Cover,
        /// CoverTheme or HoldTheme.
        /// </summary>
        private readonly Stopwatch elapsed = new Stopwatch();
        private readonly Stopwatch preparationWait = new Stopwatch();
        private byte lightweightStartOpacity = 255;

        public PageTransitionLayer()
        {
            this.SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            this.Region = new Region(Rectangle.Empty);
            this.TabStop = false;
            // Each tick either checks the waiting budget or advances the fade. Any failed native
            // update ends the transition through Finish.
            timer.Tick += delegate
            {
                if (awaitingTarget) { CheckPreparationBudget(); return; }
                long elapsedMs = elapsed.ElapsedMilliseconds;
                if (elapsedMs >= PlaybackLimitMs)
                {
                    PerformanceState = "playback-timeout";
                    if (TransitionReport != null) TransitionReport("mode=" + PerformanceState + "; elapsedMs=" + elapsedMs);
                    Finish(); return;
                }
                if (elapsedMs - lastTickMs >= 80) PerformanceState = "delayed";
                // Example: ticks at 15 and 65 ms elapsed add 15 and then 32 (50 clamped). The 50
                // ms gap is under 80, so the state is not marked delayed.
                animationMs += Math.Min(32, Math.Max(1, elapsedMs - lastTickMs));
                lastTickMs = elapsedMs;
                if (lightweightTransition)
                {
                    // Smoothstep from lightweightStartOpacity to 0 over 100 ms. At 50 ms progress
                    // is 0.5, the curve is 0.5, and 255 gives 127.5, rounded to 128.
                    double progress = Math.Min(1, animationMs / 100);
                    if (progress >= 1) { Finish(); return; }
                    OldImageOpacity = (byte)Math.Round(lightweightStartOpacity * (1 - progress * progress * (3 - 2 * progress)));
                    if (!SetOpacity(OldImageOpacity)) Finish();
                    return;
                }
                if (animationMs >= DurationMs) { SetOpacity(0); Finish(); return; }
                double total = Math.Min(1, animationMs / DurationMs);
                // local restarts at 0 for each half. Example: 40 ms gives total 0.25, local 0.5,
                // value 128 on the old image; 120 ms gives total 0.75 and the same 128 on the
                // back-color layer.
                double local = total < 0.5 ? total * 2 : (total - 0.5) * 2;
                byte value = (byte)Math.Round(255 * (1 - local * local * (3 - 2 * local)));
                if (total < 0.5)
                {
                    OldImageOpacity = value;
                    var presentedOldView = UpdateNativeOpacity(surfaceWindow, value);
                    if (!presentedOldView) { Finish(); return; }
                    RecordPresentedFrame();
                }
                else
                {
                    // On the first second-half tick the old image is forced fully transparent, so
                    // no partial old image stays behind the fading layer.
                    if (OldImageOpacity != 0 && !UpdateNativeOpacity(surfaceWindow, 0)) { Finish(); return; }
                    OldImageOpacity = 0;
                    if (!SetOpacity(value)) Finish();
                }
            };
        }

        /// <summary>
        /// Three paths. A solid surface gets an alpha-only change. After presentation is confirmed,
        /// the background layer, or the surface without one, gets an alpha-only change. Before
        /// that, the whole snapshot is uploaded from bitmapDc with the given alpha, which Cover
        /// uses for its first frame. Frames are counted only while the timer runs.
        /// </summary>
        private bool SetOpacity(byte opacity)
        {
            CurrentOpacity = opacity;
            if (solidThemeFrame)
            {
                bool presentedTheme = UpdateNativeOpacity(surfaceWindow, opacity);
                if (presentedTheme && timer.Enabled) RecordPresentedFrame();
                return presentedTheme;
            }
            if (bitmapDc == IntPtr.Zero || previous == null) return false;
            if (PresentationConfirmed)
            {
                bool presentedOpacity = UpdateNativeOpacity(backgroundWindow ?? surfaceWindow, opacity);
                if (presentedOpacity && timer.Enabled) RecordPresentedFrame();
                return presentedOpacity;
            }
            var point = new LayerPoint(0, 0);
            var blend = new LayerBlend { Alpha = opacity };
            var size = new LayerSize { Width = previous.Width, Height = previous.Height };
            bool presented = Supported && surfaceWindow != null
                && UploadLayer(surfaceWindow.Handle, IntPtr.Zero, IntPtr.Zero, ref size, bitmapDc, ref point, 0, ref blend, UlwAlpha);
            // Keeps the Win32 error of a failed upload for the Finish report; a success resets it
            // to 0.
            OpacityError = presented ? 0 : Marshal.GetLastWin32Error();
            if (presented) bitmapUploads++;
            return presented;
        }

        /// <summary>
        /// Solid windows draw their own colour on WM_PAINT, so only their layered alpha attribute
        /// is changed. Other windows get an alpha-only UpdateLayeredWindow, which relies on an
        /// earlier pixel upload. A null window returns false.
        /// </summary>
        private bool UpdateNativeOpacity(FadeWindow window, byte opacity)
        {
            if (window != null && window.Solid)
                return SetLayeredWindowAttributes(window.Handle, 0, opacity, 2);
            var blend = new LayerBlend { Alpha = opacity };
            bool presented = window != null && UpdateLayerOpacity(window.Handle, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero,
                IntPtr.Zero, IntPtr.Zero, 0, ref blend, UlwAlpha);
            OpacityError = presented ? 0 : Marshal.GetLastWin32Error();
            return presented;
        }

        /// <summary>
        /// presentedOut records that a partially transparent old image was shown, and presentedIn
        /// records that a partially transparent layer was shown after the old image was gone.
        /// </summary>
        private void RecordPresentedFrame()
        {
            presentedFrames++;
            presentedOut |= OldImageOpacity > 0 && OldImageOpacity < 255;
            presentedIn |= OldImageOpacity == 0 && CurrentOpacity > 0 && CurrentOpacity < 255;
        }

        /// <summary>
        /// Builds an opaque BackColor bitmap at snapshot size, uploads it at full alpha to a new
        /// layered window over the surface's screen bounds, and places that window directly beneath
        /// the surface. The temporary DC and GDI bitmap are released in finally. The window itself
        /// stays until Finish. A false result makes callers end the transition.
        /// </summary>
        private bool PrepareBackground()
        {
            IntPtr memory = IntPtr.Zero, native = IntPtr.Zero, old = IntPtr.Zero;
            try
            {
                using (var opaque = new Bitmap(previous.Width, previous.Height, PixelFormat.Format24bppRgb))
                {
                    using (var graphicsForBackground = Graphics.FromImage(opaque))
                        graphicsForBackground.Clear(BackColor);
                    memory = CreateCompatibleDC(IntPtr.Zero);
                    // GetHbitmap makes a separate GDI bitmap, so disposing the managed bitmap at
                    // the end of the using block leaves native valid.
                    native = opaque.GetHbitmap();
                }
                if (memory == IntPtr.Zero || native == IntPtr.Zero) return false;
                old = SelectObject(memory, native);
                // SelectObject reports failure as null or as -1.
                if (old == IntPtr.Zero || old == new IntPtr(-1)) return false;
                backgroundWindow = new FadeWindow();
                backgroundWindow.Prepare(FindForm().Handle, NativeBounds);
                var point = new LayerPoint(0, 0);
                var blend = new LayerBlend { Alpha = 255 };
                var size = new LayerSize { Width = previous.Width, Height = previous.Height };
                if (!UploadLayer(backgroundWindow.Handle, IntPtr.Zero, IntPtr.Zero, ref size, memory, ref point, 0, ref blend, UlwAlpha)) return false;
                bitmapUploads++;
                // Inserting after the surface handle puts the background just below the surface in
                // z-order.
                SetWindowPos(backgroundWindow.Handle, surfaceWindow.Handle, 0, 0, 0, 0, SwpNoMove | SwpNoSize | SwpNoActivate);
                ShowWindow(backgroundWindow.Handle, 4);
                BringToFront();
                return FlushToDesktop();
            }
            catch (ExternalException) { return false; }
            catch (ArgumentException) { return false; }
            catch (OutOfMemoryException) { return false; }
            finally
            {
                if (memory != IntPtr.Zero && old != IntPtr.Zero && old != new IntPtr(-1)) SelectObject(memory, old);
                if (native != IntPtr.Zero) DeleteObject(native);
                if (memory != IntPtr.Zero) DeleteDC(memory);
            }
        }

        /// <summary>
        /// Solid-colour variant of Cover: no snapshot is needed. The surface paints BackColor
        /// itself, and the transition is treated as presented without a DWM flush. A zero-sized
        /// client returns before Finish, so an active transition is left as it is. Failures after
        /// Finish end in Finish again.
        /// </summary>
        internal void CoverTheme()
        {
            if (ClientSize.Width < 1 || ClientSize.Height < 1) return;
            Finish();
            try
            {
                var window = FindForm();
                if (window == null || !window.IsHandleCreated) return;
                solidThemeFrame = true;
                solidThemeSize = ClientSize;
                lightweightTransition = true;
                bitmapUploads = 0;
                surfaceWindow = new FadeWindow { Solid = true, SolidColor = BackColor };
                surfaceWindow.Prepare(window.Handle, new Rectangle(PointToScreen(Point.Empty), ClientSize));
                if (!SetOpacity(255)) { Finish(); return; }
                OldImageOpacity = 255;
                this.Visible = true;
                BringToFront();
                ShowWindow(surfaceWindow.Handle, 4);
                // Forces an immediate WM_PAINT so FadeWindow fills itself with SolidColor before
                // the wait starts.
                RedrawWindow(surfaceWindow.Handle, IntPtr.Zero, IntPtr.Zero, RdwInvalidate | RdwUpdateNow);
                PresentationConfirmed = true;
                PerformanceState = "solid-native";
                awaitingTarget = true;
                preparationWait.Restart();
                timer.Start();
            }
            catch (ArgumentException) { Finish(); }
            catch (OutOfMemoryException) { Finish(); }
            catch (ExternalException) { Finish(); }
        }

        /// <summary>
        /// Re-arms the wait on the existing solid cover for another target without rebuilding the
        /// window. The prepared target is dropped and the handoff timer restarts. It refuses when
        /// no lightweight cover is up.
        /// </summary>
        internal bool HoldTheme()
        {
            if (!lightweightTransition || !HasFrame) return false;
            frameGeneration++;
            awaitingTarget = true;
            preparedTarget = null;
            preparedRequestCurrent = null;
            preparationWait.Restart();
            timer.Start();
            return true;
        }

        /// <summary>
        /// Takes ownership of frame. A frame whose size differs from the client, for example
        /// 800x600 against 800x599, is disposed and nothing is shown. Any earlier transition is
        /// finished first.
        /// </summary>
        public void Cover(Bitmap frame)
        {
            Finish();
            if (frame == null) return;
            if (frame.Size != this.ClientSize) { frame.Dispose(); return; }
            previous = frame;
            OldImageOpacity = 255;
            bitmapUploads = 0;
            try
            {
                bitmapDc = CreateCompatibleDC(IntPtr.Zero);
                bitmapHandle = previous.GetHbitmap();
                if (bitmapDc == IntPtr.Zero || bitmapHandle == IntPtr.Zero) { Finish(); return; }
                originalBitmap = SelectObject(bitmapDc, bitmapHandle);
                if (originalBitmap == IntPtr.Zero || originalBitmap == new IntPtr(-1)) { Finish(); return; }
                var window = FindForm();
                if (window == null || !window.IsHandleCreated) { Finish(); return; }
                surfaceWindow = new FadeWindow();
                surfaceWindow.Prepare(window.Handle, new Rectangle(PointToScreen(Point.Empty), this.ClientSize));
                if (!SetOpacity(255)) { Finish(); return; }
                this.Visible = true;
                BringToFront();
                ShowWindow(surfaceWindow.Handle, 4);
            }
            catch (ExternalException) { Finish(); return; }
            catch (ArgumentException) { Finish(); return; }
            catch (OutOfMemoryException) { Finish(); return; }
            // Only a successful GDI and DWM flush confirms the first upload. After that,
            // SetOpacity changes alpha only and does not re-upload the bitmap.
            PresentationConfirmed = FlushToDesktop();
            if (!PresentationConfirmed) { Finish(); return; }
            PerformanceState = "normal";
            awaitingTarget = true;
            preparationWait.Restart();
            timer.Start();
        }

        /// <summary>
        /// Two budgets. Past PreparedHandoffLimitMs with a tracked target, the target is redrawn if
        /// still wanted, and the transition ends. In bitmap mode past PreparationBudgetMs, the
        /// background layer is ensured and the old image fades linearly over 80 ms. Example: 390 ms
        /// waited gives 40, so 255 times 0.5 is 127.5, rounded to 128.
        /// </summary>
        private void CheckPreparationBudget()
        {
            if (awaitingTarget && preparedTarget != null && preparationWait.ElapsedMilliseconds >= PreparedHandoffLimitMs)
            {
                // The commit is skipped when the target is gone, hidden, or no longer current, but
                // Finish runs in every case.
                if (!preparedTarget.IsDisposed && preparedTarget.Visible
                    && preparedRequestCurrent != null && preparedRequestCurrent())
                    CommitTarget(preparedTarget, true, false);
                PerformanceState = "prepared-handoff-timeout";
                if (TransitionReport != null) TransitionReport("mode=" + PerformanceState);
                Finish();
                return;
            }
            if (!HasFrame || lightweightTransition || preparationWait.ElapsedMilliseconds < PreparationBudgetMs) return;
            if (!lightweightTransition && backgroundWindow == null && !PrepareBackground()) { Finish(); return; }
            PerformanceState = "preparation-delayed";
            long elapsed = preparationWait.ElapsedMilliseconds - PreparationBudgetMs;
            byte value = (byte)Math.Round(255 * (1 - Math.Min(1, elapsed / 80.0)));
            if (!UpdateNativeOpacity(surfaceWindow, value)) { Finish(); return; }
            OldImageOpacity = value;
        }

        /// <summary>
        /// True only when DwmFlush returns 0. A missing DWM library or entry point counts as not
        /// presented.
        /// </summary>
        private static bool FlushToDesktop()
        {
            try { GdiFlush(); return DwmFlush() == 0; }
            catch (DllNotFoundException) { return false; }
            catch (EntryPointNotFoundException) { return false; }
        }

        /// <summary>
        /// Hides Control.BringToFront so the native windows are raised along with the panel.
        /// Background goes first and surface second, so the surface stays above its background.
        /// </summary>
        public new void BringToFront()
        {
            base.BringToFront();
            if (backgroundWindow != null)
                SetWindowPos(backgroundWindow.Handle, IntPtr.Zero, 0, 0, 0, 0, SwpNoMove | SwpNoSize | SwpNoActivate);
            if (surfaceWindow != null)
                SetWindowPos(surfaceWindow.Handle, IntPtr.Zero, 0, 0, 0, 0, SwpNoMove | SwpNoSize | SwpNoActivate);
        }

        /// <summary>
        /// Synchronously repaints the target and its children. repaint adds invalidate and erase so
        /// everything redraws, not just already-invalid areas. Unless waitForComposition is false,
        /// it returns the result of the desktop flush. It returns false without a handle or when
        /// RedrawWindow fails.
        /// </summary>
        public static bool CommitTarget(Control target, bool repaint = false, bool waitForComposition = true)
        {
            if (target.IsHandleCreated && RedrawWindow(target.Handle, IntPtr.Zero, IntPtr.Zero,
                    repaint ? RdwInvalidate | RdwErase | RdwUpdateNow | RdwAllChildren : RdwUpdateNow | RdwAllChildren))
                return !waitForComposition || FlushToDesktop();
            return false;
        }

        /// <summary>
        /// Starts playback after the new page is ready. It is ignored with no frame or while
        /// already playing. The budget check runs first and may end the transition, hence the
        /// second HasFrame test.
        /// </summary>
        public void Reveal()
        {
            if (!HasFrame || (!awaitingTarget && timer.Enabled)) return;
            CheckPreparationBudget();
            if (!HasFrame) return;
            if (!lightweightTransition && backgroundWindow == null && !PrepareBackground()) { Finish(); return; }
            animationMs = 0;
            // The lightweight fade starts from whatever opacity the solid cover currently has,
            // normally 255.
            if (lightweightTransition) lightweightStartOpacity = CurrentOpacity;
            if (PerformanceState == "preparation-delayed")
            {
                double value = 0;
                while (value < 1 && 255 * (1 - value * value * (3 - 2 * value)) > OldImageOpacity) value += .01;
                animationMs = value * DurationMs / 2;
            }
            awaitingTarget = false;
            preparationWait.Reset();
            lastTickMs = 0;
            presentedFrames = 0;
            presentedOut = presentedIn = false;
            elapsed.Restart();
            timer.Start();
        }

        /// <summary>
        /// Returns a new copy of the snapshot that the caller owns, or null when there is none or
        /// allocation fails.
        /// </summary>
        public Bitmap CaptureFrame()
        {
            if (previous == null) return null;
            Bitmap frame = null;
            try
            {
                frame = new Bitmap(previous.Width, previous.Height);
                using (var graphics = Graphics.FromImage(frame)) graphics.DrawImageUnscaled(previous, 0, 0);
                return frame;
            }
            catch (OutOfMemoryException) { if (frame != null) frame.Dispose(); return null; }
            catch (ExternalException) { if (frame != null) frame.Dispose(); return null; }
        }

        /// <summary>
        /// Paints the current overlay onto liveFrame in place and returns that same bitmap. On a
        /// drawing failure it disposes the bitmap and returns null.
        /// </summary>
        public Bitmap CaptureComposite(Bitmap liveFrame)
        {
            if (liveFrame == null || previous == null) return liveFrame;
            try
            {
                using (var graphics = Graphics.FromImage(liveFrame))
                    DrawOverlay(graphics, new Rectangle(Point.Empty, liveFrame.Size));
                return liveFrame;
            }
            catch (OutOfMemoryException) { liveFrame.Dispose(); return null; }
            catch (ExternalException) { liveFrame.Dispose(); return null; }
        }

        /// <summary>
        /// GDI+ version of what the native windows show. The back colour is drawn at
        /// CurrentOpacity, then the old image with its alpha scaled by OldImageOpacity / 255
        /// through Matrix33; for example 128 gives about 0.5.
        /// </summary>
        public void DrawOverlay(Graphics graphics, Rectangle bounds)
        {
            if (previous == null) return;
            if (backgroundWindow != null)
            {
                using (var fade = new SolidBrush(Color.FromArgb(CurrentOpacity, BackColor))) graphics.FillRectangle(fade, bounds);
            }
            using (var attributes = new ImageAttributes())
            {
                var matrix = new ColorMatrix { Matrix33 = OldImageOpacity / 255f };
                attributes.SetColorMatrix(matrix);
                graphics.DrawImage(previous, bounds, 0, 0, previous.Width, previous.Height, GraphicsUnit.Pixel, attributes);
            }
        }

        /// <summary>
        /// The panel paints nothing. Validating stops repeated WM_PAINT messages, and answering 1
        /// to erase skips background clearing.
        /// </summary>
        protected override void WndProc(ref Message message)
        {
            if (message.Msg == WmPaint)
            {
                ValidateRect(this.Handle, IntPtr.Zero);
                message.Result = IntPtr.Zero;
                return;
            }
            if (message.Msg == WmEraseBackground) { message.Result = new IntPtr(1); return; }
            base.WndProc(ref message);
        }

        /// <summary>
        /// The structs below mirror the Win32 POINT, SIZE, RECT and blend layouts passed to the
        /// native calls. Only Alpha of the blend is ever set here.
        /// </summary>
        private struct LayerPoint
        {
            public int X;
            public int Y;
            public LayerPoint(int x, int y) { X = x; Y = y; }
        }

        private struct LayerSize { public int Width; public int Height; }
        /// <summary>
        /// Layered popup used for both fade layers. It refuses mouse activation, is transparent to
        /// hit-testing unless TestHit is set, and when Solid fills itself with SolidColor on paint.
        /// </summary>
        private sealed class FadeWindow : NativeWindow
        {
            internal bool TestHit;
            internal bool Solid;
            internal Color SolidColor;

            public void Prepare(IntPtr owner, Rectangle bounds)
            {
                // With a popup style, Parent sets the form as owner rather than container, so the
                // window sits over the form in screen coordinates.
                CreateHandle(new CreateParams
                {
                    Parent = owner,
                    Style = unchecked((int)WsPopup),
                    ExStyle = WsExTransparent | WsExLayered | WsExToolWindow | WsExNoActivate,
                    X = bounds.X,
                    Y = bounds.Y,
                    Width = bounds.Width,
                    Height = bounds.Height
                });
            }

            protected override void WndProc(ref Message message)
            {
                if (message.Msg == WmMouseActivate) { message.Result = new IntPtr(MaNoActivate); return; }
                if (message.Msg == WmNcHitTest)
                {
                    message.Result = TestHit ? new IntPtr(Htclient) : new IntPtr(Httransparent);
                    return;
                }
                if (message.Msg == WmPaint)
                {
                    if (Solid)
                    {
                        IntPtr dc = GetDC(Handle);
                        try
                        {
                            LayerRect bounds;
                            GetClientRect(Handle, out bounds);
                            if (dc != IntPtr.Zero) using (var graphics = Graphics.FromHdc(dc)) graphics.Clear(SolidColor);
                        }
                        finally { if (dc != IntPtr.Zero) ReleaseDC(Handle, dc); }
                    }
                    // Validation is done for non-solid windows too, whose pixels come from layer
                    // uploads instead of painting.
                    ValidateRect(Handle, IntPtr.Zero);
                    message.Result = IntPtr.Zero;
                    return;
                }
                if (message.Msg == WmEraseBackground) { message.Result = new IntPtr(1); return; }
                base.WndProc(ref message);
            }
            [DllImport("user32.dll")] private static extern IntPtr GetDC(IntPtr h);
            [DllImport("user32.dll")] private static extern int ReleaseDC(IntPtr h, IntPtr dc);
            [DllImport("user32.dll")] private static extern bool GetClientRect(IntPtr h, out LayerRect r);
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct LayerRect { public int Left, Top, Right, Bottom; }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct LayerBlend
        {
            public byte Operation;
            public byte Flags;
            public byte Alpha;
            public byte Format;
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            // A size change makes the snapshot or the solid size stale, so the transition is
            // dropped.
            if ((previous != null && previous.Size != this.ClientSize) || (solidThemeFrame && solidThemeSize != this.ClientSize)) Finish();
        }

        /// <summary>
        /// Ends any transition and releases everything. With nothing active it only bumps the
        /// generation and resets fields. The panel's own handle is destroyed as well.
        /// </summary>
        public void Finish()
        {
            frameGeneration++;
            // The summary is emitted only after Reveal has started playback, so a cover that ends
            // while waiting reports nothing here.
            if (IsPlaying && timer.Enabled && TransitionReport != null)
                TransitionReport("frames=" + presentedFrames + "; bitmapUploads=" + bitmapUploads
                    + "; fadeOut=" + presentedOut + "; fadeIn=" + presentedIn + "; progressMs=" + animationMs
                    + "; elapsedMs=" + elapsed.ElapsedMilliseconds + "; error=" + OpacityError);
            timer.Stop();
            elapsed.Reset();
            preparationWait.Reset();
            awaitingTarget = false;
            preparedTarget = null;
            preparedRequestCurrent = null;
            animationMs = 0;
            lastTickMs = 0;
            lightweightTransition = false;
            this.Visible = false;
            if (surfaceWindow != null) { surfaceWindow.DestroyHandle(); surfaceWindow = null; }
            if (backgroundWindow != null) { backgroundWindow.DestroyHandle(); backgroundWindow = null; }
            // The original bitmap is selected back into the DC before the snapshot bitmap and the
            // DC are deleted.
            if (bitmapDc != IntPtr.Zero && originalBitmap != IntPtr.Zero && originalBitmap != new IntPtr(-1))
                SelectObject(bitmapDc, originalBitmap);
            if (bitmapHandle != IntPtr.Zero) DeleteObject(bitmapHandle);
            if (bitmapDc != IntPtr.Zero) DeleteDC(bitmapDc);
            bitmapHandle = originalBitmap = bitmapDc = IntPtr.Zero;
            if (previous != null) { previous.Dispose(); previous = null; }
            solidThemeFrame = false;
            OldImageOpacity = CurrentOpacity = 0;
            PresentationConfirmed = false;
            if (this.IsHandleCreated) this.DestroyHandle();
        }

        protected override void Dispose(bool disposing)
        {
            // Finish runs before the timer is disposed, so native windows and GDI handles are
            // freed while disposing.
            if (disposing) { Finish(); timer.Dispose(); }
            base.Dispose(disposing);
        }
    }
}
