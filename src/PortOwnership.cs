using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace WaterRocketGroundStation
{
    /// <summary>
    /// What the station last knew of the board on its port: the identity it reported and the port
    /// that identity belongs to.
    /// </summary>
    internal static class Device
    {
        public static string LastDeviceIdentity;
        public static string LastIdentityPortName;
    }

    /// <summary>Which board is on which port, from what this station can see of its own link.</summary>
    internal static class DeviceIdentityResolver
    {
        public enum Decision
        {
            NoPortSelected,
            PortNotVisible,
            IdentifiedHere,
            OpenHereUnidentified,
            OtherPortOpenHere,
            VisibleNotOpen
        }

        public class Diagnostic
        {
            public Decision Decision;
            public string Port;
            public string OpenPort;
            public string Identity;
        }

        /// <summary>
        /// Decides from the typed port ("COM3" or just "3"), the ports the system lists, the
        /// station's own port and the last identity (which counts only for the port it was
        /// received on).
        /// </summary>
        public static Diagnostic ResolveCurrentState(SerialPort serial, string portText, string lastIdentityPortName, string lastDeviceIdentity)
        {
            string port = (portText ?? "").Trim();
            int number;
            if (int.TryParse(port, NumberStyles.None, CultureInfo.InvariantCulture, out number)) port = "COM" + number;
            Diagnostic result = new Diagnostic { Port = port, OpenPort = serial != null && serial.IsOpen ? serial.PortName : null };
            if (port.Length == 0) result.Decision = Decision.NoPortSelected;
            else if (!SerialPort.GetPortNames().Any(x => string.Equals(x, port, StringComparison.OrdinalIgnoreCase))) result.Decision = Decision.PortNotVisible;
            else if (result.OpenPort == null) result.Decision = Decision.VisibleNotOpen;
            else if (!string.Equals(result.OpenPort, port, StringComparison.OrdinalIgnoreCase)) result.Decision = Decision.OtherPortOpenHere;
            else if (!string.IsNullOrEmpty(lastDeviceIdentity) && string.Equals(lastIdentityPortName, port, StringComparison.OrdinalIgnoreCase))
            {
                result.Decision = Decision.IdentifiedHere;
                result.Identity = lastDeviceIdentity;
            }
            else result.Decision = Decision.OpenHereUnidentified;
            return result;
        }

        public static string DescribeDecision(Diagnostic diagnostic)
        {
            switch (diagnostic.Decision)
            {
                case Decision.NoPortSelected: return "未填写端口。";
                case Decision.PortNotVisible: return "系统中看不到 " + diagnostic.Port + "，设备可能未插好、驱动未就绪或已换了编号。";
                case Decision.IdentifiedHere: return diagnostic.Port + " 已由本地面站打开，板卡标识：" + diagnostic.Identity + "。";
                case Decision.OpenHereUnidentified: return diagnostic.Port + " 已由本地面站打开，尚未收到板卡标识。";
                case Decision.OtherPortOpenHere: return "本地面站当前打开的是 " + diagnostic.OpenPort + "；" + diagnostic.Port + " 可见但未由本程序打开。";
                default: return diagnostic.Port + " 在系统中可见，本程序未打开它；若打开失败，可查询占用程序。";
            }
        }
    }

    /// <summary>
    /// Which processes hold a port. A helper process walks /proc/[pid]/fd and prints, for each
    /// process with a descriptor on the port's device, one "pid name" line; for each process whose
    /// descriptors it may not read, a line "denied" (a process that ended during the walk is not
    /// one of them).
    /// </summary>
    internal static class ComPortOwnerQuery
    {
        private const string Script =
            "dev=$(readlink -f $1); " +
            "for d in /proc/[0-9]*/fd; do p=${d#/proc/}; p=${p%/fd}; [ $p = $2 ] && continue; " +
            "ls $d >/dev/null 2>&1 || { [ -e $d ] && echo denied; continue; }; " +
            "for f in $d/*; do [ x$(readlink $f 2>/dev/null) = x$dev ] 2>/dev/null && { echo $p $(cat /proc/$p/comm 2>/dev/null); break; }; done; done";

        /// <summary>
        /// The helper for one port. Without includeSelf this station's own process is skipped,
        /// so a port it is about to release does not count as taken.
        /// </summary>
        public static ProcessStartInfo StartInfo(string portName, bool includeSelf)
        {
            string device = portName.StartsWith("/", StringComparison.Ordinal) ? portName : "/dev/" + portName;
            string skip = includeSelf ? "-" : Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture);
            return new ProcessStartInfo("/bin/sh", "-c \"" + Script + "\" sh " + device + " " + skip)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            };
        }

        /// <summary>Runs the helper and returns what it printed, or null when it could not run.</summary>
        public static byte[] Run(string portName, bool includeSelf)
        {
            try
            {
                using (Process helper = Process.Start(StartInfo(portName, includeSelf)))
                using (MemoryStream output = new MemoryStream())
                {
                    helper.StandardOutput.BaseStream.CopyTo(output);
                    helper.WaitForExit();
                    return output.ToArray();
                }
            }
            catch (Exception error)
            {
                StationDiagnostics.RecordException("ComPortOwnerQuery", error);
                return null;
            }
        }

        /// <summary>The owners the helper printed, as process id and name, each process once.</summary>
        public static List<KeyValuePair<int, string>> Parse(byte[] output)
        {
            List<KeyValuePair<int, string>> owners = new List<KeyValuePair<int, string>>();
            foreach (string line in Encoding.UTF8.GetString(output).Split('\n'))
            {
                string[] parts = line.Trim().Split(new[] { ' ' }, 2);
                int pid;
                if (!int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out pid)) continue;
                if (owners.Any(x => x.Key == pid)) continue;
                owners.Add(new KeyValuePair<int, string>(pid, parts.Length > 1 ? parts[1].Trim() : ""));
            }
            return owners;
        }
    }

    /// <summary>The "查询占用程序" answer: who holds a port, or why that could not be told.</summary>
    internal static class PortOwnershipResolver
    {
        public class Result
        {
            public string Port;
            public bool Completed;
            public bool PermissionDenied;
            public List<KeyValuePair<int, string>> Owners = new List<KeyValuePair<int, string>>();
        }

        /// <summary>
        /// Runs the owner query off the UI thread, this station included. PermissionDenied is
        /// set only when no owner was found and some processes could not be looked at, since the
        /// owner may be among those.
        /// </summary>
        public static Task<Result> QueryAsync(string port)
        {
            return Task.Run(delegate
            {
                Result result = new Result { Port = port };
                byte[] output = ComPortOwnerQuery.Run(port, true);
                if (output == null) return result;
                result.Completed = true;
                result.Owners = ComPortOwnerQuery.Parse(output);
                bool denied = Encoding.UTF8.GetString(output).Split('\n').Any(x => x.Trim() == "denied");
                result.PermissionDenied = denied && result.Owners.Count == 0;
                return result;
            });
        }

        public static string Format(Result result)
        {
            if (!result.Completed) return "无法完成 " + result.Port + " 的占用查询：查询程序未能运行。";
            if (result.Owners.Count == 0) return result.Port + " 当前没有被任何程序占用。";
            int self = Process.GetCurrentProcess().Id;
            return result.Port + " 当前被以下程序占用：" + Environment.NewLine + string.Join(Environment.NewLine,
                result.Owners.Select(x => x.Value + "（PID " + x.Key + "）" + (x.Key == self ? " · 本地面站" : "")));
        }
    }
}
