/*
 * Provides the parameter selection bars for the network input/output lists and manages per-curve
 * colour and dash styles for the wave chart. Appearances loaded from a pipe-separated file fill
 * waveAppearances, and ApplyWaveAppearance copies them onto a series after recording its
 * first-seen look in waveDefaults. StageWaveAppearanceBatch builds pending edits measured against
 * those defaults, and SaveAppearanceSettings writes waveAppearances and the cursor scheme path
 * back. WaveAppearanceCatalog lists every expected curve key, creating and styling any series the
 * chart lacks.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

namespace WaterRocketGroundStation
{
    public partial class MainFormV2 : StationForm
    {
        /// <summary>
        /// Builds a select-all / invert bar tied to the list, whose label and enabled state follow
        /// the list's check state and enabled state.
        /// </summary>
        private FlowLayoutPanel NnSelectionBar(CheckedListBox list, string name)
        {
            var bar = new FlowLayoutPanel { Name = name, WrapContents = false, Padding = Padding.Empty, Margin = Padding.Empty, Tag = "page-root" };
            // When not every item is checked, this checks all of them; when all are checked, it
            // passes check=false and clears them.
            var all = B("全选", (_, __) => NnSelectParameters(list, list.CheckedItems.Count != list.Items.Count, false));
            var invert = B("反选", (_, __) => NnSelectParameters(list, false, true));
            all.Name = name + "All"; invert.Name = name + "Invert"; all.Tag = invert.Tag = "selection-tool";
            all.SetBounds(0, 0, 126, 42); invert.SetBounds(0, 0, 88, 42);
            all.Margin = new Padding(0, 0, 8, 0); invert.Margin = Padding.Empty;
            bar.Controls.Add(all); bar.Controls.Add(invert);
            // Coalesces bursts of ItemCheck events into one deferred label refresh. Deferring is
            // needed because ItemCheck fires before the item's new state is stored in
            // CheckedItems.
            bool queued = false;
            var update = new MethodInvoker(() =>
            {
                queued = false;
                if (all.IsDisposed) return;
                all.Text = list.Items.Count > 0 && list.CheckedItems.Count == list.Items.Count ? "取消全选" : "全选";
                bar.Enabled = list.Enabled;
            });
            list.ItemCheck += delegate {
                // BeginInvoke needs a window handle, so events raised before the handle exists are
                // ignored; the direct update() call below covers the initial state.
                if (queued || !list.IsHandleCreated) return;
                queued = true;
                list.BeginInvoke(update);
            };
            list.EnabledChanged += delegate { bar.Enabled = list.Enabled; };
            update();
            return bar;
        }
        /// <summary>
        /// Sets every item to check, or flips each one when invert is true; for example, [checked,
        /// unchecked] becomes [unchecked, checked].
        /// </summary>
        private void NnSelectParameters(CheckedListBox list, bool check, bool invert)
        {
            var horizontalScroll = list as IStationPixelList;
            int oldOffset = horizontalScroll == null ? 0 : horizontalScroll.PixelOffset;
            bool oldRestore = nnRestoringConfig;
            // nnRestoringConfig stays raised for the whole loop and is restored in finally, even
            // if SetItemChecked throws.
            nnRestoringConfig = true;
            list.BeginUpdate();
            try
            {
                for (int i = 0; i < list.Items.Count; i++) list.SetItemChecked(i, invert ? !list.GetItemChecked(i) : check);
            }
            finally
            {
                list.EndUpdate();
                // Restores the saved horizontal pixel offset after the bulk update, so the list
                // keeps its scroll position.
                if (horizontalScroll != null) horizontalScroll.PixelOffset = oldOffset;
                nnRestoringConfig = oldRestore;
            }
            // Queues one config collection only for the two network lists, and only when no outer
            // restore was already running.
            if (!oldRestore && (list == nnInputList || list == nnOutputList)) NnQueueCollectConfig();
        }
        private string AppearanceConfigPath { get { return namingConfigPath + ".appearance"; } }
        private string ParameterSchemeDirectory { get { return System.IO.Path.Combine(dataDir, "参数方案"); } }
        /// <summary>
        /// Reads lines of the form Curve|base64 key|HTML colour|dash name and Cursor|base64 path. A
        /// missing or unreadable file leaves the current settings unchanged.
        /// </summary>
        private void LoadAppearanceSettings()
        {
            if (!System.IO.File.Exists(AppearanceConfigPath)) return;
            string[] lines;
            try { lines = System.IO.File.ReadAllLines(AppearanceConfigPath, System.Text.Encoding.UTF8); }
            catch { return; }
            foreach (string line in lines)
            {
                // Each line is parsed on its own, so a malformed line is skipped without losing
                // the rest.
                try
                {
                    string[] parts = line.Split('|');
                    if (parts.Length == 4 && parts[0] == "Curve")
                    {
                        ChartDashStyle dash;
                        // Numeric or undefined dash values and NotSet are rejected, leaving that
                        // curve at its default.
                        if (Enum.TryParse(parts[3], out dash) && Enum.IsDefined(typeof(ChartDashStyle), dash) && dash != ChartDashStyle.NotSet)
                            waveAppearances[System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(parts[1]))] = new WaveAppearance(System.Drawing.ColorTranslator.FromHtml(parts[2]), dash);
                    }
                    else if (parts.Length == 2 && parts[0] == "Cursor")
                    {
                        cursorSchemePath = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(parts[1]));
                    }
                }
                catch { }
            }
            if (!string.IsNullOrEmpty(cursorSchemePath))
            {
                // If the cursor scheme fails to load, the path is cleared so the broken path is
                // not saved again.
                try { ImportedStationCursors.Load(cursorSchemePath); } catch { cursorSchemePath = ""; }
            }
        }
        private void SaveAppearanceSettings()
        {
            // Writes to a .tmp file first, then swaps it in with Replace or Move, so the target
            // file is replaced as a whole.
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(AppearanceConfigPath));
            var lines = waveAppearances.Select(p => "Curve|" + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(p.Key)) + "|" + System.Drawing.ColorTranslator.ToHtml(p.Value.Color) + "|" + p.Value.Dash).ToList();
            lines.Add("Cursor|" + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(cursorSchemePath)));
            string tmp = AppearanceConfigPath + ".tmp";
            System.IO.File.WriteAllLines(tmp, lines, new System.Text.UTF8Encoding(false));
            if (System.IO.File.Exists(AppearanceConfigPath)) System.IO.File.Replace(tmp, AppearanceConfigPath, null);
            else System.IO.File.Move(tmp, AppearanceConfigPath);
        }
        /// <summary>
        /// The first call for a key snapshots the series' own colour and dash as its default. A
        /// saved style for the exact key wins; otherwise the part before the first tab is tried, so
        /// "A\tB" falls back to "A".
        /// </summary>
        private void ApplyWaveAppearance(Series series, string key)
        {
            series.Tag = key;
            if (!waveDefaults.ContainsKey(key)) waveDefaults[key] = new WaveAppearance(series.Color, series.BorderDashStyle);
            WaveAppearance appearance;
            string baseKey = key.Split('\t')[0];
            if (waveAppearances.TryGetValue(key, out appearance) || (baseKey != key && waveAppearances.TryGetValue(baseKey, out appearance)))
            {
                series.Color = appearance.Color;
                series.BorderDashStyle = appearance.Dash;
            }
            // Any non-solid dash forces the plain Line chart type.
            if (series.BorderDashStyle != ChartDashStyle.Solid) series.ChartType = SeriesChartType.Line;
        }
        /// <summary>
        /// Example: (2,1) gives "加速度 Y", (0,2) gives "角度 Yaw", (4,11) gives "User12", and (5,0)
        /// gives "PWM PE9". Any quantity above 5 maps to a Mag axis.
        /// </summary>
        private string WaveCurveKey(int quantity, int curve)
        {
            if (quantity < 4)
            {
                string[] q = { "角度 ", "角速度 ", "加速度 ", "力矩 " };
                string[] c = quantity == 2 ? new[] { "X", "Y", "Z" } : new[] { "Roll", "Pitch", "Yaw" };
                return q[quantity] + c[curve];
            }
            if (quantity == 4) return "User" + (curve + 1);
            if (quantity == 5) return "PWM " + new[] { "PE9", "PE11", "PD12", "PD13" }[curve];
            return "Mag " + new[] { "X", "Y", "Z" }[curve];
        }
        /// <summary>
        /// With reset, the key's pending entry is dropped. Otherwise, a null colour or dash keeps
        /// the staged value, and an edit that matches the default is removed, so pending holds only
        /// real differences.
        /// </summary>
        private void StageWaveAppearanceBatch(Dictionary<string, WaveAppearance> pending, IEnumerable<string> keys, Color? color, ChartDashStyle? dash, bool reset)
        {
            foreach (string key in keys.Distinct())
            {
                if (reset) { pending.Remove(key); continue; }
                WaveAppearance saved;
                if (!waveDefaults.TryGetValue(key, out saved)) continue;
                WaveAppearance staged;
                if (!pending.TryGetValue(key, out staged)) staged = saved;
                Color nextColor = color ?? staged.Color;
                ChartDashStyle nextDash = dash ?? staged.Dash;
                // Colours are compared by ARGB because Color equality also distinguishes named
                // colours from equal ARGB values.
                if (nextColor.ToArgb() == saved.Color.ToArgb() && nextDash == saved.Dash) pending.Remove(key);
                else pending[key] = new WaveAppearance(nextColor, nextDash);
            }
        }
        /// <summary>
        /// Yields 24 keys, or 31 when PWM and magnetometer curves are included: four groups of 3,
        /// then 12 user curves, then 4 PWM and 3 Mag.
        /// </summary>
        private List<IGrouping<string, Series>> WaveAppearanceCatalog()
        {
            var allSeries = new List<Series>();
            for (int q = 0; q < (ProtocolProfile.IncludePwmMag ? 7 : 5); q++)
            {
                int curveCount = q == 4 ? 12 : q == 5 ? 4 : 3;
                for (int c = 0; c < curveCount; c++)
                {
                    string key = WaveCurveKey(q, c);
                    // Series are matched by the Tag key set in ApplyWaveAppearance, using ordinal
                    // comparison.
                    var series = waveChart.Series.FirstOrDefault(item => string.Equals(item.Tag as string, key, StringComparison.Ordinal));
                    if (series == null)
                    {
                        var palette = new[] { Color.FromArgb(49, 230, 139), Color.FromArgb(255, 148, 66), Color.FromArgb(54, 197, 240), Color.FromArgb(200, 110, 240) };
                        // A missing series gets a palette colour chosen by curve index, so curve 4
                        // reuses the first colour.
                        series = Line(key, "A0", palette[c % palette.Length]);
                        ApplyWaveAppearance(series, key);
                    }
                    allSeries.Add(series);
                }
            }
            return allSeries.GroupBy(series => (string)series.Tag).ToList();
        }
    }
}
