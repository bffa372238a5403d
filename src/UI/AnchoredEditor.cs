/*
 * Provides borderless, owned popup windows that sit beside a screen rectangle or at a screen
 * point, kept inside the monitor's work area. The base window builds a themed rounded frame,
 * positions itself when its handle exists and again once loaded with real sizes, and can fade,
 * slide and reveal itself. Virtual flags let subclasses choose an opaque surface, the reveal
 * direction and whether to animate. A rename flyout subclass hosts one text box that commits on
 * Enter and closes on Escape or when focus leaves.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Talnozo.UI
{
    public class AnchoredEditor : Window
    {
        protected readonly BrowserViewModel Model;
        protected readonly Border Frame;
        /// <summary>
        /// anchor is in screen device pixels, matching PointToScreen. beside is true for element
        /// anchors, which place the window to one side, and false for point anchors.
        /// </summary>
        Rect anchor;
        bool beside;

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(nint window, int attribute, ref int value, int size);

        /// <summary>
        /// The base constructor and its handlers read these flags, so an override must not depend
        /// on subclass fields set in the subclass constructor.
        /// </summary>
        protected virtual bool UnfoldFromRight => true;
        protected virtual bool OpaqueSurface => false;
        protected virtual bool AnimateAppearance => true;

        protected AnchoredEditor(BrowserViewModel model, double width, double height)
        {
            Model = model;
            Width = width;
            Height = height;
            WindowStyle = WindowStyle.None;
            // Only non-opaque windows use transparency; opaque ones take the Surface brush as
            // their window background.
            AllowsTransparency = !OpaqueSurface;
            Background = Brushes.Transparent;
            ShowInTaskbar = false;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.Manual;
            Resources = Brand.Resources(model.Dark);
            Resources["PopupMotionEnabled"] = model.AnimationsEnabled;
            SetResourceReference(ForegroundProperty, "Text");
            SetResourceReference(FontFamilyProperty, "OutfitFont");
            FontSize = 14;
            // A zero handle leaves the window unowned.
            if (model.WindowHandle != 0)
                new System.Windows.Interop.WindowInteropHelper(this).Owner = model.WindowHandle;
            if (OpaqueSurface) SetResourceReference(BackgroundProperty, "Surface");
            Frame = new Border
            {
                CornerRadius = new CornerRadius(17), BorderThickness = new Thickness(1),
                Padding = new Thickness(14)
            };
            Frame.SetResourceReference(Border.BackgroundProperty, "Surface");
            Frame.SetResourceReference(Border.BorderBrushProperty, "Border");
            Content = Frame;
            // Positioning at SourceInitialized places the window before its first frame; the
            // Loaded handler repeats it once ActualWidth and ActualHeight are known.
            SourceInitialized += (_, __) =>
            {
                Position();
                if (OpaqueSurface)
                {
                    int cornerPreference = 2;
                    // Failures to find the DWM library or entry point are ignored and the window
                    // keeps its default corners.
                    try { DwmSetWindowAttribute(new System.Windows.Interop.WindowInteropHelper(this).Handle, 33, ref cornerPreference, 4); }
                    catch (DllNotFoundException) { }
                    catch (EntryPointNotFoundException) { }
                }
            };
            Loaded += (_, __) =>
            {
                Position();
                if (!AnimateAppearance || !model.AnimationsEnabled) return;
                Frame.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(140)));
                var slide = new TranslateTransform();
                Frame.RenderTransform = slide;
                // The slide starts 18 units away when unfolding from the right, 8 when placed
                // beside an element and 0 at a point.
                slide.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(UnfoldFromRight ? 18 : beside ? 8 : 0, 0, TimeSpan.FromMilliseconds(180)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
                if (UnfoldFromRight)
                {
                    double width = Frame.ActualWidth, height = Frame.ActualHeight;
                    // The clip starts zero-wide at the right edge and grows to the full frame,
                    // revealing right to left. It is cleared afterwards so later size changes are
                    // not cropped.
                    var reveal = new RectangleGeometry(new Rect(width, 0, 0, height));
                    Frame.Clip = reveal;
                    var animation = new RectAnimation(new Rect(width, 0, 0, height), new Rect(0, 0, width, height), TimeSpan.FromMilliseconds(180))
                    { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
                    animation.Completed += (_, _) => Frame.Clip = null;
                    reveal.BeginAnimation(RectangleGeometry.RectProperty, animation);
                }
            };
        }

        public void ShowAnchored(System.Windows.FrameworkElement target) => ShowAnchored(ScreenBounds(target));
        /// <summary>
        /// Converts both corners to screen device pixels, which is the unit Position expects.
        /// </summary>
        public static Rect ScreenBounds(System.Windows.FrameworkElement target)
        {
            var point = target.PointToScreen(new System.Windows.Point());
            var corner = target.PointToScreen(new System.Windows.Point(target.ActualWidth, target.ActualHeight));
            return new Rect(point, corner);
        }
        public void ShowAnchored(Rect bounds)
        {
            anchor = bounds;
            beside = true;
            Show();
        }
        public void ShowAt(System.Windows.Point screenPoint)
        {
            anchor = new Rect(screenPoint, new System.Windows.Size());
            beside = false;
            Show();
        }

        void Position()
        {
            var handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            if (handle == IntPtr.Zero) return;
            // Uses the device transform to turn DIP sizes into pixels and falls back to identity
            // when there is no composition target yet.
            var matrix = System.Windows.PresentationSource.FromVisual(this)?.CompositionTarget?.TransformToDevice ?? System.Windows.Media.Matrix.Identity;
            var area = ColorPicking.Native.WorkAreaAt((int)anchor.Left, (int)anchor.Top);
            // If the monitor lookup returns an empty area, the window is left where it is.
            if (area.Width <= 0 || area.Height <= 0) return;
            // MaxHeight is the work area less 20 pixels, converted to DIPs, and never below 120.
            MaxHeight = Math.Max(120, (area.Height - 20) / matrix.M22);
            int width = (int)Math.Ceiling((ActualWidth > 0 ? ActualWidth : Width) * matrix.M11), height = (int)Math.Ceiling(Math.Min(ActualHeight > 0 ? ActualHeight : Height, MaxHeight) * matrix.M22);
            // Beside mode first tries 10 pixels left of the anchor, flipping to the right side if
            // that leaves the work area. With anchor.Left 500 and width 300, x is 190. If
            // area.Left is 200, x becomes anchor.Right + 10.
            int x = beside ? (int)anchor.Left - width - 10 : (int)anchor.Left;
            if (beside && x < area.Left) x = (int)anchor.Right + 10;
            // The Math.Max bound handles a window wider than the area by pinning it to area.Left.
            x = Compatibility.RuntimeCompat.Clamp(x, area.Left, Math.Max(area.Left, area.Right - width));
            // Aligns the top with the anchor, pulled up so the window's bottom stays inside the
            // area.
            int y = Compatibility.RuntimeCompat.Clamp((int)anchor.Top, area.Top, Math.Max(area.Top, area.Bottom - height));
            // Only moves the window; size, z-order and activation stay unchanged.
            ColorPicking.Native.SetWindowPos(handle, 0, x, y, 0, 0, ColorPicking.Native.SWP_NOSIZE | ColorPicking.Native.SWP_NOZORDER | ColorPicking.Native.SWP_NOACTIVATE);
        }

        /// <summary>
        /// Builds a 30-by-30 borderless button with an 18-pixel icon whose colour follows the
        /// IconMuted theme resource.
        /// </summary>
        internal static Button IconButton(string kind, string tooltip)
        {
            var button = new Button
            {
                Content = new NavigationIcon { Kind = kind, Width = 18, Height = 18 },
                Width = 30, Height = 30, Padding = new Thickness(3), BorderThickness = new Thickness(0), ToolTip = tooltip
            };
            button.SetResourceReference(ForegroundProperty, "IconMuted");
            return button;
        }
    }

    public sealed class RenameFlyout : AnchoredEditor
    {
        /// <summary>
        /// The frame's padding, border and background are stripped so the text box fills the
        /// 230-by-46 window.
        /// </summary>
        public RenameFlyout(BrowserViewModel model, FamilyViewModel family) : base(model, 230, 46)
        {
            Title = model.Text["Rename"];
            Frame.Padding = new Thickness();
            Frame.BorderThickness = new Thickness();
            Frame.Background = Brushes.Transparent;
            var input = new TextBox
            {
                Text = family.Name, FontSize = 15, Padding = new Thickness(12, 7, 12, 7),
                VerticalContentAlignment = VerticalAlignment.Center, ToolTip = model.Text["Rename"]
            };
            Frame.Child = input;
            // A blank name refocuses the box and keeps the flyout open. A rename that throws shows
            // its message as the tooltip with a red border, so the user can correct it in place.
            void Commit()
            {
                if (string.IsNullOrWhiteSpace(input.Text)) { input.Focus(); return; }
                try
                {
                    model.Rename(family, input.Text);
                    Close();
                }
                catch (Exception ex)
                {
                    input.ToolTip = ex.Message;
                    input.SetResourceReference(BorderBrushProperty, "FavoriteRed");
                }
            }
            PreviewKeyDown += (_, e) =>
            {
                if (e.Key == System.Windows.Input.Key.Enter) { e.Handled = true; Commit(); }
                else if (e.Key == System.Windows.Input.Key.Escape) { e.Handled = true; Close(); }
            };
            // Clicking elsewhere closes without committing; the IsVisible check skips a window
            // that is no longer visible.
            Deactivated += (_, _) => { if (IsVisible) Close(); };
            // Selecting all lets typing replace the current name at once.
            Loaded += (_, _) => { input.Focus(); input.SelectAll(); };
        }
    }

}
