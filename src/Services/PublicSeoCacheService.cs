using System.Text.Json;
using Microsoft.Extensions.Logging;
using NPoco;
using Umbraco.Cms.Core.Models.PublishedContent;
using Umbraco.Cms.Core.Services;
using Umbraco.Cms.Core.Serialization;
using Umbraco.Cms.Core.Web;
using Umbraco.Cms.Infrastructure.Persistence;
using Umbraco.Cms.Infrastructure.Scoping;
using Umbraco.Extensions;
using Bellenor.Umbraco.SEO.Infrastructure;

namespace Bellenor.Umbraco.SEO.Services;

/// <summary>
/// Keeps <c>bellenorSeoPublicPageCache</c> in sync with the content tree. <see cref="RebuildAll"/>
/// rebuilds the whole table; <see cref="Upsert"/>/<see cref="Remove"/>/<see cref="RefreshProtectedStatus"/>
/// handle single-item changes.
/// </summary>
public class PublicSeoCacheService
{
    private readonly IScopeProvider _scopeProvider;
    private readonly IPublicAccessService _publicAccessService;
    private readonly IContentTypeService _contentTypeService;
    private readonly MarkdownContentService _markdownContentService;

    // cache a positive "table exists" result only. A false negative skips this request, which is
    // harmless; caching it would stick until the next recycle if the table appeared later.
    private static bool _tableReady;

    public PublicSeoCacheService(
        IScopeProvider scopeProvider,
        IPublicAccessService publicAccessService,
        IContentTypeService contentTypeService,
        MarkdownContentService markdownContentService)
    {
        _scopeProvider = scopeProvider;
        _publicAccessService = publicAccessService;
        _contentTypeService = contentTypeService;
        _markdownContentService = markdownContentService;
    }

    /// <summary>All cached rows, un-ordered.</summary>
    public IReadOnlyList<PublicSeoPageCacheDto> GetAll()
    {
        using IScope scope = _scopeProvider.CreateScope();
        // Complete is called even on this early return. Disposing an uncompleted Umbraco scope
        // marks the transaction for rollback, and that would undo an enclosing caller's scope too.
        if (!IsTableReady(scope.Database))
        {
            scope.Complete();
            return [];
        }

        List<PublicSeoPageCacheDto> rows = scope.Database.Fetch<PublicSeoPageCacheDto>(
            "SELECT * FROM bellenorSeoPublicPageCache");
        scope.Complete();
        return rows;
    }

    /// <summary>
    /// Number of cached rows. 0 when the table does not exist yet <b>or</b> when the cache holds no rows.
    /// </summary>
    public int Count()
    {
        using IScope scope = _scopeProvider.CreateScope();
        if (!IsTableReady(scope.Database))
        {
            scope.Complete();
            return 0;
        }

        var count = scope.Database.ExecuteScalar<int>("SELECT COUNT(*) FROM bellenorSeoPublicPageCache");
        scope.Complete();
        return count;
    }

    /// <summary>Replace the rows for one content item - one per culture, or a single row with culture ''.</summary>
    public void Upsert(
        IPublishedContent content,
        IUmbracoContext umbracoContext,
        string defaultCulture,
        bool computeLlmsSummary)
    {
        using IScope scope = _scopeProvider.CreateScope();
        if (!IsTableReady(scope.Database))
        {
            scope.Complete();
            return;
        }

        List<PublicSeoPageCacheDto> rows = BuildRows(content, umbracoContext, defaultCulture, computeLlmsSummary);
        // Rows are built before the delete, so anything BuildRows throws leaves the table
        // untouched. If an insert fails, the scope is disposed without Complete and the delete is
        // rolled back with it, so the item keeps its old rows.
        scope.Database.Execute(
            "DELETE FROM bellenorSeoPublicPageCache WHERE contentKey = @0",
            content.Key.ToString());
        foreach (PublicSeoPageCacheDto row in rows)
        {
            scope.Database.Insert(row);
        }

        scope.Complete();
    }

    public void Remove(Guid contentKey)
    {
        using IScope scope = _scopeProvider.CreateScope();
        if (!IsTableReady(scope.Database))
        {
            scope.Complete();
            return;
        }

        scope.Database.Execute(
            "DELETE FROM bellenorSeoPublicPageCache WHERE contentKey = @0",
            contentKey.ToString());
        scope.Complete();
    }

    /// <summary>
    /// Re-compute <c>isProtected</c> for every stored row.
    /// </summary>
    public void RefreshProtectedStatus()
    {
        using IScope scope = _scopeProvider.CreateScope();
        if (!IsTableReady(scope.Database))
        {
            scope.Complete();
            return;
        }

        // Protection is looked up by path, so it is the same for every culture row of an item.
        // DISTINCT gives one public-access check per content key, and the UPDATE then rewrites all
        // of that key's culture rows together.
        var paths = scope.Database.Fetch<PublicSeoPageCacheDto>(
            "SELECT DISTINCT contentKey, path FROM bellenorSeoPublicPageCache");
        foreach (PublicSeoPageCacheDto row in paths)
        {
            bool isProtected = _publicAccessService.IsProtected(row.Path).Success;
            scope.Database.Execute(
                "UPDATE bellenorSeoPublicPageCache SET isProtected = @0 WHERE contentKey = @1",
                isProtected,
                row.ContentKey);
        }

        scope.Complete();
    }

    /// <summary>Full truncate-and-rebuild. Returns (contentItems, rowsWritten).</summary>
    public (int Content, int Rows) RebuildAll(
        IUmbracoContext umbracoContext,
        IEnumerable<IPublishedContent> allPublished,
        string defaultCulture,
        bool computeLlmsSummary)
    {
        using IScope scope = _scopeProvider.CreateScope();
        if (!IsTableReady(scope.Database))
        {
            scope.Complete();
            return (0, 0);
        }

        // The truncate and every insert share one scope. A failure part-way rolls back to the
        // previous table rather than leaving it half-filled.
        scope.Database.Execute("DELETE FROM bellenorSeoPublicPageCache");

        var contentItems = 0;
        var rows = 0;
        foreach (IPublishedContent content in allPublished)
        {
            foreach (PublicSeoPageCacheDto row in BuildRows(content, umbracoContext, defaultCulture, computeLlmsSummary))
            {
                scope.Database.Insert(row);
                rows++;
            }

            // This counts every item passed in, including those that produced no rows (no URL, or
            // no published culture), so Content can exceed the number of distinct keys stored.
            contentItems++;
        }

        scope.Complete();
        return (contentItems, rows);
    }

    // ------------------------------------------------------------------
    // Per-item build
    // ------------------------------------------------------------------

    private List<PublicSeoPageCacheDto> BuildRows(
        IPublishedContent content,
        IUmbracoContext umbracoContext,
        string defaultCulture,
        bool computeLlmsSummary)
    {
        // Media resolution and the image/video payloads are culture-independent for the feeds this
        // table holds, so they are resolved once and stored on every row.
        var (images, videos) =
            SitemapService.GetMediaForContent(content, umbracoContext);
        // Empty media lists are stored as null rather than "[]".
        var imagesJson = images.Count > 0 ? JsonSerializer.Serialize(images) : null;
        var videosJson = videos.Count > 0 ? JsonSerializer.Serialize(videos) : null;

        var noIndex = content.Value<bool>("noIndex", defaultCulture);
        // Computed once and copied onto every culture row, matching how RefreshProtectedStatus
        // updates by content key.
        var isProtected = _publicAccessService.IsProtected(content.Path).Success;
        var sectionKeyRaw = LlmsTxtService.ResolveSectionKeyRaw(content);
        var canonicalOverride = content.Value<string?>("canonicalUrl", defaultCulture);

        var result = new List<PublicSeoPageCacheDto>();

        IReadOnlyDictionary<string, PublishedCultureInfo>? cultures = content.Cultures;
        if (cultures == null || cultures.Count == 0)
        {
            // Invariant (or no cultures published) - single row with culture ''.
            var url = PublishedContentEnumerator.ResolveAbsoluteUrl(content, defaultCulture);
            // Content with no resolvable URL gets no rows. Through Upsert this means any existing
            // rows for it are deleted and nothing replaces them.
            if (url == null)
            {
                return result;
            }

            var summary = computeLlmsSummary
                ? LlmsTxtService.ResolveSummary(content, _contentTypeService, _markdownContentService, null)
                : null;
            var isCanonical = canonicalOverride.IsNullOrWhiteSpace() || UrlsMatch(canonicalOverride!, url);
            result.Add(BuildDto(content, "", false, url, noIndex, isProtected, isCanonical, sectionKeyRaw, summary, imagesJson, videosJson));
        }
        else
        {
            foreach (var culture in cultures.Keys)
            {
                // Cultures can be listed while unpublished. They are skipped so the feeds never
                // point at unpublished variants.
                if (!content.IsPublished(culture))
                {
                    continue;
                }

                var url = content.Url(culture, UrlMode.Absolute);
                // Umbraco returns "#" when a variant has no routable URL, so it is treated the
                // same as empty.
                if (string.IsNullOrEmpty(url) || url == "#")
                {
                    continue;
                }

                // These override the default-culture values read above, so each culture row uses
                // its own noIndex and canonical setting. Only the invariant row keeps the
                // defaultCulture values.
                noIndex = content.Value<bool>("noIndex", culture);
                canonicalOverride = content.Value<string?>("canonicalUrl", culture);

                var summary = computeLlmsSummary
                    ? LlmsTxtService.ResolveSummary(content, _contentTypeService, _markdownContentService, culture)
                    : null;
                var isCanonical = canonicalOverride.IsNullOrWhiteSpace() || UrlsMatch(canonicalOverride!, url);
                result.Add(BuildDto(
                    content,
                    culture,
                    culture.Equals(defaultCulture, StringComparison.OrdinalIgnoreCase),
                    url,
                    noIndex,
                    isProtected,
                    isCanonical,
                    sectionKeyRaw,
                    summary,
                    imagesJson,
                    videosJson));
            }
        }

        ComputeRenderedFields(result, images, videos, defaultCulture);
        return result;
    }

    // ------------------------------------------------------------------
    // Pre-rendered output
    // ------------------------------------------------------------------

    /// <summary>
    /// Sitemap fragments and llms lines depend only on the entry set (or the entry), so they are
    /// rendered once here. Anything longer than 4000 characters is left null.
    /// </summary>
    private static void ComputeRenderedFields(
        List<PublicSeoPageCacheDto> rows,
        List<SitemapService.SitemapImageItem> images,
        List<SitemapService.SitemapVideoItem> videos,
        string defaultCulture)
    {
        if (rows.Count == 0)
        {
            return;
        }

        if (rows.Count >= 2)
        {
            // Multiple cultures: every row carries the full hreflang set, which is now known.
            // IReadOnlyList so the hreflang set is shared by reference across the handful of rows
            // instead of being copied into a fresh List<> for each one.
            IReadOnlyList<SitemapService.HreflangLink> hreflangLinks = rows
                .Select(r => new SitemapService.HreflangLink(r.Culture, r.Url))
                .ToList();
            // If the default culture has no row (unpublished or without a URL), x-default falls
            // back to the first row's URL. With rows for en-US and da and a default of de,
            // x-default is the en-US URL.
            var defaultUrl = hreflangLinks.FirstOrDefault(l => l.Locale.Equals(defaultCulture, StringComparison.OrdinalIgnoreCase))?.Url ?? hreflangLinks[0].Url;
            // Every row gets the same rows.Count + 1 links. With three cultures, each fragment
            // carries three hreflang links plus x-default.
            var withXDefault = hreflangLinks.Append(new SitemapService.HreflangLink("x-default", defaultUrl)).ToList();
            foreach (PublicSeoPageCacheDto row in rows)
            {
                var entry = new SitemapService.SitemapEntry(row.Url, row.LastModified, withXDefault, images, videos);
                SetRenderedXmlIfFits(row, SitemapService.RenderEntry(entry));
            }
        }
        else if (rows[0].Culture == "")
        {
            // Invariant content - no hreflang fragment.
            var entry = new SitemapService.SitemapEntry(rows[0].Url, rows[0].LastModified, [], images, videos);
            SetRenderedXmlIfFits(rows[0], SitemapService.RenderEntry(entry));
        }
        else
        {
            // Single culture - stored as an empty fragment.
            rows[0].RenderedXml = "";
        }

        // One line per row that has a summary; lines longer than 4000 characters are left null.
        foreach (PublicSeoPageCacheDto row in rows)
        {
            if (row.LlmsSummary == null)
            {
                continue;
            }

            var line = $"- [{row.Name}]({LlmsTxtService.BuildMarkdownUrl(row.Url)}): {row.LlmsSummary}";
            // An over-long line is left null, not truncated, so readers must treat null as "not
            // pre-rendered".
            if (line.Length <= PublicSeoPageCacheDto.RenderedFieldMaxLength)
            {
                row.LlmsMarkdownLine = line;
            }
        }
    }

    private static void SetRenderedXmlIfFits(PublicSeoPageCacheDto row, string xml)
    {
        // Same rule as the llms line: oversized XML leaves RenderedXml null. This is distinct from
        // the "" stored for single-culture rows.
        if (xml.Length <= PublicSeoPageCacheDto.RenderedFieldMaxLength)
        {
            row.RenderedXml = xml;
        }
    }

    /// <summary>
    /// The override may be null, so the trim uses ?. instead of failing. Callers check for blank
    /// overrides first anyway.
    /// </summary>
    private static bool UrlsMatch(string overrideUrl, string url) =>
        string.Equals(overrideUrl?.TrimEnd('/'), url.TrimEnd('/'), StringComparison.OrdinalIgnoreCase);

    private static PublicSeoPageCacheDto BuildDto(
        IPublishedContent content,
        string culture,
        bool isXDefault,
        string url,
        bool noIndex,
        bool isProtected,
        bool isCanonical,
        string? schemaPageType,
        string? llmsSummary,
        string? imagesJson,
        string? videosJson) => new()
    {
        ContentKey = content.Key.ToString(),
        ContentId = content.Id,
        Culture = culture,
        IsXDefault = isXDefault,
        Url = url,
        Name = !string.IsNullOrEmpty(culture) && content.Cultures.TryGetValue(culture, out PublishedCultureInfo cultureInfo)
            ? cultureInfo.Name
            : content.Name ?? "",
        Path = content.Path,
        LastModified = content.UpdateDate,
        NoIndex = noIndex,
        IsProtected = isProtected,
        IsCanonical = isCanonical,
        SchemaPageType = schemaPageType,
        LlmsSummary = llmsSummary,
        SitemapImagesJson = imagesJson,
        SitemapVideosJson = videosJson
    };

    /// <summary>
    /// Checks that the cache table exists; a positive result is kept for the lifetime of the process.
    /// </summary>
    private static bool IsTableReady(IUmbracoDatabase db)
    {
        // This flag is static, so it is shared by all instances. It only ever goes from false to
        // true, so concurrent checks at worst repeat the schema query.
        if (_tableReady)
        {
            return true;
        }

        var exists = db.SqlContext.SqlSyntax.GetTablesInSchema(db)
            .Any(t => t.InvariantEquals("bellenorSeoPublicPageCache"));
        if (exists)
        {
            _tableReady = true;
        }

        return exists;
    }
}
