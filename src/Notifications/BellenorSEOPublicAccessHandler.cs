/*
 * Keeps SEO output current with page protection. When a public access entry is saved or deleted,
 * it refreshes the cached protected status and then asks the scheduler to regenerate.
 */
using Umbraco.Cms.Core;
using Umbraco.Cms.Core.Events;
using Umbraco.Cms.Core.Notifications;
using Umbraco.Cms.Core.Services;
using Bellenor.Umbraco.SEO.Services;

namespace Bellenor.Umbraco.SEO.Notifications;

public class BellenorSEOPublicAccessHandler
    : INotificationHandler<PublicAccessEntrySavedNotification>,
      INotificationHandler<PublicAccessEntryDeletedNotification>
{
    private readonly PublicSeoCacheService _publicCacheService;
    private readonly ISeoRegenerationScheduler _regenerationScheduler;
    private readonly IRuntimeState _runtimeState;

    public BellenorSEOPublicAccessHandler(
        PublicSeoCacheService publicCacheService,
        ISeoRegenerationScheduler regenerationScheduler,
        IRuntimeState runtimeState)
    {
        _publicCacheService = publicCacheService;
        _regenerationScheduler = regenerationScheduler;
        _runtimeState = runtimeState;
    }

    /// <summary>
    /// A save and a delete both lead to the same full refresh, because either one can change which
    /// pages are protected.
    /// </summary>
    public void Handle(PublicAccessEntrySavedNotification notification) => Regenerate();
    public void Handle(PublicAccessEntryDeletedNotification notification) => Regenerate();

    /// <summary>
    /// The protected status is refreshed before regeneration is requested. Nothing happens unless
    /// the runtime is at the Run level.
    /// </summary>
    private void Regenerate()
    {
        if (_runtimeState.Level != RuntimeLevel.Run)
            return;

        _publicCacheService.RefreshProtectedStatus();
        _regenerationScheduler.RequestRegeneration();
    }
}
