/*
 * Stops saving image media that has no alt text when the SEO settings set the alt level to
 * enforce. On each saving notification it finds such items and cancels the whole save with one
 * error that names them.
 */
using Microsoft.Extensions.Logging;
using Umbraco.Cms.Core;
using Umbraco.Cms.Core.Events;
using Umbraco.Cms.Core.Notifications;
using Umbraco.Cms.Core.Services;
using Bellenor.Umbraco.SEO.Services;

namespace Bellenor.Umbraco.SEO.Notifications;

public class BellenorSEOMediaAltHandler
    : INotificationHandler<MediaSavingNotification>
{
    private readonly IKeyValueService _keyValueService;
    private readonly IRuntimeState _runtimeState;
    private readonly ILogger<BellenorSEOMediaAltHandler> _logger;

    public BellenorSEOMediaAltHandler(
        IKeyValueService keyValueService,
        IRuntimeState runtimeState,
        ILogger<BellenorSEOMediaAltHandler> logger)
    {
        _keyValueService = keyValueService;
        _runtimeState = runtimeState;
        _logger = logger;
    }

    public void Handle(MediaSavingNotification notification)
    {
        if (_runtimeState.Level != RuntimeLevel.Run)
            return;

        var settings = SeoSettingsReader.GetSettings(_keyValueService, _logger);
        // The check is an exact, case-sensitive match, so any other value lets the save through.
        if (settings.ImageAltLevel != "enforce")
            return;

        // Items without an identity, meaning new media that is not yet stored, are skipped. Names
        // fall back to the key.
        var missing = notification.SavedEntities
            .Where(m => m.HasIdentity)
            .Where(m => MediaAltStatusUtils.IsImageMediaType(m.ContentType.Alias))
            .Where(MediaAltStatusUtils.IsMissingAltText)
            .Select(m => m.Name ?? m.Key.ToString())
            .ToList();

        if (missing.Count == 0)
            return;

        // Cancelling blocks the save for every item in the notification, including items that have
        // alt text.
        notification.CancelOperation(new EventMessage(
            "SEO Minimum Requirements",
            $"Cannot save without alt text: {string.Join(", ", missing)}. Please populate the Alt Text field before saving.",
            EventMessageType.Error));
    }
}
