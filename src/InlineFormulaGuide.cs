/*
 * A scrollable panel hosts a child control that word-wraps plain-text paragraphs and then draws
 * six fixed metric formulas beneath them. SetContent, font changes and resizes all go through
 * Arrange, which copies font and colours to the child, asks it for its height at the current
 * width, and sizes the scroll area to match while keeping the scroll offset. The child caches its
 * layout by source, width and font, storing each wrapped line's y and each formula's top y.
 * Painting reuses those positions and measures and draws each formula tree on the spot, where Row
 * aligns its children on a shared axis.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace WaterRocketGroundStation {
 sealed class InlineFormulaGuide : Panel {
  readonly FormulaDocument document = new FormulaDocument();
  bool arranging;

  /// <summary>
  /// AutoScrollPosition reports a negative Y once scrolled down, so negating it gives a
  /// non-negative pixel offset.
  /// </summary>
  internal int ScrollOffset { get { return -AutoScrollPosition.Y; } }
  internal int DocumentHeight { get { return document.Height; } }
  internal bool UsesNativeMath { get { return true; } }

  internal InlineFormulaGuide() {
   AutoScroll = true;
   DoubleBuffered = true;
   TabStop = true;
   Controls.Add(document);
   // Wheel events raised on the child are forwarded with this panel and the raw delta.
   document.MouseWheel += delegate(object sender, MouseEventArgs e) { StationScrollReplacement.ScrollWheel(this, e.Delta); };
   // Clicking the child focuses the panel, so the panel's OnKeyDown receives the copy and
   // scrolling keys.
   document.MouseDown += delegate { Focus(); };
   ContextMenuStrip menu = new ContextMenuStrip();
   // Copies the raw source text rather than the wrapped lines, and does nothing when there is no
   // text.
   menu.Items.Add("复制说明", null, delegate {
    if (!string.IsNullOrEmpty(document.Source)) Clipboard.SetText(document.Source);
   });
   // The same menu is set on both the panel and the child, so right-clicking anywhere over the
   // guide shows it.
   ContextMenuStrip = document.ContextMenuStrip = menu;
  }

  /// <summary>
  /// Null becomes an empty string, so the child always holds a non-null Source for splitting and
  /// comparison.
  /// </summary>
  internal void SetContent(string value) {
   document.Source = value ?? "";
   AccessibleName = "数据分析详细说明";
   AccessibleDescription = document.Source;
   Arrange();
  }

  /// <summary>
  /// Only the top is clamped here, so Home, which passes minus the document height, lands on 0.
  /// </summary>
  internal void ScrollDocument(int pixels) {
   AutoScrollPosition = new Point(0, Math.Max(0, ScrollOffset + pixels));
  }

  /// <summary>
  /// Declaring paging, arrow, Home and End keys as input keys keeps them from moving focus, so they
  /// reach OnKeyDown.
  /// </summary>
  protected override bool IsInputKey(Keys key) {
   return key == Keys.Next || key == Keys.Prior || key == Keys.Down || key == Keys.Up || key == Keys.Home || key == Keys.End || base.IsInputKey(key);
  }
  protected override void OnKeyDown(KeyEventArgs e) {
   base.OnKeyDown(e);
   if (e.Control && e.KeyCode == Keys.C) {
    if (!string.IsNullOrEmpty(document.Source)) Clipboard.SetText(document.Source);
    e.Handled = true;
   } else if (e.KeyCode == Keys.Home) {
    ScrollDocument(-DocumentHeight);
    e.Handled = true;
   } else if (e.KeyCode == Keys.End) {
    ScrollDocument(DocumentHeight);
    e.Handled = true;
   } else if (e.KeyCode == Keys.Next || e.KeyCode == Keys.Prior || e.KeyCode == Keys.Down || e.KeyCode == Keys.Up) {
    // Page keys move one client height less a 30 px overlap, and arrows move two font heights; for
    // example, a 400 px client pages by 370 px.
    int delta = e.KeyCode == Keys.Next || e.KeyCode == Keys.Prior ? ClientSize.Height - 30 : Font.Height * 2;
    ScrollDocument(e.KeyCode == Keys.Next || e.KeyCode == Keys.Down ? delta : -delta);
    e.Handled = true;
   }
  }
  protected override void OnFontChanged(EventArgs e) { base.OnFontChanged(e); Arrange(); }
  protected override void OnResize(EventArgs e) { base.OnResize(e); Arrange(); }
  /// <summary>
  /// Colour changes are pushed to the child and repainted without re-measuring, since colour does
  /// not affect layout.
  /// </summary>
  protected override void OnForeColorChanged(EventArgs e) { base.OnForeColorChanged(e); if (document != null) { document.ForeColor = ForeColor; document.Invalidate(); } }
  protected override void OnBackColorChanged(EventArgs e) { base.OnBackColorChanged(e); if (document != null) { document.BackColor = BackColor; document.Invalidate(); } }

  void Arrange() {
   // Changing the child's size or AutoScrollMinSize can show or hide the scrollbar and resize the
   // client area, which raises OnResize and re-enters Arrange; the flag stops that recursion.
   if (arranging || document == null || IsDisposed) return;
   arranging = true;
   try {
    // Captured before resizing the content, which can move the scroll position, and restored
    // afterwards.
    int saved = ScrollOffset;
    document.Font = Font;
    document.ForeColor = ForeColor;
    document.BackColor = BackColor;
    // Leaves 16 px for the vertical scrollbar, with a floor of 100 px.
    int width = Math.Max(100, ClientSize.Width - 16);
    document.Size = new Size(width, document.MeasureHeight(width));
    AutoScrollMinSize = new Size(0, document.Height);
    AutoScrollPosition = new Point(0, saved);
    // Passes true for light backgrounds, meaning brightness above one half.
    StationScrollReplacement.Apply(this, BackColor.GetBrightness() > .5f);
    document.Invalidate();
   } finally { arranging = false; }
  }

  /// <summary>
  /// A child control sized to the full laid-out height; the panel scrolls it and it paints only
  /// what intersects the clip rectangle.
  /// </summary>
  sealed class FormulaDocument : Control {
   internal string Source = "";
   readonly List<Line> textLines = new List<Line>();
   readonly List<float> formulaY = new List<float>();
   /// <summary>
   /// Titles are matched by index to the cases of Formula, 0 to 5.
   /// </summary>
   readonly string[] titles = { "RMS · 有效值", "RMSE · 均方根误差", "IAE · 绝对误差积分", "ISE · 平方误差积分", "幅值 · 最大绝对值", "稳态值 · 末段平均值" };
   /// <summary>
   /// Layout cache keys, together with the computed height.
   /// </summary>
   string layoutSource, layoutFont;
   int layoutWidth, height;
   float mathSize;
   internal FormulaDocument() { DoubleBuffered = true; SetStyle(ControlStyles.ResizeRedraw, true); }
   /// <summary>
   /// Returns the cached height when source, width and font text are unchanged; otherwise it clears
   /// both position lists and lays everything out again. The font is compared through its ToString
   /// text.
   /// </summary>
   internal int MeasureHeight(int width) {
    string font = Font.ToString();
    if (layoutSource == Source && layoutWidth == width && layoutFont == font) return height;
    layoutSource = Source; layoutWidth = width; layoutFont = font;
    textLines.Clear(); formulaY.Clear();
    using (Graphics graphics = CreateGraphics()) height = LayoutDocument(graphics, width, false);
    return height;
   }
   protected override void OnPaint(PaintEventArgs e) {
    e.Graphics.Clear(BackColor);
    e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
    e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
    // Keeps the stored positions in step with the current width before painting, and costs nothing
    // when the cache matches.
    MeasureHeight(Width);
    foreach (Line line in textLines)
     if (line.Y + Font.Height >= e.ClipRectangle.Top && line.Y <= e.ClipRectangle.Bottom)
      TextRenderer.DrawText(e.Graphics, line.Text, Font, new Point(Font.Height, (int)line.Y), ForeColor, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
    using (SolidBrush ink = new SolidBrush(ForeColor))
    using (Font title = new Font(Font, FontStyle.Bold)) {
     for (int i = 0; i < formulaY.Count; i++) {
      float y = formulaY[i];
      MathNode node = Formula(i);
      SizeF size = node.Measure(e.Graphics, mathSize);
      // Skips a formula when its title, card and margin, about three font heights above the
      // formula height, cannot reach the clip rectangle.
      if (y + size.Height + Font.Height * 3 < e.ClipRectangle.Top || y > e.ClipRectangle.Bottom) continue;
      TextRenderer.DrawText(e.Graphics, titles[i], title, new Point(Font.Height, (int)y), ForeColor, TextFormatFlags.NoPadding);
      // The scale only ever shrinks a formula. With a 300 px width and a font height of 20, 220 px
      // is available, so a 440 px formula gets 0.5.
      float scale = Math.Min(1, Math.Max(50, Width - Font.Height * 4) / size.Width);
      // The card starts 1.4 font heights below the title top and is one font height taller than
      // the scaled formula.
      RectangleF paper = new RectangleF(Font.Height, y + Font.Height * 1.4f, Width - Font.Height * 2, size.Height * scale + Font.Height);
      // The card is a faint ForeColor tint, with alpha 7 on light backgrounds and 12 on dark ones.
      using (SolidBrush card = new SolidBrush(Color.FromArgb(BackColor.GetBrightness() > .5f ? 7 : 12, ForeColor))) e.Graphics.FillRectangle(card, paper);
      using (Pen boundary = new Pen(Color.FromArgb(50, ForeColor))) e.Graphics.DrawLine(boundary, paper.Left, paper.Bottom, paper.Right, paper.Bottom);
      GraphicsState state = e.Graphics.Save();
      // The formula's origin sits two font heights in and 1.9 below the title top, inside the
      // card.
      e.Graphics.TranslateTransform(Font.Height * 2, y + Font.Height * 1.9f);
      e.Graphics.ScaleTransform(scale, scale);
      node.Draw(e.Graphics, ink, mathSize, 0, 0);
      e.Graphics.Restore(state);
     }
    }
   }
   /// <summary>
   /// Wraps text character by character against the column width, records each line's y, then
   /// reserves a title and a scaled block for each formula, and returns the total height. When draw
   /// is true it also paints titles and formulas onto g.
   /// </summary>
   int LayoutDocument(Graphics g, int width, bool draw) {
    float x = Font.Height;
    float y = Font.Height;
    float columnWidth = Math.Max(50, width - x * 2);
    using (SolidBrush ink = new SolidBrush(ForeColor))
    using (Font title = new Font(Font, FontStyle.Bold)) {
     // Paragraphs are separated by a blank line; empty entries are dropped.
     foreach (string paragraph in Source.Split(new[] { "\r\n\r\n", "\n\n" }, StringSplitOptions.RemoveEmptyEntries)) {
      string current = "";
      List<string> lines = new List<string>();
      // Carriage returns are stripped so that a single \n inside a paragraph forces a line break.
      foreach (char c in paragraph.Replace("\r", "")) {
       if (c == '\n') { lines.Add(current); current = ""; continue; }
       string next = current + c;
       // Greedy wrapping breaks before the character that would overflow. The non-empty check
       // still lets one over-wide character occupy a line alone.
       if (current.Length > 0 && TextRenderer.MeasureText(g, next, Font, Size.Empty, TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width > columnWidth) {
        lines.Add(current);
        current = c.ToString();
       } else current = next;
      }
      if (current.Length > 0) lines.Add(current);
      // The line pitch is 1.5 font heights rounded up; a font height of 17 gives 25.5, rounded to
      // 26.
      foreach (string text in lines) { textLines.Add(new Line { Text = text, Y = y }); y += (float)Math.Ceiling(Font.Height * 1.50); }
      y += Font.Height * .6f;
     }
     // Converts points to pixels and enlarges by half: 9 pt at 96 dpi is 12 px, giving 18 px. It
     // is stored so OnPaint measures at the same size.
     float formulaSize = Font.SizeInPoints * g.DpiY / 72f * 1.50f;
     mathSize = formulaSize;
     for (int i = 0; i < titles.Length; i++) {
      formulaY.Add(y);
      if (draw) TextRenderer.DrawText(g, titles[i], title, new Point((int)x, (int)y), ForeColor, TextFormatFlags.NoPadding);
      y += Font.Height * 1.65f;
      MathNode node = Formula(i);
      SizeF size = node.Measure(g, formulaSize);
      // Max(1, …) avoids dividing by zero for an empty formula width.
      float scale = Math.Min(1, Math.Max(50, columnWidth - x * 2) / Math.Max(1, size.Width));
      if (draw) {
       GraphicsState state = g.Save();
       g.TranslateTransform(x, y);
       g.ScaleTransform(scale, scale);
       node.Draw(g, ink, formulaSize, 0, 0);
       g.Restore(state);
      }
      // Advances by the scaled formula height plus a two-font-height gap.
      y += size.Height * scale + Font.Height * 2f;
     }
    }
    // Adds a bottom margin of one font height, the same as the top.
    return (int)Math.Ceiling(y + x);
   }
   sealed class Line { internal string Text; internal float Y; }
  }

  /// <summary>
  /// Builds a fresh tree on each call; any index other than 0 to 4 yields the last formula.
  /// </summary>
  static MathNode Formula(int i) {
   Func<string, MathNode> item = value => new Glyph(value);
   // Subscripted terms with an empty superscript.
   MathNode x = new Script(item("x"), "i", "");
   MathNode e = new Script(item("e"), "i", "");
   MathNode dt = new Script(item("Δt"), "i", "");
   if (i == 0) return new Row(item("RMS ="), new Root(new Row(new Fraction(item("1"), item("N")), new Sum("i = 1"), new Script(item("x"), "i", "2"))));
   if (i == 1) return new Row(item("RMSE ="), new Root(new Row(new Fraction(item("1"), item("N")), new Sum("i = 1"), new Script(new Row(item("("), x, item("−"), new Script(item("r"), "i", ""), item(")")), "", "2"))));
   if (i == 2) return new Row(item("IAE ="), new Sum("i = 1"), item("|"), e, item("|"), dt);
   if (i == 3) return new Row(item("ISE ="), new Sum("i = 1"), new Script(item("e"), "i", "2"), dt);
   if (i == 4) return new Row(item("A ="), new Limits("max", "1 ≤ i ≤ N"), item("|"), x, item("|"));
   // The mean of the last M samples, from N − M + 1 to N.
   return new Row(new Script(item("x̄"), "ss", ""), item("="), new Fraction(item("1"), item("M")), new Sum("i = N − M + 1"), x);
  }

  /// <summary>
  /// Size is a pixel font size. Measure returns the box, Draw paints with the box's top-left at x,
  /// y, and Axis is the distance from the top to the line that Row aligns on, defaulting to half
  /// the height.
  /// </summary>
  abstract class MathNode {
   internal abstract SizeF Measure(Graphics g, float size);
   internal abstract void Draw(Graphics g, Brush ink, float size, float x, float y);
   internal virtual float Axis(Graphics g, float size) { return Measure(g, size).Height * .5f; }
  }
  sealed class Glyph : MathNode {
   readonly string text;
   internal Glyph(string value) { text = value; }
   /// <summary>
   /// Single-letter variables are italic; everything else is upright.
   /// </summary>
   FontStyle Style { get { return text == "x" || text == "e" || text == "r" || text == "A" ? FontStyle.Italic : FontStyle.Regular; } }
   /// <summary>
   /// Measured with the typographic format so that no padding is added to the box.
   /// </summary>
   internal override SizeF Measure(Graphics g, float size) { using (Font f = new Font("Cambria Math", size, Style, GraphicsUnit.Pixel)) return g.MeasureString(text, f, PointF.Empty, StringFormat.GenericTypographic); }
   internal override void Draw(Graphics g, Brush ink, float size, float x, float y) {
    using (FontFamily family = new FontFamily("Cambria Math"))
    using (GraphicsPath path = new GraphicsPath()) {
     // The style enum is passed as an int, as AddString requires; size is the em size.
     path.AddString(text, family, (int)Style, size, new PointF(x, y), StringFormat.GenericTypographic);
     g.FillPath(ink, path);
    }
   }
  }
  sealed class Row : MathNode {
   readonly MathNode[] nodes;
   internal Row(params MathNode[] values) { nodes = values; }
   /// <summary>
   /// The largest child axis, so every child can be shifted down to meet it.
   /// </summary>
   internal override float Axis(Graphics g, float s) { return nodes.Max(n => n.Axis(g, s)); }
   internal override SizeF Measure(Graphics g, float s) {
    SizeF[] parts = nodes.Select(n => n.Measure(g, s)).ToArray();
    float axis = Axis(g, s);
    // The width is the children plus a 0.16·s gap between each pair. For example, with children
    // whose axis and height are 10 and 30 and 20 and 25, the axis is 20 and the part below it is
    // max(20, 5), giving a height of 40.
    return new SizeF(parts.Sum(v => v.Width) + (nodes.Length - 1) * s * .16f, axis + nodes.Max(n => n.Measure(g, s).Height - n.Axis(g, s)));
   }
   /// <summary>
   /// Each child's top is placed at y plus the row axis minus its own axis.
   /// </summary>
   internal override void Draw(Graphics g, Brush b, float s, float x, float y) { float axis = Axis(g, s); foreach (MathNode n in nodes) { SizeF m = n.Measure(g, s); n.Draw(g, b, s, x, y + axis - n.Axis(g, s)); x += m.Width + s * .16f; } }
  }
  sealed class Fraction : MathNode {
   readonly MathNode top, bottom;
   internal Fraction(MathNode a, MathNode b) { top = a; bottom = b; }
   /// <summary>
   /// The axis is the fraction bar's y.
   /// </summary>
   internal override float Axis(Graphics g, float s) { return top.Measure(g, s * .84f).Height + s * .1f; }
   internal override SizeF Measure(Graphics g, float s) {
    // Numerator and denominator are drawn at 0.84 of the size, and the width is padded by 0.35·s.
    SizeF t = top.Measure(g, s * .84f), b = bottom.Measure(g, s * .84f);
    return new SizeF(Math.Max(t.Width, b.Width) + s * .35f, t.Height + b.Height + s * .25f);
   }
   internal override void Draw(Graphics g, Brush ink, float s, float x, float y) {
    SizeF m = Measure(g, s), t = top.Measure(g, s * .84f), b = bottom.Measure(g, s * .84f);
    top.Draw(g, ink, s * .84f, x + (m.Width - t.Width) / 2, y);
    float line = y + t.Height + s * .1f;
    // ink must be a SolidBrush, or the cast throws; the bar is at least 1 px thick.
    using (Pen pen = new Pen(((SolidBrush)ink).Color, Math.Max(1, s / 24))) g.DrawLine(pen, x, line, x + m.Width, line);
    bottom.Draw(g, ink, s * .84f, x + (m.Width - b.Width) / 2, line + s * .15f);
   }
  }
  sealed class Script : MathNode {
   readonly MathNode body;
   readonly string lower, upper;
   /// <summary>
   /// An empty string means no script on that side.
   /// </summary>
   internal Script(MathNode value, string sub, string sup) { body = value; lower = sub; upper = sup; }
   internal override float Axis(Graphics g, float s) { return body.Axis(g, s) + s * .15f; }
   internal override SizeF Measure(Graphics g, float s) {
    SizeF m = body.Measure(g, s);
    float extra = Math.Max(new Glyph(lower).Measure(g, s * .58f).Width, new Glyph(upper).Measure(g, s * .58f).Width);
    return new SizeF(m.Width + extra, m.Height + s * .28f);
   }
   internal override void Draw(Graphics g, Brush b, float s, float x, float y) {
    SizeF m = body.Measure(g, s);
    // The body is pushed down 0.15·s to make room for a superscript, matching the offset in Axis.
    body.Draw(g, b, s, x, y + s * .15f);
    if (upper.Length > 0) new Glyph(upper).Draw(g, b, s * .58f, x + m.Width, y);
    // The subscript starts at 0.65 of the body height.
    if (lower.Length > 0) new Glyph(lower).Draw(g, b, s * .58f, x + m.Width, y + m.Height * .65f);
   }
  }
  sealed class Limits : MathNode {
   readonly string symbol, lower;
   internal Limits(string value, string sub) { symbol = value; lower = sub; }
   internal override float Axis(Graphics g, float s) { return new Glyph(symbol).Axis(g, s); }
   internal override SizeF Measure(Graphics g, float s) {
    SizeF a = new Glyph(symbol).Measure(g, s), b = new Glyph(lower).Measure(g, s * .5f);
    // The limit is drawn at half size and overlaps the symbol by 0.15 of its own height.
    return new SizeF(Math.Max(a.Width, b.Width), a.Height + b.Height * .85f);
   }
   internal override void Draw(Graphics g, Brush b, float s, float x, float y) {
    SizeF m = Measure(g, s), first = new Glyph(symbol).Measure(g, s), sub = new Glyph(lower).Measure(g, s * .5f);
    new Glyph(symbol).Draw(g, b, s, x + (m.Width - first.Width) / 2, y);
    new Glyph(lower).Draw(g, b, s * .5f, x + (m.Width - sub.Width) / 2, y + first.Height * .9f);
   }
  }
  sealed class Sum : MathNode {
   readonly string low;
   internal Sum(string start) { low = start; }
   /// <summary>
   /// The fixed height is 2.05·s, and the width is at least 1.1·s or the lower limit's width.
   /// </summary>
   internal override SizeF Measure(Graphics g, float s) { return new SizeF(Math.Max(s * 1.1f, new Glyph(low).Measure(g, s * .5f).Width), s * 2.05f); }
   internal override void Draw(Graphics g, Brush b, float s, float x, float y) {
    SizeF m = Measure(g, s);
    // Three centred glyphs with scale and top offset as fractions of s: the upper limit is always
    // N, then the sigma, then the lower limit.
    var parts = new[] { new { Text = "N", Scale = .5f, Y = 0f }, new { Text = "∑", Scale = 1.25f, Y = .4f }, new { Text = low, Scale = .5f, Y = 1.55f } };
    foreach (var item in parts) { Glyph glyph = new Glyph(item.Text); glyph.Draw(g, b, s * item.Scale, x + (m.Width - glyph.Measure(g, s * item.Scale).Width) / 2, y + s * item.Y); }
   }
  }
  sealed class Root : MathNode {
   readonly MathNode body;
   internal Root(MathNode value) { body = value; }
   internal override float Axis(Graphics g, float s) { return body.Axis(g, s) + s * .18f; }
   internal override SizeF Measure(Graphics g, float s) { SizeF m = body.Measure(g, s); return new SizeF(m.Width + s * .85f, m.Height + s * .2f); }
   internal override void Draw(Graphics g, Brush b, float s, float x, float y) {
    SizeF m = Measure(g, s);
    float hook = x + s * .7f;
    // A polyline forms a tick, a down-stroke to 0.91 of the height, a rise to the hook at the top,
    // and an overbar across the full width.
    using (Pen pen = new Pen(((SolidBrush)b).Color, Math.Max(1, s / 22)) { LineJoin = LineJoin.Round }) g.DrawLines(pen, new[] { new PointF(x, y + m.Height * .6f), new PointF(x + s * .15f, y + m.Height * .55f), new PointF(x + s * .35f, y + m.Height * .91f), new PointF(hook, y + 1), new PointF(x + m.Width, y + 1) });
    // The body starts 0.1·s past the hook and 0.18·s down, matching the offset in Axis.
    body.Draw(g, b, s, hook + s * .1f, y + s * .18f);
   }
  }
 }

}
