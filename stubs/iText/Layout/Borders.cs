/*
 * Stand-in for iText's iText.Layout.Borders, written for this project because no iText package is
 * served here. NO_BORDER is null, so an element given it draws no border.
 */
using iText.Kernel.Colors;

namespace iText.Layout.Borders;

public abstract class Border
{
    public static readonly Border? NO_BORDER = null;

    internal Color Color { get; }
    internal float Width { get; }

    protected Border(Color color, float width)
    {
        Color = color;
        Width = width;
    }
}

public class SolidBorder : Border
{
    public SolidBorder(Color color, float width) : base(color, width) { }
}
