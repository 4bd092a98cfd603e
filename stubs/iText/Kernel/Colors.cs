/*
 * Stand-in for iText's iText.Kernel.Colors, written for this project because no iText package is
 * served here: RGB colours as 0–255 components, the form PdfPig draws with.
 */
namespace iText.Kernel.Colors;

public class Color
{
    internal byte R { get; }
    internal byte G { get; }
    internal byte B { get; }

    protected Color(int r, int g, int b)
    {
        R = (byte)r;
        G = (byte)g;
        B = (byte)b;
    }
}

public class DeviceRgb : Color
{
    public DeviceRgb(int r, int g, int b) : base(r, g, b) { }
}

public static class ColorConstants
{
    public static readonly Color WHITE = new DeviceRgb(255, 255, 255);
}
