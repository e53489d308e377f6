/*
 * Moves serial bytes from the port's receive thread into the frame parser and byte counter,
 * recovers a failed link, and runs the UI timer tick that turns parsed samples into telemetry,
 * wave data, status text and chart scaling. SerialData runs on the SerialPort event thread.
 * ScheduleSerialRecovery hands failures to the UI thread through BeginInvoke and starts
 * serialReconnectTimer, whose tick reopens the saved port through ToggleConnection. UiTick takes
 * queued samples from `pending` under a lock, which is the only lock taken here, then does all
 * drawing outside it. At the end it changes its own timer interval according to load and
 * visibility. ApplyWaveScale works out the visible time window and Y ranges through the axis
 * helpers further down.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows.Forms;
using System.IO;
using System.IO.Ports;
using System.IO.Compression;
using System.Runtime.ExceptionServices;
using System.Globalization;
using System.Drawing.Drawing2D;
using System.Web.Script.Serialization;
using System.Windows.Forms.DataVisualization.Charting;
using IoPath=System.IO.Path;
namespace WaterRocketGroundStation
{
    public partial class MainFormV2 : StationForm
    {
        /// <summary>
        /// Builds a read-only, non-sortable grid with one label column and eleven metric columns.
        /// It then fills the grid with placeholder rows, so the table has its full shape before any
        /// metric is computed.
        /// </summary>
        private void SetupMetricGrid()
        {
            metricGrid.Dock=DockStyle.None;
            metricGrid.BackgroundColor=panel;
            metricGrid.BorderStyle=BorderStyle.None;
            metricGrid.AllowUserToAddRows=false;
            metricGrid.AllowUserToDeleteRows=false;
            metricGrid.AllowUserToOrderColumns=false;
            metricGrid.ReadOnly=true;
            metricGrid.RowHeadersVisible=false;
            metricGrid.SelectionMode=DataGridViewSelectionMode.CellSelect;
            metricGrid.MultiSelect=false;
            metricGrid.AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.DisplayedCells;
            metricGrid.ScrollBars=ScrollBars.Both;
            metricGrid.EnableHeadersVisualStyles=false;
            metricGrid.ColumnHeadersDefaultCellStyle.BackColor=ThemePalette.GridHeaderBgDark;
            metricGrid.ColumnHeadersDefaultCellStyle.ForeColor=Color.White;
            metricGrid.ColumnHeadersDefaultCellStyle.Alignment=DataGridViewContentAlignment.MiddleCenter;
            metricGrid.ColumnHeadersDefaultCellStyle.WrapMode=DataGridViewTriState.True;
            metricGrid.DefaultCellStyle.BackColor=panel;
            metricGrid.DefaultCellStyle.ForeColor=Color.White;
            metricGrid.DefaultCellStyle.Alignment=DataGridViewContentAlignment.MiddleCenter;
            metricGrid.DefaultCellStyle.Padding=new Padding(7,5,7,5);
            metricGrid.DefaultCellStyle.SelectionBackColor=Color.FromArgb(14,103,137);
            metricGrid.DefaultCellStyle.SelectionForeColor=Color.White;
            metricGrid.RowTemplate.Height=62;metricGrid.ColumnHeadersHeight=58;
            metricGrid.AlternatingRowsDefaultCellStyle.BackColor=Color.FromArgb(14,37,59);
            foreach(string c in new[]{"轴/数据","超调量(%)","上升时间(s)","调节时间(s)","稳态/平均值","幅值","RMSE","IAE","ISE","最大PWM偏差(μs)","PWM饱和时长(s)","实测延迟(s)"})metricGrid.Columns.Add(c,c);
            // Sorting is turned off so the rows keep their fixed axis order. Freezing the label
            // column keeps it visible while the other eleven columns scroll sideways.
            foreach(DataGridViewColumn c in metricGrid.Columns){c.MinimumWidth=c.Index==0?145:105;c.SortMode=DataGridViewColumnSortMode.NotSortable;}metricGrid.Columns[0].Frozen=true;
            // The match is OrdinalIgnoreCase on Convert.ToString of the value, so "NULL" and
            // "null" are both dimmed and italic. A null cell value becomes an empty string and
            // keeps the normal style. A new italic Font is created on every formatting event for a
            // matching cell.
            metricGrid.CellFormatting+=delegate(object sender,DataGridViewCellFormattingEventArgs e){if(string.Equals(Convert.ToString(e.Value),"NULL",StringComparison.OrdinalIgnoreCase)){e.CellStyle.ForeColor=DimmedText;e.CellStyle.Font=new Font(metricGrid.Font,FontStyle.Italic);}};
            AddNullMetricRows();
        }
        /// <summary>
        /// Clears every row and adds nine, one for each angle, rate and acceleration axis. Each row
        /// has eleven "NULL" cells after its label, one for each metric column, so calling this
        /// resets any shown results.
        /// </summary>
        private void AddNullMetricRows()
        {
            metricGrid.Rows.Clear();
            foreach(string axis in new[]{"角度 ROLL","角度 PITCH","角度 YAW","角速度 ROLL","角速度 PITCH","角速度 YAW","加速度 X","加速度 Y","加速度 Z"})metricGrid.Rows.Add(axis,"NULL","NULL","NULL","NULL","NULL","NULL","NULL","NULL","NULL","NULL","NULL");
        }
        /// <summary>
        /// Reads at most 32768 bytes per pass and loops while the port stays open and BytesToRead
        /// is positive. Bytes from a port that is no longer serialSignalPort are read but dropped,
        /// and the handler returns. When Read returns fewer bytes than the buffer holds, a trimmed
        /// copy goes to the parser so stale zero bytes are never parsed. Any exception is recorded
        /// and turned into a recovery request for this port.
        /// </summary>
        private void SerialData(object sender,SerialDataReceivedEventArgs e){var port=sender as SerialPort;if(port==null)return;try{while(port.IsOpen){int available=port.BytesToRead;if(available<=0)break;int n=Math.Min(available,32768);var b=new byte[n];int read=port.Read(b,0,n);if(read<=0)break;if(!ReferenceEquals(port,serialSignalPort))return;serialSignal.AddBytes(read,uiRefreshClock.ElapsedMilliseconds);if(read==b.Length){parser.Feed(b);FeedCommunicationText(b,read);}else{var actual=b.Take(read).ToArray();parser.Feed(actual);FeedCommunicationText(actual,read);}}}
            catch(Exception exception){StationDiagnostics.RecordException("SerialData",exception);ScheduleSerialRecovery(port,exception.Message);}
        }
        /// <summary>
        /// Port error events take the same recovery path as read exceptions, with the error type
        /// added to the logged reason.
        /// </summary>
        private void SerialError(object sender,SerialErrorReceivedEventArgs e)
        {
            ScheduleSerialRecovery(sender as SerialPort,"串口接收错误："+e.EventType);
        }
        /// <summary>
        /// Can be called from the receive thread, so all state changes are posted to the UI thread.
        /// If BeginInvoke throws, for example during teardown, the request is dropped without
        /// notice.
        /// </summary>
        private void ScheduleSerialRecovery(SerialPort source,string reason)
        {
            if(source==null||formClosing||IsDisposed)return;
            try
            {
                BeginInvoke(new MethodInvoker(delegate
                {
                    // The checks run again on the UI thread because the state can change between
                    // posting and running. Reports from a port that is no longer `serial`, and
                    // repeat reports while a reconnect is scheduled or a connect is in progress,
                    // are ignored. This way a burst of errors produces only one recovery.
                    if(formClosing||!ReferenceEquals(source,serial)||reconnectScheduled||connectionAttempting)return;
                    var port=source.PortName;var baud=source.BaudRate;
                    // Port name and baud are saved before any close. Clearing
                    // boardCommandChannelReady lets UiTick show its board-ready message again once
                    // samples return.
                    reconnectScheduled=true;pendingReconnectPort=port;pendingReconnectBaud=baud;boardCommandChannelReady=false;
                    AppendCommunicationLog("链路异常："+reason);
                    if(!autoReconnectBox.Checked){CancelAutomaticReconnect();return;}
                    // The port stays open while a parameter send is running; SerialReconnectTick
                    // also waits for that send before it touches the port.
                    if(!parameterSendBusy){try{source.Close();}catch{}}
                    SetConnectionUi("● 链路中断\n"+port,Color.DarkOrange,"状态：接收异常，正在自动恢复连接","取消重连",Color.FromArgb(205,113,15));
                    // Backdating the last attempt by 1000 ms lets the first retry pass the 1200 ms
                    // gate in SerialReconnectTick about 200 ms later. For example, if now is
                    // 50000, last becomes 49000 and a tick at 50200 may retry.
                    lastAutoReconnectAttemptMs=uiRefreshClock.ElapsedMilliseconds-1000;
                    serialReconnectTimer.Start();
                }));
            }
            catch{}
        }
        /// <summary>
        /// Called repeatedly by serialReconnectTimer. It stops the timer once reconnecting is no
        /// longer wanted and otherwise waits until any parameter send has finished.
        /// </summary>
        private void SerialReconnectTick(object sender,EventArgs e)
        {
            if(formClosing||!autoReconnectBox.Checked||!reconnectScheduled||string.IsNullOrWhiteSpace(pendingReconnectPort)){serialReconnectTimer.Stop();return;}
            if(parameterSendBusy)return;
            var now=uiRefreshClock.ElapsedMilliseconds;
            if(serial.IsOpen)
            {
                // 必须真正收到 ANO 遥测才停止恢复；串口仅处于打开状态
                // 不算恢复成功。
                if(receivedTelemetrySinceManualConnect&&lastSampleArrivalMs>=0&&now-lastSampleArrivalMs<Math.Max(1000,alertLinkLossMs))
                {
                    pendingReconnectPort="";reconnectScheduled=false;serialReconnectTimer.Stop();
                    AppendCommunicationLog("自动重连完成：已恢复有效 ANO 遥测。");
                    return;
                }
                // The port is open but no fresh telemetry has arrived. The port is released only
                // after max(3500, alertLinkLossMs+1000) ms since the last attempt; with
                // alertLinkLossMs of 3000 that is 4000 ms.
                if(now-lastAutoReconnectAttemptMs<Math.Max(3500,alertLinkLossMs+1000))return;
                // After this close the code falls through. Because at least 3500 ms have passed,
                // the 1200 ms gate below passes and the port check and reopen happen in the same
                // tick.
                var staleSerial=serial;
                try{staleSerial.Close();}catch{}
                AppendCommunicationLog("串口已重新打开但仍无有效遥测，继续尝试释放并重连。");
            }
            // At most one open attempt per 1200 ms, and none while a connect is already in
            // progress.
            if(connectionAttempting||now-lastAutoReconnectAttemptMs<1200)return;
            // 只有配置端口真实出现后才尝试打开；端口不存在时绝不打开。
            if(!SerialPort.GetPortNames().Any(x=>string.Equals(x,pendingReconnectPort,StringComparison.OrdinalIgnoreCase)))
            {
                SetConnectionUi("● 等待端口恢复\n"+pendingReconnectPort,Color.DarkOrange,"状态：板端断电或端口尚未重新出现；检测到后自动连接","取消重连",Color.FromArgb(205,113,15));
                return;
            }
            // The saved port and baud are put back into the connection fields before
            // ToggleConnection is called.
            portBox.Text=pendingReconnectPort;baudBox.Text=pendingReconnectBaud.ToString(CultureInfo.InvariantCulture);
            // Resetting receivedTelemetrySinceManualConnect means the success check above needs
            // telemetry from this new attempt. reconnectScheduled stays true so later ticks keep
            // checking.
            lastAutoReconnectAttemptMs=now;reconnectScheduled=true;receivedTelemetrySinceManualConnect=false;
            ToggleConnection(null,EventArgs.Empty);
        }
        /// <summary>
        /// Runs on the UI timer. Each tick moves new samples into the telemetry lists, refreshes
        /// live views and status at their own throttles, and sets the next timer interval.
        /// </summary>
        private void UiTick(object sender,EventArgs e)
        {
            var now=uiRefreshClock.ElapsedMilliseconds;
            // The lateness of this tick is the measured gap minus the requested interval. With a
            // 33 ms interval and a 50 ms gap, 17 ms is reported to the load budget.
            if(lastUiDispatchAt>=0)
                StationUiLoadBudget.NoteDelay(now-lastUiDispatchAt-uiTimer.Interval);
            lastUiDispatchAt=now;
            AdvanceMonitorHandoff(uiRefreshClock.ElapsedMilliseconds);
            // Times only this tick's work. The result feeds the load budget and decides the slower
            // interval at the end of the tick.
            uiWorkClock.Restart();
            // 锁只保护到达的队列搬运；波形/监控构建时不持有接收线程需要的锁。
            uiBatch.Clear();
            int remaining;
            lock(pending)
            {
                // At most 4096 samples are taken per tick, so a backlog is spread over several
                // ticks. The count left behind raises the timer interval when it exceeds 600.
                int take=Math.Min(4096,pending.Count);
                while(take-->0)uiBatch.Add(pending.Dequeue());
                remaining=pending.Count;
            }
            // True only when live plotting is on and this tick brought samples. It decides whether
            // the envelope index is updated and whether a wave rebuild is requested.
            var waveTransitionQueued=liveWavePlotting&&uiBatch.Count>0;
            for(int index=0;index<uiBatch.Count;index++)
            {
                var sample=uiBatch[index];
                CaptureMonitorSample(sample);
                telemetry.Add(sample);
                if(liveWavePlotting)
                {
                    // The first sample after live plotting starts, when the start time is still
                    // NaN, sets the time and UTC origin for the wave data.
                    if(double.IsNaN(liveWaveStartTime))
                    {
                        liveWaveStartTime=sample.T;
                        liveWaveOriginUtc=sample.ReceivedUtc;
                    }
                    // Wave samples get times relative to that origin, clamped at zero. A start T
                    // of 12.5 and a sample T of 13.0 give 0.5 s.
                    var waveSample=CloneSampleAtTime(sample,Math.Max(0,sample.T-liveWaveStartTime));
                    waveTelemetry.Add(waveSample);
                }
            }
            if(waveTransitionQueued) EnsureWaveEnvelopeIndex();
            // waveTransitionRenderPending carries a requested rebuild over several ticks. Samples
            // that arrive during an animation or on another page are drawn once the wave page is
            // shown and idle. Rebuilds are then limited to one every 100 ms, or every 200 ms when
            // animation is not allowed.
            if(waveTransitionQueued||waveTransitionRenderPending)
            {
                waveTransitionRenderPending=true;
                // 页面或标签切换动画进行中时推迟重建波形，只在数据波形页按间隔重建。
                if(!pageTransitionCurtain.HasFrame
                    &&!tabTransitions.Values.Any(state=>state.Active.HasFrame)
                    &&string.Equals(currentPageName,"数据波形",StringComparison.Ordinal))
                {
                    var rebuildInterval=StationUiLoadBudget.AnimationAllowed?100:200;
                    if(uiRefreshClock.ElapsedMilliseconds-lastWaveRenderRebuildMs>=rebuildInterval)
                    {
                        RebuildSingleWaveRenderForCurrentView();
                        lastWaveRenderRebuildMs=uiRefreshClock.ElapsedMilliseconds;
                        waveTransitionRenderPending=false;
                    }
                }
            }
            // Only the newest sample of the batch drives the live view, which saves work when many
            // samples arrive at once. Monitor full screen skips this update.
            if(uiBatch.Count>0&&!monitorFullScreen)
            {
                UpdateLive(uiBatch[uiBatch.Count-1],true);
            }
            else if(uiBatch.Count==0&&currentPageName=="飞控状态"&&!string.Equals(lastLiveVisualPage,currentPageName)&&telemetry.Count>0)
            {
                // 本帧没有新样本；跳回飞控状态页时用最近的样本刷新一次状态图。
                UpdateLive(telemetry[telemetry.Count-1],false);
            }
            // Saving the page makes the one-off refresh on return to the flight status page happen
            // only on the tick the page changed.
            lastLiveVisualPage=currentPageName;

            var statusNow=uiRefreshClock.ElapsedMilliseconds;
            if(cameraRecording)cameraState.Text="● 正在录像 · "+cameraRecordingClock.Elapsed.ToString(@"hh\:mm\:ss");
            PollHcPcAdapter(statusNow);
            EvaluateTelemetryAlerts(statusNow);
            // Frame counters and signal status are refreshed at most every 500 ms.
            if(statusNow-lastFrameStatusUpdateMs>=500)
            {
                var validFrames=parser.ValidFrames;
                var badFrames=parser.BadFrames;
                UpdateSerialSignalStatus(statusNow,validFrames,badFrames);

                // 这里只低频刷新状态文本。

                lastFrameStatusUpdateMs=statusNow;
            }
            // Link-ready labels and wave scaling are touched only on ticks that actually brought
            // samples.
            if(uiBatch.Count>0)
            {
                if(serial.IsOpen)
                {
                    var connectedPort=serial.PortName;
                    // 没有上位机软件时，能成功发送并接收参数回包就足以确认电路板
                    // 在线，不应把“通信软件路径未填写”误判为板卡不可用。
                    if(string.IsNullOrWhiteSpace(communicationSoftwarePath.Text))
                    {
                        // The text is written when the channel becomes ready, so a command's
                        // own result in commandState is not overwritten on the next tick.
                        if(!boardCommandChannelReady&&!calibrationRunning)
                        {
                            commandState.Text="地面站串口：电路板连接成功，可收发参数或开始校准";
                            commandState.ForeColor=Color.LimeGreen;
                        }
                        boardCommandChannelReady=true;
                    }
                    // The StartsWith check stops the labels and button from being rewritten on
                    // every tick. UpdateSerialSignalStatus replaces this text when the signal
                    // degrades, so this block runs again when samples return.
                    if(!connectionState.Text.StartsWith("● ANO 帧正常接收",StringComparison.Ordinal))
                    {
                        connectionState.Text="● ANO 帧正常接收\n"+connectedPort+" · "+serial.BaudRate+" bps";
                        connectionState.ForeColor=Color.LimeGreen;serialDetail.Text="状态：ANO 数据接收正常（"+connectedPort+"）";
                        serialDetail.ForeColor=Color.LimeGreen;connectButton.Text="断开 "+connectedPort;SetButtonState(connectButton,"positive");
                        topLinkStatus.Text="连接对象\r\n"+connectedPort+" 在线";topLinkStatus.ForeColor=ThemePalette.SuccessDark;
                    }
                }
                // Wave rescaling runs on the wave page at most every 200 ms, or every 400 ms under
                // load.
                if(liveWavePlotting&&string.Equals(currentPageName,"数据波形",StringComparison.Ordinal))
                {if(statusNow-lastWaveScaleUpdateMs>=(StationUiLoadBudget.AnimationAllowed?200:400)){ApplyWaveScale();lastWaveScaleUpdateMs=statusNow;}}
            }
            // The persistent header is refreshed at most every 200 ms.
            if(statusNow-lastHeaderRefreshAt>=200){UpdatePersistentHeader();lastHeaderRefreshAt=statusNow;}
            RefreshMonitor(statusNow);

            // Work time goes to the same NoteDelay as dispatch lateness, so both slow ticks and
            // late ticks reduce the animation budget.
            uiWorkClock.Stop();
            StationUiLoadBudget.NoteDelay(uiWorkClock.ElapsedMilliseconds);
            // A tick counts as active when samples arrived or a live view, recording or simulation
            // needs regular redraws.
            var activeTimedPage=uiBatch.Count>0||liveWavePlotting||monitorFullScreen||cameraRecording||simulationTimer.Enabled;
            if(!Visible||WindowState==FormWindowState.Minimized||!activeTimedPage)
            {
                // 隐藏、最小化或没有活动内容时降低刷新频率。
                uiTimer.Interval=125;
                return;
            }
            // 动画预算降级、队列积压或本帧工作耗时过长时降频刷新。
            if(!StationUiLoadBudget.AnimationAllowed||remaining>600||uiWorkClock.ElapsedMilliseconds>28)
            {
                // 66 ms is used when animation is not allowed, more than 600 samples remain
                // queued, or this tick's work took over 28 ms. Otherwise the interval is 33 ms.
                uiTimer.Interval=66;
            }
            else
            {
                uiTimer.Interval=33;
            }
        }

        /// <summary>
        /// Gets the byte total, telemetry count and a state string from serialSignal, then updates
        /// the frame counter, the top telemetry label and, when the port is open, the connection
        /// labels.
        /// </summary>
        private void UpdateSerialSignalStatus(long now,int validFrames,int badFrames)
        {
            long totalBytes;long currentTelemetryMs;
            var signalState=serialSignal.State(now,out totalBytes,out currentTelemetryMs);
            frameState.Text=string.Format("接收 {0:N0} 字节 · 遥测 {1:N0}\n有效帧 {2:N0} · 校验失败 {3:N0}",
                totalBytes,currentTelemetryMs,validFrames,badFrames);
            // From 1,000,000 bytes upward the total is shown in MiB, dividing by 1048576.
            // 1,000,000 bytes shows "0.954" rounded to "1.0 MiB"; 999,999 is shown as plain bytes.
            var telemetryStatus=totalBytes>=1000000
                ?"接收 "+(totalBytes/1048576.0).ToString("0.0")+" MiB"
                :"接收 "+totalBytes.ToString("N0")+" 字节";
            // With the port closed, the label is grey and shows either the external-adapter note
            // or the byte total.
            if(!serial.IsOpen)
            {
                UpdateTelemetryStatus("遥测状态\r\n"+(hcPcAdapterActive
                    ?"外部软件接收\r\n字节统计未提供"
                    :"串口未连接\r\n"+telemetryStatus),Color.Silver);
            }
            else
            {
                // The colour follows the exact state string; any state other than the two named
                // ones gets the warning colour.
                var signalColor=signalState=="遥测正常"?ThemePalette.SuccessDark
                    :signalState=="等待回传"?ThemePalette.MutedDark:ThemePalette.WarnDark;
                UpdateTelemetryStatus("遥测状态\r\n"+signalState+"\r\n"+telemetryStatus,signalColor);
                // During connecting or reconnecting, only the top label is updated, so the
                // reconnect code keeps control of the connection labels.
                if(connectionAttempting||reconnectScheduled)return;
                var byteSummary=" 本次接收 "+totalBytes.ToString("N0")
                    +" 字节，有效遥测 "+currentTelemetryMs.ToString("N0")+" 帧。";
                if(signalState=="遥测正常")
                {
                    serialDetail.Text="状态：ANO 遥测正常。"+byteSummary;
                    serialDetail.ForeColor=signalColor;
                }
                else
                {
                    // The reason text is chosen by the state string, and any state not listed
                    // falls into the stopped-transmission message.
                    var signalReason=signalState=="有数据 · 无有效遥测"
                        ?"串口收到字节，但近 2 秒未解析出有效遥测；疑似乱码、波特率或协议不匹配。"
                        :signalState=="等待回传"
                            ?"串口已打开，尚未收到任何字节。"
                            :"近 2 秒没有收到数据，回传已停止；此前已接收 "+totalBytes.ToString("N0")+" 字节。";
                    connectionState.Text="● "+signalState+"\n"+serial.PortName+" · "+serial.BaudRate+" bps";
                    connectionState.ForeColor=signalColor;
                    serialDetail.Text="状态："+signalReason+byteSummary;
                    serialDetail.ForeColor=signalColor;
                }
            }
        }
        /// <summary>
        /// Assigns colour and text only when they differ, so refreshing with the same status causes
        /// no control update.
        /// </summary>
        private void UpdateTelemetryStatus(string text,Color color)
        {
            if(!topFrameStatus.ForeColor.Equals(color))topFrameStatus.ForeColor=color;
            if(!string.Equals(topFrameStatus.Text,text,StringComparison.Ordinal))topFrameStatus.Text=text;
        }
        /// <summary>
        /// Sets the X window and Y ranges of every chart area from the wave data and the scroll,
        /// zoom and manual-Y controls. waveScaleApplying, cleared in finally, makes a nested call
        /// made during the update return at once.
        /// </summary>
        private void ApplyWaveScale()
        {
            if(waveChart.IsDisposed||waveChart.ClientSize.Width<2||waveChart.ClientSize.Height<2)return;
            if(waveScaleApplying||resettingWaveZoom)return;
            waveScaleApplying=true;
            try
            {
                // Multi mode uses its own scaling and skips everything below.
                if(IsMultiTeeMode)
                {
                    ApplyMultiTeeScale();
                    waveChart.Invalidate(false);
                    return;
                }
                if(waveTelemetry.Count==0)
                {
                    EnsureWaveAxes();
                    return;
                }
                var singleCompare=IsSingleQuantityCompareMode;
                // t0 and t1 are taken from the first and last wave samples, so the sample list is
                // read as ordered by time.
                var t0=waveTelemetry[0].T;var t1=waveTelemetry[waveTelemetry.Count-1].T;
                var fixedSpan=(double)xSpan.Value;var sourceSpan=Math.Max(0,t1-t0);
                // If a visible area is zoomed on X, its view width is used as the scroll window
                // instead of the fixed span.
                var visibleZoomedArea=waveChart.ChartAreas.Cast<ChartArea>().FirstOrDefault(a=>a.Visible&&a.AxisX.ScaleView.IsZoomed);
                var waveWindow=visibleZoomedArea==null?fixedSpan:visibleZoomedArea.AxisX.ScaleView.ViewMaximum-visibleZoomedArea.AxisX.ScaleView.ViewMinimum;
                // The scroller is enabled and shown only when the data is longer than the window.
                var scrollable=sourceSpan>waveWindow;
                waveScroll.Enabled=scrollable;
                var scrollPanelVisibleChanged=waveScrollPanel.Visible!=scrollable;
                if(scrollPanelVisibleChanged)
                    waveScrollPanel.Visible=scrollable;
                // Only relayout the wave page when the scroller itself
                // appears or disappears.
                if(scrollPanelVisibleChanged&&pages.ContainsKey("数据波形"))
                    pages["数据波形"].PerformLayout();
                // Scroll offset: when zoomed it is the view start relative to t0; when following
                // the tail it is the largest offset; otherwise the current value clamped to that
                // largest offset. With 30 s of data and a 10 s window, following the tail gives
                // offset 20.
                var visibleSpan=Math.Max(0,sourceSpan-waveWindow);
                var offset=visibleZoomedArea!=null
                    ?visibleZoomedArea.AxisX.ScaleView.ViewMinimum-t0
                    :waveFollowTail?visibleSpan:Math.Min(visibleSpan,waveScroll.Value);
                waveScroll.SetRange(sourceSpan,waveWindow,offset);
                // The window start is read back from waveScroll after SetRange. The window end
                // always uses the fixed span, even when zoomed.
                var windowStart=visibleSpan<=0?Math.Max(0,t0):t0+waveScroll.Value;
                var windowEnd=windowStart+fixedSpan;
                foreach(ChartArea area in waveChart.ChartAreas)
                {
                    // The axis end is the window end, cut to the data end or the fixed span, and
                    // kept 0.001 past the start. With t1=4, a 10 s span and start 0, the end is
                    // 10, so short data still fills a full span.
                    var max=Math.Max(Math.Max(0,windowStart)+0.001,Math.Min(Math.Max(t1,fixedSpan),windowEnd));
                    var zoomedX=area.AxisX.ScaleView.IsZoomed;
                    var yScaleZoomed=area.AxisY.ScaleView.IsZoomed;
                    // A zoomed X axis keeps its view. Bounds snap to whole steps only when all
                    // data is shown or the data fits in the span.
                    if(!zoomedX)SetWaveTimeAxis(area.AxisX,Math.Max(0,windowStart),max,waveShowingAllData||sourceSpan<=fixedSpan);
                    var areaMin=zoomedX?area.AxisX.ScaleView.ViewMinimum:windowStart;
                    var areaMax=zoomedX?area.AxisX.ScaleView.ViewMaximum:windowEnd;
                    // In single-quantity compare mode, an area named "C" plus a digit uses that
                    // digit as its quantity, so "C3" gives 3. Other areas use the selected
                    // quantity, with -1 clamped to 0.
                    var quantityIndex=singleCompare&&area.Name.Length==2&&area.Name[0]=='C'
                        ?area.Name[1]-'0'
                        :Math.Max(0,waveQuantity.SelectedIndex);
                    if(!autoY.Checked)
                    {
                        if(!yScaleZoomed)
                        {
                            var halfRange=(double)manualY.Value;
                            // Manual Y: quantity 0 splits the full range into about ten ticks of
                            // at least 1, others into about six. A half range of 30 gives a step
                            // of 6 for quantity 0 and 10 otherwise.
                            var majorInterval=quantityIndex==0
                                ?Math.Max(1,NiceWaveStep(halfRange*2/10))
                                :NiceWaveStep(halfRange*2/6);
                            // Quantity 5 starts at zero instead of minus the half range.
                            area.AxisY.Minimum=quantityIndex==5?0:-halfRange;
                            area.AxisY.Maximum=halfRange;
                            area.AxisY.Interval=majorInterval;
                            area.AxisY.LabelStyle.Format=AxisNumberFormat(majorInterval);
                            area.AxisY.MinorGrid.Enabled=false;
                        }
                        RefineWaveZoomTicks(area);
                    }
                    else
                    {
                        // Auto Y uses only enabled series in this area whose names do not start
                        // with "__", limited to the current X window.
                        var values=new List<double>();
                        foreach(Series series in waveChart.Series)
                            if(!series.Name.StartsWith("__")&&series.Enabled&&series.ChartArea==area.Name)
                                CollectWaveValuesInRange(series,areaMin,areaMax,values);
                        var degreeScale=quantityIndex==0;
                        // Quantities 2, 4 and 5 get ranges fitted to the data; 1, 3 and any index
                        // above 5 get ranges centred on zero. Fallback half ranges are 10, 50, 12
                        // and 10 for quantities 0 to 3, and 1 for all others.
                        var symmetricRange=quantityIndex!=0&&quantityIndex!=2&&quantityIndex!=4&&quantityIndex!=5;
                        var fallback=degreeScale?10:quantityIndex==1?50:quantityIndex==2?12:quantityIndex==3?10:1;
                        if(!yScaleZoomed)
                        {
                            if(degreeScale)SetDegreeAxisRange(area.AxisY,values,fallback);
                            else SetReadableAxisRange(area.AxisY,values,symmetricRange,false,fallback);
                        }
                        RefineWaveZoomTicks(area);
                    }
                }
                waveChart.Invalidate(false);
            }
            finally
            {
                waveScaleApplying=false;
            }
        }
        /// <summary>
        /// Adds the finite Y values of points whose X lies in [minimumX, maximumX]; NaN and
        /// infinite values are skipped.
        /// </summary>
        private static void CollectWaveValuesInRange(Series series,double minimumX,double maximumX,List<double> destination)
        {
            if(series==null||destination==null||series.Points.Count==0)return;
            // 波形数据沿 X 单调增加；二分法跳到窗口起点，避免每次
            // 自动刻度刷新都扫描整段数据。
            var lower=0;var upper=series.Points.Count;
            // Lower-bound search for the first point with X at or above minimumX. With X values 0,
            // 0.1, 0.2, 0.3 and a minimum of 0.25, scanning starts at 0.3.
            while(lower<upper)
            {
                var middle=lower+(upper-lower)/2;
                if(series.Points[middle].XValue<minimumX)lower=middle+1;
                else upper=middle;
            }
            for(var index=lower;index<series.Points.Count;index++)
            {
                var point=series.Points[index];
                if(point.XValue>maximumX)break;
                var value=point.YValues[0];
                if(!double.IsNaN(value)&&!double.IsInfinity(value))destination.Add(value);
            }
        }
        /// <summary>
        /// Returns 0.5 or a whole number of at least 1, and 1 for zero, negative, NaN or infinite
        /// input. For example, 0.2 gives 0.5, 0.7 gives 1 and 2.3 gives 3.
        /// </summary>
        private double NiceWaveStep(double raw)
        {
            if(raw<=0||double.IsNaN(raw)||double.IsInfinity(raw))return 1;
            if(raw<=0.5)return 0.5;
            return Math.Max(1,Math.Ceiling(raw));
        }
        /// <summary>
        /// Degree axes: a finite spread of less than 10 is widened to 10 around its centre, and the
        /// bounds snap outward to whole steps. Values 3 to 5 give -1 to 9 with step 1. Values -37
        /// to 52 give step 9 and bounds -45 to 54.
        /// </summary>
        private void SetDegreeAxisRange(Axis axis,IEnumerable<double> source,double fallbackHalfRange)
        {
            var values=source==null?new List<double>():source.Where(x=>!double.IsNaN(x)&&!double.IsInfinity(x)).ToList();
            var minimum=values.Count==0?-fallbackHalfRange:values.Min();
            var maximum=values.Count==0?fallbackHalfRange:values.Max();
            var span=maximum-minimum;
            if(span<10){var center=(minimum+maximum)*.5;minimum=center-5;maximum=center+5;span=10;}
            var majorInterval=Math.Max(1,NiceWaveStep(span/10));
            var niceMinimum=Math.Floor(minimum/majorInterval)*majorInterval;
            var niceMaximum=Math.Ceiling(maximum/majorInterval)*majorInterval;
            // Keeps the maximum above the minimum if both snap to the same value.
            if(niceMaximum<=niceMinimum)niceMaximum=niceMinimum+majorInterval*2;
            axis.Minimum=niceMinimum;
            axis.Maximum=niceMaximum;
            axis.Interval=majorInterval;
            axis.LabelStyle.Format=AxisNumberFormat(majorInterval);
            axis.LabelStyle.IsStaggered=false;
            axis.MinorGrid.Enabled=false;
        }
        /// <summary>
        /// Picks the number of decimals from the step so that neighbouring labels differ; a step
        /// below 0.001 uses scientific notation.
        /// </summary>
        private string AxisNumberFormat(double step)
        {
            if(step>=1)return "0";
            if(step>=0.1)return "0.0";
            if(step>=0.01)return "0.00";
            if(step>=0.001)return "0.000";
            return "0.###E+0";
        }
        /// <summary>
        /// No finite values: the range is ±fallback with a step of about a third of it, so 50 gives
        /// a step of 17. Otherwise there are two modes, a symmetric one and a padded min/max one.
        /// </summary>
        private void SetReadableAxisRange(Axis axis,IEnumerable<double> source,bool symmetric,bool includeZero,double fallbackHalfRange)
        {
            var values=source==null?new List<double>():source.Where(x=>!double.IsNaN(x)&&!double.IsInfinity(x)).ToList();
            if(values.Count==0)
            {
                var fallback=Math.Max(0.001,fallbackHalfRange);
                var step=NiceWaveStep(fallback/3);
                axis.Minimum=-fallback;axis.Maximum=fallback;axis.Interval=step;
                axis.LabelStyle.Format=AxisNumberFormat(step);
                return;
            }
            var min=values.Min();var max=values.Max();
            if(includeZero){min=Math.Min(0,min);max=Math.Max(0,max);}
            // Symmetric mode: 8% headroom above the largest magnitude, about six steps across the
            // range, and at least two steps each side. Values -4 to 7 give 7.56, step 3 and a
            // range of ±9.
            if(symmetric)
            {
                var halfRange=Math.Max(Math.Abs(min),Math.Abs(max));
                if(halfRange<1e-9)halfRange=Math.Max(0.001,fallbackHalfRange*0.1);
                var desiredHalfRange=halfRange*1.08;
                var step=NiceWaveStep(desiredHalfRange*2/6);
                var finalHalfRange=Math.Max(step*2,Math.Ceiling(desiredHalfRange/step)*step);
                axis.Minimum=-finalHalfRange;axis.Maximum=finalHalfRange;axis.Interval=step;
                axis.LabelStyle.Format=AxisNumberFormat(step);
            }
            else
            {
                var span=max-min;if(span<1e-9){var flatPadding=Math.Max(Math.Abs(max)*.08,Math.Max(.001,fallbackHalfRange*.1));min-=flatPadding;max+=flatPadding;span=max-min;}
                // Padding is the larger of 35% of a step and 8% of the span, and the bounds snap
                // outward. Values 2 to 8 give step 2, padding 0.7 and a range of 0 to 10. Flat
                // data is first spread by a small padding.
                var step=NiceWaveStep(span*1.16/6);var padding=Math.Max(step*.35,span*.08);
                axis.Minimum=Math.Floor((min-padding)/step)*step;
                axis.Maximum=Math.Ceiling((max+padding)/step)*step;
                if(axis.Maximum<=axis.Minimum)axis.Maximum=axis.Minimum+step*2;
                axis.Interval=step;
                axis.LabelStyle.Format=AxisNumberFormat(step);
            }
            axis.LabelStyle.IsStaggered=false;axis.MinorGrid.Enabled=false;
        }
        /// <summary>
        /// Time axis starting at zero or later, at least 0.001 wide, with about seven unrotated
        /// labels that are not auto-fitted.
        /// </summary>
        private void SetReadableTimeAxis(Axis axis,double minimum,double maximum)
        {
            minimum=Math.Max(0,minimum);
            maximum=Math.Max(minimum+.001,maximum);
            var step=NiceWaveStep((maximum-minimum)/7);
            axis.Minimum=minimum;axis.Maximum=maximum;axis.Interval=step;
            axis.LabelStyle.Format=AxisNumberFormat(step);
            axis.LabelStyle.Angle=0;axis.LabelStyle.IsStaggered=false;axis.IsLabelAutoFit=false;
            axis.LabelAutoFitStyle=LabelAutoFitStyles.None;axis.LabelStyle.TruncatedLabels=false;
            axis.MinorGrid.Enabled=false;
        }
        // 时间从左到右增长；alignBounds 时窗口起止按步长向外对齐。
        // 亚秒步长显示一位小数，避免不同主刻度被四舍五入成相同的整秒标签。
        private void SetWaveTimeAxis(Axis axis,double minimum,double maximum,bool alignBounds=true)
        {
            minimum=Math.Max(0,minimum);
            maximum=Math.Max(minimum+.001,maximum);
            var span=maximum-minimum;
            var step=span<1?Math.Min(1,NiceWaveStep(span/10)):NiceWaveStep(span/12);
            if(alignBounds)
            {
                minimum=Math.Floor(minimum/step)*step;
                maximum=Math.Ceiling(maximum/step)*step;
            }
            axis.Minimum=minimum;
            // The axis stays at least one step wide after alignment, and the major grid uses the
            // same step as the labels.
            axis.Maximum=Math.Max(minimum+step,maximum);axis.Interval=step;
            AnchorWaveTicks(axis,step);
            axis.LabelStyle.Format=AxisNumberFormat(step);
            axis.LabelStyle.Angle=0;axis.LabelStyle.IsStaggered=false;
            axis.IsLabelAutoFit=false;axis.LabelAutoFitStyle=LabelAutoFitStyles.None;
            axis.LabelStyle.TruncatedLabels=false;axis.MajorGrid.Enabled=true;
            axis.MajorGrid.Interval=step;axis.MinorGrid.Enabled=false;
        }
    }
}
