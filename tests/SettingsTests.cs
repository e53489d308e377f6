/*
 * Tests that check program settings against later starts of the main window and against a child
 * process of the program. Settings are written by one window and read by a new MainFormV2. Each
 * test names its own temporary folders with a GUID and deletes them afterward. The saved
 * configuration file is also read directly to check the stored port, baud and alert switch. The
 * command-button and naming editors are created through reflection and shown modelessly, so the
 * test can click their buttons.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using WaterRocketGroundStation;
using Xunit;
using static MainWindowTests;

/// <summary>
/// Program settings: one that must survive a restart, the command-button limit, the batch naming
/// editor, and the self-test start of the program.
/// </summary>
public class SettingsTests
{
    [Fact]
    public void TheChosenStorageLocationIsRememberedAfterARestart()
    {
        // A new GUID folder for each run, so leftovers from earlier runs cannot satisfy the
        // assertions.
        string chosen = Path.Combine(Path.GetTempPath(), "wrgs-storage-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(chosen);
        try
        {
            using (MainFormV2 form = OpenMainWindow())
            {
                // 更改数据存储位置… hands the picked folder to ChangeStorageLocation.
                MainWindowTests.Call(form, "ChangeStorageLocation", chosen);
                form.Close();
                Pump(300);
            }
            using (var restarted = new MainFormV2("飞控状态", true))
            {
                restarted.Show();
                Pump(300);
                Tree(restarted).OfType<Button>().Single(b => (b.Tag as string) == "程序设置").PerformClick();
                // The settings page fills storageLocationDisplay only once it is built, so the
                // test waits for the field before reading it.
                Pump(4000, () => Field<TextBox>(restarted, "storageLocationDisplay") != null);
                // The stored root is the chosen folder with WATERPOCKET appended, not the folder
                // itself.
                string root = Path.Combine(chosen, "WATERPOCKET");
                Assert.Equal(root, Field<string>(restarted, "storageRootPath"));
                Assert.Equal(root, Field<TextBox>(restarted, "storageLocationDisplay").Text);
                restarted.Close();
                Pump(300);
            }
        }
        finally { Directory.Delete(chosen, true); }
    }

    [Fact]
    public void APortBaudAndAlertSwitchSurviveACloseWhileASampleIsPublishedAndAStartThatLeavesTheirPagesUnbuilt()
    {
        string config, chosen;
        using (MainFormV2 form = OpenMainWindow())
        {
            // Read before the window closes, so the file can be checked after both later starts.
            config = Field<string>(form, "namingConfigPath");
            OpenPage(form, "程序设置");
            Field<CheckBox>(form, "alertsEnabledBox").Checked = true;
            // Nothing saves a chosen port or baud until the window closes.
            OpenPage(form, "串口通讯");
            // The page's own port listing ends first: it puts a listed port in place of one it lacks.
            ComboBox port = Field<ComboBox>(form, "portBox");
            // Waits until the page's own listing has ended, with ports found or 未发现串口 shown, so
            // that the listing cannot replace the port set next.
            Pump(3000, () => port.Items.Count > 0 || Field<Label>(form, "serialDetail").Text.Contains("未发现串口"));
            port.Text = chosen = "/dev/ttyWRGS7";
            Field<ComboBox>(form, "baudBox").Text = "57600";
            // A sample is still being delivered when the window closes.
            var hub = Field<TelemetryDataHub>(form, "telemetryHub");
            var entered = new System.Threading.ManualResetEventSlim();
            var release = new System.Threading.ManualResetEventSlim();
            // Blocks the worker thread inside the event until release is set, so the window closes
            // while a sample is still being delivered.
            hub.SamplePublished += (sender, e) => { entered.Set(); release.Wait(); };
            var publishing = System.Threading.Tasks.Task.Run(() => hub.Publish(new Sample(), TelemetrySourceKind.LiveSerial, chosen));
            Assert.True(entered.Wait(5000));
            form.Close();
            Pump(300);
            release.Set();
            // Publishing must still finish within five seconds of the release after the window has
            // closed.
            Assert.True(publishing.Wait(5000));
            Pump(300);
        }
        // A start closed before its serial and settings pages are built.
        using (var restarted = new MainFormV2("飞控状态", true))
        {
            restarted.Show();
            Pump(300);
            restarted.Close();
            Pump(300);
        }
        string[] lines = File.ReadAllLines(config);
        // The port is stored as Base64 of its UTF-8 bytes; the baud and alert switch are stored as
        // plain text.
        Assert.Contains("SerialPort=" + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(chosen)), lines);
        Assert.Contains("SerialBaud=57600", lines);
        Assert.Contains("AlertsEnabled=True", lines);
        // The serial page shows the saved port once its own port listing has ended, though no such port is listed.
        using (var restarted = new MainFormV2("飞控状态", true))
        {
            restarted.Show();
            OpenPage(restarted, "串口通讯");
            ComboBox port = Field<ComboBox>(restarted, "portBox");
            Pump(3000, () => port.Items.Count > 0 || Field<Label>(restarted, "serialDetail").Text.Contains("未发现串口"));
            // The extra pump gives the saved port time to be put back after the listing ends.
            Pump(200);
            Assert.Equal(chosen, port.Text);
            restarted.Close();
            Pump(300);
        }
    }

    [Fact]
    public void TheCommandButtonEditorRefusesASixteenthCustomButton()
    {
        using (MainFormV2 form = OpenMainWindow())
        using (var editor = (Form)MainWindowTests.Call(form, "CreateCommandButtonEditor"))
        {
            // 设置发送命令按钮 shows this editor as a dialog.
            editor.Show(form);
            Pump(200);
            Button add = Tree(editor).OfType<Button>().Single(b => b.Name == "AddCustomCommand");
            // Sixteen clicks are tried, one more than the limit, with a short pump after each.
            for (int i = 0; i < 16; i++) { add.PerformClick(); Pump(20); }
            DataGridView grid = Tree(editor).OfType<DataGridView>().Single(g => g.Name == "CommandButtonDefinitions");
            // Only rows of kind 自定义发送 are counted, so the built-in buttons do not affect the limit
            // of 15.
            Assert.Equal(15, grid.Rows.Cast<DataGridViewRow>().Count(r => Convert.ToString(r.Cells["Kind"].Value) == "自定义发送"));
            Assert.Contains(Tree(editor).OfType<Label>(), l => l.Text == "自定义按钮已达到 15 个上限。");
            editor.Close();
            form.Close();
            Pump(300);
        }
    }

    [Fact]
    public void TheBatchNamingEditorsLabelledApplyButtonSetsTheNamingFormat()
    {
        using (MainFormV2 form = OpenMainWindow())
        using (var editor = (Form)MainWindowTests.Call(form, "CreateParameterNamingEditor"))
        {
            // 按参数表批量编辑 shows this editor as a dialog.
            editor.Show(form);
            Pump(200);
            TextBox template = Tree(editor).OfType<TextBox>().Single(t => t.Name == "NamingBatchTemplate");
            template.Text = "{datetime}_试验";
            Tree(editor).OfType<Button>().Single(b => b.Text == "应用命名格式").PerformClick();
            // Applying writes the template into the main form's naming box while the editor is
            // still open.
            Assert.Equal("{datetime}_试验", Field<TextBox>(form, "namingTemplate").Text);
            editor.Close();
            form.Close();
            Pump(300);
        }
    }

    [Fact]
    public void TheSelfTestStartRunsOneNamedSelfTestAndExitsWithItsResult()
    {
        string output = Path.Combine(Path.GetTempPath(), "wrgs-self-test-" + Guid.NewGuid().ToString("N"));
        try
        {
            string exe = typeof(MainFormV2).Assembly.Location;
            // Under Mono the assembly must be run by the mono executable, with its path quoted as
            // the first argument.
            bool mono = Type.GetType("Mono.Runtime") != null;
            string arguments = "--self-test CursorSchemeSelfTest \"" + output + "\"";
            var start = new ProcessStartInfo(mono ? "mono" : exe, mono ? "\"" + exe + "\" " + arguments : arguments) { UseShellExecute = false };
            // Points XDG_DATA_HOME inside the output folder, so the child's per-user data falls
            // under the folder that the finally block deletes.
            start.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(output, "settings");
            using (Process run = Process.Start(start))
            {
                // WaitForExit returns false after 60 seconds, which fails the test instead of
                // leaving it to hang.
                Assert.True(run.WaitForExit(60000));
                Assert.Equal(0, run.ExitCode);
                Assert.Contains("importedArrowAlsoUsedOnButtons_False=True", File.ReadAllLines(Path.Combine(output, "validation.txt")));
            }
        }
        finally { if (Directory.Exists(output)) Directory.Delete(output, true); }
    }
}
