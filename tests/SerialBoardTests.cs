/*
 * Drives the ground station's serial page against a board process started by start-board.sh and
 * against socat pseudo-terminal pairs that never answer. Board owns one script process under a
 * fresh port name and stops it on disposal, while SilentPort returns a bare socat process that the
 * tests kill in finally. Ports are chosen and connected through the form's own controls. The tests
 * then check live attitude, disconnection, the absence of link-loss handling on silent ports, and
 * reading and setting board parameters.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using WaterRocketGroundStation;
using Xunit;
using static MainWindowTests;

/// <summary>
/// The serial link against the board stand-in (stubs/board), connected through the program's own
/// serial page. Mono's SerialPort opens the stand-in's pseudo-terminal only with the modem-line
/// shim preloaded: LD_PRELOAD=$(stubs/board/start-board.sh --shim).
/// </summary>
public class SerialBoardTests
{
    /// <summary>start-board.sh on a port of its own; disposing stops it, and it stops socat and the board.</summary>
    internal sealed class Board : IDisposable
    {
        /// <summary>
        /// Eight hex digits of a new Guid give each Board its own device path, e.g.
        /// /dev/ttyUSBwrgs3f2a9c1b; the same path is passed to the script and later picked from the
        /// port list.
        /// </summary>
        public readonly string Port = "/dev/ttyUSBwrgs" + Guid.NewGuid().ToString("N").Substring(0, 8);
        readonly Process process;

        /// <summary>
        /// CallerFilePath supplies this source file's path at compile time, so the script is found
        /// relative to the tests folder whatever the working directory is.
        /// </summary>
        public Board(string options, [CallerFilePath] string testFile = "")
        {
            string script = Path.Combine(Path.GetDirectoryName(testFile), "..", "stubs", "board", "start-board.sh");
            // The port and options follow the script path as plain words, so "--param
            // Kp_att_roll=12.5" reaches the script as two arguments.
            process = Process.Start(new ProcessStartInfo("bash", "\"" + script + "\" " + Port + " " + options)
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            // ReadLine waits for the script's first line. No line at all, or a line that does not
            // name the port, counts as a failed start, and the script's error output goes into the
            // exception.
            string first = process.StandardOutput.ReadLine();
            if (first == null || !first.Contains(Port)) { Dispose(); throw new InvalidOperationException("board stand-in did not start: " + process.StandardError.ReadToEnd()); }
        }

        public void Dispose()
        {
            // SIGTERM lets the script stop socat and the board itself; the process is killed
            // outright only if it is still running five seconds later.
            if (!process.HasExited) using (Process kill = Process.Start("kill", "-TERM " + process.Id)) kill.WaitForExit();
            if (!process.WaitForExit(5000)) process.Kill();
            process.Dispose();
        }
    }

    static Button ButtonNamed(MainFormV2 form, string text) { return Tree(form).OfType<Button>().First(b => b.Text == text); }

    /// <summary>A socat pseudo-terminal pair at a port name of its own; nothing answers on its far end.</summary>
    static Process SilentPort(out string name)
    {
        // socat joins two raw, non-echoing pseudo-terminals, and only one of them gets this name;
        // the caller must kill the returned process.
        name = "/dev/ttyUSBwrgs" + Guid.NewGuid().ToString("N").Substring(0, 8);
        return Process.Start(new ProcessStartInfo("socat", "pty,raw,echo=0,link=" + name + " pty,raw,echo=0") { UseShellExecute = false });
    }

    /// <summary>串口通讯: 刷新端口 lists the port, it is chosen (at the baud rate, when one is given) and 连接 is pressed.</summary>
    static void ChooseAndConnect(MainFormV2 form, string name, string baud = null)
    {
        OpenPage(form, "串口通讯");
        ComboBox port = Field<ComboBox>(form, "portBox");
        Tree(form).OfType<Button>().First(b => b.Name == "RefreshSerialPorts").PerformClick();
        Pump(3000, () => port.Items.Contains(name));
        port.SelectedItem = name;
        // Without a baud argument, baudBox keeps its current text, such as the 115200 left by an
        // earlier Connect.
        if (baud != null) Field<ComboBox>(form, "baudBox").Text = baud;
        Field<Button>(form, "connectButton").PerformClick();
    }

    /// <summary>The board's port at 115200, connected until ANO frames arrive.</summary>
    internal static void Connect(MainFormV2 form, Board board)
    {
        // An unset LD_PRELOAD reads as empty, so the test fails here with the command to use
        // instead of timing out on the connection.
        Assert.True((Environment.GetEnvironmentVariable("LD_PRELOAD") ?? "").Contains("modemlines"), "run with LD_PRELOAD=$(stubs/board/start-board.sh --shim)");
        ChooseAndConnect(form, board.Port, "115200");
        Label state = Field<Label>(form, "connectionState");
        Pump(6000, () => state.Text.StartsWith("● ANO 帧正常接收", StringComparison.Ordinal));
        // Besides the ANO-frames line, the label must name the connected port on its next line.
        Assert.StartsWith("● ANO 帧正常接收\n" + board.Port, state.Text);
    }

    /// <summary>
    /// A label reading "-3.42°" gives -3.42 in a culture whose decimal separator is a point.
    /// </summary>
    static double Degrees(Label label) { return double.Parse(label.Text.TrimEnd('°'), CultureInfo.CurrentCulture); }

    [Fact]
    public void LiveTelemetryFromTheBoardShowsItsAttitudeOnTheStatusPage()
    {
        using (Board board = new Board("--amplitude 12"))
        using (MainFormV2 form = OpenMainWindow())
        {
            Connect(form, board);
            OpenPage(form, "飞控状态");
            Label roll = Field<Label>(form, "liveRoll"), pitch = Field<Label>(form, "livePitch");
            // The first wait is for any degree value and the second for a different value, which
            // shows that samples keep arriving.
            Pump(2000, () => roll.Text.EndsWith("°"));
            string before = roll.Text;
            Pump(2000, () => roll.Text != before);
            Assert.NotEqual(before, roll.Text);
            // The board rocks within ±12° in roll and ±6° in pitch.
            Assert.InRange(Degrees(roll), -12.01, 12.01);
            Assert.InRange(Degrees(pitch), -6.01, 6.01);
            OpenPage(form, "串口通讯");
            Field<Button>(form, "connectButton").PerformClick();
            Pump(3000, () => Field<Label>(form, "connectionState").Text.StartsWith("● 已断开连接", StringComparison.Ordinal));
            Assert.StartsWith("● 已断开连接", Field<Label>(form, "connectionState").Text);
            // The short pump after Close lets the window handle its closing before the using
            // blocks dispose the form and the board.
            form.Close();
            Pump(300);
        }
    }

    [Fact]
    public void AManualConnectToASilentPortAfterALiveLinkDoesNotStartLinkLossRecovery()
    {
        string silent;
        using (Board board = new Board(""))
        using (Process pair = SilentPort(out silent))
        using (MainFormV2 form = OpenMainWindow())
        {
            try
            {
                // pair.Kill in finally runs even when an assertion fails; disposing the Process
                // object alone would leave socat running.
                Connect(form, board);
                Button connect = Field<Button>(form, "connectButton");
                Label state = Field<Label>(form, "connectionState");
                // While the board link is open, the connect button disconnects it by hand.
                connect.PerformClick();
                Pump(3000, () => state.Text.StartsWith("● 已断开连接", StringComparison.Ordinal));
                ChooseAndConnect(form, silent);
                // Past the 3 s after which a link that had delivered telemetry counts as lost.
                Pump(4500);
                // The new connection must not inherit the earlier link's telemetry: the port stays
                // open and no reconnect is queued.
                Assert.True(Field<SerialPort>(form, "serial").IsOpen);
                Assert.False(Field<bool>(form, "reconnectScheduled"));
                Assert.DoesNotContain("链路异常", Field<TextBoxBase>(form, "communicationLog").Text);
                form.Close();
                Pump(300);
            }
            finally { pair.Kill(); }
        }
    }

    [Fact]
    public void AnOpenPortThatHasNeverDeliveredTelemetryRaisesNoLinkLossAlert()
    {
        string silent;
        using (Process pair = SilentPort(out silent))
        using (MainFormV2 form = OpenMainWindow())
        {
            try
            {
                // Alerts are switched on, so any link-loss alert would reach the log and the top
                // status label checked below.
                Field<CheckBox>(form, "alertsEnabledBox").Checked = true;
                ChooseAndConnect(form, silent);
                Pump(2500);
                Assert.True(Field<SerialPort>(form, "serial").IsOpen);
                Assert.DoesNotContain("遥测失联", Field<TextBoxBase>(form, "communicationLog").Text);
                Assert.DoesNotContain("遥测失联", Field<Label>(form, "topAlertStatus").Text);
                form.Close();
                Pump(300);
            }
            finally { pair.Kill(); }
        }
    }

    [Fact]
    public void ReadingParametersFillsTheGridAndASetValueIsStoredByTheBoard()
    {
        using (Board board = new Board("--param Kp_att_roll=12.5"))
        using (MainFormV2 form = OpenMainWindow())
        {
            Connect(form, board);
            DataGridView grid = Field<DataGridView>(form, "boardParameterGrid");
            // row throws when no row has that Parameter name; value gives an empty string for a
            // null cell.
            Func<string, DataGridViewRow> row = name => grid.Rows.Cast<DataGridViewRow>().First(r => (string)r.Cells["Parameter"].Value == name);
            Func<string, string> value = name => Convert.ToString(row(name).Cells["Value"].Value);
            Button read = ButtonNamed(form, "读取参数");
            read.PerformClick();
            Pump(3000, () => value("Kp_att_roll") == "12.500");
            Assert.Equal("12.500", value("Kp_att_roll"));

            // The edited cell is made the only current and selected cell before 设置选中参数 is pressed.
            // The read-back below confirms that the board stored 95.25 for Kp_att_pitch.
            row("Kp_att_pitch").Cells["Value"].Value = "95.25";
            grid.ClearSelection();
            grid.CurrentCell = row("Kp_att_pitch").Cells["Value"];
            grid.CurrentCell.Selected = true;
            ButtonNamed(form, "设置选中参数").PerformClick();
            Label command = Field<Label>(form, "commandState");
            Pump(3000, () => command.Text.Contains("发送完成"));
            Assert.Contains("发送完成", command.Text);
            // This second wait, for the label naming Kp_att_pitch, is not asserted on its own; the
            // read-back below covers it.
            Pump(3000, () => command.Text == "已接收参数：Kp_att_pitch");
            // The table forgets the value; the board's answer to a second GET brings it back.
            row("Kp_att_pitch").Cells["Value"].Value = "1.000";
            read.PerformClick();
            Pump(3000, () => value("Kp_att_pitch") == "95.250");
            Assert.Equal("95.250", value("Kp_att_pitch"));
            form.Close();
            Pump(300);
        }
    }
}
