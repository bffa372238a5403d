using System.Windows;
using System.Windows.Controls;

namespace Talnozo.UI;

/// <summary>
/// The browser content behind the account entry card. Editors opened from it are tracked, so while
/// the card blocks the browser they are blocked too: the material editor is disabled and the
/// details flyout refuses to save and close.
/// </summary>
public class BrowserSurface : UserControl
{
    readonly List<Window> editors = new();
    bool entryBlocked;

    /// <summary>Tracks an editor until it closes, blocking it at once if the card blocks now.</summary>
    public void Track(Window editor)
    {
        editors.Add(editor);
        editor.Closed += (_, _) => editors.Remove(editor);
        Block(editor);
    }

    public void SetEntryBlocked(bool blocked)
    {
        entryBlocked = blocked;
        foreach (var editor in editors.ToList()) Block(editor);
    }

    void Block(Window editor)
    {
        if (editor is MaterialEditorWindow material) material.SetEntryBlocked(entryBlocked);
        else if (editor is FamilyDetailsFlyout details) details.EntryBlocked = entryBlocked;
    }
}
