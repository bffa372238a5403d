/*
 * Defines the saved shape of the library: a Catalog root with settings, families, sources and
 * collections, where families refer to sources and collections through id lists. Property
 * initialisers supply the defaults, so a new object, or one deserialised from JSON that lacks a
 * property, starts with them. Family adds JsonIgnore views, which are never saved: they choose
 * between user-entered and detected values, and they derive short hash keys from the file's path,
 * size and time.
 */
using System.Globalization;
using System.Text;
using System.Text.Json.Serialization;
using Talnozo.Compatibility;

namespace Talnozo.Core;

/// <summary>
/// The library as saved in catalog.json: settings, families, their sources and collections.
/// </summary>
public sealed class Catalog
{
    /// <summary>
    /// Version of the saved shape; new catalogs start at 1.
    /// </summary>
    public int Schema { get; set; } = 1;
    public long Revision { get; set; }
    public Settings Settings { get; set; } = new();
    public List<Family> Families { get; set; } = new();
    public List<Source> Sources { get; set; } = new();
    public List<Collection> Collections { get; set; } = new();
    /// <summary>
    /// Materials, replaced files and pinned collections are stored as plain strings, not as object
    /// references.
    /// </summary>
    public List<string> FavoriteMaterialKeys { get; set; } = new();
    public List<string> ReplacedFamilyPaths { get; set; } = new();
    public List<string> PinnedCollectionIds { get; set; } = new();
}

public sealed class Settings
{
    public string Language { get; set; } = "en";
    public double InterfaceScale { get; set; } = 1;
    public double CardWidth { get; set; } = 140;
    public string Mode { get; set; } = "grid";
    public string MaterialEditorMode { get; set; } = "native";
    public bool Dark { get; set; }
    public bool Motion { get; set; } = true;
    public bool AutoPreview { get; set; } = true;
    public bool TransparentPreviews { get; set; }
    public bool ColorPickerEnabled { get; set; } = true;
    public bool IncludeBackups { get; set; }
    /// <summary>
    /// Defaults describe a first start: English, scale 1, grid mode, the native material editor,
    /// motion and auto preview on.
    /// </summary>
    public bool CollectionNavExpanded { get; set; } = true;
}

/// <summary>
/// One content file of the library, with what was read from it and what the user added.
/// </summary>
public sealed class Family
{
    /// <summary>
    /// Each construction generates a 32-digit id without dashes; a deserialised value then
    /// overwrites it.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Path { get; set; } = "";
    public string Name { get; set; } = "";
    public string DisplayTitle { get; set; } = "";
    public string Category { get; set; } = "";
    public string SuggestedCategory { get; set; } = "";
    public string RevitCategory { get; set; } = "";
    public string InternalName { get; set; } = "";
    public List<string> SourceIds { get; set; } = new();
    public List<string> Rooms { get; set; } = new();
    public List<string> SuggestedRooms { get; set; } = new();
    public bool RoomsConfirmed { get; set; }
    public List<string> Tags { get; set; } = new();
    public List<string> CollectionIds { get; set; } = new();
    public List<string> Types { get; set; } = new();
    public string SelectedType { get; set; } = "";
    public bool Missing { get; set; }
    public long Size { get; set; }
    public long ModifiedTicks { get; set; }
    public int SavedYear { get; set; }
    public string PreviewImage { get; set; } = "";
    public string PreviewKey { get; set; } = "";
    public string CustomImage { get; set; } = "";
    public string LastError { get; set; } = "";
    public bool Favorite { get; set; }
    public DateTime? LastUsedUtc { get; set; }

    /// <summary>
    /// A title that is empty or only whitespace counts as missing, and Name is used instead.
    /// </summary>
    [JsonIgnore] public string DisplayName => string.IsNullOrWhiteSpace(DisplayTitle) ? Name : DisplayTitle;
    /// <summary>
    /// Precedence is Category, then RevitCategory, then SuggestedCategory; for example, Category "
    /// " with RevitCategory "Doors" gives "Doors".
    /// </summary>
    [JsonIgnore] public string DisplayCategory => !string.IsNullOrWhiteSpace(Category) ? Category : !string.IsNullOrWhiteSpace(RevitCategory) ? RevitCategory : SuggestedCategory;
    /// <summary>
    /// Suggested rooms apply until the user confirms the rooms.
    /// </summary>
    [JsonIgnore] public IEnumerable<string> EffectiveRooms => RoomsConfirmed ? Rooms : SuggestedRooms;
    /// <summary>
    /// Names the stored embedded preview; it changes whenever the file's path, size or time changes.
    /// </summary>
    [JsonIgnore] public string StoredPreviewKey => Key(Path, Size.ToString(CultureInfo.InvariantCulture), ModifiedTicks.ToString(CultureInfo.InvariantCulture));
    /// <summary>
    /// Whether the custom image file exists is checked on every read; a deleted custom image falls
    /// back to the preview.
    /// </summary>
    [JsonIgnore] public string Image => !string.IsNullOrEmpty(CustomImage) && File.Exists(CustomImage) ? CustomImage : PreviewImage;
    /// <summary>
    /// Adds the host year and type to the preview key, with a null type treated as empty, so the
    /// same file gets a separate key for each year and type.
    /// </summary>
    public string Fingerprint(int hostYear, string? type) => Key(StoredPreviewKey, hostYear.ToString(CultureInfo.InvariantCulture), type ?? "");
    /// <summary>
    /// The parts are joined with newlines, hashed with SHA-256 and cut to the first 32 characters
    /// of the hex text.
    /// </summary>
    static string Key(params string[] parts) => RuntimeCompat.Hex(RuntimeCompat.Sha256(Encoding.UTF8.GetBytes(string.Join("\n", parts))))[..32];
}

public sealed class Source
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Path { get; set; } = "";
    public bool IsFolder { get; set; }
    /// <summary>
    /// A new source is enabled and searched recursively by default.
    /// </summary>
    public bool Enabled { get; set; } = true;
    public bool Recursive { get; set; } = true;
}

public sealed class Collection
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string Icon { get; set; } = "Room";
    public string CustomIcon { get; set; } = "";
}
