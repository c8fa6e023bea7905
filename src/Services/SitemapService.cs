using System.Globalization;
using System.Security;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Umbraco.Cms.Core.Models.PublishedContent;
using Umbraco.Cms.Core.PublishedCache;
using Umbraco.Cms.Core.Services;
using Umbraco.Cms.Core.Web;
using Umbraco.Extensions;
using Bellenor.Umbraco.SEO.Infrastructure;

namespace Bellenor.Umbraco.SEO.Services;

/// <summary>
/// Builds and serves a chunked <c>sitemap.xml</c> from the public SEO page cache and stores it in the
/// key-value store. Multi-language pages get <c>&lt;xhtml:link rel="alternate"&gt;</c> hreflang
/// alternates; image and video media are emitted through the image/video sitemap extensions.
/// </summary>
public class SitemapService
{
    private const string ChunkKeyPrefix = "Bellenor.Umbraco.SEO.SitemapChunk.";
    private const string MetaKey = "Bellenor.Umbraco.SEO.SitemapMeta";

    // Single-blob keys written by older versions — read as a fallback so a sitemap generated before
    // the chunked format still serves until the next rebuild writes the new keys.
    private const string LegacyXmlKey = "Bellenor.Umbraco.SEO.Sitemap";

    /// <summary>
    /// Maximum <c>&lt;url&gt;</c> entries written into one <c>&lt;urlset&gt;</c>.
    /// </summary>
    internal const int MaxUrlsPerChunk = 50_000; // sitemap-protocol spec cap

    /// <summary>
    /// Largest rendered size of one <c>&lt;urlset&gt;</c> body.
    /// </summary>
    internal const int MaxChunkBodyChars = 45_000_000;

    private readonly IKeyValueService _keyValueService;
    private readonly PublicSeoCacheService _publicCacheService;
    private readonly ILanguageService _languageService;
    private readonly ILogger<SitemapService> _logger;

    public SitemapService(
        IKeyValueService keyValueService,
        PublicSeoCacheService publicCacheService,
        ILanguageService languageService,
        ILogger<SitemapService> logger)
    {
        _keyValueService = keyValueService;
        _publicCacheService = publicCacheService;
        _languageService = languageService;
        _logger = logger;
    }

    /// <summary>
    /// Current sitemap as cached by the latest regeneration.
    /// <para>
    /// Returns a null result on a cold cache (before the first rebuild has run).
    /// <see cref="CurrentResult.Corrupted"/> distinguishes a missing cache from a present but unreadable one.
    /// </para>
    /// </summary>
    public CurrentResult GetCurrent()
    {
        // Corrupted is passed through only when the meta itself failed to read.
        var (meta, corrupted) = GetParsedMetaWithStatus();
        if (meta is null)
            return new CurrentResult(null, corrupted);

        var chunk = GetChunkValue(0);
        // Meta present but chunk 0 missing (and no legacy blob) is reported as a cold cache, not
        // corruption.
        if (chunk is null)
            return new CurrentResult(null, false);

        return new CurrentResult(new SitemapResult(chunk, meta.GeneratedAt, meta.PageCount, meta.ChunkCount), false);
    }

    /// <summary>
    /// The <c>&lt;urlset&gt;</c> body of one storage chunk, or <c>null</c> when the sitemap has no such
    /// chunk — no sitemap cached, or the index is outside the stored chunk count.
    /// </summary>
    /// <remarks>
    /// Reads only the meta and that chunk's own cache row, so the cost per route does not grow with
    /// the total chunk count.
    /// </remarks>
    public string? GetChunk(int index)
    {
        var meta = GetParsedMeta();
        // Indexes are zero-based: valid values run from 0 to ChunkCount - 1.
        if (meta is null || index < 0 || index >= meta.ChunkCount)
            return null;

        return GetChunkValue(index);
    }

    /// <summary>
    /// Reads chunk <paramref name="index"/>'s own cache row, with the pre-chunking single-blob key as
    /// the fallback.
    /// </summary>
    private string? GetChunkValue(int index)
    {
        var chunk = _keyValueService.GetValue(ChunkKeyPrefix + index);
        // Empty is treated like missing, which is how cleared tail chunks read back.
        if (!string.IsNullOrEmpty(chunk))
            return chunk;

        // Older builds wrote one blob; serve it until the next rebuild replaces it with chunks.
        return index == 0 ? _keyValueService.GetValue(LegacyXmlKey) : null;
    }

    /// <summary>
    /// Renders the <c>sitemapindex</c> listing each storage chunk's <c>sitemap-{n}.xml</c> address, or
    /// null when no sitemap has been cached.
    /// </summary>
    public string? GetSitemapIndexXml(string baseUrl)
    {
        var meta = GetParsedMeta();
        if (meta is null)
            return null;

        // The index lists every chunk so nothing in the sitemap is undiscoverable.
        var sb = new StringBuilder();
        sb.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
        sb.AppendLine("<sitemapindex xmlns=\"http://www.sitemaps.org/schemas/sitemap/0.9\">");

        // Addresses are numbered from 1, so ChunkCount chunks give sitemap-1.xml through
        // sitemap-{ChunkCount}.xml.
        for (var i = 1; i <= meta.ChunkCount; i++)
        {
            sb.AppendLine("  <sitemap>");
            // Trailing slashes are trimmed from the base so the path never gets a doubled slash.
            sb.AppendLine($"    <loc>{SecurityElement.Escape($"{baseUrl.TrimEnd('/')}/sitemap-{i}.xml")}</loc>");
            // Every index entry carries the same lastmod, the generation date of the whole
            // sitemap.
            sb.AppendLine($"    <lastmod>{meta.GeneratedAt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}</lastmod>");
            sb.AppendLine("  </sitemap>");
        }

        sb.AppendLine("</sitemapindex>");
        return sb.ToString();
    }

    /// <summary>
    /// Chunks in the cached sitemap — 0 when none is cached. Lets a caller treat "no sitemap" and
    /// "sitemap with N chunks" without reading bodies.
    /// </summary>
    /// <remarks>
    /// Reads only the meta blob and uses the same count the index lists, so it always matches the
    /// number of <c>&lt;sitemap&gt;</c> entries in <see cref="GetSitemapIndexXml"/>.
    /// </remarks>
    public int GetChunkCount() => GetParsedMeta()?.ChunkCount ?? 0;

    /// <summary>
    /// The stored, envelope-unwrapped sitemap meta.
    /// </summary>
    private SitemapMeta? GetParsedMeta() => GetParsedMetaWithStatus().Meta;

    /// <summary>
    /// Reads the stored meta through the shared JSON boundary; <c>Corrupted</c> is set when the stored
    /// value could not be read.
    /// </summary>
    private (SitemapMeta? Meta, bool Corrupted) GetParsedMetaWithStatus() =>
        JsonBlobCache.Deserialize<SitemapMeta>(
            _keyValueService.GetValue(MetaKey), _logger, "sitemap metadata",
            UpgradeMeta, 1);

    /// <summary>
    /// Meta rows written before chunking had no chunk count. They represent a single-chunk sitemap,
    /// so they default to one chunk rather than zero.
    /// </summary>
    private static SitemapMeta UpgradeMeta(SitemapMeta meta, int storedVersion) =>
        meta.ChunkCount == 0 ? meta with { ChunkCount = 1 } : meta;

    /// <summary>
    /// Stored sitemap metadata: when it was generated and how many pages and chunks it holds.
    /// </summary>
    private record SitemapMeta(DateTime GeneratedAt, int PageCount, int ChunkCount);

    /// <summary>
    /// A null Result with Corrupted false means either nothing has been generated or chunk 0 could
    /// not be read.
    /// </summary>
    public record CurrentResult(SitemapResult? Result, bool Corrupted);

    /// <summary>
    /// Regenerates the sitemap from the public page cache and stores its chunks and meta.
    /// </summary>
    /// <remarks>
    /// Pages marked no-index, protected or non-canonical are excluded. Rows are grouped per content
    /// item; a group with several culture rows gets hreflang alternates, with the <c>x-default</c>
    /// alternate pointing at the site's default-language page.
    /// </remarks>
    public SitemapResult Generate()
    {
        // Blocks on the async language lookup. When it yields no language, the culture is empty
        // and the x-default match below falls back to the first row.
        var defaultCulture = _languageService.GetDefaultLanguageAsync().GetAwaiter().GetResult()?.IsoCode ?? string.Empty;

        // A null IsCanonical counts as canonical, so only rows explicitly marked non-canonical are
        // dropped.
        var indexable = _publicCacheService.GetAll()
            .Where(r => !r.NoIndex && !r.IsProtected && (r.IsCanonical ?? true))
            .ToList();

        // Every rendered entry, rendered eagerly so each chunk's XML can be measured and the body size
        // held to the chunk budget.
        var entries = new List<(string Url, string XmlFragment)>();

        foreach (var group in indexable.GroupBy(r => r.ContentKey))
        {
            var groupRows = group.ToList();

            // Pre-rendered path: every row carries its own RenderedXml.
            if (groupRows.All(r => r.RenderedXml is not null))
            {
                foreach (var row in groupRows)
                {
                    if (!string.IsNullOrEmpty(row.RenderedXml))
                    {
                        entries.Add((row.Url, row.RenderedXml));
                    }
                }
                continue;
            }

            // Fallback path (no RenderedXml yet): read cached media, build hreflang, render on the fly.
            var images = DeserializeMedia<SitemapImageItem>(groupRows[0].SitemapImagesJson!);
            var videos = DeserializeMedia<SitemapVideoItem>(groupRows[0].SitemapVideosJson!);
            var lastModified = groupRows[0].LastModified;

            if (groupRows.Count >= 2)
            {
                // Multi-culture page: emit hreflang alternates. One alternate per page
                // row; the default-language page becomes the x-default target.
                var hreflang = groupRows
                    .Select(r => new HreflangLink(r.Culture, r.Url))
                    .ToList();

                // x-default → prefer the page matching the site's default-language culture.
                var defaultPage = hreflang.FirstOrDefault(l =>
                    l.Locale.Equals(defaultCulture, StringComparison.OrdinalIgnoreCase));
                // When no row's culture matches the default language, x-default points at the
                // first row in cache order.
                var xDefaultUrl = defaultPage?.Url ?? hreflang[0].Url;
                // The same list, including x-default, goes on every culture's entry. With three
                // culture rows, each entry carries four alternates.
                hreflang.Add(new HreflangLink("x-default", xDefaultUrl));

                foreach (var row in groupRows)
                {
                    var entry = new SitemapEntry(row.Url, lastModified, hreflang, images, videos);
                    entries.Add((row.Url, RenderEntry(entry)));
                }
            }
            else
            {
                // Single row: only a non-variant page (Culture is "") gets an entry, without hreflang.
                if (groupRows[0].Culture == string.Empty)
                {
                    var entry = new SitemapEntry(groupRows[0].Url, lastModified, Array.Empty<HreflangLink>(), images, videos);
                    entries.Add((groupRows[0].Url, RenderEntry(entry)));
                }
            }
        }

        // Stable order by URL.
        entries.Sort((a, b) => StringComparer.OrdinalIgnoreCase.Compare(a.Url, b.Url));

        // Split into chunks so that no chunk has more than MaxUrlsPerChunk URLs and no chunk body
        // exceeds MaxChunkBodyChars. An entry is never split across chunks; an oversized lone entry
        // is placed alone in its own chunk.
        var chunks = new List<List<(string Url, string XmlFragment)>>();
        var current = new List<(string Url, string XmlFragment)>();
        var currentChars = 0;

        foreach (var entry in entries)
        {
            // The Count > 0 guard lets an entry larger than the whole budget still land, alone, in
            // a fresh chunk. For example, entries of 30M and 20M chars go into separate chunks. A
            // count of 50,000 also closes the chunk, so the 50,001st entry starts chunk two.
            if (current.Count > 0 &&
                (current.Count >= MaxUrlsPerChunk ||
                 currentChars + entry.XmlFragment.Length > MaxChunkBodyChars))
            {
                chunks.Add(current);
                current = new List<(string Url, string XmlFragment)>();
                currentChars = 0;
            }

            current.Add(entry);
            currentChars += entry.XmlFragment.Length;
        }

        // Runs even when there are no entries, so urlSets[0] below always exists and the sitemap
        // is a valid empty urlset.
        chunks.Add(current); // always at least one (possibly empty) chunk

        var urlSets = chunks.Select(BuildUrlsetXml).ToList();

        var generatedAt = DateTime.UtcNow;
        // Counts URL entries, not content items: a page in three cultures adds 3.
        var pageCount = entries.Count;
        // Read before anything is written, so it still holds the previous run's count.
        var previousChunkCount = GetParsedMeta()?.ChunkCount ?? 0;

        // Chunks are written before the meta, so a larger new count is only published after its
        // chunk rows exist.
        for (var i = 0; i < urlSets.Count; i++)
            _keyValueService.SetValue(ChunkKeyPrefix + i, urlSets[i]);

        // A regeneration with fewer chunks must not leave the previous run's tail in cache, or the
        // index would advertise a sitemap-3.xml whose file no longer exists.
        for (var i = urlSets.Count; i < previousChunkCount; i++)
            _keyValueService.SetValue(ChunkKeyPrefix + i, string.Empty);

        var meta = new SitemapMeta(generatedAt, pageCount, urlSets.Count);
        // Written last; readers holding the old count during the run may see new or cleared chunk
        // rows.
        _keyValueService.SetValue(MetaKey, JsonBlobCache.Serialize(meta, 1));

        return new SitemapResult(urlSets[0], generatedAt, pageCount, urlSets.Count);
    }

    internal record SitemapEntry(
        string Url,
        DateTime LastMod,
        IReadOnlyList<HreflangLink> Hreflang,
        IReadOnlyList<SitemapImageItem> Images,
        IReadOnlyList<SitemapVideoItem> Videos);

    internal record HreflangLink(string Locale, string Url);

    /// <summary>
    /// A <c>&lt;image:image&gt;</c> sitemap entry for an image referenced by a page.
    /// </summary>
    internal record SitemapImageItem(string Loc, string? Title, string? Caption);

    /// <summary>
    /// A <c>&lt;video:video&gt;</c> sitemap entry for a Video media item referenced by a page.
    /// </summary>
    internal record SitemapVideoItem(string ContentLoc, string ThumbnailLoc, string Title, string Description);

    /// <summary>
    /// Renders a single <c>&lt;url&gt;</c> entry from a fully assembled entry (URL, lastmod, hreflang links, images, videos).
    /// </summary>
    internal static string RenderEntry(SitemapEntry entry)
    {
        var xml = new StringBuilder();
        xml.AppendLine("  <url>");
        // Every text and attribute value is escaped, so &, <, > and quotes in URLs or media titles
        // cannot break the XML.
        xml.AppendLine($"    <loc>{SecurityElement.Escape(entry.Url)}</loc>");
        xml.AppendLine($"    <lastmod>{entry.LastMod.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}</lastmod>");

        foreach (var link in entry.Hreflang)
            xml.AppendLine($"    <xhtml:link rel=\"alternate\" hreflang=\"{SecurityElement.Escape(link.Locale)}\" href=\"{SecurityElement.Escape(link.Url)}\"/>");

        foreach (var img in entry.Images)
        {
            xml.AppendLine("    <image:image>");
            xml.AppendLine($"      <image:loc>{SecurityElement.Escape(img.Loc)}</image:loc>");
            // Title and caption are optional and omitted when null. The video fields below are
            // always written.
            if (img.Title is not null)
                xml.AppendLine($"      <image:title>{SecurityElement.Escape(img.Title)}</image:title>");
            if (img.Caption is not null)
                xml.AppendLine($"      <image:caption>{SecurityElement.Escape(img.Caption)}</image:caption>");
            xml.AppendLine("    </image:image>");
        }

        foreach (var vid in entry.Videos)
        {
            xml.AppendLine("    <video:video>");
            xml.AppendLine($"      <video:thumbnail_loc>{SecurityElement.Escape(vid.ThumbnailLoc)}</video:thumbnail_loc>");
            xml.AppendLine($"      <video:title>{SecurityElement.Escape(vid.Title)}</video:title>");
            xml.AppendLine($"      <video:description>{SecurityElement.Escape(vid.Description)}</video:description>");
            xml.AppendLine($"      <video:content_loc>{SecurityElement.Escape(vid.ContentLoc)}</video:content_loc>");
            xml.AppendLine("    </video:video>");
        }

        xml.AppendLine("  </url>");
        return xml.ToString();
    }

    // Builds one complete <urlset> body from already-rendered <url> entries, declaring the
    // xhtml / image / video namespaces only when the entries actually use them.
    private static string BuildUrlsetXml(List<(string Url, string XmlFragment)> group)
    {
        // Each chunk is a standalone document, so namespace needs are detected per chunk from the
        // rendered text.
        var needsXhtml = group.Any(g => g.XmlFragment.Contains("xhtml:link", StringComparison.Ordinal));
        var needsImage = group.Any(g => g.XmlFragment.Contains("image:image", StringComparison.Ordinal));
        var needsVideo = group.Any(g => g.XmlFragment.Contains("video:video", StringComparison.Ordinal));

        var sb = new StringBuilder();
        sb.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
        sb.Append("<urlset xmlns=\"http://www.sitemaps.org/schemas/sitemap/0.9\"");
        if (needsXhtml) sb.Append(" xmlns:xhtml=\"http://www.w3.org/1999/xhtml\"");
        if (needsImage) sb.Append(" xmlns:image=\"http://www.google.com/schemas/sitemap-image/1.1\"");
        if (needsVideo) sb.Append(" xmlns:video=\"http://www.google.com/schemas/sitemap-video/1.1\"");
        sb.AppendLine(">");

        foreach (var e in group)
        {
            sb.Append(e.XmlFragment);
        }

        sb.AppendLine("</urlset>");

        return sb.ToString();
    }

    /// <summary>
    /// Matches a media picker <c>udi</c> property's media GUID inside a property's serialised value.
    /// </summary>
    private static readonly Regex MediaUdiPattern = new(
        @"umb://media/([a-f0-9]+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Matches a media picker <c>mediaKey</c> property's media GUID inside a property's serialised value.
    /// </summary>
    private static readonly Regex MediaKeyPattern = new(
        @"""mediaKey""\s*:\s*""([a-f0-9\-]+)""", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Resolves sitemap image and video metadata for a page from the media references found in its
    /// properties' source values.
    /// </summary>
    /// <remarks>
    /// Both the <c>umb://media/…</c> UDI form and the <c>"mediaKey": "…"</c> GUID form are scanned.
    /// Each GUID that resolves to a media node with a usable absolute URL contributes at most one entry.
    /// </remarks>
    internal static (List<SitemapImageItem> Images, List<SitemapVideoItem> Videos) GetMediaForContent(
        IPublishedContent content,
        IUmbracoContext context)
    {
        var images = new List<SitemapImageItem>();
        var videos = new List<SitemapVideoItem>();
        var seenGuids = new HashSet<Guid>();

        // Scan all cultures of the content.
        var cultures = content.Cultures.Count > 0
            ? content.Cultures.Keys.Cast<string?>()
            : new string?[] { null };

        foreach (var prop in content.Properties)
        {
            foreach (var culture in cultures)
            {
                // GetSourceValue returns the raw serialised value of each property.
                var raw = prop.GetSourceValue(culture)?.ToString();
                if (string.IsNullOrEmpty(raw))
                    continue;

                // Both the raw-UDI and the saved mediaKey forms represent a real media reference.
                foreach (Match m in Enumerable.Concat(
                    MediaUdiPattern.Matches(raw).Cast<Match>(),
                    MediaKeyPattern.Matches(raw).Cast<Match>()))
                {
                    // seenGuids spans all properties, cultures and both patterns, so a media item
                    // referenced several times, or in both forms, is added once. Unresolvable
                    // GUIDs are also marked seen and are not retried.
                    if (!Guid.TryParse(m.Groups[1].Value, out var guid) || !seenGuids.Add(guid))
                        continue;

                    var mediaNode = context.Media?.GetById(guid);
                    if (mediaNode is null)
                        continue;

                    var mediaUrl = mediaNode.Url(mode: UrlMode.Absolute);
                    // "#" is treated as no URL, like an empty one.
                    if (string.IsNullOrEmpty(mediaUrl) || mediaUrl == "#")
                        continue;

                    // Discriminate by the media item's content type, not the file extension.
                    var mediaTypeAlias = mediaNode.ContentType.Alias;
                    // Both the Image and the vector-graphics types are emitted as images.
                    if (mediaTypeAlias.Equals("Image", StringComparison.OrdinalIgnoreCase) ||
                        mediaTypeAlias.Equals("umbracoMediaVectorGraphics", StringComparison.OrdinalIgnoreCase))
                    {
                        var title = string.IsNullOrWhiteSpace(mediaNode.Name) ? null : mediaNode.Name;
                        // The alt value, when present, becomes the caption; a whitespace-only
                        // value gives none.
                        var alternateText = mediaNode.Value<string>("alt");
                        var caption = string.IsNullOrWhiteSpace(alternateText) ? null : alternateText;
                        images.Add(new SitemapImageItem(mediaUrl, title, caption));
                    }
                    else if (mediaTypeAlias.Equals("umbracoMediaVideo", StringComparison.OrdinalIgnoreCase) ||
                             mediaTypeAlias.Equals("Video", StringComparison.OrdinalIgnoreCase))
                    {
                        // Without a thumbnail the <video:thumbnail_loc> field can't be filled,
                        // so the item is skipped.
                        var thumbnailUrl = GetVideoThumbnailUrl(mediaNode, context);
                        if (thumbnailUrl is null)
                            continue;

                        // Title and description are always written for videos, so they fall back
                        // to "Video" and to the title respectively.
                        var title = string.IsNullOrWhiteSpace(mediaNode.Name) ? "Video" : mediaNode.Name!;
                        var videoCaption = mediaNode.Value<string>("description");
                        var description = string.IsNullOrWhiteSpace(videoCaption) ? title : videoCaption;
                        videos.Add(new SitemapVideoItem(mediaUrl, thumbnailUrl, title, description));
                    }
                    // Any other media type is omitted.
                }
            }
        }

        return (images, videos);
    }

    /// <summary>
    /// Reads a Video media item's thumbnail URL, or null when the item has none — the caller
    /// omits the <c>&lt;video:video&gt;</c> entry in that case. Candidate property aliases are
    /// tried in order and any property that yields no usable URL falls through to the next.
    /// </summary>
    private static string? GetVideoThumbnailUrl(IPublishedContent video, IUmbracoContext context)
    {
        // The order matters: the first alias that resolves to a node with a usable URL wins, even
        // if later aliases are also set.
        foreach (var alias in new[] { "thumbnail", "umbracoThumbnail", "thumbnailImage" })
        {
            var thumbnailNode = video.Value<IPublishedContent>(alias);
            if (thumbnailNode is null)
                continue;

            var url = thumbnailNode.Url(mode: UrlMode.Absolute);
            if (!string.IsNullOrEmpty(url) && url != "#")
                return url;
        }

        return null;
    }

    private List<T> DeserializeMedia<T>(string json)
    {
        // Null JSON yields an empty list rather than throwing, so a row with no media sidecar
        // still renders.
        if (json == null) return new List<T>();
        try
        {
            // A JSON literal null deserialises to null and is mapped to an empty list as well.
            return JsonSerializer.Deserialize<List<T>>(json) ?? new List<T>();
        }
        catch (JsonException ex)
        {
            // A corrupted media sidecar means image/video metadata vanishes from sitemap entries.
            // The [] fallback keeps the page in the sitemap, and the warning keeps it diagnosable.
            _logger.LogWarning(ex, "Bellenor SEO: corrupted cached media JSON for a sitemap entry — treating as none.");
            return new List<T>();
        }
    }
}
