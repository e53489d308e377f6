/*
 * Runs a user-chosen MATLAB or GNU Octave .m program to produce simulation samples, replays
 * samples against a wall clock onto the simulation chart and 3D model, and saves, loads and
 * exports simulation data, chart images and the GPS track. Playback state is shared through the
 * simulation list, simulationIndex (the next sample to show), simulationPlaybackClock and
 * simulationPlaybackBaseTime, while simulationTimer drives SimulationPlayback.
 * RestartSimulationPlaybackClock has to run before the timer starts, so that the clock's zero
 * lines up with the current index. The last methods build the toggle buttons for the
 * wheel-selection and animation preferences.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Resources;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using System.Web.Script.Serialization;

namespace WaterRocketGroundStation
{
    public partial class MainFormV2 : StationForm
    {
        /// <summary>
        /// Writes a temporary wrapper script that fills a wrgs struct from the form's inputs, calls
        /// the user's file, and makes sure a time,roll,pitch,yaw CSV exists. It then runs the
        /// interpreter on that wrapper and parses the CSV with LoadTable. Every failure is raised
        /// as an exception whose message is meant for the user.
        /// </summary>
        List<Sample> RunMatlabSimulation()
        {
            if (string.IsNullOrWhiteSpace(customScriptPath) || !File.Exists(customScriptPath)) throw new Exception("请选择有效的 .m 计算文件");
            String executable = ResolveMatlabExecutable();
            if (String.IsNullOrEmpty(executable)) throw new Exception("未找到 MATLAB 或 GNU Octave。请在“程序设置 → MATLAB 计算环境”选择 matlab.exe、octave-cli.exe 或 octave.exe。");
            String csv = Path.Combine(Path.GetTempPath(), "water_rocket_matlab_" + Guid.NewGuid().ToString("N") + ".csv");
            String wrapper = Path.Combine(Path.GetTempPath(), "wrgs_matlab_wrapper_" + Guid.NewGuid().ToString("N") + ".m");
            // feval calls the function by its file name, so its folder is put on the path by the
            // addpath line below.
            String functionName = Path.GetFileNameWithoutExtension(customScriptPath);
            // MATLAB strings are single-quoted and a quote inside one is written twice, so a
            // folder such as C:\it's becomes C:\it''s.
            String directory = Path.GetDirectoryName(customScriptPath).Replace("'", "''");
            String escapedCsv = csv.Replace("'", "''");
            String escapedScript = customScriptPath.Replace("'", "''");
            // Gains are laid out axis by axis: [kp0 ki0 kd0 kp1 ki1 kd1 kp2 ki2 kd2].
            double[] gains = new double[9]; for (int i = 0; i < 3; i++) { gains[i*3]=(double)kp[i].Value; gains[i*3+1]=(double)ki[i].Value; gains[i*3+2]=(double)kd[i].Value; }
            // The first line that is neither blank nor a % comment decides whether the file is a
            // function or a script.
            string first = File.ReadLines(customScriptPath).Select(x=>x.Trim()).FirstOrDefault(x=>x.Length>0 && !x.StartsWith("%")) ?? "";
            bool fileIsFunction = first.StartsWith("function", StringComparison.OrdinalIgnoreCase);
            StringBuilder sb=new StringBuilder();
            sb.AppendLine("addpath('"+directory+"');");
            sb.AppendLine("wrgs.output_csv='"+escapedCsv+"';");
            // G17 with the invariant culture keeps full double precision and always uses '.' as
            // the decimal point, whatever the Windows locale.
            sb.AppendLine("wrgs.duration="+((double)duration.Value).ToString("G17",CultureInfo.InvariantCulture)+";");
            // JoinArgs separates with commas, which are swapped for spaces to form a row vector,
            // e.g. [0 5 90].
            sb.AppendLine("wrgs.initial=["+JoinArgs(new double[]{(double)r0.Value,(double)p0.Value,(double)y0.Value}).Replace(',',' ')+"];");
            sb.AppendLine("wrgs.setpoint=["+JoinArgs(desiredAngle.Select(x=>(double)x.Value).ToArray()).Replace(',',' ')+"];");
            sb.AppendLine("wrgs.gains=["+JoinArgs(gains).Replace(',',' ')+"];");
            sb.AppendLine("wrgs_result=[];");
            // A function is called first as f(wrgs) and its return value is kept. If that throws,
            // the older form f(outputCsv,duration) is tried, and if that fails too, the first
            // error is rethrown so the message refers to the primary signature.
            if(fileIsFunction)
                sb.AppendLine("try, wrgs_result=feval('"+functionName+"',wrgs); catch first_error, try, feval('"+functionName+"',wrgs.output_csv,wrgs.duration); catch, rethrow(first_error); end, end");
            else sb.AppendLine("run('"+escapedScript+"');");
            // The result is only converted when the program did not write the CSV itself and did
            // leave something in wrgs_result.
            sb.AppendLine("if ~exist(wrgs.output_csv,'file') && ~isempty(wrgs_result)");
            // A numeric result needs at least 4 columns, and only columns 1 to 4 are written under
            // a time,roll,pitch,yaw header. The header is written with fprintf first, then
            // dlmwrite appends the data rows. Octave has no table type (no istable), hence the
            // exist('istable') guard.
            sb.AppendLine(" if exist('istable') && istable(wrgs_result), writetable(wrgs_result,wrgs.output_csv); elseif isnumeric(wrgs_result) && size(wrgs_result,2)>=4, fid=fopen(wrgs.output_csv,'w'); fprintf(fid,'time,roll,pitch,yaw\\n'); fclose(fid); dlmwrite(wrgs.output_csv,wrgs_result(:,1:4),'-append','delimiter',',','precision','%.12g'); else, error('wrgs_result must be a table or numeric matrix with time,roll,pitch,yaw columns'); end");
            sb.AppendLine("end");
            // Raising an error here makes the interpreter exit with a nonzero code, which the
            // process check below turns into an exception.
            sb.AppendLine("if ~exist(wrgs.output_csv,'file'), error('The .m program did not create output CSV or wrgs_result'); end");
            // The wrapper is written as UTF-8 without a byte-order mark.
            File.WriteAllText(wrapper,sb.ToString(),new UTF8Encoding(false));
            // The interpreter type is judged only by the executable's name, so both octave.exe and
            // octave-cli.exe count as Octave.
            bool isOctave = Path.GetFileName(executable).StartsWith("octave",StringComparison.OrdinalIgnoreCase);
            // Octave runs the script file passed as an argument, while MATLAB's -batch takes a
            // statement, so the path is wrapped in run('...') with its quotes doubled.
            string args = isOctave ? "--quiet --no-gui \""+wrapper+"\"" : "-batch \"run('"+wrapper.Replace("'","''")+"')\"";
            // The working directory is the .m file's folder, so relative paths inside the user's
            // program resolve there.
            var info=new ProcessStartInfo(executable,args){UseShellExecute=false,CreateNoWindow=true,RedirectStandardError=true,RedirectStandardOutput=true,WorkingDirectory=Path.GetDirectoryName(customScriptPath)};
            using(var process=Process.Start(info)){
                // Both streams are drained while the program runs, so neither pipe can fill and
                // stall it, and the 120 s timeout holds however much it prints.
                var output=process.StandardOutput.ReadToEndAsync(); var error=process.StandardError.ReadToEndAsync();
                // A failing Kill is ignored, since the process may already have exited, and the
                // timeout is reported either way.
                if(!process.WaitForExit(120000)){try{process.Kill();}catch{}throw new Exception("MATLAB/Octave 计算超过 120 秒");}
                // The message puts stderr before stdout, so the interpreter's error text comes
                // first.
                if(process.ExitCode!=0) throw new Exception((error.Result+Environment.NewLine+output.Result).Trim());
            }
            // Reached when the interpreter exited with code 0 but no CSV appeared.
            if(!File.Exists(csv)) throw new Exception(".m 程序没有生成 CSV。函数可接收 wrgs 结构并返回 table/数值矩阵，脚本可设置 wrgs_result；也兼容 函数(outputCsv,duration)。");
            return LoadTable(csv);
        }
        /// <summary>
        /// Lookup order: the configured matlabPath, then each PATH folder in turn (checking
        /// matlab.exe, octave-cli.exe, then octave.exe in each), then a recursive search under
        /// Program Files\MATLAB and Program Files\GNU Octave. Returns null when nothing is found.
        /// </summary>
        String ResolveMatlabExecutable()
        {
            if(!String.IsNullOrWhiteSpace(matlabPath) && File.Exists(matlabPath)) return matlabPath;
            // PATH is split on ';'. An empty entry combines to a bare file name, which File.Exists
            // checks relative to the current directory.
            foreach(var folder in (Environment.GetEnvironmentVariable("PATH")??"").Split(';'))
                foreach(var file in new[]{"matlab.exe","octave-cli.exe","octave.exe"}){
                    // Path.Combine throws on characters that are invalid in a path, so a malformed
                    // PATH entry is skipped rather than ending the search.
                    try{var p=Path.Combine(folder.Trim(),file); if(File.Exists(p)) return p;}catch{}
                }
            foreach(var root in new[]{ Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"MATLAB"),
                               Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"GNU Octave")}){
                if(!Directory.Exists(root)) continue;
                foreach(var file in new[]{"matlab.exe","octave-cli.exe","octave.exe"}){
                    // Among several installs, the full path that sorts last wins, which is the one
                    // whose version folder name sorts highest.
                    var p=Directory.GetFiles(root,file,SearchOption.AllDirectories).OrderByDescending(x=>x).FirstOrDefault();
                    if(p!=null) return p;
                }
            }
            return null;
        }
        /// <summary>
        /// Comma-separated, invariant-culture G17 values, e.g. {1.5,2} gives "1.5,2".
        /// </summary>
        String JoinArgs(double[] values){return String.Join(",",values.Select(x=>x.ToString("G17",CultureInfo.InvariantCulture)));}

        void RestartSimulationPlaybackClock()
        {
            // The base is the time of the last sample already shown (index-1), or the first
            // sample's time when none is shown yet, or 0 for an empty list. Playback time is then
            // base + elapsed × rate.
            simulationPlaybackBaseTime = simulationIndex > 0 && simulationIndex <= simulation.Count ? simulation[simulationIndex - 1].T : simulation.Count > 0 ? simulation[0].T : 0;
            simulationPlaybackClock.Restart();
        }
        /// <summary>
        /// Timer tick: every sample whose time the scaled clock has passed is consumed in one go,
        /// so playback speed follows wall time and not the tick rate.
        /// </summary>
        void SimulationPlayback(object sender,EventArgs e)
        {
            // Handles a tick that arrives when everything has already been played, e.g. after a
            // seek to the end.
            if(simulationIndex>=simulation.Count)
            {
                simulationTimer.Stop();
                simulationPlaybackClock.Stop();
                if(simulationType.SelectedIndex==1 && simulation.Count>0)
                {
                    Sample last=simulation[simulation.Count-1];
                    // Targeting mode (type index 1) reports the straight-line miss distance, e.g.
                    // last position (3,4,0) with target (0,0,0) gives 5.00 m.
                    double miss=Math.Sqrt(Enumerable.Range(0,3).Sum(i=>Math.Pow(last.Position[i]-(double)targetPosition[i].Value,2)));
                    simLamp.Text="● 完成 · 距目标 "+miss.ToString("0.00")+" m";
                }
                else simLamp.Text="● 仿真完成";
                simLamp.ForeColor=Color.Lime;return;
            }
            // Example: base 2.0 s, 1.5 s elapsed, rate 2 gives target 5.0 s, so all samples up to
            // T=5.0 are drawn in this tick.
            double target=simulationPlaybackBaseTime+simulationPlaybackClock.Elapsed.TotalSeconds*(double)simulationRate.Value;
            // Thins each series to about 700 points, e.g. 2100 samples give stride 3 and 500
            // samples give stride 1. Seeking uses the same formula, so both pick the same indices.
            int stride=Math.Max(1,(int)Math.Ceiling(simulation.Count/700.0));
            Sample latest=null;
            while(simulationIndex<simulation.Count && simulation[simulationIndex].T<=target)
            {
                Sample s=simulation[simulationIndex];
                // The final sample is always plotted so the curves reach the end of the run.
                if(simulationIndex%stride==0 || simulationIndex==simulation.Count-1)
                {
                    for(int i=0;i<3;i++)
                    {
                        // Series 0–2 are angles, 3–5 acceleration, 6–8 velocity and 9–11 position.
                        // NaN values are skipped rather than plotted.
                        if(!Double.IsNaN(s.Angle[i])) simChart.Series[i].Points.AddXY(s.T,s.Angle[i]);
                        if(!Double.IsNaN(s.Acceleration[i])) simChart.Series[3+i].Points.AddXY(s.T,s.Acceleration[i]);
                        if(!Double.IsNaN(s.Velocity[i])) simChart.Series[6+i].Points.AddXY(s.T,s.Velocity[i]);
                        if(!Double.IsNaN(s.Position[i])) simChart.Series[9+i].Points.AddXY(s.T,s.Position[i]);
                    }
                }
                latest=s;simulationIndex++;
            }
            // Only the newest sample of the tick moves the model, so the trail gains at most one
            // point per tick.
            if(latest!=null)
            {
                simModel.Roll=latest.Angle[0];simModel.Pitch=latest.Angle[1];simModel.Yaw=latest.Angle[2];
                simModel.MoveX=latest.Position[0];simModel.MoveY=latest.Position[1];simModel.MoveZ=latest.Position[2];simModel.TrackPosition(latest.Position[0],latest.Position[1],latest.Position[2]);simModel.Invalidate();
            }
            // The progress bar runs from 0 to 1000, using integer math, e.g. index 350 of 1400
            // gives 250.
            if(simulation.Count>0)simProgress.Value=Math.Max(0,Math.Min(1000,simulationIndex*1000/simulation.Count));
            // Checked again here so completion shows in the same tick that consumes the last
            // sample.
            if(simulationIndex>=simulation.Count)
            {
                simulationTimer.Stop();simulationPlaybackClock.Stop();
                if(simulationType.SelectedIndex==1 && simulation.Count>0)
                {
                    Sample s=simulation[simulation.Count-1];
                    double miss=Math.Sqrt(Enumerable.Range(0,3).Sum(i=>Math.Pow(s.Position[i]-(double)targetPosition[i].Value,2)));
                    simLamp.Text="● 完成 · 距目标 "+miss.ToString("0.00")+" m";
                }
                else simLamp.Text="● 仿真完成";
                simLamp.ForeColor=Color.Lime;
            }
        }
        /// <summary>
        /// Stops playback and jumps to the slider's position, rebuilding the charts and the model
        /// trail from the start up to that point.
        /// </summary>
        void SeekSimulation()
        {
            if(simulation.Count==0) return;
            simulationTimer.Stop();simulationPlaybackClock.Stop();
            // Maps slider units to an index, e.g. 500 of 1000 with 1400 samples gives 700, clamped
            // to the last sample.
            simulationIndex=Math.Min(simulation.Count-1,simProgress.Value*simulation.Count/1000);
            ClearChart(simChart);
            int stride=Math.Max(1,(int)Math.Ceiling(simulation.Count/700.0));
            for(int i=0;i<=simulationIndex;i+=stride)
                for(int j=0;j<3;j++)
                {
                    simChart.Series[j].Points.AddXY(simulation[i].T,simulation[i].Angle[j]);
                    simChart.Series[3+j].Points.AddXY(simulation[i].T,simulation[i].Acceleration[j]);
                    simChart.Series[6+j].Points.AddXY(simulation[i].T,simulation[i].Velocity[j]);
                    simChart.Series[9+j].Points.AddXY(simulation[i].T,simulation[i].Position[j]);
                }
            Sample s=simulation[simulationIndex];
            simModel.Roll=s.Angle[0];simModel.Pitch=s.Angle[1];simModel.Yaw=s.Angle[2];
            simModel.MoveX=s.Position[0];simModel.MoveY=s.Position[1];simModel.MoveZ=s.Position[2];simModel.ClearPositionTrail();
            // The trail is rebuilt from the same strided samples that are plotted.
            for(int i=0;i<=simulationIndex;i+=stride)simModel.TrackPosition(simulation[i].Position[0],simulation[i].Position[1],simulation[i].Position[2]);
            simModel.Invalidate();
            simLamp.Text="● 已定位 "+s.T.ToString("F2")+" s";
            simLamp.ForeColor=Color.DeepSkyBlue;
        }

        void SaveSimulationCsv(object sender,EventArgs e)
        {
            try
            {
                if(simulation.Count==0){StationMessageBox.Show("请先运行仿真。",Text);return;}
                string file=ChooseOutputFile(Path.Combine(simulationDir,"数据"),".csv","仿真数据","CSV 仿真数据");
                if(String.IsNullOrEmpty(file))return;
                // The CSV holds the raw-data header (flag false) and one TeeLine per sample.
                // StationAtomicFile.Write receives the target path together with a writer
                // callback.
                StationAtomicFile.Write(file,w=>{WriteRawDataHeader(w,false);foreach(var s in simulation)w.WriteLine(TeeLine(s));});
                ShowSuccessNotice("仿真数据已保存：\n"+file);
            }catch(Exception ex){ExportFailure(ex);}
        }
        void SaveSimulationTee(object sender,EventArgs e)
        {
            try
            {
                if(simulation.Count==0){StationMessageBox.Show("请先运行仿真。",Text);return;}
                string file=ChooseOutputFile(Path.Combine(simulationDir,"波形"),".wrw","仿真波形","WRW 仿真波形");
                if(String.IsNullOrEmpty(file))return;
                // WRW differs from CSV by its marker first line and by passing true to the header
                // writer.
                StationAtomicFile.Write(file,w=>{w.WriteLine("# WATERPOCKET WRW 1");WriteRawDataHeader(w,true);foreach(var s in simulation)w.WriteLine(TeeLine(s));});
                ShowSuccessNotice("仿真 WRW 已保存：\n"+file);
            }catch(Exception ex){ExportFailure(ex);}
        }
        void LoadSimulationFile(object sender,EventArgs e)
        {
            OpenFileDialog dlg=new OpenFileDialog
            {
                Filter="仿真数据|*.csv;*.wrw;*.tee|CSV|*.csv|WRW 波形|*.wrw|旧 TEE|*.tee",
                InitialDirectory=simulationDir
            };
            if(dlg.ShowDialog()!=DialogResult.OK)return;
            try
            {
                // The current simulation is replaced only after LoadTable succeeds, so an
                // unreadable file leaves it untouched.
                var loaded=LoadTable(dlg.FileName);
                simulation.Clear();simulation.AddRange(loaded);
                ClearChart(simChart);simulationIndex=0;simProgress.Value=0;
                // The duration becomes the last sample's time rounded up and clamped to the
                // control's range, e.g. 12.3 s gives 13. An empty table makes Last() throw, and
                // the catch below reports that.
                duration.Value=Math.Max(duration.Minimum,Math.Min(duration.Maximum,(decimal)Math.Ceiling(simulation.Last().T)));
                // Removes strip lines left on the position axis before the new data is scaled.
                simChart.ChartAreas["position"].AxisY.StripLines.Clear();
                ApplySimulationAxes(false);
                simLamp.Text="● 播放已读取文件";RestartSimulationPlaybackClock();simulationTimer.Start();
            }catch(Exception ex){StationDiagnostics.RecordException("LoadSimulationFile",ex);StationMessageBox.Show("读取仿真文件失败："+ex.Message,Text);}
        }

        /// <summary>
        /// Times are shifted so the earliest sample sits at 0, and the x-axis spans at least 1 s,
        /// e.g. samples from 100.0 to 100.4 give an axis of 0 to 1.
        /// </summary>
        void PlotSimple(Chart c,List<Sample> data)
        {
            ClearChart(c);
            double origin=data.Count==0?0:data.Min(x=>x.T);
            foreach(var s in data)
            {
                for(int i=0;i<3;i++)
                {
                    var localTime=Math.Max(0,s.T-origin);
                    if(!Double.IsNaN(s.Angle[i]))c.Series[i].Points.AddXY(localTime,s.Angle[i]);
                    // Acceleration is only drawn on charts that have at least six series.
                    if(c.Series.Count>=6&&!Double.IsNaN(s.Acceleration[i]))c.Series[3+i].Points.AddXY(localTime,s.Acceleration[i]);
                }
            }
            double localDuration=data.Count==0?1:Math.Max(1,data.Max(x=>x.T)-origin);
            foreach(ChartArea area in c.ChartAreas) {area.AxisX.Minimum=0;area.AxisX.Maximum=localDuration;area.AxisX.IsMarginVisible=false;}
            UpdateAnalysisChartMode();
        }

        void SaveChart(Chart c,string prefix)
        {
            try
            {
                // The prefix "analysis" picks the analysis-image title, and any other prefix picks
                // the waveform title.
                String file=ChooseOutputFile(dataDir,".png",prefix=="analysis"?"分析图像":"波形图像","PNG 图像");
                if(String.IsNullOrEmpty(file))return;
                // WriteTo hands the chart a temporary path to save the image into.
                StationAtomicFile.WriteTo(file,temporary=>c.SaveImage(temporary,ChartImageFormat.Png));
                SetExportFeedback("图像已完整保存："+Path.GetFileName(file),false);
                ShowSuccessNotice("图像已保存：\n"+file);
            }catch(Exception ex){ExportFailure(ex);}
        }

        void ExportGps(object sender, EventArgs e)
        {
            try
            {
                if (path.Track.Count == 0)
                {
                    StationMessageBox.Show("当前没有差分 GPS / 差分位置数据，不会生成路径文件。", Text);
                    return;
                }
                string baseDir = Path.Combine(dataDir, "数据");
                string file = ChooseOutputFile(baseDir, ".csv", "飞行路径", "CSV 飞行路径");
                if (String.IsNullOrEmpty(file)) return;
                StationAtomicFile.Write(file, w =>
                {
                    w.WriteLine("longitude,latitude");
                    foreach (PointF p in path.Track)
                        w.WriteLine(p.X.ToString("G9", CultureInfo.InvariantCulture) + "," + p.Y.ToString("G9", CultureInfo.InvariantCulture));
                });
                ShowSuccessNotice("GPS 路径已保存：\n" + file);
            }
            catch (Exception ex) { ExportFailure(ex); }
        }

        Button CreateChoiceWheelPreferenceButton()
        {
            // A click flips the setting, applies it to the global wheel filter, updates the label
            // and saves the preferences without waiting.
            choiceWheelToggle=B("",(s,e)=>{savedChoiceWheelSelection=!savedChoiceWheelSelection;UpdateChoiceWheelPreference();SaveAnimationPreferencesAsync();});
            choiceWheelToggle.Name="ChoiceWheelSelectionToggle";
            choiceWheelToggle.Size=new Size(310,46);
            choiceWheelToggle.Anchor=AnchorStyles.Left;
            shortcutToolTip.SetToolTip(choiceWheelToggle,"开启：下拉框、数值输入、滑块等可用滚轮改值。关闭：滚轮不改值。展开列表和页面仍可滚动浏览，点击选项后确认。");
            UpdateChoiceWheelPreference();return choiceWheelToggle;
        }
        void UpdateChoiceWheelPreference()
        {
            // The filter is updated even before the button exists, so the saved setting takes
            // effect when called early.
            StationChoiceWheelFilter.SelectionEnabled=savedChoiceWheelSelection;
            if(choiceWheelToggle==null)return;
            choiceWheelToggle.Text=savedChoiceWheelSelection?"滚轮切换选项：开启":"滚轮切换选项：关闭";
            SetButtonState(choiceWheelToggle,savedChoiceWheelSelection?"positive":"normal");
        }
        FlowLayoutPanel CreateAnimationSettingsControls()
        {
            FlowLayoutPanel panel=new FlowLayoutPanel{Name="AnimationSettingsControls",Dock=DockStyle.Fill,WrapContents=true};
            // This button only toggles the checkbox. Its label follows through CheckedChanged, so
            // a change made anywhere else also refreshes it.
            Button startup=B("",(s,e)=>{startupAnimationBox.Checked=!startupAnimationBox.Checked;});startup.Name="StartupAnimationToggle";
            Action update=()=>{startup.Text=startupAnimationBox.Checked?"启动动画：开启":"启动动画：关闭";SetButtonState(startup,startupAnimationBox.Checked?"positive":"normal");};
            // update() is also called once directly to set the initial label and colour.
            startupAnimationBox.CheckedChanged+=(s,e)=>update();update();
            Button motion=MonitorMotionPreferenceButton();Button page=PageAnimationPreferenceButton();
            foreach(Button b in new[]{startup,motion,page}){b.Size=new Size(225,46);b.Margin=new Padding(4,5,8,5);panel.Controls.Add(b);}
            return panel;
        }
    }
}
