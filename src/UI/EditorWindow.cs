/*
 * Builds themed editor windows: a scrollable column of labelled text boxes above a right-aligned
 * button row that stays in view. Callers add fields with Field, then call Finish with a save
 * callback that decides whether the window closes. ForBatch builds one such window for tagging
 * several families at once, with a filterable multi-select list. Colours and fonts are bound by
 * resource key, so elements follow the dictionary that Brand.Resources returns for the model's
 * Dark setting.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Talnozo.Core;

namespace Talnozo.UI;

public sealed class EditorWindow : Window {
    readonly BrowserViewModel model;
    /// <summary>
    /// When true, Cancel and a successful Save call Close. When false, Save sets DialogResult,
    /// which WPF accepts only on a window shown with ShowDialog.
    /// </summary>
    public bool Modeless { get; set; }
    readonly StackPanel body = new() { Margin = new Thickness(20) }, actions = new() {
        Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(15)
    };
    public EditorWindow(BrowserViewModel model, string title, double width = 480, double height = 700) {
        this.model = model;
        Title = "talnozo / " + title; Width = width; Height = height; MinWidth = 360; MinHeight = 240;
        WindowStartupLocation = WindowStartupLocation.CenterOwner; ShowInTaskbar = false;
        Resources = Brand.Resources(model.Dark);
        Resources["PopupMotionEnabled"] = model.AnimationsEnabled;
        SetResourceReference(BackgroundProperty, "Bg");
        SetResourceReference(ForegroundProperty, "Text");
        SetResourceReference(FontFamilyProperty, "OutfitFont");
        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition());
        // The first row takes the remaining height and the second sizes to the buttons, so only
        // the body scrolls.
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.Children.Add(new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Grid.SetRow(actions, 1); root.Children.Add(actions); Content = root;
        body.Children.Add(new TextBlock {
            Text = title, FontSize = 22, FontWeight = FontWeights.Medium, Margin = new Thickness(0, 0, 0, 16)
        });
    }
    /// <summary>
    /// Fields stack in call order; the caller keeps the returned box and reads its Text inside the
    /// save callback.
    /// </summary>
    public TextBox Field(string label, string text) { body.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 11, 0, 5) }); var box = new TextBox { Text = text }; body.Children.Add(box); return box; }
    public void Finish(Func<bool> save) {
        var cancel = new Button { Content = model.Text["Cancel"], Margin = new Thickness(0, 0, 8, 0), IsCancel = true };
        var ok = new Button { Content = model.Text["Save"], IsDefault = true, Style = (Style)FindResource("Primary") };
        // In a modal window IsCancel already closes it, so this handler only acts when modeless.
        cancel.Click += (_, _) => { if (Modeless) Close(); };
        // A false result from save, or an exception, leaves the window open; the exception is
        // passed to model.Error and its message is shown.
        ok.Click += (_, _) => {
            try {
                if (save()) {
                    if (Modeless) Close(); else DialogResult = true;
                }
            } catch (Exception ex) { model.Error(ex); MessageBox.Show(this, ex.Message, "talnozo", MessageBoxButton.OK, MessageBoxImage.Information); }
        };
        actions.Children.Add(cancel); actions.Children.Add(ok);
    }
    void Note(string text) {
        var note = new TextBlock {
            Text = text, TextWrapping = TextWrapping.Wrap, FontSize = 13,
            Margin = new Thickness(0, 8, 0, 2)
        };
        // A resource reference rather than a fixed brush, so the note uses whatever Muted brush
        // the window's resources hold.
        note.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
        body.Children.Add(note);
    }

    public static EditorWindow ForBatch(BrowserViewModel model) {
        var w = new EditorWindow(model, model.Text["Batch"], 550, 720);
        var search = w.Field(model.Text["Search"], ""); search.ToolTip = model.Text["BatchHint"];
        // Families marked Missing are left out. This sorted list is the base for both the filter
        // and the order of the final selection.
        var all = model.Data.Families.Where(f => !f.Missing).OrderBy(f => f.DisplayName).ToList();
        var list = new ListBox { ItemsSource = all, DisplayMemberPath = nameof(Family.DisplayName),
            SelectionMode = SelectionMode.Multiple, Height = 230, Margin = new Thickness(0, 9, 0, 0) };
        w.body.Children.Add(list);
        // Replacing ItemsSource on each keystroke resets the ListBox selection, so the picks are
        // kept apart and selected again in the filtered list; families picked before a search
        // change stay in the batch.
        var picked = new HashSet<Family>(); var refilling = false;
        list.SelectionChanged += (_, e) => {
            // UnselectAll and re-adding items during a refill raise this event too; without the
            // guard, UnselectAll would empty picked.
            if (refilling) return;
            foreach (Family f in e.RemovedItems) picked.Remove(f);
            foreach (Family f in e.AddedItems) picked.Add(f);
        };
        search.TextChanged += (_, _) => {
            refilling = true;
            list.ItemsSource = all.Where(f => Search.Matches(f, search.Text, null)).ToList();
            list.UnselectAll();
            foreach (var f in list.Items.Cast<Family>().Where(picked.Contains)) list.SelectedItems.Add(f);
            refilling = false;
        };
        var category = w.Field(model.Text["Category"], "");
        var rooms = w.Field(model.Text["Rooms"], "");
        var tags = w.Field(model.Text["Tags"], "");
        w.Finish(() => {
            // Walking all rather than picked gives name order: picks made as B then A reach
            // BatchTag as A, B.
            var selected = all.Where(picked.Contains).ToList();
            if (selected.Count == 0) { MessageBox.Show(w, model.Text["SelectFamily"], "talnozo"); return false; }
            model.BatchTag(selected.Select(f => new FamilyViewModel(f, model)), category.Text, rooms.Text, tags.Text);
            return true;
        });
        return w;
    }
}
