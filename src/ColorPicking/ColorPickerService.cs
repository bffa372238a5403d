/*
 * Watches on a background-priority timer for Revit's modal Color dialog in this process. When it
 * finds one, it shows a non-activating WPF palette owned by that dialog, which writes chosen
 * colours into the dialog and edits a stored colour library. Update and ObserveMainWindow together
 * decide when the timer runs: only while enabled, not disposed and a main window handle is known.
 * Each tick either ends a session whose dialog has gone, remembering any confirmed colour, or
 * looks for a new dialog and opens the palette. The dialog, acceptance and palette fields form one
 * session and are always cleared together by EndSession.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Talnozo.Compatibility;
using Talnozo.Licensing;
using Talnozo.UI;

namespace Talnozo.ColorPicking;

/// <summary>
/// While enabled, finds Revit's own Color dialog in this process and shows a small palette beside
/// it: recent and favourite colours, a hex field and the eyedropper, applied into the dialog's RGB
/// fields. The colour accepted with OK goes into the recent list.
/// </summary>
internal sealed class ColorPickerService : IDisposable
{
    /// <summary>
    /// Receives every exception caught in a tick, while setting up the acceptance hooks or from the
    /// eyedropper; none of them is rethrown.
    /// </summary>
    private readonly Action<Exception> log;
    /// <summary>
    /// Holds the recent and favourite colours and the swatch size; every palette edit goes through
    /// it and the library it returns is rendered.
    /// </summary>
    private readonly ColorLibraryStore store;
    /// <summary>
    /// The gates are called at the moment of each action, so a change in what is allowed takes
    /// effect without rebuilding the palette.
    /// </summary>
    private readonly Func<bool> premiumEnabled, eyedropperEnabled;
    private readonly Action<Feature> featureDenied;
    /// <summary>
    /// Revit raises no Idling while its modal Color dialog is open, so the dialog is looked for on
    /// a timer, which the dialog's own message loop still dispatches.
    /// </summary>
    private readonly DispatcherTimer timer = new(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(250) };
    /// <summary>
    /// Last values passed to Update; disposed makes Update return at once and keeps
    /// ObserveMainWindow from starting the timer.
    /// </summary>
    private bool enabled, dark, motion, disposed;
    private string language = "en";
    /// <summary>
    /// Zero until ObserveMainWindow reports a handle; Update starts the timer only when this is
    /// nonzero.
    /// </summary>
    private nint mainWindow;
    /// <summary>
    /// The current session: the dialog found, its acceptance hooks (null when creating them threw)
    /// and the palette shown for it.
    /// </summary>
    private NativeColorDialog? dialog;
    private NativeColorAcceptance? acceptance;
    private Window? palette;

    internal ColorPickerService(Action<Exception> log, string dataRoot, Func<bool> premiumEnabled, Func<bool> eyedropperEnabled, Action<Feature> featureDenied)
    {
        this.log = log;
        store = new ColorLibraryStore(dataRoot, log);
        this.premiumEnabled = premiumEnabled;
        this.eyedropperEnabled = eyedropperEnabled;
        this.featureDenied = featureDenied;
        // A new DispatcherTimer is stopped, so nothing polls until Update or ObserveMainWindow
        // calls Start.
        timer.Tick += (_, _) => Watch();
    }

    internal void Update(bool enabled, string language, bool dark, bool motion)
    {
        if (disposed) return;
        this.enabled = enabled; this.language = language; this.dark = dark; this.motion = motion;
        // Disabling stops polling and closes the session, but the colour library itself is left
        // untouched.
        if (!enabled) { timer.Stop(); EndSession(); return; }
        // An open palette is rebuilt for the new language, theme and motion.
        if (palette != null) ShowPalette();
        // Re-enabling resumes polling only once the main window is known; otherwise
        // ObserveMainWindow starts it later.
        if (mainWindow != 0) timer.Start();
    }

    /// <summary>
    /// Runs on every idle tick, so it only compares a handle. The timer starts once Revit's main
    /// window exists.
    /// </summary>
    internal void ObserveMainWindow(nint handle)
    {
        // A repeated handle, including a repeated zero, changes nothing, which keeps the per-tick
        // cost to one comparison.
        if (handle == mainWindow) return;
        mainWindow = handle;
        // A zero handle never starts the timer, and moving to zero does not stop an already
        // running one.
        if (enabled && !disposed && handle != 0) timer.Start();
    }

    private void Watch()
    {
        try
        {
            // With a session open, the tick only checks whether it ended; without acceptance hooks
            // the null-conditional yields null, so IsAlive alone decides.
            if (dialog != null)
            {
                if (dialog.IsAlive && acceptance?.IsClosed != true) return;
                // The confirmed colour is taken before EndSession disposes the hooks; when nothing
                // was confirmed the recent list is unchanged.
                if (acceptance != null && acceptance.TryTakeConfirmed(out ScreenColor accepted)) store.Remember(accepted);
                EndSession();
                return;
            }
            // Null means no matching dialog yet, and the next tick simply tries again.
            dialog = NativeColorDialog.FindForeground((uint)RuntimeCompat.ProcessId);
            if (dialog == null) return;
            // Without the hooks the palette still works; only the accepted colour is not recorded.
            try { acceptance = new NativeColorAcceptance(dialog); }
            catch (Exception e) { log(e); }
            // The palette is shown even when the acceptance hooks could not be created.
            ShowPalette();
        }
        catch (Exception e) { log(e); }
    }

    /// <summary>
    /// Works when nothing is open, since every step tolerates null fields.
    /// </summary>
    private void EndSession()
    {
        acceptance?.Dispose();
        acceptance = null;
        dialog = null;
        ClosePalette();
    }

    private void ClosePalette()
    {
        var open = palette;
        // Clearing the field before Close means the Closed handler, which runs inside Close, finds
        // no match and leaves palette alone.
        palette = null;
        open?.Close();
    }

    private void ShowPalette()
    {
        // Always rebuilds from scratch, which is how Update applies a new language, theme or
        // motion setting to an open palette.
        ClosePalette();
        if (dialog == null) return;
        var window = BuildPalette(dialog);
        // The dialog owns the palette, so Windows also closes it with the dialog.
        window.Closed += (_, _) => { if (palette == window) palette = null; };
        palette = window;
        window.Show();
    }

    /// <summary>
    /// On refusal the feature is reported through featureDenied and the caller skips the action.
    /// </summary>
    private bool Allowed(Func<bool> gate, Feature feature)
    {
        if (gate()) return true;
        featureDenied(feature);
        return false;
    }

    private Window BuildPalette(NativeColorDialog target)
    {
        // All controls and handlers below are local and capture target, so each palette acts only
        // on the dialog it was built for.
        string Text(string key) => Strings.Get(language, key);
        // ShowActivated false lets the palette appear without taking focus from the dialog;
        // SizeToContent lets the height follow the content at a fixed width of 236.
        var window = new Window
        {
            Title = "talnozo · " + Text("ColorTools"), Width = 236, SizeToContent = SizeToContent.Height,
            WindowStyle = WindowStyle.None, AllowsTransparency = true, Background = Brushes.Transparent,
            ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false, ShowActivated = false,
            WindowStartupLocation = WindowStartupLocation.Manual, Resources = PickerResources.Create(dark), FontSize = 13
        };
        window.Resources["PopupMotionEnabled"] = motion;
        window.SetResourceReference(Control.ForegroundProperty, "Text");
        window.SetResourceReference(Control.FontFamilyProperty, "OutfitFont");
        // The owner is a native handle rather than a WPF window and is set before Show, so
        // ownership is in place when the window is created.
        new WindowInteropHelper(window).Owner = target.Handle;

        // Starts with the dialog's current colour in hex, or an empty field when the colour cannot
        // be read.
        var hex = new TextBox { ToolTip = Text("HexColorHint"), VerticalContentAlignment = VerticalAlignment.Center, Text = target.ReadColor(out ScreenColor current) ? current.Hex : "" };
        var pick = AnchoredEditor.IconButton("Eyedropper", Text("PickColor"));
        var apply = AnchoredEditor.IconButton("Check", Text("ApplyColor"));
        var save = AnchoredEditor.IconButton("Heart", Text("SaveColor"));
        var group = new Button { Content = Text("GroupColors"), Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(4, 0, 0, 0) };
        // Hidden at first; it is shown when the dialog refuses a write or the eyedropper throws.
        var status = new TextBlock { Text = Text("PickColorFailed"), TextWrapping = TextWrapping.Wrap, FontSize = 12, Visibility = Visibility.Collapsed, Margin = new Thickness(0, 6, 0, 0) };
        status.SetResourceReference(TextBlock.ForegroundProperty, "FavoriteRed");
        var recent = new WrapPanel { ToolTip = Text("RecentColors") };
        var favorites = new WrapPanel { AllowDrop = true, MinHeight = 24, Background = Brushes.Transparent };
        var size = new ComboBox { ItemsSource = ColorSwatchSizes.All, Width = 70, ToolTip = Text("SwatchSize") };
        // True while Render sets the combo box itself, so SelectionChanged neither saves the size
        // again nor re-renders in a loop.
        bool rendering = false;

        void Apply(ScreenColor color)
        {
            // The hex field is updated first, so it shows the chosen colour even when the dialog
            // refuses it.
            hex.Text = color.Hex;
            // A refused write is left to the user: the message asks to check or type the values.
            status.Visibility = target.TryApply(color) ? Visibility.Collapsed : Visibility.Visible;
        }
        void ApplyHex()
        {
            // Text that does not parse is ignored silently; the gate is only asked after parsing
            // succeeds, so a typo never reports a denied feature.
            if (ScreenColor.TryParse(hex.Text, out ScreenColor color) && Allowed(premiumEnabled, Feature.PremiumColors)) Apply(color);
        }
        void Move(DragEventArgs e, ScreenColor? before)
        {
            // Marking the drop handled keeps a drop on a swatch from also bubbling to the
            // favourites panel, whose handler would move the colour again with no target.
            e.Handled = true;
            // The drag data is the hex string set by DoDragDrop; anything that does not parse as a
            // colour is ignored.
            if (e.Data.GetData(typeof(string)) is string value && ScreenColor.TryParse(value, out ScreenColor color) && Allowed(premiumEnabled, Feature.PremiumColors)) Render(store.MoveFavorite(color, before));
        }
        Button Swatch(ScreenColor color, int side)
        {
            // The coloured square is 4 units smaller than the button; for example, side 24 gives a
            // 24-unit button holding a 20-unit square.
            var button = new Button
            {
                Width = side, Height = side, Padding = new Thickness(0), Margin = new Thickness(2), BorderThickness = new Thickness(0), ToolTip = color.Hex,
                Content = new Border { Background = new SolidColorBrush(Color.FromRgb(color.Red, color.Green, color.Blue)), CornerRadius = new CornerRadius(4), Width = side - 4, Height = side - 4 }
            };
            button.Click += (_, _) => { if (Allowed(premiumEnabled, Feature.PremiumColors)) Apply(color); };
            return button;
        }
        void Render(ColorLibrary library)
        {
            // Guards the programmatic selection so the SelectionChanged handler below ignores it.
            rendering = true;
            size.SelectedItem = library.SwatchSize;
            rendering = false;
            // Both panels are rebuilt from the given library every time; the old swatches and
            // their handlers are discarded with their buttons.
            recent.Children.Clear();
            foreach (var color in library.Recent) recent.Children.Add(Swatch(color, library.SwatchSize));
            favorites.Children.Clear();
            foreach (var color in library.Favorites)
            {
                var button = Swatch(color, library.SwatchSize);
                // Dragging a favourite onto another moves it before that one; the store keeps it
                // within its colour group.
                Point start = default;
                // The press point is recorded in favourites coordinates, the same space the move
                // handler measures in.
                button.PreviewMouseLeftButtonDown += (_, e) => start = e.GetPosition(favorites);
                button.PreviewMouseMove += (_, e) =>
                {
                    var moved = e.GetPosition(favorites) - start;
                    // A drag starts only with the left button held and a move past the system
                    // threshold on either axis; with a horizontal threshold of 4, a 5-unit move
                    // starts it.
                    if (e.LeftButton == MouseButtonState.Pressed && (Math.Abs(moved.X) > SystemParameters.MinimumHorizontalDragDistance || Math.Abs(moved.Y) > SystemParameters.MinimumVerticalDragDistance))
                        DragDrop.DoDragDrop(button, color.Hex, DragDropEffects.Move);
                };
                button.AllowDrop = true;
                button.Drop += (_, e) => Move(e, color);
                // Each favourite gets its own context menu whose removal is gated like the other
                // edits.
                var remove = new MenuItem { Header = Text("RemoveColor") };
                remove.Click += (_, _) => { if (Allowed(premiumEnabled, Feature.PremiumColors)) Render(store.RemoveFavorite(color)); };
                button.ContextMenu = new ContextMenu { Items = { remove } };
                favorites.Children.Add(button);
            }
            // The tooltip switches once the library reports its favourites as auto-sorted.
            group.ToolTip = Text(library.AutoSortFavorites ? "ColorsGrouped" : "GroupColors");
        }

        // Enter is marked handled so the text box does not process it further, and it applies the
        // hex text.
        hex.PreviewKeyDown += (_, e) => { if (e.Key == Key.Enter) { e.Handled = true; ApplyHex(); } };
        apply.Click += (_, _) => ApplyHex();
        pick.Click += async (_, _) =>
        {
            if (!Allowed(eyedropperEnabled, Feature.Eyedropper)) return;
            // The pick is awaited on the UI thread; a null result applies nothing.
            try { if (await IntegratedScreenPick.Pick(window, Text("PickColorHelp")) is { } color) Apply(color); }
            catch (Exception e) { log(e); status.Visibility = Visibility.Visible; }
        };
        save.Click += (_, _) =>
        {
            // Saving reads the dialog's current colour rather than the hex field, so typed but
            // unapplied text is not saved.
            if (!Allowed(premiumEnabled, Feature.PremiumColors) || !target.ReadColor(out ScreenColor color)) return;
            var library = store.Load();
            // ToggleFavorite is called only for a colour not yet among the favourites; otherwise
            // the loaded library is shown unchanged.
            Render(library.Favorites.Contains(color) ? library : store.ToggleFavorite(color));
        };
        group.Click += (_, _) => { if (Allowed(premiumEnabled, Feature.PremiumColors)) Render(store.GroupFavorites()); };
        // A drop on empty panel space passes no target favourite to Move.
        favorites.Drop += (_, e) => Move(e, null);
        // A refused change shows the stored size again.
        size.SelectionChanged += (_, _) => { if (!rendering && size.SelectedItem is int value) Render(Allowed(premiumEnabled, Feature.PremiumColors) ? store.SetSwatchSize(value) : store.Load()); };

        var tools = new DockPanel { Margin = new Thickness(0, 4, 0, 0) };
        DockPanel.SetDock(apply, Dock.Right); DockPanel.SetDock(pick, Dock.Right);
        // A DockPanel stretches its last child, so the right-docked buttons are added first and
        // the hex box fills the remaining width.
        tools.Children.Add(apply); tools.Children.Add(pick); tools.Children.Add(hex);
        var favoriteHeader = new DockPanel { Margin = new Thickness(0, 10, 0, 2) };
        DockPanel.SetDock(group, Dock.Right); DockPanel.SetDock(save, Dock.Right);
        // The same ordering gives the header text whatever width the two buttons leave.
        favoriteHeader.Children.Add(group); favoriteHeader.Children.Add(save);
        favoriteHeader.Children.Add(new TextBlock { Text = Text("FavoriteColors"), VerticalAlignment = VerticalAlignment.Center });
        var arrange = new TextBlock { Text = Text("ArrangeColors"), TextWrapping = TextWrapping.Wrap, FontSize = 11, Margin = new Thickness(0, 2, 0, 0) };
        arrange.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
        var sizeRow = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
        DockPanel.SetDock(size, Dock.Right);
        sizeRow.Children.Add(size);
        sizeRow.Children.Add(new TextBlock { Text = Text("SwatchSize"), VerticalAlignment = VerticalAlignment.Center });
        var content = new StackPanel
        {
            Children =
            {
                new TextBlock { Text = Text("ColorTools"), FontSize = 15, FontWeight = FontWeights.Medium, Margin = new Thickness(0, 0, 0, 8) },
                new TextBlock { Text = Text("HexColor") }, tools, status,
                new TextBlock { Text = Text("RecentColors"), Margin = new Thickness(0, 10, 0, 2) }, recent,
                favoriteHeader, new ScrollViewer { Content = favorites, MaxHeight = 180, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }, arrange,
                sizeRow
            }
        };
        var frame = new Border { CornerRadius = new CornerRadius(14), BorderThickness = new Thickness(1), Padding = new Thickness(12), Child = content };
        frame.SetResourceReference(Border.BackgroundProperty, "Surface");
        frame.SetResourceReference(Border.BorderBrushProperty, "Border");
        PopupMotion.SetEnabled(frame, motion);
        window.Content = frame;
        // Placement waits for Loaded because Place needs ActualWidth and ActualHeight, which are
        // known only after layout.
        window.Loaded += (_, _) => Place(window, target);
        // The stored library is rendered before the window is returned, so it first appears
        // filled.
        Render(store.Load());
        return window;
    }

    /// <summary>
    /// Puts the palette right of the dialog, or left of it when that leaves the work area. Both
    /// are in physical pixels, so WPF's device-independent units are converted first.
    /// </summary>
    private static void Place(Window window, NativeColorDialog target)
    {
        // If the dialog's rectangle cannot be read, the palette stays where WPF put it.
        if (!Native.GetWindowRect(target.Handle, out var bounds)) return;
        // Converts DIPs to pixels; at 150% scaling the 236-wide palette becomes ceil(236 × 1.5) =
        // 354 pixels. Without a presentation source the identity matrix keeps the sizes unchanged.
        var matrix = PresentationSource.FromVisual(window)?.CompositionTarget?.TransformToDevice ?? Matrix.Identity;
        int width = (int)Math.Ceiling(window.ActualWidth * matrix.M11), height = (int)Math.Ceiling(window.ActualHeight * matrix.M22);
        // The work area is taken at the dialog's top-right corner, where the palette is first
        // placed.
        var area = Native.WorkAreaAt(bounds.Right, bounds.Top);
        int x = bounds.Right + 8;
        // For example, with the dialog's right edge at 1800, a width of 354 and the work area
        // ending at 1920, 1808 + 354 passes 1920, so x becomes Left − 362.
        if (x + width > area.Right) x = bounds.Left - width - 8;
        // The top aligns with the dialog and is clamped into the work area; Math.Max keeps the
        // upper bound at or above area.Top, so a palette taller than the area is pinned to its
        // top.
        int y = RuntimeCompat.Clamp(bounds.Top, area.Top, Math.Max(area.Top, area.Bottom - height));
        // NOSIZE makes the zero width and height ignored, and NOACTIVATE keeps focus in the
        // dialog.
        Native.SetWindowPos(new WindowInteropHelper(window).Handle, 0, x, y, 0, 0, Native.SWP_NOSIZE | Native.SWP_NOZORDER | Native.SWP_NOACTIVATE);
    }

    public void Dispose()
    {
        // Repeated calls do nothing; afterwards neither Update nor ObserveMainWindow restarts the
        // timer.
        if (disposed) return;
        disposed = true;
        timer.Stop();
        EndSession();
    }
}
