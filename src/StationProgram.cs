using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace WaterRocketGroundStation
{
    /// <summary>
    /// The program's start: the UI thread for Windows Forms, the runtime log, the startup
    /// animation when the saved preference asks for it, and the main window on its start page.
    /// "--self-test NAME [outputDir]" runs the main window's method NAME instead and exits 0 when
    /// it passes.
    /// </summary>
    internal static class StationProgram
    {
        [STAThread]
        private static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            string home = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WaterRocketGroundStation");
            string config = Path.Combine(home, "naming.conf");
            bool selfTest = args.Any(arg => arg.IndexOf("self-test", StringComparison.Ordinal) >= 0);
            int selfTestIndex = Array.IndexOf(args, "--self-test");
            int exitCode = 0;
            using (new StationDiagnostics(MainFormV2.GroundStationVersion, Path.Combine(home, "diagnostics"), true))
            {
                StartupAnimationSession animation = !selfTest && StartupAnimationSession.Preference(config, "StartupAnimation", true)
                    ? new StartupAnimationSession(StartupAnimationSession.Preference(config, "LightTheme", false)) : null;
                var form = new MainFormV2("飞控状态", true, animation);
                if (selfTestIndex >= 0 && selfTestIndex + 1 < args.Length)
                {
                    string name = args[selfTestIndex + 1];
                    string outputDir = selfTestIndex + 2 < args.Length ? args[selfTestIndex + 2]
                        : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "output", name);
                    form.Shown += delegate { form.BeginInvoke((MethodInvoker)delegate { exitCode = RunSelfTest(form, name, outputDir); form.Close(); }); };
                }
                Application.Run(form);
            }
            return exitCode;
        }

        /// <summary>
        /// Runs one self-test method of the shown main window: a "directory" parameter gets the
        /// output folder, a report list is printed when the method returns. A bool result passes
        /// when true, an int result when 0 (the flag form of SmoothInteractionSelfTest).
        /// </summary>
        private static int RunSelfTest(MainFormV2 form, string name, string outputDir)
        {
            MethodInfo method = typeof(MainFormV2).GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (method == null || !name.EndsWith("SelfTest", StringComparison.Ordinal))
            {
                Console.Error.WriteLine("no self-test named " + name);
                return 1;
            }
            var report = new List<string>();
            var arguments = new List<object>();
            foreach (ParameterInfo parameter in method.GetParameters())
            {
                if (parameter.ParameterType == typeof(string) && parameter.Name == "directory") arguments.Add(outputDir);
                else if (parameter.ParameterType == typeof(List<string>)) arguments.Add(report);
                else
                {
                    Console.Error.WriteLine(name + " needs the argument " + parameter.Name + ", which this start does not give");
                    return 1;
                }
            }
            // A dialog still open on two ticks of the guard waits for something only Windows gives
            // (a check that finds it by FindWindow, say): it is cancelled, so the check fails and
            // the run still ends with its report.
            var waiting = new HashSet<Form>();
            var guard = new Timer { Interval = 15000 };
            guard.Tick += delegate
            {
                foreach (Form open in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToArray())
                    if (!waiting.Add(open)) open.DialogResult = DialogResult.Cancel;
            };
            object result;
            guard.Start();
            try { result = method.Invoke(form, arguments.ToArray()); }
            catch (TargetInvocationException ex)
            {
                Console.Error.WriteLine(name + " failed: " + ex.InnerException);
                return 1;
            }
            finally { guard.Dispose(); }
            foreach (string line in report) Console.WriteLine(line);
            bool passed = result is bool ? (bool)result : result is int && (int)result == 0;
            Console.WriteLine(name + "=" + (result is int ? result.ToString() : passed.ToString()));
            return passed ? 0 : 1;
        }
    }
}
