// Stand-in for the Windows chart control (System.Windows.Forms.DataVisualization.Charting),
// used because Mono's copy of that assembly is an empty shell that throws NotImplementedException.
// This file: series, data points and their collection.
using System;
using System.Drawing;

namespace System.Windows.Forms.DataVisualization.Charting
{
    /// <summary>The look shared by series and points; the painter reads it from the series.</summary>
    public class DataPointCustomProperties : ChartNamedElement
    {
        private Color color = Color.Empty;

        internal DataPointCustomProperties() { }

        public Color Color { get { return color; } set { color = value; Invalidate(); } }
        public int BorderWidth { get; set; } = 1;
        public ChartDashStyle BorderDashStyle { get; set; } = ChartDashStyle.Solid;
        public MarkerStyle MarkerStyle { get; set; } = MarkerStyle.None;
        public int MarkerSize { get; set; } = 5;
        public string LegendText { get; set; } = "";
        public string ToolTip { get; set; } = "";
        public bool IsVisibleInLegend { get; set; } = true;
    }

    public class Series : DataPointCustomProperties
    {
        private bool enabled = true;
        private string chartArea = "";
        private SeriesChartType chartType = SeriesChartType.Column;

        public Series(string name)
        {
            Name = name;
            Points = new DataPointCollection(this);
        }

        public override string Name { get; set; }

        /// <summary>Name of the area the series is drawn in; empty means the chart's first area.</summary>
        public string ChartArea { get { return chartArea; } set { chartArea = value ?? ""; Invalidate(); } }

        /// <summary>Name of the legend that lists the series; empty means the chart's first legend.</summary>
        public string Legend { get; set; } = "";

        public SeriesChartType ChartType { get { return chartType; } set { chartType = value; Invalidate(); } }

        public bool Enabled { get { return enabled; } set { enabled = value; Invalidate(); } }

        public DataPointCollection Points { get; private set; }

        protected override void Dispose(bool disposing)
        {
            if (disposing) Points.Clear();
            base.Dispose(disposing);
        }
    }

    public class DataPoint : DataPointCustomProperties
    {
        internal DataPoint(double xValue, double yValue)
        {
            XValue = xValue;
            YValues = new[] { yValue };
        }

        public double XValue { get; set; }
        public double[] YValues { get; set; }
    }

    public class DataPointCollection : ChartElementCollection<DataPoint>
    {
        internal DataPointCollection(Series series) : base(null, series) { }

        /// <summary>Adds a point and returns its index.</summary>
        public int AddXY(double xValue, double yValue)
        {
            Add(new DataPoint(xValue, yValue));
            return Count - 1;
        }
    }
}
