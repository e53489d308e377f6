// Stand-in for SerialPort.DataReceived under Mono, whose SerialPort never raises that event: a
// small thread per open port that raises it, through Mono's own internal OnDataReceived, whenever
// bytes wait to be read or the port fails. On Windows the framework raises it itself and this does nothing.
using System;
using System.IO.Ports;
using System.Reflection;
using System.Threading;

namespace WaterRocketGroundStation
{
    internal static class SerialEventPump
    {
        private const BindingFlags Internal = BindingFlags.Instance | BindingFlags.NonPublic;

        /// <summary>
        /// Starts raising DataReceived for an open port until it is closed. A failure to read the
        /// port's state (the device went away) raises the event once more, so the handler meets the
        /// failure in its own read, then the pump stops.
        /// </summary>
        public static void Attach(SerialPort port)
        {
            if (Type.GetType("Mono.Runtime") == null) return;
            MethodInfo raise = typeof(SerialPort).GetMethod("OnDataReceived", Internal, null, new[] { typeof(SerialDataReceivedEventArgs) }, null);
            object args = Activator.CreateInstance(typeof(SerialDataReceivedEventArgs), Internal, null, new object[] { SerialData.Chars }, null);
            var thread = new Thread(() =>
            {
                while (port.IsOpen)
                {
                    int waiting;
                    try { waiting = port.BytesToRead; }
                    catch (Exception) { waiting = -1; }
                    if (waiting != 0)
                    {
                        try { raise.Invoke(port, new[] { args }); }
                        catch (Exception) { return; }
                        if (waiting < 0) return;
                    }
                    Thread.Sleep(5);
                }
            }) { IsBackground = true, Name = "SerialEventPump" };
            thread.Start();
        }
    }
}
