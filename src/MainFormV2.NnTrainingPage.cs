/*
 * Runs a built-in appearance self-test and builds the neural-network training page. The self-test
 * saves the chart appearances, the imported cursors, the cursor scheme path, the theme flag and
 * the appearance config file's bytes. It then exercises theme cursors, batch curve styling,
 * persistence and the curve editor, and restores everything in a finally block. The neural-network
 * helpers map sample fields and display names by column name, and cache parsed JSON metadata per
 * file. They also coalesce refreshes of the training column list onto the UI message loop. The
 * page builder lays out a session list, action buttons and three owner-drawn tabs, and re-runs one
 * layout closure on every resize.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using System.Globalization;
using System.Drawing;
using System.Linq;

namespace WaterRocketGroundStation {
    public partial class MainFormV2 : StationForm {
        /// <summary>
        /// Returns the AND of every check, and writes one "name=result" line per check to
        /// appearance-validation.txt plus several PNG snapshots in the given directory. The text
        /// file is written after the finally block, so it appears only when no exception escapes
        /// the try. When the config file did not exist beforehand, savedConfig stays null, and
        /// restoring deletes any file the test created.
        /// </summary>
        private bool AppearanceSelfTest(string directory) {
            EnsurePage("数据波形");
            var savedAppearances = new Dictionary<string, WaveAppearance>(waveAppearances);
            var savedCursors = new Dictionary<string, System.Windows.Forms.Cursor>(ImportedStationCursors.Active);
            string savedScheme = cursorSchemePath;
            bool savedLightTheme = lightThemeActive;
            byte[] savedConfig = File.Exists(AppearanceConfigPath) ? File.ReadAllBytes(AppearanceConfigPath) : null;
            var validation = new List<string>();
            bool passed = true;
            try {
            // Clearing the imported cursors makes the following checks run against the built-in
            // theme cursors rather than a loaded scheme.
            ImportedStationCursors.Active.Clear();
            ThemeCursors.SaveArtworkPreview(Path.Combine(directory, "cursor-defaults.png"));
            using (Button button = new Button { Cursor = Cursors.Hand })
            using (TextBox text = new TextBox { Cursor = Cursors.IBeam }) {
                // Each control must get a different cursor in light and dark themes. After
                // switching to dark, re-assigning the stock cursor must still read back as the
                // dark themed cursor, so the theme choice has to survive later plain assignments.
                ThemeCursors.Apply(button, true);
                System.Windows.Forms.Cursor lightButton = button.Cursor;
                ThemeCursors.Apply(button, false);
                passed &= button.Cursor != lightButton;
                System.Windows.Forms.Cursor darkButton = button.Cursor;
                button.Cursor = Cursors.Hand;
                passed &= button.Cursor == darkButton;
                ThemeCursors.Apply(text, true);
                lightButton = text.Cursor;
                ThemeCursors.Apply(text, false);
                passed &= text.Cursor != lightButton;
                darkButton = text.Cursor;
                text.Cursor = Cursors.IBeam;
                passed &= text.Cursor == darkButton;
            }
            validation.Add("defaultHandAndTextSwitchTheme=" + passed);
            // The dark-theme cursor is drawn at x=0 and the light one at x=48 on a 96x48 bitmap.
            // Inside the dark cursor, the pixel at (6,10) must be brighter than the one at (16,10)
            // by more than 0.25 on GetBrightness's 0–1 scale.
            using (Bitmap nativeSample = new Bitmap(96, 48))
            using (Graphics graphics = Graphics.FromImage(nativeSample)) {
                graphics.Clear(Color.FromArgb(7, 30, 44));
                ThemeCursors.DrawNativeCursor(graphics, false, 0);
                ThemeCursors.DrawNativeCursor(graphics, true, 48);
                Color darkOutline = nativeSample.GetPixel(6, 10), darkFill = nativeSample.GetPixel(16, 10);
                bool darkOutlined = darkOutline.GetBrightness() > darkFill.GetBrightness() + .25f;
                validation.Add("nativeDarkCursorHasLightFill=" + darkOutlined);
                passed &= darkOutlined;
                nativeSample.Save(Path.Combine(directory, "cursor-native.png"));
            }
            // Takes up to three distinct series tags by ordinal comparison. The batch checks below
            // need at least three, otherwise allApplied starts out false.
            string[] keys = waveChart.Series.Where(s => s.Tag is string).Select(s => (string)s.Tag)
                .Distinct(StringComparer.Ordinal).Take(3).ToArray();
            var staged = new Dictionary<string, WaveAppearance>(waveAppearances);
            // The first batch must give the first two keys Coral and Dash, while the third key is
            // never staged and must stay absent from the copy.
            StageWaveAppearanceBatch(staged, keys.Take(2), Color.Coral, ChartDashStyle.Dash, false);
            bool allApplied = keys.Length >= 3 && keys.Take(2).All(batchKey =>
                staged[batchKey].Color == Color.Coral && staged[batchKey].Dash == ChartDashStyle.Dash)
                && !staged.ContainsKey(keys[2]);
            // A null colour must leave the Coral colour in place while only the dash changes to
            // Dot.
            StageWaveAppearanceBatch(staged, keys.Take(2), null, ChartDashStyle.Dot, false);
            allApplied &= keys.Take(2).All(batchKey => staged[batchKey].Color == Color.Coral
                && staged[batchKey].Dash == ChartDashStyle.Dot);
            // The reset flag must remove only keys[0]'s entry and leave keys[1] staged.
            StageWaveAppearanceBatch(staged, keys.Take(1), null, null, true);
            allApplied &= !staged.ContainsKey(keys[0]) && staged.ContainsKey(keys[1]);
            validation.Add("batchCurveSelectedOnlyPartialApplyAndReset=" + allApplied);
            passed &= allApplied;

            // Rendering changes and theme writes may repaint or touch backing storage, but
            // neither may alter or discard explicitly configured curve appearance.
            waveAppearancePreviewForTest = true;
            try {
                foreach (bool light in new[] { true, false, true }) {
                    ApplyTheme(light);
                    EditWaveAppearance(null, EventArgs.Empty);
                }
            }
            finally { waveAppearancePreviewForTest = false; }
            // The first chart series gets an explicit appearance that must survive a save, clear
            // and load round trip. Colours are compared with ToArgb because Color equality also
            // compares how the colour was created, not just its ARGB value.
            Series selectedSeries = waveChart.Series[0];
            string selectedKey = (string)selectedSeries.Tag;
            waveAppearances[selectedKey] = new WaveAppearance(Color.FromArgb(174, 61, 153), ChartDashStyle.DashDot);
            cursorSchemePath = "";
            SaveAppearanceSettings();
            waveAppearances.Clear();
            LoadAppearanceSettings();
            bool preserved = waveAppearances[selectedKey].Color.ToArgb() == Color.FromArgb(174, 61, 153).ToArgb()
                && waveAppearances[selectedKey].Dash == ChartDashStyle.DashDot;
            // Applying either theme and changing the rendering density must not override the
            // series' configured colour or dash, nor change it away from a line chart.
            foreach (bool light in new[] { true, false }) {
                ApplyThemeToControl(waveChart, light);
                UpdateWaveRenderingDensity(10000);
                preserved &= selectedSeries.Color.ToArgb() == Color.FromArgb(174, 61, 153).ToArgb()
                    && selectedSeries.BorderDashStyle == ChartDashStyle.DashDot
                    && selectedSeries.ChartType == SeriesChartType.Line;
            }
            // A freshly created series resolved through WaveCurveKey(0, 0) must end up with the
            // same colour and dash as the first series.
            using (Series dense = Line("test", "A0", Color.Blue)) {
                ApplyWaveAppearance(dense, WaveCurveKey(0, 0));
                preserved &= dense.Color == selectedSeries.Color && dense.BorderDashStyle == selectedSeries.BorderDashStyle;
            }
            // A key made of the curve key, a tab and a file path holds a per-file override. The
            // matching path must get Brown/Dot, and a different path must fall back to the plain
            // curve appearance.
            string comparisonKey = WaveCurveKey(0, 0) + "\tC:\\test\\flight.tee";
            waveAppearances[comparisonKey] = new WaveAppearance(Color.Brown, ChartDashStyle.Dot);
            using (Series comparison = Line("file", "A0", Color.Blue)) {
                ApplyWaveAppearance(comparison, comparisonKey);
                preserved &= comparison.Color == Color.Brown && comparison.BorderDashStyle == ChartDashStyle.Dot;
                ApplyWaveAppearance(comparison, WaveCurveKey(0, 0) + "\tC:\\test\\other.tee");
                preserved &= comparison.Color == selectedSeries.Color && comparison.BorderDashStyle == selectedSeries.BorderDashStyle;
            }
            passed &= preserved;
            validation.Add("curvePersistenceThemeDenseRendererAndComparison=" + preserved);

            // Writes a light and a dark test cursor and a scheme that names them by relative file
            // name. The scheme path is saved, the active cursors are cleared, and reloading
            // settings must restore both entries with distinct light and dark arrows.
            string cursorTest = Path.Combine(directory, "cursor-import");
            Directory.CreateDirectory(cursorTest);
            string lightCursor = Path.Combine(cursorTest, "light.cur");
            string darkCursor = Path.Combine(cursorTest, "dark.cur");
            string validScheme = Path.Combine(cursorTest, "test.wrcursor");
            ThemeCursors.WriteTestCursor(lightCursor, true);
            ThemeCursors.WriteTestCursor(darkCursor, false);
            File.WriteAllLines(validScheme, new[] { "LightArrow=light.cur", "DarkArrow=dark.cur" }, new UTF8Encoding(false));
            ImportedStationCursors.Load(validScheme);
            cursorSchemePath = validScheme;
            SaveAppearanceSettings();
            ImportedStationCursors.Active.Clear();
            LoadAppearanceSettings();
            bool cursorImported = ImportedStationCursors.Active.Count == 2
                && ThemeCursors.Arrow(true) != ThemeCursors.Arrow(false);
            // A panel with the plain arrow cursor must switch to a different cursor between themes
            // once the imported scheme is active.
            using (Panel probe = new Panel { Cursor = Cursors.Arrow }) {
                ThemeCursors.Apply(probe, true);
                var lightProbe = probe.Cursor;
                ThemeCursors.Apply(probe, false);
                cursorImported &= probe.Cursor != lightProbe;
            }
            // The bad scheme names a missing file. Loading it must throw, and the dark arrow must
            // remain the previously active one, so a failed load may not partially replace
            // cursors.
            string invalidScheme = Path.Combine(cursorTest, "bad.wrcursor");
            File.WriteAllText(invalidScheme, "LightArrow=missing.cur\nDarkArrow=dark.cur");
            System.Windows.Forms.Cursor previous = ThemeCursors.Arrow(false);
            bool rejected = false;
            try { ImportedStationCursors.Load(invalidScheme); }
            catch { rejected = true; }
            cursorImported &= rejected && ThemeCursors.Arrow(false) == previous;
            passed &= cursorImported;
            validation.Add("cursorSchemeRelativePathsPersistenceThemeAndInvalidRollback=" + cursorImported);
            // Reading a single .cur file as a scheme must yield exactly two entries, LightArrow
            // and DarkArrow, pointing to the same path. Loading it must then activate both keys.
            var cursorPaths = ImportedStationCursors.ReadScheme(lightCursor);
            bool sharedModernCursor = cursorPaths.Count == 2 && cursorPaths["LightArrow"] == cursorPaths["DarkArrow"];
            ImportedStationCursors.Load(lightCursor);
            sharedModernCursor &= ImportedStationCursors.Active.ContainsKey("LightArrow")
                && ImportedStationCursors.Active.ContainsKey("DarkArrow");
            passed &= sharedModernCursor;
            validation.Add("singleCurUsedForBothThemes=" + sharedModernCursor);

            // Plain string equality is used here, so the scheme directory must be built exactly as
            // dataDir combined with the folder name.
            bool parameterDirectoryReady = Directory.Exists(ParameterSchemeDirectory)
                && ParameterSchemeDirectory == Path.Combine(dataDir, "参数方案");
            passed &= parameterDirectoryReady;
            validation.Add("parameterSchemeDirectoryFollowsDataRoot=" + parameterDirectoryReady);

            // The 80 ms timer's Tick fires through the UI message loop, so the handler can find
            // and drive the editor, located by its window caption, while EditWaveAppearance has
            // not yet returned.
            bool editorLayout = false, editorCancelled = false;
            EventHandler close = null;
            using (Timer timer = new Timer { Interval = 80 }) {
                timer.Tick += close = (s, e) => {
                    Form editor = Application.OpenForms.Cast<Form>()
                        .FirstOrDefault(form => form.Text == "曲线颜色与样式");
                    // Until the editor window exists, the handler returns and waits for the next
                    // tick. Stopping the timer makes the checks and the cancel below run only
                    // once.
                    if (editor == null) return;
                    timer.Stop();
                    // The layout check requires exactly one ComboBox and one DataGridView. Every
                    // button's client area must fit its single-line text without mnemonic
                    // handling, plus its own padding, in both width and height.
                    Button[] buttons = AllControls(editor).OfType<Button>().ToArray();
                    editorLayout = AllControls(editor).OfType<ComboBox>().Count() == 1
                        && AllControls(editor).OfType<DataGridView>().Count() == 1
                        && buttons.All(button => button.ClientSize.Width >= TextRenderer.MeasureText(
                                button.Text, button.Font, Size.Empty,
                                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width
                            + button.Padding.Horizontal
                            && button.ClientSize.Height >= button.Font.Height + button.Padding.Vertical);
                    using (Bitmap bitmap = new Bitmap(editor.Width, editor.Height))
                    {
                        editor.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size));
                        bitmap.Save(Path.Combine(directory, "curve-appearance-editor.png"));
                    }
                    // Picks style index 4 in the last combo box and then presses Cancel. The check
                    // after the timer block requires the saved dash to still be DashDot, so
                    // cancelling must discard the edit.
                    var styleInput = AllControls(editor).OfType<ComboBox>().Last();
                    styleInput.SelectedIndex = 4;
                    buttons.Single(button => button.Text == "取消").PerformClick();
                    editorCancelled = true;
                };
                timer.Start();
                EditWaveAppearance(null, EventArgs.Empty);
            }
            passed &= editorLayout && editorCancelled && waveAppearances[selectedKey].Dash == ChartDashStyle.DashDot;
            validation.Add("curveEditorLayoutAndCancelLeavesPreferences="
                + (editorLayout && editorCancelled && waveAppearances[selectedKey].Dash == ChartDashStyle.DashDot));
            }
            finally {
            // Restores the appearances, cursors, scheme path and config file captured at the
            // start, then reapplies the saved theme so the form looks as it did before the test.
            waveAppearances.Clear();
            foreach (var pair in savedAppearances) waveAppearances[pair.Key] = pair.Value;
            ImportedStationCursors.Active.Clear();
            foreach (var pair in savedCursors) ImportedStationCursors.Active[pair.Key] = pair.Value;
            cursorSchemePath = savedScheme;
            if (savedConfig == null) { if (File.Exists(AppearanceConfigPath)) File.Delete(AppearanceConfigPath); }
            else File.WriteAllBytes(AppearanceConfigPath, savedConfig);
            ApplyTheme(savedLightTheme);
            }
            File.WriteAllLines(Path.Combine(directory, "appearance-validation.txt"), validation, new UTF8Encoding(false));
            return passed;
        }
        /// <summary>
        /// Column names starting with "user" in any letter case, followed by 1 to 12, read UserData
        /// at index-1; for example "User3" reads UserData[2]. "user13" falls through to the switch
        /// and returns 0. All other names match case-sensitively, "altitude" aliases position_z_m,
        /// sbus_active becomes 1 or 0, and null or unknown names return 0.
        /// </summary>
        private static double NnField(Sample s, string col) {
            int idx;
            if (col != null && col.StartsWith("user", StringComparison.OrdinalIgnoreCase)
                    && int.TryParse(col.Substring(4), NumberStyles.Integer, CultureInfo.InvariantCulture, out idx)
                    && idx >= 1 && idx <= 12) return s.UserData[idx - 1];
            switch (col) {
                case "time": return s.T;
                case "roll": return s.Angle[0]; case "pitch": return s.Angle[1]; case "yaw": return s.Angle[2];
                case "target_roll": return s.Setpoint[0]; case "target_pitch": return s.Setpoint[1]; case "target_yaw": return s.Setpoint[2];
                case "rate_roll": return s.Rate[0]; case "rate_pitch": return s.Rate[1]; case "rate_yaw": return s.Rate[2];
                case "accel_x": return s.Acceleration[0]; case "accel_y": return s.Acceleration[1]; case "accel_z": return s.Acceleration[2];
                case "torque_roll": return s.Torque[0]; case "torque_pitch": return s.Torque[1]; case "torque_yaw": return s.Torque[2];
                case "position_x_m": return s.Position[0]; case "position_y_m": return s.Position[1]; case "position_z_m": return s.Position[2]; case "altitude": return s.Position[2];
                case "vx": return s.Velocity[0]; case "vy": return s.Velocity[1]; case "vz": return s.Velocity[2];
                case "latitude": return s.Latitude; case "longitude": return s.Longitude;
                case "pwm_pe9_us": return s.Pwm[0]; case "pwm_pe11_us": return s.Pwm[1]; case "pwm_pd12_us": return s.Pwm[2]; case "pwm_pd13_us": return s.Pwm[3];
                case "mag_x": return s.Mag[0]; case "mag_y": return s.Mag[1]; case "mag_z": return s.Mag[2];
                case "sbus_active": return s.HasSbus ? 1 : 0;
                case "sbus1": return s.Sbus[0]; case "sbus2": return s.Sbus[1]; case "sbus3": return s.Sbus[2]; case "sbus4": return s.Sbus[3]; case "sbus5": return s.Sbus[4];
                case "sbus6": return s.Sbus[5]; case "sbus7": return s.Sbus[6]; case "sbus8": return s.Sbus[7]; case "sbus9": return s.Sbus[8]; case "sbus10": return s.Sbus[9];
                case "frame_id": return s.FrameId; case "updated_mask": return s.UpdatedMask;
                default: return 0;
            }
        }
        /// <summary>
        /// User columns here are bounded by userDataNames.Length rather than 12. If the user column
        /// "user2" has the name text "baro", the result is "baro（user2）", and blank or
        /// whitespace-only text gives back "user2". Other columns map by their position in
        /// NnColumnNames to NnColumnLabels, falling back to the raw name when absent or past the
        /// label array's end.
        /// </summary>
        private string NnDisplayName(string column) {
            if (string.IsNullOrEmpty(column)) return "";
            int idx;
            if (column.StartsWith("user", StringComparison.OrdinalIgnoreCase) &&
                int.TryParse(column.Substring(4), NumberStyles.Integer, CultureInfo.InvariantCulture, out idx) &&
                idx >= 1 && idx <= userDataNames.Length) {
                string name = userDataNames[idx - 1].Text == null ? "" : userDataNames[idx - 1].Text.Trim();
                return string.IsNullOrEmpty(name) ? column : name + "（" + column + "）";
            }
            int i = Array.IndexOf(NnColumnNames, column);
            if (i < 0 || i >= NnColumnLabels.Length) return column;
            return NnColumnLabels[i];
        }
        /// <summary>
        /// A cached result is reused only while both the file's UTC last-write time and its length
        /// still match. Otherwise the JSON is parsed again, nnMetadataReadCount is incremented and
        /// the entry is replaced. MaxJsonLength is raised so large metadata files do not exceed the
        /// serializer's default limit.
        /// </summary>
        private Dictionary<string, object> NnReadMetadata(string path) {
            FileInfo info = new FileInfo(path);
            NnMetadataCacheEntry cached;
            if (nnMetadataCache.TryGetValue(path, out cached) &&
                cached.Modified == info.LastWriteTimeUtc && cached.Length == info.Length) return cached.Data;
            var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            var data = serializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(path));
            nnMetadataReadCount++;
            nnMetadataCache[path] = new NnMetadataCacheEntry { Modified = info.LastWriteTimeUtc, Length = info.Length, Data = data };
            return data;
        }
        /// <summary>
        /// Always marks the column list dirty, but posts at most one refresh at a time. Nothing is
        /// posted while the sets are updating, while a refresh is already queued, or before the
        /// window handle exists, because BeginInvoke needs a handle.
        /// </summary>
        private void NnQueueTrainColumns() {
            nnTrainColumnsDirty = true;
            if (nnTrainSetsUpdating || nnTrainColumnsQueued || !IsHandleCreated) return;
            nnTrainColumnsQueued = true;
            // The generation is captured now and compared when the callback runs, so a later
            // generation change makes the pending refresh do nothing.
            int generation = nnTrainColumnsGeneration;
            BeginInvoke(new MethodInvoker(() => {
                if (generation != nnTrainColumnsGeneration) return;
                nnTrainColumnsQueued = false;
                // The refresh is skipped when the sets control is missing, disposed or hidden.
                if (nnTrainSets == null || nnTrainSets.IsDisposed || !nnTrainSets.Visible) return;
                NnPopulateTrainColumns();
            }));
        }
        private string NnModelDir { get { return Path.Combine(dataDir, "神经网络模型"); } }
        /// <summary>
        /// With no current session, this and the paths derived from it are empty strings rather
        /// than null, and each derived path checks for empty before combining.
        /// </summary>
        private string nnSessionDir { get { return nnCurrentSession == null ? "" : nnCurrentSession.Dir; } }
        private string NnSessionDataDir { get { return string.IsNullOrEmpty(nnSessionDir) ? "" : Path.Combine(nnSessionDir, "数据集"); } }
        private string NnSharedDatasetDir { get { return Path.Combine(dataDir, "神经网络数据集库"); } }
        private string NnSessionJson { get { return string.IsNullOrEmpty(nnSessionDir) ? "" : Path.Combine(nnSessionDir, "session.json"); } }
        /// <summary>
        /// Builds the page's controls, adds the three tab pages and fills each one, then adds
        /// everything to the page. The layout closure is run once immediately and again on every
        /// resize of the page.
        /// </summary>
        private Panel NnTrainingPage() {
            var p = Page("神经网络训练");
            var title = L("神经网络训练", 15, cyan); var note = L("当前训练模块统一管理数据收集、后台训练与模型推理。", 12, Color.White);
            title.AutoSize = false; title.TextAlign = ContentAlignment.MiddleLeft;
            note.AutoSize = false; note.TextAlign = ContentAlignment.MiddleLeft;
            nnNewModelButton = B("＋ 新开模型", NnStartNewModel);
            nnPackButton = B("结束并打包当前模型", NnPackModel);
            nnSessionLabel = L("当前模型：未开始", 12, Color.FromArgb(145, 185, 210));
            nnSessionLabel.AutoSize = false;
            nnSessionList = new StationModelListBox { Font = new Font("Microsoft YaHei UI", 11.5f) };
            // The handler ignores selection changes made while sessions are being refreshed,
            // during a range selection, or with anything other than exactly one item selected. It
            // switches only when the chosen item is a different object from the current session.
            nnSessionList.SelectedIndexChanged += (_, __) => {
                if (nnRefreshingSessions || ((StationModelListBox)nnSessionList).RangeSelecting || nnSessionList.SelectedItems.Count != 1) return;
                var session = nnSessionList.SelectedItem as NnSessionInfo;
                if (session != null && !ReferenceEquals(session, nnCurrentSession)) NnSelectSession(session);
            };
            nnDeleteSessionButton = B("删除选中模型", NnDeleteSession);
            // Setting SuppressKeyPress as well as Handled keeps the Delete key from being
            // processed further by the list after the delete handler runs.
            nnSessionList.KeyDown += (sender, e) => { if (e.KeyCode == Keys.Delete) { e.Handled = e.SuppressKeyPress = true; NnDeleteSession(sender, EventArgs.Empty); } };

            // 采用三个独立页面，而不是在一个超长面板中用滚动条把数据采集、训练和推理塞在一起。
            var tabs = new ThemedTabControl {
                Font = new Font("Microsoft YaHei UI", 12.0f, FontStyle.Bold),
                ItemSize = new Size(230, 48), SizeMode = TabSizeMode.Fixed, DrawMode = TabDrawMode.OwnerDrawFixed };
            var collectPage = new TabPage("数据收集") { BackColor = bg };
            var trainPage = new TabPage("模型训练") { BackColor = bg };
            var inferPage = new TabPage("模型推理") { BackColor = bg };
            tabs.DrawItem += (_, e) => {
                // The colours are blue, green and orange for the three tabs. The index is clamped
                // into 0..2, so any other index reuses the nearest colour.
                Color[] colors = new[] { Color.FromArgb(26, 128, 180), Color.FromArgb(31, 158, 111), Color.FromArgb(221, 128, 34) };
                Color color = colors[Math.Max(0, Math.Min(colors.Length - 1, e.Index))];
                // With smoothUi on, the shared tab renderer draws the tab. Otherwise the selected
                // tab is filled with a colour lightened by 0.18 and every tab gets centred white
                // text.
                if (smoothUi) { DrawUnifiedTab(tabs, e, color); return; }
                bool selected = (e.State & DrawItemState.Selected) != 0;
                using (Brush background = new SolidBrush(selected ? ControlPaint.Light(color, .18f) : color))
                    e.Graphics.FillRectangle(background, e.Bounds);
                using (StringFormat format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                    e.Graphics.DrawString(tabs.TabPages[e.Index].Text, tabs.Font, Brushes.White, e.Bounds, format);
            };
            // The pages join the tabs before they are built, so a layout that runs while a page is
            // built sees it sized by the tabs and hidden until chosen.
            tabs.TabPages.Add(collectPage); tabs.TabPages.Add(trainPage); tabs.TabPages.Add(inferPage);
            BuildNnCollectTab(collectPage);
            BuildNnTrainTab(trainPage);
            BuildNnInferTab(inferPage);

            // In WinForms a control added earlier sits higher in the z-order, so the tab control
            // is drawn above the labels and buttons wherever their bounds overlap.
            p.Controls.Add(tabs); p.Controls.Add(note); p.Controls.Add(title);
            p.Controls.Add(nnSessionLabel); p.Controls.Add(nnPackButton); p.Controls.Add(nnNewModelButton); p.Controls.Add(nnDeleteSessionButton); p.Controls.Add(nnSessionList);
            MethodInvoker layout = delegate {
                // Sizes are clamped to at least 640x480 before layout. At width 1200 the left
                // column is 232, sx is 262 and sw is 923, so rightW is 270 and the pack button
                // starts at x 915.
                int width = Math.Max(640, p.ClientSize.Width), height = Math.Max(480, p.ClientSize.Height);
                int titleH = Math.Max(38, title.Font.Height + 12);
                int noteH = Math.Max(34, note.Font.Height + 12);
                title.SetBounds(15, 6, width - 30, titleH);
                note.SetBounds(15, title.Bottom + 2, width - 30, noteH);
                int top = Math.Max(86, note.Bottom + 8);
                int left = width < 1250 ? 232 : 270;
                nnNewModelButton.SetBounds(15, top, left, 46);
                // The session list gets the height between the new-model button and the delete
                // button, with a minimum of 120. The delete button's top is height - 116, also
                // floored at 120.
                nnSessionList.SetBounds(15, top + 58, left, Math.Max(120, height - top - 178));
                nnDeleteSessionButton.SetBounds(15, Math.Max(120, height - 116), left, 46);
                int sx = 15 + left + 15, sw = Math.Max(320, width - 15 - sx);
                int rightW = sw < 570 ? 218 : 270;
                nnPackButton.SetBounds(sx + sw - rightW, top, rightW, 46);
                nnSessionLabel.SetBounds(sx, top, Math.Max(80, sw - rightW - 16), 46);
                int tabY = top + 58;
                tabs.SetBounds(sx, tabY, sw, Math.Max(260, height - tabY - 14));
                // The tab header width is a third of the tab client width minus 6, with a minimum
                // of 150, so the three headers fill the strip.
                tabs.ItemSize = new Size(Math.Max(150, (tabs.ClientSize.Width - 6) / 3), 48);
            };
            p.Resize += delegate { layout(); };
            layout();
            // Every label under the page gets a tag only if it has none, and any font smaller than
            // 11.5 is raised to 11.5 while keeping its family and style.
            foreach (Label current in AllControls(p).OfType<Label>()) {
                if (current.Tag == null) current.Tag = "readable-explanation";
                if (current.Font.Size < 11.5f) current.Font = new Font(current.Font.FontFamily, 11.5f, current.Font.Style);
            }
            // The session label is refreshed once the page is built, so it reflects the current
            // session rather than its initial text.
            NnUpdateSessionLabel();
            return p;
        }
    }
}
