using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Talnozo.UI;

/// <summary>
/// The add-in's look: theme brushes, control styles and the logo.
/// </summary>
public static class Brand
{
    static ResourceDictionary? controls;

    static ResourceDictionary Load(string name) => new() { Source = new Uri("/Talnozo;component/UI/Themes/" + name, UriKind.Relative) };

    /// <summary>A new dictionary each call, so a window may add its own entries: the theme with the control styles merged.</summary>
    public static ResourceDictionary Resources(bool dark)
    {
        var resources = new ResourceDictionary();
        resources.MergedDictionaries.Add(Load(dark ? "Dark.xaml" : "Light.xaml"));
        resources.MergedDictionaries.Add(Load("Controls.xaml"));
        return resources;
    }

    /// <summary>The control styles alone; their colours come from the theme of the element using them.</summary>
    public static ResourceDictionary Controls => controls ??= Load("Controls.xaml");

    /// <summary>The logo mark in one colour, drawn on a 32-unit square.</summary>
    public static DrawingImage Drawing(Color color)
    {
        var brush = new SolidColorBrush(color);
        var group = new DrawingGroup();
        group.Children.Add(new GeometryDrawing(null, new Pen(brush, 2.5), Geometry.Parse("M6,3 H26 A3,3 0 0 1 29,6 V26 A3,3 0 0 1 26,29 H6 A3,3 0 0 1 3,26 V6 A3,3 0 0 1 6,3 Z")));
        group.Children.Add(new GeometryDrawing(brush, null, Geometry.Parse("M9,9 H23 V13 H18 V24 H14 V13 H9 Z")));
        group.Freeze();
        var image = new DrawingImage(group);
        image.Freeze();
        return image;
    }
}

/// <summary>
/// The logo as an element, for the account entry card.
/// </summary>
public sealed class LogoView : Image
{
    public LogoView()
    {
        Width = Height = 40;
        Source = Brand.Drawing(Color.FromRgb(0x7c, 0x8a, 0x96));
    }
}
