/*
 * Persists the catalog as catalog.json under a data root, guarding writes with an exclusive lock
 * file and a revision counter so two processes cannot silently overwrite each other. Load reads
 * and normalizes the file, falls back to catalog.json.bak when the JSON is damaged, and records
 * the loaded revision and a cloned baseline. Save refuses a stale write, while SaveReconciled
 * three-way merges the baseline, the caller's catalog and the file on disk before writing. Every
 * write goes through WriteLocked, which snapshots history, writes a temp file and swaps it in.
 * Failed or merged saves leave a copy of the caller's data in the recovery folder.
 */
using System.Text.Json;
using System.Security.Cryptography;
using Talnozo.Compatibility;
using System.IO;
using System.Globalization;

namespace Talnozo.Core;

public sealed class CatalogStore
{
    /// <summary>
    /// revision is the Revision of the file as last loaded or written by this instance, and
    /// baseline is a clone of that same catalog, used as the common ancestor in a merge; Load must
    /// set both before SaveReconciled can merge.
    /// </summary>
    long revision; Catalog? baseline;
    public string Root { get; }
    public string CatalogPath => Path.Combine(Root, "catalog.json");
    public string Notice { get; private set; } = "";
    public string LastRecoveryPath { get; private set; } = "";
    public static readonly JsonSerializerOptions Json = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };
    public CatalogStore(string? root = null)
    {
        // An explicit root wins, then the TALNOZO_DATA_DIR variable, then a Talnozo folder under
        // local application data; the folder is created at once so later path joins and writes
        // need no existence check.
        Root = root ?? Environment.GetEnvironmentVariable("TALNOZO_DATA_DIR") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Talnozo");
        Directory.CreateDirectory(Root);
    }
    public Catalog Load()
    {
        // With no catalog file yet, loading starts empty at revision 0, so the first save writes
        // revision 1 and the revision check is skipped because no file exists.
        if (!File.Exists(CatalogPath)) { var empty = new Catalog(); revision = 0; baseline = LibraryTransfer.Clone(empty); return empty; }
        Catalog data;
        try { data = Read(CatalogPath); }
        catch (JsonException)
        {
            // Preserve the corrupted artifact for audit/recovery, never treat it as empty.
            File.Copy(CatalogPath, CatalogPath + ".recovery-" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff"));
            // The recovery copy is made before the backup check, so the damaged bytes survive even
            // when no backup exists and the load fails.
            if (!File.Exists(CatalogPath + ".bak")) throw new InvalidDataException("The catalog is damaged. The original was preserved for recovery.");
            data = Read(CatalogPath + ".bak");
            Notice = "The catalog was recovered from backup. The damaged file was preserved.";
            // The backup is copied over the damaged file so the next load reads valid JSON, while
            // the recovery copy keeps the damaged original.
            File.Copy(CatalogPath + ".bak", CatalogPath, true);
        }
        // Checked after any backup fallback, so an unknown schema fails the load without writing
        // anything.
        if (data.Schema != 1) throw new InvalidDataException("This catalog belongs to another TALNOZO version and was not overwritten.");
        revision = data.Revision;
        // The baseline is cloned before the null lists and settings below are filled in, so it
        // holds the catalog as stored.
        baseline = LibraryTransfer.Clone(data);
        data.Settings ??= new();
        data.Families ??= new();
        data.Sources ??= new();
        data.Collections ??= new();
        data.FavoriteMaterialKeys ??= new();
        data.ReplacedFamilyPaths ??= new();
        data.PinnedCollectionIds ??= new();
        // Duplicate pins collapse, and pins whose collection no longer exists are dropped.
        data.PinnedCollectionIds = data.PinnedCollectionIds.Distinct().Where(id => data.Collections.Any(c => c.Id == id)).ToList();
        if (data.Settings.Language != "en" && data.Settings.Language != "ru" && data.Settings.Language != "ro") data.Settings.Language="en";
        // A NaN or infinite scale resets to 1, and finite values are clamped, e.g. 2.0 becomes
        // 1.35 and 0.5 becomes 0.75; card width is clamped to 110..240.
        data.Settings.InterfaceScale = RuntimeCompat.IsFinite(data.Settings.InterfaceScale) ? RuntimeCompat.Clamp(data.Settings.InterfaceScale, 0.75, 1.35) : 1; data.Settings.CardWidth = RuntimeCompat.Clamp(data.Settings.CardWidth, 110, 240);
        if (data.Settings.Mode != "grid" && data.Settings.Mode != "large" && data.Settings.Mode != "list") data.Settings.Mode = "grid";
        if (data.Settings.MaterialEditorMode != "native" && data.Settings.MaterialEditorMode != "paint") data.Settings.MaterialEditorMode = "native";
        foreach (var f in data.Families)
        {
            f.SourceIds ??= new(); f.Rooms ??= new(); f.SuggestedRooms ??= new(); f.Tags ??= new();
            f.CollectionIds ??= new(); f.Types ??= new();
        }
        // Runs last because it may call SaveReconciled, which needs revision and baseline set and
        // the lists filled in.
        ApplyPendingCollectionRecovery(data);
        return data;
    }
    /// <summary>
    /// A file holding JSON null deserializes to null and is reported as a JsonException, so Load
    /// treats it like damaged JSON.
    /// </summary>
    static Catalog Read(string path) => JsonSerializer.Deserialize<Catalog>(File.ReadAllText(path), Json) ?? throw new JsonException("The catalog is empty.");
    public void Save(Catalog data)
    {
        // FileShare.None makes the lock file exclusive: another process opening it while this
        // stream is alive gets an IOException, and the lock is released when the method returns.
        using var mutex = new FileStream(CatalogPath + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        // Library saves compare files under one lock so concurrent Revit instances cannot overwrite a newer revision.
        if (File.Exists(CatalogPath) && Read(CatalogPath).Revision != revision) throw new IOException("The catalog was changed by another Revit instance. Reopen TALNOZO before saving.");
        WriteLocked(data);
    }
    void WriteLocked(Catalog data)
    {
        // History is copied from the file still on disk, before it is replaced.
        PreserveHistory(data);
        // Example: at revision 7 the file is written with Revision 8; revision and baseline
        // advance only after the swap succeeds, and on any failure data.Revision goes back to 7.
        var next = revision + 1;
        data.Revision = next;
        var temp = CatalogPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // The finally block only finds the temp file when the swap did not consume it.
        try
        {
            // CreateNew with a random name never overwrites another file, and Flush(true) pushes
            // the bytes to disk before the swap.
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            { JsonSerializer.Serialize(stream, data, Json); stream.Flush(true); }
            // File.Replace swaps the temp file in and moves the previous catalog to .bak, the file
            // Load falls back to.
            if (File.Exists(CatalogPath)) File.Replace(temp, CatalogPath, CatalogPath + ".bak");
            else File.Move(temp, CatalogPath);
            revision = next; baseline = LibraryTransfer.Clone(data);
        }
        catch { data.Revision = revision; throw; }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
    public string PreviewPath(Family family, int hostYear, string? type = null)
    {
        // Previews are split into one folder per host year, created on each call.
        var dir = Path.Combine(Root, "previews", hostYear.ToString(CultureInfo.InvariantCulture)); Directory.CreateDirectory(dir);
        return Path.Combine(dir, family.Fingerprint(hostYear, type) + ".png");
    }
    public string ImportImage(string source, string id)
    {
        var ext = Path.GetExtension(source).ToLowerInvariant();
        if (ext != ".png" && ext != ".jpg" && ext != ".jpeg" && ext != ".bmp") throw new InvalidDataException("Choose a PNG, JPG or BMP image.");
        var dir = Path.Combine(Root, "images"); Directory.CreateDirectory(dir);
        // The random suffix keeps two imports for the same id apart, and File.Copy without
        // overwrite fails rather than replacing a file.
        var dest = Path.Combine(dir, id + "-" + Guid.NewGuid().ToString("N") + ext);
        File.Copy(source, dest);
        return dest;
    }
    public string StoredPreviewPath(Family family)
    {
        var root = Path.Combine(Root, "previews", "embedded");
        Directory.CreateDirectory(root);
        return Path.Combine(root, family.StoredPreviewKey + ".png");
    }
    /// <summary>
    /// Discards TryLog's result so logging never throws to the caller.
    /// </summary>
    public void Log(Exception exception) => TryLog(exception);
    /// <summary>
    /// Appends one line per exception with a round-trip UTC timestamp; any failure, such as a
    /// locked log file, returns false instead of throwing.
    /// </summary>
    public bool TryLog(Exception exception) { try { File.AppendAllText(Path.Combine(Root, "talnozo.log"), DateTime.UtcNow.ToString("O") + " " + exception + Environment.NewLine); return true; } catch { return false; } }
    /// <summary>
    /// True only after the latest SaveReconciled call wrote a merged catalog.
    /// </summary>
    public bool LastSaveMerged { get; private set; }

    /// <summary>
    /// Re-adds collections from a catalog copy in recovery/collections-restore-pending.json,
    /// restoring one only if neither its id nor its name (ignoring case) exists yet; families
    /// matched by id regain links to restored collections only. The file is renamed with a
    /// timestamp after processing, even when nothing was restored, so it is not applied again. Any
    /// error, such as duplicate family ids making ToDictionary throw, is logged and the file stays
    /// in place.
    /// </summary>
    void ApplyPendingCollectionRecovery(Catalog data)
    {
        var pending = Path.Combine(Root, "recovery", "collections-restore-pending.json");
        if (!File.Exists(pending)) return;
        try
        {
            var recovered = Read(pending);
            if (recovered.Schema != 1) throw new InvalidDataException("Unsupported collection recovery schema.");
            var restored = new HashSet<string>();
            foreach (var collection in recovered.Collections)
                if (!data.Collections.Any(c => c.Id == collection.Id || c.Name.Equals(collection.Name, StringComparison.OrdinalIgnoreCase)))
                { data.Collections.Add(collection); restored.Add(collection.Id); }
            if (restored.Count > 0)
            {
                var byId = recovered.Families.ToDictionary(f => f.Id);
                foreach (var family in data.Families)
                    if (byId.TryGetValue(family.Id, out var old))
                        family.CollectionIds = family.CollectionIds.Union(old.CollectionIds.Where(restored.Contains)).ToList();
                // Saves through SaveReconciled, so a catalog changed meanwhile on disk is merged
                // rather than overwritten.
                SaveReconciled(data);
                Notice = "Missing collections were recovered from the previous session copy.";
            }
            File.Move(pending, Path.Combine(Root, "recovery", "collections-restored-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fffffff") + ".json"));
        }
        catch (Exception error) { Log(error); Notice = "The collection copy was preserved for recovery; check the recovery folder."; }
    }
    /// <summary>
    /// Writes data directly, or merges it when the file on disk has moved past the loaded revision.
    /// </summary>
    public void SaveReconciled(Catalog data)
    {
        LastSaveMerged = false; LastRecoveryPath = "";
        var oldRevision = revision;
        // On any failure revision returns to its value at entry, the caller's data is kept in
        // recovery if possible, and the original exception is rethrown.
        try
        {
        using var mutex = new FileStream(CatalogPath + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        if (File.Exists(CatalogPath))
        {
        var current = Read(CatalogPath);
        if (current.Schema != 1) throw new InvalidDataException("Unsupported catalog schema; catalog was not replaced.");
        if (current.Revision != revision)
        {
            if (baseline is null) throw new IOException("Load the catalog before saving existing data.");
            var result = CatalogReconciliation.Merge(baseline, data, current);
            // Example: loaded at 5 while another instance wrote 6; the local copy is kept in
            // recovery, revision moves to 6, the merge is written as 7, and Apply copies the
            // merged result back into data.
            PreservePending(data); revision = current.Revision; WriteLocked(result);
            CatalogReconciliation.Apply(data, result); LastSaveMerged = true;
            return;
        }
        }
        WriteLocked(data);
        }
        catch { revision = oldRevision; try { PreservePending(data); } catch { } throw; }
    }

    void PreservePending(Catalog data)
    {
        var dir = Path.Combine(Root, "recovery"); Directory.CreateDirectory(dir);
        // A timestamp plus eight random hex digits and CreateNew keep each pending copy separate;
        // LastRecoveryPath points at the newest one.
        var path = Path.Combine(dir, "pending-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fffffff") + "-" + Guid.NewGuid().ToString("N")[..8] + ".json");
        using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        JsonSerializer.Serialize(stream, data, Json); stream.Flush(true);
        LastRecoveryPath = path;
    }

    /// <summary>
    /// Before each write, copies the current catalog into backups as catalog-history, and also as
    /// collections-history when collections, pins or family-collection links differ from the
    /// incoming catalog.
    /// </summary>
    void PreserveHistory(Catalog incoming)
    {
        if (!File.Exists(CatalogPath)) return;
        var dir = Path.Combine(Root, "backups"); Directory.CreateDirectory(dir);
        var stamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fffffff") + "-" + Guid.NewGuid().ToString("N")[..8] + ".json";
        File.Copy(CatalogPath, Path.Combine(dir, "catalog-history-" + stamp));
        // Only families with links are included, sorted by id, so reordering families alone does
        // not count as a change.
        string CollectionState(Catalog l) => System.Text.Json.JsonSerializer.Serialize(new { l.Collections, l.PinnedCollectionIds, Links = l.Families.Where(f => f.CollectionIds.Count > 0).OrderBy(f => f.Id).Select(o => new { o.Id, o.CollectionIds }) });
        if (CollectionState(Read(CatalogPath)) != CollectionState(incoming))
            File.Copy(CatalogPath, Path.Combine(dir, "collections-history-" + stamp));
        // The UTC stamp sorts by name, so descending order lists newest first; the newest 40
        // catalog and 128 collections snapshots are kept.
        foreach (var prefix in new[] { "catalog-history-", "collections-history-" })
            foreach (var old in Directory.EnumerateFiles(dir, prefix + "*.json").OrderByDescending(Path.GetFileName).Skip(prefix == "catalog-history-" ? 40 : 128)) File.Delete(old);
    }
}
