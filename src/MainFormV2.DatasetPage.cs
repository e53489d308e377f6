using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;
using System.IO.Compression;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

namespace WaterRocketGroundStation
{
 public partial class MainFormV2 : StationForm
 {

  // Determine if a CSV file contains only analysis metrics rather than raw
  // simulation or telemetry data. Metrics files are exported after PSO
  // optimization and have a header prefixed with '#' lines followed by a
  // table where the first two columns are "Axis/Data" and "Overshoot".
  // When loading datasets we skip these files so that derived
  // recommendations do not pollute the dataset statistics or scans.  The
  // decision is taken on the first non-empty, non-comment line.
  private bool IsAnalysisMetricsFile(string file)
  {
   try
   {
    // Only the first 8 lines are inspected.
    foreach(string line in File.ReadLines(file,Encoding.UTF8).Take(8))
    {
     // The BOM is removed so that a UTF-8 file's first header line can still match the prefixes
     // below.
     string trimmed=line.Trim().TrimStart('\uFEFF');
     // Skip leading comment lines (starting with '#').  When the
     // metrics file was exported, the first two lines are '#'
     // comments followed by the actual header and rows.  We need
     // to ignore these comment markers when searching for a
     // recognisable header.  Otherwise the first row will be
     // '# WaterRocket Analysis Metrics v11' and will not match
     // "轴/数据" or the PID synonyms.
     if(trimmed.StartsWith("# WaterRocket Analysis Metrics",StringComparison.OrdinalIgnoreCase))
      return true;
     // This must come after the metrics banner test; otherwise the banner line would be skipped as
     // an ordinary comment.
     if(trimmed.StartsWith("#"))
      continue;
     if(trimmed.Length==0)
      continue;
     // A header that contains all of Time, Roll, Pitch and Yaw columns
     // belongs to a simulation or telemetry dataset and is therefore
     // kept as raw data.
     string low=trimmed.ToLowerInvariant();
     bool hasTime=low.Split(new char[] { ',' }).Select(x=>x.Trim()).Contains("time");
     bool hasRoll=low.Split(new char[] { ',' }).Select(x=>x.Trim()).Contains("roll");
     bool hasPitch=low.Split(new char[] { ',' }).Select(x=>x.Trim()).Contains("pitch");
     bool hasYaw=low.Split(new char[] { ',' }).Select(x=>x.Trim()).Contains("yaw");
     bool isSimHeader=hasTime&&hasRoll&&hasPitch&&hasYaw;
     bool isMetricsHeader=trimmed.StartsWith("轴/数据",StringComparison.OrdinalIgnoreCase)
            ||(trimmed.Contains("超调量")&&low.Contains("rmse"));
     // The first non-empty, non-comment line within the first 8 decides. A file is skipped only
     // when that line is a metrics header and does not also carry all of time, roll, pitch and yaw
     // as columns.
     return !isSimHeader&&isMetricsHeader;
    }
   }
   catch {}
   // Files that cannot be read, or that have no header in their first 8 lines, are kept as raw
   // data. Their errors then show up when the table is loaded.
   return false;
  }

  private Panel DatasetPage()
  {
   // Page for loading multiple offline datasets and comparing their metrics
   Panel p=Page("多组数据对比");
   // A single container holding all elements
   Panel summary=new Panel { Dock=DockStyle.Fill,BackColor=bg };
   // Title label describing this page
   Label title=L("多文件与同组数据分析",15f,cyan);
   // Note about how dataset analysis works
   Label note=L("递归读取程序保存的 CSV 原始数据；同一 PID 文件名末尾的 N1、N2…视为同组重复试验。",11f,Color.White);
   Label folder=L("尚未选择数据文件夹",10f,Color.Silver);
   Label scanStatus=L("等待读取数据",9f,Color.Silver);
   DataGridView grid=CreateDatasetGrid(new string[] {
    "文件","组别","格式","样本数","时长(s)","Roll幅值","Pitch幅值","Yaw幅值","平均RMSE","累计IAE","累计ISE","飞行模式"
   });
   DataGridView groupGrid=CreateDatasetGrid(new string[] {
    "参数组","有效试验","格式","总样本","总时长(s)","Roll最大幅值","Pitch最大幅值","Yaw最大幅值","组内平均RMSE","RMSE标准差","平均IAE","平均ISE","飞行模式"
   });
   // New tab control: 逐文件分析 (all loaded files, both 自稳 and 制导) /
   // 同组汇总分析 (one row per parameter group).  Sorting by file name keeps
   // the original 自稳 or 制导 data easy to find.  The individual-file
   // grid has 12 columns including 文件 and 组别; the group grid has 13
   // columns including the extra RMSE标准差 column.
   TabControl datasetViews=new ThemedTabControl { Font=new Font("Microsoft YaHei UI",10.5f,FontStyle.Bold),DrawMode=TabDrawMode.OwnerDrawFixed,SizeMode=TabSizeMode.Fixed,ItemSize=new Size(220,42) };
   TabPage filePage=new TabPage("逐文件分析") { BackColor=panel };
   TabPage groupPage=new TabPage("同组汇总分析") { BackColor=panel };
   grid.Dock=groupGrid.Dock=DockStyle.Fill;
   filePage.Controls.Add(grid);groupPage.Controls.Add(groupGrid);
   datasetViews.TabPages.Add(filePage);datasetViews.TabPages.Add(groupPage);
   // The first tab uses a blue accent and the second a green one. When smoothUi is set, the
   // unified drawing replaces the local style.
   datasetViews.DrawItem+=delegate(object sender,DrawItemEventArgs e){
    Color accent=e.Index==0?Color.FromArgb(20,132,192):Color.FromArgb(31,158,111);
    if(smoothUi){DrawUnifiedTab(datasetViews,e,accent);return;}
    bool selected=(e.State&DrawItemState.Selected)!=0;
    Color fill=selected?ControlPaint.Light(accent,.16f):ControlPaint.Dark(accent,.08f);
    using(Brush b=new SolidBrush(fill))e.Graphics.FillRectangle(b,e.Bounds);
    using(Pen pen=new Pen(selected?Color.White:accent,selected?2:1))e.Graphics.DrawRectangle(pen,e.Bounds.X,e.Bounds.Y,e.Bounds.Width-1,e.Bounds.Height-1);
    using(StringFormat sf=new StringFormat { Alignment=StringAlignment.Center,LineAlignment=StringAlignment.Center })e.Graphics.DrawString(datasetViews.TabPages[e.Index].Text,datasetViews.Font,Brushes.White,e.Bounds,sf);
   };
   Button choose=B("上传数据文件夹",delegate{
    string selected=StationFolderPicker.Choose(this,"选择包含 CSV 原始数据的文件夹",datasetFolder);
    // Abort when the user cancels; otherwise store the chosen path.
    if(selected==null)return;
    datasetFolder=selected;
    folder.Text=datasetFolder;
    // Clear existing data before scanning
    grid.Rows.Clear();
    groupGrid.Rows.Clear();
    // Recursively search for CSV files only.
    string[] files=Directory.GetFiles(datasetFolder,"*.*",SearchOption.AllDirectories)
           .Where(x=>string.Equals(Path.GetExtension(x),".csv",StringComparison.OrdinalIgnoreCase))
           .OrderBy(x=>x,StringComparer.CurrentCultureIgnoreCase)
           .ToArray();
    List<DatasetFileAnalysis> analyses=new List<DatasetFileAnalysis>();
    // Track skipped files (metrics or derived outputs) so the user knows
    // what was ignored.
    List<string> errs=new List<string>(),skippedMetrics=new List<string>();
    foreach(string file in files)
    {
     // Skip files that only contain analysis metrics (with '#' preamble and
     // columns like "轴/数据" or "超调量").  This filters out metrics
     // CSVs from being interpreted as raw datasets.  They still remain on
     // disk but will not be considered during dataset scans.
     if(IsAnalysisMetricsFile(file))
     {
      skippedMetrics.Add(Path.GetFileName(file));
      continue;
     }
     try
     {
      // Load CSV raw data points
      List<Sample> data=LoadTable(file);
      // At least two samples are needed because the duration and per-file statistics take both the
      // first and the last sample.
      if(data.Count<2)throw new Exception("有效样本不足 2 个");
      // Detect dataset format.  A CSV recorded in 制导模式 (the new
      // guidance format carrying trajectory error and gimbal deflections)
      // is evaluated with the guidance-specific indices; anything else is a
      // 自稳模式 stabilization run and keeps the original per-axis indices.
      bool guided=IsGuidedMode(data);
      // Calculate mode-appropriate performance for roll/pitch/yaw
      Metric[] ms=Enumerable.Range(0,3).Select(axis=>guided?CalculateGuidedMetric(data,axis):Simulator.Calculate(data,axis,double.NaN)).ToArray();
      // Create dataset file analysis object
      DatasetFileAnalysis f=new DatasetFileAnalysis { FilePath=file,GroupKey=DatasetGroupKey(file),Data=data,Metrics=ms,Guided=guided,Duration=Math.Max(0.0,data.Last().T-data.First().T) };
      analyses.Add(f);
      // Add row data including group name, extension format and sample count
      grid.Rows.Add(new object[] { Path.GetFileName(file),f.GroupKey,Path.GetExtension(file).TrimStart('.').ToUpperInvariant(),data.Count,F(f.Duration),F(data.Max(x=>Math.Abs(x.Angle[0]))),F(data.Max(x=>Math.Abs(x.Angle[1]))),F(data.Max(x=>Math.Abs(x.Angle[2]))),F(ms.Average(x=>x.Rmse)),F(ms.Sum(x=>x.Iae)),F(ms.Sum(x=>x.Ise)),guided?"制导模式":"自稳模式" });
     }
     catch(Exception ex)
     {
      StationDiagnostics.RecordException("DatasetPage", ex);
      // Record the load error but continue; do not show a modal popup for
      // every file failure.  A single summary message will be displayed
      // after the scan completes.
      errs.Add(Path.GetFileName(file)+"："+ex.Message);
     }
    }
    // Group summary: cluster files by the final numeric suffix (N1, N2, ...)
    foreach(var g in analyses.GroupBy(x=>x.GroupKey).OrderBy(x=>x.Key,StringComparer.CurrentCultureIgnoreCase))
    {
     var items=g.ToList();
     // Each file counts once, as the mean of its three axis RMSEs, whatever its sample count.
     double meanRmse=items.Average(x=>x.Metrics.Average(m=>m.Rmse));
     // This is the population deviation, dividing by the file count rather than count minus one.
     // For example, per-file RMSEs of 1 and 3 give a mean of 2 and a deviation of 1. A single-file
     // group always shows 0.
     double stdRmse=Math.Sqrt(items.Average(x=>Math.Pow(x.Metrics.Average(m=>m.Rmse)-meanRmse,2)));
     string extensions=string.Join("+",items.Select(x=>Path.GetExtension(x.FilePath).TrimStart('.').ToUpperInvariant()).Distinct().OrderBy(x=>x).ToArray());
     // Mixed groups list both modes, in the order they first appear within the group.
     string formatLabel=string.Join("+",items.Select(x=>x.Guided?"制导":"自稳").Distinct().ToArray());
     groupGrid.Rows.Add(new object[] {
      g.Key,items.Count,extensions,items.Sum(x=>x.Data.Count),F(items.Sum(x=>x.Duration)),
      F(items.Max(x=>x.Data.Max(s=>Math.Abs(s.Angle[0])))),
      F(items.Max(x=>x.Data.Max(s=>Math.Abs(s.Angle[1])))),
      F(items.Max(x=>x.Data.Max(s=>Math.Abs(s.Angle[2])))),
      F(meanRmse),F(stdRmse),
      F(items.Average(x=>x.Metrics.Sum(m=>m.Iae))),
      F(items.Average(x=>x.Metrics.Sum(m=>m.Ise))),
      formatLabel
     });
    }
    scanStatus.Text="扫描 "+files.Length+" 个文件，有效原始数据 "+analyses.Count+" 个，形成 "+groupGrid.Rows.Count+" 个同组数据集；忽略派生指标 "+skippedMetrics.Count+" 个，异常 "+errs.Count+" 个。";
    scanStatus.ForeColor=analyses.Count>0?ThemePalette.SuccessDark:Color.OrangeRed;
    // Only the first 12 errors are listed so the message stays readable.
    if(analyses.Count==0)ShowLargeMessage("数据集分析","没有找到可分析的 CSV 原始数据。\r\n\r\n"+string.Join("\r\n",errs.Take(12).ToArray()));
    else if(errs.Count>0)
    {
     // Suggest the user to inspect skipped files.  We reuse the
     // scanStatus tag to store the list for the next double-click.
     scanStatus.Text+=" 双击此提示查看异常原因。";
    }
    // Store the load errors for review on double-click
    scanStatus.Tag=errs;
   });
   choose.Width=190;
   // Double-clicking the status label lists skipped files.  This
   // provides immediate feedback when certain CSVs could not be
   // parsed.
   scanStatus.DoubleClick+=delegate
   {
    // The Tag is null before the first scan, so the cast yields null and nothing is shown.
    List<string> skipped=scanStatus.Tag as List<string>;
    if(skipped!=null&&skipped.Count>0)
    {
     ShowLargeMessage("已跳过的文件",string.Join("\r\n",skipped));
    }
   };
   // Append panels
   summary.Controls.Add(title);summary.Controls.Add(note);summary.Controls.Add(folder);summary.Controls.Add(scanStatus);summary.Controls.Add(choose);
   summary.Controls.Add(datasetViews);
   p.Controls.Add(summary);
   MethodInvoker layout=delegate
   {
    const int pad=MultiTeeHeaderGapPixels,buttonWidth=190;
    // Layout never goes below 800x600; a smaller page is clipped rather than overlapped.
    int w=Math.Max(800,summary.ClientSize.Width),h=Math.Max(600,summary.ClientSize.Height);
    title.SetBounds(pad,14,w-pad*2,42);
    note.SetBounds(pad,60,w-pad*2-buttonWidth-14,36);
    choose.SetBounds(w-buttonWidth-20,55,buttonWidth,42);
    folder.SetBounds(pad,100,w-pad*2,28);
    scanStatus.SetBounds(pad,128,w-pad*2,28);
    // The grid takes the remaining height, with a minimum of 300. For example, h=700 gives
    // 700-178=522.
    datasetViews.SetBounds(pad,160,w-pad*2,Math.Max(300,h-178));
   };
   // Recompute layout when the summary container is resized.  Triggering a
   // single layout invocation avoids the problem of the tab bar floating
   // outside of its parent during early layout passes.  We also ensure
   // subsequent resize events adjust the positions accordingly.
   summary.Resize+=delegate{layout.Invoke();};
   // An initial pass positions the controls before the first Resize fires.
   layout();
   return p;
  }

  private Panel UnifiedAnalysisPage()
  {
   // Page containing both single dataset and multiple dataset analysis as nested tabs
   Panel p=Page("数据分析");
   // Single master tab control holding both analysis workflows.  We host the
   // original two page builders in nested tabs to avoid the double header row.
   TabControl tabs=new ThemedTabControl { Dock=DockStyle.Fill,Font=new Font("Microsoft YaHei UI",11.5f,FontStyle.Bold),ItemSize=new Size(220,46),SizeMode=TabSizeMode.Fixed,DrawMode=TabDrawMode.OwnerDrawFixed };
   TabPage singleTab=new TabPage("单组数据分析") { BackColor=bg };
   TabPage datasetTab=new TabPage("多组数据对比") { BackColor=bg };
   Panel singlePage=AnalysisPage();
   Panel datasetPage=DatasetPage();
   singlePage.Dock=DockStyle.Fill;
   datasetPage.Dock=DockStyle.Fill;
   singleTab.Controls.Add(singlePage);
   datasetTab.Controls.Add(datasetPage);
   tabs.TabPages.Add(singleTab);
   tabs.TabPages.Add(datasetTab);
   tabs.DrawItem+=delegate(object sender,DrawItemEventArgs e){
    DrawUnifiedTab(tabs,e,e.Index==0?Color.FromArgb(18,151,194):Color.FromArgb(31,158,111));
   };
   // Place the tabbed interface in the page
   p.Controls.Add(tabs);
   return p;
  }

  /// <summary>
  /// Appends text to a TextBox that may be driven by background streams.
  /// Direct cross-thread access is avoided while the handle is being torn down.
  /// </summary>
  private static void AppendPythonOutput(TextBox box,string text)
  {
   try
   {
    if(box==null||box.IsDisposed)return;
    // Output events arrive on stream threads, so the append is marshalled. IsDisposed is checked
    // again inside the delegate because the box may close between posting and running.
    if(box.IsHandleCreated)box.BeginInvoke((MethodInvoker)delegate{ if(!box.IsDisposed){box.AppendText(text);box.SelectionStart=box.TextLength;box.ScrollToCaret();} });
    else box.AppendText(text);
   }
   catch{}
  }

  private Process RunPythonAsync(string script,string arguments,TextBox box,Action<bool> onComplete,Action<string> onLine = null)
  {
   // Determine which Python executable to use.  When pythonPath has not been
   // explicitly configured we fall back to the generic "py" launcher so the
   // existing behaviour (PATH‑based lookup) is preserved.
   string exe=string.IsNullOrEmpty(pythonPath)?"py":pythonPath;
   try
   {
    // Only the script path is quoted, so paths with spaces work. Arguments pass through verbatim
    // and callers must quote them themselves.
    ProcessStartInfo startInfo=new ProcessStartInfo(exe,"\""+script+"\" "+arguments)
    {UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true,StandardOutputEncoding=Encoding.UTF8,StandardErrorEncoding=Encoding.UTF8};
    Process process=new Process { StartInfo=startInfo };
    // Empty lines are dropped, and only standard output reaches onLine; standard error goes to the
    // box alone.
    process.OutputDataReceived+=delegate(object s,DataReceivedEventArgs e){if(!string.IsNullOrEmpty(e.Data)){AppendPythonOutput(box,e.Data+"\r\n");if(onLine!=null)onLine(e.Data);}};
    process.ErrorDataReceived+=delegate(object s,DataReceivedEventArgs e){if(!string.IsNullOrEmpty(e.Data))AppendPythonOutput(box,e.Data+"\r\n");};
    // Both streams are read asynchronously, so neither pipe can fill and stall the child process.
    process.Start();process.BeginOutputReadLine();process.BeginErrorReadLine();
    // Waiting happens on a pool thread so the UI is never blocked. The callback is dropped if the
    // box is gone by exit time.
    ThreadPool.QueueUserWorkItem(delegate{
     try
     {
      // The parameterless WaitForExit also waits for the redirected streams to reach end of file.
      // Output appends are therefore posted to the UI before the completion callback.
      process.WaitForExit();
      // Report completion on the UI thread while the box is still alive.
      if(box!=null&&!box.IsDisposed&&box.IsHandleCreated)box.BeginInvoke((MethodInvoker)delegate{if(onComplete!=null)onComplete(process.ExitCode==0);});
     }
     catch{}
    });
    return process;
   }
   catch(Exception ex)
   {
    StationDiagnostics.RecordException("RunPythonAsync", ex);
    AppendPythonOutput(box,"Python 启动失败："+ex.Message+"\r\n");
    // On a start failure the callback runs synchronously on the caller's thread, unlike the normal
    // path, which posts it to the UI thread.
    if(onComplete!=null)onComplete(false);
    return null;
   }
  }

  private void FillPage(Panel page,Control child)
  {
   // Remove any existing docking because the page will explicitly manage size.
   child.Dock=DockStyle.None;
   page.Controls.Add(child);
   // Compute size from the content area only (no extra subtraction needed)
   MethodInvoker layout=delegate
   {
    float s=LayoutScale(page);
    // Math.Max(1, ...) keeps the child from getting a zero size, for example while the window is
    // minimized.
    child.SetBounds(0,0,Math.Max(1,(int)(page.ClientSize.Width/s)),Math.Max(1,(int)(page.ClientSize.Height/s)));
   };
   page.Resize+=delegate{layout();};
   layout();
  }

  private float LayoutScale(Control c)
  {
   // Layout is computed in true pixels.
   return 1f;
  }

  private int PageWidth(Panel p)
  {
   // Compute an initial width from the current client size or navigation.
   int baseW=Math.Max(640,ClientSize.Width-navigation.Width);
   // The fallback is used only while the page has no size yet, before its first layout.
   return Math.Max(640,p.ClientSize.Width>0?p.ClientSize.Width:baseW);
  }
  private int PageHeight(Panel p)
  {
   // Compute an initial height from the current client size or other panels.
   int baseH=Math.Max(480,ClientSize.Height-104);
   // The 104 pixels subtracted from the form height leave room for the elements above the page.
   return Math.Max(480,p.ClientSize.Height>0?p.ClientSize.Height:baseH);
  }

  private Panel Card(string caption,Label value)
  {
   Panel p=new Panel { BackColor=panel,Padding=new Padding(12),Margin=new Padding(5),Height=78,Width=210 };
   Label l=Caption(caption);
   l.Dock=DockStyle.Top;value.Dock=DockStyle.Fill;value.TextAlign=ContentAlignment.MiddleLeft;
   p.Controls.Add(value); // Fill control first
   p.Controls.Add(l);     // then caption so caption is drawn above the fill
   return p;
  }
 }
}
