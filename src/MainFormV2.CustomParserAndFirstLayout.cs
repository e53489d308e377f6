/*
 * Handles the telemetry parser mode: exporting the custom template, showing its help, restoring a
 * saved workspace's parser, and two self-tests that drive the real form and write a report. It
 * also decides when a page's first visible layout must run again, using string stamps of size,
 * font and theme. RememberPreparedContainerLayouts fills preparedContainerLayouts, and
 * CompleteFirstVisibleLayout compares against it to count reused and executed container layouts.
 * Both self-tests record "check=bool" lines, let any false result or exception fail the run, and
 * restore the state they changed in finally blocks before writing the report.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Collections.Generic;
using System.Text;
using System.Web.Script.Serialization;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using System.IO.Compression;
using Microsoft.Win32;
using System.Diagnostics;
using System.Linq;

namespace WaterRocketGroundStation
{
    public partial class MainFormV2 : StationForm
    {
        /// <summary>
        /// Writes CustomTelemetryProfile.Template() as UTF-8 without a byte order mark; nothing is
        /// written when the dialog is cancelled.
        /// </summary>
        private void ExportCustomParserTemplate(object sender, EventArgs e)
        {
            using (var d = new SaveFileDialog { Title = "导出解析模式模板", Filter = "JSON 模板|*.json", FileName = "地面站自定义解析模板.json" })
                if (d.ShowDialog(this) == DialogResult.OK)
                {
                    File.WriteAllText(d.FileName, CustomTelemetryProfile.Template(), new UTF8Encoding(false));
                    ShowSuccessNotice("解析模板已导出。格式与字段说明可在解析模式右侧“？”查看。");
                }
        }

        private void ShowParserHelp()
        {
            ShowLargeMessage("解析模式与自定义模板", CustomParserHelp);
        }

        /// <summary>
        /// "custom" restores a Base64-encoded UTF-8 JSON profile, where a null value decodes as an
        /// empty string; any decode or install exception is only shown in a message and goes no
        /// further. "extended" selects index 1, and every other mode, null included, selects index
        /// 0.
        /// </summary>
        private void RestoreWorkspaceParser(string mode, string encoded)
        {
            if (mode == "custom")
            {
                try
                {
                    var json = Encoding.UTF8.GetString(Convert.FromBase64String(encoded ?? ""));
                    InstallCustomParser(json);
                }
                catch (Exception ex) { ShowLargeMessage("工作区解析模式未更改", ex.Message); }
            }
            else parserModeBox.SelectedIndex = mode == "extended" ? 1 : 0;
        }

        /// <summary>
        /// Runs parser, schema, settings-UI and cursor checks against the live form, saves
        /// screenshots and validation.txt to directory, and returns false if any check failed or
        /// threw. The previous imported JSON and parser mode are captured first so the finally
        /// block can reinstall them.
        /// </summary>
        internal bool CustomProtocolSelfTest(string directory)
        {
            Directory.CreateDirectory(directory); var report = new List<string>(); bool valid = true;
            string oldJson = importedTelemetryJson; string oldMode = savedParserMode;
            Action<string, bool> record = (name, ok) => { report.Add(name + "=" + ok); if (!ok) valid = false; };
            try
            {
                ShowNeuralTestWindow(Handle, 4); ShowPage("程序设置", true); WaitNavigationForSelfTest();
                string sample = CustomTelemetryProfile.Template();
                InstallCustomParser(sample);
                var parser = new AnoParser(); var samples = new List<Sample>(); parser.SampleReady += samples.Add;
                // Frame is header AA AA, id 1, length 12, twelve payload bytes, then an additive
                // checksum of every earlier byte truncated to a byte: 170+170+1+12+100+200+250 =
                // 903, and 903 mod 256 = 135.
                byte[] frame = { 0xAA, 0xAA, 0x01, 12, 0, 100, 0, 200, 0, 0, 0, 0, 0, 250, 0, 0, 0 };
                frame[frame.Length - 1] = (byte)frame.Take(frame.Length - 1).Sum(x => x);
                // Splitting after 7 bytes checks that the parser buffers a partial frame and
                // publishes nothing until the rest arrives.
                parser.Feed(frame.Take(7).ToArray());
                record("partialFrameWaits", samples.Count == 0);
                parser.Feed(frame.Skip(7).ToArray());
                // The installed template must map this payload to Angle 0 and 1 of 1 and 2 and
                // Position 2 of 2.5; the mask bits 0 and 6 give the value 65.
                record("mappedAnglesAndAltitude", samples.Count == 1 && samples[0].Angle[0] == 1d && samples[0].Angle[1] == 2d && samples[0].Position[2] == 2.5 && samples[0].UpdatedMask == ((1 << 0) | (1 << 6)));
                // Changing the first payload byte from 100 to 101 breaks the checksum, and the
                // good frame is appended in the same feed, so the parser must drop the bad frame
                // and resync to find the second one.
                var badThenGood = (byte[])frame.Clone(); badThenGood[5] ^= 1;
                parser.Feed(badThenGood.Concat(frame).ToArray());
                record("checksumFailureResync", samples.Count == 2 && parser.BadFrames > 0);
                var activeProfile = ProtocolProfile.Custom;
                // Only InvalidDataException is swallowed here; the check that follows requires
                // ProtocolProfile.Custom to be the same instance after an out-of-range field
                // offset is rejected.
                try { InstallCustomParser(sample.Replace("\"Offset\":0", "\"Offset\":4000")); } catch (InvalidDataException) { }
                record("invalidImportKeepsActiveProfile", ReferenceEquals(activeProfile, ProtocolProfile.Custom));
                // Five broken variants: zero payload length, a huge length offset, a huge field
                // offset, an unknown field type, and Angle.1 retargeted onto Angle.0. Parse must
                // throw for each, and report.Count gives each check a distinct name.
                foreach (var invalid in new[] { sample.Replace("\"PayloadLength\":12", "\"PayloadLength\":0"), sample.Replace("\"LengthOffset\":3", "\"LengthOffset\":2147483647"), sample.Replace("\"Offset\":0", "\"Offset\":2147483647"), sample.Replace("\"Type\":\"i16\"", "\"Type\":\"script\""), sample.Replace("\"Target\":\"Angle.1\"", "\"Target\":\"Angle.0\"") })
                {
                    bool rejected = false; try { CustomTelemetryProfile.Parse(invalid); } catch { rejected = true; }
                    record("rejectInvalidSchema_" + report.Count, rejected);
                }
                // Five bytes of a frame are left pending before the mode switch, and the full
                // frame fed afterwards must be the third valid frame. This holds only if switching
                // discards those stale bytes.
                parser.Feed(frame.Take(5).ToArray());
                parserModeBox.SelectedIndex = 0; parser.Feed(frame);
                record("switchClearsPartialCustomBytes", parser.ValidFrames == 3 && samples.Count == 3);
                // Second layout: header 55 AA, id at byte 2, two-byte little-endian length at byte
                // 3, payload from byte 5, and an XOR checksum.
                var custom = new CustomTelemetryProfile
                {
                    Format = "WRGS-TELEMETRY 1", Name = "自定义帧头与浮点", HeaderHex = "55 AA",
                    IdOffset = 2, LengthOffset = 3, LengthBytes = 2, LengthEndian = "little",
                    PayloadOffset = 5, Checksum = "xor8",
                    Frames = new List<CustomTelemetryFrame> { new CustomTelemetryFrame
                    {
                        Id = 7, PayloadLength = 14,
                        Fields = new List<CustomTelemetryField>
                        {
                            new CustomTelemetryField{Target="Pwm.0",Offset=0,Type="u16",Endian="little"},
                            new CustomTelemetryField{Target="UserData.11",Offset=2,Type="f32",Endian="little"},
                            new CustomTelemetryField{Target="Position.0",Offset=6,Type="f64",Endian="big"}
                        }
                    } }
                };
                InstallCustomParser(new JavaScriptSerializer().Serialize(custom));
                var parser2 = new AnoParser(); var samples2 = new List<Sample>();
                parser2.SampleReady += samples2.Add;
                // 14,0 is the little-endian length 14, and DC 05 is the u16 0x05DC = 1500 for
                // Pwm.0. The f32 at payload offset 2 (frame byte 7) uses BitConverter's machine
                // order, and the f64 at payload offset 6 is reversed to big-endian. That gives
                // 2+4+8 = 14 payload bytes.
                var frame2 = new List<byte> { 0x55, 0xAA, 7, 14, 0, 0xDC, 0x05 };
                frame2.AddRange(BitConverter.GetBytes(-2.5f));
                frame2.AddRange(BitConverter.GetBytes(123.125).Reverse());
                // XOR of every byte before it, matching the "xor8" setting.
                byte sum = 0; foreach (var x in frame2) sum ^= x; frame2.Add(sum);
                var frame2Array = frame2.ToArray();
                // Two junk bytes and a lone 0x55 come first, and the rest of the frame follows in
                // a second feed, so the header match has to span two Feed calls.
                parser2.Feed(new byte[] { 1, 2, 0x55 }); parser2.Feed(frame2Array.Skip(1).ToArray());
                // The expected mask has bits 6, 19 and 20 for the three mapped targets.
                record("customHeaderLittleEndianFloatAndPwm", samples2.Count == 1 && samples2[0].Pwm[0] == 1500d && samples2[0].UserData[11] == -2.5 && samples2[0].Position[0] == 123.125 && samples2[0].UpdatedMask == ((1 << 6) | (1 << 19) | (1 << 20)));
                var nonFinite = (byte[])frame2Array.Clone();
                // A NaN is written over the f32 field at frame byte 7, and the XOR is recomputed
                // so the frame passes the checksum. The parser must then count it as bad and
                // publish nothing.
                Array.Copy(BitConverter.GetBytes(float.NaN), 0, nonFinite, 7, 4);
                nonFinite[nonFinite.Length - 1] = 0;
                for (int k = 0; k < nonFinite.Length - 1; k++) nonFinite[nonFinite.Length - 1] ^= nonFinite[k];
                parser2.Feed(nonFinite);
                record("nonFiniteFrameDoesNotPublishOrMutate", samples2.Count == 1 && parser2.BadFrames == 1);
                parser2.Feed(frame2Array);
                // A valid frame right after the NaN frame must still publish the original -2.5, so
                // the rejected frame left no partial values behind.
                record("validFrameAfterNonFinite", samples2.Count == 2 && samples2.Last().UserData[11] == -2.5);
                custom.Checksum = "sum8add8"; InstallCustomParser(new JavaScriptSerializer().Serialize(custom));
                var parserSum16 = new AnoParser(); Sample lastSum16 = null; parserSum16.SampleReady += s => lastSum16 = s;
                // For sum8add8, s8 is the running byte sum and s16 is the running sum of s8, both
                // wrapping at 256; s8 is appended first, then s16.
                var cumulative = frame2.Take(frame2.Count - 1).ToList(); byte s8 = 0, s16 = 0;
                foreach (byte x in cumulative) { s8 += x; s16 += s8; }
                cumulative.Add(s8); cumulative.Add(s16);
                parserSum16.Feed(cumulative.ToArray());
                record("twoByteCumulativeChecksum", lastSum16 != null && lastSum16.Pwm[0] == 1500d);
                InstallCustomParser(sample);
                var parserX = new AnoParser(); int parserCount = 0; parserX.SampleReady += s => parserCount++;
                // Only the count of 5000 samples is a pass/fail check; the elapsed milliseconds
                // are reported without a limit.
                var speed = Stopwatch.StartNew();
                for (int k = 0; k < 5000; k++) parserX.Feed(frame);
                speed.Stop();
                record("fiveThousandFramesPreserved", parserCount == 5000);
                report.Add("parse5000FramesMs=" + speed.ElapsedMilliseconds);
                // For each theme, mode index 0 must hide the PWM naming panel, and index 1 must
                // show it once the data tab is selected. The heading must be at least 13pt, and
                // both header buttons at least 12pt with captions that fit.
                foreach (bool dark in new[] { false, true })
                {
                    ApplyTheme(dark);
                    parserModeBox.SelectedIndex = 0;
                    record("pwmNamesHiddenInMode1_" + dark, !pwmNamingSettingsPanel.Visible);
                    parserModeBox.SelectedIndex = 1;
                    var tabs = AllControls(pages["程序设置"]).OfType<TabControl>().First(t => t.TabPages.Cast<TabPage>().Any(p => p.Text == "数据与分析"));
                    tabs.SelectedTab = tabs.TabPages.Cast<TabPage>().First(p => p.Text == "数据与分析");
                    // Pumps messages so the tab switch and panel visibility take effect before
                    // Visible is read.
                    Application.DoEvents();
                    record("pwmNamesShownInMode2_" + dark, pwmNamingSettingsPanel.Visible);
                    report.Add("pwmHeadingFont_" + dark + "=" + pwmNamingSettingsPanel.Controls.OfType<Label>().First().Font.Size);
                    record("pwmHeadingReadable_" + dark, pwmNamingSettingsPanel.Controls.OfType<Label>().First().Font.Size >= 13f);
                    CaptureValidationFrame(pages["程序设置"], Path.Combine(directory, "pwm-settings-" + dark + ".png"));
                    tabs.SelectedTab = tabs.TabPages.Cast<TabPage>().First(p => p.Text == "计算与通讯");
                    parserModeBox.SelectedIndex = 2; Application.DoEvents();
                    record("customModeNamed_" + dark, parserModeBox.Text.Contains("自定义") && ProtocolProfile.Custom != null);
                    CaptureValidationFrame(pages["程序设置"], Path.Combine(directory, "custom-parser-" + dark + ".png"));
                    var cornerButton = AllControls(this).OfType<Button>().Single(b => b.Name == "EnterMonitoringMode");
                    report.Add("headerActionFonts_" + dark + "=" + cornerButton.Font.Size + "," + themeToggleButton.Font.Size);
                    record("headerActionsReadable_" + dark, cornerButton.Font.Size >= 12f && themeToggleButton.Font.Size >= 12f && CaptionFits(cornerButton) && CaptionFits(themeToggleButton));
                }
                // Round-trips the settings through save and load; the custom mode and the
                // template's profile name must survive.
                SaveNamingSettings(); LoadNamingSettings();
                record("customProfilePersists", savedParserMode == "custom" && ProtocolProfile.Custom != null && ProtocolProfile.Custom.Name == "自定义姿态示例");

                // Cursor table and display scale are global, so they are copied here and restored
                // in the finally block even if a check throws.
                var oldStationCursors = new Dictionary<string, System.Windows.Forms.Cursor>(ImportedStationCursors.Active);
                double oldCursorScale = ImportedStationCursors.DisplayScale;
                try
                {
                    foreach (string theme in new[] { "深色界面-银白", "浅色界面-黑色" })
                    {
                        string cur = Path.Combine(ImportedStationCursors.CursorTestFixtures(), theme + ".cur");
                        ImportedStationCursors.Load(cur);
                        using (var cursorImage = new Bitmap(32, 32))
                        using (var cg = Graphics.FromImage(cursorImage))
                        {
                            cg.Clear(theme.StartsWith("深色") ? Color.FromArgb(7, 25, 36) : Color.White);
                            ThemeCursors.DrawNativeCursor(cg, false, 0);
                            var colorsSeen = new HashSet<int>();
                            // More than five distinct ARGB values in the 32x32 render count as the
                            // cursor keeping its shaded facets rather than a flat shape.
                            for (int y = 0; y < 32; y++) for (int x = 0; x < 32; x++) colorsSeen.Add(cursorImage.GetPixel(x, y).ToArgb());
                            record("nativeCursorLoadsAndKeepsFacets_" + theme, colorsSeen.Count > 5);
                            cursorImage.Save(Path.Combine(directory, "native-" + theme + ".png"));
                        }
                    }
                }
                finally
                {
                    ImportedStationCursors.DisplayScale = oldCursorScale;
                    ImportedStationCursors.Active.Clear();
                    foreach (var p in oldStationCursors) ImportedStationCursors.Active.Add(p.Key, p.Value);
                }
                // The whole test must leave the serial port closed and camera recording off.
                record("noHardwareOperations", !serial.IsOpen && !cameraRecording);
            }
            catch (Exception ex) { valid = false; report.Add(ex.ToString()); }
            finally
            {
                // With no previous JSON, the imported profile is cleared instead of reinstalled;
                // the mode is restored afterwards so the choices list and selection match the
                // restored profile.
                if (!string.IsNullOrEmpty(oldJson)) InstallCustomParser(oldJson);
                else { importedTelemetryJson = ""; importedTelemetryProfile = null; }
                savedParserMode = oldMode; FillParserModeChoices(); ApplyParserModeChoice();
            }
            File.WriteAllLines(Path.Combine(directory, "validation.txt"), report, new UTF8Encoding(false));
            return valid;
        }

        /// <summary>
        /// Any change in client size, font height or theme makes a stored stamp differ, which
        /// forces a full pass in CompleteFirstVisibleLayout.
        /// </summary>
        private string VisibleLayoutStamp(Control root)
        {
            return root.ClientSize + ":" + root.Font.Height + ":" + lightThemeActive;
        }

        /// <summary>
        /// Stamp for one container: client size, font name, size and style, and padding. A
        /// container whose stamp is unchanged skips PerformLayout.
        /// </summary>
        private string ContainerLayoutStamp(Control c)
        {
            return c.ClientSize + ":" + c.Font.Name + ":" + c.Font.Size + ":" + c.Font.Style + ":" + c.Padding;
        }

        /// <summary>
        /// Stamps every control that has children, root included, so a later first visible layout
        /// can reuse layouts done while the page was prepared.
        /// </summary>
        private void RememberPreparedContainerLayouts(Control root)
        {
            foreach (Control c in AllControls(root).Concat(new[] { root }).Where(c => c.Controls.Count > 0))
                preparedContainerLayouts[c] = ContainerLayoutStamp(c);
        }

        /// <summary>
        /// Returns early when root is disposed, hidden, or already laid out with the same stamp.
        /// Otherwise it lays out root, lays out only the visible containers whose stamp changed,
        /// then fits button text and aligns button groups, and finally stamps root and its visible
        /// tab pages and stores the elapsed time.
        /// </summary>
        private void CompleteFirstVisibleLayout(Control root)
        {
            if (root.IsDisposed || !root.Visible) return;
            string stamp = VisibleLayoutStamp(root);
            string done;
            if (visibleLayoutStamps.TryGetValue(root, out done) && done == stamp) return;
            var sw = Stopwatch.StartNew();
            root.PerformLayout();
            // ToArray takes a snapshot, so layout work inside the loop cannot change the sequence
            // being walked.
            foreach (Control c in AllControls(root).Where(c => c.Visible && !c.IsDisposed && c.Controls.Count > 0).ToArray())
            {
                // A selected tab page whose bounds differ from the tab control's display rectangle
                // is resized to it before stamping, so the page fills its real viewport.
                var tabs = c as TabControl; if (tabs != null && tabs.SelectedTab != null && tabs.SelectedTab.Bounds != tabs.DisplayRectangle) tabs.SelectedTab.Bounds = tabs.DisplayRectangle;
                string current = ContainerLayoutStamp(c), previous;
                // A missing or different stamp runs the container's layout and counts it as
                // executed; a matching stamp skips it and counts it as reused.
                if (!preparedContainerLayouts.TryGetValue(c, out previous) || previous != current) { c.PerformLayout(); executedContainerLayouts++; } else reusedContainerLayouts++;
                // Re-stamps after the layout, because PerformLayout can change the container's own
                // client size.
                preparedContainerLayouts[c] = ContainerLayoutStamp(c);
            }
            foreach (var button in AllControls(root).OfType<Button>().Where(b => b.Visible))
                FitButtonText(button);
            AlignButtonGroups(root);
            foreach (var tab in AllControls(root).OfType<TabPage>().Where(t => t.Visible))
                visibleLayoutStamps[tab] = VisibleLayoutStamp(tab);
            visibleLayoutStamps[root] = VisibleLayoutStamp(root);
            lastVisibleLayoutMs = sw.ElapsedMilliseconds;
        }

        private Button PageAnimationPreferenceButton()
        {
            if (pageAnimationToggle == null)
            {
                // Created once and reused. A click flips the preference, completes any running
                // transition, refreshes the caption and saves the preference asynchronously.
                pageAnimationToggle = B("", (s, e) => { savedPageAnimations = !savedPageAnimations; FinishPageTransitions(); UpdatePageAnimationButton(); SaveAnimationPreferencesAsync(); });
                pageAnimationToggle.Name = "PageAnimationsToggle";
                pageAnimationToggle.Width = 240;
            }
            UpdatePageAnimationButton();
            return pageAnimationToggle;
        }

        private void UpdatePageAnimationButton()
        {
            if (pageAnimationToggle == null) return;
            pageAnimationToggle.Text = savedPageAnimations ? "切页动画：开启" : "切页动画：关闭";
            SetButtonState(pageAnimationToggle, savedPageAnimations ? "positive" : "normal");
        }

        /// <summary>
        /// Navigates for the first time to a page that has never been built, checks that the real
        /// page shows with a completed layout and no screen capture, then visits another page and
        /// returns. On return every visible control must keep its first bounds and font height. The
        /// report goes to "name-light.txt".
        /// </summary>
        internal bool FirstNavigationSelfTest(string name, bool light, string directory)
        {
            Directory.CreateDirectory(directory);
            var report = new List<string>(); bool valid = true;
            Action<string, bool> record = (check, ok) => { report.Add(check + "=" + ok); if (!ok) valid = false; };
            // flushNavigation pumps messages at most five times while waiting for the navigation
            // frame to render, then once more, so each call sleeps about 5 to 30 ms.
            Action drain = () => { Application.DoEvents(); System.Threading.Thread.Sleep(5); };
            Action flushNavigation = () =>
            {
                for (int i = 0; i < 5 && !UnifiedNavigationFrameRendered; i++) drain();
                drain();
            };
            try
            {
                ShowNeuralTestWindow(Handle, 4);
                ClientSize = new Size(2534, 1468); ApplyTheme(light);
                // With the warmup timer stopped, nothing prepares the target in the background,
                // which the next check relies on by requiring that the page does not exist yet.
                pageWarmupTimer.Stop();
                savedPageAnimations = true;
                record("targetNeverVisitedOrPrepared", !pages.ContainsKey(name));
                bool animated = CanAnimateContent();
                int captures = navigationScreenCaptures;
                var sw = Stopwatch.StartNew();
                RequestPageNavigation(name); flushNavigation();
                Panel page = pages[name];
                record("firstRequestShowsRealTarget", currentPageName == name && page.Visible && page.IsHandleCreated && IsNeuralTestWindowVisible(page.Handle));
                report.Add("actual=" + currentPageName + "; managedVisible=" + page.Visible + "; handle=" + page.IsHandleCreated + "; nativeVisible=" + IsNeuralTestWindowVisible(page.Handle) + "; formVisible=" + Visible);
                report.Add("factoryMs=" + pageCreationTimesMs[name] + ";visibleLayoutMs=" + lastVisibleLayoutMs + ";reusedContainerLayouts=" + reusedContainerLayouts + ";executedContainerLayouts=" + executedContainerLayouts + ";buttonTextMeasurements=" + buttonTextMeasurements);
                for (Control chain = page; chain != null; chain = chain.Parent) report.Add("nativeChain=" + chain.GetType().Name + "; visible=" + chain.Visible + "; native=" + IsNeuralTestWindowVisible(chain.Handle) + "; style=" + NavigationWindowStyle(chain.Handle, -16).ToString("X"));
                // Animation is required only when CanAnimateContent allowed it before navigating.
                record("firstRequestHasAnimation", !animated || navigationLastUsedAnimation);
                record("firstVisibleLayoutCompleted", visibleLayoutStamps.ContainsKey(page));
                record("selectedTabsHaveActualViewport", AllControls(page).OfType<TabControl>().Where(t => t.Visible).All(t => t.SelectedTab == null || (t.SelectedTab.Visible && t.SelectedTab.Bounds == t.DisplayRectangle)));
                record("firstRequestDoesNotCapturePage", navigationScreenCaptures == captures);
                report.Add("firstCompletionMs=" + sw.ElapsedMilliseconds + "; realFrameReadyMs=" + navigationReadyTime);
                // Keys on the control instances, so the revisit comparison checks the same
                // objects; TabPages are left out.
                var firstBounds = AllControls(page).Where(c => c.Visible && !(c is TabPage)).ToDictionary(c => c, c => c.Bounds + ":" + c.Font.Height);
                using (Bitmap first = CapturePageFrame(page))
                    if (first != null) first.Save(Path.Combine(directory, name + "-" + light + "-first.png"));
                // 返回后再次进入时控件应保持相同 Bounds；首屏不能额外做一次布局。
                RequestPageNavigation("飞控状态"); flushNavigation();
                RequestPageNavigation(name); flushNavigation();
                // Controls disposed or hidden since the first visit are skipped; each remaining
                // mismatch is reported with its type, one-line text and both bounds.
                var changed = firstBounds.Where(p => !p.Key.IsDisposed && p.Key.Visible && p.Value != (p.Key.Bounds + ":" + p.Key.Font.Height))
                    .Select(p => p.Key.GetType().Name + ":" + p.Key.Text.Replace("\r", "").Replace("\n", " ") + "; first=" + p.Value + "; revisit=" + p.Key.Bounds + ":" + p.Key.Font.Height).ToArray();
                record("firstLayoutMatchesRevisit", changed.Length == 0);
                report.AddRange(changed);
                // Navigation must not open the port, start recording, create neural sessions or
                // start the simulation timer.
                record("noDeviceOperationStarted", !serial.IsOpen && !cameraRecording && nnSessions.Count == 0 && !simulationTimer.Enabled);
            }
            catch (Exception ex) { report.Add(ex.ToString()); valid = false; }
            finally { FinishPageTransitions(); pageWarmupTimer.Stop(); }
            // Runs after the finally block, so the report is written even when a check threw.
            File.WriteAllLines(Path.Combine(directory, name + "-" + light + ".txt"), report, new UTF8Encoding(false));
            return valid;
        }
    }
}
