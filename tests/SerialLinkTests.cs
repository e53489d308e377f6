/*
 * Tests serial and recording helpers with no hardware and no window: QuickComProbe's port order,
 * SerialSignalMonitor's state text over time, StationAtomicFile's all-or-nothing writes,
 * RecordedUserNames in a recording header, and TelemetryDataHub's ordered delivery. The file tests
 * work in temporary paths and remove them in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using WaterRocketGroundStation;
using Xunit;

public class SerialLinkTests
{
    [Fact]
    public void QuickScanTriesTypedThenSavedThenByNumberAndSkipsTheOpenPort()
    {
        // COM7 is typed, COM5 saved and COM3 open. COM7 comes first, then saved COM5 matches
        // "com5" regardless of case and keeps that first spelling, while the later "COM5" is
        // dropped. COM3 is skipped, and COM2 precedes COM10 because ports are ordered by number,
        // not by text.
        string[] order = QuickComProbe.OrderPorts(new[] { "COM10", "COM2", "com5", "COM7", "COM3", "COM5" }, "COM7", "COM5", "COM3");
        Assert.Equal(new[] { "COM7", "com5", "COM2", "COM10" }, order);
    }

    [Fact]
    public void SignalStateFollowsBytesAndFramesOverTwoSeconds()
    {
        SerialSignalMonitor monitor = new SerialSignalMonitor();
        long bytes, frames;
        // Times are in milliseconds. Bytes at 1000 give data without telemetry at 1500. The frame
        // at 1600 is still normal at 3500, 1900 later, and counts as stopped at 3700, 2100 later.
        // The counters are running totals.
        Assert.Equal("等待回传", monitor.State(0, out bytes, out frames));
        monitor.AddBytes(12, 1000);
        Assert.Equal("有数据 · 无有效遥测", monitor.State(1500, out bytes, out frames));
        monitor.AddFrame(1600);
        Assert.Equal("遥测正常", monitor.State(3500, out bytes, out frames));
        Assert.Equal("回传已停止", monitor.State(3700, out bytes, out frames));
        Assert.Equal(12, bytes);
        Assert.Equal(1, frames);
    }

    [Fact]
    public void FailedAtomicWriteKeepsTheOldFileAndLeavesNoTemporary()
    {
        string directory = Path.Combine(Path.GetTempPath(), "wrgs-atomic-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        try
        {
            string path = Path.Combine(directory, "old.tee");
            File.WriteAllText(path, "original");
            // The writer's IOException escapes Write, the file keeps "original" and no .wrgs-*
            // temporary remains. After a successful write the directory holds only the target.
            Assert.Throws<IOException>(() => StationAtomicFile.Write(path, writer => { writer.WriteLine("partial"); throw new IOException("fail"); }));
            Assert.Equal("original", File.ReadAllText(path));
            Assert.Empty(Directory.GetFiles(directory, ".wrgs-*"));
            StationAtomicFile.Write(path, writer => writer.Write("complete"));
            Assert.Equal("complete", File.ReadAllText(path));
            Assert.Single(Directory.GetFiles(directory));
        }
        finally { Directory.Delete(directory, true); }
    }

    [Fact]
    public void RecordedUserNamesKeepDelimitersAndAreNullWithoutTheLine()
    {
        string path = Path.GetTempFileName();
        try
        {
            using (StreamWriter writer = new StreamWriter(path, false, Encoding.UTF8))
            {
                writer.WriteLine("# WATERPOCKET WRW 1");
                RecordedUserNames.Write(writer, new[] { "温度,压力 | μ", "", "第三" });
                writer.WriteLine("time,roll,pitch,yaw");
            }
            Assert.Equal(new[] { "温度,压力 | μ", "", "第三" }, RecordedUserNames.Read(path));
            // A USER_NAMES line that follows the column row, with nothing after the equals sign,
            // reads as null.
            File.WriteAllText(path, "time,roll,pitch,yaw\n# USER_NAMES=\n");
            Assert.Null(RecordedUserNames.Read(path));
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void HubDeliversInOrderAndNothingAfterDispose()
    {
        TelemetryDataHub hub = new TelemetryDataHub();
        List<double> seen = new List<double>();
        hub.SamplePublished += (sender, e) => seen.Add(e.Sample.T);
        hub.PublishRange(new[] { new Sample { T = 1 }, new Sample { T = 2 } }, TelemetrySourceKind.ReplayFile, "a.wrw");
        hub.Publish(new Sample { T = 3 }, TelemetrySourceKind.LiveSerial, "COM3");
        // DisposeAsync returns an already completed task. Samples 1, 2 and 3 have arrived in
        // order, and sample 4, published after it, never reaches the handler.
        Assert.True(hub.DisposeAsync().IsCompleted);
        hub.Publish(new Sample { T = 4 }, TelemetrySourceKind.LiveSerial, "COM3");
        Assert.Equal(new double[] { 1, 2, 3 }, seen);
    }
}
