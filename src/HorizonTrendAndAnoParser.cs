/*
 * Draws flight telemetry and turns a raw serial byte stream into samples. HorizonControl paints an
 * attitude indicator from the Roll, Pitch and Yaw fields. MiniTrendControl plots the last 90
 * finite values it was given. AnoParser collects bytes into one locked buffer and splits them into
 * frames, using either the two built-in framings or the profile in ProtocolProfile.Custom. It
 * decodes each frame into a single Sample that builds up across frames, then raises SampleReady
 * with a copy of that sample.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Globalization;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO.Compression;
using System.IO.Ports;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

namespace WaterRocketGroundStation {
/// <summary>
/// Setting Roll, Pitch or Yaw does not repaint the control, so callers must call Invalidate after
/// changing them.
/// </summary>
public class HorizonControl:Control { public double Roll, Pitch, Yaw; public bool LightTheme { get; private set; }
 internal bool ResizeRedrawEnabled{get{return GetStyle(ControlStyles.ResizeRedraw);}}
 public HorizonControl() { SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true); DoubleBuffered=true; BackColor=Color.FromArgb(8,18,34); UpdateStyles(); }
 /// <summary>
 /// When the control moves or shrinks, the parent repaints the union of the old and new bounds so
 /// the old area is cleared. This is skipped when the old bounds were empty.
 /// </summary>
 protected override void SetBoundsCore(int x,int y,int width,int height,BoundsSpecified specified) { Rectangle oldBounds=Bounds; base.SetBoundsCore(x,y,width,height,specified); if(oldBounds!=Bounds){ if(Parent!=null && oldBounds.Width>0 && oldBounds.Height>0) Parent.Invalidate(Rectangle.Union(oldBounds,Bounds),false); Invalidate();} }
 protected override void OnResize(EventArgs e) { base.OnResize(e); Invalidate(); }
 public void SetTheme(bool light){ LightTheme=light; BackColor = light ? Color.FromArgb(246,250,252) : Color.FromArgb(8,18,34); Invalidate(); }
 /// <summary>
 /// Painting stops below 100x80. The dial is a square that fits the width minus 16 and the height
 /// minus 46, and is never smaller than 60. At 300x260 that gives min(284,214)=214, placed at x=43,
 /// y=6, with an inner disc of 196.
 /// </summary>
 protected override void OnPaint(PaintEventArgs e){ base.OnPaint(e); e.Graphics.SmoothingMode = SmoothingMode.AntiAlias; if (Width<100 || Height<80) return; int topMargin=30; int size=Math.Max(60,Math.Min(Width-16,Height-topMargin-16)); Rectangle outer=new Rectangle((Width-size)/2,6,size,size); Rectangle inner=Rectangle.Inflate(outer,-9,-9); int cx=inner.Left+inner.Width/2, cy=inner.Top+inner.Height/2;
 using(Brush back=new SolidBrush(LightTheme?Color.FromArgb(31,43,52):Color.FromArgb(5,11,18))) e.Graphics.FillEllipse(back,outer); using(Pen ring=new Pen(LightTheme?Color.FromArgb(91,112,126):Color.FromArgb(74,104,126),3)) e.Graphics.DrawEllipse(ring,outer);
 GraphicsState state=e.Graphics.Save(); using(GraphicsPath path=new GraphicsPath()) { path.AddEllipse(inner); e.Graphics.SetClip(path);} e.Graphics.TranslateTransform(cx,cy); e.Graphics.RotateTransform((float)(-Roll)); float pxPerDeg=Math.Max(3.2f,inner.Height/48f); float pitchY=(float)Pitch*pxPerDeg; float big=Math.Max(inner.Width,inner.Height)*2.2f;
 // The sky rectangle ends exactly at the horizon line pitchY, and the ground rectangle starts
 // there.
 using(Brush sky=new SolidBrush(Color.FromArgb(32,103,194))) e.Graphics.FillRectangle(sky,-big,-big*2+pitchY,big*2,big*2);
 using(Brush ground=new SolidBrush(Color.FromArgb(126,76,36))) e.Graphics.FillRectangle(ground,-big,pitchY,big*2,big*2);
 using(Pen horizon=new Pen(Color.White,3.2f)) e.Graphics.DrawLine(horizon,-big,pitchY,big,pitchY);
 // Rungs are drawn every 5° from -30 to 30, with 0 left out. They use y = pitchY - deg*pxPerDeg,
 // so positive degrees sit above the horizon. Every tenth-degree rung is longer and labelled on
 // both sides.
 using(Pen grid=new Pen(Color.White,1.6f)) using(Font rungFont=new Font("Segoe UI",Math.Max(8,Math.Min(12,inner.Height/24f)),FontStyle.Bold)) using(Brush txt=new SolidBrush(Color.White)) for(int deg=-30; deg<=30; deg+=5){ if(deg==0)continue; float y=pitchY-deg*pxPerDeg; float len=deg%10==0?inner.Width*0.16f:inner.Width*0.09f; e.Graphics.DrawLine(grid,-len,y,len,y); if(deg%10==0){ string l=Math.Abs(deg).ToString(CultureInfo.InvariantCulture); SizeF lw=e.Graphics.MeasureString(l,rungFont); e.Graphics.DrawString(l,rungFont,txt,-len-lw.Width-7,y-lw.Height/2); e.Graphics.DrawString(l,rungFont,txt,len+7,y-lw.Height/2);} }
 // The state is restored before the aircraft symbol and yaw scale are drawn, so they stay fixed
 // and are not rotated or clipped.
 e.Graphics.Restore(state);
 using(Pen rim=new Pen(Color.FromArgb(168,191,205),1.5f)) e.Graphics.DrawEllipse(rim,inner);
 using(Pen plane=new Pen(Color.FromArgb(255,196,32),Math.Max(3,inner.Height/75f))) { float wing=Math.Min(72,inner.Width*0.18f); e.Graphics.DrawLine(plane,cx-wing,cy,cx-16,cy); e.Graphics.DrawLine(plane,cx+16,cy,cx+wing,cy); e.Graphics.DrawLine(plane,cx-16,cy,cx,cy+10); e.Graphics.DrawLine(plane,cx+16,cy,cx,cy+10); e.Graphics.DrawEllipse(plane,cx-5,cy-5,10,10); }
 // The ticks span ±60° around the top of the dial; the -90 offset points up because screen y grows
 // downward. Ticks every 30° are 13 px long and the others 8 px. The ticks do not move with Yaw.
 using(Pen yawMark=new Pen(Color.White,1.5f)) { float radius2=Math.Min(inner.Width,inner.Height)*0.37f; for(int a=-60;a<=60;a+=15){ double rad=(-90+a)*Math.PI/180.0; float r1=radius2,r2=radius2-(a%30==0?13:8); e.Graphics.DrawLine(yawMark,cx+(float)Math.Cos(rad)*r1,cy+(float)Math.Sin(rad)*r1,cx+(float)Math.Cos(rad)*r2,cy+(float)Math.Sin(rad)*r2);} }
 using(Brush yawPointer=new SolidBrush(Color.White)) e.Graphics.FillPolygon(yawPointer,new PointF[]{new PointF(cx,inner.Top+5),new PointF(cx-7,inner.Top+18),new PointF(cx+7,inner.Top+18)});
 // The heading is normalized into [0,360). For example, Yaw -30 gives -30 % 360 = -30, which
 // becomes 330 and shows as "HDG 330°".
 double yawHeading=Yaw%360.0; if(yawHeading<0) yawHeading+=360.0; using(Font yawFont=new Font("Consolas",Math.Max(8f,size/36f),FontStyle.Bold)) using(Brush yawText=new SolidBrush(Color.FromArgb(120,235,255))) using(StringFormat yawFormat=new StringFormat { Alignment=StringAlignment.Center }) e.Graphics.DrawString(string.Format(CultureInfo.InvariantCulture,"HDG {0:000}°",yawHeading),yawFont,yawText,new PointF(cx,inner.Top+19),yawFormat);
 // The numeric readout sits below the outer ring and shows the raw Yaw, not the normalized
 // heading.
 using(Font readoutFont=new Font("Consolas",9,FontStyle.Bold)) using(Brush readoutText=new SolidBrush(LightTheme?Color.FromArgb(35,55,68):Color.FromArgb(220,235,242))) using(StringFormat format=new StringFormat{Alignment=StringAlignment.Center}) e.Graphics.DrawString(string.Format(CultureInfo.InvariantCulture,"ROLL {0:F1}°   PITCH {1:F1}°   YAW {2:F1}°",Roll,Pitch,Yaw),readoutFont,readoutText,new PointF(Width/2f,outer.Bottom+6),format); }
}
/// <summary>
/// The queue holds the plotted history, and the caption is fixed at construction.
/// </summary>
public class MiniTrendControl : Control { private readonly string caption; public bool LightTheme { get; private set; } private readonly Queue<double> values=new Queue<double>(); public MiniTrendControl(string name){caption=name;DoubleBuffered=true;BackColor=Color.FromArgb(8,24,40);ForeColor=Color.White;} public void SetTheme(bool light){LightTheme=light;BackColor=light?Color.White:Color.FromArgb(8,24,40);ForeColor=light?Color.FromArgb(24,39,52):Color.White;Invalidate();}
 /// <summary>
 /// NaN and infinite values are dropped. The queue keeps only the newest 90 values. A hidden
 /// control still stores values but does not request a repaint.
 /// </summary>
 public void AddValue(double value){if(double.IsNaN(value)||double.IsInfinity(value))return;values.Enqueue(value);while(values.Count>90)values.Dequeue();if(Visible)Invalidate();}
 /// <summary>
 /// The plot autoscales to the data's min and max. The span has a floor of 1e-6, so a flat series
 /// plots at the bottom edge instead of dividing by zero. With 90 points and a width of 192, the
 /// points are (192-12)/89 ≈ 2.02 px apart. Values rise from Height-8 across Height-34 px.
 /// </summary>
 protected override void OnPaint(PaintEventArgs e){base.OnPaint(e);e.Graphics.SmoothingMode=SmoothingMode.AntiAlias;using(Pen border=new Pen(LightTheme?Color.FromArgb(174,200,215):Color.FromArgb(28,91,120)))e.Graphics.DrawRectangle(border,0,0,Math.Max(0,Width-1),Math.Max(0,Height-1));using(Font font=new Font("Microsoft YaHei UI",8.5f,FontStyle.Bold))using(Brush text=new SolidBrush(LightTheme?Color.FromArgb(45,72,90):Color.FromArgb(190,225,240)))e.Graphics.DrawString(caption,font,text,7,5);if(values.Count<2)return;double[] data=values.ToArray();double min=data.Min(),max=data.Max(),span=Math.Max(1e-6,max-min);PointF[] points=new PointF[data.Length];for(int i=0;i<data.Length;i++)points[i]=new PointF(6+i*Math.Max(1f,Width-12f)/Math.Max(1,data.Length-1),Height-8-(float)((data[i]-min)/span*Math.Max(10,Height-34)));using(Pen trend=new Pen(LightTheme?Color.FromArgb(0,111,170):Color.FromArgb(38,211,255),2))e.Graphics.DrawLines(trend,points);}
}
/// <summary>
/// current keeps its values across frames, and each frame overwrites only the fields it carries.
/// appliedCustom holds the profile reference the buffer was parsed with. sp is the delegate behind
/// SampleReady.
/// </summary>
public class AnoParser { event Action<Sample> sp; readonly List<byte> buffer=new List<byte>(); readonly Stopwatch clock=Stopwatch.StartNew(); Sample current=new Sample(); CustomTelemetryProfile appliedCustom; public int ValidFrames, BadFrames; public event Action<Sample> SampleReady{add{sp+=value;}remove{sp-=value;}}
 /// <summary>
 /// ProtocolProfile.Custom is read on every call. A different reference clears the buffer and the
 /// accumulated sample. Parsing loops until a try method returns false, which means more bytes are
 /// needed. Handlers run on the caller's thread while the lock is held.
 /// </summary>
 public void Feed(byte[] bytes){lock(buffer){CustomTelemetryProfile custom=ProtocolProfile.Custom;if(!ReferenceEquals(appliedCustom,custom)){buffer.Clear();current=new Sample();appliedCustom=custom;}buffer.AddRange(bytes);if(custom!=null){while(TryCustomFrame(custom)){} return;} while(TryFrame()){}}}
 /// <summary>
 /// Returns true when it consumed bytes and should be called again. Bytes before the first 0xAA or
 /// 0xAB are discarded, and the whole buffer is cleared if neither appears.
 /// </summary>
 bool TryFrame(){int start=buffer.FindIndex(x=>x==0xAB || x==0xAA); if(start<0){ buffer.Clear(); return false; } if(start>0)buffer.RemoveRange(0,start);
  // The 0xAB layout is: id at 3, little-endian length at 4–5, payload from 6, then two check
  // bytes, so length 12 gives 20 bytes. The 0xAA layout is: id at 2, length at 3, payload from 4,
  // then one sum byte. A length over 4096 marks a false header, and one byte is dropped.
  if(buffer.Count<4)return false; bool driverV2=buffer[0]==0xAB; int len,total,id,payloadOffset; if(driverV2){ if(buffer.Count<6)return false; len=buffer[4]|(buffer[5]<<8); if(len>4096){ buffer.RemoveAt(0); BadFrames++; return true;} total=len+8; id=buffer[3]; payloadOffset=6; }
  else { len=buffer[3]; total=len+5; id=buffer[2]; payloadOffset=4; }
  // An incomplete frame is not simply waited for. If a later complete frame with a valid checksum
  // exists, the bytes before it are discarded as one bad frame.
  if(buffer.Count<total){ int nextCandidate=FindCompleteFrameStart(); if(nextCandidate<0)return false; buffer.RemoveRange(0,nextCandidate); BadFrames++; return true; }
  byte[] f=buffer.Take(total).ToArray(); bool check=false;
  // The 0xAB check is a byte sum plus a running sum of those sums, both modulo 256. Bytes 1,2,3
  // give sum 6 and add 1+3+6=10.
  if(driverV2){ byte sum=0,add=0; for(int i=0;i<total-2;i++){sum+=f[i];add+=sum;} check=(sum==f[total-2]&&add==f[total-1]);} else {byte sum=0;for(int i=0;i<total-1;i++)sum+=f[i];check=(sum==f[total-1]);}
  // A failed checksum drops only the first byte, so a real header inside the rejected bytes can
  // still be found.
  if(!check){ buffer.RemoveAt(0); BadFrames++; return true; } buffer.RemoveRange(0,total); ValidFrames++; Decode(id,f,payloadOffset,len,driverV2); return true;
 }
 /// <summary>
 /// The scan starts at index 1 and applies the same length and checksum rules as TryFrame. For 0xAA
 /// frames, add is computed but not compared.
 /// </summary>
 int FindCompleteFrameStart(){ for(int i=1;i+5<=buffer.Count;i++){ bool v2=buffer[i]==0xAB; if(!v2&&buffer[i]!=0xAA)continue; if(v2&&i+8>buffer.Count)continue; int len=v2?(buffer[i+4]|(buffer[i+5]<<8)):buffer[i+3]; int total=len+(v2?8:5); if(len>4096||i+total>buffer.Count)continue; byte sum=0,add=0; for(int j=i;j<i+total-(v2?2:1);j++){sum+=buffer[j];add+=sum;} if(sum!=buffer[i+total-(v2?2:1)])continue; if(v2&&add!=buffer[i+total-1])continue; return i;} return -1; }
 /// <summary>
 /// The cast to short makes the value signed. The big-endian bytes 0xFF,0x38 give -200.
 /// </summary>
 short I16(byte[] b,int i,bool little)=>little?(short)(b[i]|(b[i+1]<<8)):(short)((b[i]<<8)|b[i+1]);
 int I32(byte[] b,int i,bool little)=>little?(b[i]|(b[i+1]<<8)|(b[i+2]<<16)|(b[i+3]<<24)):((b[i]<<24)|(b[i+1]<<16)|(b[i+2]<<8)|b[i+3]);
 /// <summary>
 /// Always reads little-endian bytes, whatever the host byte order.
 /// </summary>
 float F32(byte[] b,int i){byte[] t=new byte[4];Array.Copy(b,i,t,0,4);if(!BitConverter.IsLittleEndian)Array.Reverse(t);return BitConverter.ToSingle(t,0);}
 /// <summary>
 /// The little flag is the 0xAB flag: 0xAB frames decode little-endian and 0xAA frames big-endian.
 /// UpdatedMask is cleared and then gains one bit per group: 1 angle, 2 rate, 4 acceleration, 8
 /// torque, 64 position or velocity, 1&lt;&lt;5 SBUS, 1&lt;&lt;(8+j) user slot j, 1&lt;&lt;20 PWM,
 /// 1&lt;&lt;21 magnetometer.
 /// </summary>
 void Decode(int id,byte[] f,int o,int n,bool little){try{current.UpdatedMask=0;
  // Angles are stored in hundredths of a degree: 3000 becomes 30.00. Acceleration counts use 16384
  // per g times 9.81, and rates use 131 per unit. SBUS setpoints map 1500±500 to ±45 from channels
  // 2, 3 and 1, so 1750 gives 22.5, clamped to that range. GPS coordinates are in 1e-7 degrees.
  if(id==0x01&&!little&&n>=12){for(int i=0;i<3;i++)current.Angle[i]=I16(f,o+i*2,false)/100.0;current.Position[2]=I32(f,o+6,false)/100.0;current.UpdatedMask|=1|64;}
  else if(id==0x01&&little!=false&&n>=12){for(int i=0;i<3;i++)current.Rate[i]=I16(f,o+6+i*2,true);current.UpdatedMask|=2;}
  else if(id==0x02&&!little&&n>=12){for(int i=0;i<3;i++)current.Acceleration[i]=I16(f,o+i*2,false)/16384.0*9.81;for(int i=0;i<3;i++)current.Rate[i]=I16(f,o+6+i*2,false)/131.0;current.UpdatedMask|=2|4;if(ProtocolProfile.IncludePwmMag&&n>=18){for(int i=0;i<3;i++)current.Mag[i]=I16(f,o+12+i*2,false);current.UpdatedMask|=1<<21;}}
  else if(id==0x03&&!little&&n>=20){for(int i=0;i<10;i++)current.Sbus[i]=I16(f,o+i*2,false);current.HasSbus=true;current.UpdatedMask|=1<<5;int[] order={2,3,1};for(int i=0;i<3;i++)current.Setpoint[i]=Math.Max(-45,Math.Min(45,(current.Sbus[order[i]]-1500)*45.0/500.0));}
  else if(id==0x03&&little!=false){int p=(n>=8&&f[o]==0x01)?o+1:o;if(p+5<o+n){for(int i=0;i<3;i++)current.Angle[i]=I16(f,p+i*2,little)/100.0;current.UpdatedMask|=1;}}
  else if(id==0x05&&little!=false&&n>=4){current.Position[2]=I32(f,o,true)/100.0;current.UpdatedMask|=64;}
  else if(id==0x07&&little!=false&&n>=6){for(int i=0;i<3;i++)current.Velocity[i]=I16(f,o+i*2,little)/100.0;current.UpdatedMask|=64;}
  else if(id==0x21&&little!=false&&n>=8){current.Torque[0]=I16(f,o,little);current.Torque[1]=I16(f,o+2,little);current.Torque[2]=I16(f,o+6,little);current.UpdatedMask|=8;}
  else if(id==0x30&&little!=false&&n>=22){current.Longitude=I32(f,o+2,little)/1e7;current.Latitude=I32(f,o+6,little)/1e7;current.Position[2]=I32(f,o+10,little)/100.0;current.Velocity[0]=I16(f,o+14,little)/100.0;current.Velocity[1]=I16(f,o+16,little)/100.0;current.Velocity[2]=I16(f,o+18,little)/100.0;current.HasGps=current.HasDifferentialGps=(current.Longitude!=0 && current.Latitude!=0);current.UpdatedMask|=64;}
  else if (id==0x33&&!little&&n>=6){ current.Position[0]=I16(f,o,false)/100.0;current.Position[1]=I16(f,o+2,false)/100.0;current.Position[2]=I16(f,o+4,false)/100.0; current.HasDifferentialGps=true;current.UpdatedMask|=64; }
  else if(ProtocolProfile.IncludePwmMag&&id==0xF0&&!little&&n>=8){for(int i=0;i<4;i++)current.Pwm[i]=(f[o+i*2]<<8)|f[o+i*2+1];current.UpdatedMask|=1<<20;}
  else if(id>=0xF1 && id<=0xFC && !little && n>=4){ int j=id-0xF1; current.UserData[j]=I32(f,o,false)/1000.0; current.UpdatedMask|=1<<(8+j); }
  else if(id>=0xF1 && id<=0xFA && little!=false && n>=36){ for(int i=0;i<3;i++) current.Angle[i]=F32(f,o+i*4); for(int i=0;i<3;i++) current.Rate[i]=F32(f,o+12+i*4); for(int i=0;i<3;i++) current.Torque[i]=F32(f,o+24+i*4); current.UpdatedMask|=1|2|8; }
  else if(id>=0xF1 && id<=0xFC){ if(little&&n>=4){ int j=id-0xF1; current.UserData[j]=F32(f,o); current.UpdatedMask|=1<<(8+j); } }
  // Subscribers get a clone, so later frames cannot change a sample they already hold. The Has
  // flags are cleared after the event, so each one is true only in the sample from the frame that
  // set it. An exception counts a bad frame and raises nothing.
  current.T=clock.Elapsed.TotalSeconds;current.FrameId=id;if(sp!=null)sp(Clone(current));current.HasGps=false;current.HasDifferentialGps=false;current.HasSbus=false;}catch{BadFrames++;}}
 /// <summary>
 /// Each array is copied element by element into new arrays of the listed sizes, so the copy shares
 /// no arrays with the source.
 /// </summary>
 static Sample Clone(Sample a){Sample b=new Sample{T=a.T,Latitude=a.Latitude,Longitude=a.Longitude,HasGps=a.HasGps,HasDifferentialGps=a.HasDifferentialGps,HasSbus=a.HasSbus,FrameId=a.FrameId,UpdatedMask=a.UpdatedMask};Array.Copy(a.Angle,b.Angle,3);Array.Copy(a.Rate,b.Rate,3);Array.Copy(a.Torque,b.Torque,3);Array.Copy(a.Position,b.Position,3);Array.Copy(a.Velocity,b.Velocity,3);Array.Copy(a.Acceleration,b.Acceleration,3);Array.Copy(a.Pwm,b.Pwm,4);Array.Copy(a.Mag,b.Mag,3);Array.Copy(a.UserData,b.UserData,12);Array.Copy(a.Setpoint,b.Setpoint,3);Array.Copy(a.Sbus,b.Sbus,10);return b;}

 /// <summary>
 /// Returns false when the header would run past the end of the buffer.
 /// </summary>
 bool HeaderAt(CustomTelemetryProfile p,int at){ if(at+p.Header.Length>buffer.Count)return false; for(int i=0;i<p.Header.Length;i++)if(buffer[at+i]!=p.Header[i])return false; return true; }
 /// <summary>
 /// The length field is one or two bytes. Bytes 0x01,0x20 read as 288 when LengthEndian is "big",
 /// and 8193 otherwise.
 /// </summary>
 int CustomLength(CustomTelemetryProfile p,int at){ int o=at+p.LengthOffset; if(p.LengthBytes==1)return buffer[o]; return p.LengthEndian=="big"?(buffer[o]<<8)|buffer[o+1]:buffer[o]|(buffer[o+1]<<8); }
 /// <summary>
 /// "xor8" compares the XOR of all bytes before the tail with the last byte. Any other mode
 /// compares the sum with the first tail byte, and also compares the running add with the last byte
 /// unless TailBytes is 1.
 /// </summary>
 bool CustomChecksum(CustomTelemetryProfile p,int at,int total){ if(p.Checksum=="none")return true; byte sum=0, add=0, xor=0; for(int i=at;i<at+total-p.TailBytes;i++){sum+=buffer[i];add+=sum;xor^=buffer[i];} if(p.Checksum=="xor8")return xor==buffer[at+total-1]; return sum==buffer[at+total-p.TailBytes] && (p.TailBytes==1 || add==buffer[at+total-1]); }
 /// <summary>
 /// When no header is found, the last Header.Length-1 bytes are kept, because a header may be split
 /// across Feed calls. A 2-byte header keeps one byte.
 /// </summary>
 bool TryCustomFrame(CustomTelemetryProfile p){ int start=-1; for(int i=0;i<=buffer.Count-p.Header.Length;i++) if(HeaderAt(p,i)){start=i;break;} if(start<0){int keep=Math.Min(buffer.Count,p.Header.Length-1);if(buffer.Count>keep)buffer.RemoveRange(0,buffer.Count-keep);return false;} if(start>0)buffer.RemoveRange(0,start);
  // Total frame size is PayloadOffset + len + TailBytes: for example, 4 + 10 + 2 = 16.
  if(buffer.Count<p.PayloadOffset)return false; int len=CustomLength(p,0), total=p.PayloadOffset+len+p.TailBytes; if(len>4096){buffer.RemoveAt(0);BadFrames++;return true;}
  // This follows the same resync rule as the built-in framing: skip ahead only to a later frame
  // that is complete and passes its checksum.
  if(buffer.Count<total){ for(int i=1;i+p.PayloadOffset<=buffer.Count;i++) if(HeaderAt(p,i)){int l=CustomLength(p,i),t=p.PayloadOffset+l+p.TailBytes;if(l<=4096&&i+t<=buffer.Count&&CustomChecksum(p,i,t)){buffer.RemoveRange(0,i);BadFrames++;return true;}} return false; }
  if(!CustomChecksum(p,0,total)){buffer.RemoveAt(0);BadFrames++;return true;} int id=buffer[p.IdOffset]; byte[] frame=buffer.GetRange(0,total).ToArray(); buffer.RemoveRange(0,total);
  // Ids missing from Lookup are consumed without changing either counter. A payload length that
  // differs from the map counts as a bad frame.
  CustomTelemetryFrame map; if(!p.Lookup.TryGetValue(id,out map))return true; if(len!=map.PayloadLength){BadFrames++;return true;}
  // Bytes are reversed when the field's endianness differs from the host's. Types not in the list
  // are read as 8-byte doubles. The value is scaled and then biased: raw 250 with scale 0.1 and
  // bias -5 gives 20. A single non-finite value rejects the whole frame.
  double[] values=new double[map.Fields.Count]; for(int i=0;i<values.Length;i++){ CustomTelemetryField f=map.Fields[i]; int o=p.PayloadOffset+f.Offset; var data=new byte[f.Width]; Array.Copy(frame,o,data,0,data.Length); bool little=(f.Endian=="little")==BitConverter.IsLittleEndian; if(!little)Array.Reverse(data); double v= f.Type=="i8"?(sbyte)frame[o]:f.Type=="u8"?frame[o]:f.Type=="i16"?BitConverter.ToInt16(data,0):f.Type=="u16"?BitConverter.ToUInt16(data,0):f.Type=="i32"?BitConverter.ToInt32(data,0):f.Type=="u32"?BitConverter.ToUInt32(data,0):f.Type=="f32"?BitConverter.ToSingle(data,0):BitConverter.ToDouble(data,0); v=v*f.Scale+f.Bias; if(!CustomTelemetryProfile.Finite(v)){BadFrames++;return true;} values[i]=v; }
  // Fields are assigned only after every value has passed validation, so a rejected frame leaves
  // current unchanged.
  current.UpdatedMask=0; for(int i=0;i<values.Length;i++){map.Fields[i].Assign(current,values[i]); current.UpdatedMask|=map.Fields[i].Mask;}
  // Unlike Decode, this path does not clear the Has flags after raising the event.
  current.FrameId=id;current.T=clock.Elapsed.TotalSeconds;ValidFrames++;if(sp!=null)sp(Clone(current));return true;}

}
}
