/*
 * This part of the main window gets content pages ready for display, routes global keyboard
 * shortcuts and styles the navigation and tab controls. PreparePageForDisplay sizes a page to the
 * content area, scales its fonts and fits its text. It caches the result per page and size, so
 * repeat visits at the same size cost nothing. HandleGlobalShortcut lets modal states (monitor
 * entry, full-screen monitoring, the startup animation) swallow keys before page, tab and Ctrl
 * shortcuts are tried. The internal self-test methods drive these paths and pump the message loop
 * so queued navigation runs. The smooth-UI helpers ease button colours on a shared 15 ms timer.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Diagnostics;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using System.Runtime.InteropServices;
using System.Reflection;

namespace WaterRocketGroundStation
{
    public partial class MainFormV2 : StationForm
    {
        /// <summary>
        /// Prepares a page at the current content size: creates missing handles, scales fonts, fits
        /// button and label text and aligns button groups. Pass controlsPrepared = true to skip the
        /// handle and font steps.
        /// </summary>
        private void PreparePageForDisplay(Panel page, bool controlsPrepared = false)
        {
            using (StationDiagnostics.Measure("切页/主题字号与布局", 0))
            {
                // The size is clamped to at least 640x480, so a 500x700 content area prepares the
                // page at 640x700.
                Size size = new Size(Math.Max(640, content.ClientSize.Width), Math.Max(480, content.ClientSize.Height));
                Size prepared;
                // A page already prepared at exactly this size is returned early, so repeat
                // navigation skips all fitting work.
                if (preparedPageSizes.TryGetValue(page, out prepared) && prepared == size)
                {
                    return;
                }
                // When this environment variable names a file, start and end lines with elapsed
                // milliseconds are appended to it; write errors are ignored.
                string diagnostics = Environment.GetEnvironmentVariable("GROUNDSTATION_PAGE_PERF_REPORT");
                Stopwatch pageTimer = Stopwatch.StartNew();
                if (!string.IsNullOrEmpty(diagnostics))
                {
                    try { File.AppendAllText(diagnostics, "prepare-start " + pages.First(pair => pair.Value == page).Key + Environment.NewLine); } catch { }
                }
                // Layout is suspended while bounds and fonts change, then resumed with a forced
                // layout pass before text fitting, so fitting sees the final control sizes.
                page.SuspendLayout();
                try
                {
                    page.Bounds = new Rectangle(Point.Empty, size);
                    // Handles are forced only once the form has its own handle and is visible or
                    // in startup preparation; reading Handle creates a control's handle if it has
                    // none.
                    if (!controlsPrepared && IsHandleCreated && (Visible || startupPreparing))
                    {
                        foreach (Control control in AllControls(page))
                        {
                            if (!control.IsDisposed && !control.IsHandleCreated) { IntPtr ignored = control.Handle; }
                        }
                    }
                    if (!controlsPrepared)
                    {
                        PreparePageTypography(page);
                    }
                }
                finally { page.ResumeLayout(true); }
                foreach (Button button in AllControls(page).OfType<Button>()) { FitButtonText(button); }
                // Only fixed-size labels are fitted; auto-size labels already size themselves to
                // their text.
                foreach (Label label in AllControls(page).OfType<Label>().Where(label => !label.AutoSize)) { FitTextToBounds(label, 8f, 4, 2); }
                AlignButtonGroups(page);
                // The size is recorded only after the full pass, so a pass that throws is redone
                // on the next call.
                preparedPageSizes[page] = size;
                smoothLaidOutPages.Add(page);
                pageTypographyPasses++;
                RememberPreparedContainerLayouts(page);
                if (!string.IsNullOrEmpty(diagnostics))
                {
                    try { File.AppendAllText(diagnostics, "prepare-end " + pageTimer.ElapsedMilliseconds + " ms" + Environment.NewLine); } catch { }
                }
            }
        }
        /// <summary>
        /// Fonts are scaled from the base sizes that CaptureBaseFonts records, not from the current
        /// size, so repeated passes never compound the scale.
        /// </summary>
        private void PreparePageTypography(Panel page)
        {
            CaptureBaseFonts(page);
            // A client area of at least 1500x860 gets scale 1.0, or 1.04 when it is also at least
            // 2200 wide; anything smaller gets 0.96. For example, 1920x1080 gives 1.0 and 1366x768
            // gives 0.96.
            float preparedScale = ClientSize.Width >= 1500 && ClientSize.Height >= 860 ? (ClientSize.Width >= 2200 ? 1.04f : 1.0f) : 0.96f;
            foreach (Control control in AllControls(page))
            {
                float baseSize;
                // A control is given a new font only when its size is off by more than 0.2 pt.
                // This avoids rebuilding fonts that already match.
                if (!control.IsDisposed && baseFontSizes.TryGetValue(control, out baseSize) && Math.Abs(control.Font.Size - baseSize * preparedScale) > 0.2f)
                {
                    control.Font = new Font(control.Font.FontFamily, baseSize * preparedScale, control.Font.Style);
                }
            }
        }
        /// <summary>
        /// The page switch is posted to the message loop. It is dropped if the form is closing or
        /// if pageRequestGeneration has changed since it was queued, so only the newest request
        /// runs.
        /// </summary>
        private void QueuePageRequest(string name, int generation)
        {
            BeginInvoke(new MethodInvoker(delegate
            {
                if (!formClosing && generation == pageRequestGeneration) { ShowPage(name, false); }
            }));
        }
        /// <summary>
        /// Returns a bitmap the size of the content area with the page drawn at its own offset, or
        /// null when the page can't be captured. The caller owns the returned bitmap.
        /// </summary>
        private Bitmap CapturePageFrame(Panel page)
        {
            if (page == null || page.IsDisposed || page.Width < 2 || page.Height < 2) { return null; }
            Bitmap framed = null;
            try
            {
                Bitmap page_capture = CaptureControlFrame(page);
                if (page_capture == null) { return null; }
                // When the capture already fills the content area from the origin, it is returned
                // as is, with no second bitmap.
                if (page_capture.Size == content.ClientSize && page.Location == Point.Empty) { return page_capture; }
                // The raw capture is disposed after it is composited onto a content-sized frame
                // cleared to the content background.
                using (page_capture)
                using (Graphics graphics = Graphics.FromImage(framed = new Bitmap(content.ClientSize.Width, content.ClientSize.Height)))
                {
                    graphics.Clear(content.BackColor);
                    graphics.DrawImageUnscaled(page_capture, page.Left, page.Top);
                }
                return framed;
            }
            catch (ArgumentException) { if (framed != null) { framed.Dispose(); } return null; }
            catch (ExternalException) { if (framed != null) { framed.Dispose(); } return null; }
            catch (OutOfMemoryException) { if (framed != null) { framed.Dispose(); } return null; }
            catch (InvalidOperationException) { if (framed != null) { framed.Dispose(); } return null; }
        }

        /// <summary>
        /// Returns true when the system query fails; otherwise returns the flag it reports.
        /// </summary>
        private static bool ClientAreaAnimationsEnabled()
        {
            bool enabled;
            return !SystemParametersInfo(0x1042, 0, out enabled, 0) || enabled;
        }
        /// <summary>
        /// Checks run in order of priority. Monitor entry, full-screen monitoring and the startup
        /// animation each consume keys before any navigation or command shortcut is seen.
        /// </summary>
        private void HandleGlobalShortcut(object sender, KeyEventArgs e)
        {
            // While monitor entry is in progress, every key is suppressed and Escape cancels the
            // entry.
            if (monitorHandoff != null && monitorHandoffEntering)
            {
                if (e.KeyCode == Keys.Escape) { CancelMonitorEntry(); }
                e.Handled = e.SuppressKeyPress = true;
                return;
            }
            if (monitorFullScreen)
            {
                if (e.KeyCode == Keys.Escape) { ExitMonitoringMode(sender, EventArgs.Empty); e.Handled = e.SuppressKeyPress = true; return; }
                // In full-screen monitoring, only Ctrl+R, Ctrl+Shift+R and Ctrl+S without Shift
                // fall through to the recording and save handlers below, and only when Alt is not
                // held. Escape leaves the mode and every other key is swallowed.
                bool audio = e.Control && !e.Alt && (e.KeyCode == Keys.R || (!e.Shift && e.KeyCode == Keys.S));
                if (!audio)
                {
                    e.Handled = e.SuppressKeyPress = true;
                    return;
                }
            }
            // Until the startup animation has revealed the window, Enter or Escape skips it and
            // all other keys are swallowed.
            if (startupAnimation != null && !startupRevealed)
            {
                if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Escape) { startupAnimation.Skip(); }
                e.Handled = e.SuppressKeyPress = true;
                return;
            }
            // The index comes from the digit key: Alt+1 maps to index 1, Alt+9 to index 9 and
            // Alt+0 to index 0, on the top row or the number pad.
            string[] shortcutPages = new string[]
            {
                "地面站介绍", "飞控状态", "数据波形", "视频跟踪", "数据分析", "神经网络训练", "虚拟仿真", "飞行路径", "串口通讯", "程序设置"
            };
            int shortcutIndex = -1;
            if (e.Alt && e.KeyCode >= Keys.D0 && e.KeyCode <= Keys.D9)
            {
                shortcutIndex = e.KeyCode == Keys.D0 ? 0 : (int)e.KeyCode - (int)Keys.D0;
            }
            else if (e.Alt && e.KeyCode >= Keys.NumPad0 && e.KeyCode <= Keys.NumPad9)
            {
                shortcutIndex = e.KeyCode == Keys.NumPad0 ? 0 : (int)e.KeyCode - (int)Keys.NumPad0;
            }
            if (shortcutIndex >= 0 && shortcutIndex < shortcutPages.Length)
            {
                string destination = shortcutPages[shortcutIndex];
                // This is computed before RequestPageNavigation can change navigation state. It is
                // true only when the target is already current, visible and no navigation is being
                // prepared or dispatched.
                bool alreadyRequested = destination == currentPageName && pages.ContainsKey(destination) && pages[destination].Visible && !navigationPreparing && !navigationDispatchQueued;
                RequestPageNavigation(destination);
                if (alreadyRequested) { RecordAchievement("navigation"); }
                else { achievementNavigationTarget = destination; achievementNavigationGeneration = navigationSelectionGeneration; achievementNavigationTicket = AchievementTicket(); }
                e.Handled = e.SuppressKeyPress = true;
                return;
            }
            // Q and E switch tabs only without Ctrl or Alt, and only when
            // StationNavigationFilter.Editing does not report the active control.
            if (!e.Control && !e.Alt && !StationNavigationFilter.Editing(ActiveControl))
            {
                if (e.KeyCode == Keys.Q || e.KeyCode == Keys.E)
                {
                    Control root = pages.ContainsKey(currentPageName) ? pages[currentPageName] : this;
                    // The largest visible TabControl with more than one tab on the current page is
                    // chosen, or the form when the current page isn't in pages.
                    TabControl tabs = AllControls(root).OfType<TabControl>()
                        .Where(x => x.Visible && x.TabCount > 1)
                        .OrderByDescending(x => x.Width * x.Height).FirstOrDefault();
                    if (tabs != null)
                    {
                        int direction = e.KeyCode == Keys.E ? 1 : -1;
                        // The index wraps in both directions. With 3 tabs at index 0, Q gives (0 -
                        // 1 + 3) % 3 = 2.
                        tabs.SelectedIndex = (tabs.SelectedIndex + direction + tabs.TabCount) % tabs.TabCount;
                        RecordAchievement("tabs");
                        e.Handled = e.SuppressKeyPress = true; return;
                    }
                }
            }
            if (e.Control && e.KeyCode == Keys.G)
            {
                // Each Ctrl command calls EnsurePage for a page before invoking its handler: 串口通讯
                // for the board GET command, 数据波形 for save, load and recording.
                EnsurePage("串口通讯");
                SendBoardCommand("GET");
                e.Handled = e.SuppressKeyPress = true; return;
            }
            // Ctrl+Shift+S is excluded here and is not handled by any branch.
            if (e.Control && !e.Shift && e.KeyCode == Keys.S)
            {
                EnsurePage("数据波形");
                SaveCurrentTee(null, EventArgs.Empty);
                e.Handled = e.SuppressKeyPress = true; return;
            }
            if (e.Control && e.KeyCode == Keys.O)
            {
                EnsurePage("数据波形");
                LoadTee(null, EventArgs.Empty);
                e.Handled = e.SuppressKeyPress = true; return;
            }
            if (e.Control && e.KeyCode == Keys.R)
            {
                EnsurePage("数据波形");
                // Shift chooses CSV recording; plain Ctrl+R toggles live wave plotting.
                if (e.Shift) { ToggleCsvRecording(csvRecordButton, EventArgs.Empty); }
                else { ToggleLiveWavePlotting(liveWaveButton, EventArgs.Empty); }
                e.Handled = e.SuppressKeyPress = true; return;
            }
            // Ctrl+F and F5 act only while the 串口通讯 page is current.
            if (string.Equals(currentPageName, "串口通讯", StringComparison.Ordinal) && e.Control && e.KeyCode == Keys.F)
            {
                communicationLogSearch.Focus();
                communicationLogSearch.SelectAll();
                e.Handled = e.SuppressKeyPress = true;
                return;
            }
            if (string.Equals(currentPageName, "串口通讯", StringComparison.Ordinal) && e.KeyCode == Keys.F5)
            {
                RefreshPorts(null, EventArgs.Empty);
                e.Handled = e.SuppressKeyPress = true;
            }
        }
        /// <summary>
        /// Pumps the message loop every 10 ms so posted navigation runs. It stops once no dispatch,
        /// preparation or pending commit remains, or after 3 s, and always runs at least one pass.
        /// </summary>
        private void WaitNavigationForSelfTest()
        {
            Stopwatch timer = Stopwatch.StartNew();
            do
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(10);
                if (!navigationDispatchQueued && !navigationPreparing && navigationPendingCommits <= 0) { break; }
            } while (timer.ElapsedMilliseconds < 3000);
        }
        internal bool ShortcutSelfTest()
        {
            // Reading Handle creates the window handle, which BeginInvoke needs for navigation
            // posted during the test.
            IntPtr force_handle = Handle;
            // Back (8), ShiftKey (16) and Space (32) combine to 56, the key code of D8. With Alt
            // this acts as Alt+8, which should reach 串口通讯 at index 8.
            KeyEventArgs serial = new KeyEventArgs(Keys.Back | Keys.ShiftKey | Keys.Space | Keys.Alt);
            HandleGlobalShortcut(this, serial);
            WaitNavigationForSelfTest();
            bool serialOk = string.Equals(currentPageName, "串口通讯", StringComparison.Ordinal) && serial.Handled;
            bool ok = true;
            foreach (Keys key in new Keys[] { Keys.D9, Keys.NumPad9 })
            {
                KeyEventArgs endShortcut = new KeyEventArgs(Keys.Alt | key);
                HandleGlobalShortcut(this, endShortcut);
                WaitNavigationForSelfTest();
                ok &= endShortcut.Handled && currentPageName == "程序设置";
            }
            foreach (Keys key in new Keys[] { Keys.D0, Keys.NumPad0 })
            {
                KeyEventArgs homeShortcut = new KeyEventArgs(Keys.Alt | key);
                HandleGlobalShortcut(this, homeShortcut);
                WaitNavigationForSelfTest();
                ok &= homeShortcut.Handled && currentPageName == "地面站介绍";
            }
            // F1 without Alt must go unhandled and leave the page unchanged. The test also
            // requires the 地面站介绍 page to exist with controls.
            ShowPage("串口通讯", false);
            KeyEventArgs nonAlt = new KeyEventArgs(Keys.F1);
            HandleGlobalShortcut(this, nonAlt);
            return serialOk && ok && !nonAlt.Handled && string.Equals(currentPageName, "串口通讯", StringComparison.Ordinal) && pages.ContainsKey("地面站介绍") && pages["地面站介绍"].Controls.Count > 0;
        }
        internal bool BackgroundModelsLoaded()
        {
            // Loading counts as done only when both models have vertices and neither model name
            // still contains "加载".
            return statusModel.VertexCount > 0 && simModel.VertexCount > 0 && statusModel.ModelName.IndexOf("加载", StringComparison.OrdinalIgnoreCase) < 0 && simModel.ModelName.IndexOf("加载", StringComparison.OrdinalIgnoreCase) < 0;
        }
        internal void BeginBackgroundModelLoading()
        {
            // The flag is set before the file check, so a missing model is reported once and never
            // retried.
            if (backgroundModelLoadingStarted) { return; }
            backgroundModelLoadingStarted = true;
            if (string.IsNullOrEmpty(activeModelPath) || !File.Exists(activeModelPath))
            {
                statusModel.ModelName = simModel.ModelName = "尚未导入模型";
                return;
            }
            // After the status model finishes, the simulation model is parsed only if its page
            // already exists. Otherwise only its name is updated.
            statusModel.BeginLoadObj(activeModelPath, delegate
            {
                if (pages.ContainsKey("虚拟仿真")) { simModel.LoadObj(activeModelPath); }
                else { simModel.ModelName = "模型解析完成，打开仿真页即可显示"; }
                UpdateModelStats();
            });
        }
        internal void EnsureSimulationPageForSelfTest()
        {
            EnsurePage("虚拟仿真");
        }
        /// <summary>
        /// Loads the active model into both viewers, writing a one-triangle OBJ to the temp folder
        /// when no model file exists. It times only the second load.
        /// </summary>
        internal bool ModelLoadCacheSelfTest()
        {
            string path = activeModelPath;
            bool temp = string.IsNullOrEmpty(path) || !File.Exists(path);
            if (temp)
            {
                path = Path.Combine(Path.GetTempPath(), "wrgs_model_self_test_" + Guid.NewGuid().ToString("N") + ".obj");
                File.WriteAllText(path, "v 0 0 0\nv 1 0 0\nv 0 1 0\nf 1 2 3\n", new UTF8Encoding(false));
            }
            statusModel.LoadObj(path);
            Stopwatch parsed = Stopwatch.StartNew();
            simModel.LoadObj(path);
            parsed.Stop();
            bool rendered = false;
            statusModel.SetBounds(0, 0, 900, 620);
            using (Bitmap bitmap = new Bitmap(900, 620))
            {
                // The model is rendered at 900x620, and the check passes when the centre pixel's
                // ARGB differs from Color.Transparent's.
                statusModel.DrawToBitmap(bitmap, new Rectangle(0, 0, bitmap.Width, bitmap.Height));
                Color center = bitmap.GetPixel(bitmap.Width / 2, bitmap.Height / 2);
                rendered = center.ToArgb() != Color.Transparent.ToArgb();
            }
            // Both viewers must report the same vertex and face counts, and the second load must
            // take under 1000 ms.
            bool ok = rendered && statusModel.VertexCount > 0 && simModel.VertexCount == statusModel.VertexCount && simModel.FaceCount == statusModel.FaceCount && parsed.ElapsedMilliseconds < 1000;
            if (temp) { try { File.Delete(path); } catch { } }
            return ok;
        }
        /// <summary>
        /// Returns a bit mask where 0 means pass. Bit 3 (8) means smooth UI is off. Bit 0 means the
        /// wrong page ends current, bit 1 means the reverse switch pass took 500 ms or more, and
        /// bit 2 means theme colours coincide. A slow run with equal colours returns 2 | 4 = 6.
        /// </summary>
        internal int SmoothInteractionSelfTest()
        {
            if (!smoothUi) { return 1 << 3; }
            smoothUiReady = true;
            // All pages are built and then visited once, so the timed reverse pass measures
            // switching only, not page construction.
            foreach (string name in pageFactories.Keys.ToArray()) { EnsurePage(name); }
            string[] names = pageFactories.Keys.ToArray();
            foreach (string name in names) { ShowPage(name, false); }
            Stopwatch navigation = Stopwatch.StartNew();
            foreach (string name in names.Reverse()) { ShowPage(name, false); }
            navigation.Stop();
            ApplyTheme(false);
            Color lightBg = bg, lightPanel = panel;
            ApplyTheme(true);
            Color darkBg = bg, darkPanel = panel;
            // Theme state ends as ApplyTheme(false), the state used for the first colour capture.
            ApplyTheme(false);
            int bits = 0;
            if (!string.Equals(currentPageName, names.First(), StringComparison.Ordinal)) { bits |= 1 << 0; }
            if (navigation.ElapsedMilliseconds >= 500) { bits |= 1 << 1; }
            if (lightBg == lightPanel || darkBg == darkPanel || lightBg == darkBg) { bits |= 1 << 2; }
            return bits;
        }
        /// <summary>
        /// Unless forceAll is set or no button was active before, only the previously active and
        /// newly selected buttons are restyled.
        /// </summary>
        private void ApplyNavigationStyle(bool forceAll = false)
        {
            Button selected = navigationButtons.FirstOrDefault(button => string.Equals(button.Tag as string, currentPageName, StringComparison.Ordinal));
            IEnumerable<Button> changed = !forceAll && activeNavigationButton != null ? new[] { activeNavigationButton, selected }.Where(button => button != null).Distinct() : navigationButtons;
            foreach (Button button in changed)
            {
                bool active = string.Equals(button.Tag as string, currentPageName, StringComparison.Ordinal);
                if (lightThemeActive)
                {
                    button.BackColor = active ? Color.FromArgb(0, 86, 126) : Color.FromArgb(250, 252, 253);
                    button.FlatAppearance.BorderColor = active ? Color.FromArgb(0, 67, 99) : Color.FromArgb(72, 111, 132);
                    button.FlatAppearance.MouseOverBackColor = active ? Color.FromArgb(0, 96, 140) : Color.FromArgb(225, 237, 243);
                    button.FlatAppearance.MouseDownBackColor = Color.FromArgb(203, 223, 233);
                    button.ForeColor = active ? Color.White : Color.FromArgb(10, 34, 49);
                }
                else
                {
                    button.BackColor = active ? Color.FromArgb(9, 105, 139) : ThemePalette.ButtonBgDark;
                    button.FlatAppearance.BorderColor = active ? Color.FromArgb(62, 225, 255) : ThemePalette.ButtonBorderDark;
                    button.FlatAppearance.MouseOverBackColor = ThemePalette.ButtonHoverDark;
                    button.FlatAppearance.MouseDownBackColor = ThemePalette.ButtonDownDark;
                    button.ForeColor = active ? Color.White : Color.FromArgb(220, 240, 248);
                }
                // With smooth UI, these colours replace the ones just set for the theme; the hover
                // and press colours for the dark theme are the same whether or not a button is
                // active.
                if (smoothUi)
                {
                    if (lightThemeActive)
                    {
                        button.BackColor = active ? Color.FromArgb(0, 112, 153) : Color.FromArgb(248, 250, 251);
                        button.FlatAppearance.BorderColor = active ? Color.FromArgb(0, 92, 126) : Color.FromArgb(191, 207, 216);
                        button.ForeColor = active ? Color.White : Color.FromArgb(32, 57, 70);
                        button.FlatAppearance.MouseOverBackColor = active ? Color.FromArgb(0, 124, 168) : Color.FromArgb(231, 239, 243);
                        button.FlatAppearance.MouseDownBackColor = Color.FromArgb(215, 230, 237);
                    }
                    else
                    {
                        button.BackColor = active ? Color.FromArgb(9, 94, 121) : Color.FromArgb(8, 38, 54);
                        button.FlatAppearance.BorderColor = active ? ThemePalette.AccentBrightDark : Color.FromArgb(25, 94, 118);
                        button.ForeColor = active ? Color.White : Color.FromArgb(185, 215, 226);
                        button.FlatAppearance.MouseOverBackColor = Color.FromArgb(12, 57, 75);
                        button.FlatAppearance.MouseDownBackColor = Color.FromArgb(7, 71, 92);
                    }
                }
                button.FlatAppearance.BorderSize = active ? 2 : 1;
                if (smoothUi) { SyncSmoothButtonBase(button); }
            }
            // The button is remembered so the next call can restyle just the old and new
            // selection.
            activeNavigationButton = selected;
        }
        /// <summary>
        /// Blends each channel linearly, clamping amount to 0..1 and truncating. R from 0 to 100 at
        /// 0.24 gives 24.
        /// </summary>
        private static Color MixColor(Color from, Color to, double amount)
        {
            amount = Math.Max(0, Math.Min(1, amount));
            return Color.FromArgb(
                (int)(from.A + (to.A - from.A) * amount),
                (int)(from.R + (to.R - from.R) * amount),
                (int)(from.G + (to.G - from.G) * amount),
                (int)(from.B + (to.B - from.B) * amount));
        }
        private void ApplySmoothButtonShape(Button button)
        {
            if (!smoothUi || button.Width < 24 || button.Height < 20) { return; }
            // Radius is Height / 7 clamped to 5..8. A height of 28 gives 5, 42 gives 6 and 70
            // gives 8.
            int radius = Math.Min(8, Math.Max(5, button.Height / 7));
            using (GraphicsPath path = new GraphicsPath())
            {
                int diameter = radius * 2;
                int right = button.Width - 1;
                int bottom = button.Height - 1;
                path.AddArc(0, 0, diameter, diameter, 180, 90);
                path.AddArc(Math.Max(0, right - diameter), 0, diameter, diameter, 270, 90);
                path.AddArc(Math.Max(0, right - diameter), Math.Max(0, bottom - diameter), diameter, diameter, 0, 90);
                path.AddArc(0, Math.Max(0, bottom - diameter), diameter, diameter, 90, 90);
                path.CloseFigure();
                // The previous region is disposed only after the new one is assigned.
                Region old = button.Region;
                button.Region = new Region(path);
                if (old != null) { old.Dispose(); }
            }
        }
        private void DrawUnifiedTab(TabControl tabs, DrawItemEventArgs e, Color accent)
        {
            // A tab counts as selected if it matches SelectedIndex or the draw state flags it, so
            // the highlight shows even when the two disagree.
            bool selected = e.Index == tabs.SelectedIndex || (e.State & DrawItemState.Selected) != 0;
            Color fill = NavFill(selected);
            Color text = selected ? accent : NavTextMuted;
            using (Brush background = new SolidBrush(fill)) { e.Graphics.FillRectangle(background, e.Bounds); }
            // The indicator is inset 8 px on each side and sits 4 px above the bottom edge. It is
            // 3 px tall for the selected tab and 1 px otherwise.
            Rectangle indicator = new Rectangle(e.Bounds.X + 8, e.Bounds.Bottom - 4, Math.Max(1, e.Bounds.Width - 16), selected ? 3 : 1);
            // A ThemedTabControl with HideTabMarker set draws no indicator; any other TabControl
            // always draws one.
            if (!(tabs is ThemedTabControl) || !((ThemedTabControl)tabs).HideTabMarker)
            {
                using (Brush indicatorBrush = new SolidBrush(selected ? accent : NavMarker)) { e.Graphics.FillRectangle(indicatorBrush, indicator); }
            }
            TextRenderer.DrawText(e.Graphics, tabs.TabPages[e.Index].Text, tabs.Font, e.Bounds, text, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        }
        private void InitializeSmoothInteractions()
        {
            EnableSmoothRendering(this);
            buttonMotionTimer.Interval = 15;
            // Each tick moves every button 24% of the way to its target colour. From R 0 toward
            // 100 that gives 24, then 42. A colour snaps to the target once the summed RGB
            // distance is under 5.
            buttonMotionTimer.Tick += delegate
            {
                bool active = false;
                // The list is copied first so disposed buttons can be removed during the loop.
                foreach (KeyValuePair<Button, ButtonMotionState> motion in buttonMotions.ToList())
                {
                    Button button = motion.Key;
                    ButtonMotionState state = motion.Value;
                    if (button.IsDisposed) { buttonMotions.Remove(button); continue; }
                    Color next = MixColor(state.Current, state.Target, 0.24);
                    if (Math.Abs(next.R - state.Target.R) + Math.Abs(next.G - state.Target.G) + Math.Abs(next.B - state.Target.B) < 5) { next = state.Target; }
                    state.Current = next;
                    button.BackColor = next;
                    active |= next.ToArgb() != state.Target.ToArgb();
                }
                bool monitorActive = AdvanceLightweightMonitorMotion();
                // The timer stops only when no button is still easing and monitor motion reports
                // no further work.
                if (!active && !monitorActive) { buttonMotionTimer.Stop(); }
            };
            RegisterSmoothButtons(this);
            smoothToast.Visible = false;
            smoothToast.BackColor = Color.FromArgb(13, 102, 133);
            smoothToast.Size = new Size(700, 94);
            smoothToast.Padding = new Padding(18, 10, 18, 10);
            smoothToastText.AutoSize = false;
            smoothToastText.Dock = DockStyle.Fill;
            smoothToastText.TextAlign = ContentAlignment.MiddleLeft;
            smoothToast.Controls.Add(smoothToastText);
            // The toast is added to mainBody and brought to front so it draws above its siblings.
            // Resizing re-places it only while visible.
            mainBody.Controls.Add(smoothToast);
            smoothToast.BringToFront();
            toastMotionTimer.Interval = 15;
            toastMotionTimer.Tick += delegate { UpdateSmoothToastPosition(); };
            mainBody.Resize += delegate { if (smoothToast.Visible) { PositionSmoothToast(smoothToast.Top); } };
        }
        private void EnableSmoothRendering(Control root)
        {
            // DoubleBuffered is protected, so it is set through reflection on container, grid,
            // chart and tab controls. Failures are ignored and every child is still visited.
            if (root is Panel || root is TableLayoutPanel || root is FlowLayoutPanel || root is DataGridView || root is Chart || root is TabControl)
            {
                try
                {
                    PropertyInfo prop = typeof(Control).GetProperty("DoubleBuffered", BindingFlags.Instance | BindingFlags.NonPublic);
                    if (prop != null) { prop.SetValue(root, true, null); }
                }
                catch { }
            }
            foreach (Control child in root.Controls) { EnableSmoothRendering(child); }
        }
        /// <summary>
        /// Buttons directly inside each container are registered, then every child control is
        /// searched the same way.
        /// </summary>
        private void RegisterSmoothButtons(Control root)
        {
            foreach (Button button in root.Controls.OfType<Button>()) { RegisterSmoothButton(button); }
            foreach (Control child in root.Controls) { RegisterSmoothButtons(child); }
        }
    }
}
