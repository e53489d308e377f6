/*
 * Loads two embedded images, a dark one and a light one, on a background task the first time
 * Prepare is called. Failed and Ready report that task's state, and Get blocks on its result.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace WaterRocketGroundStation {
 static class StationMonitorSprites {
  internal const int FrameCount = 96, Columns = 12;
  static Task<Bitmap[]> preparation;
  internal static bool Failed { get { return preparation != null && preparation.IsFaulted; } }
  internal static bool Ready { get { return preparation != null && preparation.Status == TaskStatus.RanToCompletion; } }
  internal static void Prepare() {
   // Repeat calls reuse the first task.
   if (preparation != null) return;
   preparation = Task.Run(delegate {
    Bitmap[] result = new Bitmap[2];
    try {
     for (int i = 0; i < 2; i++) using (Stream stream = typeof(StationMonitorSprites).Assembly.GetManifestResourceStream("WRGS.MonitorMotion." + (i == 0 ? "dark" : "light")))
      using (Bitmap original = new Bitmap(stream)) result[i] = original.Clone(new Rectangle(0, 0, original.Width, original.Height), PixelFormat.Format32bppPArgb);
     return result;
    } catch (Exception ex) { foreach (Bitmap item in result) if (item != null) item.Dispose(); StationDiagnostics.RecordException("监测/动效资源", ex); throw; }
   });
  }
  /// <summary>
  /// Prepare must run first. The call blocks until loading finishes and throws if loading faulted.
  /// </summary>
  internal static Bitmap Get(bool light) { return preparation.Result[light ? 1 : 0]; }
 }
}
