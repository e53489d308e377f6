/*
 * Reads recorded telemetry tables into Sample lists, publishes them to the telemetry hub as replay
 * data, and turns a sample list into rows of the metric grid. LoadTable finds the header row and
 * maps column aliases to indices with Col. It then parses each data row with D, where a missing
 * value becomes 0, or DN, where a missing value becomes NaN. FillMetrics uses IsGuidedMode to
 * choose between CalculateGuidedMetric and Simulator.Calculate for each angle axis, lets
 * ApplyPwmFeedbackMetric overwrite the servo fields, and then adds rows for rate, acceleration and
 * enabled user data, all formatted by F. UpdateAnalysisChartMode and ApplyAnalysisAxes switch the
 * analysis chart between its angle and acceleration views and scale both to analysisData.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing.Printing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using System.IO.Ports;
using System.IO;
using System.Net.Sockets;
using System.Web.Script.Serialization;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.Globalization;
namespace WaterRocketGroundStation
{
    public partial class MainFormV2:StationForm
    {
        /// <summary>
        /// Returns every parsed data row, or throws if the version line, header, required columns
        /// or data rows are missing. The line counter counts every physical line read, including
        /// comment and blank lines, so ValidateRecordedRow receives real file line numbers.
        /// </summary>
        internal List<Sample> LoadTable(string file)
        {
            using(StationDiagnostics.Measure("文件/读取解析与校验"))
            {
                List<Sample> d=new List<Sample>();int line=0;
                // Byte order mark detection is on, so a marked UTF-16 file still decodes; unmarked
                // files are read as UTF-8 with a 64 KB buffer.
                using(StreamReader sr=new StreamReader(file,Encoding.UTF8,true,65536))
                {
                    string header=null,l;
                    // A .wrw file must start with the exact version line before the same header
                    // search runs. Any other extension goes straight to that search, which skips
                    // comment and blank lines until the first content line.
                    if(Path.GetExtension(file).Equals(".wrw",StringComparison.OrdinalIgnoreCase))
                    {
                        string version=sr.ReadLine();line++;
                        if(version==null||version.Trim()!="# WATERPOCKET WRW 1")throw new InvalidDataException("不是本地面站的 WRW 1 波形文件，或文件版本不受支持。");
                        while((l=sr.ReadLine())!=null)
                        {
                            line++;
                            if(!l.TrimStart().StartsWith("#")&&l.Trim().Length>0)
                            {
                                header=l;break;
                            }
                        }
                    }
                    else while((l=sr.ReadLine())!=null){line++;if(!l.TrimStart().StartsWith("#")&&l.Trim().Length>0){header=l;break;}}
                    if(header==null)throw new Exception("文件中没有有效数据");
                    // Header cells are trimmed and lower-cased so aliases match regardless of case
                    // and spacing.
                    string[] h=header.Split(',').Select(x=>x.Trim().ToLowerInvariant()).ToArray();
                    int ti=Col(h,"time","t","时间"),ri=Col(h,"roll","rol","横滚"),pi=Col(h,"pitch","pit","俯仰"),yi=Col(h,"yaw","偏航");
                    if(ti<0||ri<0||pi<0||yi<0)throw new Exception("必须包含 time、roll、pitch、yaw 列");
                    // Optional columns resolve to -1 when absent, and DN then yields NaN for every
                    // row.
                    int[] si={Col(h,"target_roll"),Col(h,"target_pitch"),Col(h,"target_yaw")};
                    int[] rti={Col(h,"rate_roll"),Col(h,"rate_pitch"),Col(h,"rate_yaw")};
                    int[] ai={Col(h,"accel_x","acceleration_x","acceleration_x_m_s2"),Col(h,"accel_y","acceleration_y","acceleration_y_m_s2"),Col(h,"accel_z","acceleration_z","acceleration_z_m_s2")};
                    int[] tq={Col(h,"torque_roll"),Col(h,"torque_pitch"),Col(h,"torque_yaw")};
                    int[] vi={Col(h,"vx"),Col(h,"vy"),Col(h,"vz")};
                    int[] pos={Col(h,"position_x_m","position_x","pos_x"),Col(h,"position_y_m","position_y","pos_y"),Col(h,"position_z_m","position_z","pos_z","altitude","高度")};
                    int[] user=Enumerable.Range(1,12).Select(i=>Col(h,"user"+i,"user_data_"+i)).ToArray();
                    int[] pwm={Col(h,"pwm_pe9_us"),Col(h,"pwm_pe11_us"),Col(h,"pwm_pd12_us"),Col(h,"pwm_pd13_us")};
                    int[] mag={Col(h,"mag_x"),Col(h,"mag_y"),Col(h,"mag_z")};
                    int sIdx=Col(h,"sbus_active","sbus");int[] sIdxAll=Enumerable.Range(1,10).Select(i=>Col(h,"sbus"+i,"rc"+i)).ToArray();
                    int geoLatIdx=Col(h,"latitude","lat","纬度"), geoLonIdx=Col(h,"longitude","lon","经度");
                    int frameIdx=Col(h,"frame_id"), updatedIdx=Col(h,"updated_mask");

                    while((l=sr.ReadLine())!=null)
                    {
                        line++;
                        if(l.Trim().Length==0||l.TrimStart().StartsWith("#"))continue;
                        string[] v=l.Split(',');
                        ValidateRecordedRow(file,line,h,v,ti,ri,pi,yi,d);
                        var m=new Sample{T=D(v,ti)};m.Angle[0]=D(v,ri);m.Angle[1]=D(v,pi);m.Angle[2]=D(v,yi);
                        // Velocity and Position are read with D, so an absent or unparsable column
                        // gives 0 rather than NaN, unlike the other vectors.
                        for(int i=0;i<3;i++){m.Setpoint[i]=DN(v,si[i]);m.Rate[i]=DN(v,rti[i]);m.Acceleration[i]=DN(v,ai[i]);m.Torque[i]=DN(v,tq[i]);m.Velocity[i]=D(v,vi[i]);m.Position[i]=D(v,pos[i]);}
                        for(int i=0;i<12;i++)m.UserData[i]=DN(v,user[i]);
                        for(int i=0;i<4;i++)m.Pwm[i]=DN(v,pwm[i]);for(int i=0;i<3;i++)m.Mag[i]=DN(v,mag[i]);
                        // The SBUS flag needs a value above 0.5; a missing column reads as 0 and
                        // leaves HasSbus false. Channel values are truncated to int.
                        m.HasSbus=D(v,sIdx)>.5;for(int i=0;i<10;i++)m.Sbus[i]=(int)D(v,sIdxAll[i]);
                        if(m.HasSbus){
                            // Roll, pitch and yaw take their fallback setpoints from Sbus[2],
                            // Sbus[3] and Sbus[1]. For example, 1750 gives (250)*45/500 = 22.5,
                            // and 2100 gives 54, which is clamped to 45.
                            int[] sidx={2,3,1}; // R, P, Y
                            for(int i=0;i<3;i++) {
                                if(double.IsNaN(m.Setpoint[i])) {
                                    m.Setpoint[i] = Math.Max(-45, Math.Min(45, (m.Sbus[sidx[i]] - 1500) * 45.0 / 500.0));
                                }
                            }
                        }
                        m.Latitude=D(v,geoLatIdx);m.Longitude=D(v,geoLonIdx);
                        // A latitude or longitude of exactly 0 counts as no fix, even when both
                        // columns exist.
                        m.HasGps=geoLatIdx>=0&&geoLonIdx>=0&&m.Latitude!=0&&m.Longitude!=0;
                        // This depends only on whether a position x or y column exists, not on its
                        // values.
                        m.HasDifferentialGps=m.HasGps||pos[0]>=0||pos[1]>=0;
                        m.FrameId=(int)D(v,frameIdx);m.UpdatedMask=(int)D(v,updatedIdx);
                        // Frame 240 rows without PWM columns carry the PWM commands in USER_DATA.
                        if(m.FrameId==240&&pwm[0]<0)
                        {
                            for(int i=0;i<4;i++)m.Pwm[i]=m.UserData[i];
                            // This replaces the mask read from the file with one that has only bit
                            // 20 set.
                            m.UpdatedMask=1<<20;
                        }
                        d.Add(m);
                    }
                }
                // Publishing happens only after the whole file has parsed, so a file that throws
                // part way through publishes nothing.
                if(d.Count==0)throw new Exception("文件中没有有效数据行");
                telemetryHub.PublishRange(d,TelemetrySourceKind.ReplayFile,file);
                return d;
            }
        }
        /// <summary>
        /// The result follows header order: the first header column that matches any alias wins,
        /// whatever the order of the aliases.
        /// </summary>
        int Col(string[] h,params string[] n){for(int i=0;i<h.Length;i++) if(n.Contains(h[i]))return i;return -1;}
        /// <summary>
        /// Short rows, where the index is past the end, and unparsable cells both give 0. Invariant
        /// culture means only '.' is accepted as the decimal separator.
        /// </summary>
        double D(string[] v,int i){double x;return i<0||i>=v.Length||!double.TryParse(v[i],NumberStyles.Float,CultureInfo.InvariantCulture,out x)?0:x;}
        double DN(string[] v,int i){double x;return i<0||i>=v.Length||!double.TryParse(v[i],NumberStyles.Float,CultureInfo.InvariantCulture,out x)?double.NaN:x;}

        void UpdateAnalysisChartMode()
        {
            // Series 0 to 2 are the angle curves and series 3 to 5 the acceleration curves, so
            // both guards must hold before indexing them.
            if(analysisChart.ChartAreas.Count<2||analysisChart.Series.Count<6)return;
            // A SelectedIndex of -1, meaning no selection, also selects angle mode.
            bool angleMode=analysisQuantity.SelectedIndex<=0;
            analysisChart.ChartAreas["angle"].Visible=angleMode;
            analysisChart.ChartAreas["accel"].Visible=!angleMode;
            for(int i=0;i<3;i++){analysisChart.Series[i].Enabled=angleMode;analysisChart.Series[3+i].Enabled=!angleMode;}
            if(analysisChart.Titles.Count>0)analysisChart.Titles[0].Text=angleMode?"姿态角数据分析":"三轴加速度数据分析";
            ApplyAnalysisAxes();
        }

        void ApplyAnalysisAxes()
        {
            if(analysisChart.ChartAreas.Count<2)return;
            // An empty data set gets a 20-second axis. Otherwise the axis uses the time range with
            // a floor of 0.001, so a single sample or equal times never give a zero-width axis.
            // The axis always starts at 0.
            double span=analysisData.Count==0?20:Math.Max(.001,analysisData.Max(x=>x.T)-analysisData.Min(x=>x.T));
            foreach(ChartArea area in analysisChart.ChartAreas)SetReadableTimeAxis(area.AxisX,0,span);
            SetReadableAxisRange(analysisChart.ChartAreas["angle"].AxisY,analysisData.SelectMany(x=>x.Angle),true,false,10);
            SetReadableAxisRange(analysisChart.ChartAreas["accel"].AxisY,analysisData.SelectMany(x=>x.Acceleration),false,false,12);
            // Data sets of 1 to 250 points show circle markers, and sets above 1200 points switch
            // to FastLine.
            bool pointed=analysisData.Count>0&&analysisData.Count<=250;
            bool denseLine=analysisData.Count>1200;
            for(int i=0;i<analysisChart.Series.Count;i++)
            {
                analysisChart.Series[i].MarkerStyle=pointed?MarkerStyle.Circle:MarkerStyle.None;
                analysisChart.Series[i].MarkerSize=pointed?4:0;
                analysisChart.Series[i].ChartType=denseLine?SeriesChartType.FastLine:SeriesChartType.Line;
                analysisChart.Series[i].BorderWidth=2;
            }
        }
        void ShowMetricHelp(object sender,EventArgs e)
        {
            StationMessageBox.Show("RMSE：均方根误差，越小表示整体偏差越小。\n\nIAE：绝对误差积分，累计误差大小，对正负误差同等计入。\n\nISE：平方误差积分，会更明显地放大较大的瞬时误差。\n\n加速度分析以 0 m/s² 为参考计算以上累计指标；缺失数据统一显示 NULL。","分析指标说明",MessageBoxButtons.OK,MessageBoxIcon.Information);
        }
        /// <summary>
        /// The grid is cleared first, and fewer than two samples produce only NULL rows. Column
        /// order is name, overshoot, rise, settle, steady, max error, RMSE, IAE, ISE, max servo,
        /// saturation and delay.
        /// </summary>
        void FillMetrics(List<Sample> data)
        {
            QueueAnalysisObservations(data);
            metricGrid.Rows.Clear();if(data.Count<2){AddNullMetricRows();return;}
            bool guided=IsGuidedMode(data);
            for(int a=0;a<3;a++)
            {
                Metric m=guided?CalculateGuidedMetric(data,a):Simulator.Calculate(data,a,double.NaN);
                ApplyPwmFeedbackMetric(m,data,a);
                metricGrid.Rows.Add("角度 "+m.Axis,F(m.Overshoot),F(m.Rise),F(m.Settle),F(m.Steady),F(m.MaxError),F(m.Rmse),F(m.Iae),F(m.Ise),F(m.MaxServo),F(m.Saturation),F(m.Delay));
            }
            for(int i=0;i<3;i++)
            {
                // In rate rows the mean goes into the steady column and the signed maximum into
                // the max-error column. Each interval is weighted by its later sample, and dt is
                // clamped so backward time adds nothing. For example, rates 2 then 4 at t=0 and
                // 0.5 give IAE 4*0.5=2 and ISE 16*0.5=8.
                var steady=data.Where(x=>!double.IsNaN(x.Rate[i]));
                if(!steady.Any()){metricGrid.Rows.Add("角速度 "+new[]{"ROLL","PITCH","YAW"}[i],"NULL","NULL","NULL","NULL","NULL","NULL","NULL","NULL","NULL","NULL","NULL");continue;}
                double avg=steady.Average(x=>x.Rate[i]);
                double max=steady.Max(x=>x.Rate[i]);
                double rmse=Math.Sqrt(steady.Average(x=>x.Rate[i]*x.Rate[i]));
                var valid=steady.ToList();
                // IAE and ISE integrate the rate magnitude/square over time, using zero as the reference
                double iae=0,ise=0;
                for(int j=1;j<valid.Count;j++)
                {
                    double dt=Math.Max(0,valid[j].T-valid[j-1].T);
                    iae+=Math.Abs(valid[j].Rate[i])*dt;
                    ise+=valid[j].Rate[i]*valid[j].Rate[i]*dt;
                }
                metricGrid.Rows.Add("角速度 "+new[]{"ROLL","PITCH","YAW"}[i],"NULL","NULL","NULL",F(avg),F(max),F(rmse),F(iae),F(ise),"NULL","NULL","NULL");
            }
            for(int i=0;i<3;i++)
            {
                // Acceleration rows use the same layout and rectangle integration as the rate rows
                // above.
                var steady=data.Where(x=>!double.IsNaN(x.Acceleration[i])).ToList();
                if(steady.Count==0){metricGrid.Rows.Add("加速度 "+"XYZ"[i],"NULL","NULL","NULL","NULL","NULL","NULL","NULL","NULL","NULL","NULL","NULL");continue;}
                double avg=steady.Average(x=>x.Acceleration[i]);
                double max=steady.Max(x=>x.Acceleration[i]);
                double rmse=Math.Sqrt(steady.Average(x=>x.Acceleration[i]*x.Acceleration[i]));
                double iae=0,ise=0;
                for(int j=1;j<steady.Count;j++)
                {
                    double dt=Math.Max(0,steady[j].T-steady[j-1].T);
                    iae+=Math.Abs(steady[j].Acceleration[i])*dt;
                    ise+=steady[j].Acceleration[i]*steady[j].Acceleration[i]*dt;
                }
                metricGrid.Rows.Add("加速度 "+"XYZ"[i],"NULL","NULL","NULL",F(avg),F(max),F(rmse),F(iae),F(ise),"NULL","NULL","NULL");
            }
            for(int u=0;u<12;u++)
            {
                // Only checked user-data channels get a row. Their max is the largest absolute
                // value, and IAE and ISE stay NULL.
                if(!userDataEnabled[u].Checked)continue;
                var steady=data.Select(x=>x.UserData[u]).Where(x=>!double.IsNaN(x)&&!double.IsInfinity(x)).ToList();
                if(steady.Count==0){metricGrid.Rows.Add(userDataNames[u].Text,"NULL","NULL","NULL","NULL","NULL","NULL","NULL","NULL","NULL","NULL","NULL");continue;}
                double avg=steady.Average();
                double max=steady.Max(x=>Math.Abs(x));
                double rmse=Math.Sqrt(steady.Average(x=>x*x));
                metricGrid.Rows.Add(userDataNames[u].Text,"NULL","NULL","NULL",F(avg),F(max),F(rmse),"NULL","NULL","NULL","NULL","NULL");
            }
        }

        void ApplyPwmFeedbackMetric(Metric metric,List<Sample> data,int axis)
        {
            // Roll uses PWM channels 0 and 1, pitch uses 2 and 3, and yaw uses all four. Each
            // centre comes from a board parameter and defaults to 1500.
            if(metric==null||data==null||data.Count<2)return;
            int[] channels=axis==0?new[]{0,1}:axis==1?new[]{2,3}:new[]{0,1,2,3};
            double[] centers=new[]{ParseBoardParameterNumber("PWM_CENTER_PE9_US",1500),ParseBoardParameterNumber("PWM_CENTER_PE11_US",1500),ParseBoardParameterNumber("PWM_CENTER_PD12_US",1500),ParseBoardParameterNumber("PWM_CENTER_PD13_US",1500)};
            // Only samples with all four PWM values present count, even for axes that use only two
            // of them.
            var valid=data.Where(x=>!double.IsNaN(x.Pwm[0])&&!double.IsNaN(x.Pwm[1])&&!double.IsNaN(x.Pwm[2])&&!double.IsNaN(x.Pwm[3])).ToList();
            if(valid.Count==0){metric.MaxServo=double.NaN;metric.Saturation=double.NaN;return;}
            // MaxServo is the largest absolute deviation from centre divided by 4. For example,
            // 1700 against a centre of 1500 gives 50.
            metric.MaxServo=valid.Max(x=>channels.Max(c=>Math.Abs(x.Pwm[c]-centers[c])/4.0));
            double saturatedSeconds=0;
            // An interval counts toward saturation time when any of the axis's channels at its
            // later sample is at least 495 from centre, for example 1995 against 1500.
            for(int i=1;i<valid.Count;i++)
                if(channels.Any(c=>Math.Abs(valid[i].Pwm[c]-centers[c])>=495.0))
                    saturatedSeconds+=Math.Max(0,valid[i].T-valid[i-1].T);
            metric.Saturation=saturatedSeconds;
        }
        double ParseBoardParameterNumber(string name,double fallback)
        {
            DataGridViewRow row=FindBoardParameterRow(name);
            double value;
            // A missing row, or a Value cell that does not parse in invariant culture, returns the
            // fallback.
            return row!=null&&double.TryParse(Convert.ToString(row.Cells["Value"].Value),NumberStyles.Float,CultureInfo.InvariantCulture,out value)?value:fallback;
        }

        bool IsGuidedMode(List<Sample> data)
        {
            return IsGuidedMode(data,0);
        }
        /// <summary>
        /// An axis counts as guided when it has at least 5 finite setpoints, a range of at least 3,
        /// and at least one step of 0.5 or more between consecutive valid setpoints. Its steps must
        /// also span at least 0.5 s, or the data must continue at least 1 s past the first step.
        /// For example, setpoints 0,0,10,10,10 at t=0..4 give firstChange=2 and last=4, so the
        /// result is true.
        /// </summary>
        bool IsGuidedMode(List<Sample> data,int startIndex)
        {
            if(data==null)return false;
            // startIndex is clamped into the list, and fewer than 5 samples from there on always
            // means not guided.
            startIndex=Math.Max(0,Math.Min(startIndex,data.Count));
            if(data.Count-startIndex<5)return false;
            for(int a=0;a<3;a++)
            {
                int valid=0;double min=double.PositiveInfinity,max=double.NegativeInfinity;double first=double.NaN,last=double.NaN,previous=double.NaN;double firstChange=double.NaN,lastChange=double.NaN;
                for(int i=startIndex;i<data.Count;i++)
                {
                    Sample x=data[i];
                    double setpoint=x.Setpoint[a];
                    if(double.IsNaN(setpoint)||double.IsInfinity(setpoint))continue;
                    valid++;
                    min=Math.Min(min,setpoint);max=Math.Max(max,setpoint);last=x.T;
                    if(!double.IsNaN(previous)&&Math.Abs(setpoint-previous)>=.5)
                    {
                        if(double.IsNaN(firstChange))firstChange=x.T;
                        lastChange=x.T;
                    }
                    previous=setpoint;
                }
                if(valid<5||max-min<3||double.IsNaN(firstChange))continue;
                if(lastChange-firstChange>=.5||last-firstChange>=1.0)return true;
            }
            return false;
        }
        /// <summary>
        /// The Simulator result is kept for the fields not recomputed here, and the error fields
        /// are overwritten using only samples that have both a setpoint and an angle. IAE and ISE
        /// multiply the error sums by the mean sample spacing, not by each interval.
        /// </summary>
        Metric CalculateGuidedMetric(List<Sample> data,int axis)
        {
            var valid=data.Where(x=>!double.IsNaN(x.Setpoint[axis])&&!double.IsNaN(x.Angle[axis])).ToList();
            if(valid.Count<2)return Simulator.Calculate(data,axis,double.NaN);
            var metric=Simulator.Calculate(data,axis,double.NaN);
            metric.Axis=new[]{"ROLL","PITCH","YAW"}[axis];
            List<double> errors=valid.Select(x=>x.Setpoint[axis]-x.Angle[axis]).ToList();
            double dt=Math.Max(0,(valid.Last().T-valid[0].T)/Math.Max(1,valid.Count-1));
            metric.MaxError=errors.Max(x=>Math.Abs(x));
            metric.Rmse=Math.Sqrt(errors.Average(x=>x*x));
            metric.Iae=errors.Sum(x=>Math.Abs(x))*dt;
            metric.Ise=errors.Sum(x=>x*x)*dt;
            // Steady is the mean signed error over the last tenth of the samples, with at least
            // one sample used.
            int count=Math.Max(1,errors.Count/10);
            metric.Steady=errors.Skip(errors.Count-count).Average();
            // The 1e-6 floor avoids division by zero when the first error is 0. Overshoot is
            // measured against the initial error, so an initial error of 10 and a peak of 12 give
            // 20%.
            double initial=Math.Max(1e-6,Math.Abs(errors[0]));
            metric.Overshoot=Math.Max(0,(errors.Max(x=>Math.Abs(x))-initial)/initial*100);
            // Rise is the time until the error first falls to 10% of its initial size, and NaN if
            // it never does.
            int riseIndex=errors.FindIndex(x=>Math.Abs(x)<=initial*.1);
            metric.Rise=riseIndex>=0?valid[riseIndex].T-valid[0].T:double.NaN;
            int settleIndex=-1;
            // The settle band is 2% of the initial error but never narrower than 1. Settle is the
            // first index from which every later error stays inside that band.
            for(int i=0;i<errors.Count;i++)
                if(errors.Skip(i).All(x=>Math.Abs(x)<=Math.Max(1,initial*.02)))
                {
                    settleIndex=i;break;
                }
            metric.Settle=settleIndex>=0?valid[settleIndex].T-valid[0].T:double.NaN;
            // Grades use RMSE thresholds of 2 and 5.
            metric.Grade=metric.Rmse<2?"制导跟踪良好":metric.Rmse<5?"制导跟踪正常":"制导需整定";
            return metric;
        }
        /// <summary>
        /// Values are shown with three decimals in invariant culture, and NaN or infinity is shown
        /// as NULL.
        /// </summary>
        string F(double x){return double.IsNaN(x)||double.IsInfinity(x)?"NULL":x.ToString("F3",CultureInfo.InvariantCulture);}
    }
}
