/*
 * Keeps two SEO caches in step with content changes and asks for regeneration afterwards. On
 * publish, each entity is stored in the page cache. Its published-content view is then looked up
 * through an ensured Umbraco context and stored in the public sitemap/llms.txt cache, together
 * with the default culture and the llms.txt setting. On unpublish or delete, entries are removed
 * from the public cache only. Each handler does nothing unless the runtime level is Run, and
 * requests regeneration once per notification rather than once per entity.
 */
using Microsoft.Extensions.Logging;
using Umbraco.Cms.Core;
using Umbraco.Cms.Core.Events;
using Umbraco.Cms.Core.Models.PublishedContent;
using Umbraco.Cms.Core.Notifications;
using Umbraco.Cms.Core.Services;
using Umbraco.Cms.Core.Web;
using Umbraco.Extensions;
using Bellenor.Umbraco.SEO.Services;

namespace Bellenor.Umbraco.SEO.Notifications;

public class BellenorSEOSitemapHandler
    : INotificationHandler<ContentPublishedNotification>,
      INotificationHandler<ContentUnpublishedNotification>,
      INotificationHandler<ContentDeletedNotification>
{
    private readonly SeoPageCacheService _cacheService;
    private readonly PublicSeoCacheService _publicCacheService;
    private readonly ISeoRegenerationScheduler _regenerationScheduler;
    private readonly IUmbracoContextFactory _contextFactory;
    private readonly ILanguageService _languageService;
    private readonly IKeyValueService _keyValueService;
    private readonly IRuntimeState _runtimeState;
    private readonly ILogger<BellenorSEOSitemapHandler> _logger;

    public BellenorSEOSitemapHandler(
        SeoPageCacheService cacheService,
        PublicSeoCacheService publicCacheService,
        ISeoRegenerationScheduler regenerationScheduler,
        IUmbracoContextFactory contextFactory,
        ILanguageService languageService,
        IKeyValueService keyValueService,
        IRuntimeState runtimeState,
        ILogger<BellenorSEOSitemapHandler> logger)
    {
        _cacheService = cacheService;
        _publicCacheService = publicCacheService;
        _regenerationScheduler = regenerationScheduler;
        _contextFactory = contextFactory;
        _languageService = languageService;
        _keyValueService = keyValueService;
        _runtimeState = runtimeState;
        _logger = logger;
    }

    public void Handle(ContentPublishedNotification notification)
    {
        // At any other runtime level, such as Install or Upgrade, nothing is cached and no
        // regeneration is requested.
        if (_runtimeState.Level != RuntimeLevel.Run) return;

        // Both values are read once, before the loop, so every entity in one batch uses the same
        // setting and culture.
        var isLlmsTxtEnabled = SeoSettingsReader.IsLlmsTxtEnabled(_keyValueService, _logger);
        var defaultCulture = GetDefaultCulture();

        using (var contextRef = _contextFactory.EnsureUmbracoContext())
        {
            var cache = contextRef.UmbracoContext.Content;

            foreach (var entity in notification.PublishedEntities)
            {
                // The page cache is updated from the IContent before the published lookup, so it
                // still changes when that lookup fails and the public upsert is skipped.
                _cacheService.Upsert(entity);

                // The public sitemap/llms.txt cache is keyed off the published
                // content view, not the editor-time IContent handed in via the
                // notification.
                IPublishedContent? publishedContent = cache?.GetById(entity.Key);
                if (publishedContent is null)
                {
                    _logger.LogWarning(
                        "Bellenor SEO: published content {ContentKey} not found in the published-content cache immediately after publish — public sitemap/llms.txt cache not updated for this page.",
                        entity.Key);
                    continue;
                }

                _publicCacheService.Upsert(publishedContent, contextRef.UmbracoContext, defaultCulture, isLlmsTxtEnabled);
            }
        }

        // This is requested even if every entity in the batch was skipped.
        _regenerationScheduler.RequestRegeneration();
    }

    public void Handle(ContentUnpublishedNotification notification)
    {
        if (_runtimeState.Level != RuntimeLevel.Run) return;

        // Only the public cache is cleared here; the page cache updated on publish is left as it
        // is.
        foreach (var entity in notification.UnpublishedEntities)
        {
            _publicCacheService.Remove(entity.Key);
        }

        _regenerationScheduler.RequestRegeneration();
    }

    public void Handle(ContentDeletedNotification notification)
    {
        if (_runtimeState.Level != RuntimeLevel.Run) return;

        foreach (var entity in notification.DeletedEntities)
        {
            _publicCacheService.Remove(entity.Key);
        }

        _regenerationScheduler.RequestRegeneration();
    }

    /// <summary>
    /// Blocks on the async lookup because these handlers are synchronous; yields an empty string
    /// when no default language is returned.
    /// </summary>
    private string GetDefaultCulture()
        => _languageService.GetDefaultLanguageAsync().GetAwaiter().GetResult()?.IsoCode ?? string.Empty;
}
