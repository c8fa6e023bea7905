using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Umbraco.Cms.Core.Models.PublishedContent;
using Umbraco.Cms.Core.PublishedCache;
using Umbraco.Cms.Core.Services;
using Umbraco.Cms.Core.Services.Navigation;
using Umbraco.Cms.Core.Web;
using Umbraco.Extensions;
using Bellenor.Umbraco.SEO.Infrastructure;
using Bellenor.Umbraco.SEO.Models;

namespace Bellenor.Umbraco.SEO.Services;

/// <summary>
/// Generates and persists llms.txt. The generated text and its metadata live in key-value store
/// entries.
/// </summary>
public class LlmsTxtService
{
    private const string TextKey = "Bellenor.Umbraco.SEO.LlmsTxt";
    private const string MetaKey = "Bellenor.Umbraco.SEO.LlmsTxtMeta";
    private const int SummaryMaxLength = 150;
    private const string FallbackSectionKey = "Pages";

    private readonly IKeyValueService _keyValueService;
    private readonly PublicSeoCacheService _publicCacheService;
    private readonly IUmbracoContextFactory _contextFactory;
    private readonly IDocumentNavigationQueryService _navigationQueryService;
    private readonly ILanguageService _languageService;
    private readonly IGlobalSeoSettingsService _globalSeoSettingsService;
    private readonly ILogger<LlmsTxtService> _logger;

    public LlmsTxtService(
        IKeyValueService keyValueService,
        PublicSeoCacheService publicCacheService,
        IUmbracoContextFactory contextFactory,
        IDocumentNavigationQueryService navigationQueryService,
        ILanguageService languageService,
        IGlobalSeoSettingsService globalSeoSettingsService,
        ILogger<LlmsTxtService> logger)
    {
        _keyValueService = keyValueService;
        _publicCacheService = publicCacheService;
        _contextFactory = contextFactory;
        _navigationQueryService = navigationQueryService;
        _languageService = languageService;
        _globalSeoSettingsService = globalSeoSettingsService;
        _logger = logger;
    }

    /// <summary>
    /// The currently persisted llms.txt and its metadata. The result is <c>null</c> when nothing
    /// has been stored yet; <c>Corrupted</c> is set when the stored metadata cannot be read.
    /// </summary>
    public CurrentResult GetCurrent()
    {
        var text = _keyValueService.GetValue(TextKey);
        var metaJson = _keyValueService.GetValue(MetaKey);

        // Text and metadata are both required. If either entry is missing, the result is "nothing
        // stored", not corrupted.
        if (text is null || metaJson is null)
        {
            return new CurrentResult(null, Corrupted: false);
        }

        var (meta, corrupted) = JsonBlobCache.Deserialize<LlmsTxtMeta>(
            metaJson, _logger, "llms.txt metadata");
        if (corrupted)
        {
            return new CurrentResult(null, Corrupted: true);
        }

        // Metadata that deserializes to null without being flagged as corrupt also yields a null
        // result.
        return new CurrentResult(
            meta is null ? null : new LlmsTxtResult(text, meta.GeneratedAt, meta.PageCount),
            Corrupted: false);
    }

    public LlmsTxtResult Generate()
    {
        // The async language lookup is blocked on synchronously because this method is
        // synchronous.
        var defaultLanguage = _languageService.GetDefaultLanguageAsync().GetAwaiter().GetResult();
        var defaultCulture = defaultLanguage?.IsoCode ?? "";

        var sections = new Dictionary<string, List<string>>();
        var pageCount = 0;

        var candidates = _publicCacheService.GetAll()
            .Where(r => !r.NoIndex && !r.IsProtected)
            .GroupBy(r => r.ContentKey);

        foreach (var group in candidates)
        {
            // One row per content item: the default-culture variant wins, then the invariant row
            // (empty culture), then whichever row comes first. When no default language exists the
            // culture is empty, so invariant rows match the first test.
            var dto = group.FirstOrDefault(r => r.Culture.Equals(defaultCulture, StringComparison.OrdinalIgnoreCase))
                      ?? group.FirstOrDefault(r => r.Culture == "")
                      ?? group.First();

            var sectionKey = dto.SchemaPageType ?? FallbackSectionKey;
            // Section keys are matched case-sensitively here, although OrderedSectionKeys sorts
            // unknown keys case-insensitively.
            if (!sections.TryGetValue(sectionKey, out var lines))
            {
                sections[sectionKey] = lines = new List<string>();
            }

            // Cached rows without LlmsMarkdownLine get the line built on the fly.
            lines.Add(dto.LlmsMarkdownLine
                      ?? $"- [{dto.Name}]({BuildMarkdownUrl(dto.Url)}): {dto.LlmsSummary ?? string.Empty}");
            // Counts content items after grouping, not culture rows, and only those not excluded
            // as no-index or protected.
            pageCount++;
        }

        string? activeAreaRootName = null;
        using (var contextRef = _contextFactory.EnsureUmbracoContext())
        {
            var contentCache = contextRef.UmbracoContext.Content;
            if (contentCache != null && _navigationQueryService.TryGetRootKeys(out var rootKeys))
            {
                // The first root in navigation order that yields a name is used. Roots that throw
                // or resolve to null are skipped, and if none yields a name the header falls back
                // to an empty name.
                activeAreaRootName = rootKeys
                    .Select(key =>
                    {
                        try
                        {
                            // A multilingual root is named in the default language.
                            var root = contentCache.GetById(key);
                            // A root without a default-culture variant falls back to its invariant
                            // Name.
                            return root is not null && root.Cultures.TryGetValue(defaultCulture, out var cultureInfo)
                                ? cultureInfo.Name
                                : root?.Name;
                        }
                        catch
                        {
                            // Cache not yet primed for this root; skip and try the next one.
                            return null;
                        }
                    })
                    .FirstOrDefault(name => name is not null);
            }
        }

        var text = BuildText(sections, activeAreaRootName);
        var generatedAt = DateTime.UtcNow;

        // Text is written before metadata. GetCurrent reports nothing until both entries exist.
        _keyValueService.SetValue(TextKey, text);
        _keyValueService.SetValue(MetaKey, JsonBlobCache.Serialize(new LlmsTxtMeta(generatedAt, pageCount), 1));

        return new LlmsTxtResult(text, generatedAt, pageCount);
    }

    /// <summary>
    /// Converts an absolute public URL into its markdown-agent equivalent: the site root gets
    /// "/index.md", any other page gets ".md" appended.
    /// </summary>
    internal static string BuildMarkdownUrl(string url)
    {
        var trimmed = url.TrimEnd('/');

        // Root content URL (no path segments) — accept both "/" and "" as the absolute path.
        return Uri.TryCreate(url, UriKind.Absolute, out var absolute) &&
               absolute.AbsolutePath is "/" or ""
            ? trimmed + "/index.md"
            : trimmed + ".md";
    }

    /// <summary>
    /// The raw schemaPageType stored in the document's schema data, without any label fallback,
    /// so that the caller's <c>?? FallbackSectionKey</c> fallback applies to a missing value.
    /// </summary>
    internal static string? ResolveSectionKeyRaw(IPublishedContent content)
    {
        // SchemaStatusEvaluator.TryResolveSchemaData already extracts the same raw strings.
        return SchemaStatusEvaluator.TryResolveSchemaData(content) is { } data
            ? data.PageType
            : null;
    }

    /// <summary>
    /// Plain-text summary of a page for llms.txt: metaPageDescription when set, otherwise a
    /// plain-text rendering of the page markdown, truncated to 150 characters.
    /// </summary>
    internal static string ResolveSummary(
        IPublishedContent content,
        IContentTypeService contentTypeService,
        MarkdownContentService markdownContentService,
        string culture)
    {
        var metaDescription = content.Value<string>("metaPageDescription", culture);
        if (!string.IsNullOrWhiteSpace(metaDescription))
        {
            var trimmedDescription = metaDescription.Trim();
            // A 200-character description becomes its first 150 characters, with trailing spaces
            // trimmed, plus "…". The result is therefore at most 151 characters.
            return trimmedDescription.Length <= SummaryMaxLength
                ? trimmedDescription
                : trimmedDescription[..SummaryMaxLength].TrimEnd() + "…";
        }

        // Without a resolvable content type no markdown can be built, so the summary is empty.
        var contentType = contentTypeService.Get(content.ContentType.Id);
        if (contentType is null)
        {
            return string.Empty;
        }

        var markdown = markdownContentService.BuildPageMarkdown(content, contentType, culture);

        return markdown is not null
            ? PlainTextSummary(markdown, SummaryMaxLength)
            : string.Empty;
    }

    private static readonly Regex MarkdownLinkPattern = new(@"\[([^\]]+)\]\([^)]+\)", RegexOptions.Compiled);
    private static readonly Regex MarkdownSymbolPattern = new(@"[#*`>~_]", RegexOptions.Compiled);
    private static readonly Regex WhitespacePattern = new(@"\s+", RegexOptions.Compiled);

    private static string PlainTextSummary(string markdown, int maxLength)
    {
        // Link *text* is link content; only the raw [text](url) syntax and formatting
        // characters (#, *, `, >, ~, _) are stripped.
        var plainText = MarkdownLinkPattern.Replace(markdown, "$1");
        plainText = MarkdownSymbolPattern.Replace(plainText, "");
        // Newlines collapse to single spaces as well, keeping the summary on one line.
        plainText = WhitespacePattern.Replace(plainText, " ").Trim();

        return plainText.Length <= maxLength
            ? plainText
            : plainText[..maxLength].TrimEnd() + "…";
    }

    private string BuildText(Dictionary<string, List<string>> sections, string? rootName)
    {
        var sb = new StringBuilder();
        var settings = _globalSeoSettingsService.GetSettings();

        // A single site or no configured schema name uses the root-name header.
        // An unnamed site root (null) degrades to the empty-name header.
        var headerName = settings.SiteType == SiteSchemaType.None || string.IsNullOrWhiteSpace(settings.SchemaEntityName)
            ? rootName ?? string.Empty
            : settings.SchemaEntityName;

        sb.AppendLine($"# {headerName}");

        if (!string.IsNullOrWhiteSpace(settings.SchemaDescription))
        {
            sb.AppendLine();
            sb.AppendLine($"> {settings.SchemaDescription}");
        }

        foreach (var key in OrderedSectionKeys(sections.Keys))
        {
            if (sections.TryGetValue(key, out var lines))
            {
                sb.AppendLine();
                sb.AppendLine($"## {key}");
                foreach (var line in lines)
                {
                    sb.AppendLine(line);
                }
            }
        }

        // Trailing blank lines are dropped and the file always ends with exactly one "\n".
        return sb.ToString().TrimEnd() + "\n";
    }

    /// <summary>
    /// Enum value order, then anything else alphabetically — the resilience case (a stored
    /// value outside the enum, e.g. after a rollback) — then the fallback last.
    /// Only sections actually present are emitted.
    /// </summary>
    private static IEnumerable<string> OrderedSectionKeys(IEnumerable<string> presentKeys)
    {
        // This is a copy, so removing keys here leaves the caller's dictionary untouched.
        var remaining = presentKeys.ToHashSet();
        var ordered = new List<string>();

        foreach (var type in Enum.GetValues<PageSchemaType>())
        {
            // None never gets an enum-order slot, so a stored "None" key is sorted alphabetically
            // with the other unknown keys.
            if (type == PageSchemaType.None)
            {
                continue;
            }

            var key = type.ToString();
            if (remaining.Remove(key))
            {
                ordered.Add(key);
            }
        }

        // The fallback is pulled out before the alphabetical pass so it is appended last, after
        // any unknown keys.
        var hadFallback = remaining.Remove(FallbackSectionKey);

        ordered.AddRange(remaining.OrderBy(k => k, StringComparer.OrdinalIgnoreCase));

        if (hadFallback)
        {
            ordered.Add(FallbackSectionKey);
        }

        return ordered;
    }

    public record CurrentResult(LlmsTxtResult? Result, bool Corrupted);

    private record LlmsTxtMeta(DateTime GeneratedAt, int PageCount);
}

public record LlmsTxtResult(string Text, DateTime GeneratedAt, int PageCount);
