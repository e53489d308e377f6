/*
 * Turns the board's text channel into UI state and keeps a file-backed alert log.
 * FeedCommunicationText builds lines from raw bytes and passes on only those holding "PARAM " or
 * "WRGS:". ProcessCommunicationLine then switches to the UI thread and handles the identity
 * handshake, connection notices, parameter echoes and zero-bias calibration progress, writing
 * echoed values into the parameter grid and the attitude controls. RaiseAlert appends
 * tab-separated records to the event log under eventLogLock. OpenAlertViewer reads those records
 * back newest first and can jump to the waveform page at the recorded telemetry time. Live serial
 * samples are queued in pending for the UI and passed on to CSV writing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
namespace WaterRocketGroundStation
{
public partial class MainFormV2 : StationForm
{
/// <summary>
/// Clears both the busy and the cancel flags, then re-enables the parameter buttons and grid,
/// skipping any control already disposed.
/// </summary>
void EndParameterSend()
{
parameterSendBusy=false;parameterSendCancelRequested=false;
foreach(Button button in parameterOperationButtons)if(!button.IsDisposed)button.Enabled=true;
if(!boardParameterGrid.IsDisposed)boardParameterGrid.Enabled=true;
}
/// <summary>
/// Copies rows named after one of six roll/pitch gain or deadband parameters into the matching
/// control, with index 0 for roll and 1 for pitch; names match case-insensitively. Rows whose Value
/// is not an invariant-culture decimal are skipped, and the preview refreshes once after the loop.
/// </summary>
void SyncNamingParameters(IEnumerable<DataGridViewRow> rows)
{
foreach(DataGridViewRow row in rows)
{
string name=Convert.ToString(row.Cells["Parameter"].Value); decimal value;
if(!decimal.TryParse(Convert.ToString(row.Cells["Value"].Value),NumberStyles.Float,CultureInfo.InvariantCulture,out value))continue;
NumericUpDown target=null;
if(name.Equals("Kp_att_roll",StringComparison.OrdinalIgnoreCase))target=currentKp[0];
else if(name.Equals("Kp_att_pitch",StringComparison.OrdinalIgnoreCase))target=currentKp[1];
else if(name.Equals("Kd_att_roll",StringComparison.OrdinalIgnoreCase))target=currentKd[0];
else if(name.Equals("Kd_att_pitch",StringComparison.OrdinalIgnoreCase))target=currentKd[1];
else if(name.Equals("ATTITUDE_DEADBAND_ROLL_DEG",StringComparison.OrdinalIgnoreCase))target=currentDb[0];
else if(name.Equals("ATTITUDE_DEADBAND_PITCH_DEG",StringComparison.OrdinalIgnoreCase))target=currentDb[1];
// Clamps to the control's range so setting Value cannot fall outside it; e.g. 12.5 against Maximum
// 10 becomes 10.
if(target!=null)target.Value=Math.Max(target.Minimum,Math.Min(target.Maximum,value));
}
UpdateNamingPreview();
}
/// <summary>
/// calibrationRunning is set only if the command was sent; progress then arrives as WRGS:CALIB_*
/// lines handled in ProcessCommunicationLine.
/// </summary>
void StartZeroBiasCalibration(object sender,EventArgs e)
{
if (!SendBoardCommand("ZEROCAL"))return;calibrationRunning=true;
commandState.Text="零偏校准指令 ZEROCAL 已发送";commandState.ForeColor=Color.Orange;
AppendCommunicationLog("已发送 ZEROCAL。请保持飞行器水平静止，等待飞控回传校准状态。");
}
/// <summary>
/// Unlike ZEROCAL this leaves calibrationRunning untouched, and ProcessCommunicationLine has no
/// branch for a yaw-centre reply.
/// </summary>
void StartYawCenterCalibration(object sender,EventArgs e)
{
if(!SendBoardCommand("YAWZERO"))return;commandState.Text="偏航归中指令 YAWZERO 已发送";commandState.ForeColor=Color.Orange;
AppendCommunicationLog("已发送 YAWZERO。请保持机头指向静止，等待飞控回传偏航归中结果。");
}
void FeedCommunicationText(byte[] bytes,int count)
{
// The lock serialises every caller's access to the shared line buffer.
lock(communicationLineBuffer)
{
for(int i=0;i<count;i++)
{
// Each byte is cast straight to a char, so only single-byte printable ASCII survives; other bytes
// besides CR and LF are dropped.
char ch=(char)bytes[i];
      // CR and LF each end a line, so CRLF also yields an empty line, which is ignored because it
      // holds neither marker.
      if(ch=='\n'||ch=='\r')
{
string line=communicationLineBuffer.ToString().Trim(' ');communicationLineBuffer.Clear();
// When both markers appear, the PARAM part wins; text before the chosen marker is cut off.
int idx=line.IndexOf("WRGS:",StringComparison.OrdinalIgnoreCase),paramIdx=line.IndexOf("PARAM ",StringComparison.OrdinalIgnoreCase);
if(paramIdx>=0)ProcessCommunicationLine(line.Substring(paramIdx),false);
else if(idx>=0)ProcessCommunicationLine(line.Substring(idx),false);
}
else if(ch>=32 && ch<=126)communicationLineBuffer.Append(ch);
// A run with no line ending longer than 4096 chars keeps only its last 1024; at 4097 chars the
// first 3073 are removed.
if(communicationLineBuffer.Length>4096)communicationLineBuffer.Remove(0,communicationLineBuffer.Length-1024);
}
}
}
/// <summary>
/// Off the UI thread it re-posts itself with BeginInvoke and returns at once. Branches run in a
/// fixed order (handshake, connected, parameter echo, calibration), and each returns early. Other
/// lines, including CALIB_FAILED, reach HandleBoardCommandError.
/// </summary>
void ProcessCommunicationLine(string line,bool externalSource=false)
{
if(InvokeRequired){BeginInvoke((MethodInvoker)(()=>ProcessCommunicationLine(line,externalSource)));return;}
line=(line??"").Trim(); if(line.Length==0)return;
if(externalSource)
{
    externalRxLines++;
    // Word boundaries with IgnoreCase accept e.g. "port open" or "SERIAL   OPEN", alongside three
    // Chinese connection phrases.
    bool ready=Regex.IsMatch(line,@"\b(CONNECTED|SERIAL\s*OPEN|PORT\s*OPEN)\b",RegexOptions.IgnoreCase)||line.Contains("连接成功")||line.Contains("已连接")||line.Contains("串口已打开");
    if(ready)
    {
        externalProtocolReady=true;
        boardCommandChannelReady=true;
        communicationSoftwareState.Text="外部通讯软件：已识别电路板连接，参数通道已接管";
        communicationSoftwareState.ForeColor=Color.LimeGreen;
    }
UpdateExternalIoState();
}
AppendCommunicationLog((externalSource?"外部接收：":"接收：")+line);
// Needs all four fields in this order, separated by whitespace, with nothing after SERIAL;
// otherwise the line falls through to the later checks.
Match hello=Regex.Match(line,@"^WRGS:HELLO\s+PROTO=([^\s]+)\s+BOARD=([^\s]+)\s+CAPS=([^\s]+)\s+SERIAL=([^\s]+)$",RegexOptions.IgnoreCase);
if(hello.Success)
{
boardProtocolVersion=hello.Groups[1].Value;boardId=hello.Groups[2].Value;boardCapabilities=hello.Groups[3].Value;boardSerialNumber=hello.Groups[4].Value;
boardIdentityState.Text="身份握手：已启用\u3000协议 "+boardProtocolVersion+"\u3000板卡 "+boardId+"\u3000能力 "+boardCapabilities+"\u3000序列号 "+boardSerialNumber;
boardIdentityState.ForeColor=Color.FromArgb(98,177,126);
commandState.Text="已识别板卡 "+boardId+" · 协议 "+boardProtocolVersion+" · 序列号 "+boardSerialNumber;commandState.ForeColor=Color.FromArgb(98,177,126);
boardCommandChannelReady=true;
return;
}
if(line.StartsWith("WRGS:CONNECTED",StringComparison.OrdinalIgnoreCase))
{
if(externalSource)externalProtocolReady=true;                    
boardCommandChannelReady=true;
commandState.Text="命令通道：通讯软件与电路板连接成功";commandState.ForeColor=Color.LimeGreen;return;
}
// Accepts "PARAM name=value" or bare "name=value". The value is a plain signed decimal with no
// exponent; e.g. "PARAM Kp_att_roll = -1.25" gives Kp_att_roll and -1.25.
Match paramEcho=Regex.Match(line,@"^(?:PARAM\s+)?([A-Za-z0-9_]+)\s*=\s*([-+]?(?:\d+(?:\.\d*)?|\.\d+))\s*$",RegexOptions.IgnoreCase);
if(paramEcho.Success)
{
string name=paramEcho.Groups[1].Value;DataGridViewRow row=FindBoardParameterRow(name);decimal value;
// An unknown name or unparsable value still reaches the return below, so the line is consumed
// without reaching HandleBoardCommandError.
if(row!=null&&decimal.TryParse(paramEcho.Groups[2].Value,NumberStyles.Float,CultureInfo.InvariantCulture,out value))
{
bool isInteger=BoardParameterIsInteger(row);
// Integer parameters keep no decimals and others keep three; e.g. 1.23456 shows as "1.235" and an
// integer 3.6 as "4".
row.Cells["Value"].Value=value.ToString(isInteger?"0":"0.000",CultureInfo.InvariantCulture);
SyncNamingParameters(new[]{row});boardCommandChannelReady=true;
      if(externalSource)
{
    externalProtocolReady = true;
    communicationSoftwareState.Text = "外部通讯软件：PARAM 协议已识别，参数通道已接管";
    communicationSoftwareState.ForeColor = Color.LimeGreen;
    UpdateExternalIoState();
}
commandState.Text="已接收参数："+name;commandState.ForeColor=Color.LimeGreen;
}
return;
}
// 零偏校准
if(line.StartsWith("WRGS:CALIB_STARTED",StringComparison.OrdinalIgnoreCase))
{
calibrationRunning=true;
commandState.Text="校准进行中：保持静止，并按飞控返回的物理指令操作";commandState.ForeColor=Color.Orange;
AppendCommunicationLog("校准流程 2/3：开始执行物理动作。");return;
}
if(line.StartsWith("WRGS:CALIB_STEP",StringComparison.OrdinalIgnoreCase))
{
// "WRGS:CALIB_STEP" is 15 chars, so Substring(16) also drops the char at index 15 whatever it is,
// then trims leading ',', ':' and spaces. Lines of 16 chars or fewer show a default instruction.
string message=line.Length>16?line.Substring(16).TrimStart(',',':',' '):"请按飞控要求调整飞行器姿态";
commandState.Text="物理指令："+message;commandState.ForeColor=Color.Orange;return;
}
if(line.StartsWith("WRGS:CALIB_DONE",StringComparison.OrdinalIgnoreCase))
{
calibrationRunning=false;commandState.Text="零偏校准完成";commandState.ForeColor=Color.LimeGreen;
AppendCommunicationLog("校准流程 3/3：校准完成。");return;
}
// No return here, so a failure line is also passed to HandleBoardCommandError.
if(line.StartsWith("WRGS:CALIB_FAILED",StringComparison.OrdinalIgnoreCase))
{
calibrationRunning=false;commandState.Text="零偏校准失败："+line;commandState.ForeColor=Color.OrangeRed;
}
HandleBoardCommandError(line);
}
/// <summary>
/// Marshals to the UI thread like ProcessCommunicationLine. Past 40000 chars only the last 30000
/// are kept, so trimming happens in batches and may start mid-line.
/// </summary>
void AppendCommunicationLog(string text)
{
if(InvokeRequired){BeginInvoke((MethodInvoker)(()=>AppendCommunicationLog(text)));return;}
communicationLog.AppendText(DateTime.Now.ToString("HH:mm:ss")+"  "+text+Environment.NewLine);
if(communicationLog.TextLength>40000)communicationLog.Text=communicationLog.Text.Substring(communicationLog.TextLength-30000);
communicationLog.SelectionStart=communicationLog.TextLength;communicationLog.ScrollToCaret();
}
/// <summary>
/// The source label updates for both kinds of source, but replay samples stop here. Live samples
/// are stamped on arrival and queued under the pending lock. Arrival time comes from uiRefreshClock
/// in ms, and the first sample after a reconnect request confirms it.
/// </summary>
void OnTelemetrySourceSample(object sender,TelemetrySourceEventArgs e)
{
      latestTelemetrySource=e.Source==TelemetrySourceKind.RealSerial?"实时串口："+e.SourceName:"历史回放："+Path.GetFileName(e.SourceName);
      if(e.Source!=TelemetrySourceKind.RealSerial)return;
      viewingHistoricalData=false;
Sample s=e.Sample;s.ReceivedUtc=DateTime.UtcNow;lock(pending)pending.Enqueue(s);latestSample=s;lastSampleArrivalMs=uiRefreshClock.ElapsedMilliseconds;receivedTelemetrySinceManualConnect=true;
// The signal meter counts frames only while its port is open.
if(serialSignalPort!=null&&serialSignalPort.IsOpen)serialSignal.AddFrame(lastSampleArrivalMs);
if(!string.IsNullOrWhiteSpace(pendingReconnectPort))ConfirmEffectiveReconnect();
TryWriteRealtimeCsv(s);NnSampleHook(s);
}
void ShowAlertGuide(object sender,EventArgs e){ShowLargeMessage("事件告警使用说明","一、告警的作用\r\n告警在串口接收和数据记录旁路运行，只负责提示，不会暂停、修改或丢弃正常遥测。即使操作员不打开告警窗口，原有连接、绘图、录像、保存和分析仍照常工作。\r\n\r\n二、等级\r\n信息表示状态变化；警告表示数据质量或执行机构接近限制；故障表示失联或传感器明显越界。顶部只显示当前活动的最高等级，条件恢复后回到 NORMAL。\r\n\r\n三、现有判断\r\n失联：最后一个有效样本超过 LINK_LOSS_MS；低帧率：FRAME_WINDOW_MS 窗口内低于 MIN_FRAME_RATE_HZ；传感器、PWM、磁场按模板上下限判断。模板只影响提示，不改变板端保护和控制输出。\r\n\r\n四、声音\r\n勾选“故障声音提示”后，新出现的故障会播放一次本地系统提示音。重复抑制期间不会连续播放；关闭声音不等于关闭告警。声音播放失败也不会影响遥测。\r\n\r\n五、查看和定位\r\n事件窗口可按等级筛选。双击记录会尝试定位到当前波形或最近的 WRW / 旧 TEE；没有对应波形时仍保留事件文字。操作员应结合板端状态和现场情况判断，地面站告警不能替代板端限幅、失联保护与紧急停机。\r\n\r\n六、学习建议\r\n首次使用先导出带注释模板，在无动力台架上分别模拟断开串口、降低帧率和越界数据，确认顶部状态、声音、事件记录和恢复过程符合预期，再用于正式试验。");}
/// <summary>
/// The dialog is built fresh on each open. load rereads the whole event log under the same
/// eventLogLock that RaiseAlert appends under, then lists it newest first.
/// </summary>
void OpenAlertViewer(object sender,EventArgs e)
{
Form dialog=new StationForm{Text="事件告警",StartPosition=FormStartPosition.CenterParent,Size=new Size(1120,680),MinimumSize=new Size(860,520),Font=new Font("Microsoft YaHei UI",10.5f),BackColor=panel,ForeColor=TextPrimary};
ComboBox filter=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Width=150};filter.Items.AddRange(new object[]{"全部等级","信息","警告","故障"});filter.SelectedIndex=0;
Label summary=L("事件日志为只读查看；告警不会阻塞正常遥测回传。",10f,HintText);summary.AutoSize=false;summary.Size=new Size(540,44);summary.TextAlign=ContentAlignment.MiddleLeft;
DataGridView grid=new DataGridView{Dock=DockStyle.Fill,ReadOnly=true,AllowUserToAddRows=false,AllowUserToDeleteRows=false,AllowUserToResizeRows=true,RowHeadersVisible=false,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill,AutoSizeRowsMode=DataGridViewAutoSizeRowsMode.AllCells,ColumnHeadersHeight=42,SelectionMode=DataGridViewSelectionMode.FullRowSelect,MultiSelect=false};
grid.Columns.Add("Time","时间");grid.Columns.Add("Severity","等级");grid.Columns.Add("State","状态");grid.Columns.Add("Type","类型");grid.Columns.Add("Message","内容");grid.Columns.Add("Board","板卡");grid.Columns.Add("Serial","序列号");
grid.Columns[0].FillWeight=125;grid.Columns[1].FillWeight=55;grid.Columns[2].FillWeight=60;grid.Columns[3].FillWeight=80;grid.Columns[4].FillWeight=260;grid.DefaultCellStyle.WrapMode=DataGridViewTriState.True;grid.RowTemplate.MinimumHeight=42;
Action load=()=>{grid.Rows.Clear();int shown=0;string selectedLevel=Convert.ToString(filter.SelectedItem);string[] lines;lock(eventLogLock)lines=File.Exists(eventLogPath)?File.ReadAllLines(eventLogPath,Encoding.UTF8):new string[0];
// Records with fewer than four tab fields are skipped. Board, serial and t are found by prefix
// with fallbacks, and Substring strips the prefix. A record shows as active while its key is still
// in activeAlertTimes, and the row Tag holds the parsed telemetry time or NaN.
foreach(string raw in lines.Reverse()){string[] p=raw.Split('\t');if(p.Length<4)continue;if(selectedLevel!="全部等级"&&p[1]!=selectedLevel)continue;string board=p.FirstOrDefault(x=>x.StartsWith("board=",StringComparison.OrdinalIgnoreCase))??"board=未知";string serial=p.FirstOrDefault(x=>x.StartsWith("serial=",StringComparison.OrdinalIgnoreCase))??"serial=未知";string tt=p.FirstOrDefault(x=>x.StartsWith("t=",StringComparison.OrdinalIgnoreCase))??"t=NaN";int idx=grid.Rows.Add(p[0],p[1],activeAlertTimes.ContainsKey(p[2])?"活动":"已恢复",p[2],p[3],board.Substring(6),serial.Substring(7));double at;grid.Rows[idx].Tag=double.TryParse(tt.Substring(2),NumberStyles.Float,CultureInfo.InvariantCulture,out at)?at:double.NaN;shown++;}
summary.Text=shown==0?"当前筛选下没有告警；事件日志为只读查看，且不会阻塞正常遥测回传。":"共 "+shown+" 条事件；最新事件显示在最上方。事件日志为只读查看。";};
Button refresh=B("刷新",(s,_)=>load());refresh.Width=110;Button open=B("打开日志文件夹",(s,_)=>Process.Start(new ProcessStartInfo{FileName=Path.GetDirectoryName(eventLogPath),UseShellExecute=true}));open.Width=170;
FlowLayoutPanel tools=new FlowLayoutPanel{Dock=DockStyle.Fill,WrapContents=true,Padding=new Padding(4)};tools.Controls.Add(filter);tools.Controls.Add(refresh);tools.Controls.Add(open);tools.Controls.Add(summary);
TableLayoutPanel root=new TableLayoutPanel{Dock=DockStyle.Fill,RowCount=2,ColumnCount=1,Padding=new Padding(12)};root.RowStyles.Add(new RowStyle(SizeType.Absolute,104));root.RowStyles.Add(new RowStyle(SizeType.Percent,100));root.Controls.Add(tools,0,0);root.Controls.Add(grid,0,1);dialog.Controls.Add(root);
filter.SelectedIndexChanged+=(s,a)=>load();
// A header double-click (RowIndex -1) is ignored; otherwise it navigates and then closes the
// dialog.
grid.CellDoubleClick+=(cellSender,args)=>{if(args.RowIndex<0)return;double at=grid.Rows[args.RowIndex].Tag is double?(double)grid.Rows[args.RowIndex].Tag:double.NaN;NavigateAlertToWaveform(at,Convert.ToString(grid.Rows[args.RowIndex].Cells["Message"].Value));dialog.Close();};
ApplyThemeToControl(dialog,lightThemeActive);load();dialog.ShowDialog(this);
}
/// <summary>
/// With no live waveform buffer, loads the most recently written .wrw or .tee file found anywhere
/// under dataDir\波形.
/// </summary>
void NavigateAlertToWaveform(double telemetryTime,string message)
{
EnsurePage("数据波形");ShowPage("数据波形",false);waveMode.SelectedIndex=0;
if(waveTelemetry.Count==0)
{string direc=Path.Combine(dataDir,"波形");string file=Directory.Exists(direc)?Directory.GetFiles(direc,"*",SearchOption.AllDirectories).Where(f=>Path.GetExtension(f).Equals(".wrw",StringComparison.OrdinalIgnoreCase)||Path.GetExtension(f).Equals(".tee",StringComparison.OrdinalIgnoreCase)).OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault():null;if(!string.IsNullOrEmpty(file)){var saved=LoadTable(file);waveTelemetry.Clear();waveTelemetry.AddRange(saved);}}
// The marker clamps to the first and last entries' T, and NaN goes to the last; e.g. with a buffer
// of 0–20 s, an alert at 35 s lands at 20 s.
if(waveTelemetry.Count>0)
{waveMarkerTime=double.IsNaN(telemetryTime)?waveTelemetry[waveTelemetry.Count-1].T:Math.Max(waveTelemetry[0].T,Math.Min(waveTelemetry[waveTelemetry.Count-1].T,telemetryTime));waveMarkerReadout="告警："+message;RebuildSingleWaveRenderForCurrentView();ApplyWaveScale();waveChart.Invalidate();ShowSuccessNotice("已跳转到数据波形中的告警时间位置。若告警发生时未记录波形，则使用当前实时缓存。 ");}else ShowLargeMessage("告警波形定位","当前没有实时波形缓存或可读取的 WRW / 旧 TEE 文件。告警事件仍保留在日志中。");
}
/// <summary>
/// activeAlertTimes updates on every call, even a suppressed one, while lastAlertTimes updates only
/// when the alert is logged. With 5000 ms suppression, calls at 1000 and 4000 log once, and a call
/// at 6500 logs again.
/// </summary>
void RaiseAlert(string key,string severity,string message,long now)
{
activeAlertTimes[key]=now;long last;if(lastAlertTimes.TryGetValue(key,out last)&&now-last<alertRepeatSuppressMs)return;lastAlertTimes[key]=now;
Color c=severity=="故障"?Color.FromArgb(213,72,72):severity=="警告"?Color.FromArgb(222,169,64):Color.FromArgb(70,145,190);topAlertStatus.Text="告警\r\n"+severity+" · "+message;topAlertStatus.ForeColor=c;
// Field order matters: the viewer reads severity, key and message by position and reads t, board
// and serial by prefix. T uses round-trip "R" format; the timestamp is local time.
string row=DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff")+"\t"+severity+"\t"+key+"\t"+message+"\tt="+(latestSample==null?"NaN":latestSample.T.ToString("R",CultureInfo.InvariantCulture))+"\tproto="+boardProtocolVersion+"\tboard="+boardId+"\tcaps="+boardCapabilities+"\tserial="+boardSerialNumber;
// Written as UTF-8 without a BOM, under the lock the viewer reads with.
lock(eventLogLock)File.AppendAllText(eventLogPath,row+Environment.NewLine,new UTF8Encoding(false));
AppendCommunicationLog("[告警/不阻塞遥测] "+severity+"："+message);
// Plays only for 故障 alerts while the box is checked; playback exceptions are swallowed.
if(alertSoundEnabledBox.Checked&&string.Equals(severity,"故障",StringComparison.Ordinal))StationDiagnostics.Run(()=>{try{System.Media.SystemSounds.Hand.Play();}catch{}},"RaiseAlert");
}
/// <summary>
/// Emits a header line, then comment and KEY=value pairs joined with CRLF. Millisecond values use
/// "0" and the rest "0.###", all in invariant culture so the decimal separator is always '.'.
/// </summary>
string CurrentAlertTemplateText()
{
return string.Join("\r\n",new[]{"WRGS-ALERT-TEMPLATE 1",
"# LINK_LOSS_MS：最后一个有效遥测样本后，经过多少毫秒判定失联。","LINK_LOSS_MS="+alertLinkLossMs.ToString("0",CultureInfo.InvariantCulture),
"# FRAME_WINDOW_MS：计算有效帧率所使用的滚动时间窗。","FRAME_WINDOW_MS="+alertFrameWindowMs.ToString("0",CultureInfo.InvariantCulture),
"# MIN_FRAME_RATE_HZ：时间窗内低于该有效帧率时产生警告。","MIN_FRAME_RATE_HZ="+alertMinimumFrameRateHz.ToString("0.###",CultureInfo.InvariantCulture),
"# ANGLE_MAX_DEG：Roll/Pitch/Yaw 任一姿态角绝对值上限。","ANGLE_MAX_DEG="+alertAngleMaximum.ToString("0.###",CultureInfo.InvariantCulture),
"# RATE_MAX_DPS：任一角速度绝对值上限，单位 °/s。","RATE_MAX_DPS="+alertRateMaximum.ToString("0.###",CultureInfo.InvariantCulture),
"# ACCEL_MAX：任一加速度分量绝对值上限，单位遵循通讯协议。","ACCEL_MAX="+alertAccelerationMaximum.ToString("0.###",CultureInfo.InvariantCulture),
"# PWM_MIN_US / PWM_MAX_US：PWM 回传接近或越过该范围时判定饱和。","PWM_MIN_US="+alertPwmMinimum.ToString("0.###",CultureInfo.InvariantCulture),"PWM_MAX_US="+alertPwmMaximum.ToString("0.###",CultureInfo.InvariantCulture),
"# MAG_MIN_LSB / MAG_MAX_LSB：三轴磁场模长的有效范围。","MAG_MIN_LSB="+alertMagMinimum.ToString("0.###",CultureInfo.InvariantCulture),"MAG_MAX_LSB="+alertMagMaximum.ToString("0.###",CultureInfo.InvariantCulture),
"# REPEAT_SUPPRESS_MS：同类告警在该时间内不重复弹出。","REPEAT_SUPPRESS_MS="+alertRepeatSuppressMs.ToString("0",CultureInfo.InvariantCulture),
"# NORMAL_WINDOW_MS：连续正常达到该时长后，顶部状态恢复 NORMAL。","NORMAL_WINDOW_MS="+alertNormalWindowMs.ToString("0",CultureInfo.InvariantCulture)});
}
}
}
