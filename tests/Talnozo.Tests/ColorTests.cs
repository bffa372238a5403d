/*
 * Checks the colour rules that need no WPF: ScreenColor reading typed text, ColorHistory handing
 * back only the last confirmed colour, and ColorFavoriteOrder sorting favourites into hue
 * families.
 */
using Talnozo.ColorPicking;
using Xunit;

namespace Talnozo.Tests;

/// <summary>
/// The WPF-free rules the colour tools rest on: reading a typed colour, taking an accepted colour
/// once, and grouping favourites.
/// </summary>
public sealed class ColorTests
{
    static ScreenColor C(byte r, byte g, byte b) => new(r, g, b);

    [Fact]
    public void TypedColoursParseAsRgbOrHexAndRejectTheRest()
    {
        // Channels may be split by any mix of spaces, commas, semicolons or tabs, with outer
        // blanks trimmed. So 16, 32, 48 gives #102030, and ColorRef puts red in the low byte,
        // giving 0x00302010.
        Assert.True(ScreenColor.TryParseValue(" 16, 32;\t48 ", out var rgb));
        Assert.Equal(C(16, 32, 48), rgb);
        Assert.Equal(("#102030", "16 32 48", 0x00302010u), (rgb.Hex, rgb.Rgb, rgb.ColorRef));
        Assert.True(ScreenColor.TryParseValue("#1a3", out var shortHex));
        Assert.Equal(C(0x11, 0xAA, 0x33), shortHex);
        // TryParse accepts a bare six-digit hex that TryParseValue rejects in the list below.
        Assert.True(ScreenColor.TryParse("C0FFEE", out var hex));
        Assert.Equal(C(0xC0, 0xFF, 0xEE), hex);
        foreach (var text in new[] { "256 0 0", "+1 2 3", "1 2", "C0FFEE", "#11223344", "0x112233", "", null })
            Assert.False(ScreenColor.TryParseValue(text!, out _), text);
    }

    [Fact]
    public void AnAcceptedColourIsHandedBackOnceAndACancelDropsIt()
    {
        var history = new ColorHistory();
        // Only the later confirm is handed back. After Finish, a further confirm yields null.
        history.Confirm(C(1, 2, 3)); history.Confirm(C(4, 5, 6));
        Assert.Equal(C(4, 5, 6), history.Finish());
        history.Confirm(C(7, 8, 9));
        Assert.Null(history.Finish());

        var cancelled = new ColorHistory();
        cancelled.Confirm(C(1, 2, 3)); cancelled.Reject();
        Assert.Null(cancelled.Finish());
    }

    [Fact]
    public void FavouritesGroupByHueFamilyDarkToLightWithGreysLast()
    {
        var grey = C(128, 128, 128); var blue = C(0, 0, 255); var red = C(255, 0, 0); var darkRed = C(128, 0, 0);
        var green = C(0, 255, 0); var rose = C(255, 0, 40);
        // Darker reds come before lighter ones, and greys come last. Rose still counts as family
        // 0, while a near-grey such as 100, 102, 104 lands in family 6.
        Assert.Equal(new[] { darkRed, red, rose, green, blue, grey }, ColorFavoriteOrder.Group([grey, blue, red, rose, darkRed, green]));
        Assert.Equal(0, ColorFavoriteOrder.Family(rose));
        Assert.Equal(6, ColorFavoriteOrder.Family(C(100, 102, 104)));
    }
}
