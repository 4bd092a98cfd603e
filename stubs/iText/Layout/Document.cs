/*
 * Stand-in for iText's iText.Layout.Document, written for this project because no iText package is
 * served here. It places what is added from the top of the page down, inside the margins: a
 * paragraph line by line, a table row by row at the height its tallest cell needs. When the next
 * line or row no longer fits above the bottom margin it starts a new page, where a table first
 * repeats its header rows. Text wraps at spaces (inside a word only when the word alone is too
 * wide) and is drawn in Helvetica through PdfPig; a character the font lacks is drawn as '?'.
 */
using System.Text.RegularExpressions;
using iText.Kernel.Colors;
using iText.Kernel.Pdf;
using iText.Layout.Borders;
using iText.Layout.Element;
using iText.Layout.Properties;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Writer;

namespace iText.Layout;

public class Document : IDisposable
{
    /// <summary>
    /// A line is 1.2 times its largest font size high; an empty line takes its paragraph's size.
    /// </summary>
    private const float Leading = 1.2f;

    private readonly PdfDocument _pdf;
    private float _top = 36, _right = 36, _bottom = 36, _left = 36;
    private PdfPageBuilder? _page;
    /// <summary>
    /// The top of the free space on the current page, in PDF points from the page's foot.
    /// </summary>
    private float _y;
    private readonly Dictionary<(char, bool), bool> _hasGlyph = new Dictionary<(char, bool), bool>();

    private record Piece(string Text, float Size, bool Bold, Color Color, float Width);

    private class Line
    {
        public List<Piece> Pieces { get; } = new List<Piece>();
        public TextAlignment Alignment { get; init; }
        public float BaseSize { get; init; }
        public float Width => Pieces.Sum(p => p.Width);
        public float Height => (Pieces.Count > 0 ? Pieces.Max(p => p.Size) : BaseSize) * Leading;
    }

    public Document(PdfDocument pdfDoc) => _pdf = pdfDoc;

    private float PageWidth => _pdf.DefaultPageSize.Width;
    private float PageHeight => _pdf.DefaultPageSize.Height;
    private float ContentWidth => PageWidth - _left - _right;

    public Document SetMargins(float top, float right, float bottom, float left)
    {
        (_top, _right, _bottom, _left) = (top, right, bottom, left);
        return this;
    }

    public Document Add(Paragraph paragraph)
    {
        EnsurePage();
        foreach (var line in BreakLines(paragraph, TextAlignment.LEFT, ContentWidth))
        {
            if (_y - line.Height < _bottom && _y < PageHeight - _top) NewPage();
            DrawLine(line, _left, ContentWidth, _y);
            _y -= line.Height;
        }
        return this;
    }

    public Document Add(Table table)
    {
        EnsurePage();
        var columns = table.Percents.Select(p => p / 100f * ContentWidth).ToArray();
        var header = table.HeaderCells.Chunk(columns.Length).ToList();
        var body = table.Cells.Chunk(columns.Length).ToList();
        float headerHeight = header.Sum(row => RowHeight(row, columns));

        float chunkTop = _y;
        bool headerDrawn = false;
        foreach (var row in body)
        {
            float height = RowHeight(row, columns);
            // A page that already holds something gives way to a new one; an empty page takes the
            // row even when it is taller than the page.
            if (_y - (headerDrawn ? 0 : headerHeight) - height < _bottom && _y < PageHeight - _top)
            {
                if (headerDrawn) StrokeOutline(table.Border, chunkTop);
                NewPage();
                chunkTop = _y;
                headerDrawn = false;
            }
            if (!headerDrawn)
            {
                foreach (var headerRow in header) DrawRow(headerRow, columns);
                headerDrawn = true;
            }
            DrawRow(row, columns);
        }
        if (!headerDrawn) foreach (var headerRow in header) DrawRow(headerRow, columns);
        StrokeOutline(table.Border, chunkTop);
        return this;
    }

    /// <summary>
    /// Closing the layout document closes the PDF document, which writes the file.
    /// </summary>
    public void Dispose() => _pdf.Dispose();

    private void EnsurePage()
    {
        if (_page == null) NewPage();
    }

    private void NewPage()
    {
        _page = _pdf.AddPage();
        _y = PageHeight - _top;
    }

    private float RowHeight(Cell[] row, float[] columns) =>
        row.Select((cell, i) => ContentHeight(cell, columns[i]) + 2 * cell.Padding).DefaultIfEmpty(0).Max();

    private float ContentHeight(Cell cell, float columnWidth) =>
        cell.Paragraphs.SelectMany(p => BreakLines(p, cell.Alignment, columnWidth - 2 * cell.Padding)).Sum(l => l.Height);

    private void DrawRow(Cell[] row, float[] columns)
    {
        float height = RowHeight(row, columns);
        float x = _left;
        for (int i = 0; i < row.Length; i++)
        {
            var cell = row[i];
            float width = columns[i];
            if (cell.Background != null)
            {
                _page!.SetTextAndFillColor(cell.Background.R, cell.Background.G, cell.Background.B);
                _page.SetStrokeColor(cell.Background.R, cell.Background.G, cell.Background.B);
                _page.DrawRectangle(new PdfPoint(x, _y - height), width, height, 0, true);
            }

            float inner = width - 2 * cell.Padding;
            var lines = cell.Paragraphs.SelectMany(p => BreakLines(p, cell.Alignment, inner)).ToList();
            float free = height - 2 * cell.Padding - lines.Sum(l => l.Height);
            float lineTop = _y - cell.Padding - (cell.VerticalAlignment == VerticalAlignment.MIDDLE ? free / 2 : 0);
            foreach (var line in lines)
            {
                DrawLine(line, x + cell.Padding, inner, lineTop);
                lineTop -= line.Height;
            }

            StrokeRectangle(cell.Border, x, _y - height, width, height);
            x += width;
        }
        _y -= height;
    }

    private void StrokeOutline(Border? border, float chunkTop) =>
        StrokeRectangle(border, _left, _y, ContentWidth, chunkTop - _y);

    private void StrokeRectangle(Border? border, float x, float y, float width, float height)
    {
        if (border == null) return;
        _page!.SetStrokeColor(border.Color.R, border.Color.G, border.Color.B);
        _page.DrawRectangle(new PdfPoint(x, y), width, height, border.Width, false);
    }

    private void DrawLine(Line line, float x, float width, float top)
    {
        x += line.Alignment switch
        {
            TextAlignment.CENTER => (width - line.Width) / 2,
            TextAlignment.RIGHT => width - line.Width,
            _ => 0
        };
        float baseline = top - line.Height + line.Height / Leading * 0.25f;
        foreach (var piece in line.Pieces)
        {
            _page!.SetTextAndFillColor(piece.Color.R, piece.Color.G, piece.Color.B);
            _page.AddText(piece.Text, piece.Size, new PdfPoint(x, baseline), Font(piece.Bold));
            x += piece.Width;
        }
    }

    /// <summary>
    /// Splits the paragraph into lines no wider than width. Each word and each run of spaces is
    /// one piece; a line never starts or ends with spaces.
    /// </summary>
    private List<Line> BreakLines(Paragraph paragraph, TextAlignment inherited, float width)
    {
        var alignment = paragraph.Alignment ?? inherited;
        var lines = new List<Line> { new Line { Alignment = alignment, BaseSize = paragraph.FontSize } };
        foreach (var text in paragraph.Texts)
        {
            float size = text.FontSize ?? paragraph.FontSize;
            bool bold = text.Bold ?? paragraph.Bold;
            var color = text.FontColor ?? paragraph.FontColor;
            var segments = text.Content.Replace("\r", "").Split('\n');
            for (int s = 0; s < segments.Length; s++)
            {
                if (s > 0) lines.Add(new Line { Alignment = alignment, BaseSize = size });
                foreach (var token in Regex.Split(Printable(segments[s], bold), @"( +)"))
                {
                    if (token.Length == 0) continue;
                    var line = lines[^1];
                    if (token[0] == ' ')
                    {
                        if (line.Pieces.Count > 0) line.Pieces.Add(new Piece(token, size, bold, color, Measure(token, size, bold)));
                        continue;
                    }

                    string rest = token;
                    while (line.Width + Measure(rest, size, bold) > width)
                    {
                        if (line.Pieces.Count > 0)
                        {
                            if (line.Pieces[^1].Text[0] == ' ') line.Pieces.RemoveAt(line.Pieces.Count - 1);
                            line = new Line { Alignment = alignment, BaseSize = size };
                            lines.Add(line);
                            continue;
                        }
                        // The word alone is too wide: as many characters as fit, at least one.
                        int n = rest.Length - 1;
                        while (n > 1 && Measure(rest[..n], size, bold) > width) n--;
                        if (n < 1 || n >= rest.Length) break;
                        line.Pieces.Add(new Piece(rest[..n], size, bold, color, Measure(rest[..n], size, bold)));
                        rest = rest[n..];
                        line = new Line { Alignment = alignment, BaseSize = size };
                        lines.Add(line);
                    }
                    line.Pieces.Add(new Piece(rest, size, bold, color, Measure(rest, size, bold)));
                }
            }
        }
        foreach (var line in lines)
        {
            if (line.Pieces.Count > 0 && line.Pieces[^1].Text[0] == ' ') line.Pieces.RemoveAt(line.Pieces.Count - 1);
        }
        return lines;
    }

    private PdfDocumentBuilder.AddedFont Font(bool bold) => bold ? _pdf.Bold : _pdf.Regular;

    private float Measure(string text, float size, bool bold)
    {
        if (text.Length == 0) return 0;
        var letters = _page!.MeasureText(text, size, new PdfPoint(0, 0), Font(bold));
        return letters.Count == 0 ? 0 : (float)letters[^1].EndBaseLine.X;
    }

    /// <summary>
    /// Replaces each character that the Helvetica face has no glyph for, such as Ethiopic script,
    /// with '?', so that such text never stops the export.
    /// </summary>
    private string Printable(string text, bool bold) => new string(text.Select(c =>
    {
        if (!_hasGlyph.TryGetValue((c, bold), out bool known))
        {
            try { _page!.MeasureText(c.ToString(), 10, new PdfPoint(0, 0), Font(bold)); known = true; }
            catch (InvalidOperationException) { known = false; }
            _hasGlyph[(c, bold)] = known;
        }
        return known ? c : '?';
    }).ToArray());
}
