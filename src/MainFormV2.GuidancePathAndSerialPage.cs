/*
 * Turns a text file of path coordinates into points measured from the first point, and builds the
 * serial communication page from the form's shared controls. The loader detects the file's
 * encoding, an optional header row and its X/Y columns, and whether the values are
 * longitude/latitude. Geographic values are converted to metres and other values are only shifted
 * to the first point. The page builder restores saved baud, port, topology and software settings,
 * wires the events and fills a left and a right panel. All positions come from one layout
 * delegate, which runs at once, on every page resize and through commandButtonsRelayout.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
namespace WaterRocketGroundStation
{
 public partial class MainFormV2 : StationForm
 {
  /// <summary>
  /// Returns points with the first one at (0,0), and throws InvalidDataException when there are
  /// fewer than two non-blank lines, no recognisable header columns, or fewer than two parseable
  /// rows. Values stay double until the origin is subtracted, so large coordinates lose no
  /// precision before the cast to float.
  /// </summary>
  List<PointF> LoadGuidancePath(string file){
   var bytes=File.ReadAllBytes(file);
   string content;
   try{content=new UTF8Encoding(false, true).GetString(bytes);}
   catch(DecoderFallbackException){content=Encoding.GetEncoding("GB18030").GetString(bytes);}
   // Blank and whitespace-only lines are dropped, so lines[0] is the first line with content.
   var lines=content.Split(new[]{"\r\n","\n","\r"}, StringSplitOptions.RemoveEmptyEntries)
    .Where(x=>!string.IsNullOrWhiteSpace(x)).ToArray();
   if(lines.Length<2)throw new InvalidDataException("路径文件至少需要两个有效点。");
   // Fields can be separated by commas, tabs, semicolons or spaces, and repeated separators
   // collapse, so "1.5, 2.5" yields two fields.
   Func<string,string[]> split=line=>line.Split(new[]{',','\t',';',' '}, StringSplitOptions.RemoveEmptyEntries)
    .Select(x=>x.Trim().Trim('\uFEFF')).ToArray();
   var first=split(lines[0]);
   // A row counts as a header when any field holds a letter or a non-ASCII character. With "x,y"
   // the header is read, while with "12.0,34.0" no header is assumed and columns 0 and 1 are used.
   bool header=first.Any(x=>x.Any(char.IsLetter)||x.Any(c=>c>127));
   var lower=header?first.Select(x=>x.ToLowerInvariant().Replace("_","").Replace(" ","")).ToArray():new string[0];
   int xi=0,yi=1; bool geographic=false;
   if(header){
    // FindIndex takes the first matching column. Matching is by substring except for the exact
    // "x", "y", "lon" and "lat", so for "lat,lon" yi=0 and xi=1.
    xi=Array.FindIndex(lower,x=>x=="x"||x.Contains("east")||x.Contains("easting")||x.Contains("longitude")||x=="lon"||x.Contains("经度"));
    yi=Array.FindIndex(lower,x=>x=="y"||x.Contains("north")||x.Contains("northing")||x.Contains("latitude")||x=="lat"||x.Contains("纬度"));
    // The geographic flag depends only on the header names, so a file without a header is never
    // converted from degrees.
    geographic=lower.Any(x=>x.Contains("longitude")||x=="lon"||x.Contains("latitude")||x=="lat"||x.Contains("经度")||x.Contains("纬度"));
    if(xi<0||yi<0)throw new InvalidDataException("未识别到 X/Y、East/North 或 Longitude/Latitude 表头。");
   }
   var points=new List<Tuple<double,double>>();
   // Rows that have too few fields or fail to parse are skipped, not reported. InvariantCulture
   // with NumberStyles.Float accepts a sign, a '.' decimal point and exponents, but not thousands
   // separators.
   for(int i=header?1:0;i<lines.Length;i++){
    var fields=split(lines[i]);
    double x,y;
    if(xi<fields.Length&&yi<fields.Length&&
       double.TryParse(fields[xi],NumberStyles.Float,CultureInfo.InvariantCulture,out x)&&
       double.TryParse(fields[yi],NumberStyles.Float,CultureInfo.InvariantCulture,out y))points.Add(Tuple.Create(x,y));
   }
   if(points.Count<2)throw new InvalidDataException("没有找到至少两个可识别的路径坐标点。");
   // The first parsed row becomes the origin for every returned point.
   var origin=points[0]; double x0=origin.Item1,y0=origin.Item2;
   if(geographic){
    // Equirectangular approximation on a 6378137 m sphere, with the cosine taken at the origin
    // latitude for all points. At 0.001° north the result is 0.001·π/180·6378137 ≈ 111.3 m, and at
    // latitude 60° a step of 0.001° east gives about 55.7 m.
    double cosLat=Math.Cos(y0*Math.PI/180);
    return points.Select(q=>new PointF((float)((q.Item1-x0)*Math.PI/180*6378137*cosLat),
     (float)((q.Item2-y0)*Math.PI/180*6378137))).ToList();
   }
   // Non-geographic values keep the file's own units and are only shifted.
   return points.Select(q=>new PointF((float)(q.Item1-x0),(float)(q.Item2-y0))).ToList();
  }
  /// <summary>
  /// Items are appended and handlers are attached on every call, so a second call would duplicate
  /// list entries and event handlers.
  /// </summary>
  Panel SerialCommunicationPage(){
   var p=Page("串口通讯");
   Panel left=new Panel{BackColor=panel, Padding=new Padding(18), AutoScroll=true},
    right=new BufferedPanel{BackColor=panel, Padding=new Padding(18), AutoScroll=true};
   var connectionTitle=L("电路板连接",13,cyan);
   var connectionForm=new TableLayoutPanel{ColumnCount=2,RowCount=6};
   connectionForm.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,145));
   connectionForm.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
   // The combo boxes get a 1.5 px frame drawn 2 px outside their bounds. lightThemeActive is read
   // at paint time, so a repaint picks up the current theme colour.
   connectionForm.Paint+=(sender,e)=>{
    using(var pen=new Pen(lightThemeActive?Color.FromArgb(104,143,163):Color.FromArgb(65,128,153),1.5f)){
     foreach(var combo in connectionForm.Controls.OfType<ComboBox>()){
      var border=combo.Bounds;
      border.Inflate(2,2);
      e.Graphics.DrawRectangle(pen,border);
     }
    }
   };
   // Row 4 holds the wrapping button flow. Its 88 px is only a starting value that the layout
   // replaces.
   for(int i=0;i<6;i++)connectionForm.RowStyles.Add(new RowStyle(SizeType.Absolute,i==4?88:52));
   protocolBox.Items.AddRange(new object[]{"蓝牙串口 / USB串口（COM）"});
   protocolBox.SelectedIndex=0;
   protocolBox.DropDownStyle=ComboBoxStyle.DropDownList;
   baudBox.Items.AddRange(new object[]{"9600","19200","38400","57600","115200","230400","460800","921600"});
   // DropDown style lets the user type a rate that is not in the list. An empty saved value falls
   // back to 9600.
   baudBox.Text=string.IsNullOrEmpty(savedBaud)?"9600":savedBaud;
   baudBox.DropDownStyle=ComboBoxStyle.DropDown;
   portBox.DropDownStyle=ComboBoxStyle.DropDown;
   RefreshPorts(null,EventArgs.Empty);
   // The saved port is applied after the list is refreshed, and the DropDown style keeps it as
   // text even when that port is absent from the list.
   if(!string.IsNullOrEmpty(savedPort))portBox.Text=savedPort;
   portBox.SelectedIndexChanged+=(o,e)=>UpdatePortHint();
   connectionModeBox.Items.AddRange(new object[]{"单板连接","多板共联（启用身份握手）"});
   connectionModeBox.DropDownStyle=ComboBoxStyle.DropDownList; connectionModeBox.DropDownWidth=360;
   // Only "multi", in any letter case, selects shared-board mode, and any other saved value
   // selects single-board mode.
   connectionModeBox.SelectedIndex=string.Equals(savedConnectionMode,"multi",StringComparison.OrdinalIgnoreCase)?1:0;
   // The handler is attached after the initial SelectedIndex is set, so startup does not save
   // settings. Switching to multi clears the identity until the board answers the handshake, while
   // single uses fixed local values.
   connectionModeBox.SelectedIndexChanged+=delegate{
    bool multi=connectionModeBox.SelectedIndex==1;
    savedConnectionMode=multi?"multi":"single";
    if(multi){boardId=boardSerialNumber="未知";boardIdentityState.Text="身份握手：等待板端回传板卡标识与序列号";}
    else{boardId="MAIN";boardSerialNumber="LOCAL-01";boardIdentityState.Text="单板本地标识：板卡 MAIN\u3000序列号 LOCAL-01（仅用于地面站记录）";}
    SaveNamingSettings();
   };
   // Repeats the identity setup for the startup selection, because the handler above did not run
   // for it.
   if(connectionModeBox.SelectedIndex==1)boardIdentityState.Text="身份握手：等待板端回传板卡标识与序列号";
   else{boardId="MAIN";boardSerialNumber="LOCAL-01";boardIdentityState.Text="单板本地标识：板卡 MAIN\u3000序列号 LOCAL-01（仅用于地面站记录）";}
   AddRow(connectionForm,0,"连接拓扑",connectionModeBox);
   AddRow(connectionForm,1,"连接方式",protocolBox);
   AddRow(connectionForm,2,"串口端口号",portBox);
   AddRow(connectionForm,3,"波特率",baudBox);
   // MatchNativeEditFont runs again on font change and on handle creation, because a recreated
   // handle would otherwise keep the native edit font out of step.
   foreach(var field in new[]{connectionModeBox,protocolBox,portBox,baudBox}){
    field.Font=new Font("Microsoft YaHei UI",11);
    field.FontChanged+=delegate{StationEditableComboBox.MatchNativeEditFont(field);};
    field.HandleCreated+=delegate{StationEditableComboBox.MatchNativeEditFont(field);};
    StationEditableComboBox.MatchNativeEditFont(field);
   }
   var connectionButtons=new FlowLayoutPanel{Dock=DockStyle.Fill,WrapContents=true,Margin=Padding.Empty};
   connectButton.Text="连接"; connectButton.Width=180;
   StyleButton(connectButton); connectButton.Height=46; connectButton.Margin=new Padding(5);
   connectButton.Padding=new Padding(10,0,10,0); connectButton.TextAlign=ContentAlignment.MiddleCenter;
   connectButton.Click+=ToggleConnection;
   // The refresh button copies the connect button's height and margin so both line up on one flow
   // row.
   var flush=B("刷新端口",RefreshPorts);flush.Name="RefreshSerialPorts";flush.Width=150;flush.Height=connectButton.Height;flush.Margin=connectButton.Margin;
   connectionButtons.Controls.Add(connectButton);
   connectionButtons.Controls.Add(flush);
   // The flow break after the refresh button puts connect and refresh on the first row and the
   // owner query and quick scan buttons below them.
   var queryOwner=B("查询占用程序",QueryComPortOwner);queryOwner.Name="QueryComPortOwnerButton";queryOwner.Width=180;connectionButtons.Controls.Add(queryOwner);connectionButtons.SetFlowBreak(flush,true);connectionButtons.Controls.Add(B("快速扫描回传口",QuickScanComPorts));
   // The quick scan button is the last control added, so it is reached through Count-1.
   connectionButtons.Controls[connectionButtons.Controls.Count-1].Name="QuickScanComPortsButton";
   connectionButtons.Controls[connectionButtons.Controls.Count-1].Width=190;
   connectionForm.Controls.Add(connectionButtons,0,4);
   connectionForm.SetColumnSpan(connectionButtons,2);
   // serialDetail is placed by hand in the layout, over the bottom row of connectionForm.
   serialDetail.AutoSize=false;
   serialDetail.Dock=DockStyle.None;
   serialDetail.TextAlign=ContentAlignment.MiddleLeft;
   left.Controls.Add(serialDetail);
   left.Controls.Add(autoReconnectBox);
   autoReconnectBox.CheckedChanged+=AutoReconnectPreferenceChanged;
   var softwareTitle=L("外部通讯软件",13,Color.Orange);
   communicationSoftwarePath.Text=savedCommunicationSoftwarePath;
   communicationSoftwarePath.Visible=false;
   // The state text is set only when a path was saved, and it tells an existing file from one that
   // has moved or been deleted.
   if(!string.IsNullOrEmpty(savedCommunicationSoftwarePath))communicationSoftwareState.Text=File.Exists(savedCommunicationSoftwarePath)?"外部通讯软件：已导入":"外部通讯软件：原文件已移动或删除";
   autoStartCommunicationSoftware.Text="自动打开通讯软件："+(savedCommunicationAutoStart?"开启":"关闭");
   var importSoftware=B("导入通讯软件",SelectCommunicationSoftware);importSoftware.Name="ImportCommunicationSoftwareButton";importSoftware.Width=180;
   var openSoftware=B("立即打开",delegate{StartCommunicationSoftware(false);});openSoftware.Width=140;
   var discoverExternal=B("检索协议并接管",DiscoverExternalProtocol);discoverExternal.Width=180;
   // The four items fill the 2×2 grid in add order, left to right and then top to bottom.
   var softwareActions=new TableLayoutPanel{ColumnCount=2,RowCount=2};softwareActions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,40)); softwareActions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,60)); softwareActions.RowStyles.Add(new RowStyle(SizeType.Percent,50)); softwareActions.RowStyles.Add(new RowStyle(SizeType.Percent,50));
   foreach(var item in new[]{importSoftware,openSoftware,discoverExternal,autoStartCommunicationSoftware}){item.Dock=DockStyle.Fill;softwareActions.Controls.Add(item);}
   communicationSoftwareState.AutoSize=false;externalIoState.AutoSize=false;var pidTitle=L("在线调参通道",13,cyan);
   SetupBoardParameterGrid();var readParameters=B("读取参数",delegate{SendBoardCommand("GET");});readParameters.Width=170;
   var setParameters=B("设置选中参数",SendSelectedBoardParameters);setParameters.Width=190;
   var addParameter=B("+",AddBoardParameter);
   addParameter.Name="AddBoardParameterButton";
   addParameter.AccessibleName="新增调试参数";
   // Setting the minimum and maximum sizes keeps the add button a fixed 52×52 square whatever
   // styling B applies.
   addParameter.Size=addParameter.MinimumSize=addParameter.MaximumSize=new Size(52,52);
   addParameter.Padding=Padding.Empty;
   SetButtonState(addParameter,"positive");
   var removeParameter=B("删除选中",RemoveBoardParameters);removeParameter.Width=135;
   var batchColor=B("批量设置颜色",ShowBatchParameterColors);batchColor.Width=175;
   var exportParameters=B("导出参数方案",ExportBoardParameters);exportParameters.Width=165;
   var importParameters=B("导入参数方案",ImportBoardParameters);importParameters.Width=165;
   var parameterOrder=B("参数排序",ShowParameterOrder);parameterOrder.Width=135;parameterOrder.Name="ParameterOrderButton";
   var zeroCalibration=B("开始零偏校准",StartZeroBiasCalibration);zeroCalibration.Width=210;
   var yawCenterCalibration=B("偏航归中",StartYawCenterCalibration);yawCenterCalibration.Width=145;
   var alerts=B("查看事件告警",OpenAlertViewer);alerts.Width=165;
   parameterOperationButtons.AddRange(new[]{readParameters,setParameters,addParameter,removeParameter,batchColor,exportParameters,importParameters,parameterOrder,zeroCalibration,yawCenterCalibration});
   var parameterHeader=new FlowLayoutPanel{WrapContents=true,BackColor=Color.Transparent};
   parameterHeader.Controls.Add(pidTitle);
   parameterHeader.Controls.Add(importParameters);
   parameterHeader.Controls.Add(exportParameters);
   parameterHeader.Controls.Add(parameterOrder);
   var commandButtons=new FlowLayoutPanel{WrapContents=true};
   // Import, export and order sit in the header, so only the remaining parameter actions go in the
   // command flow.
   BindCommandButtons(commandButtons,new[]{readParameters,setParameters,batchColor,removeParameter,zeroCalibration,yawCenterCalibration});
   commandState.AutoSize=false;
   // Enter in the search box runs the search. SuppressKeyPress keeps the key from reaching the
   // text box.
   var logTitle=L("通讯与校准记录",13,cyan);communicationLog.BackColor=Color.FromArgb(5,19,31);communicationLog.ForeColor=Color.FromArgb(210,235,245);communicationLog.Font=new Font("Microsoft YaHei UI",11.5f);communicationLogSearch.Font=new Font("Microsoft YaHei UI",11.5f);var searchLog=B("查找下一处",SearchCommunicationLog);searchLog.Width=145;communicationLogSearch.KeyDown+=(sender,e)=>{if(e.KeyCode==Keys.Return){SearchCommunicationLog(sender,EventArgs.Empty);e.SuppressKeyPress=true;}};
   var logSearch=new Panel();
   logSearch.Controls.Add(communicationLogSearch);
   logSearch.Controls.Add(searchLog);
   var protocolHint=B("快捷键提示",ShowParameterShortcuts);protocolHint.Name="ParameterShortcutHelp";
   boardIdentityState.AutoSize=false;boardIdentityState.TextAlign=ContentAlignment.MiddleLeft;boardIdentityState.Tag="status-card";
   var customTextTitle=L("自定义文字发送",13,cyan);
   var customTextFormat=L("UTF-8 · 行尾 CRLF · 最多 256 字符",9.5f,Color.Silver);
   customTextFormat.AutoSize=false;customBoardTextState.AutoSize=false;
   var sendCustomText=B("发送文字",SendCustomBoardText);sendCustomText.Name="SendCustomBoardTextButton";sendCustomText.Width=130;
   // Only Ctrl+Enter sends, so a plain Enter still reaches the text box.
   customBoardText.KeyDown+=(s,e)=>{if(e.Control&&e.KeyCode==Keys.Return){SendCustomBoardText(sendCustomText,EventArgs.Empty);e.Handled=e.SuppressKeyPress=true;}};
   left.Controls.Add(customTextTitle);left.Controls.Add(customTextFormat);left.Controls.Add(customBoardText);left.Controls.Add(sendCustomText);left.Controls.Add(customBoardTextState);
   // Adding controls sets only their z-order, because every position comes from the layout
   // delegate.
   left.Controls.Add(connectionTitle);left.Controls.Add(connectionForm);left.Controls.Add(softwareTitle);left.Controls.Add(communicationSoftwarePath);left.Controls.Add(softwareActions);left.Controls.Add(communicationSoftwareState);left.Controls.Add(externalIoState);left.Controls.Add(boardIdentityState);
   right.Controls.Add(parameterHeader);right.Controls.Add(boardParameterGrid);right.Controls.Add(addParameter);right.Controls.Add(commandButtons);right.Controls.Add(commandState);
   right.Controls.Add(logTitle);right.Controls.Add(logSearch);right.Controls.Add(communicationLog);right.Controls.Add(protocolHint);
   // The add button overlaps the command row's area, so it is kept above it.
   addParameter.BringToFront();
   new ToolTip().SetToolTip(addParameter,"新增一个调试参数");
   p.Controls.Add(left);p.Controls.Add(right);
   // Left width is 43% of the page minus the gap, with a minimum of 520. For pageW=1400 that gives
   // left=596 and a right panel at x=608 that is 792 wide.
   MethodInvoker layout=()=>{
    int pageW=PageWidth(p),pageH=PageHeight(p),gap=12;
    int leftW=Math.Max(520,(int)((pageW-gap)*.43));
    // Resetting the scroll position makes the SetBounds calls below use unscrolled coordinates.
    right.AutoScrollPosition=Point.Empty;
    left.SetBounds(0,0,leftW,pageH);right.SetBounds(leftW+gap,0,Math.Max(420,pageW-leftW-gap),pageH);
    // The content width subtracts 18 px padding on each side, with a minimum of 300.
    int cw=Math.Max(300,left.ClientSize.Width-36);
    // The left panel stacks from the top, and each item's Y comes from the previous item's Bottom,
    // so changing one height shifts everything below it.
    softwareTitle.SetBounds(18,14,cw,42);
    softwareActions.SetBounds(18,softwareTitle.Bottom+8,cw,120);
    communicationSoftwareState.SetBounds(22,softwareActions.Bottom+12,cw-8,52);
    externalIoState.SetBounds(22,communicationSoftwareState.Bottom+8,cw-8,46);
    boardIdentityState.SetBounds(22,externalIoState.Bottom+8,cw-8,50);
    connectionTitle.SetBounds(18,boardIdentityState.Bottom+22,cw,42);
    connectionForm.Width=cw;
    // Row 4 grows to fit the wrapped buttons at the current width plus 12, with a minimum of 116.
    // The form's height is the sum of its rows plus 14.
    connectionForm.RowStyles[4].Height=Math.Max(116,connectionButtons.GetPreferredSize(new Size(cw,0)).Height+12);
    connectionForm.SetBounds(18,connectionTitle.Bottom+14,cw,(int)connectionForm.RowStyles.Cast<RowStyle>().Sum(row=>row.Height)+14);
    // The 50 px detail label sits inside the 52 px last row, 56 px above the form's bottom edge.
    serialDetail.SetBounds(connectionForm.Left+8,connectionForm.Bottom-56,connectionForm.Width-16,50);
    autoReconnectBox.SetBounds(connectionForm.Left+8,connectionForm.Bottom+2,Math.Max(300,connectionForm.Width-16),42);
    int leftContentBottom=autoReconnectBox.Bottom+14;
    customTextTitle.SetBounds(18,leftContentBottom,cw,34);
    customTextFormat.SetBounds(18,leftContentBottom+38,cw,28);
    // The send button width is the bold text width plus 36, with a minimum of 156, and the text
    // box takes the rest. AutoScrollMinSize lets the left panel scroll to the status label.
    using(var textFont=new Font("Microsoft YaHei UI",11.5f,FontStyle.Bold)){int sendW=Math.Max(156,TextRenderer.MeasureText(sendCustomText.Text,textFont).Width+36);customBoardText.SetBounds(18,leftContentBottom+72,Math.Max(120,cw-sendW-12),36);sendCustomText.SetBounds(18+cw-sendW,leftContentBottom+68,sendW,44);customBoardTextState.SetBounds(18,leftContentBottom+120,cw,52);left.AutoScrollMinSize=new Size(0,leftContentBottom+190);}
    int rw=Math.Max(300,right.ClientSize.Width-36);
    pidTitle.Size=new Size(190,46);
    parameterHeader.SetBounds(18,10,rw,56);
    // The header height grows when its buttons wrap onto a second row.
    int parameterHeaderHeight=Math.Max(56,parameterHeader.GetPreferredSize(new Size(rw,0)).Height);parameterHeader.Height=parameterHeaderHeight;
    // The grid gets half of the client height, corrected for the header and clamped to 270–440. A
    // client height of 900 with a 56 px header gives 450, which is clamped to 440.
    boardParameterGrid.SetBounds(18,parameterHeader.Bottom+4,rw,Math.Min(440,Math.Max(270,right.ClientSize.Height/2-parameterHeaderHeight+56)));
    int addTop=boardParameterGrid.Bottom+10;
    addParameter.SetBounds(boardParameterGrid.Right-addParameter.Width,addTop,addParameter.Width,addParameter.Height);
    addParameter.BringToFront();
    int commandW=Math.Max(120,rw-addParameter.Width-12);
    int rows=1,rowW=0;
    // This copies FlowLayoutPanel wrapping to count rows. Buttons of 180 px with 6 px margins in a
    // 600 px width fit three per row, so a fourth starts row 2.
    foreach(Control cmd in commandButtons.Controls){int needed=cmd.Width+cmd.Margin.Horizontal;if(rowW+needed>commandW){rows++;rowW=needed;}else rowW+=needed;}
    int commandH=rows*56+6;
    commandButtons.SetBounds(18,addTop,commandW,commandH);
    commandState.SetBounds(22,addTop+Math.Max(commandH,addParameter.Height)+4,rw-8,38);
    int logTitleY=addTop+commandH+52;
    // Below 650 px the search box moves under the log title instead of beside it.
    bool searchOnOwnRow=rw<650;
    logTitle.SetBounds(18,logTitleY,searchOnOwnRow?rw:Math.Max(180,rw-410),34);
    logSearch.SetBounds(searchOnOwnRow?18:Math.Max(210,right.ClientSize.Width-410),searchOnOwnRow?logTitleY+34:logTitleY-5,searchOnOwnRow?Math.Min(392,rw):392,46);
    int searchButtonActualWidth=Math.Max(164,ReadableButtonWidth(searchLog));
    // The search panel is at least 392 px or the button width plus 120, capped at the content
    // width minus 12.
    logSearch.Width=Math.Min(Math.Max(392,searchButtonActualWidth+120),rw-12);
    logSearch.Left=searchOnOwnRow?18:Math.Max(18,right.ClientSize.Width-logSearch.Width-30);
    searchLog.SetBounds(logSearch.Width-searchButtonActualWidth-12,0,searchButtonActualWidth,44);
    communicationLogSearch.SetBounds(0,4,Math.Max(60,searchLog.Left-12),32);
    // The log starts below the search row when that row is separate, and it fills down to 70 px
    // above the page bottom, with a minimum of 110.
    int logTop=logTitleY+(searchOnOwnRow?86:44);
    communicationLog.SetBounds(18,logTop,rw,Math.Max(110,pageH-logTop-70));
    protocolHint.SetBounds(18,communicationLog.Bottom+8,Math.Min(rw,180),44);
    right.AutoScrollMinSize=new Size(0,protocolHint.Bottom+12);
   };
   // Exposes the layout so that changes to the command buttons can re-run it.
   commandButtonsRelayout=()=>layout();
   p.Resize+=(sender,e)=>layout();
   layout();
   return p;
  }
 }
}
