/*
 * Draws the app's line icons in WPF. NavigationIcon keeps a table of path geometries, each parsed
 * once and frozen. Its static Draw strokes any such geometry from a 24-unit design square, scaled
 * to a target size. RoomIcons lists the preset collection icons, built with the same parser.
 * RoomIconView draws either a custom image file, read once per path and cached, or the preset
 * found by its Kind through NavigationIcon.Draw. Both controls redraw when Kind, CustomIcon or
 * Foreground changes, because those properties are registered with AffectsRender.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Talnozo.UI;

/// <summary>
/// A line icon drawn in the foreground colour; Kind names the shape, and an unknown kind draws
/// nothing.
/// </summary>
public sealed class NavigationIcon : Control
{
    /// <summary>
    /// Static and shared by every icon, so each geometry is built once. Lookups use the default
    /// string comparison, so Kind must match a key exactly, case included.
    /// </summary>
    static readonly Dictionary<string, Geometry> Shapes = new()
    {
        ["Check"] = Shape("M5,12.5 L10,17.5 L19,7"),
        ["Materials"] = Shape("M3,12 A9,9 0 1 1 21,12 A9,9 0 1 1 3,12 Z M3.5,10 C8,14 16,14 20.5,10 M8,4.5 C10,8 10,16 8,19.5"),
        ["Eyedropper"] = Shape("M15,4 A2.5,2.5 0 0 1 20,9 L17.5,11.5 L12.5,6.5 Z M14.5,8.5 L6,17 L5,20 L8,19 L16.5,10.5"),
        ["Heart"] = Shape("M12,20 C5,15 3,11.5 3,8.5 C3,5.5 5.3,3.5 7.8,3.5 C9.6,3.5 11.1,4.5 12,6 C12.9,4.5 14.4,3.5 16.2,3.5 C18.7,3.5 21,5.5 21,8.5 C21,11.5 19,15 12,20 Z"),
        ["Library"] = Shape("M4,4 H8 V20 H4 Z M10,4 H14 V20 H10 Z M16,5 L19.5,4 L21.5,19 L18,20 Z"),
        ["Recent"] = Shape("M3,12 A9,9 0 1 1 21,12 A9,9 0 1 1 3,12 Z M12,7 V12 L15.5,14"),
        ["Collections"] = Shape("M4,4 H10 V10 H4 Z M14,4 H20 V10 H14 Z M4,14 H10 V20 H4 Z M14,14 H20 V20 H14 Z"),
        ["Sources"] = Shape("M4,6 A8,3 0 1 0 20,6 A8,3 0 1 0 4,6 M4,6 V18 A8,3 0 0 0 20,18 V6 M4,12 A8,3 0 0 0 20,12"),
        ["Settings"] = Shape("M7,12 A5,5 0 1 1 17,12 A5,5 0 1 1 7,12 Z M12,2 V5 M12,19 V22 M2,12 H5 M19,12 H22 M4.9,4.9 L7,7 M17,17 L19.1,19.1 M4.9,19.1 L7,17 M17,7 L19.1,4.9"),
        ["Image"] = Shape("M3,5 H21 V19 H3 Z M3,16 L9,10 L14,15 L16.5,12.5 L21,17 M15,8.5 A1.5,1.5 0 1 1 15,8.49"),
        ["Reset"] = Shape("M4,12 A8,8 0 1 0 6.3,6.3 M4,4 V9 H9"),
        ["Refresh"] = Shape("M20,12 A8,8 0 1 1 17.7,6.3 M20,4 V9 H15"),
    };

    public static readonly DependencyProperty KindProperty = DependencyProperty.Register(nameof(Kind), typeof(string), typeof(NavigationIcon), new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.AffectsRender));
    /// <summary>
    /// Changes only the default and the flags of Foreground: the default becomes the system control
    /// text brush, the value still inherits from the parent, and a change triggers a redraw.
    /// </summary>
    static NavigationIcon() => ForegroundProperty.OverrideMetadata(typeof(NavigationIcon), new FrameworkPropertyMetadata(SystemColors.ControlTextBrush, FrameworkPropertyMetadataOptions.Inherits | FrameworkPropertyMetadataOptions.AffectsRender));
    public string Kind { get => (string)GetValue(KindProperty); set => SetValue(KindProperty, value); }

    /// <summary>
    /// Freezing makes the geometry immutable, so one instance can be shared by every control and
    /// thread. This runs inside the static initializers, so a string that Geometry.Parse rejects
    /// makes the type initialization fail.
    /// </summary>
    internal static Geometry Shape(string data)
    {
        var shape = Geometry.Parse(data);
        shape.Freeze();
        return shape;
    }

    /// <summary>Draws a shape from the 24-unit design square, scaled to the given size.</summary>
    internal static void Draw(DrawingContext dc, Geometry shape, Brush brush, double size)
    {
        // The transform scales the pen as well as the shape, so the 1.8 stroke is in design units:
        // at size 48 the factor is 2 and the line is 3.6 units wide.
        dc.PushTransform(new ScaleTransform(size / 24, size / 24));
        dc.DrawGeometry(null, new Pen(brush, 1.8) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round }, shape);
        dc.Pop();
    }

    protected override void OnRender(DrawingContext dc)
    {
        // The ?? keeps a null key away from TryGetValue, which throws on null; an empty or unknown
        // Kind draws nothing. The shape is drawn from the top-left corner at the smaller side, so
        // in a non-square control it is not centred.
        if (Shapes.TryGetValue(Kind ?? "", out var shape)) Draw(dc, shape, Foreground, Math.Min(ActualWidth, ActualHeight));
    }
}

public sealed record RoomIcon(string Key, Geometry Shape);

/// <summary>
/// The preset icons a collection can carry; "Room" is the default.
/// </summary>
public static class RoomIcons
{
    public static IReadOnlyList<RoomIcon> Presets { get; } =
    [
        new("Room", NavigationIcon.Shape("M3,11 L12,3 L21,11 M5,9.5 V21 H19 V9.5 M10,21 V15 H14 V21")),
        new("Living", NavigationIcon.Shape("M4,11 V9 A2,2 0 0 1 6,7 H18 A2,2 0 0 1 20,9 V11 M2,13 A2,2 0 0 1 6,13 V15 H18 V13 A2,2 0 0 1 22,13 V18 H2 Z M4,18 V20 M20,18 V20")),
        new("Kitchen", NavigationIcon.Shape("M4,10 H20 V17 A3,3 0 0 1 17,20 H7 A3,3 0 0 1 4,17 Z M2,10 H4 M20,10 H22 M9,7 V5 M12,7 V4 M15,7 V5")),
        new("Bathroom", NavigationIcon.Shape("M3,12 H21 V15 A4,4 0 0 1 17,19 H7 A4,4 0 0 1 3,15 Z M6,12 V5 A2,2 0 0 1 10,5 M7,19 L6,21 M17,19 L18,21")),
        new("Bedroom", NavigationIcon.Shape("M3,19 V6 M3,14 H21 V19 M3,17 H21 M6,11 H10 V14 M10,11 H19 A2,2 0 0 1 21,13 V14")),
        new("Dining", NavigationIcon.Shape("M7,3 V21 M4,3 V8 A3,3 0 0 0 10,8 V3 M17,21 V3 A3,6 0 0 0 14,9 V13 H17")),
        new("Office", NavigationIcon.Shape("M4,5 H20 V15 H4 Z M12,15 V19 M8,19 H16")),
        new("Outdoor", NavigationIcon.Shape("M12,21 V15 M12,3 L5,15 H19 Z")),
    ];

    /// <summary>
    /// Compares Key exactly. A null or unknown kind gets the first preset, so Presets must keep at
    /// least one entry, and its first entry is the fallback.
    /// </summary>
    internal static RoomIcon Find(string kind) => Presets.FirstOrDefault(p => p.Key == kind) ?? Presets[0];
}

/// <summary>
/// A collection's icon: its custom image when one is set and readable, otherwise its preset drawn
/// in the foreground colour.
/// </summary>
public sealed class RoomIconView : Control
{
    /// <summary>
    /// 5 × 1024 × 1024 = 5,242,880 bytes, compared with the file length before any read.
    /// </summary>
    const long MaxBytes = 5 * 1024 * 1024;
    public static readonly DependencyProperty KindProperty = DependencyProperty.Register(nameof(Kind), typeof(string), typeof(RoomIconView), new FrameworkPropertyMetadata("Room", FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty CustomIconProperty = DependencyProperty.Register(nameof(CustomIcon), typeof(string), typeof(RoomIconView), new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.AffectsRender));
    static RoomIconView() => ForegroundProperty.OverrideMetadata(typeof(RoomIconView), new FrameworkPropertyMetadata(SystemColors.ControlTextBrush, FrameworkPropertyMetadataOptions.Inherits | FrameworkPropertyMetadataOptions.AffectsRender));
    public string Kind { get => (string)GetValue(KindProperty); set => SetValue(KindProperty, value); }
    public string CustomIcon { get => (string)GetValue(CustomIconProperty); set => SetValue(CustomIconProperty, value); }
    /// <summary>
    /// Cache of the last CustomIcon path and its image. Because it starts as the empty string, an
    /// empty path never triggers a load.
    /// </summary>
    string loadedPath = "";
    BitmapSource? loaded;

    protected override void OnRender(DrawingContext dc)
    {
        double size = Math.Min(ActualWidth, ActualHeight);
        var path = CustomIcon ?? "";
        // Loads only when the path changes. A failed load is cached as null as well, so a missing
        // file is not tried again until CustomIcon changes. A null CustomIcon counts as empty.
        if (path != loadedPath) { loadedPath = path; loaded = path.Length > 0 ? LoadImage(path) : null; }
        if (loaded == null) { NavigationIcon.Draw(dc, RoomIcons.Find(Kind).Shape, Foreground, size); return; }
        // The image keeps its proportions, centred in the square.
        double scale = size / Math.Max(loaded.Width, loaded.Height), width = loaded.Width * scale, height = loaded.Height * scale;
        // Example: a 64×48 control gives size 48; a 200×100 image gives scale 0.24, so it is drawn
        // 48×24 at (8, 12).
        dc.DrawImage(loaded, new Rect((ActualWidth - width) / 2, (ActualHeight - height) / 2, width, height));
    }

    /// <summary>Null when the file is missing, larger than 5 MB or not a readable image.</summary>
    public static BitmapSource? LoadImage(string path)
    {
        // Each exception type in the filter yields null, as a missing file does; any other
        // exception still propagates.
        try
        {
            if (!File.Exists(path) || new FileInfo(path).Length > MaxBytes) return null;
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            // OnLoad decodes the whole image now, so the image stays usable after the using
            // disposes the stream; freezing then makes it immutable and usable from other threads.
            var image = BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            image.Freeze();
            return image;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException or ArgumentException or FileFormatException or InvalidOperationException or System.Runtime.InteropServices.ExternalException) { return null; }
    }
}
