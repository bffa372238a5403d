/*
 * Holds an RGB colour, formats it as hex, decimal triple or Win32 COLORREF, and parses decimal
 * triples or hex codes. TryParseValue tries the decimal form first and hands text starting with
 * '#' to TryParse.
 */
using System.Globalization;

namespace Talnozo.ColorPicking;

internal readonly record struct ScreenColor(byte Red, byte Green, byte Blue)
{
    internal string Hex => $"#{Red:X2}{Green:X2}{Blue:X2}";
    internal string Rgb => $"{Red} {Green} {Blue}";
    /// <summary>
    /// Red sits in the low byte: (255, 128, 0) packs to 0x000080FF.
    /// </summary>
    internal uint ColorRef => (uint)Red | ((uint)Green << 8) | ((uint)Blue << 16);

    internal static bool TryParseValue(string text, out ScreenColor color)
    {
        // Null becomes empty; spaces, tabs, commas and semicolons all separate, so "12, 34;56"
        // gives three parts.
        string[] parts = (text ?? "").Trim().Split([' ', '\t', ',', ';'], StringSplitOptions.RemoveEmptyEntries);
        // NumberStyles.None accepts digits only, with no sign, and each value must fit in 0–255.
        if (parts.Length == 3 && byte.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out byte r) && byte.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out byte g) && byte.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out byte b))
        {
            color = new ScreenColor(r, g, b);
            return true;
        }
        // Bare hex without '#' is refused here, though TryParse alone would accept it.
        if ((text ?? "").TrimStart().StartsWith("#", StringComparison.Ordinal)) return TryParse(text, out color);
        color = default;
        return false;
    }

    internal static bool TryParse(string text, out ScreenColor color)
    {
        color = default;
        string value = (text ?? "").Trim();
        if (value.StartsWith("#", StringComparison.Ordinal)) value = value.Substring(1);
        // Short form doubles each digit: "#f0a" becomes "ff00aa", i.e. (255, 0, 170).
        if (value.Length == 3) value = string.Concat(value.Select(c => new string(c, 2)));
        if (value.Length != 6 || !uint.TryParse(value, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out uint packed)) return false;
        color = new ScreenColor((byte)(packed >> 16), (byte)(packed >> 8), (byte)packed);
        return true;
    }
}
