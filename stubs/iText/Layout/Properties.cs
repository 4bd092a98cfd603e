/*
 * Stand-in for iText's iText.Layout.Properties, written for this project because no iText package
 * is served here: column widths as percentages and the text and vertical alignments.
 */
namespace iText.Layout.Properties;

public class UnitValue
{
    internal float Percent { get; }

    private UnitValue(float percent) => Percent = percent;

    /// <summary>
    /// Scales the values so that they add up to 100 percent: { 70, 30 } stays as it is, and
    /// { 1, 1 } becomes { 50, 50 }.
    /// </summary>
    public static UnitValue[] CreatePercentArray(float[] percents)
    {
        float sum = percents.Sum();
        return percents.Select(p => new UnitValue(sum > 0 ? p * 100f / sum : 0)).ToArray();
    }
}

public enum TextAlignment { LEFT, CENTER, RIGHT }

public enum VerticalAlignment { TOP, MIDDLE }
