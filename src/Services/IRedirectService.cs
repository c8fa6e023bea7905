using Bellenor.Umbraco.SEO.Infrastructure;

namespace Bellenor.Umbraco.SEO.Services;

public interface IRedirectService
{
    IReadOnlyList<RedirectDto> GetAll();
    RedirectSaveResult Create(RedirectDto dto, string? actingUser = null);
    RedirectSaveResult Update(Guid key, RedirectDto dto, string? actingUser = null);
    bool Delete(Guid key);
    RedirectDto? FindMatch(string incomingPath, Guid? siteKey);
    IReadOnlyList<RedirectDto> FindLoopingRedirects();
    RedirectChainPreview PreviewChain(string originalUrl, string destinationUrl, string siteId, Guid? excludeKey);
}

public enum RedirectSaveOutcome
{
    Success,
    NotFound,
    Invalid,
    NotReady,
}
