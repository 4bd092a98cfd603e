/*
 * Stand-in for iText's iText.Kernel.Pdf, written for this project because no iText package is
 * served here. PdfWriter opens the target file; PdfDocument collects the pages in a PdfPig
 * document builder and, when disposed, writes the finished PDF through the writer and closes it.
 */
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace iText.Kernel.Pdf;

public class PdfWriter : IDisposable
{
    internal FileStream Stream { get; }

    /// <summary>
    /// Creates or truncates the file at once, as the real writer does.
    /// </summary>
    public PdfWriter(string path)
    {
        Stream = new FileStream(path, FileMode.Create, FileAccess.Write);
    }

    public void Dispose() => Stream.Dispose();
}

public class PdfDocument : IDisposable
{
    private readonly PdfWriter _writer;
    private bool _closed;

    internal PdfDocumentBuilder Builder { get; } = new PdfDocumentBuilder();
    /// <summary>
    /// The two Helvetica faces of the PDF standard fonts, which need no font file.
    /// </summary>
    internal PdfDocumentBuilder.AddedFont Regular { get; }
    internal PdfDocumentBuilder.AddedFont Bold { get; }
    internal Geom.PageSize DefaultPageSize { get; private set; } = Geom.PageSize.A4;

    public PdfDocument(PdfWriter writer)
    {
        _writer = writer;
        Regular = Builder.AddStandard14Font(Standard14Font.Helvetica);
        Bold = Builder.AddStandard14Font(Standard14Font.HelveticaBold);
    }

    /// <summary>
    /// Applies to every page added afterwards.
    /// </summary>
    public void SetDefaultPageSize(Geom.PageSize pageSize) => DefaultPageSize = pageSize;

    internal PdfPageBuilder AddPage() => Builder.AddPage(DefaultPageSize.Width, DefaultPageSize.Height);

    /// <summary>
    /// Only the first call writes; the file is complete once it returns.
    /// </summary>
    public void Dispose()
    {
        if (_closed) return;
        _closed = true;
        _writer.Stream.Write(Builder.Build());
        _writer.Dispose();
        Builder.Dispose();
    }
}
