/*
 * Drives Talnozo.Core the way the add-in does. Indexer scans sources into a Catalog, Search and
 * Classifier answer queries and suggestions, CatalogStore saves with merging between sessions and
 * recovery from damage, and LibraryTransfer moves libraries between catalogs. A scan always takes
 * two steps: ScanAsync or Scan produces a result, and Apply folds that result into the catalog. An
 * import follows the order Prepare, Conflicts, Merge, and the merge works on a clone when the
 * target must stay untouched. Every fact writes its files under its own temp folder through Write.
 */
using System.IO.Compression;
using System.Text.Json;
using Talnozo.Core;
using Xunit;

namespace Talnozo.Tests;

/// <summary>
/// Core as the add-in drives it. Core's path code is written for Windows (upper-cased keys, '\'
/// separators), so these tests assert only what holds on Windows and Linux alike.
/// </summary>
public sealed class CoreTests : IDisposable
{
    // A letter before the GUID keeps its hex digits from standing alone as a classifier keyword.
    readonly string temp = Path.Combine(Path.GetTempPath(), "tz" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// xUnit builds a new instance for each fact, so every test gets a fresh folder, and Dispose
    /// removes it recursively.
    /// </summary>
    public CoreTests() => Directory.CreateDirectory(temp);
    public void Dispose() => Directory.Delete(temp, true);

    /// <summary>
    /// Writes the text under the test folder, creating missing parent folders, and returns the full
    /// path. The default body gives each family file some content.
    /// </summary>
    string Write(string relative, string text = "rfa")
    {
        var path = Path.Combine(temp, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// Single throws on no match or on several matches, so this helper also asserts that the name
    /// is unique.
    /// </summary>
    static Family Named(Catalog catalog, string name) => catalog.Families.Single(f => f.Name == name);

    // ---- Scan a library

    [Fact]
    public async Task ScanFindsFamiliesWithSourcesSuggestionsAndImages()
    {
        var chair = Write("lib/Chair kitchen.rfa"); var image = Write("lib/Chair kitchen.png", "png");
        // Door.0003.rfa is the backup copy. It is left out until IncludeBackups is set near the
        // end of the test.
        var door = Write("lib/Door.rfa"); Write("lib/Door.0003.rfa"); var lamp = Write("lib/sub/Lamp.rfa");
        Write("flat/Sink.rfa"); Write("flat/deep/Tree.rfa");
        var catalog = new Catalog();
        catalog.Sources.Add(new Source { Path = Path.Combine(temp, "lib"), IsFolder = true });
        catalog.Sources.Add(new Source { Path = Path.Combine(temp, "flat"), IsFolder = true, Recursive = false });
        // The lamp is reached both through the recursive lib folder and as a single-file source.
        // It therefore becomes one family holding both source ids.
        catalog.Sources.Add(new Source { Path = lamp });

        // The backup flag is handed to the scan as an argument. Apply alone changes the catalog.
        Indexer.Apply(catalog, await Indexer.ScanAsync(catalog.Sources, catalog.Settings.IncludeBackups, CancellationToken.None));

        // The backup is skipped and the non-recursive source does not descend into "deep".
        Assert.Equal(new[] { "Chair kitchen", "Door", "Lamp", "Sink" }, catalog.Families.Select(f => f.Name).Order());
        var found = Named(catalog, "Chair kitchen");
        Assert.Equal(chair, found.Path);
        Assert.Equal(new[] { catalog.Sources[0].Id }, found.SourceIds);
        // Category and rooms come from words in the path: Chair gives Mobilier and kitchen gives
        // Bucătărie. The PNG with the same base name becomes the image.
        Assert.Equal("Mobilier", found.DisplayCategory);
        Assert.Equal(new[] { "Bucătărie" }, found.EffectiveRooms);
        Assert.Equal(image, found.Image);
        Assert.Equal(new[] { catalog.Sources[0].Id, catalog.Sources[2].Id }.Order(), Named(catalog, "Lamp").SourceIds.Order());
        // SuggestedCategory holds the classifier's guess on its own, apart from the
        // DisplayCategory read for the chair.
        Assert.Equal("Iluminat", Named(catalog, "Lamp").SuggestedCategory);

        // A rescan keeps ids; a deleted file stays cataloged but flagged Missing.
        var id = found.Id;
        // The deleted door keeps its entry, with Missing set and no source ids, so the count stays
        // at 4.
        File.Delete(door);
        Indexer.Apply(catalog, await Indexer.ScanAsync(catalog.Sources, false, CancellationToken.None));
        Assert.True(Named(catalog, "Door").Missing);
        Assert.Empty(Named(catalog, "Door").SourceIds);
        Assert.False(found.Missing);
        Assert.Equal(id, found.Id);
        Assert.Equal(4, catalog.Families.Count);

        // With backups included, the numbered copy joins as its own family named Door.0003.
        catalog.Settings.IncludeBackups = true;
        Indexer.Apply(catalog, await Indexer.ScanAsync(catalog.Sources, catalog.Settings.IncludeBackups, CancellationToken.None));
        Assert.False(Named(catalog, "Door.0003").Missing);
    }

    [Fact]
    public async Task ScanReportsAnUnavailableFolderAndAChangedFileDropsItsCachedDetails()
    {
        var path = Write("lib/Table.rfa");
        var catalog = new Catalog();
        catalog.Sources.Add(new Source { Path = Path.Combine(temp, "lib"), IsFolder = true });
        catalog.Sources.Add(new Source { Path = Path.Combine(temp, "gone"), IsFolder = true });
        // A folder that does not exist gives one notice in the result instead of an exception, and
        // the lib source is still scanned.
        var scan = await Indexer.ScanAsync(catalog.Sources, false, CancellationToken.None);
        Assert.Single(scan.Notices);
        Indexer.Apply(catalog, scan);
        var family = Named(catalog, "Table");
        // Cached details are set by hand here so that the next Apply can show they are cleared.
        family.PreviewImage = "p.png"; family.Types.Add("T1"); family.SavedYear = 2026;

        // The file changes on disk, so the next Apply resets its preview, types and saved year to
        // empty or zero.
        File.WriteAllText(path, "a longer body");
        Indexer.Apply(catalog, Indexer.Scan(catalog.Sources, false, CancellationToken.None));
        Assert.Equal("", family.PreviewImage);
        Assert.Empty(family.Types);
        Assert.Equal(0, family.SavedYear);

        // A path the user replaced is not brought back by a scan.
        catalog.Families.Clear(); catalog.ReplacedFamilyPaths.Add(path);
        Indexer.Apply(catalog, Indexer.Scan(catalog.Sources, false, CancellationToken.None));
        Assert.Empty(catalog.Families);
    }

    // ---- Search and filter

    [Fact]
    public void SearchMatchesEveryWordAcrossNameRoomsTagsAndCollections()
    {
        // Matching ignores case and diacritics, so cafe finds Café and BUCATARIE finds Bucătărie.
        // An empty query matches everything.
        var family = new Family { Name = "Scaun Café", SuggestedRooms = { "Bucătărie" }, Tags = { "Stejar" } };
        Assert.True(Search.Matches(family, "cafe"));
        Assert.True(Search.Matches(family, "  BUCATARIE scaun "));
        Assert.True(Search.Matches(family, "stejar"));
        Assert.True(Search.Matches(family, ""));
        // Every whitespace-separated word must match somewhere. Because pin matches nothing, the
        // whole query fails even though scaun matches.
        Assert.False(Search.Matches(family, "scaun pin"));
        // The optional third argument supplies collection names to search. Without it, dining is
        // not found.
        Assert.True(Search.Matches(family, "dining", new[] { "Dining set" }));
        Assert.False(Search.Matches(family, "dining"));

        // Once the user confirms rooms, the suggested ones no longer count.
        family.RoomsConfirmed = true; family.Rooms = new() { "Living" };
        Assert.True(Search.Matches(family, "living"));
        Assert.False(Search.Matches(family, "bucatarie"));
    }

    [Fact]
    public void TagsSplitTrimAndDropDuplicates() => Assert.Equal(new[] { "Oak", "Pine" }, Search.Tags("Oak; oak, Pine , ;"));

    [Fact]
    public void ClassifierSuggestsCategoryAndRoomsFromThePath()
    {
        // The name holds both a chair word and a lamp word, yet it yields Mobilier.
        Assert.Equal("Mobilier", Classifier.Suggest(@"C:\Lib\Chair with lamp.rfa"));
        Assert.Equal("Uși", Classifier.Suggest("/lib/Ușa-01.rfa"));
        // Diacritic and Cyrillic names are classified too. A name with no known word falls back to
        // Neclasificate.
        Assert.Equal("Iluminat", Classifier.Suggest("/lib/Лампа.rfa"));
        Assert.Equal("Sanitare", Classifier.Suggest("/lib/WC.rfa"));
        Assert.Equal("Neclasificate", Classifier.Suggest("/lib/Pattern.rfa"));
        // Words count from both the folder and the file name. Officer gives no room, so a word
        // must match whole and not as a prefix.
        Assert.Equal(new[] { "Bucătărie", "Birou" }, Classifier.Rooms(@"C:\Office\Kitchen-Sink.rfa"));
        Assert.Empty(Classifier.Rooms("/lib/Officer.rfa"));
    }

    // ---- Keep the catalog

    [Fact]
    public void CatalogSavesAndLoadsWithSettingsRepaired()
    {
        // Loading from an empty folder returns a new catalog instead of failing.
        var store = new CatalogStore(temp);
        var catalog = store.Load();
        catalog.Families.Add(new Family { Name = "Chair", Tags = { "Oak" } });
        // These values are outside the accepted sets, so on load they come back repaired: en, 1.35
        // and grid.
        catalog.Settings.Language = "de"; catalog.Settings.InterfaceScale = 2; catalog.Settings.Mode = "tiles";
        store.SaveReconciled(catalog);

        var loaded = new CatalogStore(temp).Load();
        // The first save of a fresh catalog gives revision 1.
        Assert.Equal(1, loaded.Revision);
        Assert.Equal(catalog.Families[0].Id, loaded.Families.Single().Id);
        Assert.Equal(new[] { "Oak" }, loaded.Families[0].Tags);
        Assert.Equal(("en", 1.35, "grid"), (loaded.Settings.Language, loaded.Settings.InterfaceScale, loaded.Settings.Mode));
        // DisplayName is never written to the saved JSON.
        Assert.DoesNotContain("DisplayName", File.ReadAllText(store.CatalogPath));
    }

    [Fact]
    public void TwoSessionsOnOneFolderMergeTheirEdits()
    {
        var setup = new CatalogStore(temp); var initial = setup.Load();
        initial.Families.Add(new Family { Name = "Chair" }); initial.Families.Add(new Family { Name = "Table" });
        setup.SaveReconciled(initial);

        var first = new CatalogStore(temp); var a = first.Load();
        // Both sessions load revision 1. The first save finds the disk unchanged and writes
        // revision 2. The second finds revision 2 on disk, merges its edits over it, writes
        // revision 3, and refreshes its own catalog with the first session's edits.
        var second = new CatalogStore(temp); var b = second.Load();
        Named(a, "Chair").Tags.Add("Oak"); a.Collections.Add(new Collection { Name = "Kitchen" });
        first.SaveReconciled(a);
        Assert.False(first.LastSaveMerged);
        Named(b, "Table").Favorite = true; b.Settings.Dark = true;
        second.SaveReconciled(b);
        Assert.True(second.LastSaveMerged);
        // The session's own catalog now shows the other session's edits too.
        Assert.Equal(new[] { "Oak" }, Named(b, "Chair").Tags);

        var merged = new CatalogStore(temp).Load();
        Assert.Equal(new[] { "Oak" }, Named(merged, "Chair").Tags);
        Assert.True(Named(merged, "Table").Favorite);
        Assert.True(merged.Settings.Dark);
        Assert.Equal("Kitchen", merged.Collections.Single().Name);
        Assert.Equal(3, merged.Revision);

        // The first session saves again on top of the merge.
        Named(a, "Table").Tags.Add("Pine");
        // This session still holds revision 2 while the disk is at 3, so the save merges again and
        // keeps the other session's favourite.
        first.SaveReconciled(a);
        Assert.True(first.LastSaveMerged);
        Assert.True(Named(new CatalogStore(temp).Load(), "Table").Favorite);
    }

    [Fact]
    public void DamagedCatalogIsRecoveredFromBackupAndKept()
    {
        var store = new CatalogStore(temp); var catalog = store.Load();
        catalog.Families.Add(new Family { Name = "Chair" });
        store.SaveReconciled(catalog);
        catalog.Families.Add(new Family { Name = "Table" });
        // The second save leaves the one-family version in catalog.json.bak, which is why recovery
        // yields only Chair.
        store.SaveReconciled(catalog);
        File.WriteAllText(store.CatalogPath, "{ damaged");

        var recovering = new CatalogStore(temp);
        var loaded = recovering.Load();
        Assert.Equal("Chair", loaded.Families.Single().Name);
        Assert.NotEqual("", recovering.Notice);
        // The damaged text is kept in a file named catalog.json.recovery- plus a suffix, and a
        // notice is set for the user.
        var kept = Directory.GetFiles(temp, "catalog.json.recovery-*").Single();
        Assert.Equal("{ damaged", File.ReadAllText(kept));
        // After recovery, the catalog file is rewritten with the recovered catalog, so its
        // revision matches the revision Load returned.
        Assert.Equal(loaded.Revision, JsonSerializer.Deserialize<Catalog>(File.ReadAllText(store.CatalogPath))!.Revision);

        // Without a backup the damaged file is kept and loading fails rather than starting empty.
        File.Delete(kept); File.Delete(store.CatalogPath + ".bak"); File.WriteAllText(store.CatalogPath, "{ damaged");
        Assert.Throws<InvalidDataException>(() => new CatalogStore(temp).Load());
        Assert.Equal("{ damaged", File.ReadAllText(store.CatalogPath));
    }

    [Fact]
    public void CatalogOfAnotherSchemaIsRefusedAndLeftAlone()
    {
        var store = new CatalogStore(temp);
        // Schema 2 is refused with InvalidDataException, and the file text is left exactly as
        // written.
        var text = JsonSerializer.Serialize(new Catalog { Schema = 2, Settings = new Settings { Language = "xx" } });
        File.WriteAllText(store.CatalogPath, text);
        Assert.Throws<InvalidDataException>(() => store.Load());
        Assert.Equal(text, File.ReadAllText(store.CatalogPath));
    }

    // ---- Move a library

    (Catalog Catalog, Family Chair) Library()
    {
        // Scans one chair that has a PNG, tags it Oak, and puts it in a pinned Kitchen collection.
        // An export therefore carries a file, an image, a tag, a collection and a pin.
        var catalog = new Catalog();
        var kitchen = new Collection { Name = "Kitchen" };
        catalog.Collections.Add(kitchen); catalog.PinnedCollectionIds.Add(kitchen.Id);
        catalog.Sources.Add(new Source { Path = Path.Combine(temp, "lib"), IsFolder = true });
        Write("lib/Chair.rfa", "chair body"); Write("lib/Chair.png", "png");
        Indexer.Apply(catalog, Indexer.Scan(catalog.Sources, false, CancellationToken.None));
        var chair = Named(catalog, "Chair");
        chair.CollectionIds.Add(kitchen.Id); chair.Tags.Add("Oak");
        return (catalog, chair);
    }

    [Fact]
    public void LibraryMovesWithItsFamiliesAndMergesByReplaceOrCopy()
    {
        var (catalog, chair) = Library();
        var archive = Path.Combine(temp, "library.zip");
        // true puts the family files into the archive as families/ entries.
        LibraryTransfer.Export(archive, catalog, Path.Combine(temp, "data-a"), true);

        var root = Path.Combine(temp, "data-b"); var store = new CatalogStore(root);
        var target = store.Load();
        // KITCHEN already exists in the target, and the incoming Kitchen joins it below, so
        // collection names compare without case.
        target.Collections.Add(new Collection { Name = "KITCHEN" });
        // Prepare unpacks under the data root and points the family path and custom image inside
        // prepared.Directory.
        var prepared = LibraryTransfer.Prepare(archive, root, null);
        var incoming = prepared.Bundle.Catalog.Families.Single();
        Assert.StartsWith(prepared.Directory, incoming.Path);
        Assert.Equal("chair body", File.ReadAllText(incoming.Path));
        Assert.Equal("png", File.ReadAllText(incoming.CustomImage));
        Assert.Empty(LibraryTransfer.Conflicts(target, prepared.Bundle));

        // Merge changes the catalog it is given, so the merge happens in a clone, and only the
        // clone is saved.
        var next = LibraryTransfer.Clone(target);
        LibraryTransfer.Merge(next, prepared.Bundle, LibraryTransfer.Conflicts(next, prepared.Bundle), false);
        store.SaveReconciled(next);
        var moved = next.Families.Single();
        Assert.Equal(chair.Id, moved.Id);
        Assert.Equal(new[] { "Oak" }, moved.Tags);
        // The collection joins the existing one of the same name, and the pin follows it.
        Assert.Equal(new[] { next.Collections.Single().Id }, moved.CollectionIds);
        Assert.Equal(moved.CollectionIds, next.PinnedCollectionIds);
        // The unpacked directory becomes a new folder source that owns the moved family.
        var source = next.Sources.Single(s => moved.SourceIds.Contains(s.Id));
        Assert.True(source.IsFolder);
        Assert.Equal(prepared.Directory, source.Path);

        // Importing the same library again conflicts by id: keep-copy adds a copy.
        var again = LibraryTransfer.Prepare(archive, root, null);
        // The bundle repeats an id already merged, so Existing is that same family object.
        var conflicts = LibraryTransfer.Conflicts(next, again.Bundle);
        Assert.Same(moved, conflicts.Single().Existing);
        var copy = LibraryTransfer.Clone(next);
        // false keeps both families: the incoming one gets a new id and a (copy) suffix on its
        // display name.
        LibraryTransfer.Merge(copy, again.Bundle, conflicts, false);
        Assert.Equal(2, copy.Families.Count);
        Assert.Equal("Chair (copy)", copy.Families[1].DisplayName);
        Assert.NotEqual(moved.Id, copy.Families[1].Id);

        // ...and replace swaps the family in place and records the old path as replaced.
        LibraryTransfer.Merge(next, again.Bundle, conflicts, true);
        Assert.Equal(moved.Id, next.Families.Single().Id);
        Assert.StartsWith(again.Directory, next.Families[0].Path);
        // The old path is recorded so that a later scan does not bring that file back.
        Assert.Equal(new[] { moved.Path }, next.ReplacedFamilyPaths);
        // Merging the same library twice still leaves a single collection.
        Assert.Single(next.Collections);
    }

    [Fact]
    public void LibraryMovesWithoutItsFamiliesByReference()
    {
        var (catalog, chair) = Library();
        var archive = Path.Combine(temp, "catalog-only.zip");
        // false writes only the catalog, with no family files.
        LibraryTransfer.Export(archive, catalog, temp, false);
        using (var zip = ZipFile.OpenRead(archive)) Assert.DoesNotContain(zip.Entries, e => e.FullName.StartsWith("families/"));

        var root = Path.Combine(temp, "data-b");
        var prepared = LibraryTransfer.Prepare(archive, root, null);
        var target = new CatalogStore(root).Load();
        LibraryTransfer.Merge(target, prepared.Bundle, LibraryTransfer.Conflicts(target, prepared.Bundle), true);
        var family = target.Families.Single();
        // Without copied files, the family keeps its original path, and it is not Missing because
        // that file still exists.
        Assert.Equal(chair.Path, family.Path);
        Assert.False(family.Missing);
        Assert.Equal("Kitchen", target.Collections.Single().Name);

        // The original catalog sees the import as the same family; another catalog holding the
        // same content under another path and id finds it by checksum, and replace takes its place.
        Assert.Same(chair, LibraryTransfer.Conflicts(catalog, prepared.Bundle).Single().Existing);
        // Other has the same body, chair body, under a new id and path, so only a content checksum
        // can link the two.
        var other = new Catalog(); other.Families.Add(new Family { Path = Write("copies/Other.rfa", "chair body"), Name = "Other" });
        var conflicts = LibraryTransfer.Conflicts(other, prepared.Bundle);
        Assert.Same(other.Families[0], conflicts.Single().Existing);
        LibraryTransfer.Merge(other, prepared.Bundle, conflicts, true);
        Assert.Equal(chair.Path, other.Families.Single().Path);
        Assert.Equal(new[] { Path.Combine(temp, "copies", "Other.rfa") }, other.ReplacedFamilyPaths);
    }

    [Fact]
    public void FailedExportOrChecksumLeavesNothingBehind()
    {
        var (catalog, _) = Library();
        var archive = Path.Combine(temp, "library.zip");
        // A full export refuses a family whose file vanished and leaves no archive.
        catalog.Families.Add(new Family { Name = "Gone", Path = Path.Combine(temp, "lib", "Gone.rfa") });
        Assert.Throws<FileNotFoundException>(() => LibraryTransfer.Export(archive, catalog, temp, true));
        Assert.Empty(Directory.GetFiles(temp, "library.zip*"));
        catalog.Families.RemoveAt(1);

        // A family changed inside the archive fails the checksum and the staging folder goes.
        LibraryTransfer.Export(archive, catalog, temp, true);
        // Rewrites the one family entry with other content, so it no longer matches the checksum
        // recorded at export.
        using (var zip = ZipFile.Open(archive, ZipArchiveMode.Update))
        {
            var entry = zip.Entries.Single(e => e.FullName.StartsWith("families/"));
            var name = entry.FullName; entry.Delete();
            using var writer = new StreamWriter(zip.CreateEntry(name).Open());
            writer.Write("tampered!!");
        }

        var root = Path.Combine(temp, "data-b");
        Assert.Throws<InvalidDataException>(() => LibraryTransfer.Prepare(archive, root, null));
        // The libraries folder exists after the failure, since GetDirectories would throw
        // otherwise, but it holds no staging directory.
        Assert.Empty(Directory.GetDirectories(Path.Combine(root, "libraries")));
    }
}
