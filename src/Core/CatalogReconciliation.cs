using System.Text.Json;
using System.Text.Json.Nodes;

namespace Talnozo.Core;

/// <summary>
/// Three-way merge of the catalog against a copy saved by another session.
/// </summary>
public static class CatalogReconciliation
{
    public static Catalog Merge(Catalog before, Catalog local, Catalog disk)
    {
        // JSON node tree of the three versions, merged field by field:
        //  - change on one side only -> take the changed node;
        //  - objects -> keys are unioned and merged recursively;
        //  - arrays of objects with an Id -> ids are unioned and merged per id;
        //  - string arrays -> additions and removals of both sides are combined;
        //  - anything else with genuinely different values -> this app's save wins.
        var merged = JsonSerializer.Deserialize<Catalog>(
            MergeNode(
                JsonSerializer.SerializeToNode(before, CatalogStore.Json),
                JsonSerializer.SerializeToNode(local, CatalogStore.Json),
                JsonSerializer.SerializeToNode(disk, CatalogStore.Json)),
            CatalogStore.Json)!;
        // The disk revision is kept so the next save compares against what is now on disk.
        merged.Revision = disk.Revision;

        // Pins refer to collections that may no longer exist
        merged.PinnedCollectionIds = merged.PinnedCollectionIds
            .Distinct()
            .Where(id => merged.Collections.Any(c => c.Id == id))
            .ToList();
        return merged;
    }

    private static JsonNode? MergeNode(JsonNode? before, JsonNode? local, JsonNode? disk)
    {
        // If this side made no change, the disk version is taken whole, including a deletion on
        // disk.
        if (JsonNode.DeepEquals(before, local)) return disk?.DeepClone();
        if (JsonNode.DeepEquals(before, disk)) return local?.DeepClone();

        if (before is JsonObject b && local is JsonObject l && disk is JsonObject d)
        {
            var merged = new JsonObject();
            foreach (var key in b.Select(p => p.Key).Union(l.Select(p => p.Key)).Union(d.Select(p => p.Key)))
                merged[key] = MergeNode(b[key], l[key], d[key]);
            return merged;
        }

        if (before is JsonArray ab && local is JsonArray al && disk is JsonArray ad)
        {
            // id-keyed arrays merge element by element
            if (ab.Concat(al).Concat(ad).All(n => n is JsonObject obj && obj["Id"] != null))
            {
                var mb = ToDictionary(ab);
                var ml = ToDictionary(al);
                var md = ToDictionary(ad);
                var union = new JsonArray();
                // Order follows the disk array, then ids added only on this side.
                foreach (var id in md.Keys.Union(ml.Keys))
                {
                    mb.TryGetValue(id, out var eb);
                    ml.TryGetValue(id, out var el);
                    md.TryGetValue(id, out var ed);
                    // an entry that only one side deleted disappears
                    if (eb is not null && el is null) continue;
                    var merged = MergeNode(eb, el, ed);
                    if (merged is not null) union.Add(merged);
                }
                return union;
            }
            // string lists (tags, favorites)
            if (ab.Concat(al).Concat(ad).All(n => n is JsonValue v && v.TryGetValue<string>(out _)))
            {
                var previous = ab.Select(n => n!.GetValue<string>()).ToHashSet();
                var ours = al.Select(n => n!.GetValue<string>()).ToList();
                var removed = previous.Except(ours).ToHashSet();
                var theirs = ad.Select(n => n!.GetValue<string>()).ToList();
                // Keeps our items unless disk removed them, plus disk items we did not remove;
                // e.g. before [a,b], ours [a,c], disk [b,d] gives [c,d].
                return new JsonArray([.. ours.Where(s => !previous.Contains(s) || theirs.Contains(s))
                    .Concat(theirs.Where(s => !removed.Contains(s)))
                    .Distinct().Select(s => (JsonNode?)JsonValue.Create(s))]);
            }
        }

        // Scalar conflict: this app's save wins.
        return local?.DeepClone();
    }

    /// <summary>
    /// Throws on duplicate ids or a non-string Id.
    /// </summary>
    internal static Dictionary<string, JsonNode?> ToDictionary(JsonArray a) =>
        a.ToDictionary(n => n!["Id"]!.GetValue<string>(), n => n);

    // Commits a merged Catalog INTO the object this process already holds.
    public static void Apply(Catalog target, Catalog source)
    {
        // Existing instances are reused so objects already bound in memory see the merged values.
        target.Collections = MergeList(target.Collections, source.Collections, c => c.Id);
        target.Families = MergeList(target.Families, source.Families, f => f.Id);
        target.Sources = MergeList(target.Sources, source.Sources, s => s.Id);
        CopyProperties(target.Settings, source.Settings);
        // These lists are taken by reference from the merged source, not copied.
        target.PinnedCollectionIds = source.PinnedCollectionIds;
        target.FavoriteMaterialKeys = source.FavoriteMaterialKeys;
        target.ReplacedFamilyPaths = source.ReplacedFamilyPaths;
        target.Revision = source.Revision;
    }

    internal static void CopyProperties<T>(T to, T from)
    {
        // Shallow copy: reference properties end up shared between both objects.
        foreach (var p in typeof(T).GetProperties().Where(p => p.CanWrite))
            p.SetValue(to, p.GetValue(from));
    }

    // Entries that exist on both sides are updated IN PLACE (does not replace the instance).
    internal static List<T> MergeList<T>(List<T> current, List<T> incoming, Func<T, string> id)
    {
        // Duplicate ids in the current list throw here.
        var map = current.ToDictionary(id);
        return incoming.Select(v =>
        {
            // Incoming entries that are new are adopted as they are; current entries missing from
            // incoming are dropped.
            if (!map.TryGetValue(id(v), out var existing)) return v;
            CopyProperties(existing, v);
            return existing;
        }).ToList();
    }
}
