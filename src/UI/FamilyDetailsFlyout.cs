/*
 * Shows an editor for one family's category, rooms, tags and custom image, and writes changes back
 * only when the flyout closes. The constructor records the starting values and builds the
 * controls. The three image buttons run async tasks under a shared working flag, which also holds
 * off saving and closing. Save, losing focus and any outside close request all go through
 * TrySaveAndClose. That method compares the current values with the recorded ones and passes only
 * the changed fields to Model.ApplyFamilyDetails.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;

namespace Talnozo.UI
{
    public sealed class FamilyDetailsFlyout : AnchoredEditor
    {
        /// <summary>
        /// When true, TrySaveAndClose returns false at once, so nothing is saved and the flyout
        /// stays open by that route; Escape still closes it.
        /// </summary>
        internal bool EntryBlocked { get; set; }
        protected override bool UnfoldFromRight => true;
        private readonly FamilyViewModel family;
        private readonly TextBox category;
        private readonly TextBox rooms;
        private readonly TextBox tags;
        /// <summary>
        /// These are snapshots from construction. Rooms and tags are kept as text joined with ", ",
        /// so typing "a,b" over "a, b" counts as a change.
        /// </summary>
        private readonly string originalCategory;
        private readonly string originalRooms;
        private readonly string originalTags;
        private readonly string originalImage;
        /// <summary>
        /// Holds the path picked in Browse, "" after Reset (no custom image), or the original value
        /// until one of those runs.
        /// </summary>
        private string pendingImage;
        private readonly Image image;
        private readonly TextBlock error;
        /// <summary>
        /// True while an image action runs. It blocks saving, closing with Escape and closing on
        /// deactivation.
        /// </summary>
        private bool working;
        /// <summary>
        /// Set just before Close() so the Closing handler lets that close through instead of
        /// cancelling it.
        /// </summary>
        private bool closing;

        public FamilyDetailsFlyout(BrowserViewModel model, FamilyViewModel family) : base(model, 300, 560)
        {
            this.family = family;
            Title = model.Text["Details"];
            originalCategory = family.Data.Category;
            originalRooms = string.Join(", ", family.Data.EffectiveRooms);
            originalTags = string.Join(", ", family.Data.Tags);
            // Both start equal, so the image counts as changed only after Browse or Reset assigns
            // pendingImage.
            originalImage = pendingImage = family.Data.CustomImage;
            var body = new StackPanel();
            body.Children.Add(new TextBlock { Text = family.Name, FontSize = 17, FontWeight = FontWeights.Medium, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 0, 0, 10) });
            image = new Image { Height = 160, Stretch = System.Windows.Media.Stretch.Uniform };
            body.Children.Add(image);
            var actions = new Grid { Margin = new Thickness(0, 6, 0, 0) };
            for (var i = 0; i < 3; i++) actions.ColumnDefinitions.Add(new ColumnDefinition());
            Action(actions, 0, "Image", "ChangeImage", Browse);
            Action(actions, 1, "Reset", "UseSavedPreview", ResetImage);
            Action(actions, 2, "Refresh", "RefreshPreviews", InspectFamily);
            body.Children.Add(actions);
            error = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed, Margin = new Thickness(0, 4, 0, 0) };
            error.SetResourceReference(TextBlock.ForegroundProperty, "FavoriteRed");
            body.Children.Add(error);
            category = Box(body, model.Text["Category"], originalCategory, model.Text["CustomCategoryHint"]);
            rooms = Box(body, model.Text["Rooms"], originalRooms, model.Text["CommaHint"]);
            tags = Box(body, model.Text["Tags"], originalTags, model.Text["CommaHint"]);
            var save = new Button { Content = model.Text["Save"], HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 14, 0, 0), Style = (Style)FindResource("Primary") };
            save.Click += SaveClicked;
            body.Children.Add(save);
            Frame.Child = new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            // The card's own image is shown first: the custom image if any, else the preview.
            Loaded += async (_, __) =>
            {
                var source = await Model.Thumbnails.Load(new ThumbnailRequest(originalImage, family.Data.PreviewImage, Model.TransparentPreviews, 0, false));
                // If Browse or Reset already replaced the image before this load finished, their
                // result is kept; a closed flyout is left alone.
                if (IsVisible && pendingImage == originalImage) image.Source = source;
            };
            Wire();
        }

        /// <summary>
        /// Returns true if the flyout closes or is already closing. Returns false if entry is
        /// blocked, an action is running, or saving failed. On failure the error line is shown and
        /// the flyout stays open.
        /// </summary>
        public bool TrySaveAndClose()
        {
            if (EntryBlocked) return false;
            if (closing) return true;
            if (working) return false;
            try
            {
                var detailsChanged = category.Text != originalCategory
                    || rooms.Text != originalRooms
                    || tags.Text != originalTags;
                var imageChanged = pendingImage != originalImage;
                if (detailsChanged || imageChanged)
                {
                    // The family may have been removed from the data while the flyout was open.
                    // The throw lands in the catch below and shows DetailsSaveError.
                    if (!Model.Data.Families.Contains(family.Data))
                        throw new InvalidOperationException(Model.Text["MissingFamily"]);
                    // A newly picked file is imported through Store.ImportImage under the family's
                    // Id, and the returned value is what gets saved. After Reset the empty string
                    // passes through unchanged.
                    var visibleImage = imageChanged && pendingImage.Length > 0
                        ? Model.Store.ImportImage(pendingImage, family.Data.Id)
                        : pendingImage;
                    // Null means "unchanged". For example, if only the tags were edited, this
                    // passes null, null, the tags text, null.
                    Model.ApplyFamilyDetails(family,
                        category.Text != originalCategory ? category.Text : null,
                        rooms.Text != originalRooms ? rooms.Text : null,
                        tags.Text != originalTags ? tags.Text : null,
                        imageChanged ? visibleImage : null);
                }
                // Set before Close() so the Closing handler does not cancel and call this method
                // again.
                closing = true;
                Close();
                return true;
            }
            catch (Exception ex)
            {
                error.Visibility = Visibility.Visible;
                error.Text = Model.Text["DetailsSaveError"];
                error.ToolTip = ex.Message;
                Model.Error(ex);
                return false;
            }
        }

        void SaveClicked(object sender, RoutedEventArgs e)
        {
            TrySaveAndClose();
        }

        /// <summary>
        /// Runs after each image action. If focus left during the action, deactivation was skipped
        /// while working was set, so the save and close happen here instead.
        /// </summary>
        void CloseIfInactive()
        {
            if (IsVisible && !IsActive && !closing)
                TrySaveAndClose();
        }

        async Task LoadPreview()
        {
            // Passes an empty custom path so only the stored preview is loaded, ignoring any
            // custom image.
            var source = await Model.Thumbnails.Load(new ThumbnailRequest("", family.Data.PreviewImage, Model.TransparentPreviews, 0, false));
            if (IsVisible) image.Source = source;
        }

        async Task ResetImage()
        {
            // The empty string marks the custom image as removed; it is saved as empty when the
            // flyout closes.
            pendingImage = "";
            await LoadPreview();
        }

        async Task InspectFamily()
        {
            await Model.Inspect(family, true, CancellationToken.None);
            // Redraws only when no custom image is pending, so a chosen or original custom image
            // stays on screen after the refresh.
            if (string.IsNullOrEmpty(pendingImage))
                await LoadPreview();
        }

        async Task Browse()
        {
            var dialog = new OpenFileDialog
            {
                Title = Model.Text["ChangeImage"],
                Filter = "PNG / JPG / BMP|*.png;*.jpg;*.jpeg;*.bmp"
            };
            if (dialog.ShowDialog(this) != true) return;
            // Loading the file also checks it. A null result throws, the Action handler shows
            // ImageError, and pendingImage keeps its old value.
            var source = await Model.Thumbnails.Load(new ThumbnailRequest(dialog.FileName, "", false, 0, false));
            if (source == null)
                throw new InvalidDataException(Model.Text["ImageError"]);
            // If the flyout closed during the load, the chosen file is dropped.
            if (!IsVisible) return;
            image.Source = source;
            pendingImage = dialog.FileName;
        }

        TextBox Box(StackPanel body, string label, string value, string tooltip)
        {
            var caption = new TextBlock { Text = label, FontSize = 12, Margin = new Thickness(0, 6, 0, 4) };
            caption.SetResourceReference(Control.ForegroundProperty, "Muted");
            body.Children.Add(caption);
            var result = new TextBox
            {
                Text = value,
                FontSize = 15,
                Height = 36,
                Padding = new Thickness(10, 4, 10, 4),
                VerticalContentAlignment = VerticalAlignment.Center,
                ToolTip = tooltip
            };
            body.Children.Add(result);
            return result;
        }

        /// <summary>
        /// Escape closes without saving, which discards edits. Deactivation is checked at
        /// Background priority so that IsActive reflects where focus settled. Any close not started
        /// here is cancelled and replayed through TrySaveAndClose, so edits are saved first, or the
        /// flyout stays open if saving fails.
        /// </summary>
        void Wire()
        {
            KeyDown += (_, e) =>
            {
                if (e.Key == Key.Escape && !working)
                {
                    e.Handled = true;
                    closing = true;
                    Close();
                }
            };
            Deactivated += (_, __) =>
            {
                Dispatcher.BeginInvoke(() =>
                {
                    if (IsVisible && !IsActive && !working && !closing)
                        TrySaveAndClose();
                }, DispatcherPriority.Background);
            };
            Closing += (_, e) =>
            {
                if (!closing)
                {
                    e.Cancel = true;
                    Dispatcher.BeginInvoke(() =>
                    {
                        TrySaveAndClose();
                    });
                }
            };
        }

        /// <summary>
        /// Puts one icon button in the given column. Its click runs the action with the other
        /// buttons disabled and turns any exception into the ImageError message.
        /// </summary>
        void Action(Grid actions, int column, string icon, string hint, Func<Task> action)
        {
            var button = IconButton(icon, Model.Text[hint]);
            button.Width = button.Height = 38;
            if (button.Content is NavigationIcon navigationIcon)
                navigationIcon.Width = navigationIcon.Height = 23;
            button.HorizontalAlignment = HorizontalAlignment.Center;
            Grid.SetColumn(button, column);
            actions.Children.Add(button);
            button.Click += async (_, __) =>
            {
                // Ignores clicks while another action is running, because all three buttons share
                // the working flag.
                if (working) return;
                working = true;
                actions.IsEnabled = false;
                try
                {
                    // Clears the previous error so a successful retry leaves no old message on
                    // screen.
                    error.Text = "";
                    error.Visibility = Visibility.Collapsed;
                    await action();
                }
                catch (Exception ex)
                {
                    error.Visibility = Visibility.Visible;
                    error.Text = Model.Text["ImageError"];
                    error.ToolTip = ex.Message;
                    Model.Error(ex);
                }
                finally
                {
                    working = false;
                    actions.IsEnabled = true;
                    // Deferred so a deactivation that was skipped during the action is still
                    // handled once working is false again.
                    Dispatcher.BeginInvoke(CloseIfInactive, DispatcherPriority.Background);
                }
            };
        }
    }
}
