/*
 * Paints a ground-station dashboard as one WinForms control: a status strip, a video area, an
 * attitude ball, rate and acceleration readouts, position rows, PWM bars and two rolling trend
 * charts. The owner assigns the sample fields, fresh flags and status texts, then calls Advance on
 * a timer. Advance moves the animation phase, appends new samples to the histories and, when
 * anything displayed has changed, marks the retained bitmap dirty at most once per 100 time units.
 * OnPaint rebuilds that bitmap only when it is dirty or resized, copies it to the screen, and then
 * draws animated sprite cells over it. Regions returns a fixed-order array of ten rectangles that
 * painting, child-control bounds and sprite cells all index, so its order must stay the same for
 * every user.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Drawing2D = System.Drawing.Drawing2D;

namespace WaterRocketGroundStation {
/// <summary>
/// The owner writes the internal fields between Advance calls. Assigning them does not repaint
/// anything; Advance is what notices the change and invalidates the control.
/// </summary>
internal sealed class StationMonitorSurface:Control {
 /// <summary>
 /// Change is detected by reference: Advance compares these fields with ReferenceEquals. Mutating
 /// an existing Sample in place goes unnoticed until a new instance is assigned, the stamp changes
 /// or the frame is dirtied some other way.
 /// </summary>
 internal Sample Angles,Rates,Acceleration,Position,Pwm;
 /// <summary>
 /// These flags are part of Advance's stamp. They choose normal or muted colours, and whether a
 /// panel title gets its suffix when a sample exists but is not fresh.
 /// </summary>
 internal bool AnglesFresh,RatesFresh,AccelerationFresh,PositionFresh,PwmFresh;
 /// <summary>
 /// Motion runs only when this is set and StationCheckBox.AnimationsEnabled is also true;
 /// AdvanceMotion combines the two on every tick.
 /// </summary>
 internal bool MotionRequested;
 bool motionRunning;
 /// <summary>
 /// The value of the last now passed to AdvanceMotion. It is updated even while motion is inactive,
 /// so the idle gap is never counted when motion resumes.
 /// </summary>
 long motionTick;
 /// <summary>
 /// Accumulated animation time, in the units of AdvanceMotion's now argument. It drives the orbit
 /// frame, the half-speed sprite kinds and the three-phase cycle of cells 18 and 19.
 /// </summary>
 double motionElapsed;
 /// <summary>
 /// One GraphicsPath per animation frame (192 in all) for the attitude-ball orbit. The cache is
 /// valid only for orbitPathSize and is rebuilt whenever the cell size changes.
 /// </summary>
 Drawing2D.GraphicsPath[] orbitPaths;
 Size orbitPathSize;
 bool includesPwm=true;
 internal bool IncludesPwm{get{return includesPwm;}}
 /// <summary>
 /// Returns early when nothing changes, so repeated calls with the same value do not force a full
 /// data-frame rebuild. A real change makes Regions drop region 4 and widen region 2.
 /// </summary>
 internal void SetPwmAvailability(bool available){
  if(IncludesPwm==available)return;
  includesPwm=available;
  dataFrameDirty=true;Invalidate();
 }
 internal double MotionPhase{get;private set;}
 internal bool VideoRecording,CsvRecording,WaveCollecting,CsvFailed;
 /// <summary>
 /// True only when a cached bitmap exists, it matches the current client size and no rebuild is
 /// pending. This is the same test OnPaint uses to decide whether to redraw the frame.
 /// </summary>
 internal bool FrameReady{get{return dataFrame!=null&&!dataFrameDirty&&dataFrame.Size==ClientSize;}}
 /// <summary>
 /// Becomes true after DrawCrispOrbit has built its frame paths at least once, and false again
 /// after ReleaseOrbitPaths.
 /// </summary>
 internal bool UsesVectorOrbit{get{return orbitPaths!=null&&orbitPaths.Length==192;}}
 /// <summary>
 /// Counts data-frame rebuilds, while SpriteBlits counts sprite draws. Neither affects rendering.
 /// </summary>
 internal int DataFrameBuilds{get;private set;}
 internal int SpriteBlits{get;private set;}
 internal string Link="等待遥测",Recording="尚未记录",Camera="摄像头未连接",Age="尚无遥测";
 /// <summary>
 /// The value range that maps to an empty or a full PWM bar. DrawPwm uses 1000 and 2000 instead
 /// when these are not finite or when the maximum does not exceed the minimum.
 /// </summary>
 internal double PwmMinimum=1000,PwmMaximum=2000;
 /// <summary>
 /// DrawPwm reads indices 0 to 3 without a bounds check, so this array needs at least four entries.
 /// The names also feed Advance's stamp.
 /// </summary>
 internal string[] PwmNames={"PE9","PE11","PD12","PD13"};
 internal string VideoRecordText="未录像",CsvRecordText="CSV 未记录",WaveRecordText="未采集",WaveRecordDetail="波形缓存与文件保存独立",VideoFormatLabel="等待实际视频尺寸";
 Bitmap dataFrame;
 bool dataFrameDirty=true;
 /// <summary>
 /// Starts at -1000 so the first changed tick passes the 100-unit throttle. For example, with now=0
 /// the gap is 0-(-1000)=1000, which is at least 100.
 /// </summary>
 long lastDataRefresh=-1000;
 /// <summary>
 /// Holds -1 while motion is inactive. That makes the first active frame differ from it and
 /// invalidate the sprite cells.
 /// </summary>
 int lastMotionFrame=-1;
 string lastDataStamp;
 /// <summary>
 /// The references last captured by Advance. Comparing them with the live fields is what detects a
 /// newly assigned sample.
 /// </summary>
 Sample drawnAngles,drawnRates,drawnAcceleration,drawnPosition,drawnPwm;
 Size videoSize;
 bool light;
 /// <summary>
 /// The last finite value per PWM channel, copied in Advance. The bars read this, so a NaN or
 /// infinite reading leaves the bar at its previous length while the text shows the reading's own
 /// state.
 /// </summary>
 readonly double[] displayedPwm=new double[4];
 /// <summary>
 /// Rolling buffers for the two trend charts. Append keeps each one to at most 600 entries and a T
 /// span of at most 10.
 /// </summary>
 readonly List<Sample> rateHistory=new List<Sample>(),positionHistory=new List<Sample>();
 Sample previousRate,previousPosition;
 internal StationMonitorSurface(){
  // Double buffering, together with the retained bitmap, keeps the full blit plus the sprite
  // overlay from flickering.
  DoubleBuffered=true;
  SetStyle(ControlStyles.ResizeRedraw,true);
  Font=new Font("Microsoft YaHei UI",11f);
 }
 protected override void Dispose(bool disposing){
  if(disposing){
   // The control owns the cached bitmap and the orbit paths, so both are released here.
   if(dataFrame!=null){dataFrame.Dispose();dataFrame=null;}
   ReleaseOrbitPaths();
  }
  base.Dispose(disposing);
 }
 protected override void OnVisibleChanged(EventArgs e){
  base.OnVisibleChanged(e);
  // Hiding the control stops motion and resets all timing. The next AdvanceMotion then starts from
  // phase 0 and treats a resumed run as a state change that invalidates the sprite cells.
  if(!Visible){motionRunning=false;MotionPhase=0;motionElapsed=0;motionTick=0;}
 }
 internal void SetTheme(bool value){
  // Forces a rebuild when the theme flips or before any frame exists. Every colour in the cached
  // frame, and its Clear colour, depends on light and BackColor.
  if(light!=value||dataFrame==null)dataFrameDirty=true;
  light=value;
  BackColor=value?Color.FromArgb(240,247,250):Color.FromArgb(2,5,15);
  ForeColor=value?Color.FromArgb(21,55,70):Color.FromArgb(232,246,255);
  Invalidate();
 }
 protected override void OnSizeChanged(EventArgs e){dataFrameDirty=true;base.OnSizeChanged(e);}
 protected override void OnFontChanged(EventArgs e){dataFrameDirty=true;base.OnFontChanged(e);}
 internal void SetVideoSize(Size value){
  // Exits when the size is unchanged, avoiding a relayout and a rebuild on every decoded frame of
  // the same size.
  if(value==videoSize)return;
  // PerformLayout moves the child video control to the new CameraBounds. The dirty flag redraws
  // the corner marks and the captions that depend on the aspect ratio.
  videoSize=value;dataFrameDirty=true;PerformLayout();Invalidate();
 }
 /// <summary>
 /// Falls back to 16:9 until a video size with positive width and height has been set.
 /// </summary>
 double VideoAspect{get{return videoSize.Width>0&&videoSize.Height>0?(double)videoSize.Width/videoSize.Height:16.0/9.0;}}
 internal Rectangle CameraBounds{
  get{
   Rectangle region=Regions()[0];
   // The content area is inset by a header band at the top and at the bottom. RenderDataFrame
   // writes the video caption into the bottom band.
   Rectangle content=Rectangle.FromLTRB(region.Left+3,region.Top+Header+3,region.Right-3,region.Bottom-Header-3);
   double aspect=VideoAspect;
   // Fits the largest rectangle of the given aspect inside content and centres it. For example,
   // with content 800x400 and aspect 16/9, width=min(800,711)=711 and height=min(400,399)=399,
   // centred 44 px in from the left.
   int width=Math.Min(content.Width,(int)(content.Height*aspect));
   int height=Math.Min(content.Height,(int)(width/aspect));
   return new Rectangle(content.Left+(content.Width-width)/2,content.Top+(content.Height-height)/2,Math.Max(1,width),Math.Max(1,height));
  }
 }
 /// <summary>
 /// Exposes the same ten rectangles the control paints with, in the same order.
 /// </summary>
 internal Rectangle[] LayoutRegions{get{return Regions();}}
 /// <summary>
 /// Scales the layout from a 1920x1080 reference, clamped to between 0.85 and 1.2. For example,
 /// 1280x720 gives 0.667, raised to 0.85; 2560x1440 gives 1.333, lowered to 1.2.
 /// </summary>
 double ViewScale{get{return Math.Max(.85,Math.Min(1.2,Math.Min(Width/1920.0,Height/1080.0)));}}
 /// <summary>
 /// For example, at scale 1.0 the header is 40 px; at 0.85 it would be 34 px, so the 38 px floor
 /// applies.
 /// </summary>
 int Header{get{return Math.Max(38,(int)(40*ViewScale));}}
 /// <summary>
 /// Advances MotionPhase, which wraps every 3200 units. Any gap above 100 counts as only 50, so a
 /// stalled timer does not make the animation jump. For example, a 16-unit tick adds 0.005 to the
 /// phase.
 /// </summary>
 internal void AdvanceMotion(long now){
  bool active=MotionRequested&&StationCheckBox.AnimationsEnabled;
  if(active&&motionRunning){
   double elapsed=Math.Max(0L,now-motionTick),step=elapsed<=100?elapsed:50;
   motionElapsed+=step;MotionPhase=(MotionPhase+step/3200)%1;
  }
  // An inactive tick resets the phase, so a restarted animation always begins from frame 0.
  if(!active){MotionPhase=0;motionElapsed=0;}
  bool wasRunning=motionRunning;
  // The first active tick after an inactive one adds no time, because motionRunning was still
  // false when the step was computed above.
  motionTick=now;motionRunning=active;
  // StationMonitorSprites is asked to prepare on every active tick. DrawAmbientSprites draws only
  // once it reports Ready.
  if(active)StationMonitorSprites.Prepare();
  // The phase is split into 96 frames, so the frame changes roughly every 33 units. For example, a
  // phase of 0.5 gives frame 48; -1 marks inactive.
  int frame=active?(int)(MotionPhase*96)%96:-1;
  // Only the sprite cells are invalidated. The rest of the control repaints from the retained
  // bitmap without rebuilding it.
  if(frame!=lastMotionFrame||wasRunning!=active){
   lastMotionFrame=frame;
   foreach(Rectangle bounds in AmbientBounds())Invalidate(bounds);
  }
 }
 /// <summary>
 /// Runs motion first, then history, then the change check. Histories grow on every tick even when
 /// the panes are throttled.
 /// </summary>
 internal void Advance(long now){
  AdvanceMotion(now);
  Append(rateHistory,Rates,ref previousRate); Append(positionHistory,Position,ref previousPosition);
  // The stamp joins every scalar the cached frame displays. A change to any flag, status text, PWM
  // name or range therefore counts as a data change.
  string stamp=AnglesFresh+"|"+RatesFresh+"|"+AccelerationFresh+"|"+PositionFresh+"|"+PwmFresh+"|"+VideoRecordText+"|"+CsvRecordText+"|"+WaveRecordText+"|"+VideoFormatLabel+"|"+Age+"|"+String.Join("|",PwmNames)+"|"+VideoRecording+"|"+CsvRecording+"|"+CsvFailed+"|"+WaveCollecting+"|"+PwmMinimum+"|"+PwmMaximum;
  // Compared by reference as well, so any newly assigned sample triggers a refresh even when its
  // values are identical.
  bool changed=stamp!=lastDataStamp||!ReferenceEquals(drawnAngles,Angles)||!ReferenceEquals(drawnRates,Rates)||!ReferenceEquals(drawnAcceleration,Acceleration)||!ReferenceEquals(drawnPosition,Position)||!ReferenceEquals(drawnPwm,Pwm);
  // Keep the fixed dashboard panes off the timer's high-frequency path.
  // Continuous motion remains here, but data panes advance at 10 Hz at most.
  if((changed&&now-lastDataRefresh>=100)||dataFrameDirty){
   // The state that is about to be drawn is captured here. Changes that arrive inside the 100-unit
   // window are picked up on a later tick, because the captured copies then still differ.
   lastDataRefresh=now;lastDataStamp=stamp;drawnAngles=Angles;drawnRates=Rates;drawnAcceleration=Acceleration;drawnPosition=Position;drawnPwm=Pwm;
   // Non-finite PWM channels keep their previous displayed value instead of overwriting it.
   if(Pwm!=null)for(int i=0;i<4;i++)if(Finite(Pwm.Pwm[i]))displayedPwm[i]=Pwm.Pwm[i];
   dataFrameDirty=true;Invalidate();
  }
 }
 /// <summary>
 /// Skips null and already-appended samples. A T lower than the previous one is treated as a
 /// restart and clears the history. The trim then keeps at most 600 entries within 10 of the newest
 /// T: with T values 0 to 12 in steps of 1, entries 0 and 1 are dropped and 2 to 12 remain.
 /// </summary>
 static void Append(List<Sample> list,Sample value,ref Sample previous){
  if(value==null||ReferenceEquals(previous,value))return;
  if(previous!=null&&value.T<previous.T)list.Clear();
  previous=value;list.Add(value);
  while(list.Count>600||(list.Count>0&&value.T-list[0].T>10))list.RemoveAt(0);
 }
 /// <summary>
 /// Used everywhere so that NaN and infinite telemetry values fall back to placeholder text or are
 /// skipped.
 /// </summary>
 static bool Finite(double value){return !Double.IsNaN(value)&&!Double.IsInfinity(value);}
 /// <summary>
 /// Region indices: 0 video, 1 attitude, 2 rates and acceleration, 3 position, 4 PWM, 5 rate trend,
 /// 6 height trend, 7 status strip, 8 and 9 reserved panes below the video.
 /// </summary>
 Rectangle[] Regions(){
  // The margin is 0.6% of the width, with a minimum of 8 px. For example, a width of 1920 gives
  // 11.
  int m=Math.Max(8,(int)(Width*.006)),contentWidth=Math.Max(300,Width-m*2);
  int statusHeight=(int)(58*ViewScale),y=m+statusHeight+m,contentHeight=Math.Max(320,Height-y-m);
  // The trend-row height is 23% of the content height on windows wider than 2.15:1 and 18%
  // otherwise, limited to between 132 px and 220×scale. contentBottom is the height left above the
  // trend row. At 1920x1080: contentHeight 989, h 178, contentBottom 800.
  int h=Math.Max(132,Math.Min((int)(220*ViewScale),(int)(contentHeight*(Width/(double)Math.Max(1,Height)>2.15?.23:.18))));int contentTop=y,contentBottom=contentHeight-h-m;double aspect=VideoAspect;
  // The columns take 22% and 35% of the width, and the right column gets the remainder. At 1920
  // wide: contentWidth 1898, col1 417, col2 664, col3 795. r1 and r2 split the upper height at 68%
  // and 76%, giving 536 and 599 from 789.
  int col1=(int)(contentWidth*.22),col2=(int)(contentWidth*.35),col3=contentWidth-col1-col2-m*2,p1=m,p2=p1+col1+m,p3=p2+col2+m,r1=(int)((contentBottom-m)*.68),r2=(int)((contentBottom-m)*.76),leftBottomX=col1+m+col2,bottomY=contentTop+contentBottom+m,half=(col3-m)/2;
  Rectangle[] rects={new Rectangle(p3,contentTop,col3,r2),new Rectangle(p2,contentTop,col2,r1),new Rectangle(p2,contentTop+r1+m,col2,contentBottom-r1-m),new Rectangle(p1,contentTop,col1,r1),new Rectangle(p1,contentTop+r1+m,col1,contentBottom-r1-m),new Rectangle(m,bottomY,leftBottomX,h),new Rectangle(m+leftBottomX+m,bottomY,contentWidth-leftBottomX-m,h),new Rectangle(m,m,contentWidth,statusHeight),new Rectangle(p3,contentTop+r2+m,half,contentBottom-r2-m),new Rectangle(p3+half+m,contentTop+r2+m,col3-half-m,contentBottom-r2-m)};
  if(!IncludesPwm){
   // Dynamic availability: remove the PWM quadrant and let the motion
   // panel take all the space below the attitude and position panels.
   rects[2].X=m;rects[2].Width=col1+m+col2;rects[4]=Rectangle.Empty;
  }
  // Region 4 is Rectangle.Empty when PWM is off. Callers test IsEmpty instead of the array length,
  // which stays ten.
  return rects;
 }
 /// <summary>
 /// Every child control is placed at CameraBounds. They all sit on top of the video region only.
 /// </summary>
 protected override void OnLayout(LayoutEventArgs e){
  base.OnLayout(e);
  // The preview owns one exact video-rectangle control. Keep its actual
  // aspect for decoded frames; the station paints the full received image
  // without zooming across neighboring telemetry panels.
  foreach(Control child in Controls)child.Bounds=CameraBounds;
 }
 Color Accent{get{return light?Color.FromArgb(0,103,132):Color.FromArgb(66,231,255);}}
 Color Muted{get{return light?Color.FromArgb(79,106,119):Color.FromArgb(147,181,210);}}
 /// <summary>
 /// Position has no case of its own in DrawQuantitySymbol and is drawn by the default branch.
 /// </summary>
 internal enum QuantitySymbol { Video, Attitude, Motion, Position, Pwm, Trend, Altitude, VerticalSpeed, PositionX, PositionY, AngularRate, Acceleration }
 /// <summary>
 /// Draws on a 32x32 design grid scaled into bounds, so pen widths scale too. Save and Restore in
 /// finally keep the transform from leaking into the caller's drawing, even if a draw call throws.
 /// </summary>
 internal void DrawQuantitySymbol(Graphics g,Rectangle bounds,QuantitySymbol symbol,Color color){
  if(bounds.Width<1||bounds.Height<1)return;
  var state=g.Save();
  try{
   g.TranslateTransform(bounds.Left,bounds.Top);
   g.ScaleTransform(bounds.Width/32f,bounds.Height/32f);
   using(var line=new Pen(color,1.4f){LineJoin=Drawing2D.LineJoin.Round,StartCap=Drawing2D.LineCap.Round,EndCap=Drawing2D.LineCap.Round})
   using(var thin=new Pen(Color.FromArgb(110,color),.8f))
   using(var alt=new Pen(light?Color.FromArgb(153,105,44):Color.FromArgb(226,189,119),1.4f))
   using(var solid=new SolidBrush(light?Color.FromArgb(0,91,130):Color.FromArgb(222,238,255))){
    switch(symbol){
     case QuantitySymbol.Video:
      g.DrawRectangle(line,4,10,24,17);g.DrawLines(line,new[]{new Point(8,10),new Point(10,6),new Point(18,6),new Point(20,10)});g.DrawEllipse(line,11,13,11,11);g.FillEllipse(solid,24,13,2,2);break;
     case QuantitySymbol.Attitude:
      g.DrawEllipse(line,3,3,26,26);g.DrawLine(thin,4,16,28,16);g.DrawLines(alt,new[]{new Point(7,19),new Point(12,19),new Point(16,15),new Point(20,19),new Point(25,19)});g.DrawLine(line,16,3,16,7);g.DrawLine(thin,12,10,20,10);break;
     case QuantitySymbol.AngularRate:
      g.DrawArc(line,5,5,22,22,35,290);g.DrawLines(line,new[]{new Point(22,3),new Point(27,8),new Point(21,9)});g.DrawLine(alt,16,16,21,11);g.FillEllipse(solid,14,14,4,4);break;
     case QuantitySymbol.Motion:
     case QuantitySymbol.Acceleration:
      g.DrawLine(line,7,25,26,25);g.DrawLine(line,7,25,7,5);g.DrawLine(thin,7,25,20,12);g.DrawLines(line,new[]{new Point(3,9),new Point(7,5),new Point(11,9)});g.DrawLines(line,new[]{new Point(22,21),new Point(26,25),new Point(22,29)});g.DrawLine(alt,12,20,21,11);g.DrawLines(alt,new[]{new Point(15,11),new Point(21,11),new Point(21,17)});break;
     case QuantitySymbol.Pwm:
      g.DrawLine(thin,3,27,29,27);g.DrawLines(line,new[]{new Point(3,22),new Point(7,22),new Point(7,8),new Point(14,8),new Point(14,22),new Point(20,22),new Point(20,8),new Point(27,8),new Point(27,22),new Point(30,22)});break;
     case QuantitySymbol.Trend:
      g.DrawLine(thin,4,4,4,27);g.DrawLine(thin,4,27,29,27);g.DrawLines(line,new[]{new Point(6,21),new Point(11,16),new Point(17,19),new Point(23,9),new Point(28,6)});break;
     case QuantitySymbol.Altitude:
      g.DrawRectangle(line,7,3,8,26);for(int i=0;i<5;i++)g.DrawLine(thin,7,7+i*4,11+i%2*2,7+i*4);g.DrawLine(alt,24,27,24,6);g.DrawLines(alt,new[]{new Point(20,10),new Point(24,6),new Point(28,10)});break;
     case QuantitySymbol.VerticalSpeed:
      g.DrawLine(line,10,26,10,5);g.DrawLines(line,new[]{new Point(6,9),new Point(10,5),new Point(14,9)});g.DrawLine(line,23,6,23,27);g.DrawLines(line,new[]{new Point(19,23),new Point(23,27),new Point(27,23)});break;
     case QuantitySymbol.PositionX:
      g.DrawLine(line,4,16,28,16);g.DrawLines(line,new[]{new Point(9,11),new Point(4,16),new Point(9,21)});g.DrawLines(line,new[]{new Point(23,11),new Point(28,16),new Point(23,21)});g.DrawLine(thin,16,6,16,26);break;
     case QuantitySymbol.PositionY:
      g.DrawLine(line,16,4,16,28);g.DrawLines(line,new[]{new Point(11,9),new Point(16,4),new Point(21,9)});g.DrawLines(line,new[]{new Point(11,23),new Point(16,28),new Point(21,23)});g.DrawLine(thin,6,16,26,16);break;
     default:
      using(var path=new Drawing2D.GraphicsPath()){path.AddArc(6,2,20,20,180,180);path.AddBezier(26,12,26,20,19,25,16,30);path.AddBezier(16,30,13,25,6,20,6,12);g.DrawPath(line,path);}g.DrawEllipse(alt,12,8,8,8);break;
    }
   }
  }finally{g.Restore(state);}
 }
 /// <summary>
 /// TextAtSize with an 18 px ceiling before view scaling.
 /// </summary>
 void TextAt(Graphics g,string text,Rectangle r,Color color,bool bold=false,TextFormatFlags flags=TextFormatFlags.Default){TextAtSize(g,text,r,color,bold,flags,18);}
 /// <summary>
 /// The start size is the smaller of maximumSize×scale and the rect height minus 4, but at least
 /// 12. It then shrinks 1 px at a time until the single-line width fits in r.Width-4. At 12 px it
 /// stops and relies on EndEllipsis. For example, an 18 px start in a 150 px box steps down until
 /// the measured width is at most 146.
 /// </summary>
 void TextAtSize(Graphics g,string text,Rectangle r,Color color,bool bold,TextFormatFlags flags,float maximumSize){
  if(r.Width<1||r.Height<1)return;
  float size=Math.Max(12,Math.Min(maximumSize*(float)ViewScale,r.Height-4));
  FontStyle style=bold?FontStyle.Bold:FontStyle.Regular;
  // A string counts as numeric if it has at least one digit and only digits or the listed signs,
  // space or degree mark; "12.50°" qualifies, but "12.50 m" does not because of the letter.
  // Numeric strings are drawn in Consolas.
  bool numeric=!String.IsNullOrEmpty(text)&&text.Any(Char.IsDigit)&&text.All(c=>Char.IsDigit(c)||".-+−° ".IndexOf(c)>=0);
  string family=numeric?"Consolas":Font.FontFamily.Name;
  var layoutFlags=flags|TextFormatFlags.NoPadding|TextFormatFlags.SingleLine|TextFormatFlags.VerticalCenter|TextFormatFlags.EndEllipsis|TextFormatFlags.NoPrefix;
  for(;size>12;size--){
   using(var candidate=new Font(family,size,style,GraphicsUnit.Pixel)){
    // Measured without wrapping, using the same NoPrefix and SingleLine flags as the final draw,
    // so the fit test matches what is rendered.
    if(TextRenderer.MeasureText(g,text??"",candidate,new Size(Int32.MaxValue,Int32.MaxValue),TextFormatFlags.NoPrefix|TextFormatFlags.SingleLine|TextFormatFlags.NoPadding).Width<=r.Width-4)break;
   }
  }
  using(var actual=new Font(family,size,style,GraphicsUnit.Pixel))TextRenderer.DrawText(g,text??"",actual,r,color,layoutFlags);
 }
 /// <summary>
 /// Builds a card outline with the top-left and bottom-right corners cut. The cut is 14 px, or a
 /// quarter of the shorter side when that is smaller.
 /// </summary>
 static Drawing2D.GraphicsPath MonitorCard(Rectangle r,int radius){
  var p=new Drawing2D.GraphicsPath();
  int cut=Math.Min(14,Math.Min(r.Width,r.Height)/4);
  p.AddPolygon(new[]{new Point(r.Left+cut,r.Top),new Point(r.Right,r.Top),new Point(r.Right,r.Bottom-cut),new Point(r.Right-cut,r.Bottom),new Point(r.Left,r.Bottom),new Point(r.Left,r.Top+cut)});
  return p;
 }
 /// <summary>
 /// Panels smaller than 20 px either way are skipped entirely, including their title.
 /// </summary>
 void Panel(Graphics g,Rectangle r,string title){
  if(r.Width<20||r.Height<20)return;
  // One pixel is removed from the width and height so the border stroke stays inside r.
  var card=new Rectangle(r.Left,r.Top,r.Width-1,r.Height-1);
  using(var path=MonitorCard(card,6))
  using(var fill=new Drawing2D.LinearGradientBrush(r,light?Color.FromArgb(253,255,255):Color.FromArgb(5,22,49),
   light?Color.FromArgb(237,245,249):Color.FromArgb(2,8,23),90f))
  using(var border=new Pen(light?Color.FromArgb(176,201,213):Color.FromArgb(25,85,123))){g.FillPath(fill,path);g.DrawPath(border,path);}        
  using(var header=new SolidBrush(light?Color.FromArgb(221,237,244):Color.FromArgb(8,47,82)))g.FillRectangle(header,r.Left+12,r.Top+1,r.Width-24,Header-2);
  using(var top=new Pen(Color.FromArgb(light?120:230,Accent),1f))g.DrawLine(top,r.Left+8,r.Top+1,r.Left+36,r.Top+1);
  using(var bottom=new Pen(Color.FromArgb(light?120:230,Accent),1f))g.DrawLine(bottom,r.Right-36,r.Bottom-2,r.Right-8,r.Bottom-2);
  using(var header=new Pen(Color.FromArgb(light?55:45,Accent)))g.DrawLine(header,r.Left+14,r.Top+Header,r.Right-14,r.Top+Header);
  using(var mark=new Pen(Accent,2f))g.DrawLine(mark,r.Left+14,r.Top+Header,r.Left+46,r.Top+Header);
  if(!light){using(var glow=new Pen(Color.FromArgb(32,Accent),7f))g.DrawLine(glow,r.Left+14,r.Top+Header,r.Left+76,r.Top+Header);using(var pulse=new Pen(Accent,1f))g.DrawLine(pulse,r.Left+14,r.Top+Header,r.Left+76,r.Top+Header);using(var points=new Pen(Color.FromArgb(110,Accent),1f))for(int i=0;i<3;i++)g.DrawLine(points,r.Right-38+i*7,r.Bottom-6,r.Right-34+i*7,r.Bottom-10);}        
  // Allocation-free identity symbol beside the instrument title.
  var glyph=title.StartsWith("视频")?QuantitySymbol.Video:title.StartsWith("姿态")?QuantitySymbol.Attitude:title.StartsWith("角速度与")?QuantitySymbol.Motion:title.StartsWith("高度与")?QuantitySymbol.Position:title.StartsWith("PWM")?QuantitySymbol.Pwm:title.StartsWith("角速度")?QuantitySymbol.AngularRate:QuantitySymbol.Altitude;
  // The symbol is at most 30 px and always 8 px shorter than the header, centred vertically in it.
  int symbolSize=Math.Min(30,Header-8);
  DrawQuantitySymbol(g,new Rectangle(r.Left+14,r.Top+(Header-symbolSize)/2,symbolSize,symbolSize),glyph,Accent);
  TextAtSize(g,title,new Rectangle(r.Left+14+symbolSize+10,r.Top,r.Width-symbolSize-38,Header),ForeColor,true,TextFormatFlags.Default,18);
 }
 /// <summary>
 /// A row is marked only by a separator line along its bottom edge.
 /// </summary>
 void RowSurface(Graphics g,Rectangle row){
  if(row.Width<2||row.Height<2)return;
  using(var p=new Pen(light?Color.FromArgb(218,229,238):Color.FromArgb(25,42,61)))g.DrawLine(p,row.Left+5,row.Bottom-1,row.Right-5,row.Bottom-1);
 }
 /// <summary>
 /// Splits the strip into four equal cells: telemetry, video, CSV and waveform buffer. Each cell
 /// has a status dot, a name and a value.
 /// </summary>
 void DrawRecordingStrip(Graphics g,Rectangle strip){
  using(var p=MonitorCard(new Rectangle(strip.X,strip.Y,strip.Width-1,strip.Height-1),6))using(var b=new SolidBrush(light?Color.FromArgb(228,239,245):Color.FromArgb(3,14,32)))g.FillPath(b,p);
  // CsvRecordText has its leading CSV prefix removed, because the cell is already named that. The
  // first cell counts as active when any of the five fresh flags is set.
  string[] names={"遥测","录像","CSV","波形缓存"},values={Age,VideoRecordText,CsvRecordText.Replace("CSV ",""),WaveRecordText};bool[] active={AnglesFresh||RatesFresh||AccelerationFresh||PositionFresh||PwmFresh,VideoRecording,CsvRecording,WaveCollecting};
  for(int i=0;i<4;i++){
   // Cell edges come from integer division of the full width, so the four cells tile without a
   // gap. For example, a 1898 px strip gives cell 1 from +474 to +949, 467 px wide after the 8 px
   // gap.
   int left=strip.Left+i*strip.Width/4,right=strip.Left+(i+1)*strip.Width/4;Rectangle cell=new Rectangle(left,strip.Top,right-left-8,strip.Height);
   using(var divider=new Pen(Color.FromArgb(55,Accent)))if(i>0)g.DrawLine(divider,cell.Left-4,cell.Top+9,cell.Left-4,cell.Bottom-9);
   // Dot colour priority: a CSV failure wins over inactive, and inactive wins over active.
   Color dot=i==2&&CsvFailed?Color.FromArgb(light?181:255,light?48:126,light?32:105):!active[i]?Muted:light?Color.FromArgb(24,116,89):Color.FromArgb(104,218,174);
   // The waveform cell gets a wider name column (104 instead of 70, times scale) for its longer
   // label.
   int nameWidth=(int)((i==3?104:70)*ViewScale);using(var marker=new SolidBrush(dot))g.FillEllipse(marker,cell.Left+10,cell.Top+cell.Height/2-3,6,6);
   TextAtSize(g,names[i],new Rectangle(cell.Left+24,cell.Top,nameWidth,cell.Height),Muted,false,TextFormatFlags.Default,18);
   TextAtSize(g,values[i],new Rectangle(cell.Left+24+nameWidth,cell.Top,Math.Max(1,cell.Width-nameWidth-32),cell.Height),dot,false,TextFormatFlags.Default,18);
  }
 }
 /// <summary>
 /// Two decimals. Any null sample or non-finite value shows the fallback text instead.
 /// </summary>
 string Value(Sample sample,double value){return sample!=null&&Finite(value)?value.ToString("0.00"):"未回传";}
 // The complete dashboard is drawn once and retained. All motion drawing
 // remains outside the cached frame.
 protected override void OnPaint(PaintEventArgs e){
  // A zero-sized control cannot back a bitmap, so painting stops here.
  if(Width<1||Height<1)return;
  // The bitmap is reallocated whenever it differs from the client size, and the new one is always
  // fully rebuilt.
  if(dataFrame==null||dataFrame.Size!=ClientSize){
   if(dataFrame!=null)dataFrame.Dispose();
   dataFrame=new Bitmap(Width,Height,System.Drawing.Imaging.PixelFormat.Format32bppRgb);
   dataFrameDirty=true;
  }
  if(dataFrameDirty){
   // All the data panes are drawn into the retained bitmap here. This is the expensive path that
   // Advance throttles to once per 100 units.
   using(var buffer=Graphics.FromImage(dataFrame))RenderDataFrame(buffer);
   dataFrameDirty=false;DataFrameBuilds++;
  }
  // The cached frame is copied unscaled, then only the sprite cells that intersect the clip
  // rectangle are drawn on top.
  e.Graphics.DrawImageUnscaled(dataFrame,0,0);
  DrawAmbientSprites(e.Graphics,e.ClipRectangle);
 }
 /// <summary>
 /// Draws every static pane, in region-index order of importance, into the cached bitmap. Nothing
 /// drawn here moves between rebuilds.
 /// </summary>
 void RenderDataFrame(Graphics g){
  g.Clear(BackColor);
  g.SmoothingMode=Drawing2D.SmoothingMode.AntiAlias;
  var r=Regions();
  DrawRecordingStrip(g,r[7]);
  // A stale suffix is added only when a sample exists and its fresh flag is false. A panel with no
  // sample yet keeps its plain title.
  Panel(g,r[0],"视频观测");Panel(g,r[1],"姿态"+(Angles!=null&&!AnglesFresh?" · 已陈旧":""));Panel(g,r[2],"角速度与加速度"+(Rates!=null&&!RatesFresh||Acceleration!=null&&!AccelerationFresh?" · 已陈旧":""));Panel(g,r[3],"高度与位置"+(Position!=null&&!PositionFresh?" · 已陈旧":""));
  // The if covers only the PWM panel call; both trend panels are always drawn.
  if(IncludesPwm)Panel(g,r[4],"PWM 回传 · μs"+(Pwm!=null&&!PwmFresh?" · 已陈旧":""));Panel(g,r[5],"角速度 · °/s");Panel(g,r[6],"高度 · m");
  // Reserved regions stay deliberately quiet: no simulated state or fake data.
  DrawReservedPanel(g,r[8]);DrawReservedPanel(g,r[9]);
  // When the video region is wider than 500 px, the format label goes in the right half of the
  // header. Otherwise it is folded into the bottom caption instead.
  string format=VideoFormatLabel;
  if(r[0].Width>500)TextAtSize(g,format,new Rectangle(r[0].Left+r[0].Width/2,r[0].Top,r[0].Width/2-10,Header),Muted,false,TextFormatFlags.Right,16);
  // The bottom caption depends on whether a video size is known; it combines the format or
  // full-frame text with the recording state.
  TextAtSize(g,videoSize.Width>0?(r[0].Width<=500?format+" · ":"完整画面 · ")+(VideoRecording?"正在录像":"未录像"):"等待视频 · 预览尺寸未知",new Rectangle(r[0].Left+10,r[0].Bottom-Header,r[0].Width-20,Header),Muted,false,TextFormatFlags.Default,14);
  // Corner marks around the camera area. This marks the decoded image aspect
  // without asserting that preview resolution equals capture resolution.
  using(Pen p=new Pen(Color.FromArgb(155,Accent),2)){Rectangle camera=CameraBounds;camera.Inflate(1,1);int t=Math.Min(24,camera.Width/6);g.DrawLines(p,new[]{new Point(camera.Left,camera.Top+t),new Point(camera.Left,camera.Top),new Point(camera.Left+t,camera.Top)});g.DrawLines(p,new[]{new Point(camera.Right-t,camera.Bottom),new Point(camera.Right,camera.Bottom),new Point(camera.Right,camera.Bottom-t)});}        
  // Placeholder backdrop while no video control is visible.
  if(Controls.Count==0||!Controls[0].Visible){
    // A faint grid every 72 px, starting 24 px in, covers the empty camera rectangle.
    Rectangle cameraFrame=CameraBounds;using(Pen grid=new Pen(Color.FromArgb(light?7:5,Accent))){for(int x=cameraFrame.Left+24;x<cameraFrame.Right;x+=72)g.DrawLine(grid,x,cameraFrame.Top,x,cameraFrame.Bottom);for(int y=cameraFrame.Top+24;y<cameraFrame.Bottom;y+=72)g.DrawLine(grid,cameraFrame.Left,y,cameraFrame.Right,y);}
    if(!light){
     var state=g.Save();
     g.SetClip(cameraFrame);
     using(var path=new Drawing2D.GraphicsPath()){
      // The glow ellipse is offset up and left and oversized, so its centre sits toward the
      // upper-middle of the frame. The clip set above trims it to the camera area.
      path.AddEllipse(cameraFrame.Left-cameraFrame.Width/3,cameraFrame.Top-cameraFrame.Height/2,cameraFrame.Width*3/2,cameraFrame.Height*3/2);
      using(var glow=new Drawing2D.PathGradientBrush(path)){
       glow.CenterColor=Color.FromArgb(65,15,76,181);
       glow.SurroundColors=new[]{Color.Transparent};
       g.FillPath(glow,path);
      }
     }
     using(var orbit=new Pen(Color.FromArgb(38,113,137,186),1f)){g.DrawArc(orbit,cameraFrame.Left-cameraFrame.Width/2,cameraFrame.Top+cameraFrame.Height/2,cameraFrame.Width*2,cameraFrame.Height*2,195,82);g.DrawArc(orbit,cameraFrame.Left-cameraFrame.Width/2+14,cameraFrame.Top+cameraFrame.Height/2+12,cameraFrame.Width*2,cameraFrame.Height*2,195,82);}
     // Star positions come from modular arithmetic on the index, so the same 64 points appear on
     // every rebuild. Stars in the central 58% by 60% box are skipped to keep it clear for the
     // camera symbol, and every seventh star gets a larger glint.
     using(var star=new SolidBrush(Color.FromArgb(180,179,220,255))) using(var glint=new SolidBrush(Color.FromArgb(25,80,174,255))) for(int i=0;i<64;i++){int x=cameraFrame.Left+(i*179+31)%997*cameraFrame.Width/997,y=cameraFrame.Top+(i*233+71)%991*cameraFrame.Height/991;if(Math.Abs(x-(cameraFrame.Left+cameraFrame.Width/2))<cameraFrame.Width*.29&&Math.Abs(y-(cameraFrame.Top+cameraFrame.Height/2))<cameraFrame.Height*.30)continue;if(i%7==0)g.FillEllipse(glint,x-3,y-3,8,8);g.FillEllipse(star,x,y,i%7==0?2:1,i%7==0?2:1);}
     // Restores the clip so the panels drawn after this are not confined to the camera frame.
     g.Restore(state);
    }
    // Placeholder: signal ring and camera symbol inside the empty preview.
    int graphicCx=cameraFrame.Left+cameraFrame.Width/2,graphicCy=cameraFrame.Top+(int)(cameraFrame.Height*(cameraFrame.Height>190?.5:.30))+35,orbitR=Math.Max(10,Math.Min(70,Math.Min(cameraFrame.Width/5,(int)(cameraFrame.Height*.17))));using(var radar=new Pen(Color.FromArgb(light?100:90,Accent),1f)){g.DrawEllipse(radar,graphicCx-orbitR,graphicCy-orbitR-35,orbitR*2,orbitR*2);g.DrawArc(radar,graphicCx-orbitR-7,graphicCy-orbitR-42,orbitR*2+14,orbitR*2+14,210,110);}
    // The camera symbol is 1.4 times the ring radius, at least 28 px. It is centred on the ring's
    // centre, which sits 35 px above graphicCy.
    int glyphSize=Math.Max(28,(int)(orbitR*1.4));DrawQuantitySymbol(g,new Rectangle(graphicCx-glyphSize/2,graphicCy-35-glyphSize/2,glyphSize,glyphSize),QuantitySymbol.Video,Accent);
    // Frames taller than 190 px get larger text and a second hint line. Shorter ones show only
    // this line.
    TextAtSize(g,"等待摄像头画面",new Rectangle(cameraFrame.Left+12,graphicCy+orbitR-20,cameraFrame.Width-24,cameraFrame.Height>190?36:24),ForeColor,false,TextFormatFlags.HorizontalCenter,cameraFrame.Height>190?20:17);
    if(cameraFrame.Height>190)TextAtSize(g,"在视频跟踪页连接设备后显示实时画面",new Rectangle(cameraFrame.Left+12,graphicCy+orbitR+18,cameraFrame.Width-24,26),Muted,false,TextFormatFlags.HorizontalCenter,16);
   }
  // The attitude and motion panes are drawn over the panels that were just painted.
  DrawAttitude(g,r[1]);DrawMotion(g,r[2]);
  // Row values map to Position[2], Velocity[2], Position[0] and Position[1]. With no Position, the
  // zeros are never shown, because Value returns the fallback for a null sample.
  string[] lab={"高度 Z","垂速 Z","位置 X","位置 Y"};string[] un={"m","m/s","m","m"};double[] v=Position==null?new double[4]:new[]{Position.Position[2],Position.Velocity[2],Position.Position[0],Position.Position[1]};int rowH=Math.Max(20,(r[3].Height-Header-12)/4);
   // The X and Y rows show the fallback text unless HasDifferentialGps is true and HasGps is
   // false. Fresh Z rows use the accent colour, fresh X and Y use ForeColor, and stale rows are
   // muted.
   for(int i=0;i<4;i++){Rectangle row=new Rectangle(r[3].Left+10,r[3].Top+Header+5+i*rowH,r[3].Width-20,rowH-4);RowSurface(g,row);int labelHeight=Math.Min(26,Math.Max(18,row.Height/3)),iconSize=labelHeight-2,valueRight=Math.Max(30,(int)(42*ViewScale));QuantitySymbol glyph=i==0?QuantitySymbol.Altitude:i==1?QuantitySymbol.VerticalSpeed:i==2?QuantitySymbol.PositionX:QuantitySymbol.PositionY;DrawQuantitySymbol(g,new Rectangle(row.Left+8,row.Top,iconSize,iconSize),glyph,Accent);TextAtSize(g,lab[i],new Rectangle(row.Left+iconSize+15,row.Top,row.Width-iconSize-20,labelHeight),Muted,false,TextFormatFlags.Default,16);var availableValue=new Rectangle(row.Left+10,row.Top+labelHeight,row.Width-valueRight-20,row.Height-labelHeight);string value=i>=2&&Position!=null&&(!Position.HasDifferentialGps||Position.HasGps)?"未回传":Value(Position,v[i]);TextAtSize(g,value,availableValue,PositionFresh?i<2?Accent:ForeColor:Muted,false,TextFormatFlags.Default,i<2?32:28);TextAtSize(g,un[i],new Rectangle(row.Right-valueRight,row.Top+labelHeight,valueRight-4,row.Height-labelHeight),Muted,false,TextFormatFlags.Right,14);}
   // As in the panel pass, the if guards only DrawPwm; both trends are always plotted.
   if(IncludesPwm)DrawPwm(g,r[4]);DrawTrend(g,r[5],rateHistory,true);DrawTrend(g,r[6],positionHistory,false);
 }
 /// <summary>
 /// Fills the pane and draws only a border, with no title.
 /// </summary>
 void DrawReservedPanel(Graphics g,Rectangle r){
  using(var fill=new SolidBrush(light?Color.FromArgb(246,250,252):Color.FromArgb(9,17,30)))g.FillRectangle(fill,r);
  using(var p=new Pen(Color.FromArgb(light?70:50,Accent)))g.DrawRectangle(p,r.Left,r.Top,r.Width-1,r.Height-1);
 }
 /// <summary>
 /// Returns 16 cells, or 20 while the video placeholder shows. The order must match the kind
 /// mapping in DrawAmbientSprites, and the whole list is what AdvanceMotion invalidates.
 /// </summary>
 Rectangle[] AmbientBounds(){
  var r=Regions();var output=new List<Rectangle>();
  // Sprite cells, in order: 0-2 panel header strips; 3-6 side rails; 7-8
  // trend header strips; 9-10 trend legend areas; 11 attitude ball; 12-15
  // position row icons; 16-19 empty video preview decorations.
  foreach(int i in new[]{0,1,4})output.Add(r[i].IsEmpty?Rectangle.Empty:new Rectangle(r[i].Left+14,r[i].Top+Header-4,Math.Max(1,r[i].Width-28),8));
  foreach(int i in new[]{1,2,3,4})output.Add(r[i].IsEmpty?Rectangle.Empty:new Rectangle(r[i].Right-10,r[i].Top+Header+8,8,Math.Max(1,r[i].Height-Header-18)));
  foreach(int i in new[]{5,6})output.Add(new Rectangle(r[i].Left+14,r[i].Top+Header-4,Math.Max(1,r[i].Width-28),8));
  foreach(int i in new[]{5,6})output.Add(new Rectangle(r[i].Right-Math.Min(150,r[i].Width/4)-18,r[i].Top+4,Math.Min(150,r[i].Width/4),Math.Max(10,Header-10)));
  // This uses the same size formula as DrawAttitude (64 px of cards plus 18), so cell 11 covers
  // the attitude ball exactly.
  int cameraSize=Math.Max(20,Math.Min(r[1].Width-28,r[1].Height-Header-64-18));output.Add(new Rectangle(r[1].Left+(r[1].Width-cameraSize)/2,r[1].Top+Header+7,cameraSize,cameraSize));
  // Repeats the position-row icon geometry with a 2 px margin: the icon sits at Left+18 and
  // Top+Header+5+row×rowHeight, and this cell starts 2 px earlier on each axis.
  int attitudeRowHeight=Math.Max(20,(r[3].Height-Header-12)/4);for(int row=0;row<4;row++){int size=attitudeRowHeight-4,drawSize=Math.Min(26,Math.Max(18,size/3))-2;output.Add(new Rectangle(r[3].Left+16,r[3].Top+Header+3+row*attitudeRowHeight,drawSize+4,drawSize+4));}
  // Four cells, only while no visible video child covers the camera area: 16 centred, 17
  // bottom-right, 18 and 19 in the top corners.
  if(Controls.Count==0||!Controls[0].Visible){Rectangle camera=CameraBounds;int sun=Math.Min(240,Math.Min(camera.Width,camera.Height)/2);output.Add(new Rectangle(camera.Left+(camera.Width-sun)/2,camera.Top+(camera.Height-sun)/2,sun,sun));int planet=Math.Min(140,Math.Min(camera.Width,camera.Height)/3);output.Add(new Rectangle(camera.Right-planet-18,camera.Bottom-planet-18,planet,planet));int comet=Math.Min(120,Math.Min(camera.Width,camera.Height)/4);output.Add(new Rectangle(camera.Left+18,camera.Top+18,comet,comet));output.Add(new Rectangle(camera.Right-comet-18,camera.Top+18,comet,comet));}
  return output.ToArray();
 }
 /// <summary>
 /// Disposes every cached path and clears the array, so the next DrawCrispOrbit rebuilds it.
 /// </summary>
 void ReleaseOrbitPaths(){
  if(orbitPaths==null)return;
  foreach(var path in orbitPaths)path.Dispose();
  orbitPaths=null;
 }
 /// <summary>
 /// Two 52° arcs per frame. The outer one moves forward 360/192° per frame; the inset one moves
 /// backward and starts 120° ahead. One full cycle is 6400 units of motionElapsed. For example, at
 /// 3200 the frame is 96, with start angles 180° and -60°.
 /// </summary>
 void DrawCrispOrbit(Graphics g,Rectangle bounds){
  if(orbitPaths==null||orbitPathSize!=bounds.Size){
   ReleaseOrbitPaths();orbitPathSize=bounds.Size;orbitPaths=new Drawing2D.GraphicsPath[192];
   for(int frame=0;frame<192;frame++){
    var path=new Drawing2D.GraphicsPath();
    for(int component=0;component<2;component++){
     float inset=component==0?2f:7f;
     var rect=new RectangleF(inset,inset,Math.Max(1f,bounds.Width-inset*2),Math.Max(1f,bounds.Height-inset*2));
     path.StartFigure();
     // Fixed arc rectangles; only the start angle changes per frame.
     path.AddArc(rect,(component==0?1:-1)*frame*360f/192+component*120,52f);
    }
    orbitPaths[frame]=path;
   }
  }
  var state=g.Save();
  // The paths are built from the origin in cell-local coordinates, so the graphics are translated
  // to the cell here.
  g.TranslateTransform(bounds.Left,bounds.Top);
  g.SmoothingMode=Drawing2D.SmoothingMode.AntiAlias;
  using(var orbit=new Pen(Color.FromArgb(145,Accent),1.3f){StartCap=Drawing2D.LineCap.Round,EndCap=Drawing2D.LineCap.Round})
   g.DrawPath(orbit,orbitPaths[(int)(motionElapsed/6400*192)%192]);
  g.Restore(state);
 }
 /// <summary>
 /// Draws nothing until motion is running and the sprite sheet reports Ready. The cells are
 /// recomputed on every paint, so they follow the current layout.
 /// </summary>
 void DrawAmbientSprites(Graphics g,Rectangle clip){
  if(!motionRunning||!StationMonitorSprites.Ready)return;
  var bounds=AmbientBounds();var sheet=StationMonitorSprites.Get(light);
  for(int i=0;i<bounds.Length;i++){
   // Cells that are empty or outside the paint clip cost no draw call.
   if(bounds[i].IsEmpty||!clip.IntersectsWith(bounds[i]))continue;
    // Cell 11, the attitude ball, is drawn as vector arcs instead of a sprite.
    if(i==11){
     DrawCrispOrbit(g,bounds[i]);
     continue;
    }
    // Cell-to-kind map: 0-2 to 1, 3-6 to 4, 7-8 to 6, 9-10 to 2, 12-15 to 7, 16 to 0, 17 to 11, 18
    // to 8, and 19 to 9. Cell 11 never reaches this line.
    int kind=i<3?1:i<7?4:i<9?6:i<11?2:i==11?3:i<16?7:i==16?0:i==17?11:i==18?8:9;
   // Cells 18 and 19 alternate in a three-phase cycle.
   int callFrame=(int)(motionElapsed/3200)%3;if(i==18&&callFrame!=1)continue;if(i==19&&callFrame!=2)continue;
   // The kind×7 offset staggers the kinds so they do not animate in lockstep. For example, with
   // frame 10 and kind 4 the source is 38.
   int source=(lastMotionFrame+kind*7)%96;
   // Kinds 2, 3 and 11 run at half speed, with 96 frames over 6400 units. For example, a
   // motionElapsed of 3200 selects frame 48.
   if(kind==2||kind==3||kind==11)source=(int)(motionElapsed/2/3200*96)%96;
   // The sheet holds 96 px cells in 12 columns, with 8 rows per kind. For example, kind 4 and
   // source 38 read x=192, y=(32+3)×96=3360.
   Rectangle src=new Rectangle(source%12*96,(kind*8+source/12)*96,96,96);
    // Thin strips and rails take only a slice of the sprite cell.
    if(i<3||i==7||i==8){src.Y+=40;src.Height=16;}
    else if(i>=3&&i<=6){src.X+=41;src.Width=14;}
    else if(i==9||i==10){src.Y+=28;src.Height=48;}
    g.DrawImage(sheet,bounds[i],src,GraphicsUnit.Pixel);SpriteBlits++;
  }
 }
 /// <summary>
 /// The ball is square, as large as fits above the 64 px value cards, and at least 20 px.
 /// </summary>
 void DrawAttitude(Graphics g,Rectangle r){
  int cards=64,s=Math.Max(20,Math.Min(r.Width-28,r.Height-Header-cards-18));
  RectangleF h=new RectangleF(r.Left+(r.Width-s)/2f,r.Top+Header+7,s,s);
  using(var clip=new Drawing2D.GraphicsPath()){clip.AddEllipse(h);var state=g.Save();g.SetClip(clip);g.TranslateTransform(h.X+s/2,h.Y+s/2);
   // Roll rotates the horizon; pitch shifts it.
   if(AnglesFresh)g.RotateTransform((float)-Angles.Angle[0]);
   // Pitch moves the horizon by s/100 per unit of Angle[1], clamped to ±0.4s. For example, with
   // s=200, a pitch of 30 gives 60 and a pitch of 50 is clamped to 80. Without fresh angles the
   // horizon stays level.
   float offset=AnglesFresh?(float)Math.Max(-s*.4,Math.Min(s*.4,Angles.Angle[1]*s/100)):0;
   // The sky rectangle ends at the horizon offset and the ground starts there. Both are oversized
   // so rotated corners stay covered inside the circular clip.
   using(var s1=new Drawing2D.LinearGradientBrush(new RectangleF(-s,-s,s*2,s*2),light?Color.FromArgb(167,215,236):Color.FromArgb(0,71,178),light?Color.FromArgb(218,240,249):Color.FromArgb(0,162,230),90f))g.FillRectangle(s1,-s*2,-s*2,s*4,s*2+offset);
   using(var ground=new SolidBrush(light?Color.FromArgb(208,218,224):Color.FromArgb(3,16,48)))g.FillRectangle(ground,-s*2,offset,s*4,s*2);
   // Rungs are spaced 0.1s apart, with a long centre line and alternating lengths. Labels show
   // -i×10, so rungs above the horizon (negative i) read positive, and are drawn only when s
   // exceeds 130.
   using(var line=new Pen(Color.FromArgb(180,light?Color.FromArgb(38,91,117):Color.FromArgb(205,236,245)),1f)){g.DrawLine(line,-s*.5f,offset,s*.5f,offset);for(int i=-3;i<=3;i++){float y=offset+i*s*.1f,len=i==0?s*.38f:s*(Math.Abs(i)%2==0?.18f:.12f);g.DrawLine(line,-len,y,-s*.045f,y);g.DrawLine(line,s*.045f,y,len,y);if(i!=0&&s>130){using(var font=new Font(Font.FontFamily,10,GraphicsUnit.Pixel))using(var fontBrush=new SolidBrush(line.Color)){string label=(-i*10).ToString();g.DrawString(label,font,fontBrush,len+4,y-6);var labelSize=g.MeasureString(label,font);g.DrawString(label,font,fontBrush,-len-4-labelSize.Width,y-6);}}}}
   g.Restore(state);
  }
  // Soft glow around the live attitude ball.
  if(!light&&AnglesFresh){using(var glowA=new Pen(Color.FromArgb(32,Accent),8f))g.DrawEllipse(glowA,h);using(var glowB=new Pen(Color.FromArgb(100,Accent),3f))g.DrawEllipse(glowB,h);}        
  // Bezel ticks every 5°, longer at multiples of 10 and longest at multiples of 30. The ticks are
  // drawn outside the clipped area, so they sit over the ball's rim.
  using(var pen=new Pen(Color.FromArgb(220,Accent),1f)){float cx=h.X+s/2f,cy=h.Y+s/2f;for(int deg=0;deg<360;deg+=5){double a=deg*Math.PI/180;float outer=s*.48f,inner=s*(deg%30==0?.425f:deg%10==0?.450f:.465f);g.DrawLine(pen,cx+(float)Math.Cos(a)*inner,cy+(float)Math.Sin(a)*inner,cx+(float)Math.Cos(a)*outer,cy+(float)Math.Sin(a)*outer);}}
  using(var active=new Pen(AnglesFresh?Accent:Muted,2f))g.DrawEllipse(active,h);
  using(var mark=new Pen(AnglesFresh?(light?Color.FromArgb(177,104,0):Color.FromArgb(255,204,99)):Muted,2f)){float cx=h.X+s/2,cy=h.Y+s/2;g.DrawLines(mark,new[]{new PointF(cx-s*.3f,cy),new PointF(cx-s*.1f,cy),new PointF(cx,cy-s*.05f),new PointF(cx+s*.1f,cy),new PointF(cx+s*.3f,cy)});}
  // The roll pointer sits at -90° minus the roll, so zero roll points straight up. For example, a
  // roll of 30 points it to -120°, up and to the left.
  if(AnglesFresh&&Finite(Angles.Angle[0])){double a=(-90-Angles.Angle[0])*Math.PI/180;float cx=h.X+s/2,cy=h.Y+s/2;PointF q=new PointF(cx+(float)Math.Cos(a)*s*.46f,cy+(float)Math.Sin(a)*s*.46f);using(var b=new SolidBrush(Accent))g.FillPolygon(b,new[]{q,new PointF(cx+(float)Math.Cos(a-.055)*s*.405f,cy+(float)Math.Sin(a-.055)*s*.405f),new PointF(cx+(float)Math.Cos(a+.055)*s*.405f,cy+(float)Math.Sin(a+.055)*s*.405f)});}
  using(var glow=new Pen(Color.FromArgb(65,Accent))){g.DrawEllipse(glow,h.X-4,h.Y-4,h.Width+8,h.Height+8);}
  if(Angles==null)TextAt(g,"尚无姿态数据",Rectangle.Round(h),Muted,false,TextFormatFlags.HorizontalCenter);
  string[] lab={"横滚 R","俯仰 P","偏航 Y"};
  // Three equal cards across the bottom. A null Angles shows the fallback text without the degree
  // sign.
  for(int i=0;i<3;i++){Rectangle c=new Rectangle(r.Left+8+i*(r.Width-16)/3,r.Bottom-cards,(r.Width-16)/3-4,cards-6);RowSurface(g,c);TextAtSize(g,lab[i],new Rectangle(c.Left,c.Top,c.Width,22),Accent,false,TextFormatFlags.HorizontalCenter,16);TextAtSize(g,Value(Angles,Angles==null?0:Angles.Angle[i])+(Angles==null?"":"°"),new Rectangle(c.Left+2,c.Top+22,c.Width-4,c.Height-22),AnglesFresh?ForeColor:Muted,false,TextFormatFlags.HorizontalCenter,28);}    
 }
 /// <summary>
 /// Splits the content into rate and acceleration halves, each with three axis columns.
 /// </summary>
 void DrawMotion(Graphics g,Rectangle r){
  int contentHeight=r.Height-Header-18;
  for(int group=0;group<2;group++){
   Rectangle box=new Rectangle(r.Left+14,r.Top+Header+8+group*contentHeight/2,r.Width-28,contentHeight/2-8);
   int groupHeader=Math.Min(32,box.Height/3);
   TextAtSize(g,group==0?"角速度":"加速度",new Rectangle(box.Left,box.Top,box.Width/2,groupHeader),Muted,false,TextFormatFlags.Default,17);
   TextAtSize(g,group==0?"°/s":"m/s²",new Rectangle(box.Left+box.Width/2,box.Top,box.Width/2,groupHeader),Muted,false,TextFormatFlags.Right,15);
   for(int i=0;i<3;i++){
    Rectangle part=new Rectangle(box.Left+i*box.Width/3,box.Top+groupHeader,box.Width/3,box.Height-groupHeader);
    if(i>0)using(var divider=new Pen(light?Color.FromArgb(217,230,239):Color.FromArgb(30,46,65)))g.DrawLine(divider,part.Left,part.Top+8,part.Left,part.Bottom-8);
    // A missing sample yields NaN, which Value turns into the fallback text.
    Sample sample=group==0?Rates:Acceleration;double value=sample==null?Double.NaN:group==0?sample.Rate[i]:sample.Acceleration[i];bool fresh=group==0?RatesFresh:AccelerationFresh;
    // Below 45 px, the axis letter and the value sit side by side instead of stacked.
    if(part.Height<45){
     // On short screens, never stack a value below an equally-tall label.
     TextAtSize(g,new[]{"X","Y","Z"}[i],new Rectangle(part.Left+4,part.Top,18,part.Height),Accent,false,TextFormatFlags.Default,14);
     TextAtSize(g,Value(sample,value),new Rectangle(part.Left+24,part.Top,part.Width-30,part.Height),fresh?ForeColor:Muted,false,TextFormatFlags.HorizontalCenter,24);
    } else {
     int markHeight=Math.Min(24,Math.Max(15,part.Height/3));
     TextAtSize(g,new[]{"X","Y","Z"}[i],new Rectangle(part.Left+4,part.Top,part.Width-8,markHeight),Accent,false,TextFormatFlags.HorizontalCenter,14);
     TextAtSize(g,Value(sample,value),new Rectangle(part.Left+5,part.Top+markHeight,part.Width-10,Math.Max(12,part.Height-markHeight)),fresh?ForeColor:Muted,false,TextFormatFlags.HorizontalCenter,24);
    }
   }
  }
 }
 /// <summary>
 /// Rows come from integer division of the total height, so rounding is spread across them. For
 /// example, a total of 401 gives row tops at 0, 100, 200 and 300, ending at 401.
 /// </summary>
 void DrawPwm(Graphics g,Rectangle r){
  int total=Math.Max(4,r.Height-Header-12),top=r.Top+Header+6;
  for(int i=0;i<4;i++){
   int y=top+i*total/4,next=top+(i+1)*total/4;Rectangle row=new Rectangle(r.Left+10,y,r.Width-20,Math.Max(1,next-y-4));RowSurface(g,row);
   // The value takes 45% of the inner width and the channel name fills the rest.
   int rowHeight=Math.Min(48,Math.Max(12,row.Height-16)),valueWidth=Math.Max(1,(row.Width-16)*45/100);TextAt(g,PwmNames[i],new Rectangle(row.Left+8,row.Top,row.Width-valueWidth-16,rowHeight),Muted);
   // Shows the fallback text with no sample, another fixed text for a non-finite channel, and
   // otherwise the whole microsecond value.
   TextAtSize(g,Pwm==null?"未回传":Finite(Pwm.Pwm[i])?Pwm.Pwm[i].ToString("0"):"无效",new Rectangle(row.Right-valueWidth-8,row.Top,valueWidth,rowHeight),PwmFresh?ForeColor:Muted,false,TextFormatFlags.Right,24);
   int barH=row.Height<32?3:Math.Min(14,row.Height/5);Rectangle bar=new Rectangle(row.Left+8,row.Bottom-barH-3,Math.Max(1,row.Width-16),barH);
   using(var backing=new SolidBrush(light?Color.FromArgb(227,239,244):Color.FromArgb(16,57,75)))g.FillRectangle(backing,bar);
   // The bar length comes from displayedPwm, while the text above reads Pwm directly. The ratio is
   // clamped to 0–1. For example, with range 1000–2000 a value of 1500 fills half the bar, and
   // 2500 fills all of it.
   if(Pwm!=null&&Finite(Pwm.Pwm[i])){double min=Finite(PwmMinimum)?PwmMinimum:1000,max=Finite(PwmMaximum)&&PwmMaximum>min?PwmMaximum:2000;double ratio=Math.Max(0,Math.Min(1,(displayedPwm[i]-min)/(max-min)));float width=(float)(bar.Width*ratio);if(width>0)using(var fill=new Drawing2D.LinearGradientBrush(bar,Color.FromArgb(light?140:100,PwmFresh?Accent:Muted),PwmFresh?Accent:Muted,0f))g.FillRectangle(fill,bar.Left,bar.Top,width,bar.Height);}
   // Lines in the background colour cut the bar into 24 segments, drawn over both the empty and
   // the filled parts.
   using(var cells=new Pen(light?Color.FromArgb(245,250,252):Color.FromArgb(7,29,43),2f))for(int c=1;c<24;c++){float x=bar.Left+bar.Width*c/24f;g.DrawLine(cells,x,bar.Top,x,bar.Bottom);}
  }
 }
 /// <summary>
 /// Plots the three rate axes, or the single height series, from the history list, with a legend
 /// showing the latest value.
 /// </summary>
 void DrawTrend(Graphics g,Rectangle r,List<Sample> points,bool rate){
  // The 45 px left margin holds the value labels. The header band plus 28 px above the plot holds
  // the legend.
  Rectangle plot=Rectangle.FromLTRB(r.Left+45,r.Top+Header+28,r.Right-16,r.Bottom-24);
  if(plot.Width<20||plot.Height<10)return;
  using(var plotFill=new Drawing2D.LinearGradientBrush(plot,light?Color.FromArgb(237,247,252):Color.FromArgb(2,17,41),light?Color.White:Color.FromArgb(1,6,20),90f))g.FillRectangle(plotFill,plot);
  // Dotted chart-paper grid: four rows, ten columns.
  using(var grid=new Pen(Color.FromArgb(light?32:28,Accent),1f)){grid.DashStyle=Drawing2D.DashStyle.Dot;for(int i=1;i<4;i++){float y=plot.Top+plot.Height*i/4f;g.DrawLine(grid,plot.Left,y,plot.Right,y);}for(int i=1;i<10;i++){float x=plot.Left+plot.Width*i/10f;g.DrawLine(grid,x,plot.Top,x,plot.Bottom);}}
  // Samples with a non-finite T, any non-finite rate axis, or a non-finite height are dropped
  // before scaling.
  Sample[] valid=points.Where(s=>Finite(s.T)&&(rate?s.Rate.All(Finite):Finite(s.Position[2]))).ToArray();
  if(valid.Length<2){TextAt(g,"等待有效数据",plot,Muted,false,TextFormatFlags.HorizontalCenter);return;}        
  // The X window is the last 10 units of T, with a span of at least 0.1. For example, with T from
  // 3 to 20, start is 10 and span is 10.
  double end=valid.Last().T,start=Math.Max(valid.First().T,end-10),span=Math.Max(.1,end-start);
  double low=rate?valid.Min(s=>s.Rate.Min()):valid.Min(s=>s.Position[2]),high=rate?valid.Max(s=>s.Rate.Max()):valid.Max(s=>s.Position[2]);
  // Pads the Y range by 10%, or by 0.5 at least, so flat data does not divide by zero. For
  // example, 2..12 becomes 1..13, and a constant 5 becomes 4.5..5.5.
  double padding=Math.Max(.5,(high-low)*.1);low-=padding;high+=padding;
  using(var axis=new Pen(Muted,1)){g.DrawLine(axis,plot.Left,plot.Top,plot.Left,plot.Bottom);g.DrawLine(axis,plot.Left,plot.Bottom,plot.Right,plot.Bottom);}        
  TextAt(g,high.ToString("0.#"),new Rectangle(r.Left,plot.Top-8,40,18),Muted,false,TextFormatFlags.Right);TextAt(g,low.ToString("0.#"),new Rectangle(r.Left,plot.Bottom-9,40,18),Muted,false,TextFormatFlags.Right);double mid=(low+high)/2;
  TextAt(g,mid.ToString("0.#"),new Rectangle(r.Left,plot.Top+plot.Height/2-9,40,18),Muted,false,TextFormatFlags.Right);TextAt(g,"−"+span.ToString("0.#")+" s",new Rectangle(plot.Left,plot.Bottom+1,90,20),Muted);TextAt(g,"最新样本",new Rectangle(plot.Right-80,plot.Bottom+1,80,20),Muted,false,TextFormatFlags.Right);
  Color[] colors={Accent,light?Color.FromArgb(58,117,185):Color.FromArgb(133,178,244),light?Color.FromArgb(137,83,169):Color.FromArgb(207,156,239)};
  for(int axis_=0;axis_<(rate?3:1);axis_++){
   var dash=axis_==1?Drawing2D.DashStyle.Dash:axis_==2?Drawing2D.DashStyle.Dot:Drawing2D.DashStyle.Solid;
   var segment=new List<PointF>();double previous=Double.NaN;
   // A gap of more than 0.5 in T ends the current line segment, so dropouts show as breaks instead
   // of straight joins.
   foreach(var sample in valid){if(!Double.IsNaN(previous)&&sample.T-previous>.5){DrawTrace(g,segment,plot,colors[axis_],dash,!rate);segment.Clear();}
    previous=sample.T;double value=rate?sample.Rate[axis_]:sample.Position[2];
    // Maps T linearly onto the plot width and the value onto the height, with larger values higher
    // up.
    segment.Add(new PointF(plot.Left+(float)((sample.T-start)/span*plot.Width),plot.Bottom-(float)((value-low)/(high-low)*plot.Height)));
   }
   DrawTrace(g,segment,plot,colors[axis_],dash,!rate);
   // The height chart has one series and one full-width legend entry. The rate chart splits the
   // legend into thirds, one per axis.
   if(rate||axis_==0){
    // Height uses one series; rates get one legend entry per axis.
    int legendWidth=(r.Width-60)/(rate?3:1);int legendLeft=r.Left+45+axis_*legendWidth;int legendTop=r.Top+Header+3;
    // The legend always shows the newest valid sample, whether or not it is fresh; only its colour
    // changes.
    Sample latest=valid[valid.Length-1];double latestValue=rate?latest.Rate[axis_]:latest.Position[2];
    string label=(rate?new[]{"X","Y","Z"}[axis_]:"高度 Z")+"  "+latestValue.ToString("0.00")+(rate?" °/s":" m");
    bool fresh=rate?RatesFresh:PositionFresh;
    using(var marker=new Pen(fresh?colors[axis_]:Muted,2f){DashStyle=dash})g.DrawLine(marker,legendLeft,legendTop+9,legendLeft+18,legendTop+9);
    TextAtSize(g,label,new Rectangle(legendLeft+24,legendTop,legendWidth-28,20),fresh?colors[axis_]:Muted,false,TextFormatFlags.Default,14);
   }
  }
 }
 /// <summary>
 /// Segments with fewer than two points are skipped. Everything is clipped to the plot, and only
 /// the height chart gets an area fill.
 /// </summary>
 void DrawTrace(Graphics g,List<PointF> segment,Rectangle plot,Color color,Drawing2D.DashStyle style,bool fill){
  if(segment.Count<2)return;
  var state=g.Save();
  g.SetClip(plot);
  var points=segment.ToArray();
  // The fill closes the polyline down to the plot bottom, and its gradient fades toward
  // transparent.
  if(fill)using(var path=new Drawing2D.GraphicsPath())using(var area=new Drawing2D.LinearGradientBrush(plot,Color.FromArgb(light?55:70,color),Color.FromArgb(0,color),90f)){
   path.AddLines(points);
   path.AddLine(points[points.Length-1],new PointF(points[points.Length-1].X,plot.Bottom));
   path.AddLine(new PointF(points[points.Length-1].X,plot.Bottom),new PointF(points[0].X,plot.Bottom));
   path.CloseFigure();g.FillPath(area,path);
  }
  // Soft wider stroke under the line/dash trace.
  using(var glow=new Pen(Color.FromArgb(light?28:45,color),5f)){glow.DashStyle=style;g.DrawLines(glow,points);}        
  using(var line=new Pen(color,2f)){line.DashStyle=style;g.DrawLines(line,points);}
  // A dot marks the newest point of each segment, so every break in a trace ends in a head.
  var last=points[points.Length-1];using(var head=new SolidBrush(color))g.FillEllipse(head,last.X-3,last.Y-3,6,6);
  g.Restore(state);
 }
}
}
