/*
 * Stand-in for iText's iText.Layout.Element, written for this project because no iText package is
 * served here. The elements only record their content and settings; Document lays them out. Each
 * setter returns its own element so calls can be chained. A Text's unset size, weight and colour
 * come from its Paragraph, and a Paragraph's unset alignment comes from its Cell.
 */
using iText.Kernel.Colors;
using iText.Layout.Borders;
using iText.Layout.Properties;

namespace iText.Layout.Element;

public class Text
{
    internal string Content { get; }
    internal float? FontSize { get; private set; }
    internal bool? Bold { get; private set; }
    internal Color? FontColor { get; private set; }

    /// <summary>
    /// A "\n" inside the text starts a new line.
    /// </summary>
    public Text(string text) => Content = text;

    public Text SetFontSize(float size) { FontSize = size; return this; }
    public Text SetBold() { Bold = true; return this; }
    public Text SetFontColor(Color color) { FontColor = color; return this; }
}

public class Paragraph
{
    internal List<Text> Texts { get; } = new List<Text>();
    internal float FontSize { get; private set; } = 12;
    internal bool Bold { get; private set; }
    internal Color FontColor { get; private set; } = new DeviceRgb(0, 0, 0);
    internal TextAlignment? Alignment { get; private set; }

    public Paragraph() { }
    public Paragraph(string text) => Add(new Text(text));

    public Paragraph Add(Text text) { Texts.Add(text); return this; }
    public Paragraph SetFontSize(float size) { FontSize = size; return this; }
    public Paragraph SetBold() { Bold = true; return this; }
    public Paragraph SetFontColor(Color color) { FontColor = color; return this; }
    public Paragraph SetTextAlignment(TextAlignment alignment) { Alignment = alignment; return this; }
}

public class Cell
{
    internal List<Paragraph> Paragraphs { get; } = new List<Paragraph>();
    /// <summary>
    /// A new cell has a thin black border and 2 points of padding.
    /// </summary>
    internal Border? Border { get; private set; } = new SolidBorder(new DeviceRgb(0, 0, 0), 0.5f);
    internal Color? Background { get; private set; }
    internal float Padding { get; private set; } = 2;
    internal TextAlignment Alignment { get; private set; } = TextAlignment.LEFT;
    internal VerticalAlignment VerticalAlignment { get; private set; } = VerticalAlignment.TOP;

    public Cell Add(Paragraph paragraph) { Paragraphs.Add(paragraph); return this; }
    public Cell SetBorder(Border? border) { Border = border; return this; }
    public Cell SetBackgroundColor(Color color) { Background = color; return this; }
    public Cell SetPadding(float padding) { Padding = padding; return this; }
    public Cell SetTextAlignment(TextAlignment alignment) { Alignment = alignment; return this; }
    public Cell SetVerticalAlignment(VerticalAlignment alignment) { VerticalAlignment = alignment; return this; }
}

/// <summary>
/// Cells fill the rows left to right, one column each. Header cells form the rows drawn above the
/// body, again at the top of every page the table continues on.
/// </summary>
public class Table
{
    internal float[] Percents { get; }
    internal List<Cell> Cells { get; } = new List<Cell>();
    internal List<Cell> HeaderCells { get; } = new List<Cell>();
    internal Border? Border { get; private set; }

    public Table(UnitValue[] columnWidths) => Percents = columnWidths.Select(c => c.Percent).ToArray();

    /// <summary>
    /// Tables here always span the width between the margins, so this only keeps the chained call.
    /// </summary>
    public Table UseAllAvailableWidth() => this;
    public Table SetBorder(Border? border) { Border = border; return this; }
    public Table AddCell(Cell cell) { Cells.Add(cell); return this; }
    public Table AddHeaderCell(Cell cell) { HeaderCells.Add(cell); return this; }
}
