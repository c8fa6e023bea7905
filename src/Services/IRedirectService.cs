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

/// <summary>
/// The outcome of a redirect create or update, with the saved rule or the reason it was refused.
/// </summary>
public record RedirectSaveResult(RedirectSaveOutcome Outcome, RedirectDto? Redirect = null, string? Error = null)
{
    public static RedirectSaveResult Success(RedirectDto dto) => new(RedirectSaveOutcome.Success, dto);
    public static RedirectSaveResult Invalid(string error) => new(RedirectSaveOutcome.Invalid, Error: error);
    public static RedirectSaveResult NotFound() => new(RedirectSaveOutcome.NotFound);
    public static RedirectSaveResult NotReady() => new(RedirectSaveOutcome.NotReady);
}

/// <summary>
/// One hop of a redirect chain: from a path to its destination.
/// </summary>
public record RedirectChainHop(string FromUrl, string? ToUrl, bool IsExternal);

/// <summary>
/// The chain a redirect rule would join, and whether it loops or was cut at the hop cap.
/// </summary>
public record RedirectChainPreview(IReadOnlyList<RedirectChainHop> Hops, bool IsLoop, bool TruncatedAtMaxDepth);
