using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using WaterRocketGroundStation;
using Xunit;

/// <summary>
/// The 视频跟踪 page with the synthetic camera (stubs/SyntheticCamera.cs), driven through its own
/// buttons.
/// </summary>
public class CameraTests
{
    /// <summary>
    /// GetField returns null for a wrong name, so a renamed field fails here with a
    /// NullReferenceException.
    /// </summary>
    private static void Set(object owner, string name, object value)
    {
        owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(owner, value);
    }

    [Fact]
    public void ConnectedCameraRecordsWithTheLiveWaveAndTheCsvFindsItsVideoPair()
    {
        using (MainFormV2 form = MainWindowTests.OpenMainWindow())
        {
            string dataDir = MainWindowTests.Field<string>(form, "dataDir");
            string csv = Path.Combine(dataDir, "数据", "camera-pair-" + Guid.NewGuid().ToString("N") + ".csv");
            string video = null;
            try
            {
                Func<string, Button> navigation = page => MainWindowTests.Tree(form).OfType<Button>().First(b => (b.Tag as string) == page);
                Action<string> open = page =>
                {
                    navigation(page).PerformClick();
                    // A page counts as open only when it is current and navigationPreparing has
                    // cleared. After 4 s the wait gives up without failing.
                    MainWindowTests.Pump(4000, () => MainWindowTests.Field<string>(form, "currentPageName") == page && !MainWindowTests.Field<bool>(form, "navigationPreparing"));
                };
                open("视频跟踪");
                Panel cameraPage = MainWindowTests.Field<System.Collections.Generic.Dictionary<string, Panel>>(form, "pages")["视频跟踪"];
                MainWindowTests.Tree(cameraPage).OfType<Button>().Single(b => b.Text == "刷新摄像头").PerformClick();
                ComboBox devices = MainWindowTests.Field<ComboBox>(form, "cameraDeviceBox");
                Assert.Contains("合成测试摄像头", devices.Items.Cast<object>().Select(Convert.ToString));

                // Connecting shows a preview whose frames keep changing.
                MainWindowTests.Field<Button>(form, "cameraConnectButton").PerformClick();
                Control host = MainWindowTests.Field<Control>(form, "cameraPreviewHost");
                Func<PictureBox> preview = () => host.Controls.OfType<PictureBox>().FirstOrDefault(p => p.Image != null);
                MainWindowTests.Pump(3000, () => preview() != null);
                Image first = preview().Image;
                // This waits for a different Image instance, which shows the preview keeps
                // replacing its frames.
                MainWindowTests.Pump(3000, () => preview() != null && preview().Image != first);
                Assert.NotSame(first, preview().Image);

                // The wave-sync box starts the recording with live plotting. The CSV button
                // refuses without an open serial port (no board here) and then asks for a file,
                // so the test leaves the state its start leaves; the rows then come from the
                // serial receiver's own handler, and the button's stop registers the CSV.
                MainWindowTests.Field<CheckBox>(form, "cameraWaveSync").Checked = true;
                open("数据波形");
                Directory.CreateDirectory(Path.GetDirectoryName(csv));
                // The header is written before the writer is handed to the window, so rows
                // appended by the receiver follow it.
                var writer = new StreamWriter(csv, false, new UTF8Encoding(true));
                form.GetType().GetMethod("WriteRawDataHeader", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, new object[] { writer, true });
                Set(form, "csvWriter", writer); Set(form, "csvHz", 100d); Set(form, "csvRecordingFile", csv);
                Set(form, "csvStartTime", double.NaN); Set(form, "lastCsvSampleT", double.NegativeInfinity);
                double[] fieldTimes = MainWindowTests.Field<double[]>(form, "csvLastFieldTimes");
                // The array is modified in place because the window holds this same instance.
                for (int i = 0; i < fieldTimes.Length; i++) fieldTimes[i] = double.NegativeInfinity;
                Set(form, "csvRecording", true);
                // With wave sync checked, starting the live wave also starts the video recording.
                MainWindowTests.Field<Button>(form, "liveWaveButton").PerformClick();
                Assert.True(MainWindowTests.Field<bool>(form, "cameraRecording"));
                video = MainWindowTests.Field<string>(form, "cameraRecordingFile");

                TelemetryDataHub hub = MainWindowTests.Field<TelemetryDataHub>(form, "telemetryHub");
                // 40 samples 25 ms apart, about 1 s of data. Pumping between them lets the
                // receiver's handler run on the UI thread and write each row.
                for (int i = 0; i < 40; i++)
                {
                    var sample = new Sample { T = i * 0.025 };
                    sample.Angle[0] = i;
                    hub.Publish(sample, TelemetrySourceKind.RealSerial, "COM3");
                    MainWindowTests.Pump(25);
                }
                // Clicking while csvRecording is true stops the recording and registers the pair.
                MainWindowTests.Field<Button>(form, "csvRecordButton").PerformClick();
                MainWindowTests.Pump(3000, () => !MainWindowTests.Field<bool>(form, "csvRecording") && MainWindowTests.Field<StreamWriter>(form, "csvWriter") == null);
                MainWindowTests.Field<Button>(form, "liveWaveButton").PerformClick();
                Assert.False(MainWindowTests.Field<bool>(form, "cameraRecording"));

                StationRecordingPairs pairs = MainWindowTests.Field<StationRecordingPairs>(form, "recordingPairs");
                // The pair manifest is written in the background, so reading it before
                // PendingWrite completes could find nothing.
                MainWindowTests.Pump(5000, () => pairs.PendingWrite.IsCompleted);
                Assert.True(pairs.PendingWrite.IsCompleted);
                RecordingPairManifest manifest = StationRecordingPairs.Read(csv);
                Assert.NotNull(manifest);
                RecordingPairManifest.Video paired = Assert.Single(manifest.Videos);
                Assert.Equal(Path.GetFullPath(video), Path.GetFullPath(StationRecordingPairs.ResolveVideo(csv, paired)));
                // The CSV began after the video, within the moment the test ran.
                Assert.InRange(paired.OffsetSeconds, 0, 5);
                byte[] avi = File.ReadAllBytes(video);
                Assert.Equal("RIFF", Encoding.ASCII.GetString(avi, 0, 4));
                Assert.Equal("AVI ", Encoding.ASCII.GetString(avi, 8, 4));
                Assert.True(BitConverter.ToInt32(avi, 48) > 0, "the AVI holds no frames");

                // Disconnecting ends the preview and frees the device.
                open("视频跟踪");
                MainWindowTests.Field<Button>(form, "cameraConnectButton").PerformClick();
                // A second click on the connect button disconnects.
                Assert.Null(MainWindowTests.Field<object>(form, "cameraDirectShowSession"));
                Assert.Empty(host.Controls.OfType<PictureBox>());
                form.Close();
                MainWindowTests.Pump(300);
            }
            finally
            {
                // The .pair.json sidecar is removed as well. Video stays null if the test failed
                // before recording started.
                foreach (string file in new[] { csv, csv + ".pair.json", video })
                    if (file != null && File.Exists(file)) File.Delete(file);
            }
        }
    }
}
