using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;

namespace WaterRocketGroundStation
{
    /// <summary>
    /// Tells from byte and frame arrival times whether the open port is sending telemetry. The
    /// serial thread adds, the UI thread reads, so every member takes the lock.
    /// </summary>
    public class SerialSignalMonitor
    {
        /// <summary>Bytes or frames older than this no longer count as current.</summary>
        private const long WindowMs = 2000;

        private readonly object gate = new object();
        private long totalBytes;
        private long telemetryFrames;
        private long lastByteMs = -1;
        private long lastFrameMs = -1;

        public void AddBytes(int count, long nowMs)
        {
            lock (gate)
            {
                totalBytes += count;
                lastByteMs = nowMs;
            }
        }

        public void AddFrame(long nowMs)
        {
            lock (gate)
            {
                telemetryFrames++;
                lastFrameMs = nowMs;
            }
        }

        /// <summary>
        /// One of four states: "等待回传" (no byte yet), "遥测正常" (a valid frame in the last 2 s),
        /// "有数据 · 无有效遥测" (bytes in the last 2 s but no valid frame) and "回传已停止" (bytes
        /// before, none in the last 2 s). The caller compares these strings exactly.
        /// </summary>
        public string State(long nowMs, out long bytes, out long frames)
        {
            lock (gate)
            {
                bytes = totalBytes;
                frames = telemetryFrames;
                if (totalBytes == 0) return "等待回传";
                if (lastFrameMs >= 0 && nowMs - lastFrameMs <= WindowMs) return "遥测正常";
                if (nowMs - lastByteMs <= WindowMs) return "有数据 · 无有效遥测";
                return "回传已停止";
            }
        }

        /// <summary>Walks one monitor through every state and checks the counts.</summary>
        public static bool SelfTest()
        {
            SerialSignalMonitor monitor = new SerialSignalMonitor();
            long bytes, frames;
            bool ok = monitor.State(0, out bytes, out frames) == "等待回传" && bytes == 0 && frames == 0;
            monitor.AddBytes(40, 100);
            ok = ok && monitor.State(500, out bytes, out frames) == "有数据 · 无有效遥测" && bytes == 40;
            monitor.AddBytes(20, 600);
            monitor.AddFrame(600);
            ok = ok && monitor.State(1000, out bytes, out frames) == "遥测正常" && bytes == 60 && frames == 1;
            // Bytes keep coming but the last frame is over 2 s old.
            monitor.AddBytes(5, 3000);
            ok = ok && monitor.State(3100, out bytes, out frames) == "有数据 · 无有效遥测";
            ok = ok && monitor.State(5200, out bytes, out frames) == "回传已停止" && bytes == 65 && frames == 1;
            return ok;
        }
    }

}
