/*
 * Builds the main form's introduction page and the helpers it relies on: instant hover and press
 * coloring for buttons, a sliding success toast, guide tabs, and exports of the manual, the
 * protocol and a board example. RegisterSmoothButton keeps each button's color state in
 * buttonMotions, and SyncSmoothButtonBase refreshes that state when a base color changes.
 * ShowSuccessNotice restarts toastMotionClock, places the toast once and starts toastMotionTimer;
 * UpdateSmoothToastPosition maps elapsed time to a vertical position and stops the timer after
 * 3100 ms. Protocol and example text come from embedded resources through ReadBundledText, while
 * the manual is a text file next to the program.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace WaterRocketGroundStation {
    public partial class MainFormV2 : StationForm {
        /// <summary>
        /// Returns early for a registered button so its handlers are never attached twice. Each
        /// handler captures the same state object, so later edits to it, such as those from
        /// SyncSmoothButtonBase, reach the handlers.
        /// </summary>
        private void RegisterSmoothButton(Button button){
            if(buttonMotions.ContainsKey(button)) return;
            var state=new ButtonMotionState{Resting=button.BackColor,Current=button.BackColor,Target=button.BackColor}; buttonMotions[button]=state;
            ApplySmoothButtonShape(button);
            button.Resize+=delegate{ApplySmoothButtonShape(button);};
            // Both flat-style colors are set to the base color, so the built-in hover and press
            // colors do not differ from the colors the handlers below assign.
            button.FlatAppearance.MouseOverBackColor=button.BackColor; button.FlatAppearance.MouseDownBackColor=button.BackColor;
            // Resting is re-read from BackColor on each enter, so a color set elsewhere while the
            // pointer is outside becomes the new base. Current is set equal to Target at once, so
            // the color changes in one step with no gradual fade.
            button.MouseEnter+=delegate { state.Hovered=true; state.Resting=button.BackColor; state.Target=MixColor(state.Resting,AccentHover,.28); state.Current=state.Target; button.BackColor=state.Target; button.Invalidate(); };
            button.MouseLeave+=delegate { state.Hovered=false; state.Target=state.Resting; state.Current=state.Target; button.BackColor=state.Target; button.Invalidate(); };
            // Only a left-button press changes the color; other buttons leave the hover color in
            // place.
            button.MouseDown+=delegate(object sender,MouseEventArgs e){ if(e.Button==MouseButtons.Left){ state.Target=MixColor(state.Resting,Color.FromArgb(45,205,232),.42); state.Current=state.Target; button.BackColor=state.Target; button.Invalidate();} };
            // MouseUp runs for any mouse button. It goes back to a hover tint, mixed from a fixed
            // color rather than AccentHover, while the pointer is still over the button, and
            // otherwise to Resting.
            button.MouseUp+=delegate(object sender,MouseEventArgs e){ state.Target=state.Hovered?MixColor(state.Resting,Color.FromArgb(60,220,246),.28):state.Resting; state.Current=state.Target; button.BackColor=state.Target; button.Invalidate(); };
        }
        /// <summary>
        /// Call this after changing a registered button's BackColor in code. A button not yet
        /// registered is registered instead, which takes its current BackColor as the resting
        /// color.
        /// </summary>
        private void SyncSmoothButtonBase(Button button){
            ButtonMotionState state; if(!buttonMotions.TryGetValue(button,out state)){RegisterSmoothButton(button);return;}
            state.Resting=button.BackColor;state.Current=button.BackColor;state.Target=button.BackColor;
            button.FlatAppearance.MouseOverBackColor=button.BackColor;button.FlatAppearance.MouseDownBackColor=button.BackColor;
        }
        private void PositionSmoothToast(int y){
            // Right-aligns the toast with a 24 px margin, and Math.Max keeps the left edge at 18
            // px or more. A 1000 px body with a 300 px toast gives x=676; a 300 px body gives
            // 300-300-24=-24, which is raised to 18.
            smoothToast.SetBounds(Math.Max(18,mainBody.ClientSize.Width-smoothToast.Width-24),y,smoothToast.Width,smoothToast.Height);
            smoothToast.BringToFront();
        }
        private void UpdateSmoothToastPosition(){
            // The toast slides in over 0–220 ms, holds at y=20 until 2800 ms, then slides out by
            // 3100 ms. hiddenY puts its bottom edge 8 px above the top of the body.
            double t=toastMotionClock.Elapsed.TotalMilliseconds;const int visibleY=20;int hiddenY=-smoothToast.Height-8;int y;
            // Ease-out cubic curve. With a 60 px toast, hiddenY=-68; at t=110 the value is
            // v=1-0.5³=0.875, so y=-68+88×0.875=9.
            if(t<220){double v=1-Math.Pow(1-t/220.0,3);y=(int)Math.Round(hiddenY+(visibleY-hiddenY)*v);}
            else if(t<2800){y=visibleY;}
            else if(t<3100){double v=(t-2800)/300.0;y=(int)Math.Round(visibleY+(hiddenY-visibleY)*v*v);}
            else{toastMotionTimer.Stop();smoothToast.Visible=false;return;}PositionSmoothToast(y);
        }
        /// <summary>
        /// Without smoothUi this falls back to a modal message box. A null message becomes a
        /// default text, and CRLF is turned into LF.
        /// </summary>
        private void ShowSuccessNotice(string message){
            if(!smoothUi){StationMessageBox.Show(message,this.Text);return;}
            smoothToastText.Text="✓  "+(message??"操作已完成").Replace("\r\n","\n");ApplySuccessNoticeTheme();
            smoothToast.BorderStyle=BorderStyle.None;
            // Restarting the clock makes a new notice shown during an animation begin again from
            // the hidden position. The immediate update places the toast at hiddenY before the
            // first timer tick.
            smoothToast.Visible=true;toastMotionClock.Restart();UpdateSmoothToastPosition();toastMotionTimer.Start();
        }
        /// <summary>
        /// The page has a fixed 1200×760 size; the title is used only as its AccessibleName.
        /// </summary>
        private Panel Page(string title){ var p=new BufferedPanel{BackColor=bg,Padding=new Padding(12),Size=new Size(1200,760),AccessibleName=title,Tag="page-root"}; return p; }
        private TextBox CompactGuideBox(string text){ return new TextBox{Text=text,Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical,Dock=DockStyle.Fill,BackColor=panel,ForeColor=Color.White,Font=new Font("Microsoft YaHei UI",12F),BorderStyle=BorderStyle.None}; }
        /// <summary>
        /// Lays out a 60 px row with three export buttons over four tabs of fixed guide text.
        /// </summary>
        private Panel IntroductionPageCompact(){
            var p=Page("地面站介绍");
            var toolbar=new FlowLayoutPanel{Dock=DockStyle.Fill,BackColor=bg,Padding=new Padding(3),WrapContents=false};
            var exportManual=B("导出使用说明 TXT",ExportManual);exportManual.Width=220;
            var exportProtocol=B("导出通讯协议 TXT",ExportProtocol);exportProtocol.Width=220;
            var exportExample=B("导出板端示例 C",ExportBoardExample);exportExample.Width=210;
            toolbar.Controls.Add(exportManual);toolbar.Controls.Add(exportProtocol);toolbar.Controls.Add(exportExample);
            var tabs=new TabControl{Dock=DockStyle.Fill,Font=new Font("Microsoft YaHei UI",11.5F,FontStyle.Bold),DrawMode=TabDrawMode.OwnerDrawFixed,SizeMode=TabSizeMode.Fixed,ItemSize=new Size(230,44)};
            // The accent color cycles by tab index modulo 4; the palette array is rebuilt on every
            // draw.
            tabs.DrawItem+=delegate(object sender,DrawItemEventArgs e){DrawUnifiedTab(tabs,e,new[]{cyan,Color.FromArgb(224,139,54),Color.FromArgb(132,126,230),Color.FromArgb(42,173,121)}[e.Index%4]);};
            var start=new TabPage("快速开始"){BackColor=panel};start.Controls.Add(CompactGuideBox("一、连接飞控\r\n1. 打开“串口通讯”，选择 COM 口和波特率。\r\n2. 点击“连接”；收到有效 ANO 帧后顶部显示 ONLINE。\r\n3. 断开后页面与顶部会明确显示“已断开连接 / DISCONNECTED”。\r\n\r\n二、查看和保存数据\r\n1. “飞控状态”查看姿态、角速度、加速度和三维模型。\r\n2. “数据波形”点击“开始实时绘图”；需要保存时选择 CSV 或 TEE。\r\n3. “数据分析”读取单个文件；“数据集分析”读取整个文件夹。\r\n\r\n快捷键：Ctrl+G 读取参数；Ctrl+S 保存当前 TEE；Ctrl+O 打开 TEE；Q/E 切换当前大页面内的子页面。\r\n\r\n三、推荐操作顺序\r\n连接串口 → 确认有效帧 → 读取 PID → 开始记录 → 完成试验 → 停止记录 → 分析数据。"));
            var overview=new TabPage("功能总览"){BackColor=panel};overview.Controls.Add(CompactGuideBox("1. 飞控状态：实时姿态、传感器、GPS、模型和趋势。\r\n\r\n2. 数据波形：实时曲线、缩放、读取和保存 TEE；多波形对比可同时添加多个不同 TEE 文件，每个文件独立选择显示量和曲线，坐标自动调整。\r\n\r\n3. 视频跟踪：摄像头预览、录像以及与波形同步。\r\n\r\n4. 数据分析：计算 RMSE、IAE、ISE、超调、调节时间等指标。\r\n\r\n5. 数据集分析：批量汇总试验数据。\r\n\r\n6. 神经网络训练：多模型数据收集、后台训练、打包与递推推理。右键拖动框选左侧模型，按 Delete 或点击删除选中模型；Ctrl 可追加框选。训练/收集中的模型须先停止，删除前会确认。\r\n\r\n7. 虚拟仿真：姿态闭环、位置制导、微扰和轨迹回放。\r\n\r\n8. 飞行路径：显示差分 GPS/相对位置和 PC 制导路径。\r\n\r\n9. 串口通讯：连接飞控、收发参数和执行零偏校准。\r\n\r\n10. 程序设置：主题、模型、命名规则、Python/MATLAB、解析模式和协议导出。"));
            var paramsTab=new TabPage("串口调参与快捷键"){BackColor=panel};paramsTab.Controls.Add(CompactGuideBox("一、板端最小需求\r\n• 按行接收 GET、SET 名称=值、SETALL 名称=值,...，每行 CRLF 结束。\r\n• GET 后逐行返回 PARAM 名称=值，最后返回 PARAMS END。\r\n• 设置前必须校验名称、数值范围和整组一致性；不要把未验证参数直接写入控制环。\r\n\r\n二、方案切换\r\n在串口页读取当前值后可导出 .wrparam；导入只更新表格，不会自动发送，确认后选中参数再点“设置选中参数”。\r\n\r\n三、快捷键\r\nCtrl+G 读取参数；Ctrl+S 保存 WRW；Ctrl+O 打开 WRW / 旧 TEE；Q/E 切换子页面；Alt+0～9 切换大页面。"));
            var perf=new TabPage("性能与安全"){BackColor=panel};perf.Controls.Add(CompactGuideBox("一、流畅运行\r\n• 主程序已统一启用顺滑切页、双缓冲和后台模型加载。\r\n• 后台负载较高时，界面会自动降低刷新频率和屏幕绘点密度。\r\n• CSV/TEE 仍保留全部采集样本，不因显示降载而丢失。\r\n\r\n二、安全边界\r\n• PID 推荐必须先经过仿真、限位台架和小步实机验证。\r\n• 串口异常会尝试恢复；人工断开后不会自动重连。\r\n• 正式飞行前应确认传感器方向、舵机方向、限幅和失联保护。\r\n\r\n三、文件位置\r\n真实数据：飞行数据\\数据；真实波形：飞行数据\\波形；仿真文件：虚拟仿真。"));
            tabs.TabPages.Add(start);tabs.TabPages.Add(overview);tabs.TabPages.Add(paramsTab);tabs.TabPages.Add(perf);
            var root=new TableLayoutPanel{Dock=DockStyle.Fill,RowCount=2,ColumnCount=1};
            root.RowStyles.Add(new RowStyle(SizeType.Absolute,60F));root.RowStyles.Add(new RowStyle(SizeType.Percent,100F));
            root.Controls.Add(toolbar,0,0);root.Controls.Add(tabs,0,1);p.Controls.Add(root);return p;
        }
        /// <summary>
        /// Builds the full introduction page: two export buttons over three guide tabs plus the tab
        /// from CreateAchievementTab, with tab drawing that depends on smoothUi.
        /// </summary>
        private Panel IntroductionPage(){
            var p=Page("地面站介绍"); var bar=new FlowLayoutPanel{Dock=DockStyle.Fill,BackColor=bg,Padding=new Padding(3),WrapContents=false};
            var exportManual=B("导出使用说明 TXT",ExportManual);exportManual.Width=220; var exportProtocol=B("导出地面站通讯协议",ExportProtocol);exportProtocol.Width=240;
            bar.Controls.Add(exportManual);bar.Controls.Add(exportProtocol);
            var tabs=new ThemedTabControl{HideContentFrame=true,Dock=DockStyle.Fill,Font=new Font("Microsoft YaHei UI",12F,FontStyle.Bold),DrawMode=TabDrawMode.OwnerDrawFixed,SizeMode=TabSizeMode.Fixed,Multiline=true,ItemSize=new Size(250,46)};
            TabPage product=new TabPage("使用说明"), analysis=new TabPage("数据分析详细说明"), simulation=new TabPage("仿真计算说明");
            tabs.DrawItem+=delegate(object sender,DrawItemEventArgs e){
                // With smoothUi, drawing is handed to DrawUnifiedTab with a five-color palette
                // chosen by index modulo 5, and the flat drawing below is skipped.
                if(smoothUi){
                    var palette=new[]{cyan,Color.FromArgb(224,139,54),Color.FromArgb(132,126,230),Color.FromArgb(42,173,121),Color.FromArgb(176,102,216)};
                    DrawUnifiedTab(tabs,e,palette[e.Index%palette.Length]);
                    return;
                }
                var selected=(e.State&DrawItemState.Selected)!=0;
                // Indexes 4 and above all share the last accent color.
                var accent=e.Index==0?Color.FromArgb(18,118,165):e.Index==1?Color.FromArgb(190,104,28):e.Index==2?Color.FromArgb(91,91,196):e.Index==3?Color.FromArgb(24,142,96):Color.FromArgb(135,65,180);
                // The selected tab is drawn in its accent lightened by 0.18, so it stands out from
                // the others.
                using(var b=new SolidBrush(selected?ControlPaint.Light(accent,.18F):accent)) e.Graphics.FillRectangle(b,e.Bounds);
                using(var sf=new StringFormat{Alignment=StringAlignment.Center,LineAlignment=StringAlignment.Center}) e.Graphics.DrawString(tabs.TabPages[e.Index].Text,tabs.Font,Brushes.White,e.Bounds,sf);
            };
            // The manual is read as UTF-8 from the program's base directory. If the file is
            // missing, a placeholder text is shown instead of raising an error.
            var productText=new RichTextBox{Name="StationUsageGuide",ReadOnly=true,Dock=DockStyle.Fill,BackColor=panel,ForeColor=Color.White,Font=new Font("Microsoft YaHei UI",13F),BorderStyle=BorderStyle.None,DetectUrls=false}; var guidePath=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"使用说明.txt"); var guideText=File.Exists(guidePath)?File.ReadAllText(guidePath,Encoding.UTF8):"未找到使用说明.txt"; productText.Text=guideText;
            // The analysis guide separates paragraphs with blank lines, which the bullet step
            // below relies on. The heading loop that follows colors the first line and each line
            // starting with the Chinese ordinals one to ten in cyan bold, at 19 pt for the first
            // line and 14 pt for the rest. pos advances by line.Length+1 because a RichTextBox
            // keeps a single newline character between lines.
            var analysisText=new InlineFormulaGuide{Name="StationAnalysisGuide",Dock=DockStyle.Fill,BackColor=panel,ForeColor=Color.White,Font=new Font("Microsoft YaHei UI",13F),BorderStyle=BorderStyle.None,Text=
"数据分析项目计算逻辑\r\n\r\n"+
"飞行模式判定：程序检查 CSV 中三个期望角序列；任一方向变化范围达到 3°，出现不少于 0.5° 的明显变化，并持续至少 0.5 秒或变化后仍有 1 秒数据时，判为制导模式；否则判为自稳模式。\r\n\r\n"+
"自稳模式：以稳定姿态（零姿态基准）计算误差。制导模式：以“期望角－实际角”作为跟踪误差。\r\n\r\n"+
"角速度：直接使用板端回传的 Roll/Pitch/Yaw 角速度，计算平均值、幅值、RMSE、IAE 与 ISE。\r\n\r\n"+
"超调量：相对初始偏差的最大额外峰值百分比。上升时间：误差首次下降到初始误差 10% 以内的时间。调节时间：进入 2% 误差带后不再离开的时间。\r\n\r\n"+
"稳态 / 平均值：末尾 10% 数据的平均值；角速度和加速度为全段平均值。幅值：数据绝对值的最大值。\r\n\r\n"+
"RMS 衡量信号有效值，RMSE 衡量整体误差；IAE 累计绝对误差，ISE 对较大误差施加更高权重。公式中 N 为有效样本数，角度指标的 Δtᵢ 取本段平均采样间隔；角速度和加速度按相邻有效帧的实际时间差累计，首帧不计时。M 为末尾 10% 的样本数（至少 1 个）。\r\n\r\n"+
"最大 PWM 偏差：只以板端四路 PWM 回传与在线调参表中的 PWM 中心值之差计算，不使用地面站内部模拟舵机量。PWM 饱和时长：按告警模板 PWM_MIN_US / PWM_MAX_US 对真实回传累计。\r\n\r\n"+
"所有者可在程序设置的“数据分析显示项目”导出计算公式与编译说明；公开版不执行外部任意公式代码。不存在的数据统一显示 NULL，不参与计算。"}; var simText=new RichTextBox{Name="StationSimulationGuide",ReadOnly=true,Dock=DockStyle.Fill,BackColor=panel,ForeColor=Color.White,Font=new Font("Microsoft YaHei UI",13F),BorderStyle=BorderStyle.None,DetectUrls=false,Text=SimulationGuideContent()}; var lines=productText.Lines;int pos=0;for(int i=0;i<lines.Length;i++){string line=lines[i];if(i==0||line.StartsWith("一、")||line.StartsWith("二、")||line.StartsWith("三、")||line.StartsWith("四、")||line.StartsWith("五、")||line.StartsWith("六、")||line.StartsWith("七、")||line.StartsWith("八、")||line.StartsWith("九、")||line.StartsWith("十、")){productText.Select(pos,line.Length);productText.SelectionColor=cyan;productText.SelectionFont=new Font("Microsoft YaHei UI",i==0?19:14,FontStyle.Bold);}pos+=line.Length+1;}productText.Select(0,0);
            // Splits the text on blank lines, drops empty parts and prefixes every paragraph
            // except the first with a bullet. For example, "A\r\n\r\nB\r\n\r\nC" becomes
            // "A\r\n\r\n• B\r\n\r\n• C", and runs of extra blank lines collapse into one.
            analysisText.Text=string.Join("\r\n\r\n",analysisText.Text.Split(new[]{"\r\n\r\n"},StringSplitOptions.RemoveEmptyEntries).Select(delegate(string part,int index){return index==0?part:"• "+part;}));
            simText.Text=string.Join("\r\n\r\n",simText.Text.Split(new[]{"\r\n\r\n"},StringSplitOptions.RemoveEmptyEntries).Select(delegate(string part,int index){return index==0?part:"• "+part;}));
            // Indents the whole text on both sides by one font height, then resets the selection
            // to the start before applying the shared typography.
            foreach(var t in new[]{productText,simText}){t.SelectAll();t.SelectionIndent=t.Font.Height;t.SelectionRightIndent=t.Font.Height;t.Select(0,0);StationGuideTypography.Apply(t);}
            // Runs after the bullet rewrite, so the content it receives already has the bullets.
            analysisText.SetContent(analysisText.Text);
            product.Controls.Add(productText);analysis.Controls.Add(analysisText);simulation.Controls.Add(simText);tabs.TabPages.Add(product);tabs.TabPages.Add(analysis);tabs.TabPages.Add(simulation);tabs.TabPages.Add(CreateAchievementTab());
            // The toolbar row is 62 px tall, and the tab control takes the remaining height.
            var root=new TableLayoutPanel{Dock=DockStyle.Fill,RowCount=2,ColumnCount=1}; root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100F)); root.RowStyles.Add(new RowStyle(SizeType.Absolute,62F)); root.RowStyles.Add(new RowStyle(SizeType.Percent,100F)); root.Controls.Add(bar,0,0); root.Controls.Add(tabs,0,1); p.Controls.Add(root); return p;
        }
        /// <summary>
        /// If the manual file is missing, this reports it and returns before opening any dialog.
        /// The copy overwrites an existing file at the chosen path.
        /// </summary>
        private void ExportManual(object sender,EventArgs e){ string source=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"使用说明.txt"); if(!File.Exists(source)){ShowLargeMessage("导出使用说明","未找到使用说明.txt。");return;} var dialog=new SaveFileDialog{Filter="文本文件|*.txt",FileName="水上火箭地面站使用说明.txt"}; if(dialog.ShowDialog()==DialogResult.OK){File.Copy(source,dialog.FileName,true);ShowLargeMessage("导出使用说明","已导出：\r\n"+dialog.FileName);} }
        /// <summary>
        /// Uses the same pattern as ExportManual, with the source file found through
        /// RuntimeComponentPath.
        /// </summary>
        private void ExportProtocol(object sender,EventArgs e){ string source=RuntimeComponentPath("协议文档","ANO帧与TEE格式说明.txt"); if(!File.Exists(source)){ShowLargeMessage("导出通讯协议","未找到通讯协议文件。");return;} var dialog=new SaveFileDialog{Filter="文本文件|*.txt",FileName="水上火箭地面站通讯协议.txt"}; if(dialog.ShowDialog()==DialogResult.OK){File.Copy(source,dialog.FileName,true);ShowLargeMessage("导出通讯协议","已导出：\r\n"+dialog.FileName);} }
        /// <summary>
        /// Writes generated Markdown as UTF-8 without a byte-order mark. The content follows the
        /// parser mode active at the time of export.
        /// </summary>
        private void ExportAllProtocols(object sender,EventArgs e){
            using(var dialog=new SaveFileDialog{Filter="Markdown 文档|*.md",FileName="地面站两种解析模式通讯协议.md"}){if(dialog.ShowDialog()!=DialogResult.OK)return;
                File.WriteAllText(dialog.FileName,ProtocolDocumentation(),new UTF8Encoding(false));
                ShowSuccessNotice("当前解析模式的通讯协议已导出：\n"+dialog.FileName);}
        }
        /// <summary>
        /// Writes the embedded C example as UTF-8 without a byte-order mark.
        /// </summary>
        private void ExportBoardExample(object sender,EventArgs e){
            using(var dialog=new SaveFileDialog{Filter="C 源文件|*.c",FileName="wrgs_board_example.c"}){if(dialog.ShowDialog()!=DialogResult.OK)return;
                File.WriteAllText(dialog.FileName,BoardExampleCode(),new UTF8Encoding(false));
                ShowSuccessNotice("通用电路板示例代码已导出：\n"+dialog.FileName);}
        }
        /// <summary>
        /// GetManifestResourceStream returns null for an unknown resource name, which this turns
        /// into an InvalidDataException. The exception is not caught here, so callers such as the
        /// exporters receive it.
        /// </summary>
        private static string ReadBundledText(string resource){
            using(var input=typeof(MainFormV2).Assembly.GetManifestResourceStream(resource)){
                if(input==null)throw new InvalidDataException("缺少内嵌说明资源："+resource);
                using(var reader=new StreamReader(input,Encoding.UTF8))return reader.ReadToEnd();
            }
        }
        /// <summary>
        /// A loaded custom profile takes priority: the result is a fixed description of the
        /// template format followed by importedTelemetryJson. Otherwise a heading names mode 2 or
        /// mode 1, according to IncludePwmMag, and the embedded protocol text follows it.
        /// </summary>
        private string ProtocolDocumentation(){
            if(ProtocolProfile.Custom!=null)return "# 自定义解析模式："+ProtocolProfile.Custom.Name+"\r\n\r\n"+
                "解析模式1：原始遥测及用户数据，不含PWM和磁力计。\r\n解析模式2：额外解析四路PWM与三轴磁力计。\r\n\r\n"+
                "自定义模式\r\n1. 点击“导出解析模板”，按实际回传字节格式修改JSON，再导入。只解析接收数据，不发送任何板端命令。导入失败保留原模式。\r\n"+
                "2. Format固定为 WRGS-TELEMETRY 1。HeaderHex为十六进制帧头。IdOffset/LengthOffset/PayloadOffset均从整帧第0字节计数，长度字段值只表示数据区长度。ID为1字节，LengthBytes为1或2，LengthEndian为big或little。\r\n"+
                "3. Checksum为sum8（全帧除尾字节逐字节求和低8位）、sum8add8（逐字节和与累加和，尾部两字节）、xor8（异或）、none（不校验）。校验范围从帧头开始，校验码固定在末尾。不支持加密、压缩、转义、CRC、自定义脚本、文本协议和任意固定长度协议。\r\n"+
                "4. Frames中Id须唯一；PayloadLength为该ID数据长度。Fields的Offset相对于数据区；Type支持i8/u8/i16/u16/i32/u32/f32/f64，Endian为big/little，实际值=原数值×Scale+Bias。\r\n"+
                "5. Target为Angle/Rate/Acceleration/Torque/Position/Velocity/Mag.0～2、Pwm.0～3、UserData.0～11。角度顺序为横滚/俯仰/偏航，其他三轴为X/Y/Z。单位依次为°、°/s、m/s²、现有力矩单位、m、m/s、磁力计原始量、μs、用户自定义单位。模板不改变地面站物理量定义。\r\n"+
                "6. 每个模式最多64种帧、256个映射字段，单帧数据最多4096字节。接收时间由电脑生成；更新掩码继续只表示本帧字段。未包含的量不会伪造为有回传。模式切换丢弃未完成帧；重启可恢复本机保存的自定义模板。只有本模式声明的帧ID输出遥测。\r\n"+
                "7. 导入只替换当前保留的一份自定义模式；切回模式1/2不会删除模板。模拟报文验证不能替代真实板端联调。\r\n\r\n"+importedTelemetryJson;
            return "# 当前解析模式："+(ProtocolProfile.IncludePwmMag?"解析模式2（原扩展模式）":"解析模式1（原原始模式）")+"\r\n\r\n"+
                ReadBundledText("WRGS.Protocol");
        }
        private string BoardExampleCode(){
            return ReadBundledText("WRGS.BoardExample");
        }
        private void RefreshProtocolDependentChoices(){
            // The PWM naming panel is shown only when savedParserMode is "extended". The null
            // checks allow this method to run before these controls exist.
            if(pwmNamingSettingsPanel!=null)pwmNamingSettingsPanel.Visible=savedParserMode=="extended";
            // The monitor surface is told whether PWM is available, but it is redrawn only while
            // the monitoring page is current and visible.
            if(monitorSurface!=null){monitorSurface.SetPwmAvailability(ProtocolProfile.HasPwm);if(currentPageName=="监测模式"&&monitorSurface.Visible)monitorSurface.Update();}
            // The current selection is saved before the lists are cleared, so it can be restored
            // afterwards.
            object waveQ=waveQuantity.SelectedItem;
            // The PWM and magnetometer entries are offered only when IncludePwmMag is set.
            var waveValues=ProtocolProfile.IncludePwmMag?new object[]{"角度","角速度","加速度","力矩","用户自定义数据","PWM信号","磁力计"}:new object[]{"角度","角速度","加速度","力矩","用户自定义数据"};
            foreach(var waveBox in new[]{waveQuantity,waveMultiAllQuantity,waveMultiQuantity}){
                // Boxes that were never filled are skipped. Every box restores waveQuantity's
                // earlier item if the new list still contains it, and falls back to the first item
                // otherwise. For example, "PWM信号" selected before a switch to mode 1 falls back to
                // index 0.
                if(waveBox.Items.Count>0){waveBox.Items.Clear();waveBox.Items.AddRange(waveValues);waveBox.SelectedIndex=waveQ!=null&&waveBox.Items.Contains(waveQ)?waveBox.Items.IndexOf(waveQ):0;}
            }
            RefreshWaveCurveChoices();
            this.Text="水上火箭地面站 v1.37";
        }
        /// <summary>
        /// Builds a read-only dark grid with one column per given name, using the name as both
        /// column name and header text.
        /// </summary>
        private System.Windows.Forms.DataGridView CreateDatasetGrid(IEnumerable<string> columns){ var grid=new DataGridView{BackgroundColor=panel,ForeColor=Color.White,ReadOnly=true,AllowUserToAddRows=false,RowHeadersVisible=false,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.DisplayedCells,Font=new Font("Microsoft YaHei UI",10.5F),BorderStyle=BorderStyle.None};grid.EnableHeadersVisualStyles=false;grid.ColumnHeadersDefaultCellStyle.BackColor=ThemePalette.GridHeaderBgDark;grid.ColumnHeadersDefaultCellStyle.ForeColor=Color.White;grid.ColumnHeadersDefaultCellStyle.Alignment=DataGridViewContentAlignment.MiddleCenter;grid.DefaultCellStyle.BackColor=panel;grid.DefaultCellStyle.ForeColor=Color.White;grid.DefaultCellStyle.Alignment=DataGridViewContentAlignment.MiddleCenter;grid.DefaultCellStyle.Padding=new Padding(7,5,7,5);grid.DefaultCellStyle.SelectionBackColor=Color.FromArgb(14,103,137);grid.AlternatingRowsDefaultCellStyle.BackColor=Color.FromArgb(14,37,59);grid.RowTemplate.Height=52;grid.ColumnHeadersHeight=52;foreach(string c in columns)grid.Columns.Add(c,c);return grid; }
        /// <summary>
        /// Strips a trailing, case-insensitive N plus digits preceded by "__", "_", "-" or
        /// whitespace, so numbered runs share one key. "flight_N3" and "flight-n12" both give
        /// "flight"; "N5" has no separator and stays as it is. "_N5" would trim to an empty string,
        /// so the original name is kept.
        /// </summary>
        private string DatasetGroupKey(string file){ var name=Path.GetFileNameWithoutExtension(file); var trimmed=Regex.Replace(name,@"(?i)(?:__|[_\-\s])N\d+$",""); return string.IsNullOrWhiteSpace(trimmed)?name:trimmed; }
    }
}
