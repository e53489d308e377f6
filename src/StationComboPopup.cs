/*
 * Changes how a combo box's dropdown list window looks and scrolls by subclassing its native
 * handle. StationComboPopup draws a themed border and its own scroll strip. For
 * StationEditableComboBox owners it also draws every item row into an off-screen bitmap and keeps
 * its own top-row index. Scroll requests from the wheel, keys and the strip are clamped, stored in
 * queuedTop and committed through a posted private message, so a burst of input ends in one
 * viewport write. StationPaintProbe counts WM_PAINT messages on a window, and
 * StationNavigationFilter turns Q and E presses outside editable controls into navigation calls on
 * a form.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace WaterRocketGroundStation
{
    /// Subclasses a combo box's dropdown list window to draw a themed frame and
    /// scrollbar. Editable combo boxes get a fully buffered item list.
    internal sealed class StationComboPopup : NativeWindow
    {
        /// <summary>
        /// Private messages in the application range from 0x8000 up: CommitViewport applies the
        /// queued top index, and CompleteOpen finishes opening a buffered list.
        /// </summary>
        private const int CommitViewport = 0x8371;
        private const int CompleteOpen = 0x8372;
        /// <summary>
        /// The subclassed combo; its Items, ItemHeight, colours and font drive every row, thumb and
        /// hit test.
        /// </summary>
        private readonly ComboBox owner;
        /// <summary>
        /// Wheel delta smaller than one 120-unit notch, carried between messages so small deltas
        /// add up to whole notches.
        /// </summary>
        private int wheelRemainder;
        /// <summary>
        /// Clamped top index waiting to be committed; -1 means nothing is pending.
        /// </summary>
        private int queuedTop = -1;
        /// <summary>
        /// Row drawn highlighted in the buffered list and the row Enter chooses; -1 when the
        /// pointer is outside the client area.
        /// </summary>
        private int hoverIndex = -1;
        /// <summary>
        /// Row under the left-button press; a release selects only when it lands on this same row.
        /// </summary>
        private int pressedIndex = -1;
        /// <summary>
        /// Distance from the thumb's top to the press point, so the thumb keeps its grip position
        /// while dragging.
        /// </summary>
        private int dragOffset;
        private bool dragging;
        /// <summary>
        /// True while a CommitViewport message is queued, so later ScrollTo calls only overwrite
        /// queuedTop instead of posting again.
        /// </summary>
        private bool viewportPosted;
        /// <summary>
        /// Set when the thumb press took mouse capture itself, so the release gives up only capture
        /// it took.
        /// </summary>
        private bool acquiredCapture;
        /// <summary>
        /// Counters readable inside the assembly; ScrollCommits and GuardedScrollCommits rise
        /// together on each committed scroll.
        /// </summary>
        internal int ScrollCommits;
        internal int Paints;
        internal int GuardedScrollCommits;
        internal int BufferedFrames;
        internal int NativeViewportWrites;
        internal int InvalidBufferedBackgroundFrames;
        /// <summary>
        /// Top visible row for buffered lists, kept here instead of in the native list and clamped
        /// to 0..Maximum before each paint.
        /// </summary>
        private int bufferedTop;
        /// <summary>
        /// 24-bit bitmap the size of the whole window, frame included; recreated when the size
        /// changes and dropped when the list hides.
        /// </summary>
        private Bitmap buffer;
        /// <summary>
        /// Reentrancy guard: a paint request arriving while PaintBuffered runs is ignored.
        /// </summary>
        private bool painting;
        /// <summary>
        /// While true, LB_SETTOPINDEX sent to the list is swallowed so it opens at row 0; cleared
        /// by CompleteOpen.
        /// </summary>
        private bool openingViewport;

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool IsWindowVisible(IntPtr h);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr h, out Rect r);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool GetClientRect(IntPtr h, out Rect r);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool ClientToScreen(IntPtr h, ref Pt p);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool ScreenToClient(IntPtr h, ref Pt p);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool ValidateRect(IntPtr h, IntPtr r);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr GetWindowDC(IntPtr h);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern int ReleaseDC(IntPtr h, IntPtr dc);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr h, int m, IntPtr w, IntPtr l);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool PostMessage(IntPtr h, int m, IntPtr w, IntPtr l);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool RedrawWindow(IntPtr h, IntPtr r, IntPtr region, uint flags);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr GetCapture();
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr SetCapture(IntPtr h);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool ReleaseCapture();

        /// <summary>
        /// Buffered mode applies only to StationEditableComboBox owners; other combos keep native
        /// row painting and get only the frame and strip.
        /// </summary>
        private bool BufferedViewport
        {
            get { return owner is StationEditableComboBox; }
        }

        internal StationComboPopup(ComboBox combo)
        {
            owner = combo;
            // When the combo is disposed, the bitmap is freed and the list handle released.
            owner.Disposed += delegate { DisposeBuffer(); ReleaseHandle(); };
        }

        private void DisposeBuffer()
        {
            if (buffer != null)
            {
                buffer.Dispose();
                buffer = null;
            }
        }

        /// <summary>
        /// Binds to the list window and resets per-open state; called with the handle it already
        /// holds, it keeps the subclass and only resets.
        /// </summary>
        internal void Attach(IntPtr handle)
        {
            if (Handle != handle)
            {
                ReleaseHandle();
                AssignHandle(handle);
            }
            wheelRemainder = 0;
            dragging = false;
            queuedTop = -1;
            viewportPosted = false;
            bufferedTop = 0;
            // Hover starts on the current selection so Enter and the arrow keys continue from it.
            hoverIndex = owner.SelectedIndex;
            pressedIndex = -1;
            // CompleteOpen is posted, so it runs after the messages already queued by the opening
            // list; until then top-index writes are ignored.
            openingViewport = BufferedViewport;
            if (openingViewport)
                PostMessage(Handle, CompleteOpen, IntPtr.Zero, IntPtr.Zero);
        }

        /// <summary>
        /// Buffered lists answer from bufferedTop; native ones ask the list with LB_GETTOPINDEX,
        /// never below 0, and 0 before a handle exists.
        /// </summary>
        private int TopIndex
        {
            get
            {
                if (BufferedViewport) return bufferedTop;
                return Handle == IntPtr.Zero
                    ? 0 : Math.Max(0, SendMessage(Handle, 0x18E, IntPtr.Zero, IntPtr.Zero).ToInt32());
            }
        }

        /// <summary>
        /// Counts only whole rows: a 170-pixel client with 20-pixel items gives 8. At least 1, also
        /// when GetClientRect fails.
        /// </summary>
        private int VisibleRows
        {
            get
            {
                Rect client;
                if (!GetClientRect(Handle, out client)) return 1;
                return Math.Max(1, (client.Bottom - client.Top) / Math.Max(1, owner.ItemHeight));
            }
        }

        /// <summary>
        /// Largest valid top index: 40 items with 8 visible rows gives 32, and 0 when all items
        /// fit, which also empties the strip.
        /// </summary>
        private int Maximum
        {
            get { return Math.Max(0, owner.Items.Count - VisibleRows); }
        }

        /// <summary>
        /// Scroll strip in window coordinates: the non-client area right of the client rectangle,
        /// inset one pixel at top, right and bottom. Empty when the rectangles cannot be read,
        /// nothing can scroll, or that area is 2 pixels wide or less.
        /// </summary>
        private Rectangle Strip
        {
            get
            {
                Rect window, client; Pt origin = new Pt();
                if (!GetWindowRect(Handle, out window) || !GetClientRect(Handle, out client)
                    || !ClientToScreen(Handle, ref origin)) return Rectangle.Empty;
                // origin.X - window.Left is the client's left offset inside the window, so adding
                // client.Right gives the client's right edge in window coordinates.
                int left = origin.X - window.Left + client.Right;
                if (Maximum <= 0 || (window.Right - window.Left) - left <= 2) return Rectangle.Empty;
                return new Rectangle(left, 1, window.Right - window.Left - left - 1, Math.Max(0, window.Bottom - window.Top - 2));
            }
        }

        internal int TrackWidth
        {
            // 10 pixels at 96 DPI scaled by StationDpi.For(owner), at least 6 and never wider than
            // the strip; 144 gives 15.
            get { return Math.Min(Strip.Width, Math.Max(6, (int)Math.Round(10 * StationDpi.For(owner) / 96.0))); }
        }

        internal Rectangle TrackScreenForTest
        {
            // Adds the window's screen origin to the window-relative strip; the thumb getter below
            // does the same.
            get
            {
                Rect r; GetWindowRect(Handle, out r);
                Rectangle r2 = Strip; r2.Offset(r.Left, r.Top); return r2;
            }
        }

        internal Rectangle ThumbScreenForTest
        {
            get
            {
                Rect r; GetWindowRect(Handle, out r);
                Rectangle r2 = Thumb(Strip); r2.Offset(r.Left, r.Top); return r2;
            }
        }

        /// <summary>
        /// Thumb height follows the visible share of items, at least 20 pixels and at most the
        /// strip height; its top maps TopIndex over 0..Maximum onto the free travel. Example: strip
        /// 200 high, 10 of 40 items visible gives height 50; Maximum 30 and TopIndex 15 put it
        /// 150*15/30 = 75 pixels down. It is centred horizontally at TrackWidth.
        /// </summary>
        private Rectangle Thumb(Rectangle strip)
        {
            int height = Math.Min(strip.Height, Math.Max(20, strip.Height * VisibleRows / Math.Max(1, owner.Items.Count)));
            int y = strip.Top + (strip.Height - height) * TopIndex / Math.Max(1, Maximum);
            return new Rectangle(strip.Left + (strip.Width - TrackWidth) / 2, y, TrackWidth, height);
        }

        private void PaintFrame(IntPtr supplied)
        {
            // With no supplied DC a window DC is fetched and released here; a caller's DC is never
            // released.
            IntPtr dc = supplied == IntPtr.Zero ? GetWindowDC(Handle) : supplied;
            if (dc == IntPtr.Zero) return;
            try { using (Graphics g = Graphics.FromHdc(dc)) DrawFrame(g); }
            finally { if (supplied == IntPtr.Zero) ReleaseDC(Handle, dc); }
        }

        private void DrawFrame(Graphics g)
        {
            Rect window; GetWindowRect(Handle, out window);
            // Light or dark border and thumb colours are chosen by the owner's BackColor
            // brightness above 0.5.
            using (Pen border = new Pen(owner.BackColor.GetBrightness() > .5f
                ? Color.FromArgb(148, 178, 192) : Color.FromArgb(41, 94, 116)))
            {
                g.DrawRectangle(border, 0, 0, Math.Max(0, window.Right - window.Left - 1), Math.Max(0, window.Bottom - window.Top - 1));
                Rectangle strip = Strip;
                if (strip.IsEmpty) return;
                using (Brush background = new SolidBrush(owner.BackColor)) g.FillRectangle(background, strip);
                // The thumb is drawn inset by 1 pixel horizontally and 2 vertically, and skipped
                // if nothing remains.
                Rectangle thumb = Thumb(strip); thumb.Inflate(-1, -2);
                if (thumb.Width > 0 && thumb.Height > 0)
                    using (Brush brush = new SolidBrush(owner.BackColor.GetBrightness() > .5f
                        ? Color.FromArgb(104, 154, 175) : Color.FromArgb(62, 153, 179))) g.FillRectangle(brush, thumb);
            }
        }

        /// <summary>
        /// Renders rows, hover highlight and frame into the bitmap and copies it to the window in
        /// one blit. supplied is a DC from WM_PRINT or WM_PRINTCLIENT; clientOnly shifts the image
        /// by the client offset so the client origin lands at the DC origin.
        /// </summary>
        private void PaintBuffered(IntPtr supplied, bool clientOnly = false)
        {
            if (painting) return;
            painting = true;
            try
            {
                Rect window, client; Pt origin = new Pt();
                GetWindowRect(Handle, out window); GetClientRect(Handle, out client); ClientToScreen(Handle, ref origin);
                // Keeps the top valid when Items or the window size changed after it was set.
                bufferedTop = Math.Max(0, Math.Min(Maximum, bufferedTop));
                var size = new Size(Math.Max(1, window.Right - window.Left), Math.Max(1, window.Bottom - window.Top));
                if (buffer == null || buffer.Size != size)
                {
                    DisposeBuffer(); buffer = new Bitmap(size.Width, size.Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                }
                int x = origin.X - window.Left; int y = origin.Y - window.Top;
                bool light = owner.BackColor.GetBrightness() > .5f;
                using (Graphics g = Graphics.FromImage(buffer))
                {
                    g.Clear(owner.BackColor);
                    // Rows are clipped to the client area so a partly shown last row cannot spill
                    // onto the frame; the clip is restored before DrawFrame.
                    var state = g.Save(); g.SetClip(new Rectangle(x, y, client.Right, client.Bottom));
                    for (int i = bufferedTop; i < owner.Items.Count; i++)
                    {
                        // Example: ItemHeight 20 and bufferedTop 5 put item 7 at y + 40.
                        var row = new Rectangle(x, y + (i - bufferedTop) * owner.ItemHeight, client.Right, owner.ItemHeight);
                        if (row.Top >= y + client.Bottom) break;
                        if (i == hoverIndex)
                            using (Brush fill = new SolidBrush(light ? Color.FromArgb(221, 239, 247) : Color.FromArgb(16, 67, 87))) g.FillRectangle(fill, row);
                        // Text is inset 6 pixels on each side; NoPrefix shows ampersands literally
                        // and PreserveGraphicsClipping keeps the client clip.
                        row.X += 6; row.Width = Math.Max(1, row.Width - 12);
                        TextRenderer.DrawText(g, owner.GetItemText(owner.Items[i]), owner.Font, row, owner.ForeColor,
                            TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter
                            | TextFormatFlags.NoPrefix | TextFormatFlags.PreserveGraphicsClipping);
                    }
                    g.Restore(state); DrawFrame(g);
                }
                // A dark popup must never show a bright border or scrollbar pixel;
                // such frames are counted so tests can observe them.
                if (!light && buffer.Width > 5 && buffer.Height > 8)
                {
                    Color sample = buffer.GetPixel(buffer.Width - 3, 5);
                    if (sample.GetBrightness() > .8f) InvalidBufferedBackgroundFrames++;
                }
                IntPtr dc = supplied == IntPtr.Zero ? GetWindowDC(Handle) : supplied;
                try
                {
                    if (dc != IntPtr.Zero)
                    {
                        using (Graphics screen = Graphics.FromHdc(dc))
                        {
                            screen.DrawImageUnscaled(buffer, clientOnly ? -x : 0, clientOnly ? -y : 0);
                            // Counted only when a DC was available and the image was drawn.
                            BufferedFrames++;
                        }
                    }
                }
                finally { if (supplied == IntPtr.Zero && dc != IntPtr.Zero) ReleaseDC(Handle, dc); }
            }
            finally { painting = false; }
        }

        /// <summary>
        /// Clamps the request to 0..Maximum and stores it as the single pending target; only the
        /// first request posts CommitViewport, and if posting fails the scroll commits at once.
        /// </summary>
        private void ScrollTo(int top)
        {
            queuedTop = Math.Max(0, Math.Min(Maximum, top));
            if (!viewportPosted)
            {
                // Additional wheel or thumb messages collapse to this final desired
                // top index, preventing stale downward/upward scroll transactions.
                viewportPosted = PostMessage(Handle, CommitViewport, IntPtr.Zero, IntPtr.Zero);
                if (!viewportPosted) CommitScroll();
            }
        }

        private void CommitScroll()
        {
            // The pending target is taken and cleared first, so an early return leaves nothing
            // stale; no target, an unchanged top or a hidden list does nothing.
            int top = queuedTop; queuedTop = -1; viewportPosted = false;
            if (top < 0 || top == TopIndex || !IsWindowVisible(Handle)) return;
            // Buffered lists only move bufferedTop and invalidate (RDW_INVALIDATE); the next
            // WM_PAINT draws the new rows.
            if (BufferedViewport)
            {
                bufferedTop = top;
                ScrollCommits++; GuardedScrollCommits++;
                RedrawWindow(Handle, IntPtr.Zero, IntPtr.Zero, 0x0001);
                return;
            }
            // WM_SETREDRAW is off around LB_SETTOPINDEX and turned back on in finally, even if the
            // write throws.
            SendMessage(Handle, 0x000B, IntPtr.Zero, IntPtr.Zero);
            try { SendMessage(Handle, 0x0197, new IntPtr(top), IntPtr.Zero); ScrollCommits++; GuardedScrollCommits++; NativeViewportWrites++; }
            finally { SendMessage(Handle, 0x000B, new IntPtr(1), IntPtr.Zero); }
            // The frame and thumb are redrawn at once, then RDW_INVALIDATE with RDW_FRAME repaints
            // client and non-client areas.
            PaintFrame(IntPtr.Zero);
            RedrawWindow(Handle, IntPtr.Zero, IntPtr.Zero, 0x0401);
        }

        /// <summary>
        /// Unpacks signed 16-bit x and y from an lParam; screen says whether they are already
        /// screen coordinates or list client coordinates. The result is relative to the window's
        /// top-left, the space Strip and Thumb use.
        /// </summary>
        private Point WindowPoint(IntPtr packed, bool screen)
        {
            long value = packed.ToInt64();
            Pt p = new Pt { X = unchecked((short)value), Y = unchecked((short)(value >> 16)) };
            Rect window; GetWindowRect(Handle, out window);
            if (!screen) ClientToScreen(Handle, ref p);
            return new Point(p.X - window.Left, p.Y - window.Top);
        }

        /// <summary>
        /// For a left press or double-click on the editable combo's selector button, closes the
        /// popup through ClosePopupFromArrow and reports the message handled; anything else returns
        /// false.
        /// </summary>
        private bool CloseArrowAtScreen(Point screen, int message)
        {
            switch (message)
            {
                case 0x201: case 0x203:
                    // Only a press on the editable combo's selector button closes the popup.
                    var editable = owner as StationEditableComboBox;
                    if (editable == null || !editable.SelectorButtonBounds.Contains(editable.PointToClient(screen)))
                        return false;
                    editable.ClosePopupFromArrow();
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Handles messages that arrived at another window (message.HWnd) and returns true when it
        /// consumed them. While a buffered list is open, key-downs go to HandlePopupKey, and mouse
        /// messages outside a drag either close the popup from the selector button or are resent to
        /// the list.
        /// </summary>
        internal bool ForwardDrag(ref Message message)
        {
            if (BufferedViewport && (message.Msg == 0x100 || message.Msg == 0x200 || message.Msg == 0x201 || message.Msg == 0x202) && owner.DroppedDown)
            {
                if (message.Msg == 0x100 && HandlePopupKey((Keys)message.WParam.ToInt32())) return true;
                if (!dragging && (message.Msg == 0x200 || message.Msg == 0x201 || message.Msg == 0x202))
                {
                    long p = message.LParam.ToInt64();
                    Pt screen = new Pt { X = unchecked((short)p), Y = unchecked((short)(p >> 16)) };
                    // The point is relative to the receiving window, so it is lifted to screen
                    // space before comparing with the list's window rectangle.
                    ClientToScreen(message.HWnd, ref screen);
                    if (CloseArrowAtScreen(new Point(screen.X, screen.Y), message.Msg)) return true;
                    Rect window; GetWindowRect(Handle, out window);
                    if (screen.X >= window.Left && screen.X < window.Right && screen.Y >= window.Top && screen.Y < window.Bottom)
                    {
                        ScreenToClient(Handle, ref screen);
                        // Repacks list client coordinates as low word x, high word y, the layout
                        // mouse messages use.
                        SendMessage(Handle, message.Msg, message.WParam, new IntPtr((screen.Y << 16) | (screen.X & 0xFFFF)));
                        return true;
                    }
                }
            }
            // During a thumb drag, moves and releases become non-client move and release messages
            // on the list with HTVSCROLL and screen coordinates, which WndProc's drag branches
            // handle.
            if (!dragging || (message.Msg != 0x200 && message.Msg != 0x202)) return false;
            long packed = message.LParam.ToInt64();
            Pt point = new Pt { X = unchecked((short)packed), Y = unchecked((short)(packed >> 16)) };
            ClientToScreen(message.HWnd, ref point);
            SendMessage(Handle, message.Msg == 0x200 ? 0x00A0 : 0x00A2, new IntPtr(7),
                new IntPtr((point.Y << 16) | (point.X & 0xFFFF)));
            return true;
        }

        private void Choose(int index)
        {
            // Out-of-range indexes, including -1 for no hover, are ignored; the dropdown closes
            // before the selection changes, then focus returns to the combo.
            if (index < 0 || index >= owner.Items.Count) return;
            owner.DroppedDown = false; owner.SelectedIndex = index; owner.Focus();
        }

        private bool HandlePopupKey(Keys key)
        {
            // Escape closes without choosing and Enter chooses the hovered row; keys other than
            // these and the navigation keys return false so default handling runs.
            if (key == Keys.Escape) { owner.DroppedDown = false; return true; }
            if (key == Keys.Return) { Choose(hoverIndex); return true; }
            if (key != Keys.Up && key != Keys.Down && key != Keys.PageUp && key != Keys.PageDown && key != Keys.Home && key != Keys.End) return false;
            // With no hover, the move starts from the selection, or row 0 when nothing is
            // selected.
            int current = hoverIndex < 0 ? Math.Max(0, owner.SelectedIndex) : hoverIndex;
            int next = key == Keys.Home ? 0 : key == Keys.End ? owner.Items.Count - 1 :
                current + (key == Keys.Down ? 1 : key == Keys.Up ? -1 : key == Keys.PageUp ? -VisibleRows : VisibleRows);
            // Clamped to the item range: hover 5 with 10 visible rows and PageDown gives 15, which
            // a 12-item list cuts to 11.
            hoverIndex = Math.Max(0, Math.Min(owner.Items.Count - 1, next));
            // Scrolls just enough to show the hover: hover 15 with top 0 and 10 rows scrolls to 6.
            if (hoverIndex < bufferedTop) ScrollTo(hoverIndex);
            else if (hoverIndex >= bufferedTop + VisibleRows) ScrollTo(hoverIndex - VisibleRows + 1);
            RedrawWindow(Handle, IntPtr.Zero, IntPtr.Zero, 0x0001);
            return true;
        }

        protected override void WndProc(ref Message m)
        {
            // Resets the buffered list to row 0 and re-enables top-index writes; if the list is
            // already hidden, openingViewport stays set until the next Attach.
            if (m.Msg == CompleteOpen)
            {
                if (BufferedViewport && IsWindowVisible(Handle))
                {
                    bufferedTop = 0; openingViewport = false;
                    RedrawWindow(Handle, IntPtr.Zero, IntPtr.Zero, 0x0001);
                }
                m.Result = IntPtr.Zero; return;
            }
            if (BufferedViewport && IsWindowVisible(Handle) && (m.Msg == 0x201 || m.Msg == 0x203))
            {
                long event_point = m.LParam.ToInt64();
                Pt screen = new Pt { X = unchecked((short)event_point), Y = unchecked((short)(event_point >> 16)) };
                ClientToScreen(Handle, ref screen);
                if (CloseArrowAtScreen(new Point(screen.X, screen.Y), m.Msg)) { m.Result = IntPtr.Zero; return; }
            }
            if (m.Msg == CommitViewport) { CommitScroll(); m.Result = IntPtr.Zero; return; }
            // WM_SHOWWINDOW with wParam 0 means hiding: the pending scroll is dropped and the
            // bitmap freed.
            if (m.Msg == 0x0018 && m.WParam == IntPtr.Zero) { queuedTop = -1; viewportPosted = false; DisposeBuffer(); }
            if (BufferedViewport && IsWindowVisible(Handle))
            {
                // LB_GETTOPINDEX answers with bufferedTop, and LB_SETTOPINDEX below moves it
                // clamped to 0..Maximum without reaching the native list.
                if (m.Msg == 0x18E) { m.Result = new IntPtr(bufferedTop); return; }
                if (m.Msg == 0x197)
                {
                    if (openingViewport) { m.Result = IntPtr.Zero; return; }
                    bufferedTop = Math.Max(0, Math.Min(Maximum, m.WParam.ToInt32()));
                    RedrawWindow(Handle, IntPtr.Zero, IntPtr.Zero, 0x0001); m.Result = IntPtr.Zero; return;
                }
                // The paint goes through a window DC without BeginPaint, so ValidateRect clears
                // the update region to stop WM_PAINT repeating.
                if (m.Msg == 0x000F) { PaintBuffered(IntPtr.Zero); Paints++; ValidateRect(Handle, IntPtr.Zero); m.Result = IntPtr.Zero; return; }
                // WM_PRINT and WM_PRINTCLIENT draw into the DC in wParam; only WM_PRINTCLIENT gets
                // the client offset.
                if (m.Msg == 0x0317 || m.Msg == 0x0318) { PaintBuffered(m.WParam, m.Msg == 0x0318); m.Result = IntPtr.Zero; return; }
                // WM_ERASEBKGND reports done, since the bitmap covers every pixel.
                if (m.Msg == 0x0014) { m.Result = new IntPtr(1); return; }
                // Non-client paint and activation only invalidate, because the frame is part of
                // the image drawn in WM_PAINT; WM_NCACTIVATE returns 1 to let the change proceed.
                if (m.Msg == 0x0085 || m.Msg == 0x0086)
                {
                    RedrawWindow(Handle, IntPtr.Zero, IntPtr.Zero, 0x0001);
                    m.Result = m.Msg == 0x0086 ? new IntPtr(1) : IntPtr.Zero;
                    return;
                }
                if (m.Msg == 0x0100 && HandlePopupKey((Keys)m.WParam.ToInt32())) { m.Result = IntPtr.Zero; return; }
            }
            // A click or key press first commits any pending scroll.
            if (m.Msg == 0x201 || m.Msg == 0x100)
                if (queuedTop >= 0) CommitScroll();
            if (m.Msg == 0x020A)
            {
                if (BufferedViewport && !IsWindowVisible(Handle)) { base.WndProc(ref m); return; }
                // The signed high word of wParam is the delta; each 120 is a notch. Example: 60
                // then 60 gives one notch up; -240 gives -2, scrolling down.
                wheelRemainder += (short)(m.WParam.ToInt64() >> 16);
                int clicks = wheelRemainder / 120; wheelRemainder %= 120;
                // Lines per notch are capped at one page; a negative setting scrolls a page per
                // notch and 0 disables wheel scrolling.
                int lines = SystemInformation.MouseWheelScrollLines;
                if (clicks != 0 && lines != 0)
                    ScrollTo((queuedTop >= 0 ? queuedTop : TopIndex) - clicks * (lines < 0 ? VisibleRows : Math.Min(VisibleRows, lines)));
                m.Result = IntPtr.Zero; return;
            }
            if (m.Msg == 0x0085 || m.Msg == 0x0086)
            {
                // Native lists get only the themed frame; the native non-client painting is not
                // run.
                PaintFrame(IntPtr.Zero);
                m.Result = m.Msg == 0x0086 ? new IntPtr(1) : IntPtr.Zero;
                return;
            }
            // WM_NCHITTEST over the strip answers HTVSCROLL so presses there arrive as non-client
            // button messages.
            if (m.Msg == 0x0084 && Strip.Contains(WindowPoint(m.LParam, true))) { m.Result = new IntPtr(7); return; }
            if (m.Msg == 0x00A1 || m.Msg == 0x0201)
            {
                // A press on the thumb starts a drag; elsewhere in the strip it pages by
                // VisibleRows toward the press.
                if (Strip.Contains(WindowPoint(m.LParam, m.Msg == 0x00A1)))
                {
                    Point p = WindowPoint(m.LParam, m.Msg == 0x00A1);
                    Rectangle thumb = Thumb(Strip);
                    // Capture is taken only when no window holds it.
                    if (thumb.Contains(p)) { dragOffset = p.Y - thumb.Top; dragging = true; acquiredCapture = GetCapture() == IntPtr.Zero; if (acquiredCapture) SetCapture(Handle); }
                    else ScrollTo(TopIndex + (p.Y < thumb.Top ? -VisibleRows : VisibleRows));
                    m.Result = IntPtr.Zero; return;
                }
            }
            if (dragging && (m.Msg == 0x0200 || m.Msg == 0x00A0))
            {
                Point p = WindowPoint(m.LParam, m.Msg == 0x00A0);
                Rectangle strip = Strip, thumb = Thumb(strip);
                // Maps the thumb top back onto 0..Maximum: 75 pixels down, Maximum 30, strip 200
                // and thumb 50 give 75*30/150 = 15.
                ScrollTo((int)Math.Round((p.Y - dragOffset - strip.Top) * Maximum / (double)Math.Max(1, strip.Height - thumb.Height)));
                m.Result = IntPtr.Zero; return;
            }
            if (dragging && (m.Msg == 0x0202 || m.Msg == 0x00A2)) { dragging = false; if (acquiredCapture) ReleaseCapture(); acquiredCapture = false; m.Result = IntPtr.Zero; return; }
            // WM_CAPTURECHANGED ends a drag without calling ReleaseCapture.
            if (m.Msg == 0x0215) dragging = false;
            // Buffered hit test: row is bufferedTop plus y / ItemHeight, capped at the last item,
            // or -1 outside the client area. Example: ItemHeight 20, top 3, y 45 gives row 5. Only
            // a hover change invalidates.
            if (BufferedViewport && IsWindowVisible(Handle) && (m.Msg == 0x200 || m.Msg == 0x201 || m.Msg == 0x202))
            {
                Rect client; GetClientRect(Handle, out client);
                long p = m.LParam.ToInt64();
                int x = unchecked((short)p), y = unchecked((short)(p >> 16));
                int row = x >= 0 && x < client.Right && y >= 0 && y < client.Bottom
                    ? Math.Min(owner.Items.Count - 1, bufferedTop + y / Math.Max(1, owner.ItemHeight)) : -1;
                if (row != hoverIndex) { hoverIndex = row; RedrawWindow(Handle, IntPtr.Zero, IntPtr.Zero, 0x0001); }
                if (m.Msg == 0x201) pressedIndex = row;
                if (m.Msg == 0x202) { int pressed = pressedIndex; pressedIndex = -1; if (row >= 0 && row == pressed) Choose(row); }
                m.Result = IntPtr.Zero; return;
            }
            // Native lists erase with the owner's BackColor instead of the default brush.
            if (m.Msg == 0x0014 && m.WParam != IntPtr.Zero)
            {
                using (Graphics g = Graphics.FromHdc(m.WParam)) g.Clear(owner.BackColor);
                m.Result = new IntPtr(1); return;
            }
            base.WndProc(ref m);
            // The themed frame is drawn over native painting, and onto the WM_PRINT DC when
            // PRF_NONCLIENT is requested.
            if (m.Msg == 0x000F) { Paints++; PaintFrame(IntPtr.Zero); }
            if (m.Msg == 0x0317 && (m.LParam.ToInt64() & 2) != 0) PaintFrame(m.WParam);
        }

        /// <summary>
        /// Sequential int layouts matching Win32 POINT and RECT for the interop calls.
        /// </summary>
        private struct Pt { public int X, Y; } private struct Rect { public int Left, Top, Right, Bottom; }
    }

    /// Counts paint messages on a control's window or on its child edit window.
    internal sealed class StationPaintProbe : NativeWindow, IDisposable
    {
        /// <summary>
        /// WM_PAINT messages seen since the handle was assigned.
        /// </summary>
        internal int PaintCount;
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr GetWindow(IntPtr window, uint command);

        internal StationPaintProbe(Control owner, bool edit)
        {
            // With edit set, subclasses the control's first child window (GW_CHILD), otherwise the
            // control's own window.
            AssignHandle(edit ? GetWindow(owner.Handle, 5) : owner.Handle);
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == 0x000F) PaintCount++;
            base.WndProc(ref m);
        }

        /// <summary>
        /// Dispose only detaches; the window keeps running.
        /// </summary>
        public void Dispose() { ReleaseHandle(); }
    }

    /// Recovers navigation when a native combo's list or internal edit HWND has
    /// focus. Its edit-control IME procedure can reduce VK_Q/VK_E to ProcessKey.
    internal sealed class StationNavigationFilter : IMessageFilter
    {
        private readonly Form owner;
        /// <summary>
        /// Navigation callback; its result decides whether the key is consumed.
        /// </summary>
        private readonly Func<Keys, bool> navigate;
        /// <summary>
        /// Recovers the key behind VK_PROCESSKEY; the default asks IMM for the message's window,
        /// and a caller may pass its own.
        /// </summary>
        private readonly Func<IntPtr, Keys> originalImeKey;
        [System.Runtime.InteropServices.DllImport("imm32.dll")]
        private static extern uint ImmGetVirtualKey(IntPtr h);

        internal StationNavigationFilter(Form form, Func<Keys, bool> action, Func<IntPtr, Keys> imeKey = null)
        {
            owner = form; navigate = action;
            originalImeKey = imeKey ?? delegate (IntPtr h) { return (Keys)ImmGetVirtualKey(h); };
        }

        /// <summary>
        /// Walks from the control up through its parents; a writable text box, editable combo or
        /// grid cell in edit mode anywhere on the way counts as editing, so Q and E stay ordinary
        /// input.
        /// </summary>
        internal static bool Editing(Control control)
        {
            for (; control != null; control = control.Parent)
            {
                if (control is TextBoxBase && !((TextBoxBase)control).ReadOnly) return true;
                if (control is ComboBox && ((ComboBox)control).DropDownStyle != ComboBoxStyle.DropDownList) return true;
                if (control is DataGridView && ((DataGridView)control).IsCurrentCellInEditMode) return true;
            }
            return false;
        }

        public bool PreFilterMessage(ref Message message)
        {
            // Only WM_KEYDOWN and WM_IME_KEYDOWN while the form holds focus; Q or E without Ctrl
            // or Alt then go to the callback, and true removes the message.
            if ((message.Msg != 0x0100 && message.Msg != 0x0290) || owner.IsDisposed || !owner.ContainsFocus) return false;
            Keys key = (Keys)message.WParam.ToInt32();
            if (key == Keys.ProcessKey) key = originalImeKey(message.HWnd);
            if ((key != Keys.Q && key != Keys.E) || (Control.ModifierKeys & (Keys.Control | Keys.Alt)) != 0) return false;
            // FromChildHandle maps a native combo's inner list or edit HWND to the combo control.
            Control control = Control.FromChildHandle(message.HWnd);
            if (control == null || control.FindForm() != owner || Editing(control)) return false;
            return navigate(key);
        }
    }
}
