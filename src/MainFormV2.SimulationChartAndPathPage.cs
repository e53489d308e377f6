/*
 * Builds the simulation chart, the perturbation editor and the flight path page, plus a self-test
 * for the simulation view. SetupSimulationChart adds four stacked chart areas and twelve series in
 * a fixed order, three per quantity. RefreshSimulationCurveChoices and UpdateSimulationVisibility
 * find series by multiplying the selected quantity index by three, so they depend on that order.
 * Check states are stored per quantity in simulationChoiceChecks, so switching quantities brings
 * back earlier choices. The perturbation dialog replaces the shared perturbations list only when
 * every row validates. PathPage sets up a live GPS tab and a guidance path tab, each laid out by
 * hand from its tab size.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using System.Drawing;
using System.Linq;

namespace WaterRocketGroundStation
{
    public partial class MainFormV2 : StationForm
    {
        /// <summary>
        /// Returns true only if hiding settings and hiding the chart each make the model strictly
        /// wider and flip their button captions, and if the model, drawn at three widths, has a
        /// centre pixel that differs from its corner pixel. Any failed check returns false at once.
        /// The finally block restores bounds and display mode whatever the outcome.
        /// </summary>
        internal bool SimulationModelResizeSelfTest()
        {
            // Captured first so the finally block can put the model back even when a check returns
            // early or throws.
            Rectangle originalBounds = simModel.Bounds;
            string originalMode = simModel.DisplayMode;
            try
            {
                Panel page = pages["虚拟仿真"];
                // Fixes the page to a known size so the width comparisons below start from a
                // repeatable layout.
                page.SetBounds(0, 0, 1400, 850);
                page.PerformLayout();
                // Buttons are found by their current captions, so both panels must be visible at
                // the start. If either is already hidden, its lookup returns null and the test
                // fails.
                Button toggleSettings = AllControls(page).OfType<Button>().FirstOrDefault(x => x.Text == "隐藏设置");
                Button toggleChart = AllControls(page).OfType<Button>().FirstOrDefault(x => x.Text == "隐藏图像");
                if (toggleSettings == null || toggleChart == null || simModel.Width <= 0 || simModel.Height <= 0) return false;
                // Baseline width with both panels shown. Each toggle below must make the model
                // strictly wider than this.
                int fullWidth = simModel.Width;

                simulationToggleSettings();
                // Lets pending messages run before measuring, so the width read afterwards
                // reflects the toggle.
                Application.DoEvents();
                page.PerformLayout();
                if (simModel.Width <= fullWidth || toggleSettings.Text != "显示设置") return false;
                // Toggled back so the chart check starts from the same baseline width.
                simulationToggleSettings();
                Application.DoEvents();
                page.PerformLayout();

                simulationToggleChart();
                Application.DoEvents();
                page.PerformLayout();
                if (simModel.Width <= fullWidth || toggleChart.Text != "显示图像") return false;
                simulationToggleChart();
                Application.DoEvents();
                page.PerformLayout();

                // Creates the handle so DrawToBitmap can render a control that has not been shown.
                simModel.CreateControl();
                simModel.DisplayMode = "位置展示";
                // Narrow, medium and wide sizes at one height. Each must draw something at the
                // centre that differs from the background sampled near the top-left corner.
                Size[] testSizes =
                {
                    new Size(360, 620),
                    new Size(760, 620),
                    new Size(1280, 620)
                };
                foreach (Size size in testSizes)
                {
                    simModel.SetBounds(0, 0, size.Width, size.Height);
                    simModel.Invalidate();
                    // Update paints at once, so the bitmap captures the new size rather than the
                    // previous frame.
                    simModel.Update();
                    using (var rendered = new Bitmap(size.Width, size.Height))
                    {
                        simModel.DrawToBitmap(rendered, new Rectangle(Point.Empty, size));
                        Color center = rendered.GetPixel(size.Width / 2, size.Height / 2);
                        Color corner = rendered.GetPixel(2, 2);
                        // Equal colours mean nothing but background was drawn at the sampled
                        // centre at this size.
                        if (center.ToArgb() == corner.ToArgb()) return false;
                    }
                }
                return true;
            }
            finally
            {
                simModel.DisplayMode = originalMode;
                simModel.Bounds = originalBounds;
                simModel.Invalidate();
            }
        }
        /// <summary>
        /// Shows a modal editor for the perturbation list. Rows are loaded sorted by time and
        /// edited in a grid. They are written back only by a successful save, so cancelling or
        /// closing the window leaves perturbations unchanged.
        /// </summary>
        private void OpenPerturbationSettings(object sender, EventArgs e)
        {
            using (Form dialog = new StationForm())
            {
                dialog.Text = "微扰设置";
                dialog.StartPosition = FormStartPosition.CenterParent;
                dialog.Size = new Size(920, 620);
                dialog.MinimumSize = new Size(760, 520);
                dialog.BackColor = bg;
                dialog.ForeColor = TextPrimary;
                dialog.Font = new Font("Microsoft YaHei UI", 11);
                var header = new Panel { Dock = DockStyle.Top, Height = 74, BackColor = panel, Padding = new Padding(14) };
                var title = L("按时间顺序设置多组三轴角度微扰", 14, cyan);
                title.Dock = DockStyle.Fill; title.TextAlign = ContentAlignment.MiddleLeft;
                // This button and the footer buttons are created with empty captions and no
                // handler. Their handlers are attached further down.
                var add = B("", null); add.Dock = DockStyle.Right; add.Width = 155;
                header.Controls.Add(title); header.Controls.Add(add);
                var grid = new DataGridView
                {
                    Dock = DockStyle.Fill, BackgroundColor = panel, ForeColor = Color.White, AllowUserToAddRows = false,
                    AllowUserToDeleteRows = false, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                    Font = new Font("Microsoft YaHei UI", 11), EnableHeadersVisualStyles = false
                };
                grid.ColumnHeadersHeight = 52; grid.RowTemplate.Height = 52;
                grid.ColumnHeadersDefaultCellStyle.BackColor = ThemePalette.GridHeaderBgDark;
                grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
                grid.DefaultCellStyle.BackColor = ThemePalette.GridBgDark;
                grid.DefaultCellStyle.ForeColor = Color.White;
                grid.Columns.Add("time", "时刻 (s)");
                grid.Columns.Add("roll", "Roll 微扰 (°)");
                grid.Columns.Add("pitch", "Pitch 微扰 (°)");
                grid.Columns.Add("yaw", "Yaw 微扰 (°)");
                grid.Columns.Add(new DataGridViewButtonColumn { Name = "remove", HeaderText = "操作", Text = "删除", UseColumnTextForButtonValue = true, FlatStyle = FlatStyle.Flat });
                // Values are written with two decimals in the current culture. CellDouble tries
                // the current culture first, so they read back unchanged.
                foreach (var item in perturbations.OrderBy(x => x.Time))
                    grid.Rows.Add(item.Time.ToString("F2"), item.Angles[0].ToString("F2"), item.Angles[1].ToString("F2"), item.Angles[2].ToString("F2"));
                add.Click += (_, __) =>
                {
                // A new row's time is 5 s after the last row's time, capped at 120 s. For example,
                // a last row of 118 gives 120, and an empty grid gives 5. An unparseable last time
                // counts as 0, which also gives 5.
                double next = grid.Rows.Count == 0 ? 5 : Math.Min(120, CellDouble(grid.Rows[grid.Rows.Count - 1].Cells[0].Value, 0) + 5);
                grid.Rows.Add(next.ToString("F2"), "0.00", "0.00", "0.00");
                };
                // A negative RowIndex means the header row, so clicks there delete nothing.
                grid.CellContentClick += (cellSender, cell) => { if (cell.RowIndex >= 0 && cell.ColumnIndex == grid.Columns["remove"].Index) grid.Rows.RemoveAt(cell.RowIndex); };
                var bottom = new Panel { Dock = DockStyle.Bottom, Height = 76, BackColor = panel, Padding = new Padding(12) };
                var save = B("", null); var cancel = B("", null);
                save.Width = cancel.Width = 145; save.Dock = DockStyle.Right; cancel.Dock = DockStyle.Right;
                bottom.Controls.Add(save); bottom.Controls.Add(cancel);
                cancel.Click += (_, __) =>
                {
                    dialog.DialogResult = DialogResult.Cancel;
                dialog.Close();
                };
                save.Click += (_, __) =>
                {
                    try
                    {
                    // Rows are parsed into a separate list, so one invalid row aborts the save
                    // without touching the existing perturbations.
                    var parsed = new List<PerturbationEvent>();
                    foreach (DataGridViewRow row in grid.Rows)
                    {
                        double time = CellDouble(row.Cells[0].Value, double.NaN);
                        double[] angles = { CellDouble(row.Cells[1].Value, double.NaN), CellDouble(row.Cells[2].Value, double.NaN), CellDouble(row.Cells[3].Value, double.NaN) };
                        // A blank or unparseable cell becomes NaN and fails here, as do times
                        // outside 0–120 s and angles outside ±90°. The catch below shows the
                        // message, and the dialog stays open for correction.
                        if (double.IsNaN(time) || time < 0 || time > 120 || angles.Any(x => double.IsNaN(x) || x < -90 || x > 90)) throw new InvalidDataException("时刻范围为 0～120 s，三轴微扰范围为 -90°～+90°。");
                        parsed.Add(new PerturbationEvent { Time = time, Angles = angles });
                    }
                    // Stored sorted by time. Rows with duplicate times are all kept.
                    perturbations.Clear(); perturbations.AddRange(parsed.OrderBy(x => x.Time));
                    // The summary lists at most the first four times, followed by an ellipsis if
                    // there are more. For example, six events give "已设置 6 组：" followed by four
                    // times and "…".
                    perturbationSummary.Text = perturbations.Count == 0 ? "未设置微扰" : "已设置 " + perturbations.Count + " 组：" + string.Join("、", perturbations.Take(4).Select(x => x.Time.ToString("0.##") + " s")) + (perturbations.Count > 4 ? "…" : "");
                    dialog.DialogResult = DialogResult.OK; dialog.Close();
                    }
                    catch (Exception ex) { StationDiagnostics.RecordException("OpenPerturbationSettings", ex); StationMessageBox.Show(ex.Message, "微扰设置", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
                };
                // The fill-docked grid is added first, so it is docked last: the header and footer
                // claim their edges and the grid fills what remains.
                dialog.Controls.Add(grid); dialog.Controls.Add(bottom); dialog.Controls.Add(header);
                ApplyThemeToControl(dialog, lightThemeActive);
                dialog.ShowDialog(this);
            }
        }
        /// <summary>
        /// Tries the current culture and then the invariant culture. Null, empty text, or text
        /// neither culture accepts returns the fallback.
        /// </summary>
        private double CellDouble(object value, double fallback)
        {
            if (!double.TryParse(Convert.ToString(value), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out double parsed) && !double.TryParse(Convert.ToString(value), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out parsed)) return fallback;
            return parsed;
        }
        /// <summary>
        /// Puts a caption in column 0 and stretches the value control across every remaining column
        /// of that row.
        /// </summary>
        private void SimSpanRow(TableLayoutPanel form, int row, string name, Control value)
        {
            form.Controls.Add(Caption(name), 0, row);
            value.Dock = DockStyle.Fill;
            form.Controls.Add(value, 1, row);
            form.SetColumnSpan(value, form.ColumnCount - 1);
        }
        /// <summary>
        /// Series are added in a fixed order: 0–2 angles, 3–5 acceleration, 6–8 velocity, 9–11
        /// position. Visibility code maps quantity index × 3 onto this order. All four areas share
        /// one position because only one is shown at a time.
        /// </summary>
        private void SetupSimulationChart()
        {
            simChart.BackColor = panel; simChart.Legends.Add(LegendDark());
            var a0 = Area("angle", "姿态角 (°)"); var a1 = Area("accel", "加速度 (m/s²)"); var a2 = Area("velocity", "速度 (m/s)"); var a3 = Area("position", "位置 (m)");
            a0.Position = a1.Position = a2.Position = a3.Position = new ElementPosition(8, 13, 88, 79);
            simChart.ChartAreas.Add(a0); simChart.ChartAreas.Add(a1); simChart.ChartAreas.Add(a2); simChart.ChartAreas.Add(a3);
            // The same three colours repeat in every area, so the first, second and third curve of
            // each quantity share a colour.
            var colors = new[] { Color.FromArgb(49, 230, 139), Color.FromArgb(255, 148, 66), Color.FromArgb(54, 197, 240) };
            for (int i = 0; i < 3; i++)
            {
                var angle = Line(new[] { "Roll", "Pitch", "Yaw" }[i], "angle", colors[i]);
                angle.ChartType = SeriesChartType.FastLine; angle.MarkerStyle = MarkerStyle.None; angle.BorderWidth = 2; simChart.Series.Add(angle);
            }
            for (int i = 0; i < 3; i++)
            {
                var a = Line("加速度 " + new[] { "X", "Y", "Z" }[i], "accel", colors[i]);
                a.ChartType = SeriesChartType.FastLine; a.MarkerStyle = MarkerStyle.None; a.BorderWidth = 2; simChart.Series.Add(a);
            }
            for (int i = 0; i < 3; i++)
            {
                var v = Line("速度 " + new[] { "X", "Y", "Z" }[i], "velocity", colors[i]);
                v.ChartType = SeriesChartType.FastLine; v.MarkerStyle = MarkerStyle.None; v.BorderWidth = 2; simChart.Series.Add(v);
            }
            for (int i = 0; i < 3; i++)
            {
                var p = Line("位置 " + new[] { "X", "Y", "Z" }[i], "position", colors[i]);
                p.ChartType = SeriesChartType.FastLine; p.MarkerStyle = MarkerStyle.None; p.BorderWidth = 2; simChart.Series.Add(p);
            }
            // Fills the checkbox list and applies visibility first, then sets axis ranges with
            // guidance targets excluded.
            RefreshSimulationCurveChoices(); ApplySimulationAxes(false);
        }
        /// <summary>
        /// Changes the three checkbox captions to match the selected quantity and keeps separate
        /// check states per quantity. The current checks are saved under the previous group, then
        /// the new group's saved states are applied.
        /// </summary>
        private void RefreshSimulationCurveChoices()
        {
            string[] choices = simQuantity.SelectedIndex == 1 ? new[] { "加速度 X", "加速度 Y", "加速度 Z" } :
                               simQuantity.SelectedIndex == 2 ? new[] { "速度 X", "速度 Y", "速度 Z" } :
                               simQuantity.SelectedIndex == 3 ? new[] { "位置 X", "位置 Y", "位置 Z" } : new[] { "Roll", "Pitch", "Yaw" };
            // A SelectedIndex of -1 (nothing selected) falls back to the angle group.
            int group = Math.Max(0, simQuantity.SelectedIndex);
            // Saving is skipped while the list lacks its three items or the stored group is
            // negative, so nothing is written under an invalid group.
            if (simulationChoiceGroup >= 0 && simVisibility.Items.Count == 3)
                for (int i = 0; i < 3; i++) simulationChoiceChecks[simulationChoiceGroup, i] = simVisibility.GetItemChecked(i);
            // Set for the whole rewrite and cleared in finally, so it is never left set if the
            // rewrite throws.
            simulationChoicesChanging = true;
            simVisibility.BeginUpdate();
            try
            {
                for (int i = 0; i < 3; i++)
                {
                    if (i >= simVisibility.Items.Count)
                        simVisibility.Items.Add(choices[i], simulationChoiceChecks[group, i]);
                    else
                    {
                        // Captions are replaced only when the text differs.
                        if (!string.Equals(Convert.ToString(simVisibility.Items[i]), choices[i], StringComparison.Ordinal))
                            simVisibility.Items[i] = choices[i];
                        simVisibility.SetItemChecked(i, simulationChoiceChecks[group, i]);
                    }
                }
                simulationChoiceGroup = group;
            }
            finally { simVisibility.EndUpdate(); simulationChoicesChanging = false; }
            UpdateSimulationVisibility();
        }
        /// <summary>
        /// Enables only the series whose index lies in [group×3, group×3+3) and whose matching
        /// checkbox (index mod 3) is checked. For example, velocity (group 2) covers series 6–8,
        /// and series 7 follows checkbox 1. Only the selected group's area is made visible.
        /// </summary>
        private void UpdateSimulationVisibility()
        {
            int group = Math.Max(0, simQuantity.SelectedIndex);
            int offset = group * 3;
            // Returns early until all twelve series and three list items exist.
            if (simChart.Series.Count < 12 || simVisibility.Items.Count < 3) return;
            simulationVisibilityCommits++;
            // Enabled is written only when it changes. The Visible loop below works the same way.
            for (int i = 0; i < 12; i++) { bool visible = i >= offset && i < offset + 3 && simVisibility.GetItemChecked(i % 3); if (simChart.Series[i].Enabled != visible) simChart.Series[i].Enabled = visible; }
            string[] areaNames = { "angle", "accel", "velocity", "position" };
            for (int i = 0; i < areaNames.Length; i++) if (simChart.ChartAreas[areaNames[i]].Visible != (group == i)) simChart.ChartAreas[areaNames[i]].Visible = group == i;
            var area = simChart.ChartAreas[group == 0 ? "angle" : group == 1 ? "accel" : group == 2 ? "velocity" : "position"];
            // Set again on every pass so the visible area always has the same plot rectangle.
            area.Position = new ElementPosition(8, 13, 88, 79);
        }
        /// <summary>
        /// Each X axis runs from 0 to the last simulated time, or to the duration setting (at least
        /// 1 s) when there is no data. For example, a final sample at 8.4 s gives 0–8.4. When
        /// guided is true, target positions join the position data so the targets fall inside the Y
        /// range.
        /// </summary>
        private void ApplySimulationAxes(bool guided)
        {
            if (simChart.ChartAreas.Count < 4) return;
            // The 0.001 floor keeps the span above zero when every sample has T equal to 0.
            double span = simulation.Count == 0 ? Math.Max(1, (double)duration.Value) : Math.Max(0.001, simulation.Max(x => x.T));
            foreach (var area in simChart.ChartAreas) SetReadableTimeAxis(area.AxisX, 0, span);
            // The angle axis also includes setpoints, so commanded and actual attitude share one
            // scale.
            SetReadableAxisRange(simChart.ChartAreas["angle"].AxisY, simulation.SelectMany(x => x.Angle).Concat(simulation.SelectMany(x => x.Setpoint)), true, false, 10);
            SetReadableAxisRange(simChart.ChartAreas["accel"].AxisY, simulation.SelectMany(x => x.Acceleration), false, true, 12);
            SetReadableAxisRange(simChart.ChartAreas["velocity"].AxisY, simulation.SelectMany(x => x.Velocity), true, false, 5);
            var positionValues = simulation.SelectMany(x => x.Position);
            if (guided) positionValues = positionValues.Concat(targetPosition.Select(x => (double)x.Value));
            SetReadableAxisRange(simChart.ChartAreas["position"].AxisY, positionValues, false, true, 10);
        }
        /// <summary>
        /// Builds the flight path page with a live GPS track tab and an uploaded guidance path tab.
        /// Each tab's toolbar and path view are positioned by hand from the tab page size.
        /// </summary>
        private Panel PathPage()
        {
            Panel p = Page("飞行路径");
            var tabs = new ThemedTabControl { HideContentFrame = true, HideTabMarker = true, Dock = DockStyle.Fill, Font = new Font("Microsoft YaHei UI", 12, FontStyle.Bold), ItemSize = new Size(230, 46), SizeMode = TabSizeMode.Fixed, DrawMode = TabDrawMode.OwnerDrawFixed };
            var live = new TabPage("实时路径") { BackColor = bg };
            var guidance = new TabPage("制导路径") { BackColor = bg };
            tabs.DrawItem += (tabSender, draw) =>
            {
                bool selected = draw.Index == tabs.SelectedIndex;
                // The live tab uses a cyan accent and the guidance tab a warning colour, which has
                // its own light-theme version.
                Color activeAccent = draw.Index == 0 ? cyan : ThemePalette.WarnDark;
                if (lightThemeActive && draw.Index == 1) activeAccent = ThemePalette.WarnLight;
                // In smooth mode the shared tab renderer draws the tab. Otherwise the code below
                // fills the background, draws a 3 px stripe inset 7 px on each side, and centres
                // the text.
                if (smoothUi) { DrawUnifiedTab(tabs, draw, activeAccent); return; }
                Color tabBack = lightThemeActive ? selected ? Color.White : Color.FromArgb(226, 233, 238) : selected ? Color.FromArgb(13, 55, 78) : Color.FromArgb(7, 27, 43);
                using (var fill = new SolidBrush(tabBack)) draw.Graphics.FillRectangle(fill, draw.Bounds);
                Rectangle stripe = new Rectangle(draw.Bounds.X + 7, draw.Bounds.Bottom - 4, draw.Bounds.Width - 14, 3);
                using (var sb = new SolidBrush(selected ? activeAccent : TabStripe)) draw.Graphics.FillRectangle(sb, stripe);
                Color tabText = selected ? activeAccent : TabText;
                TextRenderer.DrawText(draw.Graphics, tabs.TabPages[draw.Index].Text, tabs.Font, draw.Bounds, tabText, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            };
            // Guards against re-entry, in case changing ItemSize raises Resize again.
            bool pathTabsResizing = false;
            tabs.Resize += (_, __) =>
            {
                if (pathTabsResizing) return;
            pathTabsResizing = true;
            try
            {
                float scale = 1f;
                if (tabs.IsHandleCreated)
                    using (Graphics measure = tabs.CreateGraphics())
                        scale = Math.Max(1f, measure.DpiX / 96f);
                // Splits the DPI-independent client width between the two tabs, less 10, with a
                // minimum of 230. For example, 1210 px at 120 DPI (scale 1.25) gives (968 − 10) /
                // 2 = 479. Before the handle exists the scale stays at 1.
                int targetWidth = Math.Max(230, (int)((tabs.ClientSize.Width / scale - 10) / 2));
                if (tabs.ItemSize.Width != targetWidth)
                    tabs.ItemSize = new Size(targetWidth, 46);
                tabs.Invalidate();
            }
            finally { pathTabsResizing = false; }
            };
            var tools = new FlowLayoutPanel { BackColor = bg, Padding = new Padding(3) };
            // Empties the track, resets the status text, then repaints.
            var clear = B("清空路径", (sender, e) => { path.Track.Clear(); gpsPathText.Text = "无差分 GPS 数据"; path.Invalidate(); }); clear.Width = 160;
            var export = B("导出 GPS CSV", ExportGps); export.Width = 185;
            tools.Controls.Add(gpsPathText); tools.Controls.Add(clear); tools.Controls.Add(export);
            // Neither control is docked. The layout delegate below sets their positions.
            live.Controls.Add(tools); live.Controls.Add(path);

            var guidanceInfo = L("尚未上传制导路径。支持 CSV/TXT：X,Y；East,North；或 Longitude,Latitude。", 10, Color.Silver);
            var guideTools = new FlowLayoutPanel { BackColor = bg, Padding = new Padding(3), WrapContents = false };
            var upload = B("上传制导路径", (sender, e) =>
            {
                // Accepts .csv, .txt and .tsv files. Cancelling the dialog leaves the current
                // guidance path as it is.
                var dialog = new OpenFileDialog { Filter = "路径数据|*.csv;*.txt;*.tsv|CSV|*.csv|文本|*.txt;*.tsv", Title = "上传 PC 制导路径" };
                if (dialog.ShowDialog() != DialogResult.OK) return;
                try
                {
                    var loaded = LoadGuidancePath(dialog.FileName); guidancePath.SetTrack(loaded);
                    // Ranges are maximum minus minimum of the loaded points. The track is already
                    // set before this line, and an empty list would make Max throw into the catch.
                    float xRange = loaded.Max(x => x.X) - loaded.Min(x => x.X), yRange = loaded.Max(x => x.Y) - loaded.Min(x => x.Y);
                    // Ranges are formatted with the invariant culture, so decimals always use a
                    // dot.
                    guidanceInfo.Text = Path.GetFileName(dialog.FileName) + "    " + loaded.Count + " 点    X 范围 " + xRange.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + " m    Y 范围 " + yRange.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + " m";
                }
                catch (Exception ex) { StationDiagnostics.RecordException("LoadGuidancePath", ex); ShowLargeMessage("制导路径", "读取失败：\r\n" + ex.Message); }
            }); upload.Width = 195;
            var clearGuidance = B("清空制导路径", (sender, e) => { guidancePath.Track.Clear(); guidancePath.Invalidate(); guidanceInfo.Text = "尚未上传制导路径。"; }); clearGuidance.Width = 195;
            guideTools.Controls.Add(upload); guideTools.Controls.Add(clearGuidance); guideTools.Controls.Add(guidanceInfo);
            guidance.Controls.Add(guideTools); guidance.Controls.Add(guidancePath);

            tabs.TabPages.Add(live); tabs.TabPages.Add(guidance);
            p.Controls.Add(tabs);
            tabs.SelectedIndex = 0;
            bool pathLayoutRunning = false;
            // On the live tab, places a 56 px toolbar and starts the path view at 62 px. On the
            // guidance tab, the toolbar is 58 px and the view starts at 64 px. Widths are at least
            // 600 and tab heights at least 360, so views are at least 200 tall. The delegate
            // guards against re-entry and against running after disposal.
            MethodInvoker layout = delegate
            {
                if (pathLayoutRunning || p.IsDisposed) return;
                pathLayoutRunning = true;
                try
                {
                    // For example, a 900×500 live tab gives a 900×56 toolbar and a 900×438 path
                    // view at y 62.
                    int width = Math.Max(600, live.ClientSize.Width), height = Math.Max(360, live.ClientSize.Height);
                    tools.SetBounds(0, 0, width, 56); path.SetBounds(0, 62, width, Math.Max(200, height - 62));
                    int gw = Math.Max(600, guidance.ClientSize.Width), gh = Math.Max(360, guidance.ClientSize.Height);
                    guideTools.SetBounds(0, 0, gw, 58); guidancePath.SetBounds(0, 64, gw, Math.Max(200, gh - 64));
                }
                finally { pathLayoutRunning = false; }
            };
            live.Resize += (_, __) => layout();
            guidance.Resize += (_, __) => layout();
            // Runs once now so the controls have sizes before any Resize event fires.
            layout();
            return p;
        }
    }
}
