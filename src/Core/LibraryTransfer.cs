/*
 * Moves a catalog between machines as a zip archive and then merges it into another catalog.
 * Export writes family files (full mode only), images, collection icons, an optional colors.json
 * and a library.json manifest that holds per-family SHA-256 hashes keyed by family id. Prepare
 * reads and validates that manifest, extracts its assets into a new staging folder under
 * root/libraries, and can relink missing families through relinkRoot. Conflicts pairs incoming
 * families with existing ones, EnsureDistinctCopies and Merge consume those pairs, and Discard
 * removes a staging folder.
 */
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Talnozo.Compatibility;

namespace Talnozo.Core;

public static class LibraryTransfer
{
    /// <summary>
    /// Deep copy by JSON round trip with the shared options, so only what those options serialize
    /// is carried over.
    /// </summary>
    public static Catalog Clone(Catalog data) { var json = JsonSerializer.Serialize(data, CatalogStore.Json); return JsonSerializer.Deserialize<Catalog>(json, CatalogStore.Json)!; }
    public static string Hash(string path) { using var stream = File.OpenRead(path); return RuntimeCompat.Hex(RuntimeCompat.Sha256(stream)); }
    /// <summary>
    /// Lowercases the extension and keeps it only if it is one of four image types; anything else
    /// becomes ".png", e.g. "Icon.JPG" gives ".jpg" and "icon.gif" gives ".png".
    /// </summary>
    private static string SafeExtension(string path)
    {
        var extension = Path.GetExtension(path).ToLowerInvariant();
        return extension is ".png" or ".jpg" or ".jpeg" or ".bmp" ? extension : ".png";
    }
    public static void Export(string path, Catalog snapshot, string root, bool full)
    {
        // The archive is built in a uniquely named temp file and moved over path only after it is
        // complete, so a failed export never leaves a partial file at path; finally removes the
        // temp file if it is still there.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        var bundle = new LibraryBundle { Catalog = snapshot, IncludesFamilies = full };
        try
        {
            using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.ReadWrite))
            using (var archive = new ZipArchive(output, ZipArchiveMode.Create))
            {
                foreach (var family in snapshot.Families)
                {
                    // A missing file aborts a full export unless the catalog already flags the
                    // family Missing; in every other case it is skipped and gets no hash or file
                    // entry.
                    if (!File.Exists(family.Path))
                    {
                        if (full && !family.Missing) throw new FileNotFoundException(family.Path);
                    }
                    else
                    {
                        // Each buffer feeds both the hash and, in full mode, the zip entry, so the
                        // stored hash describes exactly the stored bytes; in non-full mode entry
                        // is null and only the hash is kept for relinking and conflict checks.
                        using var input = File.Open(family.Path, FileMode.Open, FileAccess.Read, FileShare.Read);
                        using var digest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                        // Entry names are random, so they never collide or carry path parts; the
                        // original path stays in the catalog.
                        var file = "families/" + Guid.NewGuid().ToString("N") + ".rfa";
                        using var entry = full ? archive.CreateEntry(file, CompressionLevel.Fastest).Open() : null;
                        var buffer = new byte[128 * 1024]; int read;
                        while ((read = input.Read(buffer)) > 0)
                        {
                            digest.AppendData(buffer, 0, read);
                            entry?.Write(buffer, 0, read);
                        }
                        bundle.Hashes[family.Id] = RuntimeCompat.Hex(digest.GetHashAndReset());
                        if (full) bundle.Files[family.Id] = file;
                    }
                    var image = family.Image;
                    // The image is bundled only if it exists on disk; CustomImages marks families
                    // whose CustomImage file exists, which Prepare uses to restore it as a custom
                    // image rather than a preview.
                    if (File.Exists(image)) { var imageEntry = "images/" + Guid.NewGuid().ToString("N") + SafeExtension(image); archive.CreateEntryFromFile(image, imageEntry); bundle.Images[family.Id] = imageEntry; if (File.Exists(family.CustomImage)) bundle.CustomImages.Add(family.Id); }
                }
                foreach (var collection in snapshot.Collections.Where(c => File.Exists(c.CustomIcon)))
                {
                    // Icons over 5 MiB abort the export; Prepare enforces the same limit on
                    // extraction.
                    if (new FileInfo(collection.CustomIcon).Length > 5L * 1024 * 1024) throw new InvalidDataException("Collection icon is too large.");
                    var entry = "collection-icons/" + Guid.NewGuid().ToString("N") + SafeExtension(collection.CustomIcon); archive.CreateEntryFromFile(collection.CustomIcon, entry); bundle.CollectionIcons[collection.Id] = entry;
                }
                var colorsPath = Path.Combine(root, "colors.json");
                // The text is parsed only to confirm it is JSON, so invalid JSON throws and aborts
                // the export; the raw text is what gets stored.
                if (File.Exists(colorsPath)) { var colors = File.ReadAllText(colorsPath); using var _ = JsonDocument.Parse(colors); bundle.Colors = colors; }
                // The manifest is written last, once every hash and entry name is known.
                using var manifest = archive.CreateEntry("library.json").Open();
                JsonSerializer.Serialize(manifest, bundle, CatalogStore.Json);
            }
            // Runs after the archive and stream are disposed, so the zip's central directory is
            // written before the move.
            RuntimeCompat.MoveReplace(temp, path);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
    /// <summary>
    /// Opens the archive, validates and fills in the manifest, then extracts assets into a fresh
    /// staging folder; any failure after the folder exists deletes it through Discard and rethrows.
    /// The returned PreparedLibrary owns that folder until it is merged or discarded.
    /// </summary>
    public static PreparedLibrary Prepare(string path, string root, string relinkRoot)
    {
        using var zip = ZipFile.OpenRead(path);
        var entry = zip.GetEntry("library.json") ?? throw new InvalidDataException("Missing TALNOZO library.json");
        if (entry.Length > 32L * 1024 * 1024) throw new InvalidDataException("Library manifest is too large.");
        LibraryBundle bundle; using (var input = entry.Open()) bundle = JsonSerializer.Deserialize<LibraryBundle>(input, CatalogStore.Json) ?? throw new InvalidDataException("Empty library.");
        // Only bundle version 1 with catalog schema 1 is accepted.
        if (bundle.Version != 1 || bundle.Catalog.Schema != 1) throw new InvalidDataException("Unsupported library version.");
        // Lists left out of the JSON become empty here, so later loops and Merge need no null
        // checks.
        bundle.Catalog.Settings ??= new Settings();
        bundle.Catalog.Collections ??= new();
        bundle.Catalog.FavoriteMaterialKeys ??= new();
        bundle.Catalog.ReplacedFamilyPaths ??= new();
        bundle.Catalog.PinnedCollectionIds ??= new();
        bundle.CollectionIcons ??= new();
        // At most 10000 collections with unique ids, since icon entries and Merge's id mapping are
        // keyed by collection id.
        if (bundle.Catalog.Collections.Count > 10000 || bundle.Catalog.Collections.Select(c => c.Id).Distinct().Count() != bundle.Catalog.Collections.Count) throw new InvalidDataException("Invalid collection identities.");
        foreach (var family in bundle.Catalog.Families)
        {
            // Each family needs an id and an absolute path, because relinking and the Missing
            // check work from that path.
            if (string.IsNullOrWhiteSpace(family.Id) || string.IsNullOrWhiteSpace(family.Path) || !Path.IsPathRooted(family.Path)) throw new InvalidDataException("Invalid family reference.");
            family.CollectionIds ??= new(); family.SourceIds ??= new(); family.Rooms ??= new(); family.SuggestedRooms ??= new(); family.Tags ??= new(); family.Types ??= new();
        }
        // At most 100000 families with unique ids, since Hashes, Files and Images are keyed by
        // family id.
        if (bundle.Catalog.Families.Count > 100000 || bundle.Catalog.Families.Select(f => f.Id).Distinct().Count() != bundle.Catalog.Families.Count) throw new InvalidDataException("Invalid family identities.");
        bundle.RelinkRoot = relinkRoot;
        // A timestamp plus six random hex characters keeps two imports in the same second apart;
        // the folder is a direct child of root/libraries, the only place Discard will delete.
        var directory = Path.Combine(root, "libraries", "Library-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N")[..6]);
        Directory.CreateDirectory(directory);
        // Running sum of declared asset sizes, capped at 32 GiB in Extract.
        long total = 0;
        try
        {
            // Every .rfa under relinkRoot grouped by file name ignoring case, each name mapping to
            // all files that share it.
            var replacements = relinkRoot == null ? null : Directory.EnumerateFiles(relinkRoot, "*.rfa", SearchOption.AllDirectories).GroupBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);
            foreach (var family in bundle.Catalog.Families)
            {
                var sourcePath = family.Path;
                // An embedded file wins: it is extracted under a unique name and must match its
                // manifest hash, or the import aborts. Otherwise, if the original path is absent,
                // the first same-named file under relinkRoot whose hash matches is used, and with
                // no match the original path stays.
                if (bundle.IncludesFamilies && bundle.Files.TryGetValue(family.Id, out var entryName))
                {
                    var destination = UniqueFamilyPath(directory, family.Name); Extract(entryName, destination, 2L * 1024 * 1024 * 1024); if (!bundle.Hashes.TryGetValue(family.Id, out var expected) || !Hash(destination).Equals(expected, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Family checksum mismatch."); family.Path = destination;
                }
                else if (!File.Exists(sourcePath) && replacements != null && replacements.TryGetValue(Path.GetFileName(sourcePath), out var candidates) && bundle.Hashes.TryGetValue(family.Id, out var expected))
                    family.Path = candidates.FirstOrDefault(p => Hash(p).Equals(expected, StringComparison.OrdinalIgnoreCase)) ?? sourcePath;
                // Missing is recomputed against the local disk, and image paths from the exporting
                // machine are cleared so only assets extracted below are set.
                family.Missing = !File.Exists(family.Path); family.PreviewImage = ""; family.PreviewKey = ""; family.CustomImage = "";
                if (!family.Missing) { var info = new FileInfo(family.Path); family.Size = info.Length; family.ModifiedTicks = info.LastWriteTimeUtc.Ticks; }
                if (bundle.Images.TryGetValue(family.Id, out var imageEntry))
                {
                    var destination = Path.Combine(directory, Guid.NewGuid().ToString("N") + SafeExtension(imageEntry)); Extract(imageEntry, destination, 32L * 1024 * 1024);
                    // Custom images go to CustomImage; other images become the preview, with
                    // PreviewKey restored from StoredPreviewKey.
                    if (bundle.CustomImages.Contains(family.Id)) family.CustomImage = destination; else { family.PreviewImage = destination; family.PreviewKey = family.StoredPreviewKey; }
                }
            }
            foreach (var collection in bundle.Catalog.Collections)
            {
                // Icons are cleared unless the archive carries one for this collection.
                collection.CustomIcon = "";
                if (bundle.CollectionIcons.TryGetValue(collection.Id, out var entryName))
                {
                    var destination = Path.Combine(directory, "icon-" + Guid.NewGuid().ToString("N") + SafeExtension(entryName)); Extract(entryName, destination, 5L * 1024 * 1024); collection.CustomIcon = destination;
                }
            }
            return new PreparedLibrary(bundle, directory);
        }
        catch { Discard(directory, root); throw; }
        // Checks the declared length against the per-asset maximum (2 GiB family, 32 MiB image, 5
        // MiB icon) and the running total before opening, then counts the actual bytes: more than
        // declared or allowed, or fewer than declared, throws. CreateNew never overwrites an
        // existing file.
        void Extract(string name, string destination, long maximum)
        {
            var item = zip.GetEntry(name) ?? throw new InvalidDataException("Missing archive asset."); if (item.Length < 0 || item.Length > maximum || (total += item.Length) > 32L * 1024 * 1024 * 1024) throw new InvalidDataException("Library asset size limit exceeded."); using var input = item.Open();
            using var output = new FileStream(destination, FileMode.CreateNew); var buffer = new byte[128 * 1024]; int read; long copied = 0;
            while ((read = input.Read(buffer, 0, buffer.Length)) > 0) { copied += read; if (copied > item.Length || copied > maximum) throw new InvalidDataException("Invalid archive length."); output.Write(buffer, 0, read); }
            if (copied != item.Length) throw new InvalidDataException("Incomplete archive asset.");
        }
    }
    /// <summary>
    /// Matches each incoming family to an existing one by id or equal path key; failing that, and
    /// if the bundle has its hash, by content hash of present local files. Hashes are cached per
    /// path across all incoming families, so each local file is read at most once. Only matched
    /// pairs are returned.
    /// </summary>
    public static List<(Family Incoming, Family? Existing)> Conflicts(Catalog current, LibraryBundle bundle)
    {
        var result = new List<(Family, Family?)>(); var hashes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var incoming in bundle.Catalog.Families)
        {
            var match = current.Families.FirstOrDefault(c => c.Id == incoming.Id || Indexer.PathKey(c.Path) == Indexer.PathKey(incoming.Path));
            if (match == null && bundle.Hashes.TryGetValue(incoming.Id, out var hash)) foreach (var other in current.Families.Where(c => !c.Missing && File.Exists(c.Path))) { if (!hashes.TryGetValue(other.Path, out var otherHash)) hashes[other.Path] = otherHash = Hash(other.Path); if (otherHash.Equals(hash, StringComparison.OrdinalIgnoreCase)) { match = other; break; } }
            if (match != null) result.Add((incoming, match));
        }
        return result;
    }
    public static void Merge(Catalog target, LibraryBundle bundle, IReadOnlyList<(Family Incoming, Family? Existing)> conflicts, bool replace)
    {
        // Maps incoming collection ids to target ids; collections are matched by name ignoring
        // case, and unmatched ones are added to target.
        var collections = new Dictionary<string, string>();
        foreach (var incoming in bundle.Catalog.Collections)
        {
            var match = target.Collections.FirstOrDefault(c => c.Name.Equals(incoming.Name, StringComparison.OrdinalIgnoreCase));
            if (match == null) { match = new Collection { Name = incoming.Name, Icon = incoming.Icon, CustomIcon = incoming.CustomIcon }; target.Collections.Add(match); }
            collections[incoming.Id] = match.Id;
        }
        foreach (var sourceFamily in bundle.Catalog.Families)
        {
            // A fresh object from a JSON round trip, so changes below leave the bundle's family as
            // it was.
            var incoming = JsonSerializer.Deserialize<Family>(JsonSerializer.Serialize(sourceFamily, CatalogStore.Json), CatalogStore.Json)!;
            // With no conflict entry, FirstOrDefault returns a default tuple whose Existing is
            // null.
            var match = conflicts.FirstOrDefault(c => c.Incoming.Id == sourceFamily.Id).Existing;
            // Re-found in target by id, so a conflict whose family is no longer in target is
            // treated as new.
            var existing = match == null ? null : target.Families.FirstOrDefault(c => c.Id == match.Id);
            // Collection ids the bundle does not define are dropped; the rest are mapped to target
            // ids.
            incoming.CollectionIds = incoming.CollectionIds.Where(collections.ContainsKey).Select(id => collections[id]).ToList();
            if (existing != null && replace)
            {
                // If replacement changes the path, the old path is recorded unless another family
                // still uses it.
                if (Indexer.PathKey(existing.Path) != Indexer.PathKey(incoming.Path) && !target.Families.Any(c => c.Id != existing.Id && Indexer.PathKey(c.Path) == Indexer.PathKey(existing.Path))) target.ReplacedFamilyPaths.Add(existing.Path);
                // Keeps the existing id and list position.
                incoming.Id = existing.Id; target.Families[target.Families.IndexOf(existing)] = incoming;
            }
            else
            {
                // A kept duplicate, or an id already taken in target, gets a new id; duplicates
                // also get a " (copy)" title.
                incoming.Id = existing != null || target.Families.Any(v => v.Id == incoming.Id) ? Guid.NewGuid().ToString("N") : incoming.Id;
                if (existing != null) incoming.DisplayTitle = incoming.DisplayName + " (copy)";
                target.Families.Add(incoming);
            }
            var archiveSource = bundle.Catalog.Sources.FirstOrDefault(s => incoming.SourceIds.Contains(s.Id) && s.IsFolder && Directory.Exists(s.Path) && IsWithin(incoming.Path, s.Path));
            // Folder order: the staging folder for embedded files, relinkRoot if the path lies
            // under it, else the bundle's matching folder source; null means the family file
            // itself becomes a file source.
            var folder = bundle.IncludesFamilies && bundle.Files.ContainsKey(sourceFamily.Id) ? Path.GetDirectoryName(incoming.Path) : bundle.RelinkRoot != null && IsWithin(incoming.Path, bundle.RelinkRoot) ? bundle.RelinkRoot : archiveSource?.Path;
            var sourcePath = folder ?? incoming.Path;
            // An existing source of the same kind and path key is reused; a new one is enabled
            // only if the file exists and the archive source was enabled (true when there is
            // none).
            var source = target.Sources.FirstOrDefault(s => s.IsFolder == (folder != null) && Indexer.PathKey(s.Path) == Indexer.PathKey(sourcePath));
            if (source == null) { source = new Source { Path = sourcePath, IsFolder = folder != null, Enabled = !incoming.Missing && (archiveSource?.Enabled ?? true), Recursive = archiveSource?.Recursive ?? true }; target.Sources.Add(source); }
            incoming.SourceIds = [source.Id];
        }
        target.FavoriteMaterialKeys = target.FavoriteMaterialKeys.Union(bundle.Catalog.FavoriteMaterialKeys).ToList();
        target.PinnedCollectionIds = target.PinnedCollectionIds.Concat(bundle.Catalog.PinnedCollectionIds.Where(collections.ContainsKey).Select(id => collections[id])).Distinct().ToList();
        // Settings are taken from the bundle, then sanitized: unknown language becomes "en", a
        // non-finite scale becomes 1 and others clamp to 0.75–1.35, card width falls back to 140
        // or clamps to 110–240, and an unknown mode becomes "grid".
        target.Settings = bundle.Catalog.Settings;
        if (target.Settings.Language is not ("en" or "ro" or "ru")) target.Settings.Language = "en";
        target.Settings.InterfaceScale = RuntimeCompat.IsFinite(target.Settings.InterfaceScale) ? RuntimeCompat.Clamp(target.Settings.InterfaceScale, .75, 1.35) : 1;
        target.Settings.CardWidth = RuntimeCompat.IsFinite(target.Settings.CardWidth) ? RuntimeCompat.Clamp(target.Settings.CardWidth, 110, 240) : 140;
        if (target.Settings.Mode is not ("grid" or "large" or "list")) target.Settings.Mode = "grid";
    }
    public static void Discard(string directory, string root)
    {
        // The appended separator stops a sibling like "libraries2" from passing the prefix test;
        // the parent check then accepts only direct children, so root/libraries itself and deeper
        // folders are rejected.
        var allowed = Path.GetFullPath(Path.Combine(root, "libraries")) + Path.DirectorySeparatorChar; var target = Path.GetFullPath(directory);
        if (!target.StartsWith(allowed, StringComparison.OrdinalIgnoreCase) || Path.GetDirectoryName(target) + Path.DirectorySeparatorChar != allowed) throw new InvalidOperationException("Invalid staging folder.");
        if (Directory.Exists(target)) Directory.Delete(target, true);
    }
    /// <summary>
    /// Where an incoming family points at the same file as its existing match, copies that file
    /// into the staging folder so the merged copy gets its own file and fresh size and time. It
    /// relies on every conflict having a non-null Existing, as Conflicts returns.
    /// </summary>
    public static void EnsureDistinctCopies(PreparedLibrary prepared, IReadOnlyList<(Family Incoming, Family? Existing)> conflicts)
    {
        foreach (var conflict in conflicts)
        {
            var incoming = conflict.Incoming;
            if (incoming.Missing || Indexer.PathKey(incoming.Path) != Indexer.PathKey(conflict.Existing!.Path)) continue;
            var destination = UniqueFamilyPath(prepared.Directory, incoming.Name);
            File.Copy(incoming.Path, destination); incoming.Path = destination; var info = new FileInfo(destination); incoming.Size = info.Length; incoming.ModifiedTicks = info.LastWriteTimeUtc.Ticks;
        }
    }
    /// <summary>
    /// The root key loses trailing backslashes and gains one, so "…\Lib\a.rfa" is inside "…\Lib"
    /// but "…\Lib2\a.rfa" is not.
    /// </summary>
    private static bool IsWithin(string path, string root) => Indexer.PathKey(path).StartsWith(Indexer.PathKey(root).TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase);
    private static string UniqueFamilyPath(string directory, string name)
    {
        // Drops characters invalid in file names, trims spaces and trailing dots, falls back to
        // "Family", and keeps at most 100 characters; on Windows "Door: Single." becomes "Door
        // Single".
        var safe = string.Concat(name.Where(c => !Path.GetInvalidFileNameChars().Contains(c))).Trim().TrimEnd('.'); if (string.IsNullOrWhiteSpace(safe)) safe = "Family"; if (safe.Length > 100) safe = safe[..100];
        // On a name clash, eight random hex characters are appended to the name.
        var candidate = Path.Combine(directory, "TALNOZO_" + safe + ".rfa"); if (File.Exists(candidate)) candidate = Path.Combine(directory, "TALNOZO_" + safe + "-" + Guid.NewGuid().ToString("N")[..8] + ".rfa"); return candidate;
    }
}
