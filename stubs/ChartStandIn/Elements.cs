// Stand-in for the Windows chart control (System.Windows.Forms.DataVisualization.Charting),
// used because Mono's copy of that assembly is an empty shell that throws NotImplementedException.
// This file: the enumerations, the element and collection base classes, positions and event data.
using System;
using System.Collections.ObjectModel;
using System.Drawing;

namespace System.Windows.Forms.DataVisualization.Charting
{
    public enum ChartDashStyle { NotSet = 0, Dash = 1, DashDot = 2, DashDotDot = 3, Dot = 4, Solid = 5 }

    public enum ChartImageFormat { Jpeg = 0, Png = 1, Bmp = 2, Tiff = 3, Gif = 4, Emf = 5, EmfDual = 6, EmfPlus = 7 }

    public enum DateTimeIntervalType { Auto = 0, Number = 1, Years = 2, Months = 3, Weeks = 4, Days = 5, Hours = 6, Minutes = 7, Seconds = 8, Milliseconds = 9, NotSet = 10 }

    public enum Docking { Top = 0, Right = 1, Bottom = 2, Left = 3 }

    [Flags]
    public enum LabelAutoFitStyles { None = 0, IncreaseFont = 1, DecreaseFont = 2, StaggeredLabels = 4, LabelsAngleStep30 = 8, LabelsAngleStep45 = 16, LabelsAngleStep90 = 32, WordWrap = 64 }

    public enum LegendTableStyle { Auto = 0, Wide = 1, Tall = 2 }

    public enum MarkerStyle { None = 0, Square = 1, Circle = 2, Diamond = 3, Triangle = 4, Cross = 5, Star4 = 6, Star5 = 7, Star6 = 8, Star10 = 9 }

    [Flags]
    public enum ScrollBarButtonStyles { None = 0, SmallScroll = 1, ResetZoom = 2, All = 3 }

    public enum SeriesChartType
    {
        Point = 0, FastPoint = 1, Bubble = 2, Line = 3, Spline = 4, StepLine = 5, FastLine = 6, Bar = 7, StackedBar = 8,
        StackedBar100 = 9, Column = 10, StackedColumn = 11, StackedColumn100 = 12, Area = 13, SplineArea = 14, StackedArea = 15,
        StackedArea100 = 16, Pie = 17, Doughnut = 18, Stock = 19, Candlestick = 20, Range = 21, SplineRange = 22, RangeBar = 23,
        RangeColumn = 24, Radar = 25, Polar = 26, ErrorBar = 27, BoxPlot = 28, Renko = 29, ThreeLineBreak = 30, Kagi = 31,
        PointAndFigure = 32, Funnel = 33, Pyramid = 34
    }

    /// <summary>Base of every chart part: knows the element or chart that holds it, so changes can repaint the chart.</summary>
    public abstract class ChartElement : IDisposable
    {
        internal ChartElement Parent;
        internal Chart Root;

        internal Chart Chart { get { return Root ?? (Parent == null ? null : Parent.Chart); } }

        public object Tag { get; set; }

        internal void Invalidate()
        {
            Chart chart = Chart;
            if (chart != null) chart.InvalidateFromElement();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing) { }
    }

    public abstract class ChartNamedElement : ChartElement
    {
        public virtual string Name { get; set; } = "";
    }

    /// <summary>A list of chart elements; adding or removing one attaches it to the chart and repaints.</summary>
    public abstract class ChartElementCollection<T> : Collection<T> where T : ChartElement
    {
        internal readonly Chart OwnerChart;
        internal readonly ChartElement OwnerElement;

        internal ChartElementCollection(Chart chart, ChartElement element)
        {
            OwnerChart = chart;
            OwnerElement = element;
        }

        internal virtual void Attach(T item, T replaced)
        {
            item.Root = OwnerChart;
            item.Parent = OwnerElement;
        }

        private static void Detach(T item)
        {
            item.Root = null;
            item.Parent = null;
        }

        private void Changed()
        {
            Chart chart = OwnerChart ?? (OwnerElement == null ? null : OwnerElement.Chart);
            if (chart != null) chart.InvalidateFromElement();
        }

        protected override void InsertItem(int index, T item)
        {
            Attach(item, null);
            base.InsertItem(index, item);
            Changed();
        }

        protected override void SetItem(int index, T item)
        {
            T old = this[index];
            Attach(item, old);
            base.SetItem(index, item);
            if (!ReferenceEquals(old, item)) Detach(old);
            Changed();
        }

        protected override void RemoveItem(int index)
        {
            Detach(this[index]);
            base.RemoveItem(index);
            Changed();
        }

        protected override void ClearItems()
        {
            foreach (T item in this) Detach(item);
            base.ClearItems();
            Changed();
        }
    }

    /// <summary>A list of named elements: names are unique, empty names get one ("Series1", ...), lookup by name.</summary>
    public abstract class ChartNamedElementCollection<T> : ChartElementCollection<T> where T : ChartNamedElement
    {
        private readonly string prefix;

        internal ChartNamedElementCollection(Chart chart, string prefix) : base(chart, null)
        {
            this.prefix = prefix;
        }

        public T this[string name]
        {
            get
            {
                T item = FindByName(name);
                if (item == null) throw new ArgumentException("A chart element with the name '" + name + "' could not be found in the '" + GetType().Name + "'.");
                return item;
            }
            set
            {
                for (int i = 0; i < Count; i++)
                    if (this[i].Name == name) { this[i] = value; return; }
                throw new ArgumentException("A chart element with the name '" + name + "' could not be found in the '" + GetType().Name + "'.");
            }
        }

        public virtual T FindByName(string name)
        {
            foreach (T item in this)
                if (item.Name == name) return item;
            return null;
        }

        internal override void Attach(T item, T replaced)
        {
            if (string.IsNullOrEmpty(item.Name))
            {
                int number = 1;
                while (FindByName(prefix + number) != null) number++;
                item.Name = prefix + number;
            }
            else
            {
                T other = FindByName(item.Name);
                if (other != null && !ReferenceEquals(other, item) && !ReferenceEquals(other, replaced))
                    throw new ArgumentException("A chart element with the name '" + item.Name + "' already exists in the '" + GetType().Name + "'.");
            }
            base.Attach(item, replaced);
        }
    }

    public class ChartAreaCollection : ChartNamedElementCollection<ChartArea>
    {
        internal ChartAreaCollection(Chart chart) : base(chart, "ChartArea") { }
    }

    public class LegendCollection : ChartNamedElementCollection<Legend>
    {
        internal LegendCollection(Chart chart) : base(chart, "Legend") { }
    }

    public class TitleCollection : ChartNamedElementCollection<Title>
    {
        internal TitleCollection(Chart chart) : base(chart, "Title") { }
    }

    public class SeriesCollection : ChartNamedElementCollection<Series>
    {
        internal SeriesCollection(Chart chart) : base(chart, "Series") { }

        internal override void Attach(Series item, Series replaced)
        {
            base.Attach(item, replaced);
            // A series without an area or legend name goes to the chart's first one.
            if (string.IsNullOrEmpty(item.ChartArea) && OwnerChart.ChartAreas.Count > 0) item.ChartArea = OwnerChart.ChartAreas[0].Name;
            if (string.IsNullOrEmpty(item.Legend) && OwnerChart.Legends.Count > 0) item.Legend = OwnerChart.Legends[0].Name;
        }
    }

    public class StripLinesCollection : ChartElementCollection<StripLine>
    {
        internal StripLinesCollection(Axis axis) : base(null, axis) { }
    }

    /// <summary>
    /// A rectangle in percent of the chart (or, for an inner plot, of its area). Auto means the
    /// chart lays the element out itself; after a paint the values hold the place it chose.
    /// </summary>
    public class ElementPosition : ChartElement
    {
        private float x, y, width, height;
        private bool auto = true;

        internal ElementPosition(ChartElement parent) { Parent = parent; }

        public ElementPosition(float x, float y, float width, float height)
        {
            this.x = x; this.y = y; this.width = width; this.height = height;
            auto = false;
        }

        public float X { get { return x; } set { x = value; auto = false; Invalidate(); } }
        public float Y { get { return y; } set { y = value; auto = false; Invalidate(); } }
        public float Width { get { return width; } set { width = value; auto = false; Invalidate(); } }
        public float Height { get { return height; } set { height = value; auto = false; Invalidate(); } }

        public bool Auto
        {
            get { return auto; }
            set
            {
                auto = value;
                if (value) x = y = width = height = 0;
                Invalidate();
            }
        }

        internal RectangleF Rectangle { get { return new RectangleF(x, y, width, height); } }

        internal void CopyFrom(ElementPosition other)
        {
            x = other.x; y = other.y; width = other.width; height = other.height; auto = other.auto;
            Invalidate();
        }

        /// <summary>Records where the chart put an auto-positioned element; leaves Auto on.</summary>
        internal void SetLaidOut(RectangleF percent)
        {
            if (!auto) return;
            x = percent.X; y = percent.Y; width = percent.Width; height = percent.Height;
        }
    }

    /// <summary>The drawing surface handed to PostPaint handlers.</summary>
    public class ChartGraphics : ChartElement
    {
        /// <summary>
        /// Only the wrapped Graphics is offered here; the library's ChartGraphics also converts
        /// between axis values, relative coordinates and pixels.
        /// </summary>
        internal ChartGraphics(Graphics graphics) { Graphics = graphics; }

        public Graphics Graphics { get; set; }
    }

    public class ChartPaintEventArgs : EventArgs
    {
        /// <summary>
        /// The arguments carry only the element and the drawing surface; the library's
        /// ChartPaintEventArgs also offers the Chart and the element's Position.
        /// </summary>
        internal ChartPaintEventArgs(object chartElement, ChartGraphics chartGraphics)
        {
            ChartElement = chartElement;
            ChartGraphics = chartGraphics;
        }

        public object ChartElement { get; private set; }
        public ChartGraphics ChartGraphics { get; private set; }
    }

    public class ViewEventArgs : EventArgs
    {
        /// <summary>
        /// This constructor drops newPosition, newSize and newSizeType, and the class has no
        /// NewPosition, NewSize or NewSizeType properties, unlike the library's ViewEventArgs,
        /// which carries the requested view position, size and size type to handlers.
        /// </summary>
        public ViewEventArgs(Axis axis, double newPosition, double newSize, DateTimeIntervalType newSizeType)
        {
            Axis = axis;
        }

        public Axis Axis { get; private set; }
        public ChartArea ChartArea { get { return Axis == null ? null : Axis.Area; } }
    }
}
