/*
 * Finds Revit family files (.rfa) under configured sources and merges them into the catalog. Scan
 * walks each enabled source, gathering one ScannedFile per normalized path with every source id
 * that reached it, and turns unreadable folders or files into notices instead of failing.
 * ScanAsync runs Scan on a thread-pool thread over a copy of the sources. Apply then marks all
 * families missing, revives those found, adds new ones, and clears cached preview data when a
 * file's size or write time changed.
 */
using System.Security.Cryptography;
using System.Text;
using Talnozo.Compatibility;
using System.IO;
using System.Text.RegularExpressions;

namespace Talnozo.Core;

/// <summary>
/// Size and ModifiedTicks (UTC) are what Apply compares to detect a changed file.
/// </summary>
public sealed record ScannedFile(string Path,long Size,long ModifiedTicks,HashSet<string> SourceIds);

public sealed class ScanResult
{
    /// <summary>
    /// Keyed by PathKey, so one file reached through several sources appears once.
    /// </summary>
    public Dictionary<string,ScannedFile> Files { get; } = new(StringComparer.OrdinalIgnoreCase);
    public List<string> Notices { get; } = new();
}

public static class Indexer
{
    /// <summary>
    /// Example: c:\Lib\Doors\ and C:\LIB\DOORS both become C:\LIB\DOORS; relative paths resolve
    /// against the current directory.
    /// </summary>
    public static string PathKey(string path) => Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).ToUpperInvariant();
    /// <summary>
    /// Lowercase hex SHA-256 of the path key, 64 characters, so a file gets the same id regardless
    /// of case or trailing separator.
    /// </summary>
    public static string Id(string path) => RuntimeCompat.Hex(RuntimeCompat.Sha256(Encoding.UTF8.GetBytes(PathKey(path)))).ToLowerInvariant();

    public static async Task<ScanResult> ScanAsync(IEnumerable<Source> sources,bool backups,CancellationToken token)
    {
        // Copies the fields the scan reads, so later changes to the caller's sources do not reach
        // the background thread.
        var snapshot = sources.Select(s => new Source { Id = s.Id, Path = s.Path, IsFolder = s.IsFolder, Enabled = s.Enabled, Recursive = s.Recursive }).ToList();
        return await Task.Run(() => Scan(snapshot,backups,token),token).ConfigureAwait(false);
    }

    public static ScanResult Scan(IEnumerable<Source> sources,bool backups,CancellationToken token)
    {
        var result = new ScanResult();
        // Cancellation surfaces as OperationCanceledException from the checks below.
        foreach (var source in sources.Where(s => s.Enabled))
        {
            token.ThrowIfCancellationRequested();
            // File sources skip the folder walk; AddFile still filters them by extension.
            if (!source.IsFolder) { AddFile(source.Path, source.Id); continue; }
            if (!Directory.Exists(source.Path)) { result.Notices.Add("Folder unavailable: " + source.Path); continue; }
            // An explicit stack replaces recursion, and visited stops a folder reached twice from
            // being scanned twice.
            var pending = new Stack<string>();
            pending.Push(source.Path);
            var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            while (pending.Count > 0)
            {
                var folder = pending.Pop(); token.ThrowIfCancellationRequested();
                if (!visited.Add(PathKey(folder))) continue;
                try
                {
                    foreach (var file in Directory.EnumerateFiles(folder))
                    {
                        token.ThrowIfCancellationRequested();
                        if (Path.GetExtension(file).Equals(".rfa", StringComparison.OrdinalIgnoreCase)) AddFile(file, source.Id);
                    }
                    // Reparse points such as junctions and symbolic links are not followed, so
                    // links cannot loop the walk; without Recursive only the top folder is read.
                    if (source.Recursive) foreach (var directory in Directory.EnumerateDirectories(folder))
                        if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) == 0) pending.Push(directory);
                }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException) { result.Notices.Add("Cannot read " + folder + ": " + error.Message); }
            }
        }
        return result;

        void AddFile(string path,string sourceId)
        {
            try
            {
                if (!Path.GetExtension(path).Equals(".rfa",StringComparison.OrdinalIgnoreCase)) return;
                // With backups off, numbered copies such as Door.0003.rfa are skipped.
                if (!backups && Regex.IsMatch(path,@"\.\d{4}\.rfa$",RegexOptions.IgnoreCase)) return;
                var info = new FileInfo(path);
                if (!info.Exists) { result.Notices.Add("File unavailable: " + path); return; }
                var key = PathKey(path);
                // A file seen again from another source only gains that source id.
                if (result.Files.TryGetValue(key,out var existing)) existing.SourceIds.Add(sourceId);
                else result.Files.Add(key,new ScannedFile(info.FullName,info.Length,info.LastWriteTimeUtc.Ticks,new HashSet<string>{sourceId}));
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { result.Notices.Add(error.Message); }
        }
    }

    public static void Apply(Catalog catalog,ScanResult scan)
    {
        // If the catalog holds several families with one path, the first is used.
        var existing = catalog.Families.GroupBy(f => PathKey(f.Path)).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        // Every family starts as missing with no sources, and only scanned files below clear the
        // flag, so families not found stay in the catalog marked missing.
        foreach (var family in catalog.Families) { family.Missing = true; family.SourceIds.Clear(); }
        foreach (var item in scan.Files.Values)
        {
            // Paths listed as replaced are never re-added or revived.
            if (catalog.ReplacedFamilyPaths.Any(p => PathKey(p) == PathKey(item.Path))) continue;
            var key = PathKey(item.Path);
            if (!existing.TryGetValue(key, out var family))
            {
                var newId = Id(item.Path);
                // If the path hash is already taken, a random GUID id is used instead.
                if (catalog.Families.Any(other => other.Id == newId)) newId = Guid.NewGuid().ToString("N");
                family = new Family
                {
                    Id = newId,
                    Path = item.Path,
                    Name = Path.GetFileNameWithoutExtension(item.Path),
                    SuggestedCategory = Classifier.Suggest(item.Path),
                    SuggestedRooms = Classifier.Rooms(item.Path)
                };
                // A sibling image with the same base name becomes the custom image, checked in the
                // order .png, .jpg, .jpeg.
                foreach (var extension in new[] { ".png", ".jpg", ".jpeg" }) if (File.Exists(Path.ChangeExtension(item.Path, extension))) { family.CustomImage = Path.ChangeExtension(item.Path, extension); break; }
                catalog.Families.Add(family); existing.Add(key, family);
            }
            // A change in size or write time discards cached preview, types, saved year and error
            // so they are rebuilt.
            if (family.Size != item.Size || family.ModifiedTicks != item.ModifiedTicks)
            {
                family.PreviewImage = ""; family.PreviewKey = ""; family.Types.Clear(); family.SavedYear = 0; family.LastError = "";
            }
            family.Size = item.Size; family.ModifiedTicks = item.ModifiedTicks; family.Missing = false; family.SourceIds = item.SourceIds.ToList();
        }
    }
}
