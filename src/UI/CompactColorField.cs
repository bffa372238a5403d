/*
 * A WPF colour field that pairs a text box holding an RGB value with a chip button that opens a
 * popup palette: a saturation/brightness spectrum, a hue slider, an eyedropper, a favourite toggle
 * and swatches for recent and favourite colours. Every palette path writes Input.Text, and its
 * TextChanged handler runs Sync to recolour the chip and derive HSV, then raises Changed. The
 * syncing flag lets spectrum and slider writes skip that derivation, so the HSV fields keep their
 * unrounded values. Palette, slider and spectrum edits are gated on the PremiumColors feature, and
 * Open rebuilds the popup and its controls on each call.
 */
using Talnozo.ColorPicking;
using Talnozo.Compatibility;
using Talnozo.Licensing;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Talnozo.UI;

public sealed class CompactColorField : Grid
{
    /// <summary>
    /// Changed fires after each text change, PaletteClosed when the popup closes, and
    /// OutsideEditorClicked when a mouse press lands outside the owning window while the palette is
    /// open.
    /// </summary>
    public event Action? Changed, PaletteClosed, OutsideEditorClicked;
    public event Action<bool>? PickingChanged;
    /// <summary>
    /// Invoked with this field only after the feature check in Open passes, before any current
    /// popup is closed and the new one is built.
    /// </summary>
    public Action<CompactColorField>? Opening;
    public TextBox Input { get; } = new() { FontSize = 14, VerticalContentAlignment = VerticalAlignment.Center };
    readonly Border chip = new() { Width = 24, Height = 24, CornerRadius = new(6), BorderThickness = new(1) };
    readonly BrowserViewModel model;
    readonly ColorLibraryStore colors;
    Popup? popup;
    /// <summary>
    /// Hue is in degrees within [0, 360), while saturation and brightness are in [0, 1]; for a grey
    /// colour Sync leaves hue as it was.
    /// </summary>
    double hue, saturation, brightness;
    /// <summary>
    /// While true, Sync skips deriving HSV from the text and the slider handler ignores value
    /// changes, so programmatic writes do not feed back.
    /// </summary>
    bool syncing;
    Grid? spectrum;
    Ellipse? marker;
    Slider? hueSlider;
    Button? favorite;
    StackPanel? recent;
    WrapPanel? saved;
    /// <summary>
    /// Cached by Swatches from the stored library and read by Sync to colour the heart button; it
    /// stays empty until a palette has been opened.
    /// </summary>
    HashSet<ScreenColor> favoriteColors = [];
    internal bool Picking { get; private set; }
    public bool HasOpenPalette => popup?.IsOpen ?? false;

    internal CompactColorField(BrowserViewModel model, string hex)
    {
        this.model = model;
        colors = new(model.Store.Root, model.Store.Log);
        ColumnDefinitions.Add(new());
        ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        Margin = new(0, 0, 0, 9);
        // Text that does not parse as hex falls back to black, and the box holds the Rgb form
        // rather than the hex.
        Input.Text = ScreenColor.TryParse(hex, out var c) ? c.Rgb : "0 0 0";
        Input.ToolTip = model.Text["ColorValueHint"];
        Children.Add(Input);
        chip.SetResourceReference(Border.BorderBrushProperty, "Border");
        var button = new Button { Content = chip, Width = 38, Padding = new(5), Margin = new(5, 0, 0, 0), BorderThickness = new(0), ToolTip = model.Text["SelectColor"] };
        SetColumn(button, 1);
        Children.Add(button);
        button.Click += (_, _) => Open(button);
        // Sync runs before Changed, so subscribers see the chip and HSV state already updated for
        // the new text. An edit also brings back the hint that a failed screen pick replaced.
        Input.TextChanged += (_, _) => { Input.ToolTip = model.Text["ColorValueHint"]; Sync(); Changed?.Invoke(); };
        // The TextChanged handler was attached after the initial text was set, so this explicit
        // call colours the chip for the starting value.
        Sync();
        Input.PreviewKeyDown += (_, e) =>
        {
            // Enter closes the palette only when the text parses; with invalid text the key is
            // left unhandled.
            if (e.Key == Key.Enter && ScreenColor.TryParseValue(Input.Text, out var _)) { ClosePalette(); e.Handled = true; }
        };
        Unloaded += (_, _) => ClosePalette();
    }

    public void ClosePalette()
    {
        if (popup != null) popup.IsOpen = false;
    }

    void Sync()
    {
        // Invalid text only turns the border red, so the chip and HSV state keep the last valid
        // colour.
        if (!ScreenColor.TryParseValue(Input.Text, out var color))
        {
            Input.SetResourceReference(Control.BorderBrushProperty, "FavoriteRed");
            return;
        }
        Input.SetResourceReference(Control.BorderBrushProperty, "Border");
        chip.Background = Brush(color);
        favorite?.SetResourceReference(Control.ForegroundProperty,
            favoriteColors.Contains(color) ? "FavoriteRed" : "IconMuted");
        if (!syncing)
        {
            // Standard RGB to HSV: for 255 128 0, max is 1 and delta is 1, so brightness and
            // saturation are 1 and hue is (0.502 - 0) * 60 = 30.1 degrees; the added 360 before
            // the modulo maps negative results such as -60 to 300.
            var r = color.Red / 255.0; var g = color.Green / 255.0; var b = color.Blue / 255.0;
            var max = Math.Max(r, Math.Max(g, b)); var min = Math.Min(r, Math.Min(g, b)); var delta = max - min;
            brightness = max; saturation = max == 0 ? 0 : delta / max;
            if (delta > 0) hue = ((max == r ? (g - b) / delta : max == g ? (b - r) / delta + 2 : (r - g) / delta + 4) * 60 + 360) % 360;
            // The slider is moved while syncing so its ValueChanged handler returns early instead
            // of writing the text again.
            if (hueSlider != null) { syncing = true; hueSlider.Value = hue; syncing = false; }
        }
        Draw();
    }

    static SolidColorBrush Brush(ScreenColor c) => new(
        System.Windows.Media.Color.FromRgb(c.Red, c.Green, c.Blue));

    /// <summary>
    /// Standard HSV to RGB with h in [0, 360): for h 30, s 1, v 1, chroma is 1 and secondary is 1 -
    /// |0.5 - 1| = 0.5, giving 255 128 0 after rounding.
    /// </summary>
    static ScreenColor Hsv(double h, double s, double v)
    {
        var chroma = v * s;
        var secondary = chroma * (1 - Math.Abs(h / 60 % 2 - 1));
        var offset = v - chroma;
        var (r, g, b) = h switch
        {
            < 60 => (chroma, secondary, 0.0),
            < 120 => (secondary, chroma, 0.0),
            < 180 => (0.0, chroma, secondary),
            < 240 => (0.0, secondary, chroma),
            < 300 => (secondary, 0.0, chroma),
            _ => (chroma, 0.0, secondary)
        };
        return new((byte)Math.Round((r + offset) * 255), (byte)Math.Round((g + offset) * 255),
            (byte)Math.Round((b + offset) * 255));
    }

    /// <summary>
    /// admittedPick skips the PremiumColors check when the eyedropper has already passed it; the
    /// first Sync runs inside TextChanged with HSV skipped, and the explicit call afterwards
    /// derives HSV and moves the slider, even when the text did not change.
    /// </summary>
    void Choose(ScreenColor color, bool admittedPick = false)
    {
        if (!admittedPick && !model.RequireFeature(Feature.PremiumColors)) return;
        syncing = true; Input.Text = color.Rgb; syncing = false; Sync();
    }

    void Draw()
    {
        // Spectrum is null until the first Open.
        if (spectrum == null) return;
        // Horizontal white to full-hue gradient gives saturation; the black overlay added in Open
        // darkens it downward for brightness.
        spectrum.Background = new LinearGradientBrush(System.Windows.Media.Colors.White,
            Brush(Hsv(hue, 1, 1)).Color, new(0, 0), new(1, 0));
        if (marker != null)
            marker.Margin = new(saturation * 240 - 5, (1 - brightness) * 112 - 5, 0, 0);
    }

    void SetFromPointer(MouseEventArgs e)
    {
        if (!model.RequireFeature(Feature.PremiumColors)) return;
        if (spectrum == null) return;
        var p = e.GetPosition(spectrum);
        // Pointer position is clamped to the 240 by 112 spectrum, so x 60, y 28 gives saturation
        // 0.25 and brightness 0.75.
        saturation = RuntimeCompat.Clamp(p.X / 240, 0, 1);
        brightness = 1 - RuntimeCompat.Clamp(p.Y / 112, 0, 1);
        syncing = true; Input.Text = Hsv(hue, saturation, brightness).Rgb; syncing = false; Draw();
    }

    void Open(FrameworkElement target)
    {
        if (!model.RequireFeature(Feature.PremiumColors)) return;
        Opening?.Invoke(this);
        ClosePalette();
        // Captured so Escape can restore the text as it was when the palette opened.
        var before = Input.Text;
        var palette = new StackPanel { Width = 240 };
        spectrum = new() { Width = 240, Height = 112, ClipToBounds = true };
        spectrum.Children.Add(new Rectangle
        {
            Fill = new LinearGradientBrush(System.Windows.Media.Colors.Transparent, System.Windows.Media.Colors.Black, new(0, 0), new(0, 1)),
            IsHitTestVisible = false
        });
        marker = new() { Width = 10, Height = 10, Stroke = System.Windows.Media.Brushes.White, StrokeThickness = 2, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, IsHitTestVisible = false };
        spectrum.Children.Add(marker);
        // Capturing the mouse keeps drag updates coming when the pointer leaves the spectrum, and
        // the clamping pins the values to its edges.
        spectrum.MouseLeftButtonDown += (_, e) => { spectrum.CaptureMouse(); SetFromPointer(e); e.Handled = true; };
        spectrum.MouseMove += (_, e) => { if (spectrum.IsMouseCaptured) SetFromPointer(e); };
        spectrum.MouseLeftButtonUp += (_, _) => spectrum.ReleaseMouseCapture();
        palette.Children.Add(spectrum);
        hueSlider = new() { Minimum = 0, Maximum = 359.99, Value = hue, Margin = new(0, 6, 0, 0), ToolTip = model.Text["Hue"] };
        // hue is stored before the licence check, so the value is kept even when the check fails
        // and leaves the text unchanged. As in SetFromPointer, the text is written while syncing,
        // so Sync does not re-derive the hue from rounded bytes and snap the slider mid-drag.
        hueSlider.ValueChanged += (_, _) =>
        {
            if (syncing) return;
            hue = hueSlider.Value;
            if (!model.RequireFeature(Feature.PremiumColors)) return;
            syncing = true; Input.Text = Hsv(hue, saturation, brightness).Rgb; syncing = false; Draw();
        };
        var hueBrush = new LinearGradientBrush { StartPoint = new(0, .5), EndPoint = new(1, .5) };
        // Seven stops at 0, 60, up to 300 degrees, with the last back at 0, so the strip runs from
        // red round to red.
        for (var i = 0; i <= 6; i++) hueBrush.GradientStops.Add(new(Brush(Hsv(i == 6 ? 0 : i * 60, 1, 1)).Color, i / 6.0));
        var hueStack = new Grid();
        hueStack.Children.Add(new Border { Height = 7, CornerRadius = new(3), Background = hueBrush, Margin = new(7, 6, 7, 0) });
        hueStack.Children.Add(hueSlider);
        palette.Children.Add(hueStack);
        var bar = new DockPanel { Margin = new(0, 4, 0, 4) };
        var pick = AnchoredEditor.IconButton("Eyedropper", model.Text["PickColor"]);
        favorite = AnchoredEditor.IconButton("Heart", model.Text["SaveColor"]);
        var ok = AnchoredEditor.IconButton("Check", model.Text["ApplyColor"]);
        DockPanel.SetDock(ok, Dock.Right); bar.Children.Add(ok); bar.Children.Add(pick); bar.Children.Add(favorite);
        palette.Children.Add(bar);
        ok.Click += (_, _) => ClosePalette();
        pick.Click += async (_, _) => await Pick();
        favorite.Click += (_, _) =>
        {
            // Toggling writes to the stored library, then Swatches reloads it to refresh the
            // favourite panel and the heart colour.
            if (model.RequireFeature(Feature.PremiumColors) &&
                ScreenColor.TryParseValue(Input.Text, out var color)) { colors.ToggleFavorite(color); Swatches(); }
        };
        recent = new() { Orientation = Orientation.Horizontal };
        saved = new();
        var recentScroll = new ScrollViewer
        {
            Content = recent, Height = 27, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden, ToolTip = model.Text["RecentColors"]
        };
        recentScroll.PreviewMouseWheel += (_, e) =>
        {
            // Each wheel step scrolls a fixed 48 px sideways, whatever the delta size.
            recentScroll.ScrollToHorizontalOffset(recentScroll.HorizontalOffset - Math.Sign(e.Delta) * 48);
            e.Handled = true;
        };
        palette.Children.Add(recentScroll);
        var separator = new Border { Height = 1, Margin = new(2, 4, 2, 4) };
        separator.SetResourceReference(Border.BackgroundProperty, "Border");
        palette.Children.Add(separator);
        palette.Children.Add(new ScrollViewer
        {
            Content = saved, MaxHeight = 120,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            ToolTip = model.Text["FavoriteColors"]
        });
        var paletteSurface = new Border
        {
            CornerRadius = new(14), BorderThickness = new(1), Padding = new(12), Child = palette
        };
        paletteSurface.SetResourceReference(Border.BackgroundProperty, "Surface");
        paletteSurface.SetResourceReference(Border.BorderBrushProperty, "Border");
        SliderMotion.SetEnabled(paletteSurface, model.AnimationsEnabled);
        PopupMotion.SetEnabled(paletteSurface, model.AnimationsEnabled);
        popup = new()
        {
            Child = paletteSurface,
            PlacementTarget = target, Placement = PlacementMode.Bottom, StaysOpen = false, AllowsTransparency = true,
            VerticalOffset = 4, Resources = Brand.Resources(model.Dark)
        };
        // Fires on a press outside the captured element; the cursor is converted to window
        // coordinates and the field only closes and raises OutsideEditorClicked when the point
        // lies outside the owning window's client area.
        MouseButtonEventHandler outside = (_, _) =>
        {
            var window = Window.GetWindow(this);
            if (window?.IsVisible != true || !Native.GetCursorPos(out var screen)) return;
            var p = window.PointFromScreen(new(screen.X, screen.Y));
            if (p.X >= 0 && p.X < window.ActualWidth && p.Y >= 0 && p.Y < window.ActualHeight) return;
            ClosePalette();
            OutsideEditorClicked?.Invoke();
        };
        // Registered with handledEventsToo set to true on both the surface and the popup, so
        // already handled presses still arrive.
        paletteSurface.AddHandler(Mouse.PreviewMouseDownOutsideCapturedElementEvent, outside, true);
        popup.AddHandler(Mouse.PreviewMouseDownOutsideCapturedElementEvent, outside, true);
        popup.Opened += (_, _) => hueSlider.Focus();
        popup.PreviewKeyDown += (_, e) =>
        {
            // Restoring the text goes through TextChanged, so Sync and Changed run for the old
            // value before the popup closes.
            if (e.Key == Key.Escape) { e.Handled = true; Input.Text = before; ClosePalette(); }
        };
        popup.Closed += (_, _) => PaletteClosed?.Invoke();
        // Drawing and loading swatches wait until the spectrum, marker and panels exist, and the
        // library is reread on every open.
        Draw(); Swatches(); popup.IsOpen = true;
    }

    void Swatches()
    {
        // Both the cache and the panels are replaced on each call, so the heart colour and the
        // swatches always match the last load.
        var library = colors.Load();
        favoriteColors = [.. library.Favorites];
        Panel(recent, library.Recent, model.Text["RecentColors"]);
        Panel(saved, library.Favorites, model.Text["FavoriteColors"]);
        if (favorite != null)
            favorite.SetResourceReference(Control.ForegroundProperty,
                ScreenColor.TryParseValue(Input.Text, out var color) &&
                library.Favorites.Contains(color) ? "FavoriteRed" : "IconMuted");
    }

    async Task Pick()
    {
        // The eyedropper needs both features; the Picking flag blocks a second pick while one is
        // running.
        if (!model.RequireFeature(Feature.Eyedropper) ||
            !model.RequireFeature(Feature.PremiumColors)) return;
        var window = Window.GetWindow(this); if (window == null || Picking) return;
        // The palette is closed before the screen pick starts and is not reopened afterwards.
        Picking = true; PickingChanged?.Invoke(true); ClosePalette();
        try
        {
            var color = await IntegratedScreenPick.Pick(window, model.Text["PickColorHelp"]);
            // A null result leaves the text unchanged; a chosen colour bypasses the repeated
            // feature check.
            if (color is { } selected) Choose(selected, true);
        }
        catch (Exception e) { model.Error(e); Input.ToolTip = e.Message; }
        finally { Picking = false; PickingChanged?.Invoke(false); }
    }

    /// <summary>
    /// Rebuilds the buttons from scratch; recent and saved are null before the first Open, so
    /// nothing happens then. Each swatch click goes through Choose and its feature check.
    /// </summary>
    void Panel(Panel? panel, System.Collections.Generic.IEnumerable<ScreenColor> values, string hint)
    {
        if (panel == null) return;
        panel.Children.Clear();
        panel.ToolTip = hint;
        foreach (var item in values)
        {
            var button = new Button
            {
                Width = 20, Height = 20, Padding = new(0), Margin = new(2),
                ToolTip = item.Rgb,
                Content = new Border { Background = Brush(item), CornerRadius = new(4), Width = 16, Height = 16 },
                BorderThickness = new(0)
            };
            button.Click += (_, _) => Choose(item);
            panel.Children.Add(button);
        }
    }
}
