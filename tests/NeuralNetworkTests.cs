/*
 * Drives the neural-network page of MainFormV2 through its own buttons and private members,
 * reached through the MainWindowTests.Field and Call helpers. Most tests open the window through
 * Open, which first writes settings files under a fresh temporary root and points XDG_DATA_HOME at
 * them. A modal dialog blocks the PerformClick that shows it, so a test starts a WinForms Timer
 * before the click. The timer's ticks still run inside the dialog's own message loop, where they
 * fill in or answer the dialog. AnswerMessages gathers every message text, so a test can assert
 * that none appeared, or exactly one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using WaterRocketGroundStation;
using Xunit;

/// <summary>
/// The 神经网络训练 page driven through its own handlers: a dataset imported into the shared
/// library, trained by nn_training.py under the Python saved in the settings, and used by the
/// inference page; a CSV that cannot be read, the custom-variable dialog left by its cancel button,
/// and training refused when no input column is chosen.
/// </summary>
public class NeuralNetworkTests : IDisposable
{
    /// <summary>
    /// A fresh folder per test class instance; xUnit builds a new instance for each test, so no two
    /// tests share files. The "N" format gives the GUID as 32 hex digits without dashes.
    /// </summary>
    readonly string root = Path.Combine(Path.GetTempPath(), "wrgs-nn-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        // Lets the closed window's last queued work (a settings save) finish before the folder goes.
        MainWindowTests.Pump(300);
        // Deletion failures are swallowed, so a file that is still held open does not turn a
        // passing test into a failure.
        try { Directory.Delete(root, true); } catch { }
    }

    /// <summary>
    /// A Python 3 with numpy from the PATH (the Debian python3 with python3-numpy; a python3 that
    /// lacks numpy, such as a pyenv shim, is passed over).
    /// </summary>
    static string PythonWithNumpy()
    {
        // Checks each PATH entry in order and returns the first python3 that can import numpy. An
        // unset PATH gives one empty entry, whose candidate is the relative name "python3".
        foreach (string dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
        {
            string candidate = Path.Combine(dir, "python3");
            if (!File.Exists(candidate)) continue;
            try
            {
                // UseShellExecute must be false for redirection to work. Only stderr is
                // redirected, so an import traceback is captured here instead of reaching the test
                // output.
                using (Process p = Process.Start(new ProcessStartInfo(candidate, "-c \"import numpy\"") { UseShellExecute = false, RedirectStandardError = true }))
                {
                    // Stderr is read to the end before WaitForExit, because a child blocked on a
                    // full pipe would never exit.
                    p.StandardError.ReadToEnd();
                    p.WaitForExit();
                    // Exit code 0 means the import succeeded. Any other code, or a start failure
                    // caught below, moves the search on to the next directory.
                    if (p.ExitCode == 0) return candidate;
                }
            }
            catch { }
        }
        // Every test that goes through Open fails with this text on a machine without numpy.
        throw new InvalidOperationException("No python3 with numpy on the PATH (apt-get install python3 python3-numpy).");
    }

    /// <summary>
    /// Opens the main window on the page with settings of its own: the Python path saved as the
    /// settings page saves it and the storage root in a temporary folder.
    /// </summary>
    MainFormV2 Open()
    {
        // The settings files go into the WaterRocketGroundStation folder under the directory that
        // XDG_DATA_HOME is set to below.
        string home = Path.Combine(root, "home");
        string settings = Path.Combine(home, "WaterRocketGroundStation");
        Directory.CreateDirectory(settings);
        // This sets a process-wide variable, and it is set before the window is constructed.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        // The key is followed by Base64 of the path's UTF-8 bytes; for example /usr/bin/python3 is
        // written as PythonPath=L3Vzci9iaW4vcHl0aG9uMw==.
        File.WriteAllText(Path.Combine(settings, "naming.conf"), "PythonPath=" + Convert.ToBase64String(Encoding.UTF8.GetBytes(PythonWithNumpy())) + "\n");
        // This file holds only the Base64 text, with no key. It points at root/data, so models and
        // datasets land inside the folder that Dispose deletes.
        File.WriteAllText(Path.Combine(settings, "storage-location.conf"), Convert.ToBase64String(Encoding.UTF8.GetBytes(Path.Combine(root, "data"))));
        var form = new MainFormV2("神经网络训练", true);
        form.Show();
        MainWindowTests.Pump(500);
        return form;
    }

    /// <summary>An internal property of one of the page's internal classes.</summary>
    static T Prop<T>(object owner, string name)
    {
        // Looks the property up on the runtime type with public and non-public instance flags. An
        // unknown name makes GetProperty return null, so GetValue throws; a wrong T fails the
        // cast.
        return (T)owner.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetValue(owner);
    }

    static string[] CheckedNames(CheckedListBox list)
    {
        // The list's items are page objects, not strings, so each checked item's Name property is
        // read; the order follows CheckedItems.
        return list.CheckedItems.Cast<object>().Select(item => Prop<string>(item, "Name")).ToArray();
    }

    /// <summary>Brings the page tab holding the control forward, as a click on the tab does.</summary>
    static void ShowTabOf(Control control)
    {
        // Walks up the parents to the nearest TabPage. A control outside any tab page would end on
        // a null parent and throw. The cast below requires that page's parent to be the
        // TabControl.
        Control page = control;
        while (!(page is TabPage)) page = page.Parent;
        ((TabControl)page.Parent).SelectedTab = (TabPage)page;
        MainWindowTests.Pump(200);
    }

    /// <summary>Answers every StationMessageBox that opens while it runs and keeps their texts.</summary>
    static Timer AnswerMessages(MainFormV2 form, List<string> texts)
    {
        // A WinForms Timer ticks on the UI thread through whatever message loop is running,
        // including a modal dialog's own loop.
        var timer = new Timer { Interval = 50 };
        timer.Tick += delegate
        {
            // ToArray takes a snapshot, because closing a dialog inside the loop changes
            // Application.OpenForms.
            foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(f => f != form && f.Visible).ToArray())
            {
                // A message box is recognised by a read-only multi-line body plus a button that
                // carries a dialog result. Forms that lack either, such as input dialogs, are
                // skipped and left to the test's own timers.
                TextBox body = MainWindowTests.Tree(dialog).OfType<TextBox>().FirstOrDefault(t => t.Multiline && t.ReadOnly);
                Button answer = MainWindowTests.Tree(dialog).OfType<Button>().FirstOrDefault(b => b.DialogResult != DialogResult.None);
                if (body == null || answer == null) continue;
                texts.Add(body.Text);
                // Setting DialogResult on a modal form closes it with that result, just as
                // pressing the button would.
                dialog.DialogResult = answer.DialogResult;
            }
        };
        timer.Start();
        return timer;
    }

    [Fact]
    public void ImportedCsvWithAnAddedConstantTrainsAModelThatTheInferencePagePredictsFrom()
    {
        // Created here because the CSV is written before Open creates anything under root.
        Directory.CreateDirectory(root);
        // y = 2u + 1 with u rising from 0 to 1 over 40 rows at 20 Hz.
        string csv = Path.Combine(root, "推力试验.csv");
        var lines = new List<string> { "time,u,y" };
        // Row i has time i × 0.05, u = i / 39 and y = 2u + 1. The last row, i = 39, has time 1.95
        // s, u 1 and y 3.
        for (int i = 0; i < 40; i++)
        {
            double u = i / 39.0;
            // InvariantCulture keeps a dot as the decimal separator, so commas only separate the
            // fields.
            lines.Add(string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", i * 0.05, u, 2 * u + 1));
        }
        // UTF8Encoding(true) writes a byte-order mark, so the file begins with one before "time".
        File.WriteAllLines(csv, lines, new UTF8Encoding(true));
        var messages = new List<string>();
        using (MainFormV2 form = Open())
        using (Timer answer = AnswerMessages(form, messages))
        {
            MainWindowTests.Field<Button>(form, "nnNewModelButton").PerformClick();
            // The new-model click creates the session object; its State, TrainProcess and Dir are
            // read from it later.
            object session = MainWindowTests.Field<object>(form, "nnCurrentSession");
            Assert.NotNull(session);

            // 导入 CSV 到共享库: what the column dialog hands over (time column 0 in seconds,
            // input u, output y), then the page's refresh after the import.
            var headers = new List<string> { "time", "u", "y" };
            // The last argument is null here, while the publishing test passes the session's data
            // folder in that place.
            MainWindowTests.Call(form, "NnImportCsvFile", csv, headers, 0, 1.0, new List<int> { 1 }, new List<int> { 2 }, null);
            MainWindowTests.Call(form, "NnRefreshTrainSets");
            MainWindowTests.Call(form, "NnPopulateTrainColumns");
            var inputs = MainWindowTests.Field<CheckedListBox>(form, "nnTrainInputs");
            var outputs = MainWindowTests.Field<CheckedListBox>(form, "nnTrainOutputs");
            Assert.Equal(new[] { "u" }, CheckedNames(inputs));
            Assert.Equal(new[] { "y" }, CheckedNames(outputs));

            ShowTabOf(inputs);

            // ＋ 添加自定义输入: a constant that no dataset holds, filled into its dialog.
            var fill = new Timer { Interval = 50 };
            fill.Tick += delegate
            {
                Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text.StartsWith("添加自定义输入参数", StringComparison.Ordinal) && f.Visible);
                if (dialog == null) return;
                // Stopped first, so a later tick cannot fill a second dialog with the same title.
                fill.Stop();
                // The first two text boxes in control-tree order get the name and the value.
                TextBox[] fields = MainWindowTests.Tree(dialog).OfType<TextBox>().ToArray();
                fields[0].Text = "mass";
                fields[1].Text = "1.5";
                dialog.DialogResult = DialogResult.OK;
            };
            fill.Start();
            MainWindowTests.Tree(form).OfType<Button>().Single(b => b.Text == "＋ 添加自定义输入").PerformClick();
            fill.Dispose();
            // The constant is listed checked after u, under the prefixed name const_mass.
            Assert.Equal(new[] { "u", "const_mass" }, CheckedNames(inputs));

            // NumericUpDown.Value is a decimal, hence 0.01m below. A value outside a spinner's
            // Minimum to Maximum range would throw ArgumentOutOfRangeException.
            MainWindowTests.Field<NumericUpDown>(form, "nnEpochs").Value = 400;
            MainWindowTests.Field<NumericUpDown>(form, "nnEnsembles").Value = 1;
            MainWindowTests.Field<NumericUpDown>(form, "nnLearningRate").Value = 0.01m;
            MainWindowTests.Field<NumericUpDown>(form, "nnPatience").Value = 400;
            MainWindowTests.Field<Button>(form, "nnTrainButton").PerformClick();
            // Checked right after the click, so the training is still running while the click
            // returns.
            Assert.Equal("训练中", Prop<string>(session, "State"));
            // Waits up to 60 seconds until the session has released its process and has left the
            // training state, whichever end state it reached.
            MainWindowTests.Pump(60000, () => Prop<Process>(session, "TrainProcess") == null && Prop<string>(session, "State") != "训练中");
            string log = MainWindowTests.Field<TextBox>(form, "nnTrainOutput").Text;
            // The failure text includes the state, the training log and any message texts.
            Assert.True(Prop<string>(session, "State") == "训练完成", Prop<string>(session, "State") + "\n" + log + "\n" + string.Join("\n", messages));
            Assert.Contains("epoch=", log);
            Assert.Equal(100, MainWindowTests.Field<ProgressBar>(form, "nnProgressBar").Value);
            Assert.EndsWith("训练完成", MainWindowTests.Field<Label>(form, "nnSessionLabel").Text);
            Assert.True(File.Exists(Path.Combine(Prop<string>(session, "Dir"), "metrics.json")));

            // 模型推理: the finished model is listed and loaded; 单点预测 at t = 1 s, u = 0.5.
            var models = MainWindowTests.Field<ComboBox>(form, "nnModelBox");
            ShowTabOf(models);
            // The model list selects the folder of the session that was just trained.
            Assert.Equal(Prop<string>(session, "Dir"), Prop<string>(models.SelectedItem, "Path"));
            var boxes = MainWindowTests.Field<TextBox[]>(form, "nnInputBoxes");
            // Three boxes, in the order given by the comment above: time, u and the constant mass.
            Assert.Equal(3, boxes.Length);
            boxes[0].Text = "1";
            boxes[1].Text = "0.5";
            boxes[2].Text = "1.5";
            MainWindowTests.Field<Button>(form, "nnPredictButton").PerformClick();
            string prediction = MainWindowTests.Field<TextBox>(form, "nnPredictionBox").Text;
            Match value = Regex.Match(prediction, @"y = (\S+)");
            Assert.True(value.Success, prediction);
            // The exact value at u = 0.5 is 2 × 0.5 + 1 = 2; the range allows ±0.3 around it for
            // the trained fit.
            Assert.InRange(double.Parse(value.Groups[1].Value, CultureInfo.InvariantCulture), 1.7, 2.3);
            // Checks that no message box opened at any point in the run.
            Assert.Empty(messages);
            form.Close();
            MainWindowTests.Pump(300);
        }
    }

    [Fact]
    public void AnIncrementalModelWithAnOutputThatIsNoInputDrawsItsTrace()
    {
        using (MainFormV2 form = Open())
        {
            // As nn_training.py writes it for inputs roll and pwm and outputs roll and pitch:
            // roll is a state, pitch is no input. Each step adds dt to roll and 0 to pitch.
            string dir = Path.Combine(MainWindowTests.Field<string>(form, "dataDir"), "神经网络模型", "model-1");
            Directory.CreateDirectory(dir);
            // The single quotes in the literal become double quotes through Replace before the
            // file is written. With means 0 and deviations 1 the inputs are not scaled, and the
            // weight rows make roll's step equal to the third input, dt, and pitch's step 0.
            File.WriteAllText(Path.Combine(dir, "model.json"), @"{
                'format': 'nn_model_v1', 'mode': 'incremental',
                'input_columns': ['roll', 'pwm', 'dt'], 'output_columns': ['roll', 'pitch'],
                'state_columns': ['roll'], 'dt_column': 'dt', 'integrator_step': 0.05,
                'input_mean': [0, 0, 0], 'input_std': [1, 1, 1], 'output_mean': [0, 0], 'output_std': [1, 1],
                'activation': 'relu',
                'networks': [ { 'layers': [ { 'weights': [[0, 0, 1], [0, 0, 0]], 'biases': [0, 0] } ] } ],
                'val_rmse_total': 0, 'val_r2_total': 1, 'val_groups': [] }".Replace('\'', '"'));
            var models = MainWindowTests.Field<ComboBox>(form, "nnModelBox");
            ShowTabOf(models);
            // The refresh button picks up the hand-written model folder.
            MainWindowTests.Field<Button>(form, "nnRefreshModels").PerformClick();
            var boxes = MainWindowTests.Field<TextBox[]>(form, "nnInputBoxes");
            // Two boxes for three input columns; roll starts at 2 and pwm is 0.
            Assert.Equal(2, boxes.Length);
            boxes[0].Text = "2";
            boxes[1].Text = "0";
            // Tracing to 1 with integrator_step 0.05 gives 20 steps, which is 21 points counting
            // the start.
            MainWindowTests.Field<NumericUpDown>(form, "nnTraceEnd").Value = 1;
            MainWindowTests.Field<Button>(form, "nnTraceButton").PerformClick();

            var chart = MainWindowTests.Field<System.Windows.Forms.DataVisualization.Charting.Chart>(form, "nnInferChart");
            Assert.Equal(21, chart.Series[1].Points.Count);
            // Roll after 20 steps is 2 + 20 × 0.05 = 3.0, compared to 9 decimal places.
            Assert.Equal(3.0, chart.Series[0].Points[20].YValues[0], 9);
            form.Close();
            MainWindowTests.Pump(300);
        }
    }

    [Fact]
    public void TheTrainingTabLaysOutItsListsLogAndButtonsWhenChosen()
    {
        // Opens the shared default window instead of Open, so this test needs no Python search.
        using (MainFormV2 form = MainWindowTests.OpenMainWindow())
        {
            // The window of a 2560×1440 screen, whose training tab page is 1974×1078.
            form.Size = new Size(2556, 1436);
            MainWindowTests.OpenPage(form, "神经网络训练");
            // 数据收集, the first tab: the 采样频率 spinner is as high as its text.
            Assert.True(MainWindowTests.Field<NumericUpDown>(form, "nnHzBox").Height >= 20);
            var inputs = MainWindowTests.Field<CheckedListBox>(form, "nnTrainInputs");
            ShowTabOf(inputs);
            Control page = inputs.Parent;
            // At this window size the page must measure exactly 1974×1078.
            Assert.Equal(new Size(1974, 1078), page.Size);
            // Every visible control on the page must lie wholly inside the client area and must
            // overlap no other visible control; the failure text names both and gives their
            // bounds.
            Action fits = delegate
            {
                Control[] shown = page.Controls.Cast<Control>().Where(c => c.Visible).ToArray();
                foreach (Control c in shown)
                {
                    Assert.True(page.ClientRectangle.Contains(c.Bounds), c.GetType().Name + " " + c.Text + " " + c.Bounds);
                    foreach (Control other in shown.Where(o => o != c)) Assert.False(c.Bounds.IntersectsWith(other.Bounds), c.Text + " " + c.Bounds + " / " + other.Text + " " + other.Bounds);
                }
            };
            fits();
            // The window resized again and again, then made smaller: the tab follows it.
            for (int i = 0; i < 6; i++) { form.Size = new Size(2556 - 200 * (i % 2), 1436 - 100 * (i % 2)); MainWindowTests.Pump(200); }
            form.Size = new Size(2200, 1300);
            MainWindowTests.Pump(200);
            // The smaller window must change the page size before the layout check runs again.
            Assert.NotEqual(new Size(1974, 1078), page.Size);
            fits();
            form.Close();
            MainWindowTests.Pump(300);
        }
    }

    [Fact]
    public void TheCustomVariableDialogOfDataCollectionIsLeftByItsCancelButton()
    {
        using (MainFormV2 form = Open())
        {
            MainWindowTests.Field<Button>(form, "nnNewModelButton").PerformClick();
            var inputs = MainWindowTests.Field<CheckedListBox>(form, "nnInputList");
            // Counted before the click, so the test can show that the cancelled dialog adds
            // nothing.
            int before = inputs.Items.Count;
            string caption = null;
            var press = new Timer { Interval = 50 };
            press.Tick += delegate
            {
                Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "添加自定义变量" && f.Visible);
                if (dialog == null) return;
                press.Stop();
                // Single requires exactly one button named InputCancel in the dialog.
                Button cancel = MainWindowTests.Tree(dialog).OfType<Button>().Single(b => b.Name == "InputCancel");
                caption = cancel.Text;
                cancel.PerformClick();
            };
            press.Start();
            MainWindowTests.Field<Button>(form, "nnAddInputConst").PerformClick();
            press.Dispose();
            // Caption stays null if the dialog never appeared, which fails this check.
            Assert.Equal("取消", caption);
            Assert.Equal(before, inputs.Items.Count);
            form.Close();
            MainWindowTests.Pump(300);
        }
    }

    [Fact]
    public void ACsvFileThatCannotBeReadIsReportedByTheImport()
    {
        var messages = new List<string>();
        using (MainFormV2 form = Open())
        using (Timer answer = AnswerMessages(form, messages))
        {
            // 导入 CSV 到共享库 with a file whose reading fails (here /proc/self/mem), typed into the file dialog.
            var pick = new Timer { Interval = 50 };
            pick.Tick += delegate
            {
                Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "导入 CSV 到神经网络共享数据集库" && f.Visible);
                if (dialog == null) return;
                pick.Stop();
                // The editable combo box serves as the dialog's file name field, and the typed
                // path is then opened with its Open button.
                MainWindowTests.Tree(dialog).OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = "/proc/self/mem";
                MainWindowTests.Tree(dialog).OfType<Button>().First(b => b.Text == "Open").PerformClick();
            };
            pick.Start();
            MainWindowTests.Field<Button>(form, "nnImportCsv").PerformClick();
            // Waits up to 2 seconds for AnswerMessages to catch the error message.
            MainWindowTests.Pump(2000, () => messages.Count > 0);
            pick.Dispose();
            // Exactly one message must appear, and it must begin with the import failure text.
            Assert.Single(messages);
            Assert.StartsWith("导入 CSV 失败：", messages[0]);
            form.Close();
            MainWindowTests.Pump(300);
        }
    }

    [Fact]
    public void PublishingADatasetToTheSharedLibraryCountsItInTheTrainingSummary()
    {
        Directory.CreateDirectory(root);
        string csv = Path.Combine(root, "data.csv");
        File.WriteAllLines(csv, new[] { "time,u,y", "0,0,1", "0.1,0.5,2" });
        var messages = new List<string>();
        using (MainFormV2 form = Open())
        using (Timer answer = AnswerMessages(form, messages))
        {
            MainWindowTests.Field<Button>(form, "nnNewModelButton").PerformClick();
            // The last argument is the session's data folder, so the dataset starts outside the
            // shared library, as the count of 0 below shows.
            MainWindowTests.Call(form, "NnImportCsvFile", csv, new List<string> { "time", "u", "y" }, 0, 1.0, new List<int> { 1 }, new List<int> { 2 }, Prop<string>(form, "NnSessionDataDir"));
            MainWindowTests.Call(form, "NnRefreshDatasetList");
            MainWindowTests.Call(form, "NnRefreshTrainSummary");
            Label summary = MainWindowTests.Field<Label>(form, "nnTrainSummary");
            Assert.Contains("共享库 0 组", summary.Text);
            MainWindowTests.Field<ListBox>(form, "nnDatasetList").SelectedIndex = 0;
            // The share click updates the summary by itself; the test makes no further refresh
            // call.
            MainWindowTests.Field<Button>(form, "nnShareDataset").PerformClick();
            Assert.Contains("共享库 1 组", summary.Text);
            form.Close();
            MainWindowTests.Pump(300);
        }
    }

    [Fact]
    public void TrainingWithNoInputColumnChosenIsRefusedWithThePageMessage()
    {
        Directory.CreateDirectory(root);
        string csv = Path.Combine(root, "data.csv");
        File.WriteAllLines(csv, new[] { "time,u,y", "0,0,1", "0.1,0.5,2", "0.2,1,3" });
        var messages = new List<string>();
        using (MainFormV2 form = Open())
        using (Timer answer = AnswerMessages(form, messages))
        {
            MainWindowTests.Field<Button>(form, "nnNewModelButton").PerformClick();
            object session = MainWindowTests.Field<object>(form, "nnCurrentSession");
            MainWindowTests.Call(form, "NnImportCsvFile", csv, new List<string> { "time", "u", "y" }, 0, 1.0, new List<int> { 1 }, new List<int> { 2 }, null);
            MainWindowTests.Call(form, "NnRefreshTrainSets");
            MainWindowTests.Call(form, "NnPopulateTrainColumns");
            var inputs = MainWindowTests.Field<CheckedListBox>(form, "nnTrainInputs");
            ShowTabOf(inputs);
            // Clearing every input tick is the only difference from the setup of the successful
            // training test.
            for (int i = 0; i < inputs.Items.Count; i++) inputs.SetItemChecked(i, false);

            MainWindowTests.Field<Button>(form, "nnTrainButton").PerformClick();
            MainWindowTests.Pump(2000, () => messages.Count > 0);

            Assert.Single(messages);
            Assert.StartsWith("请至少选择一个输入字段", messages[0]);
            // No process was started, the state is still 未训练, and no model.json was written.
            Assert.Null(Prop<Process>(session, "TrainProcess"));
            Assert.Equal("未训练", Prop<string>(session, "State"));
            Assert.False(File.Exists(Path.Combine(Prop<string>(session, "Dir"), "model.json")));
            form.Close();
            MainWindowTests.Pump(300);
        }
    }
}
