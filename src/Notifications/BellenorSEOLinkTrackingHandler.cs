using Umbraco.Cms.Core;
using Umbraco.Cms.Core.Events;
using Umbraco.Cms.Core.Models;
using Umbraco.Cms.Core.Notifications;
using Umbraco.Cms.Core.Services;
using Bellenor.Umbraco.SEO.Services;

namespace Bellenor.Umbraco.SEO.Notifications;

public class BellenorSEOLinkTrackingHandler
    : INotificationHandler<ContentSavedNotification>,
      INotificationHandler<ContentDeletedNotification>,
      INotificationHandler<ContentUnpublishedNotification>
{
    private const string RelationTypeAlias = "bellenorSeoInternalLink";

    private readonly IRelationService _relationService;
    private readonly IContentService _contentService;
    private readonly BellenorSEOLinkService _linkService;
    private readonly SeoPageCacheService _cacheService;
    private readonly IRuntimeState _runtimeState;

    public BellenorSEOLinkTrackingHandler(
        IRelationService relationService,
        IContentService contentService,
        BellenorSEOLinkService linkService,
        SeoPageCacheService cacheService,
        IRuntimeState runtimeState)
    {
        _relationService = relationService;
        _contentService = contentService;
        _linkService = linkService;
        _cacheService = cacheService;
        _runtimeState = runtimeState;
    }

    public void Handle(ContentSavedNotification notification)
    {
        if (_runtimeState.Level != RuntimeLevel.Run)
            return;

        // Only proceed if the relation type exists
        var relationType = _relationService.GetRelationTypeByAlias(RelationTypeAlias);
        if (relationType is null)
            return;

        foreach (var content in notification.SavedEntities)
        {
            var (_, _, affectedIds) = _linkService.SyncLinks(content, relationType);

            // Refresh the cached matrix for the saved item
            _cacheService.Upsert(content);

            // Refresh inbound counts for every page whose inbound count may have changed
            foreach (var id in affectedIds)
                _cacheService.RecalculateInboundCount(id);
        }
    }

    public void Handle(ContentDeletedNotification notification)
    {
        if (_runtimeState.Level != RuntimeLevel.Run)
            return;

        if (_relationService.GetRelationTypeByAlias(RelationTypeAlias) is null)
            return;

        foreach (var content in notification.DeletedEntities)
        {
            // Unlink all outbound bellenorSeoInternalLink relations from source to targets
            var outbound = _relationService.GetByParentId(content.Id)?
                .Where(r => r.RelationType.Alias == RelationTypeAlias)
                .ToList() ?? [];
            foreach (var relation in outbound)
                _relationService.Delete(relation);

            // Unlink incoming bellenorSeoInternalLink relations from other pages to this one
            var inbound = _relationService.GetByChildId(content.Id)?
                .Where(r => r.RelationType.Alias == RelationTypeAlias)
                .ToList() ?? [];
            foreach (var relation in inbound)
                _relationService.Delete(relation);

            // Purge the cache row of the deleted page
            _cacheService.Remove(content.Key);

            // Recalculate inbound counts of all previously linked targets
            foreach (var relation in outbound)
                _cacheService.RecalculateInboundCount(relation.ChildId);

            // Umbraco deletes the relations of deleted content before this notification, so the
            // targets are also found from the deleted page's own links.
            foreach (var target in _contentService.GetByIds(BellenorSEOLinkService.ExtractLinkedKeys(content)))
                _cacheService.RecalculateInboundCount(target.Id);
        }
    }

    public void Handle(ContentUnpublishedNotification notification)
    {
        if (_runtimeState.Level != RuntimeLevel.Run)
            return;

        foreach (var content in notification.UnpublishedEntities)
            _cacheService.SetUnpublished(content.Id);
    }
}
