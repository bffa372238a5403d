namespace Talnozo.ColorPicking;

/// <summary>
/// The swatch sizes, in pixels, the colour palette offers; 30 is the default.
/// </summary>
internal static class ColorSwatchSizes
{
    internal const int Default = 30;
    internal static readonly int[] All = [24, 30, 36];

    /// <summary>A size that is not one of the offered sizes becomes the default.</summary>
    internal static int Normalize(int size) => All.Contains(size) ? size : Default;
}
