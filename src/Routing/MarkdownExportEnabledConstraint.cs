using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Umbraco.Cms.Core.Services;
using Bellenor.Umbraco.SEO.Services;

namespace Bellenor.Umbraco.SEO.Routing;

/// <summary>
/// Route constraint that only matches when the LlmsTxtEnabled toggle is on; otherwise the
/// request falls through to Umbraco's content routing. The setting is cached in the memory
/// cache for 30 seconds, so toggle changes take effect without an app restart.
/// </summary>
public class MarkdownExportEnabledConstraint : IRouteConstraint
{
    public const string CacheKey = "Bellenor.Umbraco.SEO.MarkdownExportEnabled";
    public static readonly TimeSpan CacheDuration = TimeSpan.FromSeconds(30);

    private readonly IMemoryCache _cache;

    public MarkdownExportEnabledConstraint(IMemoryCache cache)
    {
        _cache = cache;
    }

    public bool Match(HttpContext? httpContext, IRouter? route, string routeKey,
        RouteValueDictionary values, RouteDirection routeDirection)
    {
        if (httpContext is null) return false;
        return _cache.GetOrCreate(CacheKey, entry =>
        {
            entry.AbsoluteExpirationRelativeToNow = CacheDuration;
            var svc = httpContext.RequestServices.GetRequiredService<IKeyValueService>();
            var logger = httpContext.RequestServices.GetService<Microsoft.Extensions.Logging.ILogger<MarkdownExportEnabledConstraint>>();
            return SeoSettingsReader.IsLlmsTxtEnabled(svc, logger);
        });
    }
}
