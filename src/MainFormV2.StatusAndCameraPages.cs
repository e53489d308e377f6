/*
 * Builds two pages of the ground-station form: a flight-controller status page and a camera page.
 * The status page has two boxes. The left box holds a horizon, a three-row X/Y/Z grid and nine
 * trend controls. The right box splits between a 3D model and a seven-row detail grid. Each page
 * positions its controls with a local layout closure, run once at build time and again on every
 * resize. Camera devices are listed through DirectShow first, with a fallback to probing legacy
 * capture drivers. A connection is either a DirectShowCameraSession or a capture window, and
 * CameraConnected treats the existence of either one as connected.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
namespace WaterRocketGroundStation
{
    public partial class MainFormV2 : StationForm
    {
/// <summary>
/// Creates the status page and its layout closure; both grid setup methods run first so their
/// columns and rows exist before the grids are parented and sized.
/// </summary>
private Panel StatusPage(){Panel p=Page("飞控状态");
Panel hbox=new Panel{BackColor=panel,Padding=new Padding(8)};Label htitle=L("真实飞控姿态",11,cyan);
SetupStatusGrid();
Panel trends=new Panel{BackColor=panel};
foreach(var t in statusTrends)trends.Controls.Add(t);
hbox.Controls.Add(htitle);hbox.Controls.Add(liveFlightMode);hbox.Controls.Add(liveHorizon);hbox.Controls.Add(statusGrid);hbox.Controls.Add(trends);
Panel modelBoxPanel=new Panel{BackColor=panel,Padding=new Padding(8)};Label b=L("真实姿态三维模型　X=Roll　Y=Pitch　Z=Yaw（Z 为箭体纵轴）",11,cyan);
SetupStatusDetailGrid();
SplitContainer modelSplit=new SplitContainer{Orientation=Orientation.Horizontal,BackColor=Color.FromArgb(28,83,108),SplitterWidth=8,Dock=DockStyle.Fill,Panel1MinSize=20,Panel2MinSize=20,Cursor=Cursors.HSplit};
Panel modelTop=new Panel{BackColor=panel,Dock=DockStyle.Fill,Padding=new Padding(8,0,8,6)};
b.AutoSize=false;b.Dock=DockStyle.Top;b.Height=44;b.TextAlign=ContentAlignment.MiddleLeft;
statusModel.Dock=DockStyle.Fill;
statusDetailGrid.Dock=DockStyle.Fill;
modelTop.Controls.Add(statusModel);modelTop.Controls.Add(b);
modelSplit.Panel1.Controls.Add(modelTop);
modelSplit.Panel2.Controls.Add(statusDetailGrid);
modelBoxPanel.Controls.Add(modelSplit);
p.Controls.Add(hbox);p.Controls.Add(modelBoxPanel);
// The left box gets 47% of the width after a 12-pixel gap, and the model box gets the rest, at
// least 100 pixels. Example: W=1012 gives m1=(int)(1000*.47)=470, so the model box starts at 482
// with width 530.
MethodInvoker layout=delegate(){int W=PageWidth(p),H=PageHeight(p),gap=12;int m1=(int)((W-gap)*.47);hbox.SetBounds(0,0,m1,H);modelBoxPanel.SetBounds(m1+gap,0,Math.Max(100,W-m1-gap),H);
htitle.SetBounds(14,10,Math.Max(100,hbox.ClientSize.Width-28),30);liveFlightMode.SetBounds(Math.Max(180,hbox.ClientSize.Width-250),10,230,30);
// Horizon side d is capped by the box width minus 44 and by 620, and floored at 260 or 38% of the
// height. Example: client 470×900 gives min(426,620)=426 and max(260,342)=342, so d=342. The grid
// then sits at y=416, and the trends start at 638 with height 244. The loop tiles
// statusTrends[0..8] three per row, so the array needs at least nine entries.
int d=Math.Min(Math.Min(hbox.ClientSize.Width-44,620),Math.Max(260,(int)(hbox.ClientSize.Height*.38)));liveHorizon.SetBounds((hbox.ClientSize.Width-d)/2,52,d,d);int gy=52+d+22;int gh=210;statusGrid.SetBounds(18,gy,Math.Max(100,hbox.ClientSize.Width-36),gh);int ty=gy+gh+12;int th=Math.Max(90,hbox.ClientSize.Height-ty-18);trends.SetBounds(18,ty,Math.Max(100,hbox.ClientSize.Width-36),th);int tw=Math.Max(80,(trends.ClientSize.Width-12)/3), tgap=Math.Max(20,(trends.ClientSize.Height-12)/3);for(int i=0;i<9;i++)statusTrends[i].SetBounds((i%3)*(tw+6),(i/3)*(tgap+6),tw,tgap);
// Only a split taller than 430 pixels raises both minimum sizes to 180, and the splitter is reset
// to 58% only when it falls outside 220..Height-188. Shorter splits keep the 20-pixel minima.
if(modelSplit.Height>430){if(modelSplit.SplitterDistance<220||modelSplit.SplitterDistance>modelSplit.Height-188)modelSplit.SplitterDistance=(int)(modelSplit.Height*0.58);modelSplit.Panel1MinSize=180;modelSplit.Panel2MinSize=180;}};
// Dragging the splitter forces a relayout of the model's panel and an immediate repaint, instead
// of waiting for the next paint cycle.
modelSplit.SplitterMoved+=delegate{modelTop.PerformLayout();statusModel.Invalidate();statusModel.Update();};
p.Resize+=delegate{layout();};layout();return p;
}
private void SetupStatusDetailGrid(){
    // Columns already present mean the grid was set up before, so returning keeps repeated page
    // builds from duplicating columns and rows.
    if(statusDetailGrid.Columns.Count>0)return;
    statusDetailGrid.BackgroundColor=ThemePalette.GridBgDark;statusDetailGrid.BorderStyle=BorderStyle.None;
    statusDetailGrid.AllowUserToAddRows=false;statusDetailGrid.AllowUserToDeleteRows=false;statusDetailGrid.ReadOnly=true;
    statusDetailGrid.RowHeadersVisible=false;statusDetailGrid.EnableHeadersVisualStyles=false;
    statusDetailGrid.AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill;
    statusDetailGrid.Font=new Font("Microsoft YaHei UI",11.5f);
    statusDetailGrid.ColumnHeadersDefaultCellStyle.BackColor=ThemePalette.GridHeaderBgDark;statusDetailGrid.ColumnHeadersDefaultCellStyle.ForeColor=Color.White;
    statusDetailGrid.ColumnHeadersDefaultCellStyle.Alignment=DataGridViewContentAlignment.MiddleCenter;
    statusDetailGrid.DefaultCellStyle.BackColor=ThemePalette.GridBgDark;statusDetailGrid.DefaultCellStyle.ForeColor=Color.White;
    statusDetailGrid.DefaultCellStyle.Alignment=DataGridViewContentAlignment.MiddleCenter;statusDetailGrid.DefaultCellStyle.Padding=new Padding(6);
    statusDetailGrid.DefaultCellStyle.SelectionBackColor=Color.FromArgb(14,103,137);
    // Rows are 68 pixels and headers 58, taller than the attitude grid's 52 and 48.
    statusDetailGrid.RowTemplate.Height=68;statusDetailGrid.ColumnHeadersHeight=58;
    statusDetailGrid.Columns.Add("group","类别");statusDetailGrid.Columns.Add("item","数据");statusDetailGrid.Columns.Add("value","当前值");
    // Seven fixed rows of category, item and value, with every value starting as the text "NULL".
    string[][] rows={
        new[]{"飞控","飞行模式","NULL"},new[]{"飞控","差分 GPS","NULL"},
        new[]{"飞行","高度 (m)","NULL"},new[]{"飞行","水平速度 (m/s)","NULL"},new[]{"飞行","垂直速度 (m/s)","NULL"},
        new[]{"GPS","纬度 (°)","NULL"},new[]{"GPS","经度 (°)","NULL"}
    };
    foreach(string[] r in rows)statusDetailGrid.Rows.Add(r);
}

/// <summary>
/// Uses the same column-count guard as the detail grid, so setup runs only once per grid.
/// </summary>
private void SetupStatusGrid(){if(statusGrid.Columns.Count>0)return;
    statusGrid.BackgroundColor=ThemePalette.GridBgDark;statusGrid.BorderStyle=BorderStyle.FixedSingle;
    statusGrid.AllowUserToAddRows=false;statusGrid.AllowUserToDeleteRows=false;statusGrid.ReadOnly=true;
    statusGrid.RowHeadersVisible=false;statusGrid.EnableHeadersVisualStyles=false;
    statusGrid.AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill;
    statusGrid.ColumnHeadersDefaultCellStyle.BackColor=ThemePalette.GridHeaderBgDark;statusGrid.ColumnHeadersDefaultCellStyle.ForeColor=Color.White;
    statusGrid.ColumnHeadersDefaultCellStyle.Alignment=DataGridViewContentAlignment.MiddleCenter;
    statusGrid.DefaultCellStyle.BackColor=ThemePalette.GridBgDark;statusGrid.DefaultCellStyle.ForeColor=Color.White;
    statusGrid.DefaultCellStyle.Alignment=DataGridViewContentAlignment.MiddleCenter;statusGrid.DefaultCellStyle.Padding=new Padding(6);
    statusGrid.DefaultCellStyle.SelectionBackColor=Color.FromArgb(14,103,137);statusGrid.DefaultCellStyle.SelectionForeColor=Color.White;
    // Alternate rows use a darker fill so the three physical-quantity rows stay distinguishable.
    statusGrid.AlternatingRowsDefaultCellStyle.BackColor=Color.FromArgb(12,34,54);statusGrid.Font=new Font("Microsoft YaHei UI",12f);
    statusGrid.ColumnHeadersHeight=48;statusGrid.RowTemplate.Height=52;
    statusGrid.Columns.Add("item","真实飞控物理量");
    statusGrid.Columns.Add("x","X / Roll");
    statusGrid.Columns.Add("y","Y / Pitch");
    statusGrid.Columns.Add("z","Z / Yaw");
    // Three rows (attitude angle, angular rate, acceleration), each with "NULL" placeholders in
    // the X, Y and Z columns.
    foreach(var item in new[]{"姿态角 (°)","角速度 (°/s)","加速度 (m/s²)"})statusGrid.Rows.Add(item,"NULL","NULL","NULL");
}

/// <summary>
/// Builds the camera toolbar, the preview host and the scrolling info panel, then enumerates
/// devices before the first layout so the state label's text is in place when its height is
/// measured.
/// </summary>
private Panel CameraPage()
{Panel p=Page("视频跟踪");
    FlowLayoutPanel tools=new FlowLayoutPanel{BackColor=bg,FlowDirection=FlowDirection.LeftToRight,Padding=new Padding(2,3,2,3),WrapContents=true,AutoScroll=false};
    Button refresh=B("刷新摄像头",delegate{RefreshCameraDevices();});refresh.Width=155;
    Button phoneHelp=B("手机摄像头设置",delegate{ShowPhoneCameraHelp();});phoneHelp.Width=170;
    // Opens the Windows camera privacy settings URI. Any exception is swallowed, so a failure to
    // launch shows nothing.
    Button cameraPrivacy=B("相机权限",delegate{try{System.Diagnostics.Process.Start("ms-settings:privacy-webcam");}catch{}});cameraPrivacy.Width=125;
    cameraConnectButton.Text="连接摄像头";cameraConnectButton.Width=165;StyleButton(cameraConnectButton);
    cameraConnectButton.Click+=ToggleCameraConnection;
    cameraRecordButton.Text="开始录像";cameraRecordButton.Width=145;StyleButton(cameraRecordButton);cameraRecordButton.Click+=ToggleCameraRecording;
    Button cameraSource=B("画面参数",delegate{ShowCameraDialog(WM_CAP_DLG_VIDEOSOURCE);});cameraSource.Width=140;
    Button cameraFormat=B("分辨率 / 格式",delegate{ShowCameraDialog(WM_CAP_DLG_VIDEOFORMAT);});cameraFormat.Width=175;
    // Every toolbar button shares the same height, margin, padding and centring, regardless of its
    // width.
    foreach(Button control in new[]{refresh,phoneHelp,cameraPrivacy,cameraConnectButton,cameraRecordButton,cameraSource,cameraFormat}){control.Height=46;control.Margin=new Padding(5,3,5,3);control.Padding=new Padding(10,0,10,1);control.TextAlign=ContentAlignment.MiddleCenter;}
    tools.Controls.Add(cameraDeviceBox);tools.Controls.Add(refresh);tools.Controls.Add(phoneHelp);tools.Controls.Add(cameraPrivacy);
    tools.Controls.Add(cameraConnectButton);tools.Controls.Add(cameraRecordButton);tools.Controls.Add(cameraSource);tools.Controls.Add(cameraFormat);
    cameraPreviewHost.BackColor=Color.Black;cameraPreviewHost.BorderStyle=BorderStyle.FixedSingle;
    Panel info=new Panel{BackColor=panel,Padding=new Padding(22),AutoScroll=true};
    Label title=L("摄像头与波形联动",13,cyan);
    title.AutoSize=true;
    cameraState.AutoSize=false;cameraState.Height=58;cameraState.TextAlign=ContentAlignment.MiddleLeft;
    cameraFileState.AutoSize=false;cameraFileState.Height=96;cameraFileState.MaximumSize=new Size(310,0);
    Label help=L("使用方法\r\n\r\n1. 在顶部选择摄像头，单击“连接摄像头”。连接成功后，左侧持续显示实时画面。\r\n\r\n2. 勾选“随实时波形自动开始和停止录像”后，在“数据波形”页开始实时绘图会同步开始录像，停止绘图、断开飞控或关闭程序时自动结束并保存。\r\n\r\n3. 联动录像自动保存到“飞行数据\\视频”，格式为 AVI，并按当前实验参数命名，不会覆盖已有文件。\r\n\r\n4. 单击“开始录像”可以不依赖波形单独录像；再次单击“停止并保存录像”即可完成保存。\r\n\r\n5. “画面参数”用于选择摄像头输入源、亮度等驱动参数；“分辨率 / 格式”用于选择摄像头支持的画面尺寸与像素格式。录像过程中需先停止录像再修改。\r\n\r\n6. 摄像头未连接、被其他软件占用或不支持所选格式时，视频页会显示原因，但不会阻止波形绘制。",12,Color.Silver);
    help.AutoSize=false;
    help.AutoEllipsis=false;
    help.Tag="camera-help";help.Font=new Font("Microsoft YaHei UI",10.5f);
    info.Controls.Add(title);info.Controls.Add(cameraState);info.Controls.Add(cameraWaveSync);info.Controls.Add(cameraLegacyMode);info.Controls.Add(cameraFileState);info.Controls.Add(help);
    // Toggling legacy mode changes which backend the list comes from, so an active connection is
    // dropped and the list is rebuilt for the other backend.
    cameraLegacyMode.CheckedChanged+=delegate{ if(CameraConnected)DisconnectCamera();RefreshCameraDevices();};
    // Info panel width seg is clamped to 430..480. Example: W=1600 gives W/4=400, raised to 430.
    // The toolbar height is at least 62, or the wrapped toolbar's preferred height plus 8 when the
    // buttons wrap.
    MethodInvoker layout=delegate(){int W=PageWidth(p),H=PageHeight(p),topHeight=62,seg=Math.Min(480,Math.Max(430,W/4));topHeight=Math.Max(topHeight,tools.GetPreferredSize(new Size(W,0)).Height+8);
        tools.SetBounds(0,0,W,topHeight);
        // The preview host is sized only while it is still a child of this page; if it is parented
        // elsewhere, its bounds are left alone.
        if(cameraPreviewHost.Parent==p)cameraPreviewHost.SetBounds(0,topHeight+8,Math.Max(320,W-seg-8),Math.Max(240,H-topHeight-8));
        info.SetBounds(Math.Max(320,W-seg),topHeight+8,seg,Math.Max(240,H-topHeight-8));
        title.SetBounds(22,22,Math.Max(220,seg-44),34);
        // The state label grows to fit its text word-wrapped at the label width, with a floor of
        // 58 pixels.
        int stateHeight=Math.Max(58,TextRenderer.MeasureText(cameraState.Text,cameraState.Font,new Size(Math.Max(220,seg-48),int.MaxValue),TextFormatFlags.NoPrefix|TextFormatFlags.WordBreak).Height+12);
        cameraState.SetBounds(22,68,Math.Max(220,seg-44),stateHeight);
        // The checkbox text is measured at 48 pixels narrower than the control, and the height is
        // floored at 38, so long captions wrap instead of being clipped.
        cameraWaveSync.AutoSize=false;cameraWaveSync.Width=Math.Max(220,seg-44);cameraWaveSync.Height=Math.Max(38,TextRenderer.MeasureText(cameraWaveSync.Text,cameraWaveSync.Font,new Size(cameraWaveSync.Width-48,int.MaxValue),TextFormatFlags.NoPrefix|TextFormatFlags.WordBreak).Height+12);
        cameraWaveSync.Location=new Point(22,cameraState.Bottom+12);
        cameraLegacyMode.AutoSize=false;cameraLegacyMode.Width=Math.Max(220,seg-44);cameraLegacyMode.Height=Math.Max(38,TextRenderer.MeasureText(cameraLegacyMode.Text,cameraLegacyMode.Font,new Size(cameraLegacyMode.Width-48,int.MaxValue),TextFormatFlags.NoPrefix|TextFormatFlags.WordBreak).Height+12);cameraLegacyMode.Location=new Point(22,cameraWaveSync.Bottom+12);cameraFileState.SetBounds(22,cameraLegacyMode.Bottom+12,Math.Max(220,seg-44),104);
        int textWidth=Math.Max(220,seg-60);Size helpSize=TextRenderer.MeasureText(help.Text,help.Font,new Size(textWidth,10000),TextFormatFlags.WordBreak|TextFormatFlags.NoPadding);
        int textHeight=helpSize.Height+20;
        // The help label is at least as tall as its measured text plus 20. It stretches further
        // when the panel leaves more than 356 pixels of room.
        help.SetBounds(22,cameraFileState.Bottom+16,textWidth,Math.Max(textHeight,info.ClientSize.Height-356));
        // Setting the scroll minimum to the help label's bottom plus 24 lets the info panel scroll
        // when the help text exceeds the visible height.
        info.AutoScrollMinSize=new Size(0,help.Bottom+24);
        ResizeCameraPreview();};
    p.Controls.Add(tools);p.Controls.Add(cameraPreviewHost);p.Controls.Add(info);
    // Because the state label's height depends on its text and font, changing either reruns the
    // whole layout.
    cameraState.TextChanged+=delegate{layout();};
    cameraState.FontChanged+=delegate{layout();};
    p.Resize+=delegate{layout();};cameraPreviewHost.Resize+=delegate{ResizeCameraPreview();};RefreshCameraDevices();layout();return p;}
/// <summary>
/// Refreshing is skipped while connected, because cameraDriverIndices must stay aligned with the
/// list the active session was opened from.
/// </summary>
private void RefreshCameraDevices(){if(CameraConnected)return;cameraDeviceBox.Items.Clear();cameraDriverIndices.Clear();cameraListUsesDirectShow=false;
    try{
        // When legacy mode is off, DirectShow device positions are used as indices.
        // cameraListUsesDirectShow becomes true only if at least one device was found.
        if(!cameraLegacyMode.Checked){var modern=DirectShowCamera.DeviceNames();for(int i=0;i<modern.Count;i++){cameraDriverIndices.Add(i);cameraDeviceBox.Items.Add(modern[i]);}cameraListUsesDirectShow=cameraDeviceBox.Items.Count>0;}
        // With no DirectShow devices, legacy driver slots 0–9 are probed. Each hit records its
        // slot, and an unnamed driver is labelled with its 1-based slot, e.g. slot 0 becomes "摄像头
        // 1".
        if(cameraDeviceBox.Items.Count==0)for(int i=0;i<10;i++){var name=new StringBuilder(256);var version=new StringBuilder(256);if(GetCaptureDriverDescription(i,name,name.Capacity,version,version.Capacity)){cameraDriverIndices.Add(i);cameraDeviceBox.Items.Add(string.IsNullOrWhiteSpace(name.ToString())?"摄像头 "+(i+1):name.ToString());}}
    }catch(Exception ex){StationDiagnostics.RecordException("RefreshCameraDevices",ex);cameraState.Text="● 无法读取摄像头："+ex.Message;cameraState.ForeColor=Color.OrangeRed;}
    if(cameraDeviceBox.Items.Count>0){
        // The drop-down is widened to the widest item's text plus 48 pixels, but never narrower
        // than the box itself.
        int widest=cameraDeviceBox.Items.Cast<object>().Select(x=>TextRenderer.MeasureText(Convert.ToString(x),cameraDeviceBox.Font).Width).DefaultIfEmpty(cameraDeviceBox.Width).Max();
        cameraDeviceBox.DropDownWidth=Math.Max(cameraDeviceBox.Width,widest+48);
        // The first device is selected, and any remembered capture format is cleared because it
        // belonged to the previously connected device.
        cameraDeviceBox.SelectedIndex=0;cameraPreferredFormat=null;
        cameraState.Text="● 已发现 "+cameraDeviceBox.Items.Count+" 个摄像头 · "+(cameraListUsesDirectShow?"现代模式":"兼容模式");
        cameraState.ForeColor=Color.DeepSkyBlue;
        // The hint is shown only when no device name contains one of the phone-related keywords;
        // names are lowercased first so the match ignores case.
        bool phoneVisible=cameraDeviceBox.Items.Cast<object>().Any(x=>{string name=Convert.ToString(x).ToLowerInvariant();return name.Contains("phone")||name.Contains("mobile")||name.Contains("android")||name.Contains("pixel")||name.Contains("手机");});
        if(!phoneVisible){cameraFileState.Text="未发现手机摄像头。手机必须先在 Windows 中显示为摄像头设备；可单击顶部‘手机摄像头设置’查看连接方法。";cameraFileState.ForeColor=Color.DarkOrange;}
    }
    else if(!cameraState.Text.StartsWith("● 无法",StringComparison.Ordinal)){cameraState.Text="● 未发现可用摄像头";cameraState.ForeColor=Color.OrangeRed;}
}
/// <summary>
/// If the mobile-devices settings page cannot be opened, the camera privacy page is tried; a second
/// failure is reported.
/// </summary>
private void ShowPhoneCameraHelp(){string help="地面站会读取 Windows 已注册的摄像头，手机不能只处于‘充电’或‘文件传输’状态。\r\n\r\nUSB 有线方式：若手机支持 UVC 摄像头模式，请连接支持数据传输的 USB 线，在手机的 USB 用途通知中选择‘摄像头 / Webcam’，等待 Windows 安装摄像头驱动后再刷新。\r\n\r\nWindows 11 Android 方式：进入‘设置 → 蓝牙和设备 → 移动设备 → 管理设备’，关联手机并启用‘用作连接的摄像头’，同时允许手机端‘连接至 Windows’使用相机。\r\n\r\n当前系统只检测到："+(cameraDeviceBox.Items.Count==0?"无摄像头":string.Join("、",cameraDeviceBox.Items.Cast<object>().Select(Convert.ToString).ToArray()))+"。\r\n\r\n是否打开 Windows 移动设备设置？";if(StationMessageBox.Show(help,"手机摄像头设置",MessageBoxButtons.YesNo,MessageBoxIcon.Information)==DialogResult.Yes)try{System.Diagnostics.Process.Start("ms-settings:mobile-devices");}catch{try{System.Diagnostics.Process.Start("ms-settings:privacy-webcam");}catch(Exception ex){StationDiagnostics.RecordException("打开手机摄像头设置",ex);ShowLargeMessage("手机摄像头设置","无法打开 Windows 移动设备设置或相机权限设置："+ex.Message);}}}
/// <summary>
/// Clicks are ignored while cameraConfiguring is set. When a camera is connected, the same button
/// disconnects it instead of connecting.
/// </summary>
private void ToggleCameraConnection(object sender,EventArgs e){if(cameraConfiguring)return;if(CameraConnected){DisconnectCamera();return;}
    // The selected index must fall within both the combo items and cameraDriverIndices, the list
    // that maps each item to its device or driver slot.
    if(cameraDeviceBox.SelectedIndex<0||cameraDeviceBox.SelectedIndex>=cameraDriverIndices.Count){StationMessageBox.Show("请先连接摄像头并单击“刷新摄像头”。",Text);return;}
    // CreateControl ensures the host has a window handle before that handle is passed as the
    // preview parent.
    try{cameraPreviewHost.CreateControl();cameraSelectedDeviceIndex=cameraDriverIndices[cameraDeviceBox.SelectedIndex];
        if(cameraListUsesDirectShow){
            // Width and height are floored at 1, so a collapsed host still produces a valid
            // session size.
            cameraDirectShowSession=new DirectShowCameraSession(cameraSelectedDeviceIndex,cameraPreviewHost.Handle,Math.Max(1,cameraPreviewHost.ClientSize.Width),Math.Max(1,cameraPreviewHost.ClientSize.Height),null,cameraPreferredFormat);
            ResizeCameraPreview();cameraDeviceBox.Enabled=false;cameraLegacyMode.Enabled=false;cameraConnectButton.Text="断开摄像头";SetButtonState(cameraConnectButton,"positive");
            // The negotiated format is remembered, so a later reconnect to the same device
            // requests it again.
            cameraPreferredFormat=cameraDirectShowSession.CaptureFormat;
            cameraState.Text="● 摄像头已连接\r\n"+cameraDirectShowSession.CaptureDescription;cameraState.ForeColor=ThemePalette.SuccessDark;RecordAchievement("camera");return;
        }
        // Legacy path: a child capture window sized to the host, parented to the host's handle.
        cameraCaptureWindow=CreateCaptureWindow("WaterRocket Camera",WS_CHILD_VISIBLE,0,0,Math.Max(1,cameraPreviewHost.ClientSize.Width),Math.Max(1,cameraPreviewHost.ClientSize.Height),cameraPreviewHost.Handle,1);
        if(cameraCaptureWindow==IntPtr.Zero)throw new InvalidOperationException("无法创建摄像头预览窗口");
        // A zero reply to the driver-connect message means the connection failed, which becomes an
        // exception handled by the catch below.
        if(SendMessage(cameraCaptureWindow,WM_CAP_DRIVER_CONNECT,(IntPtr)cameraSelectedDeviceIndex,IntPtr.Zero)==IntPtr.Zero)throw new InvalidOperationException("摄像头正在被其他程序占用，或驱动无法连接");
        // Enables scaling to the window, sets a 33 ms preview rate and then turns preview on.
        SendMessage(cameraCaptureWindow,WM_CAP_SET_SCALE,(IntPtr)1,IntPtr.Zero);SendMessage(cameraCaptureWindow,WM_CAP_SET_PREVIEWRATE,(IntPtr)33,IntPtr.Zero);SendMessage(cameraCaptureWindow,WM_CAP_SET_PREVIEW,(IntPtr)1,IntPtr.Zero);
        ResizeCameraPreview();cameraDeviceBox.Enabled=false;cameraLegacyMode.Enabled=false;cameraConnectButton.Text="断开摄像头";SetButtonState(cameraConnectButton,"positive");
        cameraState.Text="● 摄像头已连接 · 实时预览中";cameraState.ForeColor=ThemePalette.SuccessDark;RecordAchievement("camera");
    }catch(Exception ex){StationDiagnostics.RecordException("ToggleCameraConnection",ex);DisconnectCamera();
        string guidance=ex is UnauthorizedAccessException?"Windows 拒绝了摄像头访问。请关闭其他地面站窗口、系统相机、微信和会议软件，并在‘设置 → 隐私和安全性 → 相机’中允许桌面应用访问相机。":"请关闭相机、微信、会议软件等可能占用摄像头的程序后重试。若设备是老式采集卡，可再尝试旧摄像头兼容模式（VFW）。";
        string message="无法连接摄像头："+ex.Message+"\r\n\r\n"+guidance+(ex is UnauthorizedAccessException?"\r\n\r\n是否现在打开 Windows 相机权限设置？":"");
        if(StationMessageBox.Show(message,Text,ex is UnauthorizedAccessException?MessageBoxButtons.YesNo:MessageBoxButtons.OK,MessageBoxIcon.Warning)==DialogResult.Yes)try{System.Diagnostics.Process.Start("ms-settings:privacy-webcam");}catch{}}}
/// <summary>
/// Connected means either a DirectShow session exists or a legacy capture window handle is
/// non-zero.
/// </summary>
private bool CameraConnected{get{return cameraDirectShowSession!=null||cameraCaptureWindow!=IntPtr.Zero;}}
/// <summary>
/// Resizes whichever backend is active to the host's client area, floored at 1×1. A legacy window
/// is moved only while IsWindow still reports its handle as valid.
/// </summary>
private void ResizeCameraPreview(){if(cameraDirectShowSession!=null)cameraDirectShowSession.Resize(Math.Max(1,cameraPreviewHost.ClientSize.Width),Math.Max(1,cameraPreviewHost.ClientSize.Height));if(cameraCaptureWindow!=IntPtr.Zero&&IsWindow(cameraCaptureWindow))MoveWindow(cameraCaptureWindow,0,0,Math.Max(1,cameraPreviewHost.ClientSize.Width),Math.Max(1,cameraPreviewHost.ClientSize.Height),true);}
}
}
