/*
 * Drives the simulation, 3D model and flight path pages through their own buttons and checks the
 * results in the form's non-public fields. AnswerDialogs starts a 50 ms Windows Forms timer that
 * fills each modal file dialog with the next path and invokes its Open/Save handler. The timer
 * closes every other modal window after recording its title and text. Because a modal dialog runs
 * its own message loop, the timer keeps ticking while a PerformClick is blocked inside it. Command
 * selects the tab pages around a button of the current page before returning it. Each test stops
 * its timer and closes the form, and tests with temporary folders delete them in finally.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using WaterRocketGroundStation;
using Xunit;
using static MainWindowTests;

/// <summary>
/// The simulation, 3D model and flight path jobs driven from their pages' own buttons. File dialogs
/// are answered the way a user types a name and presses Open/Save; any other modal window (a
/// message box) is closed and its text kept, so a failing job shows up instead of blocking.
/// </summary>
public class SimulationPageTests
{
    /// <summary>
    /// Reflection flags for the non-public instance members of Mono's dialog forms and FileDialog.
    /// </summary>
    const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;

    /// <summary>
    /// nextFile is called once for each file dialog answered and may return null. messages gets one
    /// line for each other modal window, so a test asserts either that it is empty or that it
    /// contains an expected error.
    /// </summary>
    static Timer AnswerDialogs(Func<string> nextFile, List<string> messages)
    {
        var timer = new Timer { Interval = 50 };
        timer.Tick += (sender, e) =>
        {
            // The list is copied first because closing a form changes Application.OpenForms during
            // the loop.
            foreach (Form open in Application.OpenForms.Cast<Form>().ToList())
            {
                // Only visible modal forms other than the main window are touched.
                if (open is MainFormV2 || !open.Visible || !open.Modal) continue;
                // Mono's file dialogs are managed forms whose "owner" is the FileDialog.
                FieldInfo ownerField = open.GetType().GetField("owner", Private);
                // A form with no owner field, or whose owner is not a FileDialog, is treated as a
                // message box.
                var dialog = ownerField == null ? null : ownerField.GetValue(open) as FileDialog;
                if (dialog != null)
                {
                    ((ComboBox)typeof(FileDialog).GetField("fileNameComboBox", Private).GetValue(dialog)).Text = nextFile();
                    // The name goes into the dialog's private file-name box, and the private
                    // Open/Save handler is invoked with a null sender and empty event arguments.
                    typeof(FileDialog).GetMethod("OnClickOpenSaveButton", Private).Invoke(dialog, new object[] { null, EventArgs.Empty });
                }
                else { messages.Add(open.Text + ": " + string.Join(" ", Tree(open).Where(c => c is Label || c is TextBox).Select(c => c.Text))); open.Close(); }
            }
        };
        timer.Start();
        return timer;
    }

    /// <summary>A button of the current page, with the tabs it sits in selected as a user would.</summary>
    static Button Command(MainFormV2 form, string text)
    {
        // Only the page named by currentPageName is searched, so the same caption on another page
        // does not match.
        Button button = Tree(Field<Dictionary<string, Panel>>(form, "pages")[Field<string>(form, "currentPageName")]).OfType<Button>().First(b => b.Text == text);
        // Walking up the parents selects every enclosing tab that is not yet selected, pumping 300
        // ms after each. CanSelect then requires the button to be visible and enabled, and its
        // caption becomes the failure message.
        for (Control c = button; c != null; c = c.Parent)
            if (c is TabPage && ((TabControl)c.Parent).SelectedTab != c) { ((TabControl)c.Parent).SelectedTab = (TabPage)c; Pump(300); }
        Assert.True(button.CanSelect, text);
        return button;
    }

    static double RollRiseTime(Chart chart, double initial)
    {
        // Returns the time of the first chart point whose roll is within 10 % of the initial angle
        // in size, e.g. |roll| ≤ 2 for an initial 20. A run that never gets there gives positive
        // infinity, so it counts as the slowest.
        DataPoint first = chart.Series["Roll"].Points.Cast<DataPoint>().FirstOrDefault(p => Math.Abs(p.YValues[0]) <= Math.Abs(initial) * .1);
        return first == null ? double.PositiveInfinity : first.XValue;
    }

    [Fact]
    public void BuiltInRunFromThePageFollowsItsGainsAndPlaysBackWithStopAndContinue()
    {
        using (MainFormV2 form = OpenMainWindow())
        {
            var messages = new List<string>();
            // No file dialog is expected, so the answer is null; any message box still ends up in
            // messages.
            Timer answers = AnswerDialogs(() => null, messages);
            OpenPage(form, "虚拟仿真");
            var chart = Field<Chart>(form, "simChart");
            var lamp = Field<Label>(form, "simLamp");
            NumericUpDown[] kp = Field<NumericUpDown[]>(form, "kp");
            // A 3 s run starting from 20° of roll, with zero pitch and yaw and every gain at 0.5.
            Field<NumericUpDown>(form, "duration").Value = 3;
            Field<NumericUpDown>(form, "r0").Value = 20;
            Field<NumericUpDown>(form, "p0").Value = 0;
            Field<NumericUpDown>(form, "y0").Value = 0;
            foreach (NumericUpDown gain in kp) gain.Value = 0.5m;

            Command(form, "开始仿真").PerformClick();
            Pump(400);
            Command(form, "停止仿真").PerformClick();
            // Stopping after 400 ms leaves a partial curve of 1 to 299 points. Because the count
            // has not grown 200 ms later, playback has halted.
            Assert.Equal("● 仿真已停止", lamp.Text);
            int shown = chart.Series["Roll"].Points.Count;
            Assert.InRange(shown, 1, 299);
            Pump(200);
            Assert.Equal(shown, chart.Series["Roll"].Points.Count);
            Field<NumericUpDown>(form, "simulationRate").Value = 20;
            // Continuing runs to t = 3, and the model view's roll equals the last chart point, so
            // the 3D view follows playback.
            Command(form, "继续仿真").PerformClick();
            Pump(3000, () => lamp.Text == "● 仿真完成");
            Assert.Equal("● 仿真完成", lamp.Text);
            Assert.Equal(3, chart.Series["Roll"].Points.Last().XValue, 6);
            Assert.Equal(chart.Series["Roll"].Points.Last().YValues[0], Field<RocketModelControl>(form, "simModel").Roll, 6);
            double slow = RollRiseTime(chart, 20);

            // With every gain raised to 3, a fresh run must bring roll within 2° sooner than the
            // run with 0.5 did.
            foreach (NumericUpDown gain in kp) gain.Value = 3m;
            Command(form, "开始仿真").PerformClick();
            Pump(3000, () => lamp.Text == "● 仿真完成");
            double fast = RollRiseTime(chart, 20);
            Assert.True(fast < slow, "Kp 3 rises in " + fast + " s, Kp 0.5 in " + slow + " s");
            Assert.Empty(messages);
            answers.Stop();
            form.Close();
            Pump(300);
        }
    }

    [Fact]
    public void PythonScriptRunsThroughTheBridgeWithThePageGains()
    {
        string folder = Path.Combine(Path.GetTempPath(), "wrgs-py-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(folder, "WaterRocketGroundStation"));
        try
        {
            // The interpreter comes from the program's PythonPath setting.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
            // naming.conf stores PythonPath as the Base64 of its UTF-8 text, and the form reads it
            // back as /usr/bin/python3, checked through pythonPath below.
            File.WriteAllText(Path.Combine(folder, "WaterRocketGroundStation", "naming.conf"),
                "PythonPath=" + Convert.ToBase64String(Encoding.UTF8.GetBytes("/usr/bin/python3")) + "\n");
            // A first-order roll model, rate = -Kp × angle, that also prints a lot on both
            // streams (more than a pipe holds).
            string script = Path.Combine(folder, "decay.py");
            // Besides the roll model, the script defines the start-angle and time-step constants,
            // the Vehicle, FirmwareLimits and DHPS380Servo classes, and AttitudeSimulation's
            // state: time_s, omega_rad_s and quaternion. Each step() turns the quaternion into
            // angles, applies the law with the first gain of each axis and advances time_s by
            // 0.01.
            File.WriteAllText(script, string.Join("\n",
                "import math, sys",
                "import numpy as np",
                "INITIAL_ANGLE_ERROR_DEG = np.zeros(3)",
                "SIMULATION_TIME_STEP_S = 0.01",
                "def quaternion_to_euler_deg(q):",
                "    w, x, y, z = q",
                "    return [math.degrees(math.atan2(2 * (w * x + y * z), 1 - 2 * (x * x + y * y))),",
                "            math.degrees(math.asin(max(-1.0, min(1.0, 2 * (w * y - z * x))))),",
                "            math.degrees(math.atan2(2 * (w * z + x * y), 1 - 2 * (y * y + z * z)))]",
                "def quaternion(angles):",
                "    r, p, y = [math.radians(a) / 2 for a in angles]",
                "    return np.array([math.cos(r) * math.cos(p) * math.cos(y) + math.sin(r) * math.sin(p) * math.sin(y),",
                "                     math.sin(r) * math.cos(p) * math.cos(y) - math.cos(r) * math.sin(p) * math.sin(y),",
                "                     math.cos(r) * math.sin(p) * math.cos(y) + math.sin(r) * math.cos(p) * math.sin(y),",
                "                     math.cos(r) * math.cos(p) * math.sin(y) - math.sin(r) * math.sin(p) * math.cos(y)])",
                "class Vehicle:",
                "    thrust_n = 10.0",
                "    nozzle_lever_arm_m = 0.2",
                "class FirmwareLimits: pass",
                "class DHPS380Servo: pass",
                "class AttitudeSimulation:",
                "    def __init__(self, gains, vehicle, limits, servo):",
                "        self.gains, self.vehicle = gains, vehicle",
                "        self.time_s, self.omega_rad_s, self.servo_angle_deg = 0.0, np.zeros(3), np.zeros(3)",
                "        self.quaternion = quaternion(INITIAL_ANGLE_ERROR_DEG)",
                "    def step(self):",
                "        angles = np.array(quaternion_to_euler_deg(self.quaternion))",
                "        rates = -np.array([self.gains[a][0] for a in ('roll', 'pitch', 'yaw')]) * angles",
                "        self.quaternion = quaternion(angles + rates * SIMULATION_TIME_STEP_S)",
                "        self.omega_rad_s = np.radians(rates)",
                "        self.time_s += SIMULATION_TIME_STEP_S",
                "        print('step', self.time_s, 'x' * 300)",
                "        sys.stderr.write('angles %s %s\\n' % (angles, 'y' * 300))",
                ""));
            // The form is built only after XDG_DATA_HOME and naming.conf exist, then shown and
            // pumped for 500 ms before use.
            var form = new MainFormV2("虚拟仿真", true);
            form.Show();
            Pump(500);
            using (form)
            {
                var messages = new List<string>();
                // Every file dialog is answered with the script path.
                Timer answers = AnswerDialogs(() => script, messages);
                OpenPage(form, "虚拟仿真");
                Assert.Equal("/usr/bin/python3", Field<string>(form, "pythonPath"));
                Command(form, "选择 .py / .m 计算文件").PerformClick();
                // Choosing a .py file switches the calculation program to external Python and
                // shows the bare file name.
                Assert.Equal("外部 Python (.py)", Field<ComboBox>(form, "calculationProgram").Text);
                Assert.Equal("decay.py", Field<Label>(form, "customScriptLabel").Text);
                Field<NumericUpDown>(form, "duration").Value = 3;
                Field<NumericUpDown>(form, "r0").Value = 20;
                Field<NumericUpDown>(form, "p0").Value = 0;
                Field<NumericUpDown>(form, "y0").Value = 0;
                // Only the roll gain is set. Pitch and yaw start at 0, where any gain leaves them
                // at 0.
                Field<NumericUpDown[]>(form, "kp")[0].Value = 1.5m;
                Field<NumericUpDown>(form, "simulationRate").Value = 20;
                var lamp = Field<Label>(form, "simLamp");

                Command(form, "开始仿真").PerformClick();
                Pump(4000, () => lamp.Text == "● 仿真完成");
                Assert.Empty(messages);
                List<Sample> run = Field<List<Sample>>(form, "simulation");
                // 3 s in 0.01 s steps is 300 steps plus the starting sample, 301 in all; the final
                // roll works out to about 0.215°.
                Assert.Equal(301, run.Count);
                Assert.Equal(3, run.Last().T, 6);
                // The script's law with the page's Kp: 20 × (1 − 1.5 × 0.01)^300.
                Assert.Equal(20 * Math.Pow(1 - 1.5 * 0.01, 300), run.Last().Angle[0], 3);

                // A script gone from disk is refused with the page's message and the built-in
                // program runs instead.
                File.Delete(script);
                // The deleted script brings up a message box with both the page's Python failure
                // text and the missing-script text. The built-in program then still completes with
                // 301 samples.
                Command(form, "开始仿真").PerformClick();
                Pump(4000, () => messages.Count > 0);
                Assert.Contains(messages, m => m.Contains("Python 计算失败") && m.Contains("找不到仿真脚本"));
                Pump(4000, () => lamp.Text == "● 仿真完成");
                Assert.Equal(301, Field<List<Sample>>(form, "simulation").Count);
                answers.Stop();
                form.Close();
                Pump(300);
            }
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public void ObjImportedFromTheSettingsPageDrawsOnBothModelViewsAndClears()
    {
        string folder = Path.Combine(Path.GetTempPath(), "wrgs-obj-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        string obj = Path.Combine(folder, "my rocket.obj");
        // A square-based pyramid with five vertices, a quad base and four triangles, using 1-based
        // face indices. FaceCount is checked as at least five, not exactly five.
        File.WriteAllText(obj, "# pyramid\nv 0 0 0\nv 1 0 0\nv 1 1 0\nv 0 1 0\nv 0.5 0.5 2\nf 1 2 3 4\nf 1 2 5\nf 2 3 5\nf 3 4 5\nf 4 1 5\n");
        string imported = null;
        try
        {
            using (MainFormV2 form = OpenMainWindow())
            {
                var messages = new List<string>();
                Timer answers = AnswerDialogs(() => obj, messages);
                OpenPage(form, "程序设置");
                Command(form, "导入 OBJ 模型").PerformClick();
                Pump(3000, () => !string.IsNullOrEmpty(Field<string>(form, "activeModelPath")));
                imported = Field<string>(form, "activeModelPath");
                Assert.Empty(messages);
                // Copied into the model library under the first 12 hex digits of its SHA-256.
                Assert.Equal(Path.GetFullPath(Field<string>(form, "modelLibraryDir")), Path.GetDirectoryName(imported));
                // The space in "my rocket.obj" becomes an underscore, and the copy's content
                // matches the source file.
                Assert.Matches("^[0-9a-f]{12}_my_rocket\\.obj$", Path.GetFileName(imported));
                Assert.Equal(File.ReadAllText(obj), File.ReadAllText(imported));
                foreach (string name in new[] { "statusModel", "simModel" })
                {
                    // The status page's and the simulation page's model views both load the same
                    // five vertices.
                    var model = Field<RocketModelControl>(form, name);
                    Assert.Equal(5, model.VertexCount);
                    Assert.True(model.FaceCount >= 5, name + " shows " + model.FaceCount + " faces");
                }
                Assert.Contains("顶点 5", Field<Label>(form, "modelPathLabel").Text);

                Command(form, "清除当前模型").PerformClick();
                Pump(200);
                // Clearing sets activeModelPath to "" and leaves no faces in either view.
                Assert.Equal("", Field<string>(form, "activeModelPath"));
                Assert.Equal(0, Field<RocketModelControl>(form, "statusModel").FaceCount);
                Assert.Equal(0, Field<RocketModelControl>(form, "simModel").FaceCount);
                answers.Stop();
                form.Close();
                Pump(300);
            }
        }
        finally
        {
            Directory.Delete(folder, true);
            // The library copy lies outside folder, so it is deleted separately, even when an
            // assertion failed.
            if (imported != null && File.Exists(imported)) File.Delete(imported);
        }
    }

    [Fact]
    public void GpsPathFromLiveSamplesExportsAsCsvAndClears()
    {
        string folder = Path.Combine(Path.GetTempPath(), "wrgs-gps-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        try
        {
            using (MainFormV2 form = OpenMainWindow())
            {
                var messages = new List<string>();
                string target = Path.Combine(folder, "path.csv");
                Timer answers = AnswerDialogs(() => target, messages);
                OpenPage(form, "飞行路径");
                // Samples enter as the serial parser's do: through the telemetry hub. The live
                // view takes the newest sample of each UI tick, so they come one tick apart.
                var hub = Field<TelemetryDataHub>(form, "telemetryHub");
                var path = Field<FlightPathControl>(form, "path");
                for (int i = 0; i < 5; i++)
                {
                    // Each sample lies 1e-4° of latitude and 2e-4° of longitude beyond the
                    // previous one, so the fifth (i = 4) is at 30.5004, 114.2508.
                    var s = new Sample { T = i * 0.1, UpdatedMask = 0x4F, HasGps = true, HasDifferentialGps = true, Latitude = 30.5 + i * 1e-4, Longitude = 114.25 + i * 2e-4 };
                    hub.Publish(s, TelemetrySourceKind.LiveSerial, "test");
                    // The next sample is published only after the track has grown by one, waiting
                    // at most 1 s each time.
                    Pump(1000, () => path.Track.Count == i + 1);
                }
                Assert.Equal(5, path.Track.Count);

                Command(form, "导出 GPS CSV").PerformClick();
                Pump(3000, () => File.Exists(target));
                Assert.Empty(messages);
                string[] lines = File.ReadAllLines(target);
                // The header and five rows make six lines, each with longitude first. The last row
                // parses back to 114.2508 and 30.5004 in the invariant culture.
                Assert.Equal("longitude,latitude", lines[0]);
                Assert.Equal(6, lines.Length);
                string[] last = lines[5].Split(',');
                Assert.Equal(114.2508, double.Parse(last[0], CultureInfo.InvariantCulture), 4);
                Assert.Equal(30.5004, double.Parse(last[1], CultureInfo.InvariantCulture), 4);

                Command(form, "清空路径").PerformClick();
                Assert.Empty(path.Track);
                // With the track empty, export raises a message box mentioning 当前没有差分 GPS, which
                // the timer closes and records.
                Command(form, "导出 GPS CSV").PerformClick();
                Pump(2000, () => messages.Count > 0);
                Assert.Contains(messages, m => m.Contains("当前没有差分 GPS"));

                // 上传制导路径: two points 1e-5° of latitude apart lie about 1.11 m apart.
                target = Path.Combine(folder, "guide.csv");
                // The answer lambda reads target when a dialog opens, so reassigning it above
                // makes the next file dialog pick guide.csv.
                File.WriteAllLines(target, new[] { "longitude,latitude", "114.25,30.5", "114.25,30.50001" });
                // The result is checked right after the click with no pump, since the file dialog
                // is answered inside the click's modal loop.
                Command(form, "上传制导路径").PerformClick();
                var guidance = Field<FlightPathControl>(form, "guidancePath");
                Assert.Equal(2, guidance.Track.Count);
                // 1e-5° is about 1.745e-7 rad, and times the 6378137 m radius that is about 1.113
                // m; this is expected, to two decimals, as the second point's Y.
                Assert.Equal(1e-5 * Math.PI / 180 * 6378137, guidance.Track[1].Y, 2);
                answers.Stop();
                form.Close();
                Pump(300);
            }
        }
        finally { Directory.Delete(folder, true); }
    }
}
