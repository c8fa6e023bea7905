/*
 * Keeps the bellenorSeoPageCache table filled with one SEO summary row per content item and
 * culture, or a single row with culture "" for invariant items, holding URLs, meta text and
 * status, noindex/nofollow flags, schema status and an inbound-link count. Upsert rebuilds one
 * item's rows, SetUnpublished, Remove and RecalculateInboundCount patch rows by id or key, and
 * RebuildAll wipes and refills the table from a paged walk of all content. BuildCultureEntries
 * turns an item into (culture, url, canonical, published) tuples and BuildDto turns each tuple
 * into a row. The four single-item writers return early while the table check fails; that check is
 * latched in a static flag shared by every instance.
 */
using System.Data;
using System.Linq;
using Microsoft.Extensions.Logging;
using NPoco;
using Umbraco.Cms.Core;
using Umbraco.Cms.Core.Models;
using Umbraco.Cms.Core.Models.PublishedContent;
using Umbraco.Cms.Core.PublishedCache;
using Umbraco.Cms.Core.Services;
using Umbraco.Cms.Core.Web;
using Umbraco.Cms.Infrastructure.Persistence;
using Umbraco.Cms.Infrastructure.Scoping;
using Umbraco.Extensions;
using Bellenor.Umbraco.SEO.Infrastructure;

namespace Bellenor.Umbraco.SEO.Services;

public class SeoPageCacheService
{
    private readonly IScopeProvider _scopeProvider;
    private readonly IUmbracoContextFactory _umbracoContextFactory;
    private readonly IRelationService _relationService;
    private readonly IContentService _contentService;
    private readonly ILanguageService _languageService;
    private readonly ILogger<SeoPageCacheService> _logger;

    public SeoPageCacheService(
        IScopeProvider scopeProvider,
        IUmbracoContextFactory umbracoContextFactory,
        IRelationService relationService,
        IContentService contentService,
        ILanguageService languageService,
        ILogger<SeoPageCacheService> logger)
    {
        _scopeProvider = scopeProvider;
        _umbracoContextFactory = umbracoContextFactory;
        _relationService = relationService;
        _contentService = contentService;
        _languageService = languageService;
        _logger = logger;
    }

    // Latched true once the cache table is confirmed to exist; a miss is re-checked on the next call.
    private static bool _tableReady;

    public IReadOnlyList<SeoPageCacheDto> GetAll()
    {
        using IScope scope = _scopeProvider.CreateScope();
        // Reads every row with no filter or paging, so a multilingual item appears once per
        // culture.
        List<SeoPageCacheDto> all = scope.Database.Fetch<SeoPageCacheDto>("SELECT * FROM bellenorSeoPageCache");
        // Completing the scope even for a read keeps it from being treated as failed when it is
        // disposed.
        scope.Complete();
        return all;
    }

    public int Count()
    {
        using IScope scope = _scopeProvider.CreateScope();
        // Counts rows, not content items: an item with three cultures adds 3.
        int count = scope.Database.ExecuteScalar<int>("SELECT COUNT(*) FROM bellenorSeoPageCache");
        scope.Complete();
        return count;
    }

    /// <summary>
    /// Upserts the cache row(s) for a content item — one per culture for a multilingual document, or a single invariant row.
    /// </summary>
    public void Upsert(IContent content)
    {
        // Falls back to "" when there is no default language; the culture != "" guard below then
        // leaves every row with IsXDefault false.
        string defaultIso = _languageService.GetDefaultLanguageAsync().GetAwaiter().GetResult()?.IsoCode ?? "";
        // URLs are resolved before the scope opens, inside their own Umbraco context.
        List<(string Culture, string Url, string? CanonicalUrl, bool Published)> cultures = ResolveAllCultureUrls(content);

        using IScope scope = _scopeProvider.CreateScope();
        // Table missing => nothing to cache against; skip the operation rather than throw.
        if (!IsTableReady(scope.Database))
        {
            scope.Complete();
            return;
        }

        foreach ((string culture, string pageUrl, string? canonical, bool published) in cultures)
        {
            // Example: default "en-US" and culture "en-us" give true through the ordinal
            // ignore-case compare; the invariant row "" is never x-default.
            bool isXDefault = culture != "" && culture.Equals(defaultIso, StringComparison.OrdinalIgnoreCase);
            SeoPageCacheDto dto = BuildDto(content, pageUrl, canonical, culture, isXDefault, published);

            // A row is identified by the (contentKey, culture) pair, and invariant items use
            // culture "".
            SeoPageCacheDto? existing = scope.Database.FirstOrDefault<SeoPageCacheDto>(
                "SELECT * FROM bellenorSeoPageCache WHERE contentKey = @0 AND culture = @1",
                dto.ContentKey, dto.Culture);

            if (existing is not null)
            {
                // Copying the existing id makes Update overwrite that row instead of adding a
                // second one.
                dto.Id = existing.Id;
                // BuildDto always sets the count to 0, so without this copy every save would reset
                // the count kept by RecalculateInboundCount and RebuildAll.
                dto.InboundLinkCount = existing.InboundLinkCount; // preserved; not recomputed on save
                scope.Database.Update(dto);
            }
            else
            {
                scope.Database.Insert(dto);
            }
        }

        scope.Complete();
    }

    /// <summary>
    /// Marks every cached culture row for this content item unpublished, clearing its URL — without deleting the row outright.
    /// </summary>
    public void SetUnpublished(int contentId)
    {
        using IScope scope = _scopeProvider.CreateScope();
        if (!IsTableReady(scope.Database))
        {
            scope.Complete();
            return;
        }
        // Touches every culture row with this contentId and keeps meta fields and inbound counts,
        // so the item still has rows, only without URLs.
        scope.Database.Execute("UPDATE bellenorSeoPageCache SET isPublished = 0, url = '', canonicalUrl = NULL, lastPublished = NULL WHERE contentId = @0", contentId);
        scope.Complete();
    }

    /// <summary>
    /// Hard-deletes every cached culture row for a content item.
    /// </summary>
    public void Remove(Guid key)
    {
        using IScope scope = _scopeProvider.CreateScope();
        if (!IsTableReady(scope.Database))
        {
            scope.Complete();
            return;
        }
        // The key is matched in Guid.ToString() form, the same form BuildDto writes into
        // ContentKey.
        scope.Database.Execute("DELETE FROM bellenorSeoPageCache WHERE contentKey = @0", key.ToString());
        scope.Complete();
    }

    /// <summary>
    /// Refreshes the denormalized inbound-link count for one target from its internal-link relations.
    /// </summary>
    public void RecalculateInboundCount(int contentId)
    {
        // Counts the relations of this type whose child is this item; a null result from the
        // service counts as 0.
        int count = (_relationService.GetByChildId(contentId) ?? Array.Empty<IRelation>())
            .Count(r => r.RelationType.Alias == "bellenorSeoInternalLink");

        using IScope scope = _scopeProvider.CreateScope();
        if (!IsTableReady(scope.Database))
        {
            scope.Complete();
            return;
        }
        // Writes the same count onto every culture row of the item.
        scope.Database.Execute("UPDATE bellenorSeoPageCache SET inboundLinkCount = @0 WHERE contentId = @1", count, contentId);
        scope.Complete();
    }

    /// <summary>
    /// Rebuilds the whole cache from a full content tree walk plus relation-count pass.
    /// </summary>
    public (int ContentCount, int CacheRows) RebuildAll()
    {
        // Built once, up front, so the relation store is fetched once in total rather than once per content item.
        IRelationType? relationType = _relationService.GetRelationTypeByAlias("bellenorSeoInternalLink");
        // Maps child id to link count; when the relation type does not exist every item gets 0.
        Dictionary<int, int> inboundByChildId = relationType is not null
            ? (_relationService.GetAllRelationsByRelationType(relationType) ?? Array.Empty<IRelation>())
                .GroupBy(r => r.ChildId)
                .ToDictionary(g => g.Key, g => g.Count())
            : new Dictionary<int, int>();

        string defaultIso = _languageService.GetDefaultLanguageAsync().GetAwaiter().GetResult()?.IsoCode ?? "";

        // One shared context for the whole rebuild instead of one EnsureUmbracoContext() round-trip per item.
        using UmbracoContextReference contextRef = _umbracoContextFactory.EnsureUmbracoContext();
        // When Content is null, published stays null below and entries are built without resolved
        // URLs.
        IPublishedContentCache? publishedCache = contextRef.UmbracoContext.Content;

        using IScope scope = _scopeProvider.CreateScope();
        // The delete and every insert share this scope, and Complete is only reached after the
        // whole walk.
        scope.Database.Execute("DELETE FROM bellenorSeoPageCache");

        int contentCount = 0, cacheRows = 0;
        foreach (IContent content in GetAllContent())
        {
            // Published-content view for URL resolution.
            IPublishedContent? published = publishedCache?.GetById(content.Id);
            // TryGetValue leaves inbound at 0 for items with no incoming links.
            inboundByChildId.TryGetValue(content.Id, out int inbound);

            List<(string Culture, string Url, string? CanonicalUrl, bool Published)> cultures = BuildCultureEntries(content, published);

            foreach ((string culture, string pageUrl, string? canonical, bool isPub) in cultures)
            {
                bool isXDefault = culture != "" && culture.Equals(defaultIso, StringComparison.OrdinalIgnoreCase);
                SeoPageCacheDto dto = BuildDto(content, pageUrl, canonical, culture, isXDefault, isPub);
                // Set after BuildDto, which always writes 0, using the count worked out before the
                // walk.
                dto.InboundLinkCount = inbound;
                scope.Database.Insert(dto);
                cacheRows++;
            }

            contentCount++;
        }

        scope.Complete();
        // Example: two invariant items and one item with cultures en and da give (3, 4), because
        // every item yields at least one row.
        return (contentCount, cacheRows);
    }

    /// <summary>
    /// Skips the schema query once the flag is true; a false result is not stored, so the next call
    /// queries again. The table name is matched case-insensitively.
    /// </summary>
    private static bool IsTableReady(IUmbracoDatabase db) =>
        _tableReady
        || (_tableReady = db.SqlContext.SqlSyntax.GetTablesInSchema(db).Any(t => t.InvariantEquals("bellenorSeoPageCache")));

    /// <summary>
    /// Resolves per-culture URLs for any content item, publish-state or invariant, for the Upsert() path.
    /// </summary>
    private List<(string Culture, string Url, string? CanonicalUrl, bool Published)> ResolveAllCultureUrls(IContent content)
    {
        // If getting the context or the URLs throws, the entries are rebuilt with no published
        // view: URLs are empty and the canonical comes only from the override property.
        try
        {
            using UmbracoContextReference contextRef = _umbracoContextFactory.EnsureUmbracoContext();
            IPublishedContent? published = contextRef.UmbracoContext.Content?.GetById(content.Id);
            return BuildCultureEntries(content, published);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Bellenor SEO: could not resolve the URLs of content {ContentKey}; caching it without them.", content.Key);
            return BuildCultureEntries(content, null);
        }
    }

    private static List<(string Culture, string Url, string? CanonicalUrl, bool Published)> BuildCultureEntries(IContent content, IPublishedContent? published)
    {
        string? canonicalUrl = content.GetValue<string>("canonicalUrl");
        bool hasCanonicalOverride = !string.IsNullOrWhiteSpace(canonicalUrl);

        // With no culture infos the item gets one invariant entry with culture "".
        if (content.CultureInfos is null || content.CultureInfos.Count == 0)
        {
            // A "#" URL is stored as an empty string, like an unresolved one.
            string relUrl = published?.Url() ?? string.Empty;
            // A non-blank canonicalUrl property wins over the resolved absolute URL; with neither,
            // the canonical is null.
            string? absUrl = hasCanonicalOverride ? canonicalUrl : published?.Url(mode: UrlMode.Absolute);
            // The published flag comes from the content item itself, not from the published cache.
            return [("", relUrl == "#" ? string.Empty : relUrl, absUrl, content.Published)];
        }

        List<(string Culture, string Url, string? CanonicalUrl, bool Published)> entries = new();
        foreach (ContentCultureInfos culture in content.CultureInfos)
        {
            // Reuses the outer variables with the per-culture override, so each culture can have
            // its own canonical.
            canonicalUrl = GetCultureValue<string>(content, "canonicalUrl", culture.Culture);
            hasCanonicalOverride = !string.IsNullOrWhiteSpace(canonicalUrl);
            bool isPublishedCulture = content.IsCulturePublished(culture.Culture);

            // An unpublished culture gets an empty URL and a null canonical unless it has an
            // override, which is kept.
            string relativeUrl = isPublishedCulture ? published?.Url(culture.Culture) ?? string.Empty : string.Empty;
            string? absoluteUrl = hasCanonicalOverride
                ? canonicalUrl
                : isPublishedCulture
                    ? published?.Url(culture.Culture, UrlMode.Absolute)
                    : null;

            entries.Add((culture.Culture, relativeUrl == "#" ? string.Empty : relativeUrl, absoluteUrl, isPublishedCulture));
        }

        return entries;
    }

    /// <summary>
    /// isPublished falls back to content.Published only when omitted, and every caller here passes
    /// it. The meta text fields are null when the document type lacks the property.
    /// </summary>
    private SeoPageCacheDto BuildDto(IContent content, string url, string? canonicalUrl, string culture, bool isXDefault, bool? isPublished = null)
    {
        (string schemaStatus, string schemaPageType) = SchemaStatusEvaluator.Evaluate(content);

        return new SeoPageCacheDto
        {
            ContentKey = content.Key.ToString(),
            ContentId = content.Id,
            Name = content.Name ?? string.Empty,
            ContentType = content.ContentType.Alias,
            IsPublished = isPublished ?? content.Published,
            MetaTitleStatus = GetMetaStatus(content, "metaPageTitle", culture),
            MetaDescriptionStatus = GetMetaStatus(content, "metaPageDescription", culture),
            MetaHeadingStatus = GetMetaStatus(content, "metaPageHeading", culture),
            MetaTitle = Truncate(content, "metaPageTitle", content.HasProperty("metaPageTitle") ? GetCultureValue<string>(content, "metaPageTitle", culture) : null, SeoPageCacheDto.MetaTitleMaxLength),
            MetaDescription = Truncate(content, "metaPageDescription", content.HasProperty("metaPageDescription") ? GetCultureValue<string>(content, "metaPageDescription", culture) : null, SeoPageCacheDto.MetaDescriptionMaxLength),
            MetaHeading = Truncate(content, "metaPageHeading", content.HasProperty("metaPageHeading") ? GetCultureValue<string>(content, "metaPageHeading", culture) : null, SeoPageCacheDto.MetaHeadingMaxLength),
            NoIndex = GetCultureValue<bool>(content, "noIndex", culture),
            NoFollow = GetCultureValue<bool>(content, "noFollow", culture),
            InboundLinkCount = 0,
            LastModified = content.UpdateDate,
            LastPublished = content.PublishDate,
            CanonicalUrl = canonicalUrl,
            Url = url,
            Culture = culture,
            IsXDefault = isXDefault,
            SchemaStatus = schemaStatus,
            SchemaPageType = schemaPageType,
        };
    }

    /// <summary>
    /// Returns "missing" when the document type has no such property, "empty" when the value is
    /// blank in that culture, and null when it is filled.
    /// </summary>
    private static string? GetMetaStatus(IContent content, string alias, string culture)
    {
        if (!content.HasProperty(alias))
            return "missing";

        string? value = GetCultureValue<string>(content, alias, culture);
        return string.IsNullOrWhiteSpace(value) ? "empty" : null;
    }

    /// <summary>
    /// A property's value in <paramref name="culture"/> when the property varies by culture, else its invariant value.
    /// </summary>
    private static T? GetCultureValue<T>(IContent content, string alias, string culture)
        => content.GetValue<T>(alias, content.Properties.TryGetValue(alias, out IProperty? property) && property.PropertyType.VariesByCulture() ? culture : null);

    /// <summary>
    /// Caps a value to the cache column's width, logging a warning naming the content item and alias when it has to cut.
    /// </summary>
    private string? Truncate(IContent content, string alias, string? value, int maxLength)
    {
        // Null values and values within the limit pass through unchanged.
        if (value is null || value.Length <= maxLength)
            return value;

        _logger.LogWarning("Bellenor SEO: {Alias} on content {ContentKey} is {Length} chars, over this cache's {MaxLength}-char limit — truncating the cached copy. The live content property itself is untouched.", alias, content.Key, value.Length, maxLength);
        // Keeps the first maxLength characters; example: a 70-character value with a limit of 60
        // keeps characters 0–59.
        return value.Substring(0, maxLength);
    }

    private IEnumerable<IContent> GetAllContent()
    {
        // Content is read 500 items per page, and items are yielded as each page arrives.
        const int pageSize = 500;
        int page = 0;
        long total;
        do
        {
            // ToList loads the whole page before any item is yielded; total is refreshed on every
            // call.
            IEnumerable<IContent> someContent = _contentService.GetPagedDescendants(-1, page, pageSize, out total).ToList();
            foreach (IContent c in someContent)
                yield return c;
            // Example: total 1200 reads pages 0, 1 and 2 and stops at 3 × 500 = 1500; total 0
            // makes one empty call.
            page++;
        } while (page * pageSize < total);
    }
}
