/*
 * Builds a centered card that lists existing collections as check boxes, lets the user create a
 * new collection inline, and on save assigns the given families to every checked collection. A
 * dictionary keyed by collection id links each check box to its collection. The initial fill and
 * the "+" button both go through the local Add helper, so both register in that dictionary. Cancel
 * and a successful save both call the supplied close delegate.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Talnozo.UI;

public sealed class CollectionPicker : Border
{
    public CollectionPicker(BrowserViewModel model, IReadOnlyList<FamilyViewModel> families, Action close)
    {
        PopupMotion.SetEnabled(this, model.AnimationsEnabled);
        CornerRadius = new CornerRadius(20);
        BorderThickness = new Thickness(1);
        Padding = new Thickness(20);
        SetResourceReference(BackgroundProperty, "Surface");
        SetResourceReference(BorderBrushProperty, "Border");
        MaxWidth = 420;
        MaxHeight = 520;
        Margin = new Thickness(15);
        HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        VerticalAlignment = System.Windows.VerticalAlignment.Center;

        var grid = new Grid();
        // Rows from top: title (auto), collection list (star, takes the leftover height up to
        // MaxHeight), quick-add row (auto), buttons (auto).
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition());
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        grid.Children.Add(new TextBlock { Text = model.Text["AddToCollection"], FontSize = 21, FontWeight = FontWeights.Medium, Margin = new Thickness(0, 0, 0, 15) });
        var list = new StackPanel();
        var checkBoxes = new Dictionary<string, CheckBox>();
        // Registers the box under the collection id so the save handler can map checked boxes back
        // to ids.
        CheckBox Add(Core.Collection c)
        {
            var check = new CheckBox { Content = c.Name };
            checkBoxes[c.Id] = check;
            list.Children.Add(check);
            return check;
        }
        foreach (var c in model.Data.Collections) Add(c);
        var scrollViewer = new ScrollViewer { Content = list, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto };
        Grid.SetRow(scrollViewer, 1);
        grid.Children.Add(scrollViewer);

        var name = new System.Windows.Controls.TextBox { MinWidth = 160, ToolTip = model.Text["NewCollection"] };
        var add = new Button { Content = "+", Width = 38, Padding = new Thickness(0), Margin = new Thickness(7, 0, 0, 0), ToolTip = model.Text["NewCollection"] };
        // The button docks right; the text box is added last, so it fills the remaining width
        // because DockPanel fills with its last child by default.
        DockPanel.SetDock(add, System.Windows.Controls.Dock.Right);
        var quickRow = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
        quickRow.Children.Add(add);
        quickRow.Children.Add(name);
        Grid.SetRow(quickRow, 2);
        grid.Children.Add(quickRow);
        add.Click += (_, _) =>
        {
            if (string.IsNullOrWhiteSpace(name.Text)) return;
            model.AddCollection(name.Text);
            // AddCollection returns nothing, so the collection is found again by its trimmed name,
            // compared case-insensitively in the current culture; an already listed collection
            // with that name matches too.
            var created = model.Data.Collections.FirstOrDefault(c => c.Name.Equals(name.Text.Trim(), StringComparison.CurrentCultureIgnoreCase));
            if (created is not null)
            {
                // The ContainsKey check keeps a matching collection that already has a box from
                // getting a second one; it is only checked.
                if (!checkBoxes.ContainsKey(created.Id)) Add(created);
                checkBoxes[created.Id].IsChecked = true;
            }
            // The text is cleared even when no matching collection was found.
            name.Clear();
        };

        var buttons = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 18, 0, 0) };
        var cancel = new Button { Content = model.Text["Cancel"] };
        cancel.Click += (_, _) => close();
        buttons.Children.Add(cancel);
        var save = new Button { Content = model.Text["AddToCollection"], Margin = new Thickness(8, 0, 0, 0), Style = (Style)Brand.Controls["Primary"] };
        save.Click += (_, _) =>
        {
            // IsChecked is a nullable bool; comparing with true leaves out both unchecked and
            // indeterminate boxes.
            var ids = checkBoxes.Where(kv => kv.Value.IsChecked == true).Select(kv => kv.Key).ToList();
            // With nothing checked, save does nothing and the card stays open.
            if (ids.Count == 0) return;
            model.AssignCollections(families, ids);
            close();
        };
        buttons.Children.Add(save);
        Grid.SetRow(buttons, 3);
        grid.Children.Add(buttons);
        Child = grid;
    }
}
