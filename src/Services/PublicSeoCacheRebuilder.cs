/*
 * Refreshes the stored public SEO cache from every published page, then regenerates the sitemap
 * and, when enabled, the llms.txt output. Rebuild reads the default culture and the llms.txt
 * setting. It then enumerates published content inside an Umbraco context and passes it to
 * PublicSeoCacheService.RebuildAll. Only after that does it call the generators. A process-wide
 * flag keeps rebuilds from overlapping.
 */
using Microsoft.Extensions.Logging;
using Umbraco.Cms.Core.PublishedCache;
using Umbraco.Cms.Core.Services;
using Umbraco.Cms.Core.Services.Navigation;
using Umbraco.Cms.Core.Web;

namespace Bellenor.Umbraco.SEO.Services;

/// <summary>
/// Rebuilds the public sitemap/llms.txt cache and regenerates sitemap.xml + llms.txt.
/// Only one rebuild runs at a time; overlapping calls return null.
/// </summary>
public class PublicSeoCacheRebuilder
{
    /// <summary>
    /// Shared by every instance because it is static: 0 means idle, and 1 means a rebuild holds the
    /// slot.
    /// </summary>
    private static int _isRunning;

    private readonly PublicSeoCacheService _publicCacheService;
    private readonly SitemapService _sitemapService;
    private readonly LlmsTxtService _llmsTxtService;
    private readonly IKeyValueService _keyValueService;
    private readonly IUmbracoContextFactory _contextFactory;
    private readonly IDocumentNavigationQueryService _navigationQueryService;
    private readonly IPublicAccessService _publicAccessService;
    private readonly ILanguageService _languageService;
    private readonly ILogger<PublicSeoCacheRebuilder> _logger;

    public PublicSeoCacheRebuilder(
        PublicSeoCacheService publicCacheService,
        SitemapService sitemapService,
        LlmsTxtService llmsTxtService,
        IKeyValueService keyValueService,
        IUmbracoContextFactory contextFactory,
        IDocumentNavigationQueryService navigationQueryService,
        IPublicAccessService publicAccessService,
        ILanguageService languageService,
        ILogger<PublicSeoCacheRebuilder> logger)
    {
        _publicCacheService = publicCacheService;
        _sitemapService = sitemapService;
        _llmsTxtService = llmsTxtService;
        _keyValueService = keyValueService;
        _contextFactory = contextFactory;
        _navigationQueryService = navigationQueryService;
        _publicAccessService = publicAccessService;
        _languageService = languageService;
        _logger = logger;
    }

    public record RebuildResult(int Processed, int Written, SitemapResult Sitemap);

    public RebuildResult? Rebuild()
    {
        // Atomically swaps 0 for 1. If the old value was not 0, another thread is mid-rebuild, so
        // the caller gets null at once instead of waiting.
        if (Interlocked.CompareExchange(ref _isRunning, 1, 0) != 0)
        {
            return null;
        }

        try
        {
            // Blocks on the async lookup. With no default language, the culture falls back to an
            // empty string.
            var defaultCulture = _languageService.GetDefaultLanguageAsync().GetAwaiter().GetResult()?.IsoCode ?? string.Empty;
            var llmsEnabled = SeoSettingsReader.IsLlmsTxtEnabled(_keyValueService, _logger);

            // Umbraco context and IPublishedContentCache must be read on the same thread —
            // GetAllPublished materialises IPublishedContent lazily while enumerating.
            int processed, written;
            using (var reference = _contextFactory.EnsureUmbracoContext())
            {
                var contentCache = reference.UmbracoContext.Content;
                // With no content cache, both counts stay zero, yet the sitemap is still generated
                // below.
                if (contentCache is null)
                {
                    (processed, written) = (0, 0);
                }
                else
                {
                    var items = PublishedContentEnumerator.GetAllPublished(
                        contentCache, _navigationQueryService, _publicAccessService, _logger);
                    (processed, written) = _publicCacheService.RebuildAll(
                        reference.UmbracoContext, items, defaultCulture, llmsEnabled);
                }
            }

            _logger.LogInformation(
                "Bellenor SEO: rebuilt public sitemap/llms.txt cache — {Processed} pages, {Written} rows.",
                processed, written);

            // Runs after the context is disposed. llms.txt is regenerated only when the setting
            // read earlier was on.
            var sitemap = _sitemapService.Generate();
            if (llmsEnabled)
            {
                _llmsTxtService.Generate();
            }

            return new RebuildResult(processed, written, sitemap);
        }
        finally
        {
            // Reset in finally so an exception cannot leave the flag at 1, which would make every
            // later call return null.
            Interlocked.Exchange(ref _isRunning, 0);
        }
    }
}
