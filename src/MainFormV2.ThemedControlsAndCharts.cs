/*
 * Recolors a control tree for a light or dark theme and builds the chart areas, legends and line
 * series the station's charts use. ApplyThemeToControl themes one control by type, then recurses
 * into its children, so a call on a root control covers the whole tree. Charts get a palette pass
 * and, when smoothUi is set, a second pass that overrides backgrounds, grid and axis lines.
 * ConfigureThemeCombo makes combos owner-drawn and hooks their events once per combo, tracking
 * open dropdowns in shared fields. Area, LegendDark and Line build dark-styled defaults that the
 * two Setup methods combine and that theming later recolors.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using System.Linq;
using System.Windows.Forms.VisualStyles;
using System.Runtime.InteropServices;

namespace WaterRocketGroundStation
{
    public partial class MainFormV2 : StationForm {
        /// <summary>
        /// Shared helpers run first, then the control takes one branch of the type chain, then
        /// separate Label, child, toast, settings-panel and button steps follow, so later steps
        /// override earlier ones.
        /// </summary>
        private void ApplyThemeToControl(Control c,bool light){
            StationMessageBox.Light=light;
            StationScrollReplacement.Apply(c,light);
            StationContextMenus.Apply(c,light);
            // muted is only read by the label branch, where grey-family label colors are mapped to
            // it.
            Color foreground=light?ThemePalette.TextOnLight:Color.White,muted=light?ThemePalette.MutedLight:ThemePalette.MutedDark;
            ThemeCursors.Apply(c,light);
            // Each control takes only the first matching branch; custom controls that theme
            // themselves are tested before the generic Button, input and container types.
            var monitor=c as StationMonitorSurface; if(monitor!=null) monitor.SetTheme(light);
            else if(c is InlineFormulaGuide){c.BackColor=light?Color.White:Color.FromArgb(7,29,42);c.ForeColor=foreground;}
            else if(c is HorizonControl) ((HorizonControl)c).SetTheme(light);
            else if(c is WaveTimeBar) ((WaveTimeBar)c).SetTheme(light);
            else if(c is MiniTrendControl) ((MiniTrendControl)c).SetTheme(light);
            else if(c is FlightPathControl) ((FlightPathControl)c).SetTheme(light);
            else if(c is RocketModelControl) ((RocketModelControl)c).SetTheme(light);
            else if(c is ThemedVerticalScrollBar) ((ThemedVerticalScrollBar)c).SetTheme(light);
            else if(c is Button) ApplyButtonTheme((Button)c,light);
            else if(c is DataGridView) ApplyDataGridTheme((DataGridView)c,light);
            else if(c is Chart){
                // Light charts get a 1 px solid border; dark charts get no border (NotSet, width
                // 0).
                var chart=(Chart)c;chart.BackColor=panel;chart.BorderlineDashStyle=light?ChartDashStyle.Solid:ChartDashStyle.NotSet;chart.BorderlineWidth=light?1:0;chart.BorderlineColor=light?Color.FromArgb(190,205,213):Color.FromArgb(24,73,92);
                foreach(var leg in chart.Legends){leg.BackColor=panel;leg.ForeColor=foreground;}
                foreach(var title in chart.Titles) title.ForeColor=foreground;
                // The generic scroll bar colors are set first, so StyleMultiTeeTimeScrollBar has
                // the last word on the X axis of areas whose name starts with "MultiTeeArea".
                foreach(var a in chart.ChartAreas){a.BackColor=panel;a.AxisX.LabelStyle.ForeColor=a.AxisY.LabelStyle.ForeColor=foreground;a.AxisX.TitleForeColor=a.AxisY.TitleForeColor=foreground;a.AxisX.MajorGrid.LineColor=a.AxisY.MajorGrid.LineColor=light?Color.FromArgb(190,202,210):Color.FromArgb(35,75,100);a.AxisX.MinorGrid.LineColor=a.AxisY.MinorGrid.LineColor=light?Color.FromArgb(218,226,231):Color.FromArgb(18,50,70);a.AxisX.LineColor=a.AxisY.LineColor=light?Color.FromArgb(51,75,89):Color.FromArgb(120,175,205);a.AxisX.MajorTickMark.LineColor=a.AxisY.MajorTickMark.LineColor=light?Color.FromArgb(51,75,89):Color.FromArgb(69,168,205);foreach(var axis in new Axis[]{a.AxisX,a.AxisY}){axis.ScrollBar.BackColor=light?Color.FromArgb(236,242,245):Color.FromArgb(6,31,43);axis.ScrollBar.ButtonColor=light?Color.FromArgb(151,177,190):Color.FromArgb(45,137,164);axis.ScrollBar.LineColor=light?Color.FromArgb(95,122,136):Color.FromArgb(83,182,207);}if(a.Name.StartsWith("MultiTeeArea",StringComparison.Ordinal))StyleMultiTeeTimeScrollBar(a.AxisX);}
                // Series whose names start with "__" keep their color; the index lets
                // SeriesThemeColor pick a color by position.
                for(int i=0;i<chart.Series.Count;i++)if(!chart.Series[i].Name.StartsWith("__"))chart.Series[i].Color=SeriesThemeColor(chart,chart.Series[i],i,light);
                // The smooth pass replaces backgrounds, grid and axis line colors from the first
                // pass; tick marks, scroll bars and legend text keep their first-pass colors.
                if(smoothUi){
                    Color plotBack=light?Color.White:Color.FromArgb(4,24,35);
                    chart.BackColor=plotBack;
                    foreach(var leg in chart.Legends) leg.BackColor=plotBack;
                    foreach(var a in chart.ChartAreas){
                        a.BackColor=plotBack;
                        a.AxisX.MajorGrid.LineColor=a.AxisY.MajorGrid.LineColor=light?Color.FromArgb(205,216,222):Color.FromArgb(22,70,87);
                        a.AxisX.MinorGrid.LineColor=a.AxisY.MinorGrid.LineColor=light?Color.FromArgb(229,235,238):Color.FromArgb(12,45,60);
                        a.AxisX.LineColor=a.AxisY.LineColor=light?Color.FromArgb(84,112,126):Color.FromArgb(71,171,198);
                    }
                    for(int i=0;i<chart.Series.Count;i++)
                        if(!chart.Series[i].Name.StartsWith("__")){
                            Series series=chart.Series[i];series.Color=SeriesThemeColor(chart,series,i,light);
                            // For the wave chart, a series' Tag string is the key into
                            // waveDefaults; storing the new color there before ApplyWaveAppearance
                            // keeps the reapplied appearance on the themed color.
                            if(chart==waveChart&&series.Tag is string){waveDefaults[(string)series.Tag].Color=series.Color;ApplyWaveAppearance(series,(string)series.Tag);}
                        }
                }
            }
            else if(c is TextBoxBase || c is ComboBox || c is NumericUpDown || c is CheckedListBox || c is ListBox){
                NormalizeInputFont(c);
                // Example: a light TextBox gets (248,252,253) and other light inputs white; in
                // dark mode inputs get (7,35,49) with smoothUi, else GridBgDark.
                c.BackColor=light? (c is TextBox?Color.FromArgb(248,252,253):Color.White) : smoothUi?Color.FromArgb(7,35,49):ThemePalette.GridBgDark;
                c.ForeColor=foreground;
                // TextBoxes inside a SettingsFieldPanel lose their border; other TextBoxes get
                // FixedSingle only in smooth mode and otherwise keep their border.
                if(c is TextBox && (smoothUi || c.Parent is SettingsFieldPanel)) ((TextBox)c).BorderStyle=c.Parent is SettingsFieldPanel?BorderStyle.None:BorderStyle.FixedSingle;
                if(c is ComboBox) ConfigureThemeCombo((ComboBox)c);
                if(c is NumericUpDown) StationFieldChrome.Apply(c);
                if(c is TextBox) StationInputBorder.Apply((TextBox)c);
                if(smoothUi&&c is ListBox)((ListBox)c).BorderStyle=BorderStyle.FixedSingle;
            }
            else if(c is CheckBox || c is RadioButton || c is TabControl){c.ForeColor=foreground;c.BackColor=bg;var tab=c as ThemedTabControl;if(tab!=null){tab.SurfaceColor=tab.MinimalChrome?panel:bg;tab.FrameColor=light?Color.FromArgb(184,201,210):Color.FromArgb(20,70,88);tab.Invalidate();}}
            else if(c is TabPage || c is Panel || c is TableLayoutPanel || c is FlowLayoutPanel || c is SplitContainer || c==content || c==mainBody){string tag=Convert.ToString(c.Tag);if(tag=="storage-path")c.BackColor=light?Color.White:smoothUi?Color.FromArgb(7,35,49):ThemePalette.GridBgDark;else if(tag=="accent-orange")c.BackColor=light?Color.FromArgb(196,91,0):Color.FromArgb(221,128,34);else if(tag=="accent-line")c.BackColor=light?Color.FromArgb(0,78,116):Color.FromArgb(45,216,255);else if(tag=="top-header")c.BackColor=light?Color.White:smoothUi?Color.FromArgb(4,24,36):Color.FromArgb(5,25,43);else if(tag=="status-strip")c.BackColor=light?Color.FromArgb(232,238,241):smoothUi?Color.FromArgb(6,36,50):Color.FromArgb(6,31,50);else if(tag=="page-root"||c==content||c==mainBody||c is TabPage)c.BackColor=bg;else if(c==navigation)c.BackColor=light?Color.FromArgb(235,240,243):smoothUi?Color.FromArgb(4,26,38):Color.FromArgb(7,24,40);else c.BackColor=panel;}
            // Labels fall through the type chain, so they are handled here; the parent has already
            // been themed (recursion is top-down), so copying its BackColor blends the label in.
            if(c is Label){
                var l=(Label)c;
                if(l.Parent!=null)l.BackColor=l.Parent.BackColor;
                string tag=Convert.ToString(l.Tag);
                if(tag=="inference-help")l.ForeColor=light?Color.FromArgb(0,73,120):Color.FromArgb(145,185,210);
                else if(tag=="settings-heading")l.ForeColor=light?ThemePalette.AccentLight:ThemePalette.AccentBrightDark;
                else if(tag=="brand-title")l.ForeColor=light?Color.FromArgb(0,67,99):Color.FromArgb(45,216,255);
                else if(tag=="brand-subtitle"||tag=="nav-caption")l.ForeColor=light?Color.FromArgb(35,58,72):Color.FromArgb(112,194,222);
                else if(tag=="status-card"){l.BackColor=light?Color.White:Color.FromArgb(8,40,61);l.BorderStyle=(light&&!(l is TelemetryStatusLabel))?BorderStyle.FixedSingle:BorderStyle.None;if(l==topFrameStatus||l.Text.StartsWith("本地时间",StringComparison.Ordinal))l.ForeColor=foreground;}
                else if(l.ForeColor==Color.FromArgb(45,216,255)||l.ForeColor==Color.FromArgb(0,78,116))l.ForeColor=cyan;
                else if(l.ForeColor==ThemePalette.WarnDark||l.ForeColor==ThemePalette.WarnLight)l.ForeColor=light?ThemePalette.WarnLight:ThemePalette.WarnDark;
                else if(l.ForeColor==Color.Lime||l.ForeColor==Color.FromArgb(0,112,55))l.ForeColor=light?Color.FromArgb(0,112,55):Color.Lime;
                else if(l.ForeColor==Color.Orange||l.ForeColor==Color.OrangeRed||l.ForeColor==Color.FromArgb(170,55,0))l.ForeColor=light?Color.FromArgb(170,55,0):(l.ForeColor==Color.OrangeRed?Color.OrangeRed:Color.Orange);
                else if(l.ForeColor==Color.DeepSkyBlue||l.ForeColor==Color.FromArgb(0,73,145))l.ForeColor=light?Color.FromArgb(0,73,145):Color.DeepSkyBlue;
                else if(l.ForeColor==Color.Silver||l.ForeColor==ThemePalette.MutedDark||l.ForeColor==ThemePalette.MutedLight)l.ForeColor=muted;
                else if(l.ForeColor==Color.White||l.ForeColor==Color.FromArgb(24,39,52)||l.ForeColor==Color.FromArgb(62,87,104)||l.ForeColor==ThemePalette.TextOnLight||l.ForeColor==ThemePalette.MutedLight)l.ForeColor=(l.ForeColor==ThemePalette.MutedDark|| l.ForeColor==ThemePalette.MutedLight)?muted:foreground;
            }
            // Children are themed after the parent so they can read the parent's new colors, as
            // labels do above.
            foreach(Control child in c.Controls){ApplyThemeToControl(child,light);}
            // Toast theming runs after the recursion so it overrides colors the generic branches
            // gave the toast and its text.
            if(c==smoothToast||c==smoothToastText)ApplySuccessNoticeTheme();
            var sec=c as SettingsFieldPanel;
            // Runs after the recursion, so the children's BackColor is reset to FillColor over the
            // colors their own branches assigned.
            if(sec!=null){sec.BackColor=panel;sec.FillColor=light?Color.FromArgb(246,249,251):Color.FromArgb(10,39,53);sec.LineColor=light?Color.FromArgb(210,222,229):Color.FromArgb(32,69,85);sec.FocusColor=cyan;foreach(Control child in sec.Controls)child.BackColor=sec.FillColor;sec.Invalidate();}
            // Runs after ApplyButtonTheme, so settings buttons end up with no flat border.
            var btn=c as Button;if(btn!=null&&Convert.ToString(c.Tag)=="settings-button")btn.FlatAppearance.BorderSize=0;
        }
        /// <summary>
        /// Called on every theme pass: property writes are guarded by inequality checks, and event
        /// handlers are attached only on the first call for a given combo.
        /// </summary>
        void ConfigureThemeCombo(ComboBox combo){
            if(combo.FlatStyle!=FlatStyle.Flat)combo.FlatStyle=FlatStyle.Flat;
            if(combo.DrawMode!=DrawMode.OwnerDrawFixed)combo.DrawMode=DrawMode.OwnerDrawFixed;
            // Example: a normal combo whose sample text measures 21 px gets max(30, 31) = 31;
            // InferenceModelSelector never goes below 40.
            int itemHeight=Math.Max(combo.Name=="InferenceModelSelector"?40:30,TextRenderer.MeasureText("示例",combo.Font).Height+10);
            if(combo.ItemHeight!=itemHeight)combo.ItemHeight=itemHeight;
            StationFieldChrome.Apply(combo);
            combo.IntegralHeight=false;combo.MaxDropDownItems=10;
            // Item height times the item count clamped to 1..10, plus 4, capped at 420; e.g. 30 px
            // items and 25 items give 304, and an empty list gives 34.
            int dropHeight=Math.Min(420,combo.ItemHeight*Math.Min(10,Math.Max(1,combo.Items.Count))+4);
            if(combo.DropDownHeight!=dropHeight)combo.DropDownHeight=dropHeight;
            // Widest item text plus 42 px, never narrower than the combo; DefaultIfEmpty keeps Max
            // from throwing on an empty list.
            int maximumTextWidth=Math.Max(combo.Width,((IEnumerable<int>)combo.Items.Cast<object>().Select(item=>TextRenderer.MeasureText(Convert.ToString(item),combo.Font).Width+42)).DefaultIfEmpty(combo.Width).Max());
            // The width is left alone while the list is open.
            if(!combo.DroppedDown&&combo.DropDownWidth!=maximumTextWidth)combo.DropDownWidth=maximumTextWidth;
            // The set's Add returns false for a combo already configured; that combo only repaints
            // with the new colors, so its handlers are not attached twice.
            if(!ownerDrawnCombos.Add(combo)){combo.Invalidate();return;}
            // e.Index is negative when there is no item to draw; the edit area uses the combo's
            // back color, while list rows use MetricTabBack for their selected state.
            combo.DrawItem+=(sender,e)=>{if(e.Index<0)return;ComboBox box=(ComboBox)sender;bool selected=(e.State&DrawItemState.Selected)!=0;bool edit=(e.State&DrawItemState.ComboBoxEdit)!=0;
                Color back=edit?box.BackColor:MetricTabBack(selected),text=MetricTabText;using(Brush b=new SolidBrush(back))e.Graphics.FillRectangle(b,e.Bounds);TextRenderer.DrawText(e.Graphics,Convert.ToString(box.Items[e.Index]),box.Font,new Rectangle(e.Bounds.X+5,e.Bounds.Y,Math.Max(1,e.Bounds.Width-8),e.Bounds.Height),text,TextFormatFlags.VerticalCenter|TextFormatFlags.EndEllipsis);};
            // The counter is clamped at zero; both open and close push deferWarmupUntil to 650 ms
            // after the current navigationClock time.
            combo.DropDownClosed+=(_,__)=>{openDropdowns=Math.Max(0,openDropdowns-1);deferWarmupUntil=navigationClock.ElapsedMilliseconds+650;};
            combo.DropDown+=(_,__)=>{openDropdowns++;deferWarmupUntil=navigationClock.ElapsedMilliseconds+650;StationFieldChrome.PrepareDropDown(combo);};
            combo.Invalidate();
        }
        /// <summary>
        /// Builds an area whose X axis is time in seconds starting at 0, with dark-theme colors and
        /// fixed fonts; auto-fit is off so labels keep their size. Minor grids start disabled even
        /// though theming sets their colors.
        /// </summary>
        ChartArea Area(string name, string yTitle){var a=new ChartArea(name);a.BackColor=panel;a.AxisX.Title="时间 (s)";a.AxisY.Title=yTitle;a.AxisX.LabelStyle.ForeColor=a.AxisY.LabelStyle.ForeColor=Color.White;a.AxisX.TitleForeColor=a.AxisY.TitleForeColor=Color.White;a.AxisX.TitleFont=a.AxisY.TitleFont=new Font("Microsoft YaHei UI",12f,FontStyle.Bold);a.AxisX.LabelStyle.Font=a.AxisY.LabelStyle.Font=new Font("Microsoft YaHei UI",10.5f,FontStyle.Bold);a.AxisX.IsMarginVisible=false;a.AxisX.Minimum=0;a.AxisX.LineColor=a.AxisY.LineColor=Color.FromArgb(81,156,190);a.AxisX.LineWidth=a.AxisY.LineWidth=1;a.AxisX.MajorGrid.LineColor=a.AxisY.MajorGrid.LineColor=Color.FromArgb(25,67,91);a.AxisX.MajorGrid.LineDashStyle=a.AxisY.MajorGrid.LineDashStyle=ChartDashStyle.Dot;a.AxisX.MajorTickMark.LineColor=a.AxisY.MajorTickMark.LineColor=Color.FromArgb(69,168,205);a.AxisX.MinorGrid.Enabled=a.AxisY.MinorGrid.Enabled=false;a.AxisX.LabelStyle.IsStaggered=false;a.AxisY.LabelStyle.IsStaggered=false;a.AxisX.IsLabelAutoFit=a.AxisY.IsLabelAutoFit=false;a.AxisX.LabelAutoFitStyle=LabelAutoFitStyles.None;a.AxisY.LabelAutoFitStyle=LabelAutoFitStyles.None;a.AxisX.LabelStyle.TruncatedLabels=false;a.AxisY.LabelStyle.TruncatedLabels=false;return a;}
        /// <summary>
        /// Legend docked at the top with a fixed bold font and dark-theme colors.
        /// </summary>
        Legend LegendDark(){return new Legend{BackColor=panel,ForeColor=Color.FromArgb(225,244,252),Docking=Docking.Top,Font=new Font("Microsoft YaHei UI",10f,FontStyle.Bold),IsTextAutoFit=false};}
        /// <summary>
        /// The dash style comes from the name: "Pitch" or a trailing " Y" gives Dash, "Yaw" or a
        /// trailing " Z" gives Dot, others Solid; e.g. "加速度 Y" is dashed and "Roll" solid, and
        /// Pitch is tested first.
        /// </summary>
        Series Line(string name,string area,Color color){ChartDashStyle style=name.IndexOf("Pitch",StringComparison.OrdinalIgnoreCase)>=0||name.EndsWith(" Y",StringComparison.OrdinalIgnoreCase)?ChartDashStyle.Dash:(name.IndexOf("Yaw",StringComparison.OrdinalIgnoreCase)>=0||name.EndsWith(" Z",StringComparison.OrdinalIgnoreCase)?ChartDashStyle.Dot:ChartDashStyle.Solid);return new Series(name){ChartType=SeriesChartType.FastLine,ChartArea=area,Color=color,BorderWidth=2,BorderDashStyle=style};}
        /// <summary>
        /// Three FastLine series, Roll, Pitch and Yaw, all plotted in the single "main" area.
        /// </summary>
        void SetupSimpleChart(Chart c,string title,string y){c.BackColor=panel;c.Legends.Add(LegendDark());c.ChartAreas.Add(Area("main",y));c.Titles.Add(new Title(title,Docking.Top,new Font("Microsoft YaHei UI",11f,FontStyle.Bold),Color.White));c.Series.Add(Line("Roll","main",Color.Lime));c.Series.Add(Line("Pitch","main",Color.OrangeRed));c.Series.Add(Line("Yaw","main",Color.DeepSkyBlue));c.Dock=DockStyle.None;}
        /// <summary>
        /// Both areas share one position and overlap; the six series use Line instead of FastLine
        /// so their circle markers and tooltips (time to 3 decimals, value to 4) are drawn;
        /// UpdateAnalysisChartMode runs after all series exist.
        /// </summary>
        void SetupAnalysisChart(){analysisChart.BackColor=panel;analysisChart.Legends.Add(LegendDark());analysisChart.Titles.Add(new Title("CSV 姿态与加速度数据",Docking.Top,new Font("Microsoft YaHei UI",11f,FontStyle.Bold),Color.White));analysisChart.Legends[0].Docking=Docking.Top;analysisChart.Legends[0].Alignment=StringAlignment.Center;ChartArea aa=Area("angle","姿态角 (°)"),ab=Area("accel","加速度 (m/s²)");aa.Position=new ElementPosition(7,15,89,77);ab.Position=new ElementPosition(7,15,89,77);analysisChart.ChartAreas.Add(aa);analysisChart.ChartAreas.Add(ab);Color[] colors={Color.FromArgb(49,230,139),Color.FromArgb(255,148,66),Color.FromArgb(54,197,240)};for(int i=0;i<3;i++){var s=Line(new[]{"Roll","Pitch","Yaw"}[i],"angle",colors[i]);s.ChartType=SeriesChartType.Line;s.MarkerStyle=MarkerStyle.Circle;s.MarkerSize=3;s.ToolTip="#SERIESNAME  t=#VALX{F3}s  值=#VALY{F4}";analysisChart.Series.Add(s);}for(int i=0;i<3;i++){var s=Line("加速度 "+new[]{"X","Y","Z"}[i],"accel",colors[i]);s.ChartType=SeriesChartType.Line;s.MarkerStyle=MarkerStyle.Circle;s.MarkerSize=3;s.ToolTip="#SERIESNAME  t=#VALX{F3}s  值=#VALY{F4}";analysisChart.Series.Add(s);}analysisChart.Dock=DockStyle.None;UpdateAnalysisChartMode();}
    }
}
