using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Umbraco.Cms.Core;
using Umbraco.Cms.Core.Events;
using Umbraco.Cms.Core.Notifications;
using Umbraco.Cms.Core.Services;
using Bellenor.Umbraco.SEO.Services;

namespace Bellenor.Umbraco.SEO.Notifications;

/// <summary>
/// One-time backfill that fills the public SEO cache for content that existed before this
/// cache layer did. Runs in the background after application start and records completion
/// in a key/value flag, so later startups skip it.
/// </summary>
public class PublicSeoCacheBackfillHandler :
    INotificationAsyncHandler<UmbracoApplicationStartedNotification>
{
    internal const string BackfillCompleteKey = "Bellenor.Umbraco.SEO.PublicCacheBackfillComplete";

    private readonly IKeyValueService _keyValueService;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IRuntimeState _runtimeState;
    private readonly ILogger<PublicSeoCacheBackfillHandler> _logger;

    public PublicSeoCacheBackfillHandler(
        IKeyValueService keyValueService,
        IServiceScopeFactory scopeFactory,
        IRuntimeState runtimeState,
        ILogger<PublicSeoCacheBackfillHandler> logger)
    {
        _keyValueService = keyValueService;
        _scopeFactory = scopeFactory;
        _runtimeState = runtimeState;
        _logger = logger;
    }

    public Task HandleAsync(
        UmbracoApplicationStartedNotification notification,
        CancellationToken cancellationToken)
    {
        if (_runtimeState.Level != RuntimeLevel.Run)
            return Task.CompletedTask;

        if (_keyValueService.GetValue(BackfillCompleteKey) != null)
            return Task.CompletedTask;

        _ = Task.Run(RunBackfill).ContinueWith(task =>
        {
            _logger.LogError(task.Exception,
                    "Bellenor SEO: public sitemap/llms.txt cache backfill failed.");
        },
        TaskContinuationOptions.OnlyOnFaulted);

        return Task.CompletedTask;
    }

    private void RunBackfill()
    {
        using var scope = _scopeFactory.CreateScope();
        var rebuilder = scope.ServiceProvider.GetRequiredService<PublicSeoCacheRebuilder>();
        var kv = scope.ServiceProvider.GetRequiredService<IKeyValueService>();

        // If nothing was processed, leave the flag unset so the next startup retries.
        var result = rebuilder.Rebuild();

        if (result is null)
            return;

        if (result.Processed == 0)
        {
            _logger.LogInformation(
                    "Bellenor SEO: public cache backfill found no published content — will retry on next startup.");
            return;
        }

        kv.SetValue(BackfillCompleteKey, DateTime.UtcNow.ToString("O"));
    }
}
