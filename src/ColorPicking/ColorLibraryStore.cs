/*
 * Keeps the colour picker's recent colours, favourites, auto-sort flag and swatch size in a
 * colors.json file under the given root, and hands callers immutable ColorLibrary snapshots. Load
 * reads and cleans the file, and on a read or parse error it logs and falls back to an empty
 * library. Every mutation runs through Change, which locks, re-reads, applies the edit, re-sorts
 * favourites, writes atomically and returns the new snapshot. PickerResources builds the theme
 * resource dictionary and adjusts tooltip styling for the picker.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Media;

namespace Talnozo.ColorPicking
{
    internal sealed class ColorLibraryStore
    {
        private static readonly System.Text.Json.JsonSerializerOptions Json = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };
        private readonly string root;
        private readonly Action<Exception> log;
        internal const int RecentLimit = 20;
        public ColorLibraryStore(string root, Action<Exception> log) { this.root = root; this.log = log; }
        private string FilePath => Path.Combine(root, "colors.json");
        /// <summary>
        /// Parses each entry, drops unparsable ones and re-emits the rest as ScreenColor.Hex, so
        /// stored strings share one format. Case-insensitive Distinct keeps the first occurrence. A
        /// null input yields an empty list.
        /// </summary>
        private static List<string> Normalize(IEnumerable<string> values) => (values ?? Array.Empty<string>()).Select(text => ScreenColor.TryParse(text, out var color) ? color.Hex : null).OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        private Data Read()
        {
            // A missing file is not an error: the Data defaults give schema 1, empty lists,
            // auto-sort on and the default swatch size.
            if (!File.Exists(FilePath)) return new();
            if (new FileInfo(FilePath).Length > 2_097_152) throw new InvalidDataException("Color library is too large.");
            var data = System.Text.Json.JsonSerializer.Deserialize<Data>(File.ReadAllText(FilePath), Json) ?? throw new InvalidDataException("Empty color library.");
            if (data.Schema != 1) throw new InvalidDataException("Unsupported color library version.");
            // Cleans hand-edited files on every read: recents are capped at RecentLimit,
            // favourites are deduplicated, and the swatch size is clamped.
            data.Recent = Normalize(data.Recent).Take(RecentLimit).ToList(); data.Favorites = Normalize(data.Favorites); data.SwatchSize = ColorSwatchSizes.Normalize(data.SwatchSize); SortFavorites(data); return data;
        }
        private static void SortFavorites(Data data)
        {
            // With auto-sort off, the stable OrderBy only clusters favourites by family and keeps
            // the user's order within each family, which MoveFavorite relies on.
            if (data.AutoSortFavorites) data.Favorites = ColorFavoriteOrder.Group(data.Favorites.Select(Parse)).Select(color => color.Hex).ToList();
            else data.Favorites = data.Favorites.OrderBy(value => ColorFavoriteOrder.Family(Parse(value))).ToList();
        }
        private static ColorLibrary Snapshot(Data data) => new(data.Recent.Select(Parse).ToArray(), data.Favorites.Select(Parse).ToArray(), data.AutoSortFavorites, data.SwatchSize);
        /// <summary>
        /// Callers only pass strings that came through Normalize or ScreenColor.Hex, so the
        /// TryParse result is ignored.
        /// </summary>
        private static ScreenColor Parse(string text) { ScreenColor.TryParse(text, out var color); return color; }
        internal ColorLibrary Load()
        {
            try
            {
                return Snapshot(Read());
            }
            catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException or System.Text.Json.JsonException)
            {
                log(exception);
                // These fallback settings match the Data defaults, so a broken file looks like a
                // fresh library.
                return new([], [], true, ColorSwatchSizes.Default);
            }
        }
        internal ColorLibrary Remember(ScreenColor color) => Change(data =>
        {
            // Removing the colour before inserting it at the front moves an existing colour to the
            // top instead of duplicating it.
            data.Recent.Remove(color.Hex);
            data.Recent.Insert(0, color.Hex);
            data.Recent = data.Recent.Take(RecentLimit).ToList();
        });
        internal ColorLibrary ToggleFavorite(ScreenColor color) => Change(data => { if (!data.Favorites.Remove(color.Hex)) data.Favorites.Add(color.Hex); });
        internal ColorLibrary RemoveFavorite(ScreenColor color) => Change(data => data.Favorites.Remove(color.Hex));
        internal ColorLibrary GroupFavorites() => Change(data => data.AutoSortFavorites = true);
        internal ColorLibrary SetSwatchSize(int value) => Change(data => data.SwatchSize = ColorSwatchSizes.Normalize(value));
        internal ColorLibrary MoveFavorite(ScreenColor color, ScreenColor? before) => Change(data =>
        {
            // Moves are limited to one family, because SortFavorites would regroup a colour
            // dropped into another family.
            if (color == before || !data.Favorites.Contains(color.Hex)) return;
            if (before.HasValue && !data.Favorites.Contains(before.Value.Hex)) return;
            var family = ColorFavoriteOrder.Family(color);
            if (before.HasValue && ColorFavoriteOrder.Family(before.Value) != family) return;
            var group = data.Favorites.Where(value => ColorFavoriteOrder.Family(Parse(value)) == family).ToList();
            // Indices are taken within the family group. A null before means moving the colour to
            // the end of its family.
            int source = group.IndexOf(color.Hex), destination = before.HasValue ? group.IndexOf(before.Value.Hex) : group.Count;
            // Removing the source shifts later items left. For group [A,B,C], moving A before C
            // gives source 0 and destination 2, which becomes 1. Moving C to the end gives 2 and
            // 3→2, so nothing changes.
            if (source < destination) destination--;
            if (source == destination) return;
            data.Favorites.Remove(color.Hex);
            int target = before.HasValue
                ? data.Favorites.IndexOf(before.Value.Hex)
                : data.Favorites.FindLastIndex(value => ColorFavoriteOrder.Family(Parse(value)) == family) + 1;
            data.Favorites.Insert(target, color.Hex);
            // Turning auto-sort off keeps the manual order, because SortFavorites would otherwise
            // regroup it.
            data.AutoSortFavorites = false;
        });
        private ColorLibrary Change(Action<Data> change)
        {
            try
            {
                Directory.CreateDirectory(root);
                // The exclusive lock file serialises the whole read-modify-write, so concurrent
                // writers cannot lose each other's edits.
                using var lockFile = new FileStream(FilePath + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                var data = Read(); change(data); SortFavorites(data);
                // The unique temp name keeps a leftover temp file from blocking the CreateNew
                // below.
                string temp = FilePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        System.Text.Json.JsonSerializer.Serialize(stream, data, Json);
                        // Flush(true) pushes the data to disk before the swap, so the replace
                        // never installs a partly written file.
                        stream.Flush(true);
                    }
                    // File.Replace swaps the files and keeps the previous version as .bak.
                    // File.Move covers the first save, when there is nothing to replace.
                    if (File.Exists(FilePath)) File.Replace(temp, FilePath, FilePath + ".bak"); else File.Move(temp, FilePath);
                }
                finally { if (File.Exists(temp)) File.Delete(temp); }
                return Snapshot(data);
            }
            catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException or System.Text.Json.JsonException)
            {
                log(exception);
                // On failure the change is dropped, and the caller gets whatever is currently on
                // disk, or the empty fallback.
                return Load();
            }
        }
        internal static void ValidateImport(string json)
        {
            // This uses the same size cap and schema check as Read, so an import is rejected
            // before any store file is touched.
            if (json.Length > 2_097_152) throw new InvalidDataException("Color library is too large.");
            var data = System.Text.Json.JsonSerializer.Deserialize<Data>(json, Json) ?? throw new InvalidDataException("Empty color library.");
            if (data.Schema != 1) throw new InvalidDataException("Unsupported color library version.");
        }
        internal void Import(string json, bool replace)
        {
            ValidateImport(json); var imported = System.Text.Json.JsonSerializer.Deserialize<Data>(json, Json)!;
            Change(data =>
            {
                // Imported entries go first, so they win on duplicates and on the RecentLimit cut.
                // Lists merge whether or not replace is set.
                data.Recent = Normalize(imported.Recent).Concat(data.Recent).Distinct(StringComparer.OrdinalIgnoreCase).Take(RecentLimit).ToList();
                data.Favorites = Normalize(imported.Favorites).Concat(data.Favorites).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                // Only replace adopts the imported settings. A merge keeps the local auto-sort
                // flag and swatch size.
                if (replace)
                {
                    data.AutoSortFavorites = imported.AutoSortFavorites;
                    data.SwatchSize = ColorSwatchSizes.Normalize(imported.SwatchSize);
                }
            });
        }
        private sealed class Data { public int Schema { get; set; } = 1; public List<string> Recent { get; set; } = []; public List<string> Favorites { get; set; } = []; public bool AutoSortFavorites { get; set; } = true; public int SwatchSize { get; set; } = ColorSwatchSizes.Default; }
    }

    internal static class PickerResources
    {
        internal static ResourceDictionary Create(bool dark)
        {
            ResourceDictionary resources = new();
            foreach (string source in new[] { dark ? "Dark.xaml" : "Light.xaml", "Controls.xaml" })
                resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("/Talnozo;component/UI/Themes/" + source, UriKind.Relative) });
            // This is based on the ToolTip style from the merged theme dictionaries, so the lookup
            // must happen after they are added.
            var toolTip = new Style(typeof(System.Windows.Controls.ToolTip), (Style)resources[typeof(System.Windows.Controls.ToolTip)]);
            toolTip.Setters.Add(new Setter(FrameworkElement.MaxWidthProperty, 260d));
            toolTip.Setters.Add(new EventSetter(System.Windows.Controls.ToolTip.OpenedEvent, new RoutedEventHandler(ToolTipOpened)));
            resources[typeof(System.Windows.Controls.ToolTip)] = toolTip;
            return resources;
        }
        private static void ToolTipOpened(object sender, RoutedEventArgs e)
        {
            // Acts only when the tooltip is hosted in its own native window, whose handle is
            // passed to Native.SetWindowPos.
            if (sender is System.Windows.Controls.ToolTip toolTip
                && PresentationSource.FromVisual(toolTip) is System.Windows.Interop.HwndSource source)
                Native.SetWindowPos(source.Handle, -1, 0, 0, 0, 0, 0x0213);
        }
    }
}
