/*
 * Walks every document key under each navigation root, loads each from the published cache, and
 * yields only documents that load, are non-null and are not publicly protected. Enumeration is
 * lazy, so keys are expanded and documents fetched only as the caller iterates. A separate helper
 * turns a published item into an absolute URL and falls back to a default culture.
 */
using Microsoft.Extensions.Logging;
using Umbraco.Cms.Core.Models.PublishedContent;
using Umbraco.Cms.Core.PublishedCache;
using Umbraco.Cms.Core.Services;
using Umbraco.Cms.Core.Services.Navigation;
using Umbraco.Extensions;

namespace Bellenor.Umbraco.SEO.Services;

internal static class PublishedContentEnumerator
{
    public static IEnumerable<IPublishedContent> GetAllPublished(
        IPublishedContentCache contentCache,
        IDocumentNavigationQueryService navigationQueryService,
        IPublicAccessService publicAccessService,
        ILogger logger)
    {
        if (!navigationQueryService.TryGetRootKeys(out IEnumerable<Guid> rootKeys))
        {
            yield break;
        }

        // A root whose descendant lookup fails adds no keys instead of ending the walk, and each
        // root's own key is included.
        IEnumerable<Guid> allKeys = rootKeys.SelectMany(rootKey =>
            navigationQueryService.TryGetDescendantsKeysOrSelfKeys(rootKey, out IEnumerable<Guid> keys)
                ? keys
                : []);

        foreach (Guid key in allKeys)
        {
            // A document that fails to load is logged and skipped so it does not abort the whole sweep.
            IPublishedContent? content;
            try
            {
                content = contentCache.GetById(key);
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Bellenor SEO: skipped content {ContentKey} while building the published-content feed.", key);
                continue;
            }

            if (content == null)
            {
                continue;
            }

            if (publicAccessService.IsProtected(content.Path).Success)
            {
                continue;
            }

            yield return content;
        }
    }

    /// <summary>Resolve a raw absolute URL. Returns null if no culture resolves.</summary>
    public static string? ResolveAbsoluteUrl(IPublishedContent published, string? defaultCulture)
    {
        var url = published.Url(null, UrlMode.Absolute);
        // An empty URL or the "#" placeholder both count as unresolved and trigger one retry with
        // the default culture, if one is given.
        if (string.IsNullOrEmpty(url) || url == "#")
        {
            if (!string.IsNullOrEmpty(defaultCulture))
            {
                url = published.Url(defaultCulture, UrlMode.Absolute);
            }
        }

        // The check is repeated so that a failed retry, or no retry at all, returns null instead
        // of "#".
        if (string.IsNullOrEmpty(url) || url == "#")
        {
            return null;
        }

        return url;
    }
}
