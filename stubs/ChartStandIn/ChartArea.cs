// Stand-in for the Windows chart control (System.Windows.Forms.DataVisualization.Charting),
// used because Mono's copy of that assembly is an empty shell that throws NotImplementedException.
// This file: chart areas, axes and their parts (scale view, scroll bar, cursor, grid, labels, strip lines).
using System;
using System.Collections.Generic;
using System.Drawing;

namespace System.Windows.Forms.DataVisualization.Charting
{
    public class ChartArea : ChartNamedElement
    {
        private Axis axisX, axisY;
        private Cursor cursorX, cursorY;
        private bool visible = true;
        private readonly ElementPosition position, innerPlotPosition;

        public ChartArea(string name)
        {
            Name = name;
            position = new ElementPosition(this);
            innerPlotPosition = new ElementPosition(this);
            AxisX = new Axis();
            AxisY = new Axis();
            CursorX = new Cursor();
            CursorY = new Cursor();
        }

        public override string Name { get; set; }

        public virtual bool Visible { get { return visible; } set { visible = value; Invalidate(); } }

        /// <summary>Fill of the plotting rectangle.</summary>
        public Color BackColor { get; set; } = Color.Empty;

        public Axis AxisX { get { return axisX; } set { axisX = value; value.Attach(this, true); } }
        public Axis AxisY { get { return axisY; } set { axisY = value; value.Attach(this, false); } }

        public Cursor CursorX { get { return cursorX; } set { cursorX = value; value.Area = this; value.IsX = true; } }
        public Cursor CursorY { get { return cursorY; } set { cursorY = value; value.Area = this; value.IsX = false; } }

        /// <summary>Place of the area in percent of the chart.</summary>
        public ElementPosition Position { get { return position; } set { position.CopyFrom(value); } }

        /// <summary>Place of the plotting rectangle in percent of the area.</summary>
        public ElementPosition InnerPlotPosition { get { return innerPlotPosition; } set { innerPlotPosition.CopyFrom(value); } }
    }

    public class Axis : ChartNamedElement
    {
        private double minimum = double.NaN, maximum = double.NaN, interval;
        private AxisScaleView scaleView;

        // Range the painter worked out for an automatic minimum or maximum.
        internal double LaidOutMinimum = double.NaN, LaidOutMaximum = double.NaN;
        internal bool IsX;

        internal Axis()
        {
            MajorGrid = new Grid(true);
            MinorGrid = new Grid(false);
            MajorTickMark = new TickMark();
            LabelStyle = new LabelStyle();
            ScaleView = new AxisScaleView();
            ScrollBar = new AxisScrollBar();
            StripLines = new StripLinesCollection(this);
        }

        internal ChartArea Area { get { return Parent as ChartArea; } }

        internal void Attach(ChartArea area, bool isX)
        {
            Parent = area;
            IsX = isX;
            Name = isX ? "X axis" : "Y (Value) axis";
        }

        /// <summary>Set value, or NaN for automatic; reads back the automatic value once the chart has laid it out.</summary>
        public double Minimum
        {
            get { return double.IsNaN(minimum) ? LaidOutMinimum : minimum; }
            set { minimum = value; LaidOutMinimum = double.NaN; Invalidate(); }
        }

        public double Maximum
        {
            get { return double.IsNaN(maximum) ? LaidOutMaximum : maximum; }
            set { maximum = value; LaidOutMaximum = double.NaN; Invalidate(); }
        }

        internal double SetMinimum { get { return minimum; } }
        internal double SetMaximum { get { return maximum; } }

        /// <summary>Step of labels, grid and ticks; 0 (or NaN) is automatic.</summary>
        public double Interval { get { return interval; } set { interval = value; Invalidate(); } }
        public double IntervalOffset { get; set; }

        public string Title { get; set; } = "";
        public Font TitleFont { get; set; } = Chart.DefaultChartFont;
        public Color TitleForeColor { get; set; } = Color.Black;
        public Color LineColor { get; set; } = Color.Black;
        public int LineWidth { get; set; } = 1;
        public bool IsMarginVisible { get; set; } = true;
        public bool IsLabelAutoFit { get; set; } = true;
        public LabelAutoFitStyles LabelAutoFitStyle { get; set; } = LabelAutoFitStyles.IncreaseFont | LabelAutoFitStyles.DecreaseFont | LabelAutoFitStyles.StaggeredLabels | LabelAutoFitStyles.LabelsAngleStep30 | LabelAutoFitStyles.WordWrap;

        public Grid MajorGrid { get; set; }
        public Grid MinorGrid { get; set; }
        public TickMark MajorTickMark { get; set; }
        public LabelStyle LabelStyle { get; set; }
        public AxisScaleView ScaleView { get { return scaleView; } set { scaleView = value; value.Axis = this; } }
        public AxisScrollBar ScrollBar { get; set; }
        public StripLinesCollection StripLines { get; private set; }

        /// <summary>Pixel of the chart (x for the X axis, y for the Y axis) where the value is drawn.</summary>
        public double ValueToPixelPosition(double axisValue)
        {
            Chart.AxisLayout layout = Layout();
            if (layout == null) return double.NaN;
            return layout.ToPixel(axisValue);
        }

        /// <summary>Axis value drawn at the pixel of the chart (x for the X axis, y for the Y axis).</summary>
        public double PixelPositionToValue(double position)
        {
            Chart.AxisLayout layout = Layout();
            if (layout == null) return double.NaN;
            return layout.ToValue(position);
        }

        private Chart.AxisLayout Layout()
        {
            Chart chart = Chart;
            ChartArea area = Area;
            if (chart == null || area == null) return null;
            Chart.AreaLayout laid = chart.LayoutOf(area);
            if (laid == null) return null;
            return IsX ? laid.X : laid.Y;
        }
    }

    /// <summary>
    /// The visible part of an axis. Zoomed means a view Position and Size are set; ZoomReset goes
    /// back through the views saved by zooms the user made with the mouse.
    /// </summary>
    public class AxisScaleView
    {
        private double position = double.NaN, size = double.NaN;
        private readonly List<double[]> saved = new List<double[]>();

        internal AxisScaleView() { }

        internal Axis Axis;

        public double Position { get { return position; } set { position = value; Changed(); } }
        public double Size { get { return size; } set { size = value; Changed(); } }
        public DateTimeIntervalType SizeType { get; set; }
        public double SmallScrollSize { get; set; } = double.NaN;
        public DateTimeIntervalType SmallScrollSizeType { get; set; }
        public bool Zoomable { get; set; } = true;

        public bool IsZoomed { get { return !double.IsNaN(size) && size != 0 && !double.IsNaN(position); } }

        public double ViewMinimum { get { return IsZoomed ? position : Axis.Minimum; } }
        public double ViewMaximum { get { return IsZoomed ? position + size : Axis.Maximum; } }

        public void Zoom(double viewStart, double viewEnd)
        {
            Zoom(viewStart, viewEnd, false);
        }

        internal void Zoom(double viewStart, double viewEnd, bool saveState)
        {
            if (saveState) saved.Add(new[] { position, size });
            position = Math.Min(viewStart, viewEnd);
            size = Math.Abs(viewEnd - viewStart);
            Changed();
        }

        /// <summary>Undoes the given number of saved zooms; 0 (or more than were saved) goes back to the first view.</summary>
        public void ZoomReset(int numberOfViews)
        {
            if (saved.Count == 0)
            {
                position = size = double.NaN;
            }
            else
            {
                int keep = numberOfViews <= 0 || numberOfViews >= saved.Count ? 0 : saved.Count - numberOfViews;
                position = saved[keep][0];
                size = saved[keep][1];
                saved.RemoveRange(keep, saved.Count - keep);
            }
            Changed();
        }

        /// <summary>Moves a zoomed view to start at the position, kept inside the axis range.</summary>
        public void Scroll(double newPosition)
        {
            double min = Axis.Minimum, max = Axis.Maximum;
            if (IsZoomed && !double.IsNaN(min) && !double.IsNaN(max))
                newPosition = Math.Max(min, Math.Min(max - size, newPosition));
            position = newPosition;
            Changed();
        }

        private void Changed()
        {
            if (Axis != null) Axis.Invalidate();
        }
    }

    public class AxisScrollBar
    {
        internal AxisScrollBar() { }

        public bool Enabled { get; set; } = true;
        public bool IsPositionedInside { get; set; } = true;
        /// <summary>Thickness in pixels.</summary>
        public double Size { get; set; } = 14;
        public ScrollBarButtonStyles ButtonStyle { get; set; } = ScrollBarButtonStyles.All;
        public Color BackColor { get; set; } = Color.White;
        public Color ButtonColor { get; set; } = Color.LightGray;
        public Color LineColor { get; set; } = Color.Black;
    }

    /// <summary>The cursor line and range selection of one axis; the user moves them with the mouse when enabled.</summary>
    public class Cursor
    {
        private double position = double.NaN, selectionStart = double.NaN, selectionEnd = double.NaN;

        internal ChartArea Area;
        internal bool IsX;

        internal Cursor() { }

        public bool IsUserEnabled { get; set; }
        public bool IsUserSelectionEnabled { get; set; }
        /// <summary>Step the cursor snaps to; 0 lets it stop anywhere.</summary>
        public double Interval { get; set; } = 1;
        public bool AutoScroll { get; set; } = true;
        public Color LineColor { get; set; } = Color.Red;
        public int LineWidth { get; set; } = 1;

        public double Position { get { return position; } set { position = value; Changed(); } }
        public double SelectionStart { get { return selectionStart; } set { selectionStart = value; Changed(); } }
        public double SelectionEnd { get { return selectionEnd; } set { selectionEnd = value; Changed(); } }

        internal Axis Axis { get { return Area == null ? null : IsX ? Area.AxisX : Area.AxisY; } }

        private void Changed()
        {
            if (Area != null) Area.Invalidate();
        }
    }

    public class Grid
    {
        internal Grid(bool major) { Enabled = major; }

        public bool Enabled { get; set; }
        public Color LineColor { get; set; } = Color.Black;
        public int LineWidth { get; set; } = 1;
        public ChartDashStyle LineDashStyle { get; set; } = ChartDashStyle.Solid;
        /// <summary>Step of the lines; NaN or 0 follows the axis.</summary>
        public double Interval { get; set; } = double.NaN;
        public double IntervalOffset { get; set; } = double.NaN;
    }

    public class TickMark : Grid
    {
        internal TickMark() : base(true) { }
    }

    public class LabelStyle : ChartElement
    {
        internal LabelStyle() { }

        public bool Enabled { get; set; } = true;
        public Font Font { get; set; } = Chart.DefaultChartFont;
        public Color ForeColor { get; set; } = Color.Black;
        /// <summary>.NET number format of the labels, for example "0.##".</summary>
        public string Format { get; set; } = "";
        public int Angle { get; set; }
        public bool IsStaggered { get; set; }
        public bool TruncatedLabels { get; set; }
        public double Interval { get; set; } = double.NaN;
        public double IntervalOffset { get; set; } = double.NaN;
    }

    /// <summary>A line (StripWidth 0) or band across the plot at IntervalOffset, with an optional text.</summary>
    public class StripLine : ChartElement
    {
        public StripLine() { }

        public double IntervalOffset { get; set; }
        public double StripWidth { get; set; }
        public int BorderWidth { get; set; } = 1;
        public Color BorderColor { get; set; } = Color.Empty;
        public ChartDashStyle BorderDashStyle { get; set; } = ChartDashStyle.Solid;
        public Color ForeColor { get; set; } = Color.Black;
        public Font Font { get; set; } = Chart.DefaultChartFont;
        public string Text { get; set; } = "";
        public StringAlignment TextAlignment { get; set; } = StringAlignment.Far;
    }
}
