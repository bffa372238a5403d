namespace Talnozo.UI;

/// <summary>
/// A language offered for selection: its code and its name in that language.
/// </summary>
public sealed record LanguageOption(string Code, string Name);
