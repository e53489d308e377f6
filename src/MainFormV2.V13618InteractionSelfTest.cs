/*
 * Runs a scripted check of the station window's interaction layout. It shows pages and dialogs,
 * pumps the message loop so layout settles, tests geometry and state, and saves screenshots and a
 * text report into the given directory. Each check adds a "name=ok" or "name=failed" line and can
 * clear the shared valid flag. An exception also clears the flag and its text is recorded. The
 * report is still written, and the result tells whether every check passed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace WaterRocketGroundStation
{
    public partial class MainFormV2 : StationForm
    {
        internal bool V13618InteractionSelfTest(string directory)
        {
            Directory.CreateDirectory(directory);
            var report = new List<string>();
            var valid = true;
            // The &= means one failed check leaves valid false for the rest of the run, whatever
            // later checks report.
            Action<string, bool> check = delegate(string name, bool ok) { report.Add(name + "=" + (ok ? "ok" : "failed")); valid &= ok; };
            // Messages are processed, then a short sleep, then processed again, so queued layout
            // and paint from the previous step finish before anything is measured.
            Action pump = delegate { Application.DoEvents(); System.Threading.Thread.Sleep(15); Application.DoEvents(); };
            try
            {
                ShowNeuralTestWindow(Handle, 4); ClientSize = new Size(1900, 1080); pump();
                EnsurePage("程序设置"); ShowPage("程序设置", true); FinishPageTransitions(); pump();
                var tabs = AllControls(pages["程序设置"]).OfType<TabControl>().First();
                // Each pass value goes to ApplyTheme and is appended to check and file names, so
                // each check is reported twice, for example "commonSettingsRowsAreSpacedFalse" and
                // "commonSettingsRowsAreSpacedTrue".
                foreach (var pass in new[] { false, true }) { ApplyTheme(pass); tabs.SelectedIndex = 0; pump();
                    var naming = AllControls(pages["程序设置"]).OfType<SettingsFieldPanel>().Single(delegate(SettingsFieldPanel p) { return p.Name == "NamingParametersFrame"; });
                    // The naming input must keep at least 7 pixels above and below it inside its
                    // frame's client area.
                    check("namingInputKeepsBottomInset" + pass, namingParameters.Top >= 7 && namingParameters.Bottom <= naming.ClientSize.Height - 7);
                    var rows = AllControls(pages["程序设置"]).OfType<TableLayoutPanel>().Single(delegate(TableLayoutPanel t) { return t.Name == "SettingsCommonRows"; });
                    // If the table has no row styles, All returns true, so this check passes.
                    check("commonSettingsRowsAreSpaced" + pass, rows.RowStyles.Cast<RowStyle>().All(delegate(RowStyle row) { return row.Height >= 68F; }));
                    Func<Button, bool> sameHeight = null;
                    TextBox valueBox, unitBox; using (var dialog = NnCreateInputDialog("添加自定义变量", "变量", true, out valueBox, out unitBox))
                    { ShowNeuralTestWindow(dialog.Handle, 4); pump();
                        // The value and unit boxes must sit in rounded field panels with 8 pixels
                        // clear below them, and every button directly on the dialog must be
                        // exactly 56 pixels high.
                        check("variableInputsFitRoundedFrames" + pass, valueBox.Parent is SettingsFieldPanel && unitBox.Parent is SettingsFieldPanel && valueBox.Bottom <= valueBox.Parent.Height - 8 && unitBox.Bottom <= unitBox.Parent.Height - 8 && dialog.Controls.OfType<Button>().All(sameHeight ?? (sameHeight = new Func<Button, bool>(delegate(Button b) { return b.Height == 56; }))));
                        CaptureValidationFrame(dialog, Path.Combine(directory, "variable-" + pass + ".png"));
                    }
                    // The help window's background follows the pass: white when true, a dark
                    // colour when false.
                    using (var helpWindow = new StationForm { ClientSize = new Size(1000, 780), BackColor = pass ? Color.White : Color.FromArgb(8, 27, 41) })
                    {
                        var help = new InlineFormulaGuide { Dock = DockStyle.Fill, Font = new Font("Microsoft YaHei UI", 13F), BackColor = helpWindow.BackColor, ForeColor = pass ? Color.FromArgb(24, 56, 72) : Color.FromArgb(221, 240, 246), BorderStyle = BorderStyle.None };
                        helpWindow.Controls.Add(help); help.SetContent("数据分析公式"); helpWindow.Show(this); ShowNeuralTestWindow(helpWindow.Handle, 4); pump(); helpWindow.Refresh(); help.Refresh(); pump();
                        // The guide must report native math rendering and a document taller than
                        // 500 pixels.
                        check("nativeMathAndTextShareViewport" + pass, help.UsesNativeMath && help.DocumentHeight > 500);
                        CaptureValidationFrame(helpWindow, Path.Combine(directory, "formulas-" + pass + ".png"));
                    }
                }
                tabs.SelectedIndex = 2; pump();
                // The bounds are saved, the list is shrunk to 130 pixels so its items overflow,
                // and the pixel offset is reset to 0. After that, any positive offset shows that
                // scrolling happened.
                var savedVisibilityBounds = analysisVisibility.Bounds; analysisVisibility.Height = 130; StationScrollReplacement.SynchronizeVisible(analysisVisibility); ((IStationPixelList)analysisVisibility).PixelOffset = 0;
                // A delta of -120 is one wheel notch downward.
                check("hiddenMetricScrollbarStillScrolls", StationScrollReplacement.ScrollWheel(analysisVisibility, -120));
                // Fourteen pumps give a scroll that advances over several message cycles time to
                // move before the offset is read.
                for (var attempt = 0; attempt < 14; attempt++) pump();
                check("hiddenMetricScrollbarMovesPixelViewport", ((IStationPixelList)analysisVisibility).PixelOffset > 0);
                // The original bounds come back so the shrink does not affect later pages.
                analysisVisibility.Bounds = savedVisibilityBounds;
                // The client height, extent and height are recorded whether the check passes or
                // fails, which helps locate a failed fit.
                EnsurePage("虚拟仿真"); ShowPage("虚拟仿真", true); FinishPageTransitions(); pump(); check("simulationChoicesAllFit", simVisibility.ClientSize.Height >= ((IStationPixelList)simVisibility).PixelExtent); report.Add("simulationChoices:client=" + simVisibility.ClientSize.Height + ";extent=" + ((IStationPixelList)simVisibility).PixelExtent + ";height=" + simVisibility.Height);
                EnsurePage("数据分析"); ShowPage("数据分析", true); FinishPageTransitions(); pump();
                var analysisTabs = AllControls(pages["数据分析"]).OfType<TabControl>().First(delegate(TabControl t) { return t.TabPages.Cast<TabPage>().Any(delegate(TabPage p) { return p.Text == "现有指标"; }); });
                check("analysisTabsDoNotInheritSplitterCursor", analysisTabs.Cursor != Cursors.HSplit && analysisTabs.TabPages.Cast<TabPage>().All(delegate(TabPage p) { return p.Cursor != Cursors.HSplit; }));
                EnsurePage("神经网络训练"); ShowPage("神经网络训练", true); FinishPageTransitions();
                var innerTabs = AllControls(pages["神经网络训练"]).OfType<TabControl>().First(); innerTabs.SelectedIndex = 2; pump();
                // The third inference tab must keep its caption text and the Δt query box, have no
                // label starting with that prefix, and have the caption end above the input panel.
                check("inferenceExplanationsRemovedWithoutLosingDeltaT", nnInputCaption.Text == "输入参数" && !AllControls(innerTabs.TabPages[2]).OfType<Label>().Any(delegate(Label l) { return l.Text.StartsWith("推理直接"); }) && nnDtQueryBox.Visible && nnInputCaption.Bottom < nnInputPanel.Top);
                CaptureValidationFrame(innerTabs.TabPages[2], Path.Combine(directory, "inference.png"));
            }
            catch (Exception failure) { valid = false; report.Add(failure.ToString()); }
            // UTF8Encoding(false) writes the report without a byte-order mark.
            File.WriteAllLines(Path.Combine(directory, "v13618-interaction-validation.txt"), report, new UTF8Encoding(false));
            return valid;
        }
    }
}
