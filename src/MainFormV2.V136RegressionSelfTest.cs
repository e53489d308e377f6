/*
 * Runs a long regression pass over the ground-station window and reports whether every area still
 * behaves as expected. The steps cover grid editing, row colours, storage relocation, preview
 * layout, wave downsampling and zoom, protocol parsing, custom text encoding, user-name metadata,
 * typography and the PWM axis. They drive the live form through its own members and pump the
 * message loop with Application.DoEvents so that layout and painting settle before measurements
 * are taken. Each area adds a named result line to a list, and the list is written to
 * validation.txt in the output folder. Snapshots are saved beside it as PNG files. The method
 * returns true only when all folded results hold.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using Microsoft.Win32;

namespace WaterRocketGroundStation
{
    public partial class MainFormV2 : StationForm
    {
        /// <summary>
        /// Returns true only if every sub-check passes, and records one text line per check whether
        /// it passes or not. It mutates live state: the theme, the current page, the wave data, the
        /// storage paths and the user names. Some of that state is restored before it returns, so
        /// it should run only when the form is not in real use.
        /// </summary>
        internal bool V136RegressionSelfTest()
        {
            // All artefacts, including screenshots, the storage test folders and validation.txt,
            // go under the output/v1.36-validation folder in the application base directory.
            // CreateDirectory does nothing if the folder already exists.
            string outputDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "output", "v1.36-validation");
            Directory.CreateDirectory(outputDir);
            List<string> checks = new List<string>();
            bool appearanceOk = AppearanceSelfTest(outputDir);
            bool interactionOk = V1363InteractionSelfTest(outputDir);
            // The interaction result is folded into appearanceOk, so the final return covers it
            // without listing it separately. The two results still get separate lines in the
            // report.
            appearanceOk = appearanceOk && interactionOk;
            checks.Add("v1363FirstNavigationImeAndFormulaLayout=" + interactionOk);
            checks.Add("curveCursorAndSchemeAppearance=" + appearanceOk);
            // Passes only if the bundled board example code and the protocol text contain these
            // exact marker strings. Any rewording of those texts fails this check.
            bool documentationOk = BoardExampleCode().Contains("wrgs_receive_byte") &&
                                   BoardExampleCode().Contains("ERR UNSUPPORTED") &&
                                   ProtocolDocumentation().Contains("至少间隔 500 ms");
            appearanceOk = appearanceOk && documentationOk;
            checks.Add("bundledProtocolAndBoardExampleHaveCurrentCommands=" + documentationOk);
            bool scrollReplacementOk = StationScrollReplacement.SelfTest(outputDir);
            bool neuralScrollOk = NeuralPopulatedScrollSelfTest(outputDir);
            // Results are folded in the same way here: the neural-page scroll check and, on the
            // next lines, the context menu check are folded into scrollReplacementOk.
            scrollReplacementOk = scrollReplacementOk && neuralScrollOk;
            checks.Add("neuralPopulatedListsKeepOpaqueScrollStrips=" + neuralScrollOk);
            scrollReplacementOk = scrollReplacementOk && StationContextMenus.SelfTest(outputDir);
            checks.Add("customScrollbarReplacementDeepLightAndPosition=" + scrollReplacementOk);
            // The grid checks below need the page to be visible and laid out. DoEvents lets that
            // happen, because GetCellDisplayRectangle returns an empty rectangle for cells that
            // are not shown.
            ShowPage("串口通讯", false);
            Application.DoEvents();
            // Picks the first row for which BoardParameterIsInteger is false. The fractional test
            // value 3.125 is typed into this row. First throws if no row qualifies.
            DataGridViewRow integerRow = boardParameterGrid.Rows.Cast<DataGridViewRow>()
                .First(r => !BoardParameterIsInteger(r));
            boardParameterGrid.CurrentCell = integerRow.Cells["Value"];
            boardParameterGrid.BeginEdit(true);
            ((TextBox)boardParameterGrid.EditingControl).Text = "3.125";
            // The target is the row directly below the source row. This requires the source row
            // not to be the last row, or the indexer throws.
            DataGridViewRow targetRow = boardParameterGrid.Rows[integerRow.Index + 1];
            Rectangle targetCell = boardParameterGrid.GetCellDisplayRectangle(
                boardParameterGrid.Columns["Value"].Index, targetRow.Index, false);
            // Packs the cell centre into the mouse-message lParam, with y in the high 16 bits and
            // x in the low 16 bits. Example: a cell at Left 100, Width 80, Top 40, Height 22 gives
            // x 140 and y 51, which packs to (51 << 16) | 140 = 3342476.
            IntPtr clickPoint = (IntPtr)(((targetCell.Top + targetCell.Height / 2) << 16) |
                                         (targetCell.Left + targetCell.Width / 2));
            // Sends the Win32 messages 0x0201 (left button down, with wParam 1 meaning the left
            // button is held) and then 0x0202 (button up). This makes the grid run its real mouse
            // handling while the editor still holds uncommitted text.
            SendMessage(boardParameterGrid.Handle, 0x0201u, (IntPtr)1, clickPoint);
            SendMessage(boardParameterGrid.Handle, 0x0202u, IntPtr.Zero, clickPoint);
            Application.DoEvents();
            // Passes when the click moved the current cell to the target row's Value cell and also
            // committed the typed 3.125 into the source cell.
            bool mouseNavigationOk = ReferenceEquals(boardParameterGrid.CurrentCell, targetRow.Cells["Value"]) &&
                                     Convert.ToString(integerRow.Cells["Value"].Value) == "3.125";
            boardParameterGrid.EndEdit();
            Application.DoEvents();
            checks.Add("mouseEditNavigation=" + mouseNavigationOk);
            bool invalidNavigationOk = true;
            // Tries three unacceptable editor texts: an empty string, a lone dot, and 33 nines.
            // Each is tried with the right and then the left button, which makes six rounds. Each
            // round checks both that the click is refused and that the grid recovers afterwards.
            foreach (string invalidText in new[] { "", ".", new string('9', 33) })
            {
                foreach (MouseButtons mouseButton in new[] { MouseButtons.Right, MouseButtons.Left })
                {
                    boardParameterGrid.CurrentCell = integerRow.Cells["Value"];
                    boardParameterGrid.BeginEdit(true);
                    // The cast with "as" gives null if the editing control is not a TextBox, and
                    // the next line would then throw. The grid must therefore use a TextBox editor
                    // for the Value column.
                    TextBox editor = boardParameterGrid.EditingControl as TextBox;
                    editor.Text = invalidText;
                    // This time the click aims at the Parameter column of the target row, not the
                    // Value column.
                    Rectangle target = boardParameterGrid.GetCellDisplayRectangle(
                        boardParameterGrid.Columns["Parameter"].Index, targetRow.Index, false);
                    boardParameterGrid.TestPointerClick(mouseButton,
                        new Point(target.Left + target.Width / 2, target.Top + target.Height / 2));
                    // A refused click must leave the grid exactly as it was. The current cell
                    // stays on the source cell, edit mode stays on, the invalid text remains in
                    // the editor, no mouse capture is left behind, and the stored value is still
                    // the 3.125 committed earlier.
                    invalidNavigationOk = invalidNavigationOk &&
                        ReferenceEquals(boardParameterGrid.CurrentCell, integerRow.Cells["Value"]) &&
                        boardParameterGrid.IsCurrentCellInEditMode &&
                        ((TextBox)boardParameterGrid.EditingControl).Text == invalidText &&
                        !boardParameterGrid.Capture &&
                        Convert.ToString(integerRow.Cells["Value"].Value) == "3.125";
                    ((TextBox)boardParameterGrid.EditingControl).Text = "3.125";
                    // After the editor text is restored to a valid value, the same click must now
                    // succeed. The current cell must move to the Parameter cell of the target row.
                    boardParameterGrid.TestPointerClick(mouseButton,
                        new Point(target.Left + target.Width / 2, target.Top + target.Height / 2));
                    invalidNavigationOk = invalidNavigationOk &&
                        ReferenceEquals(boardParameterGrid.CurrentCell, targetRow.Cells["Parameter"]);
                    Application.DoEvents();
                }
            }
            mouseNavigationOk = mouseNavigationOk && invalidNavigationOk;
            checks.Add("invalidEditPointerNavigationPreservesEditorAndRecovery=" + invalidNavigationOk);
            // Colours are keyed by the parameter name shown in the row, not by the row index.
            string colorName = Convert.ToString(integerRow.Cells["Parameter"].Value);
            parameterRowColors[colorName] = Color.FromArgb(215, 60, 85);
            StyleBoardParameterGrid(lightThemeActive);
            // In the current theme, the row background must equal what ParameterDisplayColor
            // derives from the chosen colour. The Value cell's own style must carry the same
            // background as the row.
            bool dynamicRowOk = integerRow.DefaultCellStyle.BackColor == ParameterDisplayColor(
                parameterRowColors[colorName], lightThemeActive) && integerRow.Cells["Value"].Style.BackColor ==
                integerRow.DefaultCellStyle.BackColor;
            // Round-trips the parameter definitions through serialization. The sixth field of the
            // colour row's definition must hold the colour's ToArgb value as invariant text. For
            // (215, 60, 85) with full alpha, that is 0xFFD73C55 as a signed int, which is the text
            // "-2671531".
            var parsedColors = ParseBoardParameterDefinitions(SerializeBoardParameterDefinitions());
            dynamicRowOk = dynamicRowOk && parsedColors.Any(
                d => d[0] == colorName && d.Length >= 6 && d[5] ==
                    parameterRowColors[colorName].ToArgb().ToString(CultureInfo.InvariantCulture));
            // With light styling, the row background must be the stored colour itself.
            StyleBoardParameterGrid(true);
            dynamicRowOk = dynamicRowOk && integerRow.DefaultCellStyle.BackColor ==
                                     parameterRowColors[colorName];
            // Removing the entry and restyling must drop the custom background. This also returns
            // the grid to its state before the test.
            parameterRowColors.Remove(colorName);
            StyleBoardParameterGrid(lightThemeActive);
            dynamicRowOk = dynamicRowOk && integerRow.DefaultCellStyle.BackColor !=
                                     Color.FromArgb(215, 60, 85);
            checks.Add("rowColorPersistenceAndReset=" + dynamicRowOk);
            // Uses the first three parameters, which requires at least three rows. The third one
            // gets its own colour beforehand so the test can confirm that neither the batch apply
            // nor the batch reset touches unselected rows.
            string[] batchParameters = boardParameterGrid.Rows.Cast<DataGridViewRow>()
                .Take(3).Select(r => Convert.ToString(r.Cells["Parameter"].Value)).ToArray();
            parameterRowColors[batchParameters[2]] = Color.FromArgb(120, 80, 160);
            bool batchColorOk = true;
            using (Form batchDialog = CreateBatchParameterColorDialog())
            {
                batchDialog.Show(this);
                Application.DoEvents();
                DataGridView selection = AllControls(batchDialog).OfType<DataGridView>().Single();
                // "Select all" must tick the Include box on every row. "Select none" must then
                // leave the Apply button disabled, because nothing is chosen.
                AllControls(batchDialog).OfType<Button>().Single(b => b.Name == "BatchColorSelectAll")
                    .PerformClick();
                batchColorOk = batchColorOk && selection.Rows.Cast<DataGridViewRow>()
                    .All(r => Convert.ToBoolean(r.Cells["Include"].Value));
                AllControls(batchDialog).OfType<Button>().Single(b => b.Name == "BatchColorSelectNone")
                    .PerformClick();
                Button applyBatchColor = AllControls(batchDialog).OfType<Button>()
                    .Single(b => b.Name == "ApplyBatchParameterColor");
                batchColorOk = batchColorOk && !applyBatchColor.Enabled;
                // Ticks only the first two rows directly in the cells before the dialog is
                // snapshotted and applied.
                selection.Rows[0].Cells["Include"].Value = true;
                selection.Rows[1].Cells["Include"].Value = true;
                using (Bitmap bitmap = new Bitmap(batchDialog.Width, batchDialog.Height))
                {
                    batchDialog.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size));
                    bitmap.Save(Path.Combine(outputDir, "batch-parameter-colors.png"));
                }
                applyBatchColor.PerformClick();
                batchDialog.Close();
            }
            // After Apply, both selected parameters have entries and share one colour. The
            // colour's value is not checked. The third parameter keeps the colour it was given
            // before.
            batchColorOk = batchColorOk && parameterRowColors.ContainsKey(batchParameters[0]) &&
                parameterRowColors.ContainsKey(batchParameters[1]) &&
                parameterRowColors[batchParameters[0]] == parameterRowColors[batchParameters[1]] &&
                parameterRowColors[batchParameters[2]] == Color.FromArgb(120, 80, 160);
            using (Form resetDialog = CreateBatchParameterColorDialog())
            {
                resetDialog.Show(this);
                Application.DoEvents();
                DataGridView selection = AllControls(resetDialog).OfType<DataGridView>().Single();
                // A fresh dialog is opened and only the first two rows are ticked. Reset must
                // remove their entries and leave the third parameter's colour in place.
                foreach (DataGridViewRow row in selection.Rows)
                    row.Cells["Include"].Value = row.Index < 2;
                AllControls(resetDialog).OfType<Button>().Single(b => b.Name == "ResetBatchParameterColor")
                    .PerformClick();
                resetDialog.Close();
            }
            batchColorOk = batchColorOk && !parameterRowColors.ContainsKey(batchParameters[0]) &&
                !parameterRowColors.ContainsKey(batchParameters[1]) &&
                parameterRowColors[batchParameters[2]] == Color.FromArgb(120, 80, 160);
            // Removes the remaining test colour and restyles the grid so no test colour stays on
            // the grid.
            parameterRowColors.Remove(batchParameters[2]);
            StyleBoardParameterGrid(lightThemeActive);
            dynamicRowOk = dynamicRowOk && batchColorOk;
            checks.Add("batchColorSelectionApplyReset=" + batchColorOk);
            // Remembers the current root. The finally block puts these paths back even if a step
            // throws.
            string oldStorageRoot = storageRootPath;
            bool storageLocationOk = true;
            try
            {
                string migratedRoot = Path.Combine(outputDir, "storage-location-test");
                // Choosing a folder creates an application home named WATERPOCKET inside it. The
                // data, simulation and model-library folders go under that home, and the scheme,
                // wave, video, model, dataset and event-log folders must exist afterwards.
                ChangeStorageLocation(migratedRoot);
                string appHome = Path.Combine(migratedRoot, "WATERPOCKET");
                storageLocationOk = storageLocationOk &&
                    storageRootPath == appHome &&
                    dataDir == Path.Combine(appHome, "飞行数据") &&
                    simulationDir == Path.Combine(appHome, "虚拟仿真") &&
                    modelLibraryDir == Path.Combine(appHome, "模型库");
                storageLocationOk = storageLocationOk && Directory.Exists(ParameterSchemeDirectory) &&
                    Directory.Exists(Path.Combine(dataDir, "波形")) &&
                    Directory.Exists(Path.Combine(dataDir, "视频")) &&
                    Directory.Exists(NnModelDir) &&
                    Directory.Exists(NnSharedDatasetDir) &&
                    Path.GetDirectoryName(eventLogPath) == Path.Combine(dataDir, "事件日志");
                // Selecting the home folder itself must resolve to that same folder, not to a
                // second WATERPOCKET nested inside it.
                storageLocationOk = storageLocationOk && StorageRootForSelection(appHome) == appHome;
                // Writing this file throws DirectoryNotFoundException unless the relocation
                // created the 数据 subfolder.
                string oldDataPath = Path.Combine(dataDir, "数据", "old-record.csv");
                File.WriteAllText(oldDataPath, "old-data");
                // First switches the in-memory paths back to the old root. Re-initialising must
                // then read the saved choice and land on the test home again, which shows the
                // choice was persisted. Choosing the same home again must keep it unchanged.
                ApplyStoragePaths(oldStorageRoot);
                InitializeStorageLocation();
                storageLocationOk = storageLocationOk && storageRootPath == appHome;
                ChangeStorageLocation(appHome);
                storageLocationOk = storageLocationOk && storageRootPath == appHome;
                // Snapshots the saved configuration. A path that names an existing file cannot
                // become a root; the change must throw IOException and leave both the current root
                // and the configuration file unchanged.
                string originalConfig = File.ReadAllText(StorageConfigPath);
                string invalidStorageRoot = Path.Combine(outputDir, "storage-path-is-file.txt");
                File.WriteAllText(invalidStorageRoot, "not-a-directory");
                bool invalidRejected = false;
                try
                {
                    ChangeStorageLocation(invalidStorageRoot);
                }
                catch (IOException)
                {
                    invalidRejected = true;
                }
                storageLocationOk = storageLocationOk && invalidRejected &&
                    storageRootPath == appHome &&
                    File.ReadAllText(StorageConfigPath) == originalConfig;
                string activeRecord = Path.Combine(dataDir, "数据", "active-record.csv");
                // A writer is kept open on a record in the current data folder while the root
                // moves. Writing "after" must still reach that file, the old record must keep its
                // content, and dataDir must now lie under the second location.
                using (StreamWriter activeWriter = new StreamWriter(activeRecord))
                {
                    activeWriter.WriteLine("before");
                    ChangeStorageLocation(Path.Combine(outputDir, "second-storage-location"));
                    activeWriter.WriteLine("after");
                }
                storageLocationOk = storageLocationOk && File.ReadAllText(oldDataPath) == "old-data" &&
                    File.ReadAllText(activeRecord).Contains("after") &&
                    dataDir.StartsWith(Path.Combine(outputDir, "second-storage-location"), StringComparison.OrdinalIgnoreCase);
                // The settings page must offer the storage-location button and must show the
                // current root in its display text. The panel holding that display is snapshotted
                // to a PNG file.
                EnsurePage("程序设置");
                storageLocationOk = storageLocationOk && AllControls(pages["程序设置"]).OfType<Button>()
                    .Any(b => b.Name == "SelectStorageLocationButton") &&
                    storageLocationDisplay.Text.Contains(storageRootPath);
                ShowPage("程序设置", false);
                Application.DoEvents();
                Control verticalSettings = storageLocationDisplay.Parent;
                using (Bitmap layoutBitmap = new Bitmap(verticalSettings.Width, verticalSettings.Height))
                {
                    verticalSettings.DrawToBitmap(layoutBitmap, new Rectangle(Point.Empty, layoutBitmap.Size));
                    layoutBitmap.Save(Path.Combine(outputDir, "storage-path-style.png"));
                }
                ShowPage("串口通讯", false);
            }
            finally
            {
                // Runs whether or not the steps above threw, so later checks use the original
                // paths in memory.
                ApplyStoragePaths(oldStorageRoot);
            }
            dynamicRowOk = dynamicRowOk && storageLocationOk;
            checks.Add("storageLocationCreatePersistFailureAndActiveRecord=" + storageLocationOk);
            bool parameterPreviewStyleOk = true;
            // Builds a preview with two sample rows in the dark theme and then in the light theme.
            // The theme is applied both globally and to the preview form itself.
            foreach (bool lightPreview in new[] { false, true })
            {
                ApplyTheme(lightPreview);
                using (Form preview = CreateBoardParameterPreview("回归测试.wrparam",
                    new List<Tuple<string, string, string, string>>
                    {
                        Tuple.Create("Kp_att_pitch", "120.000", "3.125", "变化"),
                        Tuple.Create("PWM_CENTER_PE9_US", "1730", "1500", "变化")
                    }, null))
                {
                    ApplyThemeToControl(preview, lightPreview);
                    preview.Show(this);
                    Application.DoEvents();
                    DataGridView grid = AllControls(preview).OfType<DataGridView>().Single();
                    // At each of two window sizes, the header rectangle (row index -1) must start
                    // inside the grid and be at least four pixels taller than the measured header
                    // text. The first data row must start at or below the header's bottom.
                    // Example: if the header text measures 19 px high, the header must be at least
                    // 23 px.
                    foreach (Size size in new[] { new Size(900, 650), new Size(720, 480) })
                    {
                        preview.Size = size;
                        preview.PerformLayout();
                        Application.DoEvents();
                        Rectangle headers = grid.GetCellDisplayRectangle(0, -1, false);
                        Rectangle firstRow = grid.GetCellDisplayRectangle(0, 0, false);
                        Size minimumText = TextRenderer.MeasureText("当前值",
                            grid.ColumnHeadersDefaultCellStyle.Font ?? grid.Font);
                        int effectiveHeaderHeight = minimumText.Height;
                        parameterPreviewStyleOk = parameterPreviewStyleOk && headers.Top >= 0 &&
                            headers.Height >= effectiveHeaderHeight + 4 &&
                            firstRow.Top >= headers.Bottom;
                    }
                    using (Bitmap bitmap = new Bitmap(preview.Width, preview.Height))
                    {
                        preview.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size));
                        bitmap.Save(Path.Combine(outputDir,
                            lightPreview ? "parameter-preview-light.png" : "parameter-preview-dark.png"));
                    }
                    preview.Close();
                }
            }
            // Leaves the application in the dark theme whatever the theme was before the test.
            ApplyTheme(false);
            checks.Add("importHeaderAndFirstRow=" + parameterPreviewStyleOk);
            ShowPage("数据波形", false);
            Application.DoEvents();
            ClearWaveData();
            // Builds 200000 synthetic samples at 10 kHz, so T runs from 0 to 19.9999 s. Even
            // samples set update bit 0x01 and odd samples set 0x02. Single-sample spikes sit at
            // indices 123456 to 123458, around T 12.3456, which places them inside the 12.345 to
            // 12.347 window zoomed later.
            for (int i = 0; i < 200000; i++)
            {
                Sample s = new Sample { T = i / 10000.0, UpdatedMask = i % 2 == 0 ? 0x01 : 0x02 };
                s.Angle[0] = i == 123456 ? 800 : i == 123458 ? -700 : Math.Sin(i * 0.01);
                s.Rate[0] = i == 123457 ? 900 : Math.Cos(i * 0.02);
                waveTelemetry.Add(s);
            }
            // The index-build time is only reported in the output; it does not affect the result.
            Stopwatch indexTimer = Stopwatch.StartNew();
            EnsureWaveEnvelopeIndex();
            long indexMs = indexTimer.ElapsedMilliseconds;
            bool extremaOk = true;
            // The fixed seed makes the 40 random ranges repeat on every run. Each range starts
            // below Count - 2000 and spans 1 to 3999 samples, and the end is capped at Count.
            Random rng = new Random(136);
            for (int q = 0; q < 40; q++)
            {
                int start = rng.Next(waveTelemetry.Count - 2000);
                int endIndex = Math.Min(waveTelemetry.Count, start + rng.Next(1, 4000));
                // The indexed query must match a brute-force envelope built sample by sample with
                // AddEnvelopeSample. First, last, minimum and maximum must agree on every channel.
                WaveEnvelope fast = QueryWaveEnvelope(start, endIndex);
                WaveEnvelope exact = new WaveEnvelope();
                for (int i = start; i < endIndex; i++)
                    AddEnvelopeSample(exact, i);
                for (int channel = 0; channel < WaveChannelCount; channel++)
                    extremaOk = extremaOk && fast.First[channel] == exact.First[channel] &&
                        fast.Last[channel] == exact.Last[channel] &&
                        fast.Min[channel] == exact.Min[channel] &&
                        fast.Max[channel] == exact.Max[channel];
            }
            Stopwatch renderTimer = Stopwatch.StartNew();
            // Renders the full 0 to 20 s span with a budget of 1200 points. Both one-sample angle
            // spikes must survive the reduction. The point count must stay within the budget while
            // the raw sample list keeps all 200000 entries.
            RebuildSingleWaveRender(0, 20, 1200, null); long renderMs = renderTimer.ElapsedMilliseconds;
            bool spikesOk = waveChart.Series[0].Points.Any(p => p.YValues[0] == 800) &&
                waveChart.Series[0].Points.Any(p => p.YValues[0] == -700);
            bool bounded = WaveMaximumPointCount() <= 1200 && waveTelemetry.Count == 200000;
            // Appends a sample past the rendered span. EnsureWaveEnvelopeIndex must fold it into
            // the index, and the check then reads channel 3's maximum over the tail range of the
            // envelope.
            Sample appendedOutside = new Sample { T = 20.0001, UpdatedMask = 0x02 };
            appendedOutside.Rate[0] = 1000;
            waveTelemetry.Add(appendedOutside);
            EnsureWaveEnvelopeIndex();
            WaveEnvelope appendedOutsideEnvelope = QueryWaveEnvelope(199980, waveTelemetry.Count);
            bool liveChannelPreserved = appendedOutsideEnvelope.Max[3] == 200000;
            for (int i = 0; i < 6; i++) waveChart.Series[i].Enabled = true;
            // A render over only 12.345 to 12.347 s must show the Rate[0] spike of 900 on series
            // 3.
            RebuildSingleWaveRender(12.345, 12.347, 1200, null);
            bool localZoomOk = waveChart.Series[3].Points.Any(p => p.YValues[0] == 900);
            ChartArea localArea = waveChart.ChartAreas["A0"];
            // Sets the axis limits and zooms the scale view the way a user zoom would.
            // RebuildSingleWaveRenderForCurrentView then takes its range from that view rather
            // than from explicit arguments.
            localArea.AxisX.Minimum = 0; localArea.AxisX.Maximum = 20.001;
            localArea.AxisX.ScaleView.Zoom(12.345, 12.347);
            RebuildSingleWaveRenderForCurrentView();
            // At this zoom the plot must hold exactly one point per raw sample that updated
            // channel 3 in the window, with none dropped or merged. At least 10 such samples are
            // required, so an empty window cannot pass.
            int expectedPhysical = waveTelemetry.Count(sample =>
                sample.T >= 12.345 && sample.T <= 12.347 && WaveChannelUpdated(sample, 3));
            int actualPhysical = waveChart.Series[3].Points.Count(point =>
                point.XValue >= 12.345 && point.XValue <= 12.347);
            bool closestZoomOk = expectedPhysical == actualPhysical && expectedPhysical >= 10;
            checks.Add("closeZoomRetainsEveryReceivedUpdate=" + closestZoomOk +
                "; raw=" + expectedPhysical + "; plotted=" + actualPhysical);
            localZoomOk = localZoomOk && closestZoomOk;
            // Resetting the zoom must rebuild the whole range, so series 3 needs points both
            // before 1 s and after 19 s.
            ResetWaveZoom(null, EventArgs.Empty);
            bool localResetOk = waveChart.Series[3].Points.Any(point => point.XValue < 1.0) &&
                waveChart.Series[3].Points.Any(point => point.XValue > 19.0);
            checks.Add("resetLocalZoomRebuildsEntireWaveRange=" + localResetOk);
            localZoomOk = localZoomOk && localResetOk;
            // Switches to the two-plot compare mode with the first two quantities ticked. Only
            // area C0 is zoomed; C1 is reset to the full 0 to 20.001 s range.
            waveCompareQuantities.SetItemChecked(0, true);
            waveCompareQuantities.SetItemChecked(1, true);
            waveMode.SelectedIndex = 1; UpdateWaveMode();
            ChartArea localPlot = waveChart.ChartAreas["C0"];
            ChartArea globalPlot = waveChart.ChartAreas["C1"];
            localPlot.AxisX.ScaleView.Zoom(12.345, 12.347);
            globalPlot.AxisX.ScaleView.ZoomReset(0);
            globalPlot.AxisX.Minimum = 0; globalPlot.AxisX.Maximum = 20.001;
            RebuildSingleWaveRenderForCurrentView();
            // Series 0 must be dense inside the zoom window while series 3 still spans the full
            // range. This shows the zoom of one plot does not narrow the other.
            bool zoomAreasIndependent = waveChart.Series[0].Points.Count(point =>
                    point.XValue >= 12.345 && point.XValue <= 12.347) >= 10 &&
                waveChart.Series[3].Points.Any(point => point.XValue < 1.0) &&
                waveChart.Series[3].Points.Any(point => point.XValue > 19.0);
            checks.Add("zoomOnePhysicalPlotPreservesOtherPlotRange=" + zoomAreasIndependent);
            localZoomOk = localZoomOk && zoomAreasIndependent;
            // Undoes the zoom and compare mode, then clears the data.
            localPlot.AxisX.ScaleView.ZoomReset(0);
            waveMode.SelectedIndex = 0; UpdateWaveMode();
            ClearWaveData();
            // After a clear, one new sample must be indexed on its own: the indexed count is
            // exactly 1 and the query returns that sample as the first value.
            waveTelemetry.Add(new Sample { T = 0.0 });
            EnsureWaveEnvelopeIndex();
            bool incrementalOk = waveEnvelopeIndexed == 1 && QueryWaveEnvelope(0, 1).First[0] == 0;
            bool clearResetOk = liveChannelPreserved && incrementalOk;
            checks.Add("extremaVsRaw=" + extremaOk); checks.Add("shortSpikes=" + spikesOk);
            checks.Add("pointBudgetAndRawPreserved=" + bounded);
            checks.Add("incrementalAndReset=" + clearResetOk);
            checks.Add("zoomRestoresDetail=" + localZoomOk);
            // The render and index timings are logged for reference only and are not pass
            // conditions.
            checks.Add("samples=200000; syntheticRate=10000Hz; indexMs=" + indexMs +
                "; renderMs=" + renderMs);
            bool settingsCategoryOk = SettingsCategoriesSelfTest(outputDir);
            checks.Add("settingsCategoriesAndLayouts=" + settingsCategoryOk);
            bool serialStatusOk = SerialSignalMonitor.SelfTest();
            checks.Add("serialSignalStatus=" + serialStatusOk);
            int pendingBefore;
            // pending is read under its lock, the same object the parser's consumers lock on, so
            // the counts are consistent.
            lock (pending) pendingBefore = pending.Count;
            // This frame must not change the pending count.
            parser.Feed(new byte[] { 0xAA, 0xAA, 0xEE, 0x00, 0x42 });
            bool malformedIgnored;
            lock (pending) malformedIgnored = pending.Count == pendingBefore;
            // This frame must raise the pending count by exactly one from the starting count.
            byte[] unknownType = new byte[] { 0xAA, 0xAA, 0xF1, 0x04, 0x00, 0x00, 0x00, 0x01, 0x4A };
            parser.Feed(unknownType);
            lock (pending) malformedIgnored = malformedIgnored && pending.Count == pendingBefore + 1;
            checks.Add("unknownProtocolFramesDoNotPublishTelemetry=" + malformedIgnored);
            // The expected result is an exact UTF-8 byte sequence followed by CR LF. The second
            // case checks, by decoding, that text outside the basic plane survives and gains
            // "\r\n".
            bool customTextOk = EncodeCustomBoardText("你好").SequenceEqual(
                new byte[] { 0xE4, 0xBD, 0xA0, 0xE5, 0xA5, 0xBD, 0x0D, 0x0A });
            customTextOk = customTextOk &&
                Encoding.UTF8.GetString(EncodeCustomBoardText("hello 😀")) == "hello 😀\r\n";
            // A whitespace-only string, a string with an embedded newline, and a 257-character
            // string must each throw ArgumentException.
            foreach (string invalid in new[] { "   ", "a\nb", new string('a', 257) })
            {
                bool rejected = false;
                try { EncodeCustomBoardText(invalid); }
                catch (ArgumentException) { rejected = true; }
                customTextOk = customTextOk && rejected;
            }
            // With no COM connection open, sending must not go ahead. The status text must instead
            // ask the user to connect first.
            customBoardText.Text = "测试文字";
            SendCustomBoardText(null, EventArgs.Empty);
            customTextOk = customTextOk && customBoardTextState.Text.Contains("先连接 COM");
            checks.Add("customTextUtf8CrLfAndDisconnectedGuard=" + customTextOk);
            // Keeps the current names so the last step can put them back.
            string[] validNames = userDataNames.Select(x => x.Text).ToArray();
            int refreshCountBeforeTyping = userNameRefreshCount;
            // 101 successive text changes must not trigger a single refresh. One flush must then
            // cause exactly one refresh.
            for (int i = 100; i >= 0; i--) userDataNames[0].Text = new string('a', i);
            bool nameWorkOk = userNameRefreshCount == refreshCountBeforeTyping;
            FlushUserDataNames();
            nameWorkOk = nameWorkOk && userNameRefreshCount == refreshCountBeforeTyping + 1;
            // The first name contains a comma, a pipe and a non-ASCII letter, and the twelfth slot
            // is filled too. Both must come back unchanged from the recorded file.
            userDataNames[0].Text = "温度,压力 | μ"; userDataNames[11].Text = "第十二通道";
            string transferPath = Path.Combine(outputDir, "names-transfer.tee");
            string legacyPath = Path.Combine(outputDir, "names-legacy.tee");
            Sample namedSample = new Sample { T = 1.0 }; namedSample.UserData[0] = 12.34;
            // One file is written with the name header and one with the legacy header. The legacy
            // file must yield null names, and both files must still load one row with UserData[0]
            // within 0.00001 of 12.34.
            using (StreamWriter w = new StreamWriter(transferPath, false, Encoding.UTF8))
            { WriteRawDataHeader(w, true); w.WriteLine(TeeLine(namedSample)); }
            using (StreamWriter w = new StreamWriter(legacyPath, false, Encoding.UTF8))
            { WriteRawDataHeader(w, false); w.WriteLine(TeeLine(namedSample)); }
            string[] recordedNames = RecordedUserNames.Read(transferPath);
            nameWorkOk = nameWorkOk && recordedNames != null && recordedNames[0] == "温度,压力 | μ" &&
                recordedNames[11] == "第十二通道" && RecordedUserNames.Read(legacyPath) == null;
            nameWorkOk = nameWorkOk && Math.Abs(LoadTable(transferPath)[0].UserData[0] - 12.34) < .00001 &&
                LoadTable(legacyPath).Count == 1;
            userDataNames[0].Text = "另一台电脑名称";
            // Applying recorded names overwrites the local name, and the multi-file curve labels
            // must use the recorded twelfth name. Applying null must leave the current names
            // unchanged.
            ApplyRecordedUserNames(recordedNames);
            nameWorkOk = nameWorkOk && userDataNames[0].Text == "温度,压力 | μ" &&
                MultiTeeCurveLabels(4, recordedNames)[11] == "第十二通道";
            ApplyRecordedUserNames(null);
            nameWorkOk = nameWorkOk && userDataNames[0].Text == "温度,压力 | μ";
            // Puts back the names saved before the test.
            ApplyRecordedUserNames(validNames);
            checks.Add("userNameEditCoalescedAndTeeMetadataRoundTrip=" + nameWorkOk);
            bool telemetryStatusOk = TelemetryStatusPaintSelfTest(outputDir);
            checks.Add("telemetryFixedLinesAndCleanRepaint=" + telemetryStatusOk);
            bool parameterWorkflowOk = ParameterWorkflowSelfTest(outputDir);
            checks.Add("parameterDragSelectionOrderAndSchemeMetadata=" + parameterWorkflowOk);
            bool pageSwitchOk = PageSwitchSafetySelfTest();
            checks.Add("pageSwitchAndZeroSizeButtonSafety=" + pageSwitchOk);
            bool pageFluidityOk = PageTransitionSelfTest(outputDir);
            checks.Add("pageTransitionLiveTextStableRapidReplaceResizeAndRelease=" +
                pageFluidityOk);
            // The layout test receives the form's own theming routine as a delegate so that it can
            // theme its forms in both styles.
            bool quickComColumnsOk = QuickComScanForm.LayoutSelfTest(
                new Action<Form, bool>((form, light) => ApplyThemeToControl(form, light)), outputDir);
            checks.Add("quickComHeadersAndLayouts=" + quickComColumnsOk);
            ShowPage("神经网络训练", false);
            Application.DoEvents();
            // On the training page, the pack button must sit on the same top line as the session
            // label, at least 8 px to its right. Every label on the page must be at least 10.4 pt.
            bool neuralActionsOk = nnPackButton.Top == nnSessionLabel.Top &&
                nnSessionLabel.Right + 8 <= nnPackButton.Left;
            neuralActionsOk = neuralActionsOk && AllControls(pages["神经网络训练"]).OfType<Label>()
                .All(label => label.Font.Size >= 10.4f);
            // Uses the first tab control with exactly three tabs, and First throws if there is
            // none. Each tab is selected and snapshotted.
            TabControl trainingTabs = AllControls(pages["神经网络训练"]).OfType<TabControl>()
                .First(tab => tab.TabCount == 3);
            for (int tabIndex = 0; tabIndex < trainingTabs.TabCount; tabIndex++)
            {
                trainingTabs.SelectedIndex = tabIndex;
                Application.DoEvents();
                if (tabIndex == 1)
                {
                    // On the second tab, the layout is run and checked twice in a row, so a
                    // repeated layout pass must keep the same clearances.
                    foreach (bool sharedLibrary in new[] { false, true })
                    {
                        nnTrainLayout();
                        Application.DoEvents();
                        Control actionParent = nnTrainButton.Parent;
                        foreach (Control control in actionParent.Controls)
                        {
                            // Skips hidden controls, the action and filter controls themselves,
                            // and anything whose top is at or below the train button's top. Every
                            // remaining control above the buttons must not overlap either button.
                            if (!control.Visible || ReferenceEquals(control, nnTrainButton) ||
                                ReferenceEquals(control, nnInterruptButton) ||
                                ReferenceEquals(control, nnTrainingState) ||
                                ReferenceEquals(control, nnTrainOutput) ||
                                ReferenceEquals(control, nnProgressBar) ||
                                ReferenceEquals(control, nnFilterTimeMin) ||
                                ReferenceEquals(control, nnFilterTimeMax) ||
                                ReferenceEquals(control, nnFilterSigma) ||
                                control.Top >= nnTrainButton.Top) continue;
                            neuralActionsOk = neuralActionsOk &&
                                !control.Bounds.IntersectsWith(nnTrainButton.Bounds) &&
                                !control.Bounds.IntersectsWith(nnInterruptButton.Bounds);
                        }
                        // The minimum-time filter box must start at least 16 px below the lower of
                        // the train and interrupt buttons.
                        neuralActionsOk = neuralActionsOk &&
                            nnFilterTimeMin.Top >= Math.Max(nnTrainButton.Bottom,
                                nnInterruptButton.Bottom) + 16;
                    }
                    nnTrainLayout();
                    Application.DoEvents();
                }
                using (Bitmap bitmap = new Bitmap(pages["神经网络训练"].Width,
                    pages["神经网络训练"].Height))
                {
                    pages["神经网络训练"].DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size));
                    bitmap.Save(Path.Combine(outputDir, "nn-readable-" + tabIndex + ".png"));
                }
            }
            bool sharedInputFontsOk = true;
            foreach (Panel tabPanel in pages.Values)
            {
                // Every page has its base fonts captured and its button groups aligned. Every text
                // input on each page must then use the Microsoft YaHei UI family.
                CaptureBaseFonts(tabPanel); AlignButtonGroups(tabPanel);
                sharedInputFontsOk = sharedInputFontsOk && AllControls(tabPanel)
                    .OfType<TextBoxBase>().All(box => box.Font.FontFamily.Name == "Microsoft YaHei UI");
            }
            trainingTabs.SelectedIndex = 1;
            Application.DoEvents();
            nnTrainLayout(); AlignButtonGroups(trainingTabs.SelectedTab);
            Application.DoEvents();
            // The interrupt button must match the train button's width and font size within 0.1
            // pt. Its font must be at least 10.5 pt, and its text must fit with 8 px to spare
            // beyond the padding. Example: 60 px of text and 12 px of horizontal padding need a
            // width of at least 80 px.
            Size interruptText = TextRenderer.MeasureText(nnInterruptButton.Text, nnInterruptButton.Font);
            sharedInputFontsOk = sharedInputFontsOk &&
                nnInterruptButton.Width == nnTrainButton.Width &&
                Math.Abs(nnInterruptButton.Font.Size - nnTrainButton.Font.Size) < .1f;
            sharedInputFontsOk = sharedInputFontsOk &&
                interruptText.Width + nnInterruptButton.Padding.Horizontal + 8 <= nnInterruptButton.Width &&
                nnInterruptButton.Font.Size >= 10.5f;
            // The page title needs at least 8 px of height beyond its font height. The module
            // label must start below the title, and the new-model button at least 6 px below the
            // module label.
            Label trainingTitle = pages["神经网络训练"].Controls.OfType<Label>()
                .First(l => l.Text == "神经网络训练");
            Label trainingModule = pages["神经网络训练"].Controls.OfType<Label>()
                .First(l => l.Text.StartsWith("当前训练模块"));
            sharedInputFontsOk = sharedInputFontsOk && trainingTitle.Height >= trainingTitle.Font.Height + 8 &&
                trainingModule.Top >= trainingTitle.Bottom &&
                nnNewModelButton.Top >= trainingModule.Bottom + 6;
            ShowPage("视频跟踪", true);
            Application.DoEvents();
            Panel cameraPage = pages["视频跟踪"];
            AlignButtonGroups(cameraPage);
            // Buttons in the camera page's first flow panel must share one font size within 0.1
            // pt, and each must fit its text plus padding and 8 px. The help label tagged
            // camera-help must not exceed 11.1 pt.
            FlowLayoutPanel cameraActions = cameraPage.Controls.OfType<FlowLayoutPanel>().First();
            Button[] cameraButtons = cameraActions.Controls.OfType<Button>().ToArray();
            sharedInputFontsOk = sharedInputFontsOk && cameraButtons.Max(b => b.Font.Size)
                - cameraButtons.Min(b => b.Font.Size) < .1f;
            foreach (Button button in cameraButtons)
            {
                Size textSize = TextRenderer.MeasureText(button.Text, button.Font);
                sharedInputFontsOk = sharedInputFontsOk && textSize.Width + button.Padding.Horizontal + 8 <= button.Width;
            }
            Label cameraHelp = AllControls(cameraPage).OfType<Label>()
                .First(l => Convert.ToString(l.Tag) == "camera-help");
            sharedInputFontsOk = sharedInputFontsOk && cameraHelp.Font.Size <= 11.1f;
            // CapturePageFrame can return null, in which case no snapshot is saved and the check
            // is unaffected.
            using (Bitmap bitmap = CapturePageFrame(cameraPage))
            { if (bitmap != null) bitmap.Save(Path.Combine(outputDir, "camera-typography-v1366.png")); }
            ShowPage("神经网络训练", true);
            trainingTabs.SelectedIndex = 1;
            Application.DoEvents();
            using (Bitmap bitmap = CapturePageFrame(pages["神经网络训练"]))
            { if (bitmap != null) bitmap.Save(Path.Combine(outputDir, "training-typography-v1366.png")); }
            // The typography result also counts toward the neural-page result.
            neuralActionsOk = neuralActionsOk && sharedInputFontsOk;
            checks.Add("v1366InputFamilyHeaderAndActionTypography=" + sharedInputFontsOk +
                "; trainingButtonFont=" + nnInterruptButton.Font.Size +
                "; cameraButtonFont=" + cameraButtons[0].Font.Size);
            checks.Add("neuralHeaderSeparatedAndReadable=" + neuralActionsOk);
            ChartArea pwm = waveChart.ChartAreas["C5"];
            pwm.AxisY.ScaleView.ZoomReset(0);
            // A manual range from -100 must be clamped so the minimum becomes 0.
            pwm.AxisY.Minimum = -100; pwm.AxisY.Maximum = 2200;
            EnforceNonnegativePwmAxis(pwm);
            bool pwmAxisOk = pwm.AxisY.Minimum == 0;
            // A zoomed view reaching below zero must be moved so its visible minimum is not
            // negative.
            pwm.AxisY.ScaleView.Zoom(-100, 400);
            EnforceNonnegativePwmAxis(pwm);
            pwmAxisOk = pwmAxisOk && pwm.AxisY.ScaleView.ViewMinimum >= 0;
            pwm.AxisY.ScaleView.ZoomReset(0);
            // An automatic range fitted to the values 1500 and 1600 must also stay non-negative
            // and still include 1600.
            SetReadableAxisRange(pwm.AxisY, new[] { 1500.0, 1600.0 }, false, false, 1.0);
            EnforceNonnegativePwmAxis(pwm);
            pwmAxisOk = pwmAxisOk && pwm.AxisY.Minimum >= 0 && pwm.AxisY.Maximum >= 1600;
            checks.Add("pwmAutomaticManualAndZoomNonnegative=" + pwmAxisOk);
            // Writes one report line per check as UTF-8 without a byte-order mark. The report is
            // written before the result is returned, so it exists even when the method returns
            // false.
            File.WriteAllLines(Path.Combine(outputDir, "validation.txt"), checks, new UTF8Encoding(false));
            // The aggregates already include results folded in earlier, such as interactionOk,
            // documentationOk, neuralScrollOk, batchColorOk and storageLocationOk. A false
            // sub-check therefore fails the whole run even when its name does not appear here.
            return appearanceOk && scrollReplacementOk && mouseNavigationOk && dynamicRowOk &&
                storageLocationOk && parameterPreviewStyleOk && extremaOk && bounded &&
                clearResetOk && localZoomOk && settingsCategoryOk &&
                serialStatusOk && malformedIgnored && nameWorkOk &&
                telemetryStatusOk && parameterWorkflowOk && pageSwitchOk &&
                pageFluidityOk && quickComColumnsOk && incrementalOk &&
                customTextOk && spikesOk && neuralActionsOk && pwmAxisOk;
        }
    }
}
