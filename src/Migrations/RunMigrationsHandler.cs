/*
 * Runs the SEO migration plan once Umbraco reports that the application has started. It wraps the
 * plan in an Upgrader, which uses the key-value service to read and record how far the plan has
 * got. The Upgrader then executes the remaining steps through the plan executor, inside scopes
 * from the scope provider. Failures are logged rather than rethrown.
 */
using Microsoft.Extensions.Logging;
using Umbraco.Cms.Core;
using Umbraco.Cms.Core.Events;
using Umbraco.Cms.Core.Migrations;
using Umbraco.Cms.Core.Notifications;
using Umbraco.Cms.Core.Scoping;
using Umbraco.Cms.Core.Services;
using Umbraco.Cms.Infrastructure.Migrations.Upgrade;

namespace Bellenor.Umbraco.SEO.Migrations;

/// <summary>
/// Applies pending SEO plugin migrations on application start.
/// </summary>
public class RunMigrationsHandler : INotificationAsyncHandler<UmbracoApplicationStartedNotification>
{
    private readonly IMigrationPlanExecutor _migrationPlanExecutor;
    private readonly ICoreScopeProvider _coreScopeProvider;
    private readonly IKeyValueService _keyValueService;
    private readonly IRuntimeState _runtimeState;
    private readonly ILogger<RunMigrationsHandler> _logger;

    public RunMigrationsHandler(
        IMigrationPlanExecutor migrationPlanExecutor,
        ICoreScopeProvider coreScopeProvider,
        IKeyValueService keyValueService,
        IRuntimeState runtimeState,
        ILogger<RunMigrationsHandler> logger)
    {
        _migrationPlanExecutor = migrationPlanExecutor;
        _coreScopeProvider = coreScopeProvider;
        _keyValueService = keyValueService;
        _runtimeState = runtimeState;
        _logger = logger;
    }

    public async Task HandleAsync(UmbracoApplicationStartedNotification notification, CancellationToken cancellationToken)
    {
        // Below Run, such as during an install or a pending Umbraco upgrade, nothing is migrated;
        // the plan runs on a later start instead.
        if (_runtimeState.Level < RuntimeLevel.Run)
        {
            return;
        }

        try
        {
            var upgrader = new Upgrader(new BellenorSEOMigrationPlan());
            await upgrader.ExecuteAsync(_migrationPlanExecutor, _coreScopeProvider, _keyValueService);
        }
        catch (Exception ex)
        {
            // Swallowing the exception lets the site finish starting, with the SEO schema left at
            // whatever state it reached.
            _logger.LogError(ex, "Bellenor SEO: failed to run database migrations.");
        }
    }
}
