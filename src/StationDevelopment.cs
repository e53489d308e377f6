/*
 * Supplies the ground station's saved achievement progress and three custom-drawn Windows Forms
 * pieces. StationAchievementProgress reads a small versioned text file once, in its constructor.
 * It keeps the completed ids in memory and rewrites the whole file through a temporary file after
 * each change. StationMessageBox builds a themed modal dialog in place of the standard message
 * box, and its static Light flag picks the palette. StationCheckBox paints its own box, toggle or
 * sliding switch, uses StationCheckGlyph for the tick, and animates the switch with a timer whose
 * progress is measured by a stopwatch.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace WaterRocketGroundStation
{
	/// <summary>
	/// Ids count only if they appear in StationAchievement.Items, both when the file is loaded and
	/// when an achievement is completed, so unknown ids in the file are dropped.
	/// </summary>
	internal sealed class StationAchievementProgress
	{
		/// <summary>
		/// The ordinal comparer makes ids case-sensitive, which matches the ordinal prefix test
		/// used when reading the file.
		/// </summary>
		private readonly HashSet<string> completed=new HashSet<string>(StringComparer.Ordinal);
		private readonly string file;
		internal bool Enabled{get;private set;}
		/// <summary>
		/// Starts true and becomes false when the file is over the size limit or cannot be read, or
		/// when a save throws; a later successful save sets it back to true.
		/// </summary>
		internal bool SaveSucceeded{get;private set;}
		/// <summary>
		/// Counts only successful saves.
		/// </summary>
		internal int Writes{get;private set;}
		internal int Count{get{return completed.Count;}}
		internal bool Has(string id){return completed.Contains(id);}
		/// <summary>
		/// A missing file, an empty file or a first line other than the version header leaves the
		/// defaults: enabled, nothing completed and SaveSucceeded true. A file over 4096 bytes is
		/// not read at all.
		/// </summary>
		internal StationAchievementProgress(string path)
		{
			file=path;
			Enabled=true;
			SaveSucceeded=true;
			try{
				if(!File.Exists(file))return;
				if(new FileInfo(file).Length>4096){SaveSucceeded=false;return;}
				string[] lines=File.ReadAllLines(file,Encoding.UTF8);
				if(lines.Length==0||lines[0]!="WRGS-ACHIEVEMENTS 1")return;
				foreach(string line in lines.Skip(1))
				{
					// Lines are applied in order, so if both settings appear the last one in the
					// file wins.
					if(line=="Enabled=0")Enabled=false;if(line=="Enabled=1")Enabled=true;
					// Substring(10) removes the ten-character "Completed=" prefix, so
					// "Completed=a,b" gives the ids a and b, and each is kept only if it is known.
					if(line.StartsWith("Completed=",StringComparison.Ordinal))foreach(string id in line.Substring(10).Split(','))if(StationAchievement.Items.Any(x=>x.Id==id))completed.Add(id);
				}
			}catch{SaveSucceeded=false;}
		}
		/// <summary>
		/// Returns true, and writes the file, only when tracking is enabled, the id is known and it
		/// was not already completed. HashSet.Add returning false is what catches a duplicate.
		/// </summary>
		internal bool Complete(string id)
		{
			if(!Enabled||!StationAchievement.Items.Any(x=>x.Id==id)||!completed.Add(id))return false;
			Save();return true;
		}
		/// <summary>
		/// Skips the write when the value does not change.
		/// </summary>
		internal void SetEnabled(bool value){if(Enabled==value)return;Enabled=value;Save();}
		/// <summary>
		/// Clears progress even while tracking is disabled, and saves so the file matches the empty
		/// set.
		/// </summary>
		internal void Reset(){completed.Clear();Save();}
		/// <summary>
		/// Writes the full state to a uniquely named temporary file beside the real one. It then
		/// swaps that file in with File.Replace, or moves it into place if no file exists yet. The
		/// finally block deletes the temporary file if it is still there.
		/// </summary>
		private void Save()
		{
			string temporary=file+".tmp-"+Guid.NewGuid().ToString("N");
			try{
				Directory.CreateDirectory(Path.GetDirectoryName(file));
				// Ids are written in StationAchievement.Items order, not in the order they were
				// completed. UTF8Encoding(false) writes no byte order mark.
				File.WriteAllLines(temporary,new[]{"WRGS-ACHIEVEMENTS 1","Enabled="+(Enabled?"1":"0"),"Completed="+String.Join(",",StationAchievement.Items.Where(x=>completed.Contains(x.Id)).Select(x=>x.Id))},new UTF8Encoding(false));
				if(File.Exists(file))File.Replace(temporary,file,null);else File.Move(temporary,file);
				SaveSucceeded=true;Writes++;
			}catch{SaveSucceeded=false;}finally{try{if(File.Exists(temporary))File.Delete(temporary);}catch{}}
		}
	}

	internal static class StationMessageBox
	{
		/// <summary>
		/// Read on every Show call, so a change affects only dialogs opened afterwards.
		/// </summary>
		internal static bool Light;

		public static DialogResult Show(string text,string title)
		{
			return Show(null,text,title,MessageBoxButtons.OK,MessageBoxIcon.Information);
		}

		public static DialogResult Show(string text,string title,MessageBoxButtons buttons,MessageBoxIcon icon)
		{
			return Show(null,text,title,buttons,icon);
		}

		/// <summary>
		/// Uses the active form as owner when none is given; if no form is active, the dialog is
		/// shown without an owner.
		/// </summary>
		public static DialogResult Show(IWin32Window owner,string text,string title,MessageBoxButtons buttons,MessageBoxIcon icon)
		{
			if(owner==null)owner=Form.ActiveForm;
			Color bg=Light?Color.FromArgb(235,244,248):Color.FromArgb(6,27,41);
			Color fg=Light?Color.FromArgb(20,47,61):Color.FromArgb(228,244,249);
			// Hand and Exclamation get the warm accent; any other icon gets the cool one.
			Color accent=icon==MessageBoxIcon.Hand||icon==MessageBoxIcon.Exclamation?Color.FromArgb(239,168,72):Color.FromArgb(40,191,223);
			using(var dialog=new StationForm())
			{
				dialog.Text=title;
				dialog.BackColor=bg;
				dialog.ForeColor=fg;
				dialog.Font=new Font("Microsoft YaHei UI",11.5f);
				dialog.StartPosition=FormStartPosition.CenterParent;
				dialog.ShowInTaskbar=false;
				dialog.MinimizeBox=dialog.MaximizeBox=false;
				dialog.FormBorderStyle=FormBorderStyle.FixedDialog;
				// Measures the text wrapped to 570 pixels. The client height is that height plus
				// 174, clamped to 260–640. For example, text 60 high gives 234, which is raised to
				// 260; text 600 high gives 774, which is cut to 640, and the body then scrolls.
				Size measured=TextRenderer.MeasureText(text,dialog.Font,new Size(570,1000),TextFormatFlags.WordBreak);
				dialog.ClientSize=new Size(650,Math.Min(640,Math.Max(260,measured.Height+174)));
				var brand=new Panel{Dock=DockStyle.Top,Height=74,BackColor=bg};
				brand.Paint+=delegate(object s,PaintEventArgs e)
				{
					// Paints a horizontal gradient into the background colour, then a faint accent
					// rule along the panel's bottom pixel row.
					using(var gradient=new System.Drawing.Drawing2D.LinearGradientBrush(brand.ClientRectangle,Light?Color.FromArgb(225,241,247):Color.FromArgb(12,48,65),bg,0f))e.Graphics.FillRectangle(gradient,brand.ClientRectangle);
					using(var pen=new Pen(Color.FromArgb(90,accent),1))e.Graphics.DrawLine(pen,24,73,brand.Width-24,73);
					if(dialog.Icon!=null)e.Graphics.DrawIcon(dialog.Icon,new Rectangle(22,18,36,36));
					TextRenderer.DrawText(e.Graphics,"WATERPOCKET",dialog.Font,new Point(74,12),accent);
					using(var titleFont=new Font(dialog.Font,FontStyle.Bold))TextRenderer.DrawText(e.Graphics,title,titleFont,new Rectangle(74,36,brand.Width-100,34),fg,TextFormatFlags.VerticalCenter|TextFormatFlags.EndEllipsis);
				};
				var body=new TextBox{Dock=DockStyle.Fill,Multiline=true,ReadOnly=true,BorderStyle=BorderStyle.None,BackColor=bg,ForeColor=fg,Text=text,ScrollBars=ScrollBars.Vertical,TabStop=false};
				var content=new Panel{Dock=DockStyle.Fill,Padding=new Padding(28,22,28,16)};
				content.Controls.Add(body);
				var actions=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=76,BackColor=Light?Color.FromArgb(227,239,245):Color.FromArgb(8,35,49),Padding=new Padding(20,14,20,14),FlowDirection=FlowDirection.RightToLeft};
				// Buttons are listed right to left because the actions panel flows right to left.
				// For YesNo, No ends up on the right and Yes to its left. Any other button set
				// falls back to a single OK.
				DialogResult[] results=buttons==MessageBoxButtons.YesNo?new[]{DialogResult.No,DialogResult.Yes}:buttons==MessageBoxButtons.YesNoCancel?new[]{DialogResult.Cancel,DialogResult.No,DialogResult.Yes}:buttons==MessageBoxButtons.OKCancel?new[]{DialogResult.Cancel,DialogResult.OK}:buttons==MessageBoxButtons.RetryCancel?new[]{DialogResult.Cancel,DialogResult.Retry}:buttons==MessageBoxButtons.AbortRetryIgnore?new[]{DialogResult.Ignore,DialogResult.Retry,DialogResult.Abort}:new[]{DialogResult.OK};
				foreach(DialogResult result in results)
				{
					// Any result not matched earlier, in practice OK, gets the last label.
					string label=result==DialogResult.Yes?"确认":result==DialogResult.No?"否":result==DialogResult.Retry?"重试":result==DialogResult.Cancel?"取消":result==DialogResult.Ignore?"忽略":result==DialogResult.Abort?"中止":"知道了";
					var button=new Button{Text=label,DialogResult=result,Size=new Size(118,42),FlatStyle=FlatStyle.Flat,BackColor=bg,ForeColor=fg,Margin=new Padding(8,0,0,0)};
					bool primary=result==DialogResult.OK||result==DialogResult.Yes||result==DialogResult.Retry;
					button.BackColor=primary?(Light?Color.FromArgb(213,239,247):Color.FromArgb(12,73,94)):bg;
					button.FlatAppearance.BorderColor=Light?Color.FromArgb(120,166,184):Color.FromArgb(43,123,149);
					button.FlatAppearance.BorderSize=1;
					button.FlatAppearance.MouseOverBackColor=Light?Color.FromArgb(200,230,240):Color.FromArgb(19,91,114);
					actions.Controls.Add(button);
					// Every button set has at most one of OK, Yes or Retry, so Enter is bound to
					// exactly one button.
					if(result==DialogResult.OK||result==DialogResult.Yes||result==DialogResult.Retry)dialog.AcceptButton=button;
					// Escape maps to Cancel when it is present, otherwise to No; in a one-button
					// dialog it maps to that button.
					if(result==DialogResult.Cancel||(result==DialogResult.No&&!results.Contains(DialogResult.Cancel))||results.Length==1)dialog.CancelButton=button;
				}
				// If the form closes with no result set, YesNo dialogs report No and all others
				// report Cancel.
				dialog.FormClosing+=delegate{if(dialog.DialogResult==DialogResult.None)dialog.DialogResult=buttons==MessageBoxButtons.YesNo?DialogResult.No:DialogResult.Cancel;};
				// Content is added first and the docked top and bottom panels later. WinForms
				// docks later-added controls first, so brand and actions take their edges and
				// content fills what remains.
				dialog.Controls.Add(content);
				dialog.Controls.Add(actions);
				dialog.Controls.Add(brand);
				// After the dialog appears, the selection is cleared and focus moves to the button
				// row, so the read-only text is not shown highlighted; the scroll styling is then
				// applied for the current theme.
				dialog.Shown+=delegate(object sender,EventArgs e){body.Select(0,0);actions.Focus();StationScrollReplacement.Apply(body,Light);};
				return owner==null?dialog.ShowDialog():dialog.ShowDialog(owner);
			}
		}
	}

	internal static class StationCheckGlyph
	{
		/// <summary>
		/// Fills the box with the mark colour when checked, or the given background when not, and
		/// uses muted colours when disabled. The white tick goes through three points: for a
		/// 16-pixel box at the origin these are (3,8), (7,12) and (13,4).
		/// </summary>
		internal static void Draw(Graphics graphics,Rectangle box,bool check,Color background,bool enabled)
		{
			Color mark=enabled?Color.FromArgb(13,154,184):Color.FromArgb(108,151,168);
			using(Brush brush=new SolidBrush(check?mark:background))graphics.FillRectangle(brush,box);
			using(Pen pen=new Pen(check?mark:Color.FromArgb(108,151,168),1.5f))graphics.DrawRectangle(pen,box);
			if(check)using(Pen pen=new Pen(Color.White,2))graphics.DrawLines(pen,new[]{new Point(box.Left+3,box.Top+box.Height/2),new Point(box.Left+box.Width/2-1,box.Bottom-4),new Point(box.Right-3,box.Top+4)});
		}
	}

	/// <summary>
	/// Draws three forms: a sliding switch when Appearance is Button and Tag is "settings-button",
	/// a filled face with the glyph for any other Button appearance, and a glyph with its label for
	/// the normal appearance.
	/// </summary>
	internal sealed class StationCheckBox : CheckBox
	{
		private bool hover;
		/// <summary>
		/// Where the current slide started, so reversing a slide midway continues from the knob's
		/// present position.
		/// </summary>
		private double slideFrom;
		/// <summary>
		/// Knob position from 0 (unchecked) to 1 (checked).
		/// </summary>
		private double switchPosition;
		private readonly Timer slide=new Timer{Interval=15};
		private readonly System.Diagnostics.Stopwatch slideClock=new System.Diagnostics.Stopwatch();

		[System.Runtime.InteropServices.DllImport("user32.dll")]private static extern bool SystemParametersInfo(uint action,uint parameter,out bool value,uint flags);
		internal double SwitchPosition{get{return switchPosition;}}
		/// <summary>
		/// If the system query fails, animations are assumed to be on.
		/// </summary>
		internal static bool AnimationsEnabled{get{bool enabled;return SystemParametersInfo(0x1042,0,out enabled,0)?enabled:true;}}
		/// <summary>
		/// The font height clamped to 16–22 pixels: a 13-pixel font gives 16, a 25-pixel font gives
		/// 22.
		/// </summary>
		internal int GlyphSize{get{return Math.Max(16,Math.Min(22,Font.Height));}}
		public StationCheckBox()
		{
			SetStyle(ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer|ControlStyles.ResizeRedraw|ControlStyles.UserPaint,true);
			UseVisualStyleBackColor=false;
			slide.Tick+=delegate
			{
				// Progress is based on elapsed time over 170 ms, so a late tick jumps ahead
				// instead of slowing the slide. The smoothstep curve starts and ends at zero
				// speed: at 42.5 ms, linear is 0.25 and eased is 0.15625.
				double linear=Math.Min(1,slideClock.Elapsed.TotalMilliseconds/170.0),eased=linear*linear*(3-2*linear);
				// The target is read from Checked on each tick.
				switchPosition=slideFrom+((Checked?1:0)-slideFrom)*eased;
				Invalidate();
				if(linear>=1)slide.Stop();
			};
		}
		protected override void OnCheckedChanged(EventArgs e)
		{
			// Animates only the visible settings switch once its handle exists, and only with
			// system animations on and high contrast off; in every other case the knob jumps to
			// its end.
			if(IsHandleCreated&&Visible&&Appearance==Appearance.Button&&Convert.ToString(Tag)=="settings-button"&&AnimationsEnabled&&!SystemInformation.HighContrast)
			{
				slideFrom=switchPosition;slideClock.Restart();slide.Start();
			}else{slide.Stop();switchPosition=Checked?1:0;}
			// Base runs last, so CheckedChanged handlers see the knob already snapped or the slide
			// already started.
			base.OnCheckedChanged(e);
		}
		protected override void OnVisibleChanged(EventArgs e)
		{
			// Showing or hiding cancels any slide and snaps the knob, so the control never
			// reappears mid-slide.
			slide.Stop();switchPosition=Checked?1:0;base.OnVisibleChanged(e);
		}
		protected override void Dispose(bool disposing)
		{
			if(disposing)slide.Dispose();
			base.Dispose(disposing);
		}
		public override Size GetPreferredSize(Size proposedSize)
		{
			Size text=TextRenderer.MeasureText(Text,Font);
			Padding insets=Padding;
			// Width is padding plus glyph plus either 8 with no text or the text width plus 26;
			// height is at least the glyph plus 8. With a 16-pixel glyph, no padding and text
			// measuring 60 by 17, the size is 102 by 25.
			return new Size(insets.Horizontal+GlyphSize+(Text.Length==0?8:text.Width+26),Padding.Vertical+Math.Max(GlyphSize+8,text.Height+8));
		}
		protected override void OnPaint(PaintEventArgs e)
		{
			// Uses the parent's colour so the control blends into it.
			Color background=Parent==null?BackColor:Parent.BackColor;
			using(Brush brush=new SolidBrush(background))e.Graphics.FillRectangle(brush,ClientRectangle);
			Rectangle bounds=Rectangle.FromLTRB(Padding.Left,Padding.Top,Width-Padding.Right,Height-Padding.Bottom);
			// True above 0.5 brightness, that is on a light background, where the pale colours are
			// chosen.
			bool darkBackground=background.GetBrightness()>.5f;
			if(Appearance==Appearance.Button)
			{
				if(Convert.ToString(Tag)=="settings-button")
				{
					Color fill=hover?(darkBackground?Color.FromArgb(232,243,247):Color.FromArgb(14,67,88)):(darkBackground?Color.FromArgb(232,242,247):Color.FromArgb(14,54,72));
					using(Brush brush=new SolidBrush(fill))e.Graphics.FillRectangle(brush,bounds);
					int width=42,height=24,left=bounds.Left+10,top=bounds.Top+(bounds.Height-height)/2;
					// The track colour runs from (104,130,143) at position 0 to (13,154,184) at 1,
					// the same colour as the enabled check mark.
					Color track=Color.FromArgb((int)(104-91*switchPosition),(int)(130+24*switchPosition),(int)(143+41*switchPosition));
					using(System.Drawing.Drawing2D.GraphicsPath path=new System.Drawing.Drawing2D.GraphicsPath()){
						// Two half-circle arcs with a diameter of 24, closed into one figure, form
						// the rounded ends of the 42-pixel track.
						path.AddArc(left,top,height,height,90,180);
						path.AddArc(left+width-height,top,height,height,270,180);
						path.CloseFigure();
						using(Brush brush=new SolidBrush(track))e.Graphics.FillPath(brush,path);
					}
					// The 16-pixel knob is inset by 4 and travels 18 pixels, so at position 0.5
					// its left edge is at left+13.
					using(Brush brush=new SolidBrush(Color.White))e.Graphics.FillEllipse(brush,left+4+(float)switchPosition*(width-24),top+4,16,16);
					// Takes the font and colour from a sibling Button with the same tag so the
					// label matches it; otherwise the control's own font and colour are used.
					Button parentButton=Parent==null?null:Parent.Controls.OfType<Button>().FirstOrDefault(button=>Convert.ToString(button.Tag)=="settings-button");
					Font buttonFont=parentButton==null?Font:parentButton.Font;
					TextRenderer.DrawText(e.Graphics,Text,buttonFont,Rectangle.FromLTRB(left+width+9,bounds.Top+3,bounds.Right-8,bounds.Bottom-3),Enabled?(parentButton==null?ForeColor:parentButton.ForeColor):Color.Gray,TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter|TextFormatFlags.SingleLine|TextFormatFlags.NoPrefix);
					if(Focused&&ShowFocusCues)ControlPaint.DrawFocusRectangle(e.Graphics,Rectangle.Inflate(bounds,-4,-4),ForeColor,fill);
					return;
				}
				Color face=Checked?(darkBackground?Color.FromArgb(209,239,247):Color.FromArgb(12,65,83)):hover?(darkBackground?Color.FromArgb(231,243,248):Color.FromArgb(9,44,60)):background;
				using(Brush brush=new SolidBrush(face))e.Graphics.FillRectangle(brush,bounds);
				// The 2-pixel pen is inset so the border stays inside bounds; Math.Max keeps the
				// size at least 1 on very small controls.
				using(Pen pen=new Pen(darkBackground?Color.FromArgb(104,143,163):Color.FromArgb(25,126,156),2))e.Graphics.DrawRectangle(pen,bounds.Left+1,bounds.Top+1,Math.Max(1,bounds.Width-3),Math.Max(1,bounds.Height-3));
			}
			bool compact=String.IsNullOrEmpty(Text);
			// Without text the glyph is centred; with text it sits 7 pixels in from the left.
			int glyphX=compact?bounds.Left+Math.Max(0,(bounds.Width-GlyphSize)/2):bounds.Left+7;
			Rectangle box=new Rectangle(glyphX,bounds.Top+Math.Max(0,(bounds.Height-GlyphSize)/2),GlyphSize,GlyphSize);
			StationCheckGlyph.Draw(e.Graphics,box,Checked,background,Enabled);

			// AutoSize controls draw one line, matching the single-line measurement in
			// GetPreferredSize; fixed-size controls wrap the text.
			if(!compact)TextRenderer.DrawText(e.Graphics,Text,Font,Rectangle.FromLTRB(box.Right+9,bounds.Top,bounds.Right-7,bounds.Bottom),Enabled?ForeColor:Color.Gray,TextFormatFlags.VerticalCenter|(AutoSize?TextFormatFlags.SingleLine:TextFormatFlags.WordBreak)|TextFormatFlags.NoPrefix|TextFormatFlags.PreserveGraphicsClipping);
			if(Focused&&ShowFocusCues)ControlPaint.DrawFocusRectangle(e.Graphics,Rectangle.Inflate(bounds,-4,-4),ForeColor,background);
		}
		/// <summary>
		/// Hover changes only the Button appearances; Invalidate repaints the control so the change
		/// shows.
		/// </summary>
		protected override void OnMouseEnter(EventArgs e)
		{
			base.OnMouseEnter(e);
			hover=true;
			Invalidate();
		}
		protected override void OnMouseLeave(EventArgs e)
		{
			base.OnMouseLeave(e);
			hover=false;
			Invalidate();
		}
	}
}
