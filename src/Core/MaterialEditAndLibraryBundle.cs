/*
 * Plain data types for editing a material and for packaging a library. MaterialEditState holds a
 * material's current values, and MaterialEditRequest pairs that original state with the new
 * values, carrying identity fields as a string dictionary. LibraryBundle is shaped for
 * System.Text.Json, and PreparedLibrary pairs a bundle with a directory path.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Talnozo.Core
{
    public sealed record MaterialEditState(
        string Key,
        string Name,
        string Category,
        string Color,
        int Transparency,
        int Shininess,
        int Smoothness,
        bool UseAppearance,
        long ForegroundId,
        string ForegroundColor,
        long BackgroundId,
        string BackgroundColor,
        List<MaterialIdentityField> Identity,
        List<MaterialPatternChoice> Patterns,
        ProjectMaterial Preview,
        int DocumentToken = 0);

    public sealed record MaterialEditRequest(
        MaterialEditState Original,
        string Name,
        string Category,
        string Color,
        int Transparency,
        int Shininess,
        int Smoothness,
        bool UseAppearance,
        long ForegroundId,
        string ForegroundColor,
        long BackgroundId,
        string BackgroundColor,
        Dictionary<string, string> Identity);

    public sealed record NativeMaterialResult(string Code, string Detail = "");

    public sealed class LibraryBundle
    {
        /// <summary>
        /// A new bundle starts at version 1, and deserialized JSON that lacks this property keeps
        /// 1.
        /// </summary>
        public int Version { get; set; } = 1;
        public bool IncludesFamilies { get; set; }
        public string? Colors { get; set; }
        /// <summary>
        /// JsonIgnore keeps RelinkRoot out of the JSON, so after deserialization it is null until
        /// code sets it.
        /// </summary>
        [JsonIgnore] public string? RelinkRoot { get; set; }
        /// <summary>
        /// The catalog and every collection start empty, so a newly built bundle has no null
        /// members.
        /// </summary>
        public Catalog Catalog { get; set; } = new();
        public Dictionary<string, string> Hashes { get; set; } = new();
        public Dictionary<string, string> Files { get; set; } = new();
        public Dictionary<string, string> Images { get; set; } = new();
        public HashSet<string> CustomImages { get; set; } = new();
        public Dictionary<string, string> CollectionIcons { get; set; } = new();
    }

    public sealed record PreparedLibrary(LibraryBundle Bundle, string Directory);
}
