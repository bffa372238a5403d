using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Talnozo.Compatibility;

namespace Talnozo.ColorPicking;

/// <summary>
/// A frozen capture of the whole virtual screen; Bounds are in physical screen pixels.
/// </summary>
internal sealed class ScreenSnapshot
{
    private readonly byte[] pixels;
    internal BitmapSource Image { get; }
    internal Native.Rect Bounds { get; }

    private ScreenSnapshot(BitmapSource image, Native.Rect bounds)
    {
        Image = image;
        Bounds = bounds;
        pixels = new byte[image.PixelWidth * image.PixelHeight * 4];
        image.CopyPixels(pixels, image.PixelWidth * 4, 0);
    }

    internal static ScreenSnapshot Capture()
    {
        var bounds = Native.VirtualScreen();
        var bitmap = Native.CaptureScreen(bounds);
        try
        {
            var image = new FormatConvertedBitmap(Imaging.CreateBitmapSourceFromHBitmap(bitmap, 0, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions()), PixelFormats.Bgr32, null, 0);
            image.Freeze();
            return new ScreenSnapshot(image, bounds);
        }
        finally { Native.DeleteObject(bitmap); }
    }

    /// <summary>The colour at a screen point; points outside the capture take the nearest edge pixel.</summary>
    internal ScreenColor At(int x, int y)
    {
        int column = RuntimeCompat.Clamp(x - Bounds.Left, 0, Image.PixelWidth - 1), row = RuntimeCompat.Clamp(y - Bounds.Top, 0, Image.PixelHeight - 1);
        int at = (row * Image.PixelWidth + column) * 4;
        return new ScreenColor(pixels[at + 2], pixels[at + 1], pixels[at]);
    }
}

/// <summary>
/// Picks a colour from the screen for a field inside the add-in: the picker window covers every
/// screen with a capture taken before it opens.
/// </summary>
internal static class IntegratedScreenPick
{
    /// <summary>Completes with the clicked colour, or null when the pick is cancelled or the window closes.</summary>
    internal static async Task<ScreenColor?> Pick(Window owner, string hint)
    {
        var done = new TaskCompletionSource<ScreenColor?>();
        var picker = new ScreenPickerWindow(ScreenSnapshot.Capture(), hint, color => done.TrySetResult(color)) { Owner = owner };
        bool closed = false;
        picker.Closed += (_, _) => { closed = true; done.TrySetResult(null); };
        picker.Show();
        picker.Activate();
        try { return await done.Task; }
        finally { if (!closed) picker.Close(); }
    }
}
