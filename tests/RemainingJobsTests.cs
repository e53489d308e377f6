using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using WaterRocketGroundStation;
using Xunit;

/// <summary>
/// The dataset folder analysis, the achievements and the workspace scheme, driven from the
/// program's own buttons. Mono's folder, file and message dialogs are managed forms; a timer
/// answers them as a user would.
/// </summary>
public class RemainingJobsTests
{
    const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;

    /// <summary>
    /// While the returned timer runs, a folder or file dialog is answered with answer() and a
    /// message box with its button for reply.
    /// </summary>
    static Timer AnswerDialogs(MainFormV2 main, Func<string> answer, DialogResult reply)
    {
        var timer = new Timer { Interval = 100 };
        timer.Tick += delegate
        {
            foreach (Form form in Application.OpenForms.Cast<Form>().Where(f => f != main && f.Visible).ToList())
            {
                FieldInfo ownerField = form.GetType().Name == "DialogForm" ? form.GetType().GetField("owner", Private) : null;
                object owner = ownerField == null ? null : ownerField.GetValue(form);
                if (owner is FolderBrowserDialog)
                {
                    ((FolderBrowserDialog)owner).SelectedPath = answer();
                    form.DialogResult = DialogResult.OK;
                }
                else if (owner is FileDialog)
                {
                    ((ComboBox)typeof(FileDialog).GetField("fileNameComboBox", Private).GetValue(owner)).Text = answer();
                    ((Button)typeof(FileDialog).GetField("openSaveButton", Private).GetValue(owner)).PerformClick();
                }
                else
                {
                    Button button = MainWindowTests.Tree(form).OfType<Button>().FirstOrDefault(b => b.DialogResult == reply);
                    if (button != null) form.DialogResult = reply;
                }
            }
        };
        timer.Start();
        return timer;
    }

    static string StepCsv(double gain)
    {
        var lines = new StringBuilder("time,roll,pitch,yaw\n");
        for (int i = 0; i <= 40; i++)
        {
            double t = i * 0.05, r = t < 0.5 ? gain * t / 0.5 : gain;
            lines.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "{0},{1},{2},{3}\n", t, r, r / 2, -r);
        }
        return lines.ToString();
    }

    [Fact]
    public void TheDatasetFolderAnalysisGroupsRepeatedTrialsAndSkipsExportedMetrics()
    {
        string folder = Path.Combine(Path.GetTempPath(), "wrgs-dataset-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(folder, "第二次"));
        try
        {
            File.WriteAllText(Path.Combine(folder, "PID_A_N1.csv"), StepCsv(10), new UTF8Encoding(false));
            File.WriteAllText(Path.Combine(folder, "第二次", "PID_A_N2.csv"), StepCsv(20), new UTF8Encoding(false));
            File.WriteAllLines(Path.Combine(folder, "分析指标.csv"), new[] { "# WaterRocket Analysis Metrics v1 - derived table, not raw telemetry", "轴/数据,超调量,RMSE", "Roll,1,2" }, new UTF8Encoding(false));
            using (MainFormV2 form = MainWindowTests.OpenMainWindow())
            {
                MainWindowTests.OpenPage(form, "数据分析");
                TabControl tabs = MainWindowTests.Tree(form).OfType<TabControl>().First(t => t.TabPages.Cast<TabPage>().Any(p => p.Text == "多组数据对比"));
                tabs.SelectedTab = tabs.TabPages.Cast<TabPage>().Single(p => p.Text == "多组数据对比");
                MainWindowTests.Pump(300);
                Button choose = MainWindowTests.Tree(tabs.SelectedTab).OfType<Button>().Single(b => b.Text == "上传数据文件夹");
                using (AnswerDialogs(form, () => folder, DialogResult.OK)) choose.PerformClick();

                DataGridView[] grids = MainWindowTests.Tree(tabs.SelectedTab).OfType<DataGridView>().ToArray();
                DataGridView files = grids.Single(g => g.Columns[0].HeaderText == "文件"), groups = grids.Single(g => g.Columns[0].HeaderText == "参数组");
                Assert.Equal(new[] { "PID_A_N1.csv", "PID_A_N2.csv" }, files.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells[0].Value).OrderBy(x => x).ToArray());
                Assert.Single(groups.Rows.Cast<DataGridViewRow>());
                Assert.Equal("PID_A", groups.Rows[0].Cells[0].Value);
                Assert.Equal(2, groups.Rows[0].Cells[1].Value);
                Assert.Equal(41 * 2, groups.Rows[0].Cells[3].Value);
                Assert.Equal("20", Convert.ToString(groups.Rows[0].Cells[5].Value).Split('.')[0]);
                Label status = MainWindowTests.Tree(tabs.SelectedTab).OfType<Label>().Single(l => l.Text.StartsWith("扫描 ", StringComparison.Ordinal));
                Assert.StartsWith("扫描 3 个文件，有效原始数据 2 个，形成 1 个同组数据集；忽略派生指标 1 个，异常 0 个。", status.Text);
                form.Close();
                MainWindowTests.Pump(300);
            }
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public void OpeningAPageRecordsItsAchievementWhichTheIntroductionPageShowsAndResetClears()
    {
        using (MainFormV2 form = MainWindowTests.OpenMainWindow())
        {
            MainWindowTests.OpenPage(form, "程序设置");
            MainWindowTests.OpenPage(form, "地面站介绍");
            object progress = MainWindowTests.Field<object>(form, "achievements");
            Func<string, bool> has = id => (bool)progress.GetType().GetMethod("Has", Private).Invoke(progress, new object[] { id });
            Assert.True(has("explore_settings"));
            TabPage tab = MainWindowTests.Field<TabPage>(form, "achievementTab");
            ((TabControl)tab.Parent).SelectedTab = tab;
            MainWindowTests.Pump(300);
            Label summary = MainWindowTests.Field<Label>(form, "achievementSummary");
            int count = (int)progress.GetType().GetProperty("Count", Private).GetValue(progress);
            Assert.True(count >= 2);
            Assert.StartsWith("探索地面站　" + count + " / ", summary.Text);
            Assert.Equal("已完成", MainWindowTests.Tree(tab).OfType<Label>().Single(l => l.Name == "AchievementState_explore_settings").Text);

            using (AnswerDialogs(form, () => null, DialogResult.Yes))
                MainWindowTests.Tree(tab).OfType<Button>().Single(b => b.Name == "ResetAchievements").PerformClick();
            Assert.Equal(0, (int)progress.GetType().GetProperty("Count", Private).GetValue(progress));
            Assert.StartsWith("探索地面站　0 / ", summary.Text);
            Assert.Equal("待完成", MainWindowTests.Tree(tab).OfType<Label>().Single(l => l.Name == "AchievementState_explore_settings").Text);
            // The cleared progress is what the next start reads.
            string file = Path.Combine(Path.GetDirectoryName(MainWindowTests.Field<string>(form, "namingConfigPath")), "achievements.conf");
            Assert.Equal("Completed=", File.ReadAllLines(file).Last());
            form.Close();
            MainWindowTests.Pump(300);
        }
    }

    [Fact]
    public void ASavedWorkspaceSchemeLoadsItsWaveSettingsBack()
    {
        string scheme = Path.Combine(Path.GetTempPath(), "wrgs-workspace-" + Guid.NewGuid().ToString("N") + ".wrworkspace");
        try
        {
            using (MainFormV2 form = MainWindowTests.OpenMainWindow())
            {
                NumericUpDown span = MainWindowTests.Field<NumericUpDown>(form, "xSpan"), width = MainWindowTests.Field<NumericUpDown>(form, "waveLineWidth");
                span.Value = 37; width.Value = 5;
                MainWindowTests.OpenPage(form, "程序设置");
                using (AnswerDialogs(form, () => scheme, DialogResult.OK))
                    MainWindowTests.Tree(form).OfType<Button>().Single(b => b.Text == "保存工作区方案" && b.Visible).PerformClick();
                Assert.Contains("XSPAN=37", File.ReadAllLines(scheme));

                span.Value = 12; width.Value = 1;
                MainWindowTests.OpenPage(form, "数据波形");
                MainWindowTests.OpenPage(form, "程序设置");
                using (AnswerDialogs(form, () => scheme, DialogResult.OK))
                    MainWindowTests.Tree(form).OfType<Button>().Single(b => b.Text == "加载工作区方案" && b.Visible).PerformClick();
                Assert.Equal(37m, span.Value);
                Assert.Equal(5m, width.Value);
                form.Close();
                MainWindowTests.Pump(300);
            }
        }
        finally { if (File.Exists(scheme)) File.Delete(scheme); }
    }
}
