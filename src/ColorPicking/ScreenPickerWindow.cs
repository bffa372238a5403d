/*
 * Shows a captured screen image in a borderless, topmost window laid over the snapshot's screen
 * bounds, so the user can pick a pixel colour from it. On load and on every mouse move,
 * UpdateSample reads the cursor's screen position and samples the snapshot there. It then shows
 * that colour as a swatch and text, and shows an enlarged crop of nearby pixels in a loupe that
 * follows the cursor. A left click passes the colour under the cursor to the finish callback,
 * while a right click or Escape passes null.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Talnozo.Compatibility;

namespace Talnozo.ColorPicking;

internal sealed class ScreenPickerWindow : Window
{
    private readonly ScreenSnapshot snapshot;
    /// <summary>
    /// Receives the picked colour, or null when the user cancels.
    /// </summary>
    private readonly Action<ScreenColor?> finish;
    private readonly Canvas canvas = new();
    /// <summary>
    /// At 90 units square, each source pixel of the usual 9-pixel crop is drawn as a 10-by-10
    /// block.
    /// </summary>
    private readonly Image enlarged = new() { Width = 90, Height = 90, Stretch = Stretch.Fill };
    private readonly Border swatch = new() { Width = 16, Height = 16, CornerRadius = new CornerRadius(4), Margin = new Thickness(0, 0, 8, 0) };
    private readonly TextBlock value = new() { Foreground = Brushes.White, FontSize = 15, FontFamily = new FontFamily("Consolas"), VerticalAlignment = VerticalAlignment.Center };
    private readonly Border loupe;
    /// <summary>
    /// WindowInteropHelper yields a zero handle until the native window exists, so this is only
    /// meaningful from SourceInitialized onward.
    /// </summary>
    internal nint Handle => new WindowInteropHelper(this).Handle;

    internal ScreenPickerWindow(ScreenSnapshot snapshot, string hint, Action<ScreenColor?> finish)
    {
        this.snapshot = snapshot;
        this.finish = finish;
        Title = "talnozo · eyedropper";
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Topmost = true;
        WindowStartupLocation = WindowStartupLocation.Manual;
        Cursor = System.Windows.Input.Cursors.Cross;
        Background = Brushes.Black;
        var layout = new Grid();
        // The snapshot image fills the window, so once the window matches the snapshot bounds,
        // each image pixel lies over the screen pixel it was captured from.
        layout.Children.Add(new Image { Source = snapshot.Image, Stretch = Stretch.Fill });
        layout.Children.Add(canvas);
        Content = layout;

        var content = new StackPanel();
        var magnifier = new Grid { Width = 90, Height = 90, Margin = new Thickness(0, 0, 0, 10) };
        // Nearest-neighbour scaling keeps each enlarged pixel a solid block instead of blurring it
        // into its neighbours.
        RenderOptions.SetBitmapScalingMode(enlarged, BitmapScalingMode.NearestNeighbor);
        magnifier.Children.Add(enlarged);
        // Frames the centre cell of the magnifier: 90 / 9 = 10, so with a 9-pixel crop this
        // 10-unit square outlines exactly the sampled pixel.
        magnifier.Children.Add(new Border { Width = 10, Height = 10, BorderBrush = Brushes.White, BorderThickness = new Thickness(1), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
        content.Children.Add(magnifier);
        var sample = new StackPanel { Orientation = Orientation.Horizontal };
        sample.Children.Add(swatch);
        sample.Children.Add(value);
        content.Children.Add(sample);
        ToolTip = hint;
        // Hit testing is off so that mouse moves and clicks over the loupe still reach the
        // window's handlers.
        loupe = new Border { Background = new SolidColorBrush(Color.FromRgb(35, 44, 54)), BorderBrush = new SolidColorBrush(Color.FromRgb(103, 114, 134)), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12), Padding = new Thickness(12), Child = content, IsHitTestVisible = false };
        canvas.Children.Add(loupe);
        // Placement waits until the handle exists and uses the snapshot bounds directly as screen
        // coordinates; SWP_NOACTIVATE asks that the window not be activated by the move.
        SourceInitialized += (_, _) => Native.SetWindowPos(Handle, -1, snapshot.Bounds.Left, snapshot.Bounds.Top, snapshot.Bounds.Width, snapshot.Bounds.Height, Native.SWP_NOACTIVATE);
        Loaded += (_, _) => UpdateSample();
        MouseMove += (_, _) => UpdateSample();
        // Samples at GetCursorPos's screen position rather than the event's window-relative point,
        // the same coordinates UpdateSample passes to snapshot.At.
        MouseLeftButtonDown += (_, e) => { e.Handled = true; Native.GetCursorPos(out var point); finish(snapshot.At(point.X, point.Y)); };
        MouseRightButtonDown += (_, e) => { e.Handled = true; finish(null); };
        PreviewKeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Escape) { e.Handled = true; finish(null); } };
    }

    /// <summary>
    /// Refreshes the swatch, text, magnifier and loupe position for the current cursor position.
    /// </summary>
    private void UpdateSample()
    {
        // If the cursor position cannot be read, the previous sample stays on screen.
        if (!Native.GetCursorPos(out var screen)) return;
        // Converts to a pixel index inside the snapshot and clamps it to the image. For example,
        // with Bounds.Left = -1920 and the cursor at -1900, x = 20.
        var x = RuntimeCompat.Clamp(screen.X - snapshot.Bounds.Left, 0, snapshot.Image.PixelWidth - 1);
        var y = RuntimeCompat.Clamp(screen.Y - snapshot.Bounds.Top, 0, snapshot.Image.PixelHeight - 1);
        // The colour lookup takes raw screen coordinates, not the clamped x and y used for the
        // crop.
        var color = snapshot.At(screen.X, screen.Y);
        swatch.Background = new SolidColorBrush(Color.FromRgb(color.Red, color.Green, color.Blue));
        value.Text = color.Rgb;
        // Uses 9 pixels unless the image is narrower or shorter than that, so the crop never
        // exceeds the image.
        var diameter = Math.Min(9, Math.Min(snapshot.Image.PixelWidth, snapshot.Image.PixelHeight));
        // Centres the crop on the cursor pixel but clamps it inside the image. Near an edge the
        // sampled pixel is then off centre: x = 2 gives 2 - 4 = -2, clamped to 0; on a
        // 100-pixel-wide image, x = 99 gives 95, clamped to 91.
        enlarged.Source = new CroppedBitmap(snapshot.Image, new Int32Rect(
            RuntimeCompat.Clamp(x - diameter / 2, 0, snapshot.Image.PixelWidth - diameter),
            RuntimeCompat.Clamp(y - diameter / 2, 0, snapshot.Image.PixelHeight - diameter),
            diameter, diameter));
        // Converts the cursor into window coordinates, the units the canvas and ActualWidth use.
        var cursor = PointFromScreen(new Point(screen.X, screen.Y));
        // The canvas imposes no size, so measuring with infinite space gives the loupe's natural
        // DesiredSize for the edge checks below.
        loupe.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var left = cursor.X + 24;
        var top = cursor.Y + 24;
        // Flips the loupe to the cursor's left or top side when it would overflow the right or
        // bottom edge.
        if (left + loupe.DesiredSize.Width > ActualWidth) left = cursor.X - loupe.DesiredSize.Width - 24;
        if (top + loupe.DesiredSize.Height > ActualHeight) top = cursor.Y - loupe.DesiredSize.Height - 24;
        // Stops a flipped loupe from going past the left or top edge.
        Canvas.SetLeft(loupe, Math.Max(0, left));
        Canvas.SetTop(loupe, Math.Max(0, top));
    }
}
