/*
 * Builds the simulation page: a scrollable settings form, the model view, the chart, a progress
 * bar and two rows of command buttons, all placed by hand through the `layout` delegate rather
 * than by docking. Switching simulation type runs in `applyMode`, which saves the leaving mode's
 * quantity, display, scroll offset and calculation-program choice in captured arrays and restores
 * the entering mode's values. `layout` is keyed on client size and the three visibility flags, so
 * repeated Resize or toggle calls with nothing changed return early. Both mode switches and
 * toggle-driven layouts are coalesced through `BeginInvoke` once the page has a handle.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using WaterRocketGroundStation.AnalysisV2;
using WaterRocketGroundStation.SimulationV2;

namespace WaterRocketGroundStation
{
    public partial class MainFormV2 : StationForm
    {
        // Simulation input form: flight setup, attitude PIDs, position-loop PIDs, and
        // curve selection stay in a scrollable panel.
        private Panel SimulationPage()
        {
            // The page is the parent of settings, simModel, simChart, progressPanel and run, and
            // `layout` gives each of them explicit bounds.
            var p = Page("虚拟仿真");
            var settings = new BufferedPanel
            {
                Name = "SimulationSettingsViewport",
                BackColor = panel,
                Padding = new Padding(12),
                AutoScroll = true
            };
            StationScrollReplacement.ReserveVertical(settings, lightThemeActive);
            // 1140 is only a starting height: `fitCurveChoices` runs at setup and resets it to the
            // sum of the row heights plus padding, which is 1180 + 10 = 1190 with the initial
            // rows.
            var form = new TableLayoutPanel
            {
                ColumnCount = 4,
                RowCount = 20,
                Dock = DockStyle.Top,
                Height = 1140,
                Padding = new Padding(5),
                Font = new Font("Microsoft YaHei UI", 11.5f, FontStyle.Bold)
            };
            form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 34));
            for (var col = 1; col < 4; col++)
                form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 22));
            // Row 16 holds the curve list and starts at 112 before `fitCurveChoices` resizes it.
            // Row 14 holds the guidance grid and stays at 0 until guided mode sets it to 620. Row
            // 9 holds the perturbation row at 82, and the other 17 rows are 58 each, for a total
            // of 17 × 58 + 112 + 82 = 1180.
            for (var row = 0; row < 20; row++)
                form.RowStyles.Add(new RowStyle(SizeType.Absolute, row == 16 ? 112 :
                    row == 14 ? 0 : row == 9 ? 82 : 58));
            modelBox.Items.Add("PID—喷管—舵机模型");
            modelBox.SelectedIndex = 0;
            modelBox.DropDownStyle = ComboBoxStyle.DropDownList;
            simulationType.Items.AddRange(new object[] { "自稳仿真", "制导仿真" });
            simulationType.SelectedIndex = 0;
            simulationType.DropDownStyle = ComboBoxStyle.DropDownList;
            calculationProgram.Items.AddRange(new object[]
            {
                "内置计算程序", "外部 Python (.py)", "外部 MATLAB (.m)"
            });
            calculationProgram.SelectedIndex = 0;
            calculationProgram.DropDownStyle = ComboBoxStyle.DropDownList;
            SimSpanRow(form, 0, "仿真类型", simulationType);
            SimSpanRow(form, 1, "计算程序", calculationProgram);
            var chooseScript = B("选择 .py / .m 计算文件", SelectScript);
            SimSpanRow(form, 2, "外部程序", chooseScript);
            customScriptLabel.Dock = DockStyle.Fill;
            // Row 3 has no caption; the label spans columns 1 to 3 under the script button.
            form.Controls.Add(customScriptLabel, 1, 3);
            form.SetColumnSpan(customScriptLabel, 3);
            SimSpanRow(form, 4, "仿真模型", modelBox);
            form.Controls.Add(Caption("仿真时长(s)"), 0, 5);
            duration.Dock = DockStyle.Fill;
            form.Controls.Add(duration, 1, 5);
            form.Controls.Add(Caption("初始角度"), 0, 6);
            form.Controls.Add(Caption("Roll"), 1, 6);
            form.Controls.Add(Caption("Pitch"), 2, 6);
            form.Controls.Add(Caption("Yaw"), 3, 6);
            r0.Dock = p0.Dock = y0.Dock = DockStyle.Fill;
            form.Controls.Add(r0, 1, 7);
            form.Controls.Add(p0, 2, 7);
            form.Controls.Add(y0, 3, 7);
            var desiredCaption = Caption("期望角度");
            form.Controls.Add(desiredCaption, 0, 8);
            // Indices 0 to 2 fill columns 1 to 3, matching the Roll, Pitch and Yaw captions above;
            // in guided mode `applyMode` leaves only index 2 enabled.
            for (var col = 0; col < 3; col++)
            {
                desiredAngle[col].Dock = DockStyle.Fill;
                form.Controls.Add(desiredAngle[col], col + 1, 8);
            }
            form.Controls.Add(Caption("姿态环 / 参数"), 0, 10);
            form.Controls.Add(Caption("Kp"), 1, 10);
            form.Controls.Add(Caption("Ki"), 2, 10);
            form.Controls.Add(Caption("Kd"), 3, 10);
            var pid = new[] { "Roll 滚转", "Pitch 俯仰", "Yaw 偏航" };
            for (var i = 0; i < 3; i++)
            {
                form.Controls.Add(Caption(pid[i]), 0, 11 + i);
                kp[i].Dock = ki[i].Dock = kd[i].Dock = DockStyle.Fill;
                form.Controls.Add(kp[i], 1, 11 + i);
                form.Controls.Add(ki[i], 2, 11 + i);
                form.Controls.Add(kd[i], 3, 11 + i);
            }
            // Twelve 50-pixel rows plus 12 pixels of padding come to 612, which fits inside the
            // 620 pixels `applyMode` gives row 14 in guided mode.
            var guidanceForm = new TableLayoutPanel
            {
                ColumnCount = 4, RowCount = 12, Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(9, 34, 54), Padding = new Padding(6),
                Font = new Font("Microsoft YaHei UI", 10.5f, FontStyle.Bold)
            };
            guidanceForm.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 34));
            for (var column = 1; column < 4; column++)
                guidanceForm.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 22));
            for (var row = 0; row < 12; row++)
                guidanceForm.RowStyles.Add(new RowStyle(SizeType.Absolute, 50));
            // All eighteen position and velocity gain inputs get two decimals and a 0.05 step; the
            // six Kp inputs are then held at a minimum of 0.05, so their proportional gain cannot
            // be set to zero.
            foreach (var control in positionKp.Concat(positionKi).Concat(positionKd)
                .Concat(velocityKp).Concat(velocityKi).Concat(velocityKd))
            { control.DecimalPlaces = 2; control.Increment = 0.05M; }
            foreach (var control in positionKp.Concat(velocityKp)) control.Minimum = 0.05M;
            // Grid rows: 0 axis captions, 1 target position, 2 position-loop header, 3 gain
            // captions, 4 to 6 position gains, 7 velocity-loop header, 8 gain captions, 9 to 11
            // velocity gains.
            guidanceForm.Controls.Add(GridCaption("目标位置 (m)"), 0, 0);
            guidanceForm.Controls.Add(GridCaption("X"), 1, 0);
            guidanceForm.Controls.Add(GridCaption("Y"), 2, 0);
            guidanceForm.Controls.Add(GridCaption("Z / 高度"), 3, 0);
            for (var index = 0; index < 3; index++)
            {
                targetPosition[index].Dock = DockStyle.Fill;
                guidanceForm.Controls.Add(targetPosition[index], index + 1, 1);
            }
            var positionHeader = L("位置环 PID：位置误差 → 目标速度", 11, cyan);
            positionHeader.Dock = DockStyle.Fill;
            guidanceForm.Controls.Add(positionHeader, 0, 2);
            guidanceForm.SetColumnSpan(positionHeader, 4);
            guidanceForm.Controls.Add(GridCaption("轴向 / 参数"), 0, 3);
            guidanceForm.Controls.Add(GridCaption("Kp"), 1, 3);
            guidanceForm.Controls.Add(GridCaption("Ki"), 2, 3);
            guidanceForm.Controls.Add(GridCaption("Kd"), 3, 3);
            var positionAxes = new[] { "X 位置", "Y 位置", "Z 高度" };
            for (var row = 0; row < 3; row++)
            {
                guidanceForm.Controls.Add(GridCaption(positionAxes[row]), 0, 4 + row);
                positionKp[row].Dock = positionKi[row].Dock = positionKd[row].Dock = DockStyle.Fill;
                guidanceForm.Controls.Add(positionKp[row], 1, 4 + row);
                guidanceForm.Controls.Add(positionKi[row], 2, 4 + row);
                guidanceForm.Controls.Add(positionKd[row], 3, 4 + row);
            }
            var velocityHeader = L("速度环 PID：速度误差 → 目标加速度与推力", 11, Color.Orange);
            velocityHeader.Dock = DockStyle.Fill;
            guidanceForm.Controls.Add(velocityHeader, 0, 7);
            guidanceForm.SetColumnSpan(velocityHeader, 4);
            guidanceForm.Controls.Add(GridCaption("轴向 / 参数"), 0, 8);
            guidanceForm.Controls.Add(GridCaption("Kp"), 1, 8);
            guidanceForm.Controls.Add(GridCaption("Ki"), 2, 8);
            guidanceForm.Controls.Add(GridCaption("Kd"), 3, 8);
            var velocityAxes = new[] { "X 速度", "Y 速度", "Z 速度" };
            for (var row = 0; row < 3; row++)
            {
                guidanceForm.Controls.Add(GridCaption(velocityAxes[row]), 0, 9 + row);
                velocityKp[row].Dock = velocityKi[row].Dock = velocityKd[row].Dock = DockStyle.Fill;
                guidanceForm.Controls.Add(velocityKp[row], 1, 9 + row);
                guidanceForm.Controls.Add(velocityKi[row], 2, 9 + row);
                guidanceForm.Controls.Add(velocityKd[row], 3, 9 + row);
            }
            // Placed in row 14, which is zero height, and hidden below, so the form opens in mode
            // 0.
            form.Controls.Add(guidanceForm, 0, 14); form.SetColumnSpan(guidanceForm, 4);
            simQuantity.Items.AddRange(new object[] { "角度", "加速度", "速度", "位置" });
            simQuantity.SelectedIndex = 0;
            simQuantity.DropDownStyle = ComboBoxStyle.DropDownList;
            SimSpanRow(form, 15, "需求量", simQuantity);
            form.Controls.Add(Caption("需要显示的曲线"), 0, 16);
            simVisibility.Height = 110;
            simVisibility.BackColor = ThemePalette.GridBgDark;
            simVisibility.ForeColor = Color.White;
            simVisibility.CheckOnClick = true;
            simVisibility.Dock = DockStyle.Fill;
            simVisibility.MultiColumn = false;
            simVisibility.Font = new Font("Microsoft YaHei UI", 10.5f);
            form.Controls.Add(simVisibility, 1, 16); form.SetColumnSpan(simVisibility, 3);
            // Reentrancy guard: changing a row height or the form height raises `form.Layout`,
            // which calls `fitCurveChoices` again; the flag makes that nested call return at once
            // instead of recursing.
            var fittingChoices = false;
            Action fitCurveChoices = () =>
            {
                if (fittingChoices) return;
                fittingChoices = true;
                try
                {
                    // The row is at least 110 pixels, or the list's pixel extent plus its vertical
                    // margin plus 8; for example, an extent of 200 and a margin of 6 give 214. The
                    // 0.5 tolerance skips writing an unchanged float height, which would raise
                    // another layout pass.
                    var rowHeight = Math.Max(110, ((IStationPixelList)simVisibility).PixelExtent +
                        simVisibility.Margin.Vertical + 8);
                    if (Math.Abs(form.RowStyles[16].Height - rowHeight) > 0.5f)
                        form.RowStyles[16].Height = rowHeight;
                    // Sums all twenty rows, so the form grows or shrinks with both the curve list
                    // and the guidance row. `Ceiling` keeps a fractional total from cutting off
                    // the last pixel.
                    var requiredFormHeight = (int)Math.Ceiling(form.RowStyles.Cast<RowStyle>()
                        .Sum(row => row.Height)) + form.Padding.Vertical;
                    if (form.Height != requiredFormHeight) form.Height = requiredFormHeight;
                }
                finally { fittingChoices = false; }
            };
            form.Layout += (_, __) => fitCurveChoices();
            simVisibility.FontChanged += (_, __) => fitCurveChoices();
            StationScrollReplacement.HideVerticalBar(simVisibility, lightThemeActive);
            simDisplayMode.Items.AddRange(new object[] { "姿态展示", "位置展示" });
            simDisplayMode.SelectedIndex = 0;
            simDisplayMode.DropDownStyle = ComboBoxStyle.DropDownList;
            SimSpanRow(form, 17, "模型展示", simDisplayMode);
            simulationRate.DecimalPlaces = 0;
            simulationRate.Increment = 1;
            SimSpanRow(form, 18, "播放速率(倍)", simulationRate);
            var perturbation = B("微扰设置", OpenPerturbationSettings);
            perturbation.Name = "SimulationPerturbationButton";
            perturbation.Size = new Size(150, 46);
            perturbation.Anchor = AnchorStyles.Left;
            perturbation.Font = new Font("Microsoft YaHei UI", 11.5f, FontStyle.Bold);
            var perturbationRow = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1,
                BackColor = Color.Transparent, Margin = new Padding(0)
            };
            perturbationRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 162));
            perturbationRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            perturbationSummary.AutoSize = false;
            perturbationSummary.Dock = DockStyle.Fill;
            perturbationSummary.TextAlign = ContentAlignment.MiddleLeft;
            // The 162-pixel first column holds the 150-pixel button plus its margins, and the
            // summary label fills the rest.
            perturbationSummary.AutoEllipsis = false;
            perturbationRow.Controls.Add(perturbation, 0, 0);
            perturbationRow.Controls.Add(perturbationSummary, 1, 0);
            form.Controls.Add(Caption("多时刻三轴微扰"), 0, 9);
            form.Controls.Add(perturbationRow, 1, 9);
            form.SetColumnSpan(perturbationRow, 3);
            guidanceForm.Visible = false;
            // Sizes the curve row once before any Layout event has fired.
            fitCurveChoices();
            // State shared by the closures below. `modeQueued` coalesces type changes,
            // `modeApplying` mutes the combo handlers during a switch, and `appliedMode` is the
            // mode currently shown. The arrays are indexed by mode: mode 0 defaults to quantity 0
            // and view 0, mode 1 to quantity 3 and view 1. `selfProgram` remembers mode 0's
            // calculation program.
            var modeQueued = false;
            var modeApplying = false;
            var appliedMode = 0;
            var modeScroll = new[] { 0, 0 };
            var modeQuantity = new[] { 0, 3 };
            var modeView = new[] { 0, 1 };
            var selfProgram = 0;
            MethodInvoker applyMode = () =>
            {
                var selected = simulationType.SelectedIndex;
                // Returns if the selection matches the shown mode, so a duplicate queued call or a
                // reselection does nothing.
                if (selected == appliedMode) return;
                // Saves the leaving mode's choices before any control changes.
                // `AutoScrollPosition.Y` is negative when scrolled, so it is negated, and `Max`
                // clamps it at 0.
                modeQuantity[appliedMode] = simQuantity.SelectedIndex;
                modeView[appliedMode] = simDisplayMode.SelectedIndex;
                modeScroll[appliedMode] = Math.Max(0, -settings.AutoScrollPosition.Y);
                // Only mode 0 records the program, because guided mode forces index 0 and disables
                // the combo.
                if (appliedMode == 0) selfProgram = calculationProgram.SelectedIndex;
                var guided = selected == 1;
                // Set before the display and quantity indices change, so their
                // SelectedIndexChanged handlers return early. Otherwise the display handler could
                // force quantity index 2 and the quantity handler would refresh the curves
                // mid-switch; the refresh runs once at the end instead.
                modeApplying = true;
                settings.SuspendLayout(); form.SuspendLayout(); guidanceForm.SuspendLayout();
                try
                {
                    guidanceForm.Visible = guided;
                    // Expanding row 14 reveals the guidance grid, and the form height is
                    // recomputed from all rows. With the initial rows, guided mode gives 1180 +
                    // 620 + 10 = 1810.
                    form.RowStyles[14].Height = guided ? 620 : 0;
                    form.Height = (int)form.RowStyles.Cast<RowStyle>().Sum(row => row.Height) + form.Padding.Vertical;
                    chooseScript.Enabled = calculationProgram.Enabled = !guided;
                    desiredCaption.Text = guided ? "制导偏航（仅 Yaw）" : "期望角度";
                    desiredAngle[0].Enabled = desiredAngle[1].Enabled = !guided;
                    desiredAngle[2].Enabled = true;
                    // Guided mode always uses the built-in program (index 0); mode 0 gets back
                    // whatever it had before.
                    calculationProgram.SelectedIndex = guided ? 0 : selfProgram;
                    simDisplayMode.SelectedIndex = modeView[selected];
                    simQuantity.SelectedIndex = modeQuantity[selected];
                    simModel.DisplayMode = simDisplayMode.Text;
                    appliedMode = selected;
                }
                finally { guidanceForm.ResumeLayout(false); form.ResumeLayout(true); settings.ResumeLayout(true); modeApplying = false; }
                // The scroll position is restored after layout resumes, once the form's new height
                // is in effect.
                settings.AutoScrollPosition = new Point(0, modeScroll[selected]);
                StationScrollReplacement.SynchronizeVisible(settings);
                RefreshSimulationCurveChoices(); simModel.Invalidate(false);
            };
            // Several changes before the queued delegate runs collapse into one `applyMode`, which
            // reads the latest SelectedIndex. Without a handle, `BeginInvoke` cannot be used, so
            // the mode is applied at once.
            simulationType.SelectedIndexChanged += (_, __) =>
            {
                if (modeQueued) return;
                if (!p.IsHandleCreated) { applyMode(); return; }
                modeQueued = true;
                p.BeginInvoke((MethodInvoker)delegate
                {
                    modeQueued = false;
                    // The delegate runs on a later message, so it rechecks that the form is not
                    // closing and the page is not disposed.
                    if (!formClosing && !p.IsDisposed) applyMode();
                });
            };
            // Outside a mode switch, choosing display index 1 also moves the quantity to index 2;
            // that change in turn refreshes the curve choices through the quantity handler.
            simDisplayMode.SelectedIndexChanged += (_, __) =>
            {
                if (modeApplying) return;
                simModel.DisplayMode = simDisplayMode.Text;
                if (simDisplayMode.SelectedIndex == 1) simQuantity.SelectedIndex = 2;
                simModel.Invalidate();
            };
            simQuantity.SelectedIndexChanged += (_, __) => { if (!modeApplying) RefreshSimulationCurveChoices(); };
            // `ItemCheck` is raised before the list stores the new check state; the handler only
            // calls `QueueSimulationVisibilityUpdate` and does not read the list here.
            simVisibility.ItemCheck += (_, __) => QueueSimulationVisibilityUpdate();
            settings.Controls.Add(form);
            SetupSimulationChart();
            // `run` ends up holding only the two flow rows. The save and load buttons first added
            // to it move to `secondaryRun` when re-added there, and `Controls.Clear` empties `run`
            // before the rows go in.
            var run = new Panel { BackColor = Color.FromArgb(9, 34, 54), Padding = new Padding(8) };
            var primaryRun = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                BackColor = Color.Transparent,
                Padding = Padding.Empty
            };
            var secondaryRun = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                BackColor = Color.Transparent,
                Padding = Padding.Empty
            };
            var start = B("开始仿真", RunSimulation); start.Width = 180; primaryRun.Controls.Add(start);
            var resume = B("继续仿真", ContinueSimulation); resume.Width = 180; primaryRun.Controls.Add(resume);
            var stop = B("停止仿真", StopSimulation); stop.Width = 180; primaryRun.Controls.Add(stop);
            simLamp.AutoSize = false; simLamp.Width = 300; simLamp.Height = 46;
            simLamp.TextAlign = ContentAlignment.MiddleLeft; primaryRun.Controls.Add(simLamp);
            var saveCsv = B("保存本次仿真 CSV", SaveSimulationCsv); saveCsv.Width = 280; run.Controls.Add(saveCsv);
            var saveTee = B("保存仿真 WRW", SaveSimulationTee); saveTee.Width = 210; run.Controls.Add(saveTee);
            var loadTee = B("读取仿真数据", LoadSimulationFile); loadTee.Width = 250; run.Controls.Add(loadTee);
            // These buttons get no handler here; their Click events are wired to the toggle
            // delegates further down.
            var hideSettings = B("隐藏设置", null); var hideModel = B("隐藏模型", null); var hideChart = B("隐藏图像", null);
            hideSettings.Width = hideModel.Width = hideChart.Width = 150;
            foreach (var cmd in new[] { start, resume, stop, saveCsv, saveTee, loadTee, hideSettings, hideModel, hideChart })
            {
                cmd.Height = 46;
                cmd.Font = new Font("Microsoft YaHei UI", 11.5f, FontStyle.Bold);
            }
            secondaryRun.Controls.Add(saveCsv);
            secondaryRun.Controls.Add(saveTee);
            secondaryRun.Controls.Add(loadTee);
            secondaryRun.Controls.Add(hideSettings);
            secondaryRun.Controls.Add(hideModel);
            secondaryRun.Controls.Add(hideChart);
            run.Controls.Clear();
            run.Controls.Add(primaryRun);
            run.Controls.Add(secondaryRun);
            // Visibility flags captured by `layout` and the three toggles; they are part of the
            // layout key.
            var showSettings = true; var showModel = true; var showChart = true;
            p.Controls.Add(settings); p.Controls.Add(simModel); p.Controls.Add(simChart);
            var progressPanel = new Panel { BackColor = ThemePalette.GridBgDark };
            simProgress.Dock = DockStyle.Fill;
            progressPanel.Controls.Add(simProgress);
            p.Controls.Add(progressPanel); p.Controls.Add(run);
            var simulationLayoutRunning = false;
            var simulationLayoutQueued = false;
            string simulationLayoutKey = null;
            MethodInvoker layout = () =>
            {
                // `simulationLayoutRunning` stops reentry from layout events raised while bounds
                // are being set.
                if (formClosing || p.IsDisposed || simChart.IsDisposed || simulationLayoutRunning) return;
                // The key combines the client size with the three flags; if none changed since the
                // last applied layout, nothing is recomputed.
                var key = p.ClientSize + ":" + showSettings + ":" + showModel + ":" + showChart;
                if (key == simulationLayoutKey) return;
                // 180 pixels are reserved below the visuals for the progress bar and command rows,
                // and `visualH` never drops below 250.
                var w = PageWidth(p); var h = PageHeight(p); var commandH = 180; var gap = 8;
                var visualH = Math.Max(250, h - commandH); var visibleCount =
                    (showModel ? 1 : 0) + (showChart ? 1 : 0);
                // Each visible visual needs at least 200 pixels plus gaps between them, and the
                // settings width is limited so that room stays free. With w = 1600 and both
                // visuals shown, the minimum is 408 and settings get min(min(760, max(690, 640)),
                // max(200, 1184)) = 690.
                var minimumVisual = visibleCount == 0 ? 0 : visibleCount * 200 + (visibleCount - 1) * gap;
                var desiredSettings = Math.Min(Math.Min(760, Math.Max(690, (int)(w * .40))),
                    Math.Max(200, w - gap - minimumVisual));
                var settingsWidth = showSettings ? desiredSettings : 0;
                // Continuing w = 1600: remaining = 1600 − 690 − 8 = 902, so the model gets 451 and
                // the chart gets 902 − 451 − 8 = 443. With w = 900, settings shrink to 900 − 8 −
                // 408 = 484.
                var remaining = Math.Max(1, w - settingsWidth - (showSettings ? gap : 0));
                var modelWidth = showModel && showChart ? remaining / 2 : showModel ? remaining : 0;
                var chartWidth = showChart ? remaining - modelWidth - (showModel ? gap : 0) : 0;
                simulationLayoutRunning = true; p.SuspendLayout(); settings.SuspendLayout();
                simModel.SuspendLayout(); simChart.SuspendLayout();
                try
                {
                    settings.Visible = showSettings;
                    simModel.Visible = showModel;
                    simChart.Visible = showChart;
                    settings.SetBounds(0, 0, showSettings ? settingsWidth : 0, visualH);
                    var x = settingsWidth + (showSettings ? gap : 0);
                    simModel.SetBounds(x, 0, showModel ? modelWidth : 0, visualH);
                    x += modelWidth + (showModel && showChart ? gap : 0);
                    simChart.SetBounds(x, 0, showChart ? chartWidth : 0, visualH);
                    // The progress bar sits 4 pixels below the visuals and is 42 high; `run`
                    // starts at `visualH` + 50 and is 126 high. Together they fill the 180 pixels
                    // reserved below the visuals.
                    progressPanel.SetBounds(0, visualH + 4, w, 42);
                    run.SetBounds(0, visualH + 50, w, 126);
                    primaryRun.SetBounds(8, 5, Math.Max(300, w - 16), 52);
                    secondaryRun.SetBounds(8, 65, Math.Max(300, w - 16), 52);
                    simulationLayoutKey = key;
                    // The key is stored only after bounds are set, so a layout that throws is
                    // tried again on the next call.
                    simulationLayoutCommits++;
                }
                finally
                {
                    // `ResumeLayout(false)` is used because every bound was set explicitly and no
                    // automatic layout pass is needed.
                    simChart.ResumeLayout(false); simModel.ResumeLayout(false);
                    settings.ResumeLayout(false); p.ResumeLayout(false);
                    simulationLayoutRunning = false;
                }
            };
            // Without a handle, layout runs at once. Otherwise at most one queued layout is
            // pending, and it rechecks disposal and closing when it runs.
            MethodInvoker requestLayout = () =>
            {
                if (simulationLayoutQueued || !p.IsHandleCreated)
                {
                    if (!p.IsHandleCreated) layout();
                    return;
                }
                simulationLayoutQueued = true;
                p.BeginInvoke((MethodInvoker)delegate
                {
                    simulationLayoutQueued = false;
                    if (!p.IsDisposed && !formClosing) layout();
                });
            };
            // Each toggle flips its flag and swaps the button text; the changed flag alters the
            // layout key, so the queued layout actually reapplies bounds.
            simulationToggleSettings = () =>
            {
                showSettings = !showSettings;
                hideSettings.Text = showSettings ? "隐藏设置" : "显示设置";
                requestLayout();
            };
            simulationToggleModel = () =>
            {
                showModel = !showModel;
                hideModel.Text = showModel ? "隐藏模型" : "显示模型";
                requestLayout();
            };
            simulationToggleChart = () =>
            {
                showChart = !showChart;
                hideChart.Text = showChart ? "隐藏图像" : "显示图像";
                requestLayout();
            };
            hideSettings.Click += (_, __) => simulationToggleSettings();
            hideModel.Click += (_, __) => simulationToggleModel();
            hideChart.Click += (_, __) => simulationToggleChart();
            simProgress.Scroll += (_, __) => SeekSimulation();
            // Resize calls `layout` directly rather than queuing it, and the call before returning
            // places everything with the initial size.
            p.Resize += (_, __) => layout(); layout(); return p;
        }
    }
}
