/*
 * Turns a request path into an Umbraco redirect. When a domain matched, its root content key is
 * looked up and passed with the decoded path to a scoped IRedirectService. A match with a
 * non-blank destination gets the query string forwarded if the match asks for it, has a permanent
 * or temporary redirect set and returns true. Anything else returns false so later finders can
 * run.
 */
using Microsoft.Extensions.DependencyInjection;
using Umbraco.Cms.Core.PublishedCache;
using Umbraco.Cms.Core.Routing;
using Umbraco.Cms.Core.Web;
using Bellenor.Umbraco.SEO.Models;
using Bellenor.Umbraco.SEO.Services;

namespace Bellenor.Umbraco.SEO.Routing;

public class RedirectContentFinder : IContentFinder
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IUmbracoContextAccessor _umbracoContextAccessor;

    public RedirectContentFinder(
        IServiceScopeFactory scopeFactory,
        IUmbracoContextAccessor umbracoContextAccessor)
    {
        _scopeFactory = scopeFactory;
        _umbracoContextAccessor = umbracoContextAccessor;
    }

    public Task<bool> TryFindContent(IPublishedRequestBuilder request)
    {
        // Stays null when no domain matched or no Umbraco context is available, and the service is
        // then called with null.
        Guid? domainRootKey = null;
        if (request.Domain is not null
            && _umbracoContextAccessor.TryGetUmbracoContext(out var umbracoContext))
        {
            domainRootKey = umbracoContext.Content?
                .GetById(request.Domain.ContentId)?
                .Key;
        }

        using var scope = _scopeFactory.CreateScope();
        var service = scope.ServiceProvider.GetRequiredService<IRedirectService>();
        var match = service.FindMatch(request.AbsolutePathDecoded, domainRootKey);

        if (match == null || string.IsNullOrWhiteSpace(match.DestinationUrl))
            return Task.FromResult(false);

        var destinationUrl = match.DestinationUrl;
        // Example: destination "/new?a=1" with query "?b=2" becomes "/new?a=1&b=2", while
        // destination "/new" becomes "/new?b=2".
        if (match.ForwardQueryString && !string.IsNullOrEmpty(request.Uri.Query))
            destinationUrl += destinationUrl.Contains('?')
                ? "&" + request.Uri.Query.TrimStart('?')
                : request.Uri.Query;

        if (match.RedirectType == RedirectType.permanent)
            request.SetRedirectPermanent(destinationUrl);
        else
            request.SetRedirect(destinationUrl);

        return Task.FromResult(true);
    }
}
