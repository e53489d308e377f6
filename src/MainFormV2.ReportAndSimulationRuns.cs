using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using System.IO.Compression;

namespace WaterRocketGroundStation
{
    public partial class MainFormV2: StationForm
    {
        /// <summary>
        /// Only the grid's visible columns are exported, in their display order; an empty grid
        /// returns without asking for a file, and a cancelled file dialog also returns silently.
        /// </summary>
        void ExportMetrics(object sender,EventArgs e){ try{ if(metricGrid.Rows.Count==0)return; string path=ChooseNamedOutputFile(Path.Combine(dataDir,"数据集分析","指标导出"),".csv","分析指标","CSV 分析指标"); if(string.IsNullOrEmpty(path))return;
                List<DataGridViewColumn> cols=metricGrid.Columns.Cast<DataGridViewColumn>().Where(x=>x.Visible).ToList();
                // The file starts with a marker line that tags it as a derived table, then a
                // header row, then one line per grid row. Null cells come out empty through
                // Convert.ToString, and the atomic writer puts the finished file in place in one
                // step.
                StationAtomicFile.Write(path,w=>{ w.WriteLine("# WaterRocket Analysis Metrics v1 - derived table, not raw telemetry"); w.WriteLine(string.Join(",",cols.Select(x=>x.HeaderText))); foreach(DataGridViewRow r in metricGrid.Rows)w.WriteLine(string.Join(",",cols.Select(x=>Convert.ToString(r.Cells[x.Index].Value)))); }); SetExportFeedback("分析指标已完整保存："+Path.GetFileName(path),false); ShowSuccessNotice("分析指标已保存：\n"+path); }
            catch(Exception ex){ ExportFailure(ex); }
        }
        /// <summary>
        /// Builds a standalone HTML report from the loaded samples and the current metric grid. It
        /// writes the chart image first, then the HTML, and then tries to open the result.
        /// </summary>
        void GenerateReport(object sender,EventArgs e){ try{
                if(analysisData.Count==0){ StationMessageBox.Show("请先上传 CSV 数据。",Text); return; }
                string path=ChooseOutputFile(dataDir,".html","飞行报告","HTML 飞行报告"); if(string.IsNullOrEmpty(path))return;
                // The image sits next to the report as "<name>_wave.png", and the page refers to
                // it by file name only. The two files must therefore stay in the same folder for
                // the picture to show.
                string image=Path.Combine(Path.GetDirectoryName(path),Path.GetFileNameWithoutExtension(path)+"_wave.png");
                StationAtomicFile.WriteTo(image,temporary=>analysisChart.SaveImage(temporary,ChartImageFormat.Png));
                // Duration is clamped to zero so reversed timestamps cannot give a negative value.
                // The rate counts intervals, not samples: 101 samples over 5 s gives 100/5 = 20
                // Hz. A single sample or a zero duration gives NaN.
                double dur=Math.Max(0,analysisData.Last().T-analysisData.First().T), rate=dur>0&&analysisData.Count>1?(analysisData.Count-1)/dur:double.NaN;
                bool guided=IsGuidedMode(analysisData);
                // Counts every NaN across all three angle, rate and acceleration components of
                // every sample. One sample with two missing angles adds 2.
                int invalidChannels=analysisData.Sum(s=>s.Angle.Count(double.IsNaN)+s.Rate.Count(double.IsNaN)+s.Acceleration.Count(double.IsNaN));
                string[] axns={"Roll","Pitch","Yaw"};
                StringBuilder attitudeRows=new StringBuilder(), accelRows=new StringBuilder();
                for(int a=0;a<3;a++){
                    // NaN values are dropped per axis before the statistics are taken, so an axis
                    // with no valid values prints NULL instead of throwing on Average or Max.
                    List<double> values=analysisData.Select(s=>s.Angle[a]).Where(x=>!double.IsNaN(x)).ToList();
                    List<double> accelValues=analysisData.Select(s=>s.Acceleration[a]).Where(x=>!double.IsNaN(x)).ToList();
                    // "Amplitude" is the largest absolute value, so readings of -20 and 12 give
                    // 20. The final value is the last valid reading, not necessarily the last
                    // sample.
                    attitudeRows.Append("<tr><td>"+axns[a]+"</td><td>"+(values.Count==0?"NULL":F(values.Average()))+"</td><td>"+(values.Count==0?"NULL":F(values.Max(x=>Math.Abs(x))))+"</td><td>"+(values.Count==0?"NULL":F(values.Last()))+"</td></tr>");
                    // RMS is the square root of the mean of the squares. For readings 3 and -4
                    // that is sqrt((9+16)/2) ≈ 3.54.
                    accelRows.Append("<tr><td>"+(new[]{"X","Y","Z"})[a]+"</td><td>"+(accelValues.Count==0?"NULL":F(accelValues.Average()))+"</td><td>"+(accelValues.Count==0?"NULL":F(accelValues.Max(x=>Math.Abs(x))))+"</td><td>"+(accelValues.Count==0?"NULL":F(Math.Sqrt(accelValues.Average(x=>x*x))))+"</td></tr>");
                }
                // Cell text is XML-escaped so that grid values cannot break the table markup.
                StringBuilder metricRows=new StringBuilder(); foreach(DataGridViewRow r in metricGrid.Rows)metricRows.Append("<tr>"+string.Join("",r.Cells.Cast<DataGridViewCell>().Select(x=>"<td>"+SecurityElement.Escape(Convert.ToString(x.Value))+"</td>"))+"</tr>");
                List<string> conclusions=new List<string>();
                conclusions.Add(guided?"期望角序列存在持续且明显的变化，本报告按制导模式使用“期望角－实际角”的指令跟踪误差进行姿态分析。":"未检测到期望角的持续明显变化，本报告按自稳模式使用相对稳定姿态误差进行分析。");
                conclusions.Add(invalidChannels==0?"本次文件的核心姿态、角速度和加速度通道完整，未发现空值。":"检测到 "+invalidChannels+" 个无效通道值；对应指标按 NULL 处理，建议检查传输丢帧或 CSV 列映射。");
                // A NaN rate fails the >= 20 test, so a file with too few samples also gets the
                // low-frequency warning.
                conclusions.Add(rate>=20?"等效采样频率为 "+F(rate)+" Hz，可用于常规姿态动态分析。":"等效采样频率为 "+F(rate)+" Hz，频率偏低时快速瞬态可能无法被完整捕获。");
                // DefaultIfEmpty(0) keeps Max from throwing when every angle is NaN; that case
                // reads as 0° and takes the gentle-attitude branch.
                double maxAbs=analysisData.SelectMany(s=>s.Angle).Where(x=>!double.IsNaN(x)).DefaultIfEmpty(0).Max(x=>Math.Abs(x));
                conclusions.Add(maxAbs<=15?"三轴姿态幅值均处于较小范围，飞行段整体姿态变化较平缓。":"姿态最大幅值达到 "+F(maxAbs)+"°，建议结合波形检查大角度段、超调和控制饱和。");
                StringBuilder conclusionHtml=new StringBuilder(); foreach(string item in conclusions)conclusionHtml.Append("<li>"+item+"</li>");
                string style="<meta charset='utf-8'><style>body{font-family:'Microsoft YaHei';margin:40px auto;max-width:1280px;background:#07101e;color:#eef;line-height:1.75}h1{color:#25d3ff}h2{color:#ffbd4a;border-left:5px solid #ffbd4a;padding-left:12px;margin-top:34px}.card{display:inline-block;margin:6px;padding:14px 22px;background:#102b42;border-radius:8px;min-width:150px}.value{font-size:24px;color:#25d3ff;font-weight:bold}table{border-collapse:collapse;width:100%;background:#0c2034}td,th{padding:10px;border:1px solid #28506b;text-align:center}th{background:#12445f}img{max-width:100%;background:white;border-radius:6px}.note{color:#a9bfd0}</style>";
                string cards="<div class='card'>飞行模式<div class='value'>"+(guided?"制导模式":"自稳模式")+"</div></div><div class='card'>样本数<div class='value'>"+analysisData.Count+"</div></div><div class='card'>飞行时长<div class='value'>"+F(dur)+" s</div></div><div class='card'>等效采样频率<div class='value'>"+F(rate)+" Hz</div></div><div class='card'>无效值<div class='value'>"+invalidChannels+"</div></div>";
                string metricHeader=string.Join("",metricGrid.Columns.Cast<DataGridViewColumn>().Select(x=>"<th>"+SecurityElement.Escape(x.HeaderText)+"</th>"));
                // The report time uses local time. The metric table reuses every grid column
                // header, including hidden ones, unlike the CSV export.
                string html=style+"<h1>水上火箭飞行数据分析报告</h1><p class='note'>生成时间："+DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")+"　｜　报告依据当前上传的 CSV 自动生成</p><h2>一、飞行概览</h2>"+cards+"<h2>二、数据质量</h2><p>时间戳范围："+F(analysisData.First().T)+"～"+F(analysisData.Last().T)+" s；核心通道无效值合计："+invalidChannels+"。缺失数据不会中断分析，而以 NULL 写入结果。</p><h2>三、姿态统计</h2><table><tr><th>姿态轴</th><th>平均值 (°)</th><th>幅值 (°)</th><th>末值 (°)</th></tr>"+attitudeRows+"</table><h2>四、加速度统计</h2><table><tr><th>加速度轴</th><th>平均值 (m/s²)</th><th>幅值 (m/s²)</th><th>有效值 RMS (m/s²)</th></tr>"+accelRows+"</table><h2>五、控制与响应指标</h2><table><tr>"+metricHeader+"</tr>"+metricRows+"</table><h2>六、自动分析结论与建议</h2><ul>"+conclusionHtml+"</ul><p class='note'>自动结论用于快速筛查，最终判断应结合任务目标、传感器标定、飞行环境和原始波形。</p><h2>七、数据波形</h2><img src='"+Path.GetFileName(image)+"'>";
                StationAtomicFile.Write(path,w=>w.Write(html));
                SetExportFeedback("报告与图像已保存："+Path.GetFileName(path),false);
                // The report is already saved; failing to open it (no program for HTML) is told on
                // its own rather than as an export failure.
                try{ Process.Start(new ProcessStartInfo(path){UseShellExecute=true}); }
                catch(Exception openError){ StationDiagnostics.RecordException("GenerateReport",openError); ShowLargeMessage("飞行报告","报告已保存，但无法自动打开：\n"+path+"\n"+openError.Message); }
            }catch(Exception ex){ ExportFailure(ex); } }

        void RunSimulation(object sender,EventArgs e){
            // Achievement credit applies to guided runs or to the built-in program. It is only
            // recorded at the end, if the run produced more than one sample.
            bool officialCurrent=simulationType.SelectedIndex==1||calculationProgram.SelectedIndex==0;
            // Playback is stopped and old results are cleared before any calculation. An early
            // return below therefore leaves an empty, stopped simulation.
            simulationTimer.Stop(); simLamp.Text="● 正在计算"; simLamp.ForeColor=Color.Orange; simulation.Clear();
            bool guided=simulationType.SelectedIndex==1;
            // An external script is used only in self-stabilising mode with a script chosen.
            // Program index 2 selects MATLAB/Octave, and any other non-zero index selects Python.
            // On failure the error is shown and the built-in model runs instead.
            if(!guided&&calculationProgram.SelectedIndex>0&&!string.IsNullOrEmpty(customScriptPath))
                try{ simulation.AddRange(calculationProgram.SelectedIndex==2?RunMatlabSimulation():RunPythonSimulation()); }
                catch(Exception ex){ StationDiagnostics.RecordException("RunSimulation",ex); StationMessageBox.Show((calculationProgram.SelectedIndex==2?"MATLAB/Octave":"Python")+" 计算失败，将回退内置程序：\n"+ex.Message,Text); }
            // This branch also covers a script that ran but returned no rows, so an empty result
            // falls back to the built-in model as well.
            if(simulation.Count==0){
                double[] dis={(double)r0.Value,(double)p0.Value,(double)y0.Value};
                double[] ps=kp.Select(x=>(double)x.Value).ToArray(),is_=ki.Select(x=>(double)x.Value).ToArray(),ds=kd.Select(x=>(double)x.Value).ToArray(),target=desiredAngle.Select(x=>(double)x.Value).ToArray();
                if(guided){
                    // Any zero or negative position or velocity Kp aborts before simulating. The
                    // lamp shows the invalid-parameter state, and the chart keeps its previous
                    // contents.
                    if(positionKp.Any(x=>x.Value<=0)||velocityKp.Any(x=>x.Value<=0)){
                        ShowLargeMessage("制导仿真参数","位置环和速度环的三轴 Kp 必须大于 0。Kp 为 0 时，该轴不能根据位置误差产生回拉指令，受到微扰后会持续漂移。");
                        simLamp.Text="● 参数无效"; simLamp.ForeColor=Color.OrangeRed; return;
                    }
                    GuidanceConfig guidance=new GuidanceConfig{
                        TargetPosition=targetPosition.Select(x=>(double)x.Value).ToArray(),
                        PositionKp=positionKp.Select(x=>(double)x.Value).ToArray(),
                        PositionKi=positionKi.Select(x=>(double)x.Value).ToArray(),
                        PositionKd=positionKd.Select(x=>(double)x.Value).ToArray(),
                        VelocityKp=velocityKp.Select(x=>(double)x.Value).ToArray(),
                        VelocityKi=velocityKi.Select(x=>(double)x.Value).ToArray(),
                        VelocityKd=velocityKd.Select(x=>(double)x.Value).ToArray()
                    };
                    simulation.AddRange(Simulator.RunGuided(true,(double)duration.Value,dis,ps,is_,ds,new double[]{0,0,0},target,perturbations,guidance));
                }
                else simulation.AddRange(Simulator.Run(true,(double)duration.Value,dis,ps,is_,ds,new double[]{0,0,0},target,perturbations));
            }
            ClearChart(simChart);
            simModel.ClearPositionTrail();
            foreach(ChartArea a in simChart.ChartAreas){
                // The X axis always spans 0 to the requested duration, with at least 1 s. A 0.5 s
                // run still shows a 0–1 axis.
                a.AxisX.Minimum=0; a.AxisX.Maximum=Math.Max(1,(double)duration.Value); a.AxisX.IsMarginVisible=false;
                // The tick step aims at about seven intervals. Steps of 1 s or more get integer
                // labels, and smaller ones get up to two decimals.
                double step=NiceWaveStep(Math.Max(1,(double)duration.Value)/7); a.AxisX.Interval=step; a.AxisX.LabelStyle.Format=step>=1?"0":"0.0#";
                a.AxisX.LabelStyle.Angle=0; a.AxisX.LabelStyle.IsStaggered=false; a.AxisX.IsLabelAutoFit=false;
                a.AxisX.LabelStyle.Font=new Font("Microsoft YaHei UI",9.5F,FontStyle.Bold);
            }
            ChartArea position=simChart.ChartAreas["position"];
            // Old target lines are removed first so they do not pile up across runs or remain in
            // self-stabilising mode.
            position.AxisY.StripLines.Clear();
            if(guided){
                Color[] colors={Color.Lime,Color.OrangeRed,Color.DeepSkyBlue};
                // A strip of width zero at IntervalOffset draws one dashed line at each axis's
                // target position. Each line uses that axis's colour and an X/Y/Z label.
                for(int index=0;index<3;index++)position.AxisY.StripLines.Add(new StripLine{
                    IntervalOffset=(double)targetPosition[index].Value,StripWidth=0,BorderWidth=2,BorderDashStyle=ChartDashStyle.Dash,
                    BorderColor=colors[index],ForeColor=colors[index],Font=new Font("Microsoft YaHei UI",9F,FontStyle.Bold),
                    TextAlignment=StringAlignment.Far,Text="目标 "+"XYZ"[index]});
            }
            ApplySimulationAxes(guided);
            // The playback index and progress bar are reset so the timer replays the new result
            // from the first sample.
            simulationIndex=0; simProgress.Value=0;
            simLamp.Text="● 播放计算过程"; simLamp.ForeColor=Color.Orange; RestartSimulationPlaybackClock(); simulationTimer.Start();
            if(officialCurrent&&simulation.Count>1)RecordAchievement("simulation");
        }

        void StopSimulation(object sender,EventArgs e){
            simulationTimer.Stop(); simulationPlaybackClock.Stop();
            // A non-zero index means playback was interrupted partway. Zero means nothing has been
            // played yet.
            simLamp.Text=simulationIndex>0?"● 仿真已停止":"● 仿真待机";
            simLamp.ForeColor=Color.OrangeRed;
        }

        void ContinueSimulation(object sender,EventArgs e){
            // Resuming needs results from a previous start. Once the index reaches the end, the
            // lamp shows completion and the timer is not restarted.
            if(simulation.Count==0){ ShowLargeMessage("虚拟仿真","当前没有可继续的仿真，请先单击“开始仿真”完成计算。"); return; }
            if(simulationIndex>=simulation.Count){ simLamp.Text="● 仿真已完成"; simLamp.ForeColor=Color.Lime; return; }
            simLamp.Text="● 继续播放计算过程"; simLamp.ForeColor=Color.Orange;
            RestartSimulationPlaybackClock(); simulationTimer.Start();
        }

        void SelectScript(object sender,EventArgs e){
            OpenFileDialog d=new OpenFileDialog{Filter="仿真计算程序|*.py;*.m|Python|*.py|MATLAB|*.m"};
            // The chosen file is passed on only when the dialog is confirmed. Cancelling leaves
            // the current script unchanged.
            if(d.ShowDialog()==DialogResult.OK) ApplySelectedSimulationScript(d.FileName);
        }

        /// <summary>
        /// Runs the user's model through the bridge script and reads its CSV output. Every failure
        /// is thrown as an exception so that RunSimulation can show it and fall back.
        /// </summary>
        List<Sample> RunPythonSimulation(){
            if(string.IsNullOrEmpty(pythonPath)||!File.Exists(pythonPath))throw new Exception("请先在“程序设置”选择 python.exe");
            // The bridge is looked up first among the runtime components, then in the application
            // folder.
            string bridge=RuntimeComponentPath("python_simulation_bridge.py"); if(!File.Exists(bridge))bridge=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"python_simulation_bridge.py");
            if(!File.Exists(bridge))throw new Exception("运行组件中缺少 python_simulation_bridge.py");
            // A GUID in the temp file name keeps concurrent or repeated runs from sharing an
            // output file.
            string result=Path.Combine(Path.GetTempPath(),"water_rocket_"+Guid.NewGuid().ToString("N")+".csv");
            // Gains are packed per axis as Kp, Ki, Kd triples. The second axis, for example, uses
            // indices 3, 4 and 5.
            double[] gains=new double[9]; for(int a=0;a<3;a++){ gains[a*3]=(double)kp[a].Value;gains[a*3+1]=(double)ki[a].Value;gains[a*3+2]=(double)kd[a].Value; }
            // Perturbations are sorted by time and sent as "time:angles" entries joined by
            // semicolons. Times use invariant-culture formatting so that the decimal point is
            // always a dot.
            string perturbationArgs=string.Join(";",perturbations.OrderBy(x=>x.Time).Select(x=>x.Time.ToString(CultureInfo.InvariantCulture)+":"+JoinArgs(x.Angles)));
            // The script gets 120 s and is then killed. A non-zero exit code turns the script's
            // stderr text into the exception message, which the caller shows before falling back.
            // Both streams are drained while the script runs, so a chatty script cannot fill a
            // pipe and stall until the timeout.
            using(Process process=Process.Start(new ProcessStartInfo(pythonPath,string.Format("\"{0}\" --model \"{1}\" --output \"{2}\" --duration {3} --initial {4} --setpoint {5} --gains {6} --deadband 0,0,0 --perturbations \"{7}\"",bridge,customScriptPath,result,((double)duration.Value).ToString(CultureInfo.InvariantCulture),JoinArgs(new[]{(double)r0.Value,(double)p0.Value,(double)y0.Value}),JoinArgs(desiredAngle.Select(x=>(double)x.Value).ToArray()),JoinArgs(gains),perturbationArgs))
            {UseShellExecute=false,CreateNoWindow=true,RedirectStandardError=true,RedirectStandardOutput=true}))
            { var error=process.StandardError.ReadToEndAsync(); process.StandardOutput.ReadToEndAsync(); if(!process.WaitForExit(120000)){try{process.Kill();}catch{} throw new Exception("Python 计算超过 120 秒");} if(process.ExitCode!=0)throw new Exception(error.Result); return LoadTable(result); }
        }
    }
}
