/*
 * Small helpers for MainFormV2, most of them one-expression checks or keys meant to be passed as
 * LINQ delegates: control name, caption and tag matches, layout fit checks, alert threshold tests,
 * sort keys for parameter rows and serial ports, and short message-pumping waits. A few do more
 * work: listing serial ports with Bluetooth-direction ordering, applying PWM display names across
 * the wave chart and the monitor surface, and writing a two-sample raw-data stream. The state they
 * share is the form's own fields, such as bottomParameters, boardParameterOriginalOrder, the alert
 * limits, waveVisibility and the navigation and page-transition flags.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Windows.Forms;

namespace WaterRocketGroundStation
{
    public partial class MainFormV2 : StationForm
    {
        private static float ButtonFontSizeA(Button b) { return b.Font.Size; }
        private static float ButtonFontSizeB(Button b) { return b.Font.Size; }
        /// <summary>
        /// Convert.ToString turns a null Tag into an empty string, so untagged labels simply don't
        /// match instead of throwing.
        /// </summary>
        private static bool IsCameraHelpLabel(Label l) { return Convert.ToString(l.Tag) == "camera-help"; }
        private static bool IsSettingsCategoriesTabsA(TabControl t) { return t.Name == "SettingsCategories"; }
        private static bool IsButtonVisible(Button b) { return b.Visible; }
        private static bool IsStorageLocationLabel(Label label) { return label.Text == "存储位置"; }

        private static bool IsNotLabel(Control control)
        {
            return !(control is Label);
        }

        /// <summary>
        /// As an ascending sort key this puts parameters listed in bottomParameters after all
        /// others, because unlisted rows get 0 and listed rows get 1; an empty cell converts to an
        /// empty string and ranks 0 unless that string is listed.
        /// </summary>
        private int BottomParameterRank(DataGridViewRow row)
        {
            return bottomParameters.Contains(Convert.ToString(row.Cells["Parameter"].Value)) ? 1 : 0;
        }

        /// <summary>
        /// Parameters without a recorded original position get int.MaxValue, so as a sort key they
        /// fall after every parameter whose position is known.
        /// </summary>
        private int OriginalParameterOrder(DataGridViewRow row)
        {
            int order;
            return boardParameterOriginalOrder.TryGetValue(Convert.ToString(row.Cells["Parameter"].Value), out order) ? order : int.MaxValue;
        }

        /// <summary>
        /// The comparison is strict and uses the absolute value, so a reading exactly at the limit
        /// does not alert; with a limit of 45, both 45 and -45 pass while -45.1 alerts.
        /// </summary>
        private bool ExceedsAngleAlert(double x) { return Math.Abs(x) > alertAngleMaximum; }

        private bool ExceedsRateAlert(double x) { return Math.Abs(x) > alertRateMaximum; }

        private bool ExceedsAccelerationAlert(double x) { return Math.Abs(x) > alertAccelerationMaximum; }

        /// <summary>
        /// NaN and non-positive values never count as out of range, so absent channels stay quiet;
        /// positive values alert at or beyond either limit, inclusive. With limits 1000 and 2000: 0
        /// gives false, 1000 gives true, 1500 gives false, 2000 gives true.
        /// </summary>
        private bool IsPwmOutOfRange(double x) { return !double.IsNaN(x) && x > 0 && (x <= alertPwmMinimum || x >= alertPwmMaximum); }

        /// <summary>
        /// A NaN contributes zero, so a sum of squares over several channels skips missing channels
        /// instead of becoming NaN.
        /// </summary>
        private static double SquareOrZero(double x) { return double.IsNaN(x) ? 0 : x * x; }
        private static string PairKey(KeyValuePair<string, long> pair) { return pair.Key; }

        /// <summary>
        /// Returns the sorted port names together with the direction map used to sort them. Ports
        /// whose map entry is true come first, because descending order on a bool puts true before
        /// false. Ties are broken by the number formed from all digits in the name, and names with
        /// no digits or with too many digits get int.MaxValue and sort last. Example: COM3, COM12
        /// and COM7, with only COM12 marked true, sort to COM12, COM3, COM7.
        /// </summary>
        private Tuple<string[], Dictionary<string, bool>> ListSerialPortsByDirection()
        {
            var direction = DetectBluetoothPortDirections();
            var ports = System.IO.Ports.SerialPort.GetPortNames().OrderByDescending(x => direction.ContainsKey(x) && direction[x]).ThenBy(x =>
            {
                int n;
                // Digits are concatenated wherever they appear, so "COM1A2" sorts as 12.
                return int.TryParse(new string(x.Where(char.IsDigit).ToArray()), out n) ? n : int.MaxValue;
            }).ToArray();
            return Tuple.Create(ports, direction);
        }

        private static double IntToDouble(int x) { return x; }

        /// <summary>
        /// G17 emits enough digits for the text to parse back to the identical double, and the
        /// invariant culture keeps '.' as the decimal separator whatever the user's locale.
        /// </summary>
        private static string FormatRoundTrip(double x) { return x.ToString("G17", System.Globalization.CultureInfo.InvariantCulture); }

        /// <summary>
        /// GPS samples plot as (longitude, latitude), and other samples use the first two Position
        /// components; both are narrowed to float.
        /// </summary>
        private static PointF SampleMapPoint(Sample sample)
        {
            return sample.HasGps ? new PointF((float)sample.Longitude, (float)sample.Latitude) : new PointF((float)sample.Position[0], (float)sample.Position[1]);
        }

        /// <summary>
        /// Pumps the message queue, blocks the UI thread for 15 ms, then pumps again so that work
        /// queued during the sleep, such as timer ticks and paints, runs before returning. DoEvents
        /// can re-enter event handlers. The other PumpEvents helpers follow the same pattern with
        /// different delays.
        /// </summary>
        private static void PumpEvents15A()
        {
            Application.DoEvents();
            System.Threading.Thread.Sleep(15);
            Application.DoEvents();
        }

        private static bool IsRefreshSerialPortsButton(Button b) { return b.Name == "RefreshSerialPorts"; }
        private static bool IsNamingHelpButton(Button b) { return b.Text == "查看完整命名说明"; }
        private static bool IsAnimationSettingsFlow(FlowLayoutPanel f) { return f.Name == "AnimationSettingsControls"; }
        private static bool IsDisableAllAnimationsControl(Control c) { return c.Name == "DisableAllAnimations"; }

        private static float ButtonFontSizeC(Button b) { return b.Font.Size; }
        private static bool IsSettingsCommonRowsA(TableLayoutPanel t) { return t.Name == "SettingsCommonRows"; }

        private static bool HasCursorImportButton(FlowLayoutPanel f)
        {
            return f.Controls.OfType<Button>().Any(b => b.Text == "鼠标样式导入");
        }

        private static bool HasSaveWorkspaceButton(FlowLayoutPanel f)
        {
            return f.Controls.OfType<Button>().Any(b => b.Text == "保存工作区方案");
        }

        private static int ControlBottom(Control c) { return c.Bottom; }
        private static bool IsNamingBatchPreview(TextBox t) { return t.Name == "NamingBatchPreview"; }
        private static bool IsNamingBatchTemplate(TextBox t) { return t.Name == "NamingBatchTemplate"; }

        /// <summary>
        /// The button must have a parent, because Parent is dereferenced. The bounds test runs
        /// before CaptionFits.
        /// </summary>
        private bool ButtonFitsInParent(Button b)
        {
            return b.Parent.ClientRectangle.Contains(b.Bounds) && CaptionFits(b);
        }

        /// <summary>
        /// This is the exact negation of ButtonFitsInParent, written out by De Morgan's law.
        /// </summary>
        private bool ButtonOverflowsParent(Button b) { return !b.Parent.ClientRectangle.Contains(b.Bounds) || !CaptionFits(b); }
        private static bool IsApplyBatchNamingButton(Button b) { return b.Name == "ApplyBatchNaming"; }

        private static string ParameterNameOfRow(DataGridViewRow r) { return Convert.ToString(r.Cells["Parameter"].Value); }
        private static Tuple<string, string, string, string> ImportedParameterPreviewRow(ImportedBoardParameter p) { return Tuple.Create(p.Name, "当前", p.Value, "变化"); }
        private static bool IsNotExportedLineA(string s) { return !s.StartsWith("EXPORTED="); }
        private static bool IsNotExportedLineB(string s) { return !s.StartsWith("EXPORTED="); }

        private static bool IsAddCustomCommandButtonA(Button b) { return b.Name == "AddCustomCommand"; }

        /// <summary>
        /// Requires 10 px of left and right padding and a width equal to the measured caption plus
        /// 32, within 1 px to absorb rounding; a caption measuring 80 px therefore accepts widths
        /// from 111 to 113.
        /// </summary>
        private bool HasStandardCommandButtonPadding(Button b)
        {
            return b.Padding.Left == 10
                && b.Padding.Right == 10
                && Math.Abs(b.Width - MeasureButtonCaption(b, b.Font).Width - 32) <= 1;
        }

        /// <summary>
        /// Same condition as ButtonFitsInParent, but CaptionFits is evaluated first.
        /// </summary>
        private bool ButtonCaptionFitsInParent(Button b)
        {
            return CaptionFits(b) && b.Parent.ClientRectangle.Contains(b.Bounds);
        }

        private static bool IsApplyCommandButtons(Button b) { return b.Name == "ApplyCommandButtons"; }
        private static bool IsCommandEnabled(StationCommandDefinition x) { return x.Enabled; }
        private static bool IsRestoreDefaultsButton(Button b) { return b.Text == "恢复默认"; }
        /// <summary>
        /// The row Tag is cast directly, so a row tagged with anything other than a
        /// StationCommandDefinition throws InvalidCastException.
        /// </summary>
        private static bool IsCustomCommandRowA(DataGridViewRow r) { return IsCustomCommand((StationCommandDefinition)r.Tag); }
        /// <summary>
        /// Convert.ToBoolean treats a null cell value as false.
        /// </summary>
        private static bool IsRowInUse(DataGridViewRow r) { return Convert.ToBoolean(r.Cells["Use"].Value); }
        private static bool IsAddCustomCommandButtonB(Button b) { return b.Name == "AddCustomCommand"; }
        private static bool IsAddCustomCommandButtonC(Button b) { return b.Name == "AddCustomCommand"; }
        private static bool IsCustomCommandRowB(DataGridViewRow r) { return IsCustomCommand((StationCommandDefinition)r.Tag); }
        private static int ByteToInt(byte x) { return x; }
        private static bool HasDataAnalysisPage(TabControl t)
        {
            return t.TabPages.Cast<TabPage>().Any(p => p.Text == "数据与分析");
        }

        private static bool IsDataAnalysisPage(TabPage p) { return p.Text == "数据与分析"; }
        private static bool IsComputationCommunicationPage(TabPage p) { return p.Text == "计算与通讯"; }
        private static bool IsEnterMonitoringModeButton(Button b) { return b.Name == "EnterMonitoringMode"; }
        private static void PumpEvents5()
        {
            Application.DoEvents();
            System.Threading.Thread.Sleep(5);
            Application.DoEvents();
        }

        /// <summary>
        /// Navigation counts as idle only when nothing is pending, preparing, queued or switching,
        /// and neither the page curtain, its spare, nor any tab transition still holds a captured
        /// frame.
        /// </summary>
        private bool IsNavigationIdle()
        {
            return navigationPendingCommits == 0 && !navigationPreparing && !navigationDispatchQueued
                   && !pageSwitching && !pageTransitionCurtain.HasFrame && !pageTransitionSpare.HasFrame
                   && !tabTransitions.Values.Any(t => t.Active.HasFrame || t.Spare.HasFrame);
        }

        /// <summary>
        /// Both requests are issued back to back with no message pumping between them, so the
        /// second arrives while the first may still be in progress.
        /// </summary>
        private void NavigateSerialThenSettings()
        {
            RequestPageNavigation("串口通讯");
            RequestPageNavigation("程序设置");
        }

        private static void PumpEvents20()
        {
            Application.DoEvents();
            System.Threading.Thread.Sleep(20);
            Application.DoEvents();
        }

        /// <summary>
        /// Achievement ids carry an "explore_" prefix, and the match on the full id is exact.
        /// </summary>
        private static bool HasExploreAchievement(string id)
        {
            return StationAchievement.Items.Any(item => item.Id == "explore_" + id);
        }

        private static bool IsMonitorExploreAchievement(StationAchievement item) { return item.Id == "explore_monitor"; }
        private static bool IsAchievementList(Control x) { return x.Name == "AchievementList"; }
        /// <summary>
        /// The label must be at least as wide as its preferred width and at least one font line
        /// tall.
        /// </summary>
        private static bool LabelFitsText(Label x) { return x.Width >= x.PreferredWidth && x.Height >= x.Font.Height; }
        private static bool IsMultiTeeMissingTitle(System.Windows.Forms.DataVisualization.Charting.Title t) { return t.Name.StartsWith("MultiTeeMissing_"); }
        private static bool IsSettingsCategoriesTabsB(TabControl t) { return t.Name == "SettingsCategories"; }
        private static bool IsSettingsComputationRows(TableLayoutPanel t) { return t.Name == "SettingsComputationRows"; }
        private static bool IsRowAtLeast78(RowStyle r) { return r.Height >= 78; }
        private static bool IsUserDataSettingsGrid(TableLayoutPanel t) { return t.Name == "UserDataSettingsGrid"; }
        private static string DescribeLabelMetrics(Label l) { return l.Text + ":" + l.Font.Size + ":" + l.Width + ":" + TextRenderer.MeasureText(l.Text, l.Font).Width; }
        private static string RowHeightText(RowStyle r) { return r.Height.ToString(); }
        private static bool IsRowAtLeast47(RowStyle r) { return r.Height >= 47; }
        private static float LabelFontSize(Label l) { return l.Font.Size; }
        private static bool LabelTextFits(Label l) { return TextRenderer.MeasureText(l.Text, l.Font).Width <= l.Width; }
        /// <summary>
        /// Requires a 5 px margin between the text box and both the top and bottom of its parent's
        /// client area.
        /// </summary>
        private static bool TextBoxInsideParentMargin(TextBox box) { return box.Top >= 5 && box.Bottom <= box.Parent.ClientSize.Height - 5; }

        private static void IgnoreCameraFormatA(WaterRocketGroundStation.CameraFormat param0) { }
        /// <summary>
        /// GetBrightness yields a value from 0 to 1, so black text on white differs by 1.0 and
        /// passes, while two mid-grey tones closer than 0.25 fail.
        /// </summary>
        private static bool LabelHasContrast(Label l) { return Math.Abs(l.ForeColor.GetBrightness() - l.BackColor.GetBrightness()) > 0.25f; }

        private static bool IsNnTrainInputSelectionAll(Control c) { return c.Name == "NnTrainInputSelectionAll"; }
        private static bool IsSettingsCategoriesTabsC(TabControl t) { return t.Name == "SettingsCategories"; }

        /// <summary>
        /// A parent that is not a SettingsFieldPanel yields false rather than throwing; otherwise a
        /// 4 px vertical margin is required.
        /// </summary>
        private static bool FieldInputInsidePanel(TextBox input)
        {
            var panel = input.Parent as SettingsFieldPanel;
            return panel != null && input.Top >= 4 && input.Bottom <= panel.ClientSize.Height - 4;
        }

        /// <summary>
        /// Reads the whole file as UTF-8 on every call.
        /// </summary>
        private static bool FileMentionsIOException(string file) { return System.IO.File.ReadAllText(file, System.Text.Encoding.UTF8).Contains("IOException"); }

        private static bool IsSessionDirectoryMissing(NnSessionInfo s) { return !System.IO.Directory.Exists(s.Dir); }
        private static bool LabelHasNoFullWidthParenthesis(Label l) { return !l.Text.Contains("（"); }
        private static bool IsSimulationPerturbationButton(Button b) { return b.Name == "SimulationPerturbationButton"; }
        private static long FileLength(System.IO.FileInfo f) { return f.Length; }
        private static bool IsSeriesEnabled(System.Windows.Forms.DataVisualization.Charting.Series s) { return s.Enabled; }
        private static bool SeriesHasPoints(System.Windows.Forms.DataVisualization.Charting.Series s) { return s.Points.Count > 0; }

        private void OnApplyPwmDisplayNamesClick(object sender, EventArgs e)
        {
            // A blank editor falls back to the default pin label at the same index, and other
            // entries are trimmed.
            for (int i = 0; i < 4; ++i) pwmDisplayNames[i] = string.IsNullOrWhiteSpace(pwmNameEditors[i].Text) ? new[] { "PE9", "PE11", "PD12", "PD13" }[i] : pwmNameEditors[i].Text.Trim();
            SaveNamingSettings();
            // Curve choices are rebuilt only once the chart holds all channel series. Checked
            // states are captured first and restored by index, with Math.Min guarding against the
            // item count changing during the rebuild.
            if (waveChart.Series.Count >= WaveChannelCount)
            {
                var prior = Enumerable.Range(0, waveVisibility.Items.Count).Select(i => waveVisibility.GetItemChecked(i)).ToArray();
                RefreshWaveCurveChoices();
                for (int i = 0; i < Math.Min(prior.Length, waveVisibility.Items.Count); ++i) waveVisibility.SetItemChecked(i, prior[i]);
                RefreshWaveCompareCurveChoices();
            }
            for (int i = 0; i < 4; ++i)
            {
                // Series keep their pin-based names and only LegendText changes, so this lookup
                // still finds them after any number of renames.
                foreach (System.Windows.Forms.DataVisualization.Charting.Series series in waveChart.Series) if (series.Name == "PWM " + new[] { "PE9", "PE11", "PD12", "PD13" }[i]) series.LegendText = pwmDisplayNames[i];
            }
            if (monitorSurface != null)
            {
                // The surface receives a clone only when the names differ, so later edits to
                // pwmDisplayNames don't reach it through a shared array; it is repainted in either
                // case.
                if (!monitorSurface.PwmNames.SequenceEqual(pwmDisplayNames)) monitorSurface.PwmNames = (string[])pwmDisplayNames.Clone();
                monitorSurface.Invalidate();
            }
        }
        private bool IsWaveCurveChecked(int i) { return waveVisibility.GetItemChecked(i); }

        private static void PumpEvents15B()
        {
            Application.DoEvents();
            System.Threading.Thread.Sleep(15);
            Application.DoEvents();
        }

        private static bool IsNamingParametersFrame(SettingsFieldPanel p) { return p.Name == "NamingParametersFrame"; }
        private static bool IsSettingsCommonRowsB(TableLayoutPanel t) { return t.Name == "SettingsCommonRows"; }
        private static bool IsRowAtLeast68(RowStyle row) { return row.Height >= 68; }

        private static bool HasExistingMetricsPage(TabControl t)
        {
            return t.TabPages.Cast<TabPage>().Any(p => p.Text == "现有指标");
        }

        private static bool IsNotHSplitCursor(TabPage p) { return p.Cursor != Cursors.HSplit; }
        private static bool IsInferenceDirectLabel(Label l) { return l.Text.StartsWith("推理直接"); }

        private static void PumpEvents10()
        {
            Application.DoEvents();
            System.Threading.Thread.Sleep(10);
            Application.DoEvents();
        }

        private static bool IsParserModeHelp(Control c) { return c.Name == "ParserModeHelp"; }
        private static string EncodeBase64Utf8(string n) { return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(n)); }
        private static bool IsApplyPwmDisplayNamesButton(Button b) { return b.Name == "ApplyPwmDisplayNames"; }
        /// <summary>
        /// Matches a settings line whose value starts with the Base64 of the UTF-8 bytes of a
        /// sample name, the same encoding EncodeBase64Utf8 produces.
        /// </summary>
        private static bool IsPwmDisplayNamesSampleLine(string line) { return line.StartsWith("PwmDisplayNames=" + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("俯仰口"))); }
        private static bool TextBoxInsideParent(TextBox input) { return input.Right <= input.Parent.Width && input.Bottom <= input.Parent.Height; }
        private static bool IsExitMonitoringModeButton(Button b) { return b.Name == "ExitMonitoringMode"; }

        /// <summary>
        /// Writes the format marker line, the raw-data header, and then two samples with T of 0 and
        /// 1. Each sample has bit 20 set in UpdatedMask and 1234 in its first PWM slot, all
        /// formatted by TeeLine.
        /// </summary>
        private void WriteSampleRawData(System.IO.StreamWriter writer)
        {
            writer.WriteLine("# WATERPOCKET WRW 1");
            WriteRawDataHeader(writer, true);
            for (int i = 0; i < 2; ++i)
            {
                var sample = new Sample { T = i, UpdatedMask = 1 << 20 };
                sample.Pwm[0] = 1234;
                writer.WriteLine(TeeLine(sample));
            }
        }

        private static void IgnoreEvent(object sender, EventArgs e) { }
        private static string FormatKeyValue(KeyValuePair<string, string> pair) { return pair.Key + "=" + pair.Value; }
        private static bool HasStringTag(System.Windows.Forms.DataVisualization.Charting.Series s) { return s.Tag is string; }
        private static string SeriesTagA(System.Windows.Forms.DataVisualization.Charting.Series s) { return (string)s.Tag; }
        private static string DescribeComboFont(ComboBox box) { return box.Font.Name + box.Font.Size + box.Font.Style; }
        private static bool IsStationCheckBox(CheckBox check) { return check is StationCheckBox; }
        private static string ReminderItemName(int i) { return "提醒条目 " + i; }
        private static void IgnoreCameraFormatB(WaterRocketGroundStation.CameraFormat param0) { }
        private static string GroupKey(IGrouping<string, System.Windows.Forms.DataVisualization.Charting.Series> group) { return group.Key; }

        private static bool IsPwmKey(string key) { return key.StartsWith("PWM "); }

        private static bool IsMagKey(string key) { return key.StartsWith("Mag "); }
        private static bool HasActiveTransitionFrame(TabTransitionState state) { return state.Active.HasFrame; }

        private static bool IsMultiTeeSeries(System.Windows.Forms.DataVisualization.Charting.Series series) { return series.Name.StartsWith("MultiTeeSeries"); }

        private static string SeriesTagB(System.Windows.Forms.DataVisualization.Charting.Series series) { return (string)series.Tag; }

        /// <summary>
        /// A group counts as uniform when all its series share one ARGB colour and one dash style
        /// and its key contains no tab character; a single-series group passes the first two checks
        /// automatically.
        /// </summary>
        private static bool GroupHasUniformStyle(IGrouping<string, System.Windows.Forms.DataVisualization.Charting.Series> group)
        {
            return group.Select(series => series.Color.ToArgb()).Distinct().Count() == 1
                   && group.Select(series => series.BorderDashStyle).Distinct().Count() == 1
                   && !group.Key.Contains("\t");
        }

        private bool FitsInWaveMultiActions(Control control) { return control.Bottom <= waveMultiActions.ClientSize.Height; }

        private static bool IsVisibleWaveCompareTitle(System.Windows.Forms.DataVisualization.Charting.Title title) { return title.Name.StartsWith("WaveCompareTitle") && title.Visible; }

        /// <summary>
        /// The chart area name comes from the title's suffix, so "WaveCompareTitle2" pairs with
        /// area "C2". The title must not be docked to a "C" area, and its bottom edge must lie
        /// above the top of the area's plot. InnerPlotPosition is a percentage of the area, so with
        /// an area Y of 10, a height of 40 and an inner Y of 15, the plot starts at 16, and a title
        /// at Y 5 with height 10 (bottom 15) passes.
        /// </summary>
        private bool WaveCompareTitleAbovePlot(System.Windows.Forms.DataVisualization.Charting.Title title)
        {
            var area = waveChart.ChartAreas["C" + title.Name.Substring("WaveCompareTitle".Length)];
            return !title.DockedToChartArea.StartsWith("C", StringComparison.Ordinal) && title.Position.Y + title.Position.Height < area.Position.Y + area.Position.Height * area.InnerPlotPosition.Y / 100;
        }

        private static bool IsYawColumn(NnTrainColumnItem item) { return item.Name == "yaw"; }

        private static bool IsSampleRateLabel(Label label) { return label.Text.StartsWith("采样频率"); }

        private static bool IsFindNextButton(Button button) { return button.Text == "查找下一处"; }

        private static bool IsWaveToolbar(FlowLayoutPanel flow) { return flow.Name == "WaveToolbar"; }

        /// <summary>
        /// Picks out numeric boxes that were removed from their parent but not disposed.
        /// </summary>
        private static bool IsDetachedNumeric(NumericUpDown box) { return box.Parent == null && !box.IsDisposed; }

        private static bool NumericHasRequiredWidth(StationNumericUpDown box) { return box.Width >= box.RequiredWidth; }

        private static bool HasNoBorder(RichTextBox text) { return text.BorderStyle == BorderStyle.None; }

        private static bool IsRichTextVisible(RichTextBox text) { return text.Visible; }

        private static bool IsSendCustomBoardTextButton(Button button) { return button.Name == "SendCustomBoardTextButton"; }

        /// <summary>
        /// Compares margin, padding and height exactly, and font size within 0.05 pt to tolerate
        /// float rounding.
        /// </summary>
        private bool MatchesCameraButtonStyle(Button button)
        {
            return button.Margin == cameraConnectButton.Margin && button.Padding == cameraConnectButton.Padding && button.Height == cameraConnectButton.Height && Math.Abs(button.Font.Size - cameraConnectButton.Font.Size) < 0.05f;
        }

        /// <summary>
        /// Both the content frame and the tab marker must be hidden.
        /// </summary>
        private static bool HidesTabChrome(ThemedTabControl tabs) { return tabs.HideContentFrame && tabs.HideTabMarker; }
    }
}
