/*
 * Keeps relations of alias bellenorSeoInternalLink in step with the internal links written into
 * content. ExtractLinkedKeys pulls document GUIDs out of every property value. SyncLinks
 * reconciles one item's relations against those GUIDs, and BackfillAll does the same for all
 * content after loading every item and every relation of the type once. Both delete relations
 * whose child is no longer linked, create relations for newly linked content and skip links from
 * an item to itself.
 */
using System.Text.RegularExpressions;
using Umbraco.Cms.Core.Models;
using Umbraco.Cms.Core.Services;

namespace Bellenor.Umbraco.SEO.Services;

public class BellenorSEOLinkService
{
    private readonly IContentService _contentService;
    private readonly IRelationService _relationService;

    /// <summary>
    /// Group 1 is the GUID text inside a /{localLink:...} token, dashes included.
    /// </summary>
    private static readonly Regex LocalLinkPattern = new(
        @"/\{localLink:([a-f0-9\-]+)\}",
        RegexOptions.IgnoreCase | RegexOptions.Compiled
    );

    /// <summary>
    /// Group 1 is the dashless hex form used in document UDIs, which Guid.TryParse accepts as 32
    /// digits; matches of any other length fail to parse and are dropped.
    /// </summary>
    private static readonly Regex UdiPattern = new(
        @"umb://document/([a-f0-9]+)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled
    );

    public BellenorSEOLinkService(IContentService contentService, IRelationService relationService)
    {
        _contentService = contentService;
        _relationService = relationService;
    }

    /// <summary>
    /// Returns counts where synced is each content item visited, changed or not; with no relation
    /// type of that alias all three are zero.
    /// </summary>
    public (int synced, int created, int deleted) BackfillAll()
    {
        var relationType = _relationService.GetRelationTypeByAlias("bellenorSeoInternalLink");
        if (relationType is null)
            return (0, 0, 0);

        // One-time bulk-load of every existing relation, grouped by source content.
        var allRelations = _relationService.GetAllRelationsByRelationType(relationType) ?? Array.Empty<IRelation>();
        var relationsByParent = allRelations
            .GroupBy(r => r.ParentId)
            .ToDictionary(g => g.Key, g => g.ToList());

        // Linked keys not found in this map, such as items GetAllContent does not return, are
        // dropped without any further lookup.
        var keyToId = new Dictionary<Guid, int>();
        var allContent = new List<IContent>();
        foreach (var item in GetAllContent())
        {
            keyToId[item.Key] = item.Id;
            allContent.Add(item);
        }

        int synced = 0, created = 0, deleted = 0;

        foreach (var content in allContent)
        {
            var keys = ExtractLinkedKeys(content);

            // Resolve extracted GUIDs to target content IDs
            var targetIds = new HashSet<int>();
            foreach (var key in keys)
            {
                if (key != content.Key && keyToId.TryGetValue(key, out var resolvedId))
                    targetIds.Add(resolvedId);
            }

            var existingRelations = relationsByParent.TryGetValue(content.Id, out var existingList)
                ? existingList
                : new List<IRelation>();
            var existingChildIds = existingRelations.Select(r => r.ChildId).ToHashSet();

            // Example: existing children {5, 7} and targets {7, 9} delete the relation to 5 and
            // relate 9, leaving 7 alone.
            foreach (var stale in existingRelations.Where(r => !targetIds.Contains(r.ChildId)))
            {
                _relationService.Delete(stale);
                deleted++;
            }

            foreach (var newId in targetIds.Where(id => !existingChildIds.Contains(id)))
            {
                _relationService.Relate(content.Id, newId, relationType);
                created++;
            }

            synced++;
        }

        return (synced, created, deleted);
    }

    /// <summary>
    /// Existing relations are chosen by alias, not by relationType, which is only used to create
    /// new ones; changedChildIds gathers the children of both removed and created relations.
    /// </summary>
    public (int created, int removed, IReadOnlySet<int> changedChildIds) SyncLinks(
        IContent content,
        IRelationType relationType)
    {
        var linkedKeys = ExtractLinkedKeys(content);
        var changedChildIds = new HashSet<int>();

        var targetIds = new HashSet<int>();
        if (linkedKeys.Count > 0)
        {
            // One bulk lookup for the whole body's worth of GUIDs instead of a chain of
            // per-GUID GetById calls.
            foreach (var related in _contentService.GetByIds(linkedKeys))
            {
                if (related.Key == content.Key) continue;
                targetIds.Add(related.Id);
            }
        }

        var existingRelations = _relationService.GetByParentId(content.Id)
            ?.Where(r => r.RelationType.Alias == "bellenorSeoInternalLink")
            .ToList() ?? new List<IRelation>();

        var existingChildIds = existingRelations.Select(r => r.ChildId).ToHashSet();

        int removed = 0;
        foreach (var stale in existingRelations.Where(r => !targetIds.Contains(r.ChildId)))
        {
            _relationService.Delete(stale);
            removed++;
            changedChildIds.Add(stale.ChildId);
        }

        int created = 0;
        foreach (var newId in targetIds.Where(id => !existingChildIds.Contains(id)))
        {
            _relationService.Relate(content.Id, newId, relationType);
            created++;
            changedChildIds.Add(newId);
        }

        return (created, removed, changedChildIds);
    }

    /// <summary>
    /// Reads EditedValue, not a published value, of every value entry of every property; a GUID
    /// found more than once is kept once in the set.
    /// </summary>
    internal static HashSet<Guid> ExtractLinkedKeys(IContent content)
    {
        var keys = new HashSet<Guid>();

        foreach (var prop in content.Properties)
        {
            foreach (var propValue in prop.Values)
            {
                var raw = propValue.EditedValue?.ToString();
                if (string.IsNullOrEmpty(raw)) continue;

                foreach (Match m in LocalLinkPattern.Matches(raw))
                    if (Guid.TryParse(m.Groups[1].Value, out var g)) keys.Add(g);

                foreach (Match m in UdiPattern.Matches(raw))
                    if (Guid.TryParse(m.Groups[1].Value, out var g)) keys.Add(g);
            }
        }

        return keys;
    }

    /// <summary>
    /// Lazily yields content in pages of 500 from GetPagedDescendants of -1, fetching a page only
    /// when enumeration reaches it.
    /// </summary>
    private IEnumerable<IContent> GetAllContent()
    {
        var page = 0;
        long total;
        do
        {
            var batch = _contentService.GetPagedDescendants(-1, page, 500, out total).ToList();
            foreach (var item in batch)
                yield return item;
            page++;
        }
        while (page * 500L < total);
    }
}
