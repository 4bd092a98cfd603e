/*
 * Stand-in for iText's iText.Kernel.Geom, written for this project because no iText package is
 * served here: a page size in points, with A4 and its landscape turn.
 */
namespace iText.Kernel.Geom;

public class PageSize
{
    /// <summary>
    /// 210 × 297 mm in points (1/72 inch), portrait.
    /// </summary>
    public static readonly PageSize A4 = new PageSize(595, 842);

    internal float Width { get; }
    internal float Height { get; }

    private PageSize(float width, float height)
    {
        Width = width;
        Height = height;
    }

    /// <summary>
    /// Swaps width and height, so A4.Rotate() is A4 landscape.
    /// </summary>
    public PageSize Rotate() => new PageSize(Height, Width);
}
