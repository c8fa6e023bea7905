/*
 * Adds the element type aliased "seoAndMetadata" as a composition to document types created in a
 * saving batch, before they are persisted. It acts only at the normal run level, ignores element
 * types and types that already have an identity, and stops with a warning if that composition is
 * missing.
 */
using Microsoft.Extensions.Logging;
using Umbraco.Cms.Core;
using Umbraco.Cms.Core.Events;
using Umbraco.Cms.Core.Notifications;
using Umbraco.Cms.Core.Services;

namespace Bellenor.Umbraco.SEO.Notifications;

public class BellenorSEOContentTypeHandler : INotificationHandler<ContentTypeSavingNotification>
{
    private readonly IContentTypeService _contentTypeService;
    private readonly IRuntimeState _runtimeState;
    private readonly ILogger<BellenorSEOContentTypeHandler> _logger;

    public BellenorSEOContentTypeHandler(IContentTypeService contentTypeService,
                                       IRuntimeState runtimeState,
                                       ILogger<BellenorSEOContentTypeHandler> logger)
    {
        _contentTypeService = contentTypeService;
        _runtimeState = runtimeState;
        _logger = logger;
    }

    public void Handle(ContentTypeSavingNotification notification)
    {
        // Only add compositions during normal Umbraco runtime — skip install/upgrade
        if (_runtimeState.Level != RuntimeLevel.Run)
            return;

        // Types without an identity have not been saved yet, so edits to existing types are never
        // changed.
        var newContentTypes = notification.SavedEntities
            .Where(ct => !ct.HasIdentity && !ct.IsElement)
            .ToList();

        if (newContentTypes.Count == 0)
            return;

        // The lookup runs once per notification, and only after the early exits, so saves without
        // new types cause no query.
        var composition = _contentTypeService.Get("seoAndMetadata");
        if (composition is null)
        {
            _logger.LogWarning(
                "Bellenor SEO: '{Alias}' element type not found — composition will not be added to new content types.", "seoAndMetadata");
            return;
        }

        foreach (var contentType in newContentTypes)
        {
            var alreadyHasComposition = contentType.ContentTypeComposition
                .Any(c => c.Alias == "seoAndMetadata");

            // The alias check stops a composition the user already chose from being added twice.
            if (!alreadyHasComposition && contentType.AddContentType(composition))
            {
                _logger.LogInformation("Bellenor SEO: added composition to new content type '{Alias}'.", contentType.Alias);
            }
        }
    }
}
