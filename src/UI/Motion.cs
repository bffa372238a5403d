using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Talnozo.UI;

/// <summary>
/// When enabled on an element, it fades in and rises 6 px into place each time it is loaded, as a
/// pop-up, card or tooltip appears.
/// </summary>
public static class PopupMotion
{
    public static readonly DependencyProperty EnabledProperty = DependencyProperty.RegisterAttached("Enabled", typeof(bool), typeof(PopupMotion), new PropertyMetadata(false, EnabledChanged));
    public static bool GetEnabled(DependencyObject element) => (bool)element.GetValue(EnabledProperty);
    public static void SetEnabled(DependencyObject element, bool value) => element.SetValue(EnabledProperty, value);

    static void EnabledChanged(DependencyObject element, DependencyPropertyChangedEventArgs e)
    {
        if (element is not FrameworkElement target) return;
        target.Loaded -= Appear;
        if ((bool)e.NewValue) target.Loaded += Appear;
    }

    static void Appear(object sender, RoutedEventArgs e)
    {
        var target = (FrameworkElement)sender;
        var rise = new TranslateTransform();
        target.RenderTransform = rise;
        target.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(140)));
        rise.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(6, 0, TimeSpan.FromMilliseconds(180)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
    }
}

/// <summary>
/// Inherited by the sliders inside an element: when enabled, a click on a horizontal slider's
/// track glides the thumb to the clicked point instead of stepping by a page.
/// </summary>
public static class SliderMotion
{
    public static readonly DependencyProperty EnabledProperty = DependencyProperty.RegisterAttached("Enabled", typeof(bool), typeof(SliderMotion), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));
    static SliderMotion() => EventManager.RegisterClassHandler(typeof(Slider), UIElement.PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(TrackClicked));
    public static bool GetEnabled(DependencyObject element) => (bool)element.GetValue(EnabledProperty);
    public static void SetEnabled(DependencyObject element, bool value) => element.SetValue(EnabledProperty, value);

    static void TrackClicked(object sender, MouseButtonEventArgs e)
    {
        var slider = (Slider)sender;
        if (!GetEnabled(slider) || slider.Orientation != Orientation.Horizontal || slider.Template?.FindName("PART_Track", slider) is not Track track || track.Thumb?.IsMouseOver != false) return;
        var target = track.ValueFromPoint(e.GetPosition(track));
        var from = slider.Value;
        // The value is set first, so the slider holds it once the glide is removed at its end.
        slider.Value = target;
        slider.BeginAnimation(RangeBase.ValueProperty, new DoubleAnimation(from, slider.Value, TimeSpan.FromMilliseconds(160)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }, FillBehavior = FillBehavior.Stop });
        e.Handled = true;
    }
}
