/*
 * Two self-tests drive the station form through live UI states and check scrolling cost, layout,
 * fonts, theming, dialogs and settings logic. Each test records one "name=result" line per check
 * and folds every result into ok with &=, so one failed check fails the run without skipping later
 * ones. The lines go to interaction.txt in the given directory, and screenshots go beside it
 * through CaptureValidationFrame. Both tests write the same file name, so running both into one
 * directory keeps only the later report. Most checks run twice, after ApplyTheme(false) and then
 * ApplyTheme(true).
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.IO.Compression;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

namespace WaterRocketGroundStation
{
    public partial class MainFormV2 : StationForm
    {
        #region Preview catalog, scroll and responsive-layout validation 13.6.11

        /// <summary>
        /// Returns true only if every check passed. The report is written in finally, so a throwing
        /// step still leaves the lines gathered so far, but the exception propagates and no result
        /// is returned.
        /// </summary>
        internal bool V13611InteractionSelfTest(string directory)
        {
            Directory.CreateDirectory(directory);
            var lines = new List<string>();
            var ok = true;
            // Pending page transitions are finished and every page used below is ensured before
            // any of them is shown or looked up in pages.
            ShowNeuralTestWindow(Handle, 4);
            FinishPageTransitions();
            EnsurePage("数据波形");
            EnsurePage("程序设置");
            EnsurePage("串口通讯");
            EnsurePage("神经网络训练");
            EnsurePage("视频跟踪");
            try
            {
                // A fixed 1900×1080 client size keeps the pixel checks below comparable between
                // runs.
                ClientSize = new Size(1900, 1080);
                ShowPage("数据波形", true);
                waveMode.SelectedIndex = 2;
                teeComparisonWaves.Clear();
                // 10000 samples 0.01 s apart span T = 0 to 99.99. All eight comparison waves share
                // this one list instance.
                var longSeries = new List<Sample>();
                for (var i = 0; i < 10000; i++)
                {
                    var sample = new Sample { T = i * 0.01 };
                    sample.Angle[0] = Math.Sin(i * 0.02);
                    longSeries.Add(sample);
                }
                for (var i = 0; i < 8; i++) teeComparisonWaves.Add(new TeeComparisonWave
                {
                    Name = "滚动测试" + i,
                    FilePath = "scroll" + i + ".tee",
                    Samples = longSeries,
                    Quantity = 0
                });
                RefreshMultiTeeFileList(0);
                RebuildMultiTeeChart();
                LayoutWaveChartSurface();
                Application.DoEvents();
                // Baseline pass: with StableFrame off and the counter at zero, six scroll steps of
                // 11 px (0 to 55) each force a Refresh. The pass check later requires at least six
                // full paints here, which shows the counter does count uncached scrolling.
                waveChart.StableFrame = false;
                waveChart.FullPaintCount = 0;
                var compatibilityFullPaintWatch = Stopwatch.StartNew();
                for (var step = 0; step < 6; step++)
                {
                    waveChartViewport.AutoScrollPosition = new Point(0, step * 11);
                    waveChart.Refresh();
                    Application.DoEvents();
                }
                compatibilityFullPaintWatch.Stop();
                var uncachedScrollFullPaints = waveChart.FullPaintCount;
                // StableFrame is turned on and one priming refresh is done at the top. The counter
                // is cleared only after that refresh, so the priming paint is not charged to the
                // 30 measured steps.
                waveChart.StableFrame = true;
                waveChartViewport.AutoScrollPosition = Point.Empty;
                waveChart.Refresh();
                Application.DoEvents();
                waveChart.FullPaintCount = 0;
                var scrollWatch = Stopwatch.StartNew();
                // Thirty steps of 11 px (0 to 319). SynchronizeVisible runs before each Refresh so
                // the replacement scrollbar follows the new position.
                for (var step = 0; step < 30; step++)
                {
                    waveChartViewport.AutoScrollPosition = new Point(0, step * 11);
                    StationScrollReplacement.SynchronizeVisible(waveChartViewport);
                    waveChart.Refresh();
                    Application.DoEvents();
                }
                scrollWatch.Stop();
                // Passes when the 30 steps cost at most 4 full paints, StableFrame is still set,
                // and the baseline produced at least 6.
                var multiOk = waveChart.FullPaintCount <= 4 && waveChart.StableFrame && uncachedScrollFullPaints >= 6;
                ok &= multiOk;
                lines.Add("eightFiles30ScrollStepsReuseRenderBand=" + multiOk + "; fullPaints=" + waveChart.FullPaintCount + "; elapsedMs=" + scrollWatch.ElapsedMilliseconds);
                lines.Add("uncachedSixScrollStepsFullPaints=" + uncachedScrollFullPaints + "; elapsedMs=" + compatibilityFullPaintWatch.ElapsedMilliseconds);
                CaptureValidationFrame(pages["数据波形"], Path.Combine(directory, "multi-scrolled.png"));

                ShowPage("神经网络训练", true);
                var tabs = AllControls(pages["神经网络训练"]).OfType<TabControl>().First();
                tabs.SelectedIndex = 0;
                FinishPageTransitions();
                // A fresh session means any "roll" found in InputSel afterwards comes only from
                // the toggles below.
                nnCurrentSession = new NnSessionInfo();
                nnInputList.Items.Clear();
                nnInputList.Items.Add(new NnTrainColumnItem { Name = "roll", Display = "横滚角" }, false);
                nnInputList.SetItemChecked(0, true);
                Application.DoEvents();
                // DoEvents lets the check handler run first. The check passes only if "roll" is
                // present after checking and absent after unchecking, which shows the session
                // stores the state after the toggle.
                var collectionAfterSelection = nnCurrentSession.InputSel.Contains("roll");
                nnInputList.SetItemChecked(0, false);
                Application.DoEvents();
                collectionAfterSelection = collectionAfterSelection && !nnCurrentSession.InputSel.Contains("roll");
                ok &= collectionAfterSelection;
                lines.Add("collectionCheckStoresPostToggleState=" + collectionAfterSelection);

                foreach (var light in new[] { false, true })
                {
                    ApplyTheme(light);
                    ShowPage("串口通讯", true);
                    Application.DoEvents();
                    var serialFonts = new[] { connectionModeBox, protocolBox, portBox, baudBox };
                    // Name, size and style are joined into one key per box. A single distinct key
                    // means all four serial combo boxes share one font.
                    var uniformSerialFonts = serialFonts.Select(box => box.Font.Name + box.Font.Size + box.Font.Style).Distinct().Count() == 1;
                    ok &= uniformSerialFonts;
                    lines.Add("serialComboFontsUniform" + light + "=" + uniformSerialFonts);
                    CaptureValidationFrame(pages["串口通讯"], Path.Combine(directory, "serial-" + light + ".png"));

                    ShowPage("程序设置", true);
                    Application.DoEvents();
                    // Scans every control in the whole form, not only the settings page. Any plain
                    // CheckBox that is not a StationCheckBox fails the check.
                    var unified = AllControls(this).OfType<CheckBox>().All(check => check is StationCheckBox);
                    ok &= unified;
                    lines.Add("allStationCheckboxesModern" + light + "=" + unified);
                    // Both alert boxes must use button appearance. This label has no theme suffix,
                    // so it appears twice in the report.
                    var alertToggles = alertsEnabledBox.Appearance == Appearance.Button && alertSoundEnabledBox.Appearance == Appearance.Button;
                    ok &= alertToggles;
                    lines.Add("alertToggleButtonStyle=" + alertToggles);

                    ShowPage("视频跟踪", true);
                    cameraState.Text = "● 摄像头已连接" + Environment.NewLine + "1920 × 1080　30 fps　MJPG";
                    Application.DoEvents();
                    // Measures the wrapped height of the two-line status in the label width minus
                    // 4. The label must be at least that tall, and cameraWaveSync must start below
                    // it.
                    var stateNeeded = TextRenderer.MeasureText(cameraState.Text, cameraState.Font, new Size(cameraState.Width - 4, int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak).Height;
                    var cameraStateVisible = cameraState.Height >= stateNeeded && cameraWaveSync.Top > cameraState.Bottom;
                    ok &= cameraStateVisible;
                    lines.Add("cameraConnectedStateFullyVisible" + light + "=" + cameraStateVisible);
                    CaptureValidationFrame(pages["视频跟踪"], Path.Combine(directory, "video-" + light + ".png"));

                    // Builds a reminder of 100 lines numbered 0 to 99. It passes if the client
                    // area is at least 760×540, the text is read-only and holds the last entry,
                    // and a scroll adapter is attached.
                    using (var reminder = CreateStartupReminder(string.Join(Environment.NewLine, Enumerable.Range(0, 100).Select(i => "提醒条目 " + i)), out var acknowledgement))
                    {
                        reminder.Show(this);
                        Application.DoEvents();
                        var text = AllControls(reminder).OfType<StationReminderText>().Single();
                        var longReminderScrollable = !(reminder.ClientSize.Width < 760 || reminder.ClientSize.Height < 540)
                            && text.ReadOnly && text.Text.Contains("提醒条目 99") && StationScrollReplacement.HasAdapter(text);
                        ok &= longReminderScrollable;
                        lines.Add("longReminderScrollable" + light + "=" + longReminderScrollable);
                        CaptureValidationFrame(reminder, Path.Combine(directory, "reminder-" + light + ".png"));
                        // Ticking the acknowledgement and then clicking the accept button must
                        // leave DialogResult as OK.
                        acknowledgement.Checked = true;
                        reminder.AcceptButton.PerformClick();
                        var acknowledged = reminder.DialogResult == DialogResult.OK;
                        ok &= acknowledged;
                        lines.Add("reminderAcknowledgementCloses=" + acknowledged);
                    }
                    // Closing the window without ticking must not produce OK. The acknowledgement
                    // box is discarded because it is never touched.
                    using (var reminder = CreateStartupReminder("提醒", out _))
                    {
                        reminder.Show(this);
                        Application.DoEvents();
                        reminder.Close();
                        var xClosed = reminder.DialogResult != DialogResult.OK;
                        ok &= xClosed;
                        lines.Add("reminderXDoesNotAcknowledge=" + xClosed);
                    }
                }

                // Keys for two different texts must differ, so changed reminder content does not
                // reuse an earlier acknowledgement.
                var firstKey = ReminderKey("提醒");
                var secondKey = ReminderKey("提醒已更新");
                var contentChangeReprompts = firstKey != secondKey;
                ok &= contentChangeReprompts;
                lines.Add("updatedReminderRequiresAcknowledgement=" + contentChangeReprompts);

                // All three formats share one subtype, so only size and frame rate separate them:
                // 640×480@30, 1920×1080@30 and 3840×2160@10. The recommendation must have width
                // 1920.
                var mjpg = new Guid("47504A4D-0000-0010-8000-00AA00389B71");
                var cameraFormats = new[]
                {
                    new CameraFormat { Width = 640, Height = 480, Fps = 30, Subtype = mjpg },
                    new CameraFormat { Width = 1920, Height = 1080, Fps = 30, Subtype = mjpg },
                    new CameraFormat { Width = 3840, Height = 2160, Fps = 10, Subtype = mjpg }
                };
                var defaultPreview = DirectShowCameraSession.RecommendedFormat(cameraFormats);
                var hdPreferred = defaultPreview.Width == 1920;
                ok &= hdPreferred;
                lines.Add("previewChoosesSupportedHDNotDefaultVga=" + hdPreferred);
                // The dialog gets the 1920 format preselected and a no-op callback. It is never
                // shown, and only its client size of at least 900×550 is checked.
                using (var formatDialog = CreateCameraFormatDialog(cameraFormats, cameraFormats[1], _ => { }))
                {
                    var largeDialog = formatDialog.ClientSize.Width >= 900 && formatDialog.ClientSize.Height >= 550;
                    ok &= largeDialog;
                    lines.Add("largeCameraFormatDialog=" + largeDialog);
                }
            }
            finally
            {
                File.WriteAllLines(Path.Combine(directory, "interaction.txt"), lines, Encoding.UTF8);
            }
            return ok;
        }

        /// <summary>
        /// Returns true only if every check passed. It temporarily changes
        /// ProtocolProfile.IncludePwmMag and restores it in finally, together with writing the
        /// report.
        /// </summary>
        internal bool V13610InteractionSelfTest(string directory)
        {
            Directory.CreateDirectory(directory);
            var lines = new List<string>();
            var ok = true;
            // The global flag is saved because the catalog loop below sets it both ways.
            var originalPwmMagSetting = ProtocolProfile.IncludePwmMag;
            ShowNeuralTestWindow(Handle, 4);
            ClientSize = new Size(1900, 1080);
            FinishPageTransitions();
            EnsurePage("数据波形");
            EnsurePage("神经网络训练");
            try
            {
                foreach (var light in new[] { false, true })
                {
                    // Size, fonts and layout are reset on each theme pass, because the inference
                    // loop leaves the form at 2480×1370.
                    ClientSize = new Size(1900, 1080);
                    ApplyResponsiveFonts();
                    PerformLayout();
                    ApplyTheme(light);
                    ShowPage("数据波形", true);
                    waveMode.SelectedIndex = 0;
                    ClearWaveData();
                    // 2401 samples 0.05 s apart span T = 0 to 120 s.
                    for (var i = 0; i <= 2400; i++)
                    {
                        var sample = new Sample { T = i * 0.05 };
                        sample.Angle[0] = Math.Sin(i * 0.03);
                        waveTelemetry.Add(sample);
                    }
                    // A 10 s span with tail-follow off is scrolled to 2.137, which is not on a
                    // tick. The axis must then run from 2.137 to 12.137 within 1e-6, so the view
                    // is not snapped to a grid.
                    xSpan.Value = 10;
                    ApplyWaveScale();
                    waveFollowTail = false;
                    waveScroll.SetValue(2.137);
                    ApplyWaveScale();
                    RebuildSingleWaveRenderForCurrentView();
                    var area = waveChart.ChartAreas["A0"];
                    var continuous = Math.Abs(area.AxisX.Minimum - 2.137) < .000001 && Math.Abs(area.AxisX.Maximum - 12.137) < .000001;
                    ok &= continuous;
                    lines.Add("singleContinuousNonTickViewport" + light + "=" + continuous);
                    // The settings sidebar must pass the scroll-frame verification. Its scroll
                    // state is appended to the line for diagnosis.
                    var sidebarFrames = StationScrollReplacement.VerifyPanelScrollFrames(waveSettingsPanel);
                    ok &= sidebarFrames;
                    lines.Add("sidebar24ScrollFramesWithoutLegacyFrame" + light + "=" + sidebarFrames + "; " + StationScrollReplacement.ScrollState(waveSettingsPanel));
                    CaptureValidationFrame(pages["数据波形"], Path.Combine(directory, "wave-single-" + light + ".png"));

                    waveMode.SelectedIndex = 2;
                    teeComparisonWaves.Clear();
                    // Each of the three waves gets its own copy of the single-mode telemetry.
                    for (var i = 0; i < 3; i++) teeComparisonWaves.Add(new TeeComparisonWave { Name = "长记录" + i, FilePath = "sample" + i + ".tee", Samples = new List<Sample>(waveTelemetry), Quantity = 0 });
                    RefreshMultiTeeFileList(0);
                    RebuildMultiTeeChart();
                    LayoutWaveChartSurface();
                    Application.DoEvents();
                    // The multi-file viewport must have a scroll adapter and must also pass frame
                    // verification.
                    var multiViewportAdapted = StationScrollReplacement.HasAdapter(waveChartViewport)
                        && StationScrollReplacement.VerifyPanelScrollFrames(waveChartViewport);
                    ok &= multiViewportAdapted;
                    lines.Add("multiViewportReplacement24Frames" + light + "=" + multiViewportAdapted + "; " + StationScrollReplacement.ScrollState(waveChartViewport));
                    CaptureValidationFrame(pages["数据波形"], Path.Combine(directory, "wave-multi-" + light + ".png"));

                    foreach (var extended in new[] { false, true })
                    {
                        // The catalog is rebuilt for each flag value. With the flag set it must
                        // contain exactly 4 groups starting "PWM " and 3 starting "Mag "; without
                        // it, none of either.
                        ProtocolProfile.IncludePwmMag = extended;
                        var groups = WaveAppearanceCatalog();
                        var groupNames = groups.Select(group => group.Key).ToArray();
                        var pwmMagOk = groupNames.Count(key => key.StartsWith("PWM ")) == (extended ? 4 : 0)
                            && groupNames.Count(key => key.StartsWith("Mag ")) == (extended ? 3 : 0);
                        ok &= pwmMagOk;
                        lines.Add("appearanceCatalogExtended=" + extended + "; correctPwmMag=" + pwmMagOk);
                        if (extended)
                        {
                            // Styles are staged into a copy of waveAppearances, so the live styles
                            // are left unchanged. Both keys must appear in the copy, and "Mag X"
                            // must carry the dash style.
                            var stagedWaveStyles = new Dictionary<string, WaveAppearance>(waveAppearances);
                            StageWaveAppearanceBatch(stagedWaveStyles, new[] { "PWM PE9", "Mag X" }, Color.Red, ChartDashStyle.Dash, false);
                            var pwmMagStyled = stagedWaveStyles.ContainsKey("PWM PE9")
                                && stagedWaveStyles.ContainsKey("Mag X")
                                && stagedWaveStyles["Mag X"].Dash == ChartDashStyle.Dash;
                            ok &= pwmMagStyled;
                            lines.Add("pwmMagCanBeStyledFromAnyWaveMode=" + pwmMagStyled);
                        }
                    }
                    ShowPage("神经网络训练", true);
                    var tabs = AllControls(pages["神经网络训练"]).OfType<TabControl>().First();
                    // Selects the third tab before the inference layout is measured.
                    tabs.SelectedIndex = 2;
                    FinishPageTransitions();
                    Application.DoEvents();
                    // Runs at three client sizes. After each resize, fonts and layout are
                    // reapplied and the tab is scrolled back to the top, so the control positions
                    // are comparable.
                    foreach (var size in new[] { new Size(1280, 800), new Size(1900, 1080), new Size(2480, 1370) })
                    {
                        ClientSize = size; ApplyResponsiveFonts(); PerformLayout(); Application.DoEvents();
                        tabs.SelectedTab.AutoScrollPosition = Point.Empty;
                        // The caption must fit its wrapped text plus 8 px, with the input panel at
                        // least 8 px below it. The dt box must sit 6 px below its caption at no
                        // less than its preferred height. The trace bounds must stay inside the
                        // chart's right edge, and the prediction box must sit below the dt box.
                        var captionNeeded = TextRenderer.MeasureText(nnInputCaption.Text, nnInputCaption.Font, new Size(nnInputCaption.Width - 8, int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak).Height;
                        var fullCaptionVisible = nnInputCaption.Height >= captionNeeded + 8 && nnInputPanel.Top >= nnInputCaption.Bottom + 8;
                        var dtVisible = nnDtQueryBox.Top >= nnDtCaption.Bottom + 6 && nnDtQueryBox.Height >= nnDtQueryBox.PreferredHeight;
                        var chartBottomControls = nnTraceStart.Right <= nnInferChart.Right && nnTraceEnd.Right <= nnInferChart.Right
                            && nnPredictionBox.Top >= nnDtQueryBox.Bottom;
                        ok &= fullCaptionVisible && dtVisible && chartBottomControls;
                        lines.Add("inference=" + size + "; light=" + light + "; fullWrappedCaption=" + fullCaptionVisible + "; dt=" + dtVisible + "; bounds=" + chartBottomControls);
                        // A screenshot is taken only at the 1900 px width.
                        if (size.Width == 1900) CaptureValidationFrame(pages["神经网络训练"], Path.Combine(directory, "inference-" + light + ".png"));
                    }
                }
            }
            finally
            {
                // The flag is restored before the report is written, including when a check
                // throws.
                ProtocolProfile.IncludePwmMag = originalPwmMagSetting;
                File.WriteAllLines(Path.Combine(directory, "interaction.txt"), lines, Encoding.UTF8);
            }
            return ok;
        }

        #endregion
    }
}
