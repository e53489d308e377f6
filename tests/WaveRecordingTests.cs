/*
 * Drives the wave and analysis pages of MainFormV2 end to end. Recordings are made either by
 * publishing samples on the form's telemetry hub or by writing files with the form's own private
 * header and row writers, then loaded back through the page buttons. File dialogs are answered by
 * a UI timer, so each test starts it before clicking and disposes it in finally along with its
 * temp folder. Results are read from private fields and chart series by reflection, with
 * MainWindowTests.Pump waiting for work that completes later.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using WaterRocketGroundStation;
using Xunit;

/// <summary>
/// The wave page and the analysis page driven through their own buttons. The file dialogs the
/// buttons open are answered as a user would: the file name is typed and Open / Save is pressed
/// (Mono's dialogs are managed forms).
/// </summary>
public class WaveRecordingTests
{
    /// <summary>
    /// Instance, non-public flags used for every reflective lookup of private fields and methods
    /// here.
    /// </summary>
    const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;

    /// <summary>While the returned timer runs, every file dialog that opens is answered with answer().</summary>
    static Timer AnswerFileDialogs(Func<string> answer)
    {
        // A Windows Forms timer ticks on the UI thread, so it still fires while a modal dialog
        // runs its own message loop; it polls every 100 ms.
        var timer = new Timer { Interval = 100 };
        timer.Tick += delegate
        {
            // The matching forms are copied to a list first, because pressing Open / Save closes
            // the dialog and changes Application.OpenForms during the loop.
            foreach (Form form in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "DialogForm").ToList())
            {
                // The private owner field links the dialog window to its FileDialog. Windows where
                // that field does not yield a FileDialog come out null and are skipped.
                var dialog = form.GetType().GetField("owner", Private).GetValue(form) as FileDialog;
                if (dialog == null) continue;
                ((ComboBox)typeof(FileDialog).GetField("fileNameComboBox", Private).GetValue(dialog)).Text = answer();
                ((Button)typeof(FileDialog).GetField("openSaveButton", Private).GetValue(dialog)).PerformClick();
            }
        };
        timer.Start();
        return timer;
    }

    static Button Click(MainFormV2 form, string text)
    {
        // Searches the whole control tree and takes only a visible button with that caption; First
        // throws when none matches, failing the test.
        Button button = MainWindowTests.Tree(form).OfType<Button>().First(b => b.Text == text && b.Visible);
        button.PerformClick();
        return button;
    }

    /// <summary>Writes samples as the program writes its recordings: (WRW version line,) WriteRawDataHeader, then TeeLine rows.</summary>
    static void WriteRecording(MainFormV2 form, string path, IEnumerable<Sample> samples)
    {
        // Writes UTF-8 with a byte-order mark; the using block flushes and closes the file before
        // the form reads it.
        using (var writer = new StreamWriter(path, false, new UTF8Encoding(true)))
        {
            // Only names ending in .wrw, compared ordinally, get the version line, so a .csv
            // recording starts directly with the header.
            if (path.EndsWith(".wrw", StringComparison.Ordinal)) writer.WriteLine("# WATERPOCKET WRW 1");
            typeof(MainFormV2).GetMethod("WriteRawDataHeader", Private).Invoke(form, new object[] { writer, true });
            // Each sample becomes one row through the form's private TeeLine, so the file has the
            // form's own row format.
            foreach (Sample sample in samples) writer.WriteLine((string)typeof(MainFormV2).GetMethod("TeeLine", Private).Invoke(form, new object[] { sample }));
        }
    }

    static string TempFolder()
    {
        // A unique folder per test; each test deletes it recursively in its finally block.
        string folder = Path.Combine(Path.GetTempPath(), "wrgs-wave-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    [Fact]
    public void LivePlotSavedAsWrwIsReadBackByTheWaveFileButton()
    {
        string folder = TempFolder(), file = Path.Combine(folder, "live.wrw");
        // Every dialog in this test, Save and Open alike, is answered with the same path.
        Timer answer = AnswerFileDialogs(() => file);
        try
        {
            using (MainFormV2 form = MainWindowTests.OpenMainWindow())
            {
                MainWindowTests.OpenPage(form, "数据波形");
                Click(form, "开始实时绘图");
                // Samples arrive as the parser's do: published on the telemetry hub as live serial data.
                object hub = MainWindowTests.Field<object>(form, "telemetryHub");
                MethodInfo publish = hub.GetType().GetMethod("Publish");
                for (int i = 0; i < 50; i++)
                {
                    // Times start at 7 s so the reload can show they are rebased. The mask and the
                    // four set values are compared after the round trip.
                    var s = new Sample { T = 7 + i * 0.02, UpdatedMask = 0x100003 };
                    s.Angle[0] = i; s.Angle[1] = -0.5 * i; s.Rate[2] = 3 * i; s.Pwm[0] = 1000 + i;
                    publish.Invoke(hub, new object[] { s, TelemetrySourceKind.LiveSerial, "test" });
                }
                // The form fills this list after publishing, so the test waits up to 3 s for all
                // 50. The same list is later cleared and refilled, so this reference stays valid.
                List<Sample> wave = MainWindowTests.Field<List<Sample>>(form, "waveTelemetry");
                MainWindowTests.Pump(3000, () => wave.Count == 50);
                Assert.Equal(50, wave.Count);
                Click(form, "停止实时绘图");

                // Save opens a dialog answered with live.wrw; the wait covers the file appearing
                // on disk.
                Click(form, "保存当前 WRW 波形");
                MainWindowTests.Pump(3000, () => File.Exists(file));
                Assert.StartsWith("# WATERPOCKET WRW 1", File.ReadLines(file).First());

                Click(form, "清空波形");
                Assert.Empty(wave);
                Click(form, "读取波形文件");
                MainWindowTests.Pump(3000, () => wave.Count == 50);

                Assert.Equal(50, wave.Count);
                Assert.True(MainWindowTests.Field<bool>(form, "viewingHistoricalData"));
                for (int i = 0; i < 50; i++)
                {
                    // The saved wave starts at 0 whatever the board's clock said.
                    Assert.Equal(i * 0.02, wave[i].T, 9);
                    Assert.Equal(i, wave[i].Angle[0]);
                    Assert.Equal(-0.5 * i, wave[i].Angle[1]);
                    Assert.Equal(3 * i, wave[i].Rate[2]);
                    Assert.Equal(1000 + i, wave[i].Pwm[0]);
                    Assert.Equal(0x100003, wave[i].UpdatedMask);
                }
                // The roll curve is drawn again from the file.
                var roll = MainWindowTests.Field<StationWaveChart>(form, "waveChart").Series[0].Points;
                Assert.Equal(50, roll.Count);
                Assert.Equal(49, roll[49].YValues[0]);
                // Closing and pumping for 300 ms lets the close run before using disposes the
                // form.
                form.Close();
                MainWindowTests.Pump(300);
            }
        }
        finally { answer.Dispose(); Directory.Delete(folder, true); }
    }

    [Fact]
    public void MultiFileComparisonLoadsTwoFilesIntoTheirOwnPlotsAndAfterClearingOnlyTheNextFile()
    {
        string folder = TempFolder(), first = Path.Combine(folder, "first.wrw"), second = Path.Combine(folder, "second.csv");
        // Both paths are quoted and separated by a space, the way several files are typed into a
        // multi-select dialog's name box.
        string pick = "\"" + first + "\" \"" + second + "\"";
        Timer answer = AnswerFileDialogs(() => pick);
        try
        {
            using (MainFormV2 form = MainWindowTests.OpenMainWindow())
            {
                MainWindowTests.OpenPage(form, "数据波形");
                // A WRW file (version line first) and a CSV recording.
                WriteRecording(form, first, Enumerable.Range(0, 20).Select(i => { var s = new Sample { T = i * 0.1, UpdatedMask = 1 }; s.Angle[0] = i; return s; }));
                WriteRecording(form, second, Enumerable.Range(0, 30).Select(i => { var s = new Sample { T = 2 + i * 0.1, UpdatedMask = 1 }; s.Angle[0] = -i; return s; }));
                MainWindowTests.Field<ComboBox>(form, "waveMode").SelectedIndex = 2;
                MainWindowTests.Pump(300);
                MainWindowTests.Field<Button>(form, "waveMultiImportButton").PerformClick();
                List<TeeComparisonWave> waves = MainWindowTests.Field<List<TeeComparisonWave>>(form, "teeComparisonWaves");
                // Besides both waves being present, the wait needs the import button enabled
                // again.
                MainWindowTests.Pump(4000, () => waves.Count == 2 && MainWindowTests.Field<Button>(form, "waveMultiImportButton").Enabled);

                // Names are the file names without extension, in the order picked.
                Assert.Equal(new[] { "first", "second" }, waves.Select(w => w.Name));
                Assert.Equal(new[] { 20, 30 }, waves.Select(w => w.Samples.Count));
                Assert.Equal(new[] { "first", "second" }, MainWindowTests.Field<ListBox>(form, "waveMultiFiles").Items.Cast<object>().Select(x => x.ToString()));
                StationWaveChart chart = MainWindowTests.Field<StationWaveChart>(form, "waveChart");
                foreach (TeeComparisonWave wave in waves)
                {
                    // Each wave has its own chart area and series keyed by ChartKey, and its
                    // _value_0 series must hold exactly that wave's Angle[0] values.
                    Assert.True(chart.ChartAreas.FindByName("MultiTeeArea_" + wave.ChartKey).Visible);
                    var roll = chart.Series.First(s => s.Name == "MultiTeeSeries_" + wave.ChartKey + "_value_0").Points;
                    Assert.Equal(wave.Samples.Select(s => s.Angle[0]), roll.Select(p => p.YValues[0]));
                }
                Assert.Equal(19, waves[0].Samples.Last().Angle[0]);
                Assert.Equal(-29, waves[1].Samples.Last().Angle[0]);

                // 清空对比, then one file: the chart holds that file's plot alone.
                Click(form, "清空对比");
                // The timer's lambda reads pick at each tick, so reassigning it makes the next
                // dialog answer with the second file alone.
                pick = second;
                MainWindowTests.Field<Button>(form, "waveMultiImportButton").PerformClick();
                MainWindowTests.Pump(4000, () => waves.Count == 1 && MainWindowTests.Field<Button>(form, "waveMultiImportButton").Enabled);
                // After clearing, only the new wave's area, its series and a single title remain;
                // nothing from the first import is left on the chart.
                Assert.Equal(new[] { "MultiTeeArea_" + waves[0].ChartKey }, chart.ChartAreas.Select(a => a.Name).Where(n => n.StartsWith("MultiTeeArea", StringComparison.Ordinal)));
                Assert.All(chart.Series.Where(s => s.Name.StartsWith("MultiTeeSeries", StringComparison.Ordinal)), s => Assert.StartsWith("MultiTeeSeries_" + waves[0].ChartKey + "_", s.Name));
                Assert.Single(chart.Titles, t => t.Name.StartsWith("MultiTeeTitle_", StringComparison.Ordinal));
                form.Close();
                MainWindowTests.Pump(300);
            }
        }
        finally { answer.Dispose(); Directory.Delete(folder, true); }
    }

    [Fact]
    public void AnalysisPageMeasuresAKnownStepResponseFromAnImportedCsv()
    {
        string folder = TempFolder(), file = Path.Combine(folder, "step.csv");
        Timer answer = AnswerFileDialogs(() => file);
        try
        {
            using (MainFormV2 form = MainWindowTests.OpenMainWindow())
            {
                MainWindowTests.OpenPage(form, "数据分析");
                // Roll released from 10° settles as 10·e^(-t/0.5) towards its level target, 100 Hz for 5 s.
                var samples = Enumerable.Range(0, 501).Select(i => { var s = new Sample { T = 40 + i * 0.01, UpdatedMask = 7 }; s.Angle[0] = 10 * Math.Exp(-i * 0.01 / 0.5); return s; }).ToList();
                WriteRecording(form, file, samples);
                Click(form, "上传 CSV 并分析");
                List<Sample> source = MainWindowTests.Field<List<Sample>>(form, "analysisSource");
                MainWindowTests.Pump(4000, () => source.Count == 501);
                Assert.Equal(501, source.Count);

                // The row is found by its label in cell 0, and the metrics follow from cell 1.
                DataGridViewRow roll = MainWindowTests.Field<DataGridView>(form, "metricGrid").Rows.Cast<DataGridViewRow>().First(r => (string)r.Cells[0].Value == "角度 ROLL");
                string[] cells = roll.Cells.Cast<DataGridViewCell>().Select(c => Convert.ToString(c.Value)).ToArray();
                // Columns: overshoot, rise, settle, steady, amplitude, RMSE, IAE, ISE.
                Assert.Equal("0.000", cells[1]);
                // |e| first falls to 10 % (1°) at 0.5·ln 10 = 1.151 s: the next sample, 1.16 s.
                Assert.Equal("1.160", cells[2]);
                // The settling band is ±1°, left for good at the same sample.
                Assert.Equal("1.160", cells[3]);
                // Amplitude shows 10.000: the start is 10°, and the last sample, 10·e^-10 ≈
                // 0.00045°, falls below the shown precision.
                Assert.Equal("10.000", cells[5]);
                // With a target of 0 the error equals the angle, so RMSE is the root of the mean
                // squared angle, about 2.26 here. It is formatted with the invariant culture to
                // three decimals, as in the grid.
                double rms = Math.Sqrt(samples.Average(s => s.Angle[0] * s.Angle[0]));
                Assert.Equal(rms.ToString("0.000", CultureInfo.InvariantCulture), cells[6]);
                // IAE is expected as the sum of the angles, all positive, times the 0.01 s step, a
                // rectangle sum of about 5.05 for this curve.
                Assert.Equal((samples.Sum(s => s.Angle[0]) * 0.01).ToString("0.000", CultureInfo.InvariantCulture), cells[7]);
                form.Close();
                MainWindowTests.Pump(300);
            }
        }
        finally { answer.Dispose(); Directory.Delete(folder, true); }
    }
}
