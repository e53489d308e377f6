/*
 * Builds the waveform page and sizes its chart. WavePage wires a toolbar, a scrolling settings
 * column and a time scroll bar around waveChart. The settings column holds controls for three work
 * modes: single waveform, one file with several quantities, and several files compared. Only some
 * of these controls are visible at first. A single layout delegate, stored in wavePageLayout,
 * places everything whenever the page, the toolbar or the scroll panel changes.
 * LayoutWaveChartSurface then sizes the chart inside its viewport: it fills the viewport in the
 * single modes, or stacks one slot per loaded file with vertical scrolling in multi-file mode.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Media;
using System.Linq;
using System.Drawing.Text;
using System.Collections.Generic;
using System.IO.Compression;
using System.Web.Script.Serialization;
using System.Windows.Forms.DataVisualization.Charting;

namespace WaterRocketGroundStation
{
    public partial class MainFormV2 : StationForm
    {
private Panel WavePage()
        {
            Panel p = Page("数据波形");
            FlowLayoutPanel tools = new FlowLayoutPanel { BackColor = bg, WrapContents = true };
            tools.FlowDirection = FlowDirection.LeftToRight;
            tools.Padding = new Padding(2, 3, 2, 3);
            liveWaveButton.Text = "开始实时绘图";
            liveWaveButton.Width = 185;
            StyleButton(liveWaveButton);
            liveWaveButton.Click += ToggleLiveWavePlotting;
            csvRecordButton.Text = "开始实时 CSV 记录";
            csvRecordButton.Width = 215;
            StyleButton(csvRecordButton);
            csvRecordButton.Click += ToggleCsvRecording;
            shortcutToolTip.SetToolTip(liveWaveButton, "快捷键：Ctrl+R（开始 / 停止实时绘图）");
            shortcutToolTip.SetToolTip(csvRecordButton, "快捷键：Ctrl+Shift+R（开始 / 停止实时 CSV 记录）");
            Label csvFileLabel = Caption("CSV 频率");
            csvFileLabel.Margin = new Padding(8, 10, 2, 0);
            Label csvFileUnit = Caption("Hz");
            csvFileUnit.Margin = new Padding(2, 10, 8, 0);
            csvFrequency.Width = 82;
            teeRecordButton.Text = "保存当前 WRW 波形";
            teeRecordButton.Width = 205;
            StyleButton(teeRecordButton);
            teeRecordButton.Click += SaveCurrentTee;
            waveReadButton.Text = "读取波形文件";
            waveReadButton.Width = 205;
            StyleButton(waveReadButton);
            waveReadButton.Click += LoadTee;
            Button replay = B("独立历史回放", OpenHistoricalReplay);
            replay.Width = 185;
            // In multi-file compare mode, clearing only empties the comparison set. Otherwise it
            // drops the live telemetry and then the wave data.
            Button clear = B("清空波形", delegate
            {
                if (IsMultiTeeMode)
                {
                    ClearMultiTeeComparison();
                    return;
                }
                telemetry.Clear();
                ClearWaveData();
            });
            clear.Width = 145;
            Button saveImage = B("保存波形图片", delegate { SaveChart(waveChart, "telemetry"); });
            saveImage.Width = 185;
            // These seven buttons get height 46 here; the loop below sets it again for every
            // toolbar button, including the appearance button added later.
            foreach (Button control in new[] { liveWaveButton, csvRecordButton, teeRecordButton, waveReadButton, replay, clear, saveImage })
            {
                control.Height = 46;
            }
            tools.Controls.Add(liveWaveButton);
            tools.Controls.Add(csvRecordButton);
            tools.Controls.Add(csvFileLabel);
            tools.Controls.Add(csvFrequency);
            tools.Controls.Add(csvFileUnit);
            tools.Controls.Add(teeRecordButton);
            tools.Controls.Add(waveReadButton);
            tools.Controls.Add(replay);
            tools.Controls.Add(clear);
            tools.Controls.Add(saveImage);
            Button appearance = B("曲线颜色与样式", EditWaveAppearance);
            appearance.Width = 190;
            appearance.Height = 46;
            tools.Controls.Add(appearance);
            tools.Name = "WaveToolbar";
            // Every toolbar button gets the same design font size, margins and height, so
            // FitButtonText in the layout works from uniform sizes.
            foreach (Button control in tools.Controls.OfType<Button>())
            {
                buttonDesignFontSizes[control] = 11.5f;
                control.Margin = new Padding(5, 3, 5, 3);
                control.Padding = new Padding(10, 0, 10, 1);
                control.Height = 46;
            }
            EnableControlDoubleBuffer(waveChart);
            // SetupWaveChart runs before EnsureWaveAxes, so the axes are ensured on the configured
            // chart.
            SetupWaveChart();
	            EnsureWaveAxes();
		            waveSettingsPanel = new FlowLayoutPanel
		            {
		                BackColor = panel,
		                Padding = new Padding(12),
		                FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true
		            };
	            FlowLayoutPanel settings = waveSettingsPanel;
            EnableControlDoubleBuffer(settings);
            Label[] settingsCaptions = { waveSingleQuantityCaption, waveVisibilityCaption, waveTimeSpanCaption, waveManualYCaption, waveCompareQuantityCaption, waveCompareCurveCaption, waveCompareXTickCaption, waveCompareYTickCaption, waveMultiFilesCaption, waveMultiAllQuantityCaption, waveMultiQuantityCaption, waveMultiVisibilityCaption };
            // Fixed 285 by 27 captions keep the settings column one control wide, because the
            // panel flows top-down and does not wrap.
            foreach (Label c in settingsCaptions) { c.AutoSize = false; c.Width = 285; c.Height = 27; c.Margin = new Padding(3, 8, 3, 2); c.TextAlign = ContentAlignment.MiddleLeft; }
            Label waveTopTitle = L("显示属性", 11.5f, cyan);
            waveTopTitle.Name = "WaveDisplayProperties";
            waveTopTitle.AutoSize = false;
            settings.Controls.Add(waveTopTitle);
            // The saved mode is clamped to the three entries, so a stored 5 selects index 2 and a
            // stored -1 selects index 0.
            settings.Controls.Add(Caption("工作模式")); waveMode.Items.AddRange(new object[] { "单波形显示", "单文件多物理量对比", "多波形对比" }); waveMode.SelectedIndex = Math.Max(0, Math.Min(savedWaveMode, 2)); waveMode.Width = 285; waveMode.DropDownStyle = ComboBoxStyle.DropDownList; waveMode.Margin = new Padding(3, 2, 3, 12); settings.Controls.Add(waveMode);
            waveSingleQuantityCaption.Margin = new Padding(3, 6, 3, 3);
            // The list has five quantities when LegacyNoPwmMag is set and seven otherwise. The
            // saved index is clamped to the list, so a stored 6 becomes 4 on a legacy profile. On
            // change, the curve choices are refreshed before the new index is saved.
            settings.Controls.Add(waveSingleQuantityCaption); waveQuantity.Items.AddRange(ProtocolProfile.LegacyNoPwmMag ? new object[] { "角度", "角速度", "加速度", "力矩", "用户自定义数据" } : new object[] { "角度", "角速度", "加速度", "力矩", "用户自定义数据", "PWM信号", "磁力计" }); waveQuantity.SelectedIndex = Math.Max(0, Math.Min(savedWaveQuantity, waveQuantity.Items.Count - 1)); waveQuantity.Width = 285; waveQuantity.DropDownStyle = ComboBoxStyle.DropDownList; waveQuantity.SelectedIndexChanged += delegate { RefreshWaveCurveChoices(); savedWaveQuantity = waveQuantity.SelectedIndex; SaveNamingSettings(); }; waveQuantity.Margin = new Padding(3, 2, 3, 12); settings.Controls.Add(waveQuantity);
            xSpan.DecimalPlaces = 0; xSpan.Increment = 1; settings.Controls.Add(waveTimeSpanCaption); settings.Controls.Add(xSpan);
            xSpan.ValueChanged += delegate
            {
                // A user change to the span leaves show-all mode. The waveShowAllApplying check
                // keeps a span change made by ShowAllWaveData itself from cancelling the mode it
                // is entering.
                if (waveShowingAllData && !waveShowAllApplying)
                {
                    waveShowingAllData = false;
                    if (waveShowAllButton != null) waveShowAllButton.Text = "显示全部数据";
                }
                RebuildSingleWaveRenderForCurrentView();
                ApplyWaveScale();
            };
            settings.Controls.Add(autoY);
            settings.Controls.Add(waveManualYCaption);
            settings.Controls.Add(manualY);
            autoY.CheckedChanged += (s, e) => ApplyWaveScale();
            manualY.ValueChanged += (s, e) => ApplyWaveScale();
            Label[] tickCaptions = { waveSingleXTickCaption, waveSingleYTickCaption };
            foreach (Label c in tickCaptions) { c.AutoSize = false; c.Width = 285; c.Height = 27; c.TextAlign = ContentAlignment.MiddleLeft; c.Margin = new Padding(3, 6, 3, 3); }
            settings.Controls.Add(waveSingleXTickCaption);
            settings.Controls.Add(waveSingleXTick);
            settings.Controls.Add(waveSingleYTickCaption);
            settings.Controls.Add(waveSingleYTick);
            waveSingleXTick.ValueChanged += delegate { ApplyWaveScale(); };
            waveSingleYTick.ValueChanged += delegate { ApplyWaveScale(); };
            waveLineWidth.DecimalPlaces = 0; waveLineWidth.Increment = 1; settings.Controls.Add(waveLineWidthCaption); settings.Controls.Add(waveLineWidth);
            // The new width goes to every series except those whose names start with "__".
            waveLineWidth.ValueChanged += delegate { foreach (Series series in waveChart.Series) { if (!series.Name.StartsWith("__")) series.BorderWidth = (int)waveLineWidth.Value; } };
            // ItemCheck fires before the item's checked state changes, so the work is posted with
            // BeginInvoke to read the new state. BeginInvoke needs a window handle, hence the
            // IsHandleCreated guard. The state is saved as one flag per item, for example "1,0,1".
            waveVisibility.Width = 285; waveVisibility.Height = 280; waveVisibility.BackColor = ThemePalette.GridBgDark; waveVisibility.ForeColor = Color.White; waveVisibility.CheckOnClick = true; waveVisibility.ItemCheck += delegate(object sender,ItemCheckEventArgs ev){ if(IsHandleCreated)BeginInvoke(new MethodInvoker(delegate{UpdateWaveVisibility();savedWaveVisibility=string.Join(",",Enumerable.Range(0,waveVisibility.Items.Count).Select(i=>waveVisibility.GetItemChecked(i)?"1":"0"));SaveNamingSettings();}));}; settings.Controls.Add(waveVisibilityCaption); settings.Controls.Add(waveVisibility);
            waveCompareQuantityCaption.Text = "多波形显示量（每项生成一个子图）";
            waveCompareQuantityCaption.Visible = false; settings.Controls.Add(waveCompareQuantityCaption); waveCompareQuantities.Items.AddRange(ProtocolProfile.LegacyNoPwmMag ? new object[] { "角度", "角速度", "加速度", "力矩", "用户自定义数据" } : new object[] { "角度", "角速度", "加速度", "力矩", "用户自定义数据", "PWM信号", "磁力计" }); waveCompareQuantities.Width = 285; waveCompareQuantities.Height = 145; waveCompareQuantities.BackColor = ThemePalette.GridBgDark; waveCompareQuantities.ForeColor = Color.White; waveCompareQuantities.CheckOnClick = true; waveCompareQuantities.Visible = false;
            // Items 0 and 2 start checked, so compare mode opens with two subplots.
            waveCompareQuantities.SetItemChecked(0, true); waveCompareQuantities.SetItemChecked(2, true); settings.Controls.Add(waveCompareQuantities);
            waveCompareXTickCaption.Visible = waveCompareYTickCaption.Visible = false; waveCompareXTick.Visible = waveCompareYTick.Visible = false;
            settings.Controls.Add(waveCompareXTickCaption); settings.Controls.Add(waveCompareXTick); settings.Controls.Add(waveCompareYTickCaption); settings.Controls.Add(waveCompareYTick);
            waveCompareXTick.ValueChanged += delegate { ApplyWaveScale(); };
            waveCompareYTick.ValueChanged += delegate { ApplyWaveScale(); };
            waveCompareCurveCaption.Visible = false; settings.Controls.Add(waveCompareCurveCaption); waveCompareCurves.Width = 285; waveCompareCurves.Height = 340; waveCompareCurves.BackColor = ThemePalette.GridBgDark; waveCompareCurves.ForeColor = Color.White; waveCompareCurves.CheckOnClick = true; waveCompareCurves.Visible = false; settings.Controls.Add(waveCompareCurves);
            waveMultiFilesCaption.Visible = waveMultiFiles.Visible = false; waveMultiFiles.Width = 285; waveMultiFiles.Height = 150; waveMultiFiles.SelectionMode = SelectionMode.MultiExtended;
            waveMultiAllQuantityCaption.Visible = waveMultiAllQuantity.Visible = false;
            waveMultiAllQuantity.Items.AddRange(ProtocolProfile.LegacyNoPwmMag ? new object[] { "角度", "角速度", "加速度", "力矩", "用户自定义数据" } : new object[] { "角度", "角速度", "加速度", "力矩", "用户自定义数据", "PWM信号", "磁力计" });
            waveMultiAllQuantity.Width = 285; waveMultiAllQuantity.DropDownStyle = ComboBoxStyle.DropDownList; waveMultiAllQuantity.SelectedIndex = 0;
            waveMultiQuantityCaption.Visible = waveMultiQuantity.Visible = false; waveMultiQuantity.Items.AddRange(ProtocolProfile.LegacyNoPwmMag ? new object[] { "角度", "角速度", "加速度", "力矩", "用户自定义数据" } : new object[] { "角度", "角速度", "加速度", "力矩", "用户自定义数据", "PWM信号", "磁力计" }); waveMultiQuantity.Width = 285; waveMultiQuantity.DropDownStyle = ComboBoxStyle.DropDownList;
            waveMultiVisibilityCaption.Visible = waveMultiVisibility.Visible = false;
            waveMultiVisibility.Width = 285; waveMultiVisibility.Height = 220; waveMultiVisibility.CheckOnClick = true;
            waveMultiAutoScaleHint.Visible = false; waveMultiAutoScaleHint.AutoSize = false; waveMultiAutoScaleHint.Width = 285; waveMultiAutoScaleHint.Height = 56;
            waveMultiActions.Width = 285; waveMultiActions.Height = 98; waveMultiActions.WrapContents = true; waveMultiActions.Visible = false; waveMultiActions.Margin = new Padding(0);
            Button deleteMulti = B("批量删除选中", delegate { RemoveSelectedMultiTee(); }); deleteMulti.Width = 155;
            Button clearMulti = B("清空对比", delegate { ClearMultiTeeComparison(); }); clearMulti.Width = 125;
            waveMultiActions.Controls.Add(deleteMulti); waveMultiActions.Controls.Add(clearMulti);
            waveMultiDeleteHint.Text = "提示：Ctrl/Shift 多选后可批量删除；单击图标题可编辑该文件，单击标题右侧“—”可直接删除。";
            waveMultiDeleteHint.Font = new Font("Microsoft YaHei UI", 10.5f); waveMultiDeleteHint.Tag = "readable-explanation"; waveMultiDeleteHint.AutoSize = false; waveMultiDeleteHint.Width = 285; waveMultiDeleteHint.Height = 100; waveMultiDeleteHint.Visible = false;
            settings.Controls.Add(waveMultiFilesCaption); settings.Controls.Add(waveMultiFiles); settings.Controls.Add(waveMultiActions); settings.Controls.Add(waveMultiDeleteHint);
            settings.Controls.Add(waveMultiAllQuantityCaption); settings.Controls.Add(waveMultiAllQuantity); settings.Controls.Add(waveMultiQuantityCaption); settings.Controls.Add(waveMultiQuantity);
            settings.Controls.Add(waveMultiVisibilityCaption); settings.Controls.Add(waveMultiVisibility); settings.Controls.Add(waveMultiAutoScaleHint);
	            waveMultiFiles.SelectedIndexChanged += delegate { RefreshMultiTeeEditor(); };
            waveMultiAllQuantity.SelectedIndexChanged += delegate { UpdateAllMultiTeeQuantity(); };
            waveMultiQuantity.SelectedIndexChanged += delegate { UpdateSelectedMultiTeeQuantity(); };
            // Deferred for the same reason as waveVisibility: ItemCheck fires before the check
            // state changes.
            waveMultiVisibility.ItemCheck += delegate { if (IsHandleCreated) BeginInvoke(new MethodInvoker(UpdateSelectedMultiTeeVisibility)); };
            Button resetZoom = B("还原局部缩放", ResetWaveZoom); resetZoom.Width = 285; settings.Controls.Add(resetZoom);
            waveShowAllButton = B("显示全部数据", delegate { ShowAllWaveData(); });
            waveShowAllButton.Width = 285;
            settings.Controls.Add(waveShowAllButton);
            waveMode.SelectedIndexChanged += delegate { UpdateWaveMode(); savedWaveMode = waveMode.SelectedIndex; SaveNamingSettings(); };
            // Both compare lists queue a mode update rather than running UpdateWaveMode inside the
            // ItemCheck event.
            waveCompareQuantities.ItemCheck += delegate(object sender, ItemCheckEventArgs ev) { QueueWaveModeUpdate(); };
            waveCompareCurves.ItemCheck += delegate(object sender, ItemCheckEventArgs ev) { QueueWaveModeUpdate(); };
            RefreshWaveCompareCurveChoices(); RefreshWaveCurveChoices();
            // Saved flags are applied only up to the shorter of the item count and the value
            // count. This runs after both choice refreshes, so it checks whatever items exist at
            // that point.
            if (!string.IsNullOrEmpty(savedWaveVisibility)) { string[] values = savedWaveVisibility.Split(','); for (int i=0;i<waveVisibility.Items.Count && i<values.Length;i++) waveVisibility.SetItemChecked(i,values[i]=="1"); }
            waveScrollPanel.BackColor = ThemePalette.GridBgDark; waveScrollPanel.Visible = false;
            waveScroll.Dock = DockStyle.Fill; waveScroll.SetTheme(lightThemeActive); waveScroll.ValueChanged += delegate
            {
                // Following the tail means the thumb sits at the maximum, within 1e-6 to absorb
                // floating-point drift.
                waveFollowTail = Math.Abs(waveScroll.Value - waveScroll.Maximum) < 0.000001;
                if (waveTelemetry.Count == 0) return;
                // The scroll value is an offset from the first sample's time, so the anchor is an
                // absolute time. For example, T0 = 2.0 and value 5.5 give 7.5.
                double anchor = waveTelemetry[0].T + waveScroll.Value;
                // The flag is true only while the zoomed axes are changed. The finally block
                // clears it even if a scroll call throws.
                waveScaleApplying = true;
                try
                {
                    foreach (ChartArea area in waveChart.ChartAreas.Cast<ChartArea>().Where(a => a.Visible && a.AxisX.ScaleView.IsZoomed))
                    {
                        // The interval is at least 0.5, and the axis limits snap outward to its
                        // multiples. With interval 1, first T 1.3 and last T 9.2, the axis runs
                        // from 1 to 10.
                        double interval = Math.Max(0.5, area.AxisX.Interval);
                        area.AxisX.Minimum = Math.Floor(waveTelemetry[0].T / interval) * interval;
                        area.AxisX.Maximum = Math.Ceiling(waveTelemetry[waveTelemetry.Count - 1].T / interval) * interval;
                        area.AxisX.ScaleView.Scroll(WaveScrollPosition(area.AxisX, anchor));
                    }
                }
                finally { waveScaleApplying = false; }
                // The scale is applied, the single-wave render is rebuilt for the new view, and
                // the scale is applied again on the rebuilt series.
                ApplyWaveScale();
                RebuildSingleWaveRenderForCurrentView();
                ApplyWaveScale();
            };
            waveScrollPanel.Controls.Add(waveScroll);
            // The toggle shows "›" while the settings column is open and "‹" while it is hidden.
            Button edgeToggle = new StationSideToggleButton { Text = "›", ForeColor = cyan, Cursor = Cursors.Hand }; waveEdgeToggle = edgeToggle; edgeToggle.Width = 28; edgeToggle.Height = 48; edgeToggle.Margin = Padding.Empty; edgeToggle.Padding = Padding.Empty;
            waveChartViewport.BackColor = panel;
            waveChartViewport.Controls.Add(waveChart);
            waveMultiImportButton.Text = "添加波形文件"; waveMultiImportButton.Width = 260; StyleButton(waveMultiImportButton); waveMultiImportButton.Height = 50;
            waveMultiImportButton.Click += LoadMultiTeeFiles; waveMultiImportButton.Visible = false; waveChartViewport.Controls.Add(waveMultiImportButton);
            waveMultiImportStatus.BackColor = ThemePalette.GridHeaderBgDark; waveMultiImportStatus.Visible = false;
            waveMultiImportState.AutoSize = false; waveMultiImportState.TextAlign = ContentAlignment.MiddleLeft; waveMultiImportStatus.Controls.Add(waveMultiImportState); waveMultiImportStatus.Controls.Add(waveMultiImportProgress);
            p.Controls.Add(waveMultiImportStatus);
            // Any viewport resize re-sizes the chart surface. LayoutWaveChartSurface guards itself
            // against re-entry from its own size changes.
            waveChartViewport.Resize += delegate { LayoutWaveChartSurface(); };
            p.Controls.Add(recordingStatus);
            p.Controls.Add(tools);
            p.Controls.Add(waveChartViewport);
            p.Controls.Add(settings);
            p.Controls.Add(waveScrollPanel);
            p.Controls.Add(edgeToggle);
		            // Setting tools' bounds inside the delegate can raise tools.Layout, which
		            // calls the delegate again. The captured flag turns that nested call into a
		            // no-op.
		            bool waveToolbarLayoutRunning = false;
		            MethodInvoker layout = delegate
	            {
	                if (waveToolbarLayoutRunning) return;
	                waveToolbarLayoutRunning = true;
	                try
	                {
	                    int w = PageWidth(p); tools.Width = w; foreach (Button b in tools.Controls.OfType<Button>()) FitButtonText(b); AlignButtonGroups(tools);
	                int W = w; int H = PageHeight(p); int toolbarContentHeight = FlowContentHeight(tools, w);
		                // When the column is shown, its width is at least 330 and at most max(330,
		                // W/2), and it grows toward max(W/7, mode text + scroll bar + 24 padding +
		                // 36). With W = 1400, text 160 and a 17 px bar: W/7 = 200, 160+17+24+36 =
		                // 237, so the width is 330.
		                int settingsWidth = waveSettingsShown ? Math.Min(Math.Max(330, W / 2), Math.Max(330, Math.Max(W / 7, TextRenderer.MeasureText("单文件多物理量对比", waveMode.Font).Width + SystemInformation.VerticalScrollBarWidth + settings.Padding.Horizontal + 36))) : 0;
		                int splitterWidth = waveSettingsShown ? 8 : 0;
		                int bottomReserve = waveScrollPanel.Visible ? 42 : 0;
		                tools.SetBounds(0,0,W,toolbarContentHeight);
		                recordingStatus.SetBounds(12, toolbarContentHeight + 2, W - 24, 32);
		                // The recording status occupies toolbar height + 2 through + 34. Starting
		                // the chart at + 38 leaves a 4 px gap below it.
		                int top = toolbarContentHeight + 38;
		                // The viewport is never smaller than 200 by 200. Its height excludes the 8
		                // px splitter and the 42 px reserved for the scroll panel when that panel
		                // is visible.
		                waveChartViewport.SetBounds(0,top + splitterWidth,Math.Max(200,W-settingsWidth - splitterWidth),Math.Max(200,H-top-splitterWidth-bottomReserve));
		                LayoutWaveChartSurface();
		                settings.SetBounds(Math.Max(200,W-settingsWidth),top + splitterWidth,settingsWidth,Math.Max(200,H-top-splitterWidth));
		                LayoutWaveSettings();
		                // The scroll panel sits at the page bottom, but never higher than 200 px
		                // below the top of the chart.
		                waveScrollPanel.SetBounds(0,Math.Max(top+splitterWidth+200,H-bottomReserve), Math.Max(200,W-settingsWidth-splitterWidth), bottomReserve);
		                // The import status box is 300 to 520 wide, centred over the viewport with
		                // at least 20 px of left inset.
		                int joinWidth = Math.Min(520,Math.Max(300,waveChartViewport.Width-80));
		                waveMultiImportStatus.SetBounds(waveChartViewport.Left+Math.Max(20,(waveChartViewport.Width-joinWidth)/2),waveChartViewport.Top+18,joinWidth,76);
		                waveMultiImportState.SetBounds(14, 7, joinWidth - 28, 28); waveMultiImportProgress.SetBounds(14, 41, joinWidth - 28, 20);
		                waveMultiImportStatus.BringToFront();
		                // When the column is open, the toggle sits 34 px left of it. When closed,
		                // it sits 32 px from the right edge.
		                int sx = waveSettingsShown ? Math.Max(0, W - settingsWidth - 34) : Math.Max(0, W - 32);
		                edgeToggle.SetBounds(sx,top + Math.Max(20,(H-top)/2-24),28,48);
			                edgeToggle.BringToFront();
	                }
	                finally { waveToolbarLayoutRunning = false; }
	            };
            // The handler reads the field rather than the local, and checks it for null, because
            // Layout can fire before the field is assigned on the next line.
            tools.Layout += delegate { if (wavePageLayout != null) wavePageLayout(); };
            wavePageLayout = layout;
	            // Toggling flips the shown flag, the column's visibility and the arrow glyph, then
	            // lays out again so the chart takes or gives back the column's width.
	            edgeToggle.Click += delegate { waveSettingsShown = !waveSettingsShown; settings.Visible = waveSettingsShown; edgeToggle.Text = waveSettingsShown ? "›" : "‹"; layout(); };
	            waveScrollPanel.VisibleChanged += delegate { layout(); };
	            // The canonical sequence of settings controls is stored in the field before
	            // NormalizeWaveSettingsOrder runs.
	            waveSettingsCanonicalOrder = new Control[] { waveTopTitle, waveMode, waveSingleQuantityCaption, waveQuantity, waveTimeSpanCaption, xSpan, autoY, waveManualYCaption, manualY, waveSingleXTickCaption, waveSingleXTick, waveSingleYTickCaption, waveSingleYTick, waveLineWidthCaption, waveLineWidth, waveVisibilityCaption, waveVisibility, waveCompareQuantityCaption, waveCompareQuantities, waveCompareXTickCaption, waveCompareXTick, waveCompareYTickCaption, waveCompareYTick, waveCompareCurveCaption, waveCompareCurves, waveMultiFilesCaption, waveMultiFiles, waveMultiActions, waveMultiDeleteHint, waveMultiAllQuantityCaption, waveMultiAllQuantity, waveMultiQuantityCaption, waveMultiQuantity, waveMultiVisibilityCaption, waveMultiVisibility, waveMultiAutoScaleHint, resetZoom, waveShowAllButton };
            NormalizeWaveSettingsOrder();
            // Layout runs once immediately, so the page has bounds before its first resize.
            p.Resize += delegate { layout(); }; layout();
            return p;
        }

        private void LayoutWaveChartSurface()
        {
            // Setting the chart size or the viewport's AutoScroll can raise the viewport's Resize,
            // which calls back here. The flag stops that recursion, and disposed controls end the
            // layout early.
            if (waveChartLayoutApplying || waveChartViewport.IsDisposed || waveChart.IsDisposed) return;
            waveChartLayoutApplying = true;
            try
	            {
	                // AutoScrollPosition.Y is negative when scrolled, so negating it gives the
	                // current scroll distance. It is kept so the view can be restored after the
	                // reset below.
	                int horizontalOffset = Math.Max(0, -waveChartViewport.AutoScrollPosition.Y);
	                bool compare = IsMultiTeeMode;
		                waveChart.StableFrame = compare;
                        waveChart.StackHeaderHeight = 80;
		                // Only compare mode gives the chart a per-file slot height; the other
		                // modes use 0.
		                waveChart.StackSlotHeight = compare ? 72 + MultiTeeOuterHeight + MultiTeeSlotGapPixels : 0;
		                int viewportWidth = Math.Max(200, waveChartViewport.ClientSize.Width), viewportHeight = Math.Max(200, waveChartViewport.ClientSize.Height);
		                int multiHeaderHeight = compare && teeComparisonWaves.Count > 0 ? 80 : 0;
		                int multiChartHeight = 72 + MultiTeeOuterHeight + MultiTeeSlotGapPixels;
		                // In compare mode the chart is one pixel tall with no files. Otherwise it
		                // is the 80 px header plus one slot per file, each 72 +
		                // MultiTeeOuterHeight + MultiTeeSlotGapPixels tall.
		                int chartHeight = compare ? (teeComparisonWaves.Count == 0 ? 1 : multiHeaderHeight + teeComparisonWaves.Count * multiChartHeight) : viewportHeight;
		                // The extra 74 px below the chart holds the import button: a 12 px gap,
		                // the 50 px button and a 12 px gap.
		                int surfaceHeight = compare ? chartHeight + 74 : chartHeight;
	                bool verticalScrollMayAppear = surfaceHeight > viewportHeight;
		                // If a vertical scroll bar may appear, the width shrinks by 10 px scaled
		                // by DPI, for example 15 px at 144 DPI, so the bar does not cover the
		                // chart.
		                int surfaceWidth = Math.Max(200, viewportWidth - (verticalScrollMayAppear ? (int)Math.Round(10 * StationDpi.For(waveChartViewport) / 96d) : 0));
	                // Scrolling is reset to the origin before AutoScroll and the minimum size
	                // change, so the chart is placed at the origin. The saved offset is put back
	                // at the end.
	                waveChartViewport.AutoScrollPosition = Point.Empty;
	                waveChartViewport.AutoScroll = compare;
	                waveChartViewport.AutoScrollMinSize = compare ? new Size(0, surfaceHeight) : Size.Empty;
	                StationScrollReplacement.Apply(waveChartViewport, lightThemeActive);
	                waveChart.Location = Point.Empty;
		                waveChart.Size = new Size(surfaceWidth, chartHeight);
                // In compare mode with no files the chart is hidden, leaving only the import
                // button.
                waveChart.Visible = !compare || teeComparisonWaves.Count > 0;
	                if (compare)
	                {
	                    bool empty = teeComparisonWaves.Count == 0;
	                    waveMultiImportButton.Text = "添加波形文件";
	                    // The button is centred. It sits 12 px from the top when there are no
	                    // files, or 12 px below the last slot otherwise.
	                    waveMultiImportButton.SetBounds(Math.Max(8, (surfaceWidth - 280) / 2), empty ? 12 : chartHeight + 12, 280, 50);
	                    waveMultiImportButton.BringToFront();
	                    LayoutMultiTeeTimeBars(surfaceWidth);
	                    int multiVertical = Math.Max(0, surfaceHeight - viewportHeight);
	                    // The saved offset is clamped to the new scroll range, so removing files
	                    // cannot leave the view scrolled past the end.
	                    waveChartViewport.AutoScrollPosition = new Point(0, Math.Min(horizontalOffset, multiVertical));
	                }
            }
            finally
            {
                waveChartLayoutApplying = false;
                // The replacement scroll bars are synchronised in the finally block, so this also
                // happens on an early exception.
                StationScrollReplacement.SynchronizeVisible(waveChartViewport);
            }
        }
    }
}
