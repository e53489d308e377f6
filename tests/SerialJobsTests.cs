/*
 * Tests that drive the serial and settings pages of the main window through reflection and timers.
 * Alert templates, parameter scheme export and import, adding parameters, ordering parameters and
 * calibration replies are each checked against the visible controls and private fields. Modal
 * dialogs are answered by a WinForms Timer that ticks while the dialog's loop runs. This lets the
 * call that opened the dialog return once the timer closes it. The board tests take their replies
 * from a Board started with command-line options, connected before any command is sent.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using WaterRocketGroundStation;
using Xunit;
using static MainWindowTests;
using static SerialBoardTests;

/// <summary>
/// Jobs of the serial page and the settings page that rest on the board's replies: alerts and
/// their template, the parameter scheme, adding and ordering parameters, and calibration. The
/// board tests need the modem-line shim preloaded: LD_PRELOAD=$(stubs/board/start-board.sh --shim).
/// </summary>
public class SerialJobsTests
{
    /// <summary>
    /// Finds the first parented button with this text and selects every tab page on its way up, so
    /// that nested tabs all show the button before it is clicked.
    /// </summary>
    static Button Visible(MainFormV2 form, string text)
    {
        Button button = Tree(form).OfType<Button>().First(b => b.Text == text && b.Parent != null);
        for (Control c = button; c != null; c = c.Parent) if (c is TabPage && c.Parent is TabControl) ((TabControl)c.Parent).SelectedTab = (TabPage)c;
        Pump(100);
        return button;
    }

    [Fact]
    public void AnExportedAlertTemplateImportsAndItsAngleLimitRaisesAnAlertThatTheEventViewerLists()
    {
        using (Board board = new Board("--amplitude 30"))
        using (MainFormV2 form = OpenMainWindow())
        {
            Connect(form, board);
            // The exported template with a lower angle limit, read back as 导入告警模板 reads its file.
            string exported = (string)Call(form, "CurrentAlertTemplateText");
            // The replacement and the split both need the exported text to hold exactly
            // ANGLE_MAX_DEG=90 and CRLF line ends. Otherwise the limit stays 90 and the assertion
            // on alertAngleMaximum fails.
            string[] lines = exported.Replace("ANGLE_MAX_DEG=90", "ANGLE_MAX_DEG=5").Split(new[] { "\r\n" }, StringSplitOptions.None);
            // The second slot is left for the method to fill and is read back as the assertion
            // message when the import is refused.
            object[] args = { lines, null };
            Assert.True((bool)Call(form, "TryApplyAlertTemplate", args), (string)args[1]);
            Assert.Equal(5.0, Field<double>(form, "alertAngleMaximum"));

            OpenPage(form, "程序设置");
            Visible(form, "导入告警模板");
            // Alerts are switched on only after the 5 degree limit is in place, so the first alert
            // raised comes from that limit against the board's amplitude of 30.
            Field<CheckBox>(form, "alertsEnabledBox").Checked = true;
            Label top = Field<Label>(form, "topAlertStatus");
            // The wait ends as soon as the label holds the message; the exact two-line text is
            // then checked.
            Pump(4000, () => top.Text.Contains("传感器数值超出模板范围"));
            Assert.Equal("告警\r\n故障 · 传感器数值超出模板范围", top.Text);

            // 查看事件告警 opens the viewer modally; a timer reads its rows and closes it.
            var rows = new List<string>();
            // PerformClick below does not return while the viewer is open, so only this timer can
            // read the viewer and close it.
            var watch = new Timer { Interval = 100 };
            watch.Tick += delegate
            {
                Form viewer = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "事件告警" && f.Visible);
                if (viewer == null) return;
                // Stopped before reading so that a later tick cannot read or close the viewer a
                // second time.
                watch.Stop();
                // Each row becomes Severity|Type|Message|Board, the form the assertion below looks
                // for.
                foreach (DataGridViewRow row in Tree(viewer).OfType<DataGridView>().First().Rows) rows.Add(row.Cells["Severity"].Value + "|" + row.Cells["Type"].Value + "|" + row.Cells["Message"].Value + "|" + row.Cells["Board"].Value);
                viewer.Close();
            };
            watch.Start();
            Visible(form, "查看事件告警").PerformClick();
            watch.Dispose();
            Assert.Contains("故障|SENSOR_RANGE|传感器数值超出模板范围|SIM", rows);
            form.Close();
            Pump(300);
        }
    }

    [Fact]
    public void AnExportedParameterSchemeImportedBackRestoresValuesTypesAndOrder()
    {
        using (MainFormV2 form = OpenMainWindow())
        {
            OpenPage(form, "串口通讯");
            DataGridView grid = Field<DataGridView>(form, "boardParameterGrid");
            // Renders the grid as name=value:type joined by commas, for example
            // TEST_GAIN=2.500:浮点型, so that values, types and order are compared in one string.
            Func<string> table = () => string.Join(",", grid.Rows.Cast<DataGridViewRow>().Select(r => r.Cells["Parameter"].Value + "=" + r.Cells["Value"].Value + ":" + r.Cells["ValueType"].Value));
            Call(form, "AddBoardParameterRow", "TEST_GAIN", "2.5", "test", "自定义", "float");
            // Moves TEST_GAIN to the top, which the StartsWith check then confirms; the added
            // value 2.5 of type float is shown as 2.500 and 浮点型.
            Call(form, "ApplyParameterOrder", (object)new[] { "TEST_GAIN" });
            string before = table();
            Assert.StartsWith("TEST_GAIN=2.500:浮点型,Kp_att_pitch=120.000:浮点型", before);
            // The scheme is taken before the edits, so importing it must undo all three of them.
            var scheme = (List<string>)Call(form, "BuildParameterSchemeLines");

            // The table changes: a value, the order, and the added parameter goes.
            grid.Rows.Cast<DataGridViewRow>().First(r => (string)r.Cells["Parameter"].Value == "Kp_att_pitch").Cells["Value"].Value = "1.000";
            // Row 0 is TEST_GAIN after the reordering above, so this removes the added parameter.
            grid.Rows.RemoveAt(0);
            Call(form, "ApplyParameterOrder", (object)new[] { "PWM_CENTER_PD13_US" });
            Assert.NotEqual(before, table());

            object parameters = Call(form, "ParseImportedBoardParameters", scheme);
            // The import must report 1, and the table must then match the captured string exactly,
            // with TEST_GAIN back in first place.
            Assert.Equal(1, Call(form, "ApplyImportedParameters", parameters));
            Assert.Equal(before, table());
            form.Close();
            Pump(300);
        }
    }

    [Fact]
    public void TwoParametersAddedTogetherLandOnlyWhenBothAreValid()
    {
        using (MainFormV2 form = OpenMainWindow())
        {
            OpenPage(form, "串口通讯");
            DataGridView grid = Field<DataGridView>(form, "boardParameterGrid");
            Func<string[]> names = () => grid.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells["Parameter"].Value).ToArray();
            // Row count before the dialog; rows added by the dialog are expected after this index.
            int before = grid.Rows.Count;
            // 新增调试参数 with two entries, the second's integer value mistyped, confirmed, the
            // refusal answered, the value mended and confirmed again.
            var messages = new List<string>();
            string[] afterRefusal = null;
            int step = 0;
            var drive = new Timer { Interval = 100 };
            drive.Tick += delegate
            {
                Form[] open = Application.OpenForms.Cast<Form>().Where(f => f.Visible && f != form).ToArray();
                // Any other visible form with a multiline read-only text box is taken as a message
                // box; its text is recorded and it is closed with its first button's DialogResult.
                Form message = open.FirstOrDefault(f => Tree(f).OfType<TextBox>().Any(t => t.Multiline && t.ReadOnly));
                if (message != null)
                {
                    messages.Add(Tree(message).OfType<TextBox>().First(t => t.Multiline && t.ReadOnly).Text);
                    message.DialogResult = Tree(message).OfType<Button>().First(b => b.DialogResult != DialogResult.None).DialogResult;
                    return;
                }
                Form dialog = open.FirstOrDefault(f => f.Text == "新增调试参数");
                if (dialog == null) return;
                Button confirm = Tree(dialog).OfType<Button>().Single(b => b.Text == "确认添加");
                if (step == 0)
                {
                    Tree(dialog).OfType<Button>().Single(b => b.Text == "+  添加参数").PerformClick();
                    // The dialog starts with one entry; after one click there are two, both still
                    // named NewParam.
                    TextBox[] entries = Tree(dialog).OfType<TextBox>().Where(t => t.Text == "NewParam").ToArray();
                    entries[0].Text = "FIRST_P";
                    entries[1].Text = "SECOND_P";
                    ((TextBox)((ComboBox)entries[1].Tag).Tag).Text = "x2";
                }
                else if (step == 1)
                {
                    // Taken after the refusal has been answered, so the grid must still have its
                    // old row count.
                    afterRefusal = names();
                    ((TextBox)((ComboBox)Tree(dialog).OfType<TextBox>().Single(t => t.Text == "SECOND_P").Tag).Tag).Text = "2";
                }
                else { dialog.DialogResult = DialogResult.Cancel; return; }
                step++;
                // The click is posted rather than called, so this tick returns first and a refusal
                // message box it opens is answered by a later tick.
                dialog.BeginInvoke(new MethodInvoker(confirm.PerformClick));
            };
            drive.Start();
            // Blocks until the dialog closes, with a null sender as for a direct handler call.
            Call(form, "AddBoardParameter", null, EventArgs.Empty);
            drive.Dispose();
            Assert.Equal(new[] { "参数数值无效：SECOND_P" }, messages.ToArray());
            Assert.Equal(before, afterRefusal.Length);
            Assert.Equal(new[] { "FIRST_P", "SECOND_P" }, names().Skip(before).ToArray());
            form.Close();
            Pump(300);
        }
    }

    [Fact]
    public void CtrlUpInTheOrderDialogMovesTheSelectedRowsAndTheSelectionWithThem()
    {
        using (MainFormV2 form = OpenMainWindow())
        {
            OpenPage(form, "串口通讯");
            using (var dialog = (Form)Call(form, "CreateParameterOrderDialog"))
            {
                // 参数排序 shows this dialog; Ctrl+Up on a chosen row, twice.
                dialog.Show(form);
                Pump(200);
                DataGridView grid = Tree(dialog).OfType<DataGridView>().Single(g => g.Name == "ParameterOrderGrid");
                // Shows the first three names with * on selected rows, for example C*,A,B.
                Func<string> order = () => string.Join(",", grid.Rows.Cast<DataGridViewRow>().Take(3).Select(r => r.Cells["Parameter"].Value + (r.Selected ? "*" : "")));
                string[] top = grid.Rows.Cast<DataGridViewRow>().Take(3).Select(r => (string)r.Cells["Parameter"].Value).ToArray();
                // OnKeyDown is protected, so it is reached by reflection to deliver Ctrl+Up to the
                // grid.
                MethodInfo keyDown = typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic);
                Action ctrlUp = () => keyDown.Invoke(grid, new object[] { new KeyEventArgs(Keys.Control | Keys.Up) });
                grid.ClearSelection();
                grid.Rows[2].Selected = true;
                ctrlUp();
                ctrlUp();
                // With top rows A,B,C and C selected, the first Ctrl+Up gives A,C,B and the second
                // gives C,A,B. The selection follows the moved row.
                Assert.Equal(top[2] + "*," + top[0] + "," + top[1], order());
                // With the two top rows chosen, neither can rise and they keep their order.
                grid.Rows[1].Selected = true;
                ctrlUp();
                Assert.Equal(top[2] + "*," + top[0] + "*," + top[1], order());
                dialog.Close();
            }
            form.Close();
            Pump(300);
        }
    }

    [Fact]
    public void TheBoardsCalibrationRepliesDriveTheCalibrationStateAndTheYawZeroNoticeStays()
    {
        using (Board board = new Board(""))
        using (MainFormV2 form = OpenMainWindow())
        {
            Connect(form, board);
            Label command = Field<Label>(form, "commandState");
            Visible(form, "开始零偏校准").PerformClick();
            // The board's first calibration reply sets the command label and marks calibration as
            // running.
            Pump(2000, () => command.Text == "物理指令：KEEP_LEVEL_AND_STILL");
            Assert.Equal("物理指令：KEEP_LEVEL_AND_STILL", command.Text);
            Assert.True(Field<bool>(form, "calibrationRunning"));
            Pump(4000, () => command.Text == "零偏校准完成");
            Assert.Equal("零偏校准完成", command.Text);
            Assert.False(Field<bool>(form, "calibrationRunning"));

            Visible(form, "偏航归中").PerformClick();
            TextBoxBase log = Field<TextBoxBase>(form, "communicationLog");
            Pump(2000, () => log.Text.Contains("接收：WRGS:YAWZERO_DONE"));
            Assert.Contains("接收：WRGS:YAWZERO_DONE", log.Text);
            // Telemetry keeps arriving; the notice of the command sent stays on the page.
            Pump(500);
            // Further telemetry after YAWZERO_DONE must not replace the notice that the command
            // was sent.
            Assert.Equal("偏航归中指令 YAWZERO 已发送", command.Text);
            form.Close();
            Pump(300);
        }
    }
}
