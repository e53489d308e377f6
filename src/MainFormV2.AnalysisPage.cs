/*
 * Builds the waveform chart and the data-analysis page of the main form. SetupWaveChart creates a
 * main area A0 and seven hidden comparison areas C0–C6 with docked titles, adds every quantity,
 * user, PWM and magnetometer series to A0, and wires the mouse handlers that zoom, pan and draw
 * the hover crosshair. The pan handlers share the wavePanning, wavePanArea, wavePanStart and
 * wavePanViewX/Y fields: MouseDown sets them, MouseMove reads them, and MouseUp clears them. The
 * hover marker fields are read by PostPaint and cleared by MouseLeave. EnsureWaveAxes fixes each
 * area's axis ranges, and AnalysisPage stacks its toolbars, status lines and chart/result split on
 * every resize.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;


namespace WaterRocketGroundStation
{
    public partial class MainFormV2 : StationForm
    {
        private void SetupWaveChart()
        {
            // The main area fills 94 % × 87 % of the chart, offset 4 % from the left and 7 % from
            // the top, in ElementPosition percent units.
            waveChart.BackColor = panel;
            waveChart.Legends.Add(LegendDark());
            ChartArea a = Area("A0", "角度 (°)");
            a.Position = new ElementPosition(4, 7, 94, 87);
            EnableWaveLocalZoom(a);
            waveChart.ChartAreas.Add(a);
            // The order matters: later code reaches these areas as "C" plus the index, so C5 is
            // the PWM area and C0 the angle area.
            string[] names = {"角度 (°)", "角速度 (°/s)", "加速度 (m/s²)", "力矩 / 控制量",
                              "用户自定义数据", "PWM (μs)", "磁力计 (LSB)"};
            for (int i = 0; i < names.Length; i++)
            {
                ChartArea comparison = Area("C" + i, names[i]);
                comparison.Visible = false;
                comparison.AxisX.Title = "时间 (s)";
                comparison.AxisX.IsMarginVisible = false;
                EnableWaveLocalZoom(comparison);
                waveChart.ChartAreas.Add(comparison);
                // Each title is docked above its comparison area, outside the plot, and starts
                // hidden together with the area; its name carries the same index as the area.
                Title title = new Title(names[i])
                {
                    Name = "WaveCompareTitle" + i,
                    DockedToChartArea = comparison.Name,
                    Docking = Docking.Top,
                    Alignment = ContentAlignment.TopLeft,
                    IsDockedInsideChartArea = false,
                    Visible = false,
                    Font = new Font("Microsoft YaHei UI", 11.5f, FontStyle.Bold),
                    ForeColor = Color.White
                };
                waveChart.Titles.Add(title);
            }
            Color[] c = { Color.FromArgb(49, 230, 139), Color.FromArgb(255, 148, 66), Color.FromArgb(54, 197, 240) };
            string[] ax = { "Roll", "Pitch", "Yaw" };
            string[] q4 = { "角度 ", "角速度 ", "加速度 ", "力矩 " };
            // Four groups times three axes gives 12 series, such as "角度 Roll" or "加速度 X". Only the
            // acceleration group (g == 2) uses X/Y/Z instead of Roll/Pitch/Yaw, and each axis
            // keeps the same colour across the groups.
            for (int g = 0; g < 4; g++)
                for (int i = 0; i < 3; i++)
                {
                    string axis = g == 2 ? new[] { "X", "Y", "Z" }[i] : ax[i];
                    Series s = Line(q4[g] + axis, "A0", c[i]);
                    s.ChartType = SeriesChartType.Line; s.MarkerStyle = MarkerStyle.Circle; s.MarkerSize = 2; s.ToolTip = "";
                    ApplyWaveAppearance(s, s.Name); waveChart.Series.Add(s);
                }
            Color[] user = {
                Color.FromArgb(80, 220, 255), Color.FromArgb(105, 202, 237), Color.FromArgb(130, 184, 219), Color.FromArgb(155, 166, 201),
                Color.FromArgb(180, 148, 183), Color.FromArgb(205, 130, 165), Color.FromArgb(230, 112, 147), Color.FromArgb(255, 132, 112),
                Color.FromArgb(244, 166, 91), Color.FromArgb(213, 196, 80), Color.FromArgb(160, 216, 94), Color.FromArgb(102, 226, 151) };
            // Twelve user series take their legend text from the matching userDataNames control,
            // so that array must hold at least 12 entries.
            for (int i = 0; i < 12; i++)
            {
                Series s = Line("User" + (i + 1), "A0", user[i]); s.LegendText = userDataNames[i].Text; s.ChartType = SeriesChartType.Line; s.MarkerStyle = MarkerStyle.Circle; s.MarkerSize = 2; s.ToolTip = "";
                ApplyWaveAppearance(s, s.Name); waveChart.Series.Add(s);
            }
            string[] pwm = { "PE9", "PE11", "PD12", "PD13" };
            // The four PWM series reuse the first four user colours and take their legend names
            // from PwmDisplayName. The three magnetometer series below reuse the Roll/Pitch/Yaw
            // colours.
            for (int i = 0; i < 4; i++) { Series s = Line("PWM " + pwm[i], "A0", user[i]); s.LegendText = PwmDisplayName(i); ApplyWaveAppearance(s, s.Name); waveChart.Series.Add(s); }
            for (int i = 0; i < 3; i++) { Series s = Line("Mag " + new[] { "X", "Y", "Z" }[i], "A0", c[i]); ApplyWaveAppearance(s, s.Name); waveChart.Series.Add(s); }
            waveChart.AxisViewChanged += delegate(object sender, ViewEventArgs e)
            {
                // While applyingMultiTeeWindow is set, view changes are ignored completely,
                // including tick refinement.
                if (applyingMultiTeeWindow) return;
                if (e.ChartArea != null && e.Axis == e.ChartArea.AxisX
                    && e.ChartArea.Name.StartsWith("MultiTeeArea", StringComparison.Ordinal))
                {
                    // Only zooms on the X axis of a "MultiTeeArea…" area are mapped back to their
                    // comparison wave, by matching MultiAreaName. Unmatched areas (index -1) and
                    // unzoomed views are skipped.
                    int comparisonIndex = teeComparisonWaves.FindIndex(item => MultiAreaName(item) == e.ChartArea.Name);
                    if (comparisonIndex >= 0 && e.ChartArea.AxisX.ScaleView.IsZoomed)
                    {
                        // The start is clamped at 0 and the span is kept at least 0.001. For
                        // example, a view of 2.5 to 2.5005 stores ViewStart 2.5 and ViewSpan
                        // 0.001.
                        double start = Math.Max(0, e.ChartArea.AxisX.ScaleView.ViewMinimum);
                        double end = e.ChartArea.AxisX.ScaleView.ViewMaximum;
                        teeComparisonWaves[comparisonIndex].ViewStart = start;
                        teeComparisonWaves[comparisonIndex].ViewSpan = Math.Max(0.001, end - start);
                        if (comparisonIndex < waveMultiTimeBars.Count)
                        {
                            // The bar's total span is the sample time range, with a floor of 1.
                            // Samples running from T = 3.0 to 10.5 give 7.5, and one sample or
                            // none gives 1.0.
                            double totalSpan = teeComparisonWaves[comparisonIndex].Samples.Count > 1
                                ? Math.Max(1.0, teeComparisonWaves[comparisonIndex].Samples.Last().T - teeComparisonWaves[comparisonIndex].Samples.First().T)
                                : 1.0;
                            waveMultiTimeBars[comparisonIndex].SetRange(totalSpan,
                                teeComparisonWaves[comparisonIndex].ViewSpan, start);
                        }
                        UpdateMultiTeeYAxis(comparisonIndex, start, end);
                    }
                }
                // Programmatic resets and scale updates skip tick refinement and the follow-up
                // work below.
                if (!resettingWaveZoom && !waveScaleApplying)
                {
                    RefineWaveZoomTicks(e.ChartArea);
                    if (!updatingWaveMode && viewingHistoricalData && e.Axis.ScaleView.IsZoomed)
                        RecordAchievement("history", achievementWaveTicket);
                    // A rebuild happens only for an X-axis zoom outside multi-tee mode, and not
                    // while the wave mode is being switched.
                    if (!updatingWaveMode && e.Axis == e.ChartArea.AxisX && e.Axis.ScaleView.IsZoomed && !IsMultiTeeMode)
                        RebuildSingleWaveRenderForCurrentView();
                }
            };
            // TabStop together with the MouseEnter focus call lets the chart take keyboard focus,
            // so wheel messages reach it.
            waveChart.TabStop = true;
            waveChart.MouseEnter += delegate { if (!waveChart.Focused) waveChart.Focus(); };
            waveChart.MouseWheel += delegate(object sender, MouseEventArgs e)
            {
                // In multi-tee mode the wheel scrolls the stacked viewport. In every mode, setting
                // Handled stops the chart from zooming on the wheel.
                if (IsMultiTeeMode) ScrollMultiWaveViewport(e.Delta);
                // Prevent the chart from also consuming this wheel event as zoom.
                HandledMouseEventArgs handled = e as HandledMouseEventArgs;
                if (handled != null) handled.Handled = true;
            };
            waveChart.StackTitleInvoked = HandleMultiTeeTitle;
            waveChart.MouseClick += delegate(object sender, MouseEventArgs e)
            {
                // A left click on a stacked title in multi-tee mode calls the same handler that
                // StackTitleInvoked uses.
                if (e.Button != MouseButtons.Left || !IsMultiTeeMode) return;
            Title dockedTitle = waveChart.StackTitleAt(e.Location);
            if (dockedTitle != null) HandleMultiTeeTitle(dockedTitle.Name);
            };
            waveChart.MouseDoubleClick += delegate(object sender, MouseEventArgs e)
            {
                if (e.Button == MouseButtons.Left) ResetWaveZoom(sender, EventArgs.Empty);
            };
            waveChart.MouseDown += delegate(object sender, MouseEventArgs e)
            {
                // Panning starts only with the right or middle button, and only over an area
                // zoomed on at least one axis.
                if (e.Button != MouseButtons.Right && e.Button != MouseButtons.Middle) return;
                ChartArea target = WaveAreaAt(e.Location);
                if (target == null || (!target.AxisX.ScaleView.IsZoomed && !target.AxisY.ScaleView.IsZoomed)) return;
                wavePanning = true;
                wavePanArea = target;
                wavePanStart = e.Location;
                // NaN marks an axis that was not zoomed when the drag began, so MouseMove leaves
                // that axis alone.
                wavePanViewX = target.AxisX.ScaleView.IsZoomed ? target.AxisX.ScaleView.Position : double.NaN;
                wavePanViewY = target.AxisY.ScaleView.IsZoomed ? target.AxisY.ScaleView.Position : double.NaN;
                waveChart.Cursor = Cursors.SizeAll;
                // Capture keeps mouse events coming while the drag leaves the chart.
                waveChart.Capture = true;
            };
            waveChart.MouseMove += delegate(object sender, MouseEventArgs e)
            {
                // Without an active pan, mouse movement only updates the hover read lines.
                if (!wavePanning || wavePanArea == null) { UpdateWaveReadLines(e.Location); return; }
                try
                {
                    // The plot size in pixels comes from the area's percentage position, with a
                    // floor of 80. With a 1000 px client and a 94 % wide area, this gives 940 px.
                    double plotWidth = Math.Max(80, waveChart.ClientSize.Width * wavePanArea.Position.Width / 100.0);
                    double plotHeight = Math.Max(80, waveChart.ClientSize.Height * wavePanArea.Position.Height / 100.0);
                    if (!double.IsNaN(wavePanViewX) && wavePanArea.AxisX.ScaleView.IsZoomed)
                    {
                        double width = wavePanArea.AxisX.ScaleView.ViewMaximum - wavePanArea.AxisX.ScaleView.ViewMinimum;
                        // Dragging right moves the view earlier. With a 10 s view over 940 px, a
                        // 94 px drag to the right moves the position back by 1 s.
                        double viewX = wavePanViewX - (e.X - wavePanStart.X) * width / plotWidth;
                        wavePanArea.AxisX.ScaleView.Scroll(WaveScrollPosition(wavePanArea.AxisX, viewX));
                    }
                    if (!double.IsNaN(wavePanViewY) && wavePanArea.AxisY.ScaleView.IsZoomed)
                    {
                        double height = wavePanArea.AxisY.ScaleView.ViewMaximum - wavePanArea.AxisY.ScaleView.ViewMinimum;
                        // The Y offset is added because pixel Y grows downward, so dragging down
                        // shows higher values.
                        double viewY = wavePanViewY + (e.Y - wavePanStart.Y) * height / plotHeight;
                        wavePanArea.AxisY.ScaleView.Scroll(WaveScrollPosition(wavePanArea.AxisY, viewY));
                    }
                    RefineWaveZoomTicks(wavePanArea);
                    waveChart.Invalidate();
                }
                catch { }
            };
            waveChart.MouseUp += delegate(object sender, MouseEventArgs e)
            {
                // Ending the pan releases capture and restores the theme's arrow cursor.
                if (!wavePanning) return;
                wavePanning = false; wavePanArea = null; waveChart.Capture = false;
                waveChart.Cursor = ThemeCursors.Arrow(lightThemeActive);
            };
            waveChart.MouseLeave += delegate
            {
                // While the operator is actively dragging the chart, keep the frozen time
                // marker visible. Normal mouse motion, by contrast, is only a hover readout
                // and disappears immediately when the pointer leaves.
                if (wavePanning) return;
                // Clearing these fields makes PostPaint skip the crosshair from the next repaint
                // on.
                waveMarkerTime = waveMarkerValue = double.NaN;
                waveMarkerAreaName = waveMarkerReadout = "";
                waveChart.Invalidate();
            };
            waveChart.PostPaint += delegate(object sender, ChartPaintEventArgs e)
            {
                // PostPaint fires for each chart element. Drawing only after the last visible area
                // has painted keeps the crosshair on top of every area.
                if (double.IsNaN(waveMarkerTime) || double.IsNaN(waveMarkerValue) || string.IsNullOrEmpty(waveMarkerAreaName)) return;
                List<ChartArea> visible = waveChart.ChartAreas.Cast<ChartArea>().Where(x => x.Visible).ToList();
                if (visible.Count == 0 || !ReferenceEquals(e.ChartElement, visible.Last())) return;
                ChartArea target = waveChart.ChartAreas.FindByName(waveMarkerAreaName);
                if (target == null || !target.Visible) return;
                // The visible X range is the zoomed view if there is one, otherwise the full axis
                // range. A marker time outside this range draws nothing.
                double xMin = target.AxisX.ScaleView.IsZoomed ? target.AxisX.ScaleView.ViewMinimum : target.AxisX.Minimum;
                double xMax = target.AxisX.ScaleView.IsZoomed ? target.AxisX.ScaleView.ViewMaximum : target.AxisX.Maximum;
                if (waveMarkerTime < xMin || waveMarkerTime > xMax) return;
                float x = (float)target.AxisX.ValueToPixelPosition(waveMarkerTime);
                ChartArea top = visible.First();
                ChartArea bottom = visible.Last();
                // The vertical line runs from the top of the first visible area to the bottom of
                // the last one, so it crosses all stacked areas. The horizontal line spans only
                // the target area.
                double yTop = top.AxisY.ScaleView.IsZoomed ? top.AxisY.ScaleView.ViewMaximum : top.AxisY.Maximum;
                double yBottom = bottom.AxisY.ScaleView.IsZoomed ? bottom.AxisY.ScaleView.ViewMinimum : bottom.AxisY.Minimum;
                float y1 = (float)top.AxisY.ValueToPixelPosition(yTop);
                float y2 = (float)bottom.AxisY.ValueToPixelPosition(yBottom);
                float marker = (float)target.AxisY.ValueToPixelPosition(waveMarkerValue);
                float left = (float)target.AxisX.ValueToPixelPosition(xMin);
                float right = (float)target.AxisX.ValueToPixelPosition(xMax);
                // The dashed pen is black in the light theme and white otherwise.
                using (Pen white = new Pen(lightThemeActive ? Color.Black : Color.White, 1f) { DashStyle = DashStyle.Dash })
                {
                e.ChartGraphics.Graphics.DrawLine(white, x, y1, x, y2);
                e.ChartGraphics.Graphics.DrawLine(white, left, marker, right, marker);
                }
                if (!string.IsNullOrEmpty(waveMarkerReadout))
                {
                    Graphics g = e.ChartGraphics.Graphics;
                    using (Font font = new Font("Microsoft YaHei UI", 10.2f, FontStyle.Bold))
                    {
                    SizeF ts = g.MeasureString(waveMarkerReadout, font);
                    // The readout box is at least 190 px wide, grows with the text, and is capped
                    // by the chart width less 18 px. The cap itself never drops below
                    // 190.
                    float boxW = Math.Min(Math.Max(190, ts.Width + 20), Math.Max(190, waveChart.ClientSize.Width - 18));
                    float boxH = ts.Height + 14;
                    // The box sits 14 px right of and 16 px below the pointer. On overflow it
                    // flips to the other side, clamped at 8 px. For example, at X 700 in an 800 px
                    // chart with boxW 190, 714 + 190 exceeds 792, so boxX becomes 496.
                    float boxX = waveMarkerLocation.X + 14;
                    float boxY = waveMarkerLocation.Y + 16;
                    if (boxX + boxW > waveChart.ClientSize.Width - 8) boxX = Math.Max(8, waveMarkerLocation.X - boxW - 14);
                    if (boxY + boxH > waveChart.ClientSize.Height - 8) boxY = Math.Max(8, waveMarkerLocation.Y - boxH - 14);
                    RectangleF box = new RectangleF(boxX, boxY, boxW, boxH);
                    Color readoutBg = ReadoutBg;
                    Color readoutBorder = ReadoutBorder;
                    Color readoutText = ReadoutText;
                    using (Brush bgBrush = new SolidBrush(readoutBg))
                    using (Pen border = new Pen(readoutBorder, 1))
                    using (Brush textBrush = new SolidBrush(readoutText))
                    {
                        g.FillRectangle(bgBrush, box);
                        g.DrawRectangle(border, box.X, box.Y, box.Width, box.Height);
                        g.DrawString(waveMarkerReadout, font, textBrush, box.X + 9, box.Y + 6);
                    }
                    }
                }
            };
        }
        private void EnsureWaveAxes()
        {
            // Transparent placeholder series with points (0, -1) and (xSpan, 1) give each area
            // data to scale against even with no waves. They are found by name and reused, so
            // repeated calls add no duplicates.
            string axisName="__axis";Series axis=waveChart.Series.FindByName(axisName);
            if(axis==null){axis=new Series(axisName){ChartType=SeriesChartType.Line,ChartArea="A0",Color=Color.Transparent,IsVisibleInLegend=false};waveChart.Series.Add(axis);}
            axis.Points.Clear();axis.Points.AddXY(0,-1);axis.Points.AddXY((double)xSpan.Value,1);
            ChartArea mainArea=waveChart.ChartAreas["A0"];
            SetWaveTimeAxis(mainArea.AxisX,0,(double)xSpan.Value,true);
            // The main Y axis is fixed at -10 to 10 in steps of 2. Its lower bound becomes 0 when
            // waveQuantity index 5 is selected.
            mainArea.AxisY.Minimum=waveQuantity.SelectedIndex==5?0:-10;mainArea.AxisY.Maximum=10;mainArea.AxisY.Interval=2;mainArea.AxisY.LabelStyle.Format="0";
            mainArea.AxisX.MinorGrid.Enabled=false;mainArea.AxisY.MinorGrid.Enabled=false;
            for(int i=0;i<7;i++)
            {
                ChartArea area=waveChart.ChartAreas["C"+i];string axisSeriesName="__axis_"+area.Name;
                Series s=waveChart.Series.FindByName(axisSeriesName);
                if(s==null){s=new Series(axisSeriesName){ChartType=SeriesChartType.Line,ChartArea=area.Name,Color=Color.Transparent,BorderWidth=0,IsVisibleInLegend=false};waveChart.Series.Add(s);}
                s.Points.Clear();s.Points.AddXY(0,-1);s.Points.AddXY((double)xSpan.Value,1);
                SetWaveTimeAxis(area.AxisX,0,(double)xSpan.Value,true);
                // C5, the PWM area, starts at 0, C0 ticks every 1, and the others tick every 5.
                // The single-quantity branch below can override these intervals.
                area.AxisY.Minimum=i==5?0:-10;area.AxisY.Maximum=10;area.AxisY.Interval=i==0?1:5;
                area.AxisY.LabelStyle.Format="0";
                if (IsSingleQuantityCompareMode)
                {
                    // A custom tick of 0 or less falls back to NiceWaveStep. An xSpan of 30 passes
                    // 5 for X, and Y always passes 20 / 6.
                    double customXTick = (double)waveCompareXTick.Value;
                    double customYTick = (double)waveCompareYTick.Value;
                    area.AxisX.Interval = customXTick > 0 ? customXTick : NiceWaveStep((double)xSpan.Value / 6.0);
                    area.AxisX.LabelStyle.Format = AxisNumberFormat(area.AxisX.Interval);
                    area.AxisY.Interval = customYTick > 0 ? customYTick : NiceWaveStep(20.0 / 6.0);
                    area.AxisY.LabelStyle.Format = AxisNumberFormat(area.AxisY.Interval);
                }
                // The fine grids are set after the intervals are final, because they are built
                // from them.
                ConfigureWaveFineGrid(area.AxisX,area.AxisX.Interval,true);
                ConfigureWaveFineGrid(area.AxisY,area.AxisY.Interval,false);
            }
            waveChart.Invalidate();
        }
        private Panel AnalysisPage()
        {
            // The toolbar wraps its buttons onto more rows when the page is narrow. The layout
            // delegate measures the resulting height.
            Panel p = Page("数据分析"); FlowLayoutPanel tools = new FlowLayoutPanel { BackColor = bg, Padding = new Padding(4, 5, 4, 5), WrapContents = true, AutoScroll = false };
            Button openAnalysis = B("上传 CSV 并分析", ImportAnalysis); openAnalysis.Width = 220;
            Button exportMetrics = B("导出指标 CSV", ExportMetrics); exportMetrics.Width = 165;
            Button saveImage = B("保存分析图片", delegate { SaveChart(analysisChart, "analysis"); }); saveImage.Width = 175;
            Button report = B("生成飞行报告", GenerateReport); report.Width = 190;
            analysisQuantity.Items.AddRange(new object[] { "角度分析", "加速度分析" }); analysisQuantity.SelectedIndex = 0; analysisQuantity.DropDownStyle = ComboBoxStyle.DropDownList; analysisQuantity.Width = 185; analysisQuantity.Font = new Font("Microsoft YaHei UI", 11.5f);
            analysisQuantity.SelectedIndexChanged += delegate { UpdateAnalysisChartMode(); };
            tools.Controls.Add(openAnalysis); tools.Controls.Add(analysisQuantity); tools.Controls.Add(exportMetrics); tools.Controls.Add(saveImage); tools.Controls.Add(report);
            analysisFlightMode.Margin = new Padding(8, 2, 4, 0);
            tools.Controls.Add(analysisFlightMode);
            // The chart and grid are configured before the split container hosts them.
            SetupAnalysisChart(); SetupMetricGrid();
            FlowLayoutPanel rangeTools = BuildAnalysisRangeTools();
            SplitContainer split = new SplitContainer { Orientation = Orientation.Horizontal, BackColor = bg, SplitterWidth = 8, Cursor = Cursors.HSplit };
            analysisChart.Dock = DockStyle.Fill; metricGrid.Dock = DockStyle.Fill;
            split.Panel1.Controls.Add(analysisChart);
            split.Panel2.Controls.Add(BuildAnalysisResultTabs());
            p.Controls.Add(analysisExportStatus); p.Controls.Add(analysisRangeStatus); p.Controls.Add(rangeTools); p.Controls.Add(tools); p.Controls.Add(split);
            // Lays the parts out top to bottom. For example, a 70 px toolbar and 40 px range tools
            // put the range status at 110, the export status at 146, and the split at 190, with a
            // height of at least 280.
            MethodInvoker layout = delegate
            {
                const int statusHeight = 32;
                const int statusGap = 6;
                int pageWidth = PageWidth(p);
                int pageHeight = PageHeight(p);
                int y = 62;
                int margin = 8;
                y = FlowContentHeight(tools, pageWidth);
                tools.SetBounds(0, 0, pageWidth, y);
                int rangeHeight = FlowContentHeight(rangeTools, pageWidth);
                rangeTools.SetBounds(0, y,
                    pageWidth, rangeHeight);
                y += rangeHeight;
                analysisRangeStatus.SetBounds(12, y,
                    pageWidth - 24, statusHeight);
                y += statusHeight + 2;
                analysisExportStatus.SetBounds(12, y + 2, pageWidth - 24, statusHeight);
                y += statusHeight + statusGap;
                split.SetBounds(0, y + margin, pageWidth, Math.Max(280, pageHeight - y - margin));
                // A splitter left under 180 px on a split taller than 400 is moved to 48 % of the
                // height, so a 600 px split gets 288.
                if (split.Height > 400 && split.SplitterDistance < 180) split.SplitterDistance = (int)(split.Height * .48);
            };
            // Layout runs on every resize and once right away, so the page is arranged before it
            // is first shown.
            p.Resize += delegate { layout(); };
            layout();
            return p;
        }
    }
}
