/*
 * Recognises a native Color dialog of a given process from its window tree and reads or writes its
 * red, green and blue edit fields. TryInspect filters windows by ownership, visibility, a
 * localised title and the OK and Cancel buttons. It then pairs localised channel labels with the
 * nearest editable field to their right, falling back to fixed control IDs. A candidate is kept
 * only when its fields parse as a colour. TryApply re-checks the dialog, writes, verifies and
 * restores on failure.
 */
using System.Globalization;

namespace Talnozo.ColorPicking;

internal sealed record NativeColorDialog(nint Handle, uint ProcessId, nint Red, nint Green, nint Blue)
{
    private const long EsReadOnly = 0x0800;

    /// <summary>
    /// Compared against Normalize output, so entries are lower-case without mnemonic ampersands or
    /// trailing colons.
    /// </summary>
    private static readonly HashSet<string> Titles = new(StringComparer.OrdinalIgnoreCase) { "color", "colour", "цвет", "culoare", "couleur", "farbe", "colore", "cor", "kleur", "kolor", "색상", "颜色", "顏色", "色" };
    private static readonly string[][] Channels = [new[] { "red", "r", "красный", "roșu", "rosu", "rouge", "rot", "rosso", "rojo", "vermelho", "rood", "czerwony", "빨강", "红", "紅", "赤" }, new[] { "green", "g", "зеленый", "зелёный", "verde", "vert", "grün", "grun", "groen", "zielony", "녹색", "绿", "綠", "緑" }, new[] { "blue", "b", "синий", "albastru", "bleu", "blau", "blu", "azul", "blauw", "niebieski", "파랑", "蓝", "藍", "青" }];

    internal static NativeColorDialog? FindForeground(uint processId) => TryInspect(Native.GetAncestor(Native.GetForegroundWindow(), Native.GaRoot), processId);

    internal static NativeColorDialog? TryInspect(nint window, uint processId)
    {
        if (!Native.BelongsTo(window, processId) || !Native.IsWindowVisible(window) || !Native.IsWindowEnabled(window) || !Titles.Contains(Normalize(Native.Text(window)))) return null;
        var controls = Native.Children(window);
        if (!controls.Any(c => c.Id == Native.IdOk && c.Class.Equals("Button", StringComparison.OrdinalIgnoreCase)) || !controls.Any(c => c.Id == Native.IdCancel && c.Class.Equals("Button", StringComparison.OrdinalIgnoreCase))) return null;
        // Only visible, enabled, non-read-only edits qualify, so display-only fields are never
        // chosen.
        var edits = controls.Where(c => c.Class.Equals("Edit", StringComparison.OrdinalIgnoreCase) && c.Visible && c.Enabled && (Native.Style(c.Handle) & EsReadOnly) == 0).ToArray();
        var handles = new nint[3];
        for (int channel = 0; channel < 3; channel++)
        {
            var labels = controls.Where(c => c.Visible && Channels[channel].Contains(Normalize(c.Text))).ToArray();
            // An edit matches when it starts to the right of the label (3 px overlap allowed),
            // their centres differ by at most max(6, half the edit height) and the gap is under
            // max(120, three edit widths); the nearest wins. Label right 100 and edit left 110,
            // width 30, give gap 10 < 120, a match.
            var matches = labels.SelectMany(l => edits, (l, e) => (l, e)).Where(a => a.e.Bounds.Left >= a.l.Bounds.Right - 3 && Math.Abs(a.e.Bounds.CenterY - a.l.Bounds.CenterY) <= Math.Max(6, a.e.Bounds.Height / 2) && a.e.Bounds.Left - a.l.Bounds.Right < Math.Max(120, a.e.Bounds.Width * 3)).OrderBy(a => a.e.Bounds.Left - a.l.Bounds.Right).Select(a => a.e).ToArray();
            if (matches.Length > 0) handles[channel] = matches[0].Handle;
            else if (edits.Any(e => e.Id == 703) && edits.Any(e => e.Id == 704) && edits.Any(e => e.Id == 705)) handles[channel] = edits.FirstOrDefault(e => e.Id == 706 + channel)?.Handle ?? 0;
        }
        // Rejects a dialog where a channel found no field or two channels share one field.
        if (handles.Any(h => h == 0) || handles.Distinct().Count() != 3) return null;
        var candidate = new NativeColorDialog(window, processId, handles[0], handles[1], handles[2]);
        return candidate.ReadColor(out _) ? candidate : null;
    }

    /// <summary>
    /// Checks all three stored handles still belong to the process, are children of the dialog and
    /// are edit controls.
    /// </summary>
    internal bool IsAlive => Native.BelongsTo(Handle, ProcessId) && (new[] { Red, Green, Blue }).All(h => Native.BelongsTo(h, ProcessId) && Native.IsChild(Handle, h) && Native.ClassName(h).Equals("Edit", StringComparison.OrdinalIgnoreCase));

    internal bool ReadColor(out ScreenColor color)
    {
        color = default;
        // Each field must parse as a byte, so text like 256 or an empty field makes the read fail.
        if (!IsAlive || !byte.TryParse(Native.Text(Red), out byte r) || !byte.TryParse(Native.Text(Green), out byte g) || !byte.TryParse(Native.Text(Blue), out byte b)) return false;
        color = new ScreenColor(r, g, b);
        return true;
    }

    internal bool TryApply(ScreenColor color)
    {
        // Record equality means re-inspection must find the same dialog with the same three
        // fields.
        if (TryInspect(Handle, ProcessId) != this || !ReadColor(out ScreenColor original)) return false;
        if (Write(color) && ReadColor(out ScreenColor changed) && changed == color) return true;
        // Best-effort restore, since Write may have changed some channels before failing.
        Write(original);
        return false;
    }

    private bool Write(ScreenColor color)
    {
        foreach (var (handle, value) in new[] { (Red, color.Red), (Green, color.Green), (Blue, color.Blue) })
            if (!IsAlive || !Native.SetText(handle, value.ToString(CultureInfo.InvariantCulture))) return false;
        return true;
    }

    /// <summary>
    /// "&amp;Red:" becomes "red"; ASCII and full-width trailing colons are both removed.
    /// </summary>
    private static string Normalize(string value) => value.Replace("&", "").Trim().TrimEnd(':', '：').Trim().ToLowerInvariant();
}
