/*
 * Sorts colors into hue families, then by perceived lightness, descending hue, saturation and
 * finally ordinal hex text, so equal shapes still get a fixed order. Describe derives HSL-style
 * hue and saturation plus relative luminance from linearized sRGB channels, and both Group and
 * Family read it.
 */
namespace Talnozo.ColorPicking;

internal static class ColorFavoriteOrder
{
    internal static IReadOnlyList<ScreenColor> Group(IEnumerable<ScreenColor> colors)
    {
        return colors
            .Select(color => (Color: color, Shape: Describe(color)))
            .OrderBy(item => item.Shape.Family)
            .ThenBy(item => item.Shape.Lightness)
            .ThenByDescending(item => item.Shape.Hue)
            .ThenBy(item => item.Shape.Saturation)
            .ThenBy(item => item.Color.Hex, StringComparer.Ordinal)
            .Select(item => item.Color)
            .ToArray();
    }

    internal static int Family(ScreenColor color)
    {
        return Describe(color).Family;
    }

    private static (int Family, double Hue, double Lightness, double Saturation) Describe(ScreenColor color)
    {
        var red = color.Red / 255d;
        var green = color.Green / 255d;
        var blue = color.Blue / 255d;
        var maximum = Math.Max(red, Math.Max(green, blue));
        var minimum = Math.Min(red, Math.Min(green, blue));
        var delta = maximum - minimum;
        var lightness = 0.2126 * Linear(red) + 0.7152 * Linear(green) + 0.0722 * Linear(blue);
        // A channel spread of at most 4 of 255, such as (100, 102, 103), counts as gray, so it
        // gets family 6, after every hued family, with zero hue and saturation.
        if (delta <= 4 / 255d)
        {
            return (6, 0, lightness, 0);
        }

        var saturation = delta / (1 - Math.Abs(maximum + minimum - 1));
        var hue = 60 * (maximum == red
            ? ((green - blue) / delta) % 6
            : maximum == green ? ((blue - red) / delta) + 2 : ((red - green) / delta) + 4);
        // C# remainder keeps the sign, so (255, 0, 128) gives about -30.1 and becomes 329.9, which
        // falls in family 5.
        if (hue < 0)
        {
            hue += 360;
        }

        var family = hue >= 345d || hue < 75d ? 0
            : hue < 165d ? 1
            : hue < 200d ? 2
            : hue < 265d ? 3
            : hue < 315d ? 4
            : 5;
        return (family, hue, lightness, saturation);

        static double Linear(double channel)
        {
            return channel <= 0.04045 ? channel / 12.92 : Math.Pow((channel + 0.055) / 1.055, 2.4);
        }
    }
}
