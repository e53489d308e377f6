/*
 * Runs an end-to-end self-test of cursor scheme import and themed cursors, writes one name=result
 * line per check to validation.txt in the given directory, and returns whether every check passed.
 * It first records the scheme path, theme, display scale, active imported cursors and raw
 * appearance settings. It then imports a generated two-file scheme and checks arrow cursors on a
 * panel, a button, a text box, a wait panel and a chart in both themes. It also samples drawn
 * arrow brightness, simulates a restart after moving the source folder, and feeds malformed
 * schemes to ImportCursorFile. The finally block puts the recorded state back whether the run
 * passed, failed or threw.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using System.Media;
using System.Web.Script.Serialization;
using WaterRocketGroundStation.Cameras;
using StationStudio;
using StationStudio.Modules;
namespace WaterRocketGroundStation
{
    public partial class MainFormV2 : StationForm
    {
        /// <summary>
        /// Returns false when any check fails or any exception escapes the try block.
        /// </summary>
        internal bool CursorSchemeSelfTest(string directory)
        {
            Directory.CreateDirectory(directory);
            var report = new List<string>();
            bool valid = true;
            string oldScheme = cursorSchemePath;
            bool oldLight = lightThemeActive;
            double oldScale = ImportedStationCursors.DisplayScale;
            // Copying Active keeps the original cursors available after the test clears the live
            // map.
            var oldCursors = new Dictionary<string, System.Windows.Forms.Cursor>(ImportedStationCursors.Active);
            // Snapshot of the raw settings bytes; when no file existed beforehand, any file
            // created by the test run is removed afterwards.
            byte[] oldSettings = File.Exists(AppearanceConfigPath) ? File.ReadAllBytes(AppearanceConfigPath) : null;
            // Each check adds its result to the report and ANDs it into valid, so one failure
            // makes the result false while later checks still run.
            Action<string, bool> assert = (name, ok) => { report.Add(name + "=" + ok); valid = valid && ok; };
            try
            {
                ShowNeuralTestWindow(Handle, 4); // SW_SHOWNOACTIVATE: show without stealing focus.
                // The GUID in "N" form gives each run a distinct source folder, so the later move
                // to root + "-moved" does not collide with earlier runs.
                string root = Path.Combine(directory, "样例" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(root);
                string fixtures = ImportedStationCursors.CursorTestFixtures();
                report.Add("cursorFixture=" + fixtures);
                File.Copy(Path.Combine(fixtures, "深色界面-银白.cur"), Path.Combine(root, "dark.cur"));
                File.Copy(Path.Combine(fixtures, "浅色界面-黑色.cur"), Path.Combine(root, "light.cur"));
                string scheme = Path.Combine(root, "theme.wrcursor");
                // The scheme has a header, a 2.25 scale and one relative file per theme;
                // UTF8Encoding(false) writes no byte-order mark.
                File.WriteAllLines(scheme, new[] { "WRGS-CURSOR 1", "Scale=2.25", "DarkArrow=dark.cur", "LightArrow=light.cur" }, new UTF8Encoding(false));
                ImportCursorFile(scheme);
                string copied = cursorSchemePath;
                var map = ImportedStationCursors.ReadScheme(copied);
                // ImportCursorFile stores a copy. The new path must therefore differ from the
                // source, hold exactly two entries, and point at existing files under the copied
                // scheme's folder rather than root.
                assert("themeSchemeCopiesBothFiles", copied != scheme && map.Count == 2 && map.Values.All(File.Exists) && map.Values.All(p => p.StartsWith(Path.GetDirectoryName(copied))));
                var brightness = new double[2];
                using (var control = new Panel { Cursor = Cursors.Arrow, Size = new Size(64, 64) })
                {
                    System.Windows.Forms.Cursor armed = null;
                    for (int light = 0; light < 2; light++)
                    {
                        bool useLight = light == 1;
                        ApplyTheme(useLight);
                        ThemeCursors.Apply(control, useLight);
                        // The first pass keeps the dark-theme cursor so the second pass can
                        // require the light theme to yield a different Cursor object.
                        if (light == 0) armed = control.Cursor;
                        else assert("controlSwitchesArrowWithTheme", control.Cursor != armed);
                        using (var image = new Bitmap(32, 32))
                        using (var graphics = Graphics.FromImage(image))
                        {
                            // Only pixels that differ from this fill colour count as cursor
                            // pixels.
                            var gap = Color.FromArgb(70, 110, 150);
                            graphics.Clear(gap);
                            ThemeCursors.DrawNativeCursor(graphics, useLight, 0);
                            double total = 0; int count = 0;
                            for (int y = 0; y < 32; y++) for (int x = 0; x < 32; x++)
                            {
                                Color pixel = image.GetPixel(x, y);
                                if (pixel.ToArgb() != gap.ToArgb()) { total += pixel.GetBrightness(); count++; }
                            }
                            // This is the mean HSB brightness of the drawn pixels, or 0 if none
                            // were drawn. The later check needs dark above light by more than .2,
                            // for example 0.85 against 0.10.
                            brightness[light] = count == 0 ? 0 : total / count;
                            // Images go beside the report, not into root, so they survive the
                            // folder move.
                            image.Save(Path.Combine(directory, useLight ? "light-native.png" : "dark-native.png"));
                        }
                    }
                }
                using (var panel = new Panel { Cursor = Cursors.Arrow })
                using (var button = B("光标测试", (sd, ea) => { }))
                using (var text = new TextBox { Cursor = Cursors.IBeam })
                using (var wait = new Panel { Cursor = Cursors.WaitCursor })
                {
                    foreach (bool light in new[] { false, true })
                    {
                        ThemeCursors.Apply(panel, light);
                        ThemeCursors.Apply(button, light);
                        ThemeCursors.Apply(text, light);
                        ThemeCursors.Apply(wait, light);
                        assert("importedArrowAlsoUsedOnButtons_" + light, panel.Cursor == button.Cursor);
                        // 72 is the unscaled 32-pixel width times the scheme's 2.25 scale; the
                        // restore-default check below expects 32.
                        assert("schemeScaleIs225Percent_" + light, ImportedStationCursors.NativeWidth(panel.Cursor) == 72 && ImportedStationCursors.NativeWidth(button.Cursor) == 72);
                        // A one-pixel tolerance absorbs rounding; a built-in hotspot X of 1
                        // becomes 2.25, which may land on 2.
                        assert("scaledHotspotStaysAtTip_" + light, Math.Abs(panel.Cursor.HotSpot.X - ThemeCursors.Arrow(light).HotSpot.X * 2.25) <= 1 && Math.Abs(panel.Cursor.HotSpot.Y - ThemeCursors.Arrow(light).HotSpot.Y * 2.25) <= 1);
                        // The check after this passes only if the button still reads back the
                        // panel's arrow after a click and an explicit Hand assignment.
                        button.PerformClick();
                        button.Cursor = Cursors.Hand;
                        assert("buttonClickAndCursorResetKeepsArrow_" + light, button.Cursor == panel.Cursor);
                        // The I-beam and wait cursors must not be replaced by the imported arrow.
                        assert("textAndWaitRemainDedicated_" + light, text.Cursor != panel.Cursor && wait.Cursor == Cursors.WaitCursor);
                    }
                    // Remove the imported arrow after proving button/arrow sharing.
                    ImportedStationCursors.Active.Clear();
                    ThemeCursors.Apply(panel, false);
                    ThemeCursors.Apply(button, false);
                    // Without imported cursors, the button's cursor must again differ from the
                    // panel's arrow, and the arrow returns to 32 pixels.
                    assert("restoreDefaultRecoversSeparateHand", panel.Cursor != button.Cursor && ImportedStationCursors.NativeWidth(panel.Cursor) == 32);
                    // Reloading restores the two imported cursors that the restart and
                    // invalid-scheme checks compare against.
                    ImportedStationCursors.Load(copied);
                }
                using (var chart = new StationWaveChart { Size = new Size(420, 280) })
                {
                    chart.ChartAreas.Add(new ChartArea("cursor-test"));
                    var series = new Series("cursor-test") { ChartType = SeriesChartType.Line };
                    series.Points.AddXY(0, 0); series.Points.AddXY(1, 1);
                    chart.Series.Add(series);
                    ThemeCursors.Apply(chart, false);
                    _ = chart.Handle; // Creating the hosted control must not switch its window DPI.
                    using (var graphics = chart.CreateGraphics())
                        assert("chartHandleCreationKeepsWindowDpiScale", ImportedStationCursors.NativeWidth(chart.Cursor) == (int)Math.Round(72f * graphics.DpiX / 96d));
                    foreach (bool light in new[] { false, true })
                    {
                        ThemeCursors.Apply(chart, light);
                        // This width after Apply is the baseline for the movement and drag checks
                        // in this pass.
                        int expected = ImportedStationCursors.NativeWidth(chart.Cursor);
                        report.Add("chartBeforeMove_" + light + "=" + expected);
                        // OnMouseEnter and OnMouseMove are protected, so reflection drives the
                        // chart's own mouse handling without a real pointer.
                        typeof(Control).GetMethod("OnMouseEnter", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(chart, new object[] { EventArgs.Empty });
                        var points = new[] { new Point(1, 1), new Point(100, 100), new Point(390, 260) };
                        foreach (Point point in points)
                            typeof(Chart).GetMethod("OnMouseMove", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(chart, new object[] { new MouseEventArgs(MouseButtons.None, 0, point.X, point.Y, 0) });
                        assert("chartMovementKeepsImportedSize_" + light, ImportedStationCursors.NativeWidth(chart.Cursor) == expected);
                        // Switching to SizeAll and back to the theme arrow stands in for a drag
                        // start and release.
                        chart.Cursor = Cursors.SizeAll;
                        chart.Cursor = ThemeCursors.Arrow(light);
                        assert("chartDragReleaseKeepsImportedSize_" + light, ImportedStationCursors.NativeWidth(chart.Cursor) == expected);
                    }
                }
                assert("darkThemeSilverLightThemeBlack", brightness[0] > brightness[1] + .2);
                report.Add("arrowBrightness=" + brightness[0] + "," + brightness[1]);
                // After the move, a reload can only succeed from the copied files, not the
                // originals.
                Directory.Move(root, root + "-moved");
                ImportedStationCursors.Active.Clear();
                // Clearing the path and map first means any values seen afterwards come from the
                // settings load.
                cursorSchemePath = "";
                LoadAppearanceSettings(); // Simulates application restart.
                assert("restartAndSourceMoveKeepsScheme", cursorSchemePath == copied && ImportedStationCursors.Active.Count == 2 && ImportedStationCursors.DisplayScale == 2.25 && ThemeCursors.Arrow(false) != ThemeCursors.Arrow(true));
                string badScheme = Path.Combine(directory, "invalid.wrcursor");
                // Each text is expected to be rejected: missing files, a path leaving the folder,
                // a duplicate key, header version 2, a NaN scale, and a scale of 4.
                foreach (string content in new[] {
                    "WRGS-CURSOR 1\nDarkArrow=missing.cur\nLightArrow=missing.cur",
                    "WRGS-CURSOR 1\nDarkArrow=../outside.cur\nLightArrow=light.cur",
                    "WRGS-CURSOR 1\nDarkArrow=dark.cur\nDarkArrow=dark.cur\nLightArrow=light.cur",
                    "WRGS-CURSOR 2\nDarkArrow=dark.cur\nLightArrow=light.cur",
                    "WRGS-CURSOR 1\nScale=NaN\nDarkArrow=dark.cur\nLightArrow=light.cur",
                    "WRGS-CURSOR 1\nScale=4\nDarkArrow=dark.cur\nLightArrow=light.cur"
                })
                {
                    File.WriteAllText(badScheme, content);
                    bool rejected = false;
                    // Any exception counts as rejection. The name suffix uses report.Count, so
                    // each of the six checks gets a distinct name.
                    try { ImportCursorFile(badScheme); } catch { rejected = true; }
                    // A rejected import must leave the earlier scheme path and both cursors
                    // unchanged.
                    assert("invalidSchemePreservesPrevious_" + report.Count, rejected && cursorSchemePath == copied && ImportedStationCursors.Active.Count == 2);
                }
                string legacy = Path.Combine(directory, "legacy.wrcursor");
                // Writes key=absolute-path lines with no header; ReadScheme must still yield two
                // entries.
                File.WriteAllLines(legacy, map.Select(pair => pair.Key + "=" + pair.Value));
                assert("legacySchemeStillReadable", ImportedStationCursors.ReadScheme(legacy).Count == 2);
                // Reading a single .cur path must map the dark and light arrows to the same file.
                var single = ImportedStationCursors.ReadScheme(map["DarkArrow"]);
                assert("singleCurStillShared", single["DarkArrow"] == single["LightArrow"]);
                // Confirms the test never opened the serial port or started camera recording.
                assert("noHardwareOperations", !serial.IsOpen && !cameraRecording);
            }
            catch (Exception exception)
            {
                // The exception text is recorded and the remaining checks are skipped.
                report.Add(exception.ToString());
                valid = false;
            }
            finally
            {
                cursorSchemePath = oldScheme;
                ImportedStationCursors.DisplayScale = oldScale;
                ImportedStationCursors.Active.Clear();
                foreach (var pair in oldCursors) ImportedStationCursors.Active.Add(pair.Key, pair.Value);
                // The theme is restored last, after the original cursor map and scale are back in
                // place.
                ApplyTheme(oldLight);
                if (oldSettings != null) File.WriteAllBytes(AppearanceConfigPath, oldSettings);
                else if (File.Exists(AppearanceConfigPath)) File.Delete(AppearanceConfigPath);
            }
            // The report is written after restoration and also after an exception, so a failed run
            // still leaves its results.
            File.WriteAllLines(Path.Combine(directory, "validation.txt"), report, new UTF8Encoding(false));
            return valid;
        }
    }
}
