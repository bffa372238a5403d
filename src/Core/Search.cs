/*
 * Accent- and case-insensitive matching of a query against a family's names, category, rooms, tags
 * and collection names, plus parsing of tag text.
 */
using System.Text;
using System.Globalization;

namespace Talnozo.Core;

public static class Search
{
    /// <summary>
    /// Decomposes, drops combining marks and lowercases, so Café becomes cafe.
    /// </summary>
    public static string Fold(string? value)
    {
        var builder = new StringBuilder();
        foreach (var c in (value ?? "").Normalize(NormalizationForm.FormD))
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) builder.Append(char.ToLowerInvariant(c));
        return builder.ToString().Normalize(NormalizationForm.FormC);
    }

    public static bool Matches(Family f,string query,IEnumerable<string>? collections=null)
    {
        // Every whitespace-separated word must occur as a substring; an empty query matches every
        // family.
        var words = Fold(query).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        var haystack = Fold(string.Join(" ", new[] { f.DisplayName,f.DisplayCategory,f.RevitCategory }.Concat(f.EffectiveRooms).Concat(f.Tags).Concat(collections ?? Array.Empty<string>())));
        return words.All(haystack.Contains);
    }

    /// <summary>
    /// Example: "Oak; oak, Wood" gives Oak and Wood, keeping the first of case-insensitive
    /// duplicates.
    /// </summary>
    public static List<string> Tags(string text) => text.Split([',',';'],StringSplitOptions.RemoveEmptyEntries).Select(v => v.Trim()).Where(v => v.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
}
