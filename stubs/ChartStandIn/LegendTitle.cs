// Stand-in for the Windows chart control (System.Windows.Forms.DataVisualization.Charting),
// used because Mono's copy of that assembly is an empty shell that throws NotImplementedException.
// This file: legends and titles.
using System;
using System.Drawing;

namespace System.Windows.Forms.DataVisualization.Charting
{
    /// <summary>Lists the enabled series that name it (or, for the first legend, name none).</summary>
    public class Legend : ChartNamedElement
    {
        private bool enabled = true;
        private readonly ElementPosition position;

        public Legend() : this("") { }

        public Legend(string name)
        {
            Name = name;
            position = new ElementPosition(this);
        }

        public override string Name { get; set; }

        public bool Enabled { get { return enabled; } set { enabled = value; Invalidate(); } }
        public Color BackColor { get; set; } = Color.Empty;
        public Color ForeColor { get; set; } = Color.Black;
        public Font Font { get; set; } = Chart.DefaultChartFont;
        public Docking Docking { get; set; } = Docking.Right;
        /// <summary>Where the items sit along the docked edge.</summary>
        public StringAlignment Alignment { get; set; } = StringAlignment.Near;
        public LegendTableStyle TableStyle { get; set; }
        public bool IsEquallySpacedItems { get; set; }
        /// <summary>Shrinks the font, down to AutoFitMinFontSize, when the items do not fit a fixed position.</summary>
        public bool IsTextAutoFit { get; set; } = true;
        public int AutoFitMinFontSize { get; set; } = 7;

        public ElementPosition Position { get { return position; } set { position.CopyFrom(value); } }
    }

    public class Title : ChartNamedElement
    {
        private const string NotSet = "NotSet";
        private string text, dockedToChartArea = NotSet;
        private bool visible = true;
        private readonly ElementPosition position;

        public Title(string text)
        {
            Name = "";
            this.text = text ?? "";
            position = new ElementPosition(this);
        }

        public Title(string text, Docking docking, Font font, Color color) : this(text)
        {
            Docking = docking;
            Font = font;
            ForeColor = color;
        }

        public override string Name { get; set; }

        public string Text { get { return text; } set { text = value ?? ""; Invalidate(); } }
        public Docking Docking { get; set; } = Docking.Top;
        public ContentAlignment Alignment { get; set; } = ContentAlignment.MiddleCenter;
        public Font Font { get; set; } = Chart.DefaultChartFont;
        public Color ForeColor { get; set; } = Color.Black;
        public string ToolTip { get; set; } = "";
        public virtual bool Visible { get { return visible; } set { visible = value; Invalidate(); } }

        /// <summary>Name of the area the title is docked to; "NotSet" (also for null or empty) docks it to the chart.</summary>
        public string DockedToChartArea
        {
            get { return dockedToChartArea; }
            set { dockedToChartArea = string.IsNullOrEmpty(value) ? NotSet : value; Invalidate(); }
        }

        public bool IsDockedInsideChartArea { get; set; } = true;

        public ElementPosition Position { get { return position; } set { position.CopyFrom(value); } }

        internal bool IsDockedToArea { get { return dockedToChartArea != NotSet; } }
    }
}
