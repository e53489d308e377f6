using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace WaterRocketGroundStation
{
    /// <summary>
    /// The program's start: the UI thread for Windows Forms, the runtime log, the startup
    /// animation when the saved preference asks for it, and the main window on its start page.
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
            using (new StationDiagnostics(MainFormV2.GroundStationVersion, Path.Combine(home, "diagnostics"), true))
            {
                StartupAnimationSession animation = !selfTest && StartupAnimationSession.Preference(config, "StartupAnimation", true)
                    ? new StartupAnimationSession(StartupAnimationSession.Preference(config, "LightTheme", false)) : null;
                Application.Run(new MainFormV2("飞控状态", true, animation));
            }
            return 0;
        }
    }
}
