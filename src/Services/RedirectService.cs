using Microsoft.Extensions.Logging;
using NPoco;
using Umbraco.Cms.Core.Models;
using Umbraco.Cms.Core.Services;
using Umbraco.Cms.Infrastructure.Persistence;
using Umbraco.Cms.Infrastructure.Scoping;
using Umbraco.Extensions;
using Bellenor.Umbraco.SEO.Infrastructure;

namespace Bellenor.Umbraco.SEO.Services;

/// <summary>
/// Reads and writes redirect rules on the <c>bellenorSeoRedirects</c> table.
///
/// <para>Saving a rule walks the chain it would join — old → new → old' → new… — with a
/// hop cap and a visited set, and refuses the rule if that chain loops. An update excludes
/// the row being updated from its own chain.</para>
/// </summary>
public class RedirectService : IRedirectService
{
    /// <summary>
    /// Maximum chain length <c>WalkChain</c> follows before it stops and reports
    /// <see cref="RedirectChainPreview.TruncatedAtMaxDepth"/>. 25 is deliberately far beyond
    /// any real chain worth reporting — it only exists so a pathological chain of distinct
    /// old-to-new pairs can't walk an unbounded number of hops. Revisiting an already-seen
    /// path is detected separately each hop (via the visited set), not by this cap.
    /// </summary>
    private const int MaxChainDepth = 25;

    private readonly IScopeProvider _scopeProvider;
    private readonly IDomainService _domainService;
    private readonly IIdKeyMap _idKeyMap;
    private readonly ILogger<RedirectService> _logger;
    /// <summary>
    /// Each site id is resolved once and kept for this instance's lifetime. Domain changes made
    /// after the first lookup for a site are not seen here.
    /// </summary>
    private readonly Dictionary<string, HashSet<string>> _siteHostsCache = new();

    // Cached for the app lifetime once a check succeeds — once the table exists it isn't
    // dropped while the process is running.
    private static bool _tableReady;

    public RedirectService(
        IScopeProvider scopeProvider,
        IDomainService domainService,
        IIdKeyMap idKeyMap,
        ILogger<RedirectService> logger)
    {
        _scopeProvider = scopeProvider;
        _domainService = domainService;
        _idKeyMap = idKeyMap;
        _logger = logger;
    }

    /// <inheritdoc />
    public IReadOnlyList<RedirectDto> GetAll()
    {
        using IScope scope = _scopeProvider.CreateScope();
        if (!IsTableReady(scope.Database))
        {
            scope.Complete();
            return Array.Empty<RedirectDto>();
        }

        List<RedirectDto> result = scope.Database.Fetch<RedirectDto>("SELECT * FROM bellenorSeoRedirects ORDER BY createdUtc DESC");
        scope.Complete();
        return result;
    }

    /// <inheritdoc />
    public IReadOnlyList<RedirectDto> FindLoopingRedirects()
    {
        using IScope scope = _scopeProvider.CreateScope();
        if (!IsTableReady(scope.Database))
        {
            scope.Complete();
            return Array.Empty<RedirectDto>();
        }

        // Same "would this create a loop" definition Create()/Update() use
        // (CreatesLoop → WalkChain), applied to each row's own
        // originalUrl/destinationUrl/siteId with the row itself excluded.
        List<RedirectDto> looping = scope.Database.Fetch<RedirectDto>("SELECT * FROM bellenorSeoRedirects")
            .Where(r => CreatesLoop(scope.Database, r.OriginalUrl, r.DestinationUrl, r.SiteId, r.Key))
            .ToList();
        scope.Complete();
        return looping;
    }

    /// <inheritdoc />
    public RedirectSaveResult Create(RedirectDto dto, string? actingUser = null)
    {
        // Normalizing before the loop check and the insert so the lookup query —
        // an exact, case-insensitive string match — can't miss a "/old-page/" vs
        // "/old-page" near-duplicate.
        dto.OriginalUrl = NormalizePath(dto.OriginalUrl);

        // Validation runs before any scope is opened, so a rejected create never touches the
        // database.
        string? error = Validate(dto);
        if (error is not null)
        {
            return RedirectSaveResult.Invalid(error);
        }

        dto.Key = Guid.NewGuid().ToString();
        dto.CreatedUtc = DateTime.UtcNow;
        dto.UpdatedUtc = dto.CreatedUtc;
        dto.CreatedBy = actingUser;
        dto.UpdatedBy = actingUser;

        using IScope scope = _scopeProvider.CreateScope();
        if (!IsTableReady(scope.Database))
        {
            // Migration hasn't run yet on this instance — refuse rather than throw.
            scope.Complete();
            _logger.LogWarning(
                "Bellenor SEO: rejected a redirect create — bellenorSeoRedirects doesn't exist yet " +
                "(migration not yet applied on this instance).");
            return RedirectSaveResult.NotReady();
        }

        // The freshly generated key matches no stored row, so nothing is excluded. It only selects
        // the key-filtered queries.
        if (CreatesLoop(scope.Database, dto.OriginalUrl, dto.DestinationUrl, dto.SiteId, excludeKey: dto.Key))
        {
            scope.Complete();
            return RedirectSaveResult.Invalid("This redirect would create a loop with an existing redirect rule.");
        }

        scope.Database.Insert(dto);
        scope.Complete();
        return RedirectSaveResult.Success(dto);
    }

    /// <inheritdoc />
    public RedirectSaveResult Update(Guid key, RedirectDto dto, string? actingUser = null)
    {
        using IScope scope = _scopeProvider.CreateScope();
        if (!IsTableReady(scope.Database))
        {
            scope.Complete();
            _logger.LogWarning(
                "Bellenor SEO: rejected a redirect update — bellenorSeoRedirects doesn't exist yet " +
                "(migration not yet applied on this instance).");
            return RedirectSaveResult.NotReady();
        }

        // Keys are compared as strings. Create stores Guid.ToString(), the same lowercase
        // hyphenated form produced here, so they match.
        RedirectDto? existing = scope.Database.FirstOrDefault<RedirectDto>(
            "SELECT * FROM bellenorSeoRedirects WHERE [key] = @0", key.ToString());
        if (existing is null)
        {
            scope.Complete();
            return RedirectSaveResult.NotFound();
        }

        // Normalizing happens after the existence lookup, so an unknown key returns NotFound even
        // when the submitted fields are invalid.
        dto.OriginalUrl = NormalizePath(dto.OriginalUrl);

        string? error = Validate(dto);
        if (error is not null)
        {
            scope.Complete();
            return RedirectSaveResult.Invalid(error);
        }

        // Excluding the stored row keeps its old version out of the chain. Otherwise, when the
        // edit changes the original URL, a chain reaching the old path would follow the row's
        // stale destination instead of the values being saved.
        if (CreatesLoop(scope.Database, dto.OriginalUrl, dto.DestinationUrl, dto.SiteId, excludeKey: existing.Key))
        {
            scope.Complete();
            return RedirectSaveResult.Invalid("This redirect would create a loop with an existing redirect rule.");
        }

        // Identity and creation audit fields always come from the stored row. Whatever the caller
        // put in Id, Key, CreatedUtc or CreatedBy is overwritten.
        dto.Id = existing.Id;
        dto.Key = existing.Key;
        dto.CreatedUtc = existing.CreatedUtc;
        dto.UpdatedUtc = DateTime.UtcNow;
        dto.CreatedBy = existing.CreatedBy;
        dto.UpdatedBy = actingUser;
        scope.Database.Update(dto);
        scope.Complete();
        return RedirectSaveResult.Success(dto);
    }

    /// <inheritdoc />
    public RedirectDto? FindMatch(string incomingPath, Guid? siteKey)
    {
        using IScope scope = _scopeProvider.CreateScope();
        if (!IsTableReady(scope.Database))
        {
            // Cheap existence check that caches for the app's lifetime once it succeeds;
            // skipping the per-request query entirely until the table shows up is the point.
            scope.Complete();
            return null;
        }

        // Without a site key, only site-less rules (exact and wildcard) can match. The incoming
        // path gets the same normalization as saved original URLs, so "/a/" finds a rule saved as
        // "/a".
        RedirectDto? hit = FindByOriginalUrl(scope.Database, NormalizePath(incomingPath), siteKey?.ToString(), excludeKey: null);
        scope.Complete();
        return hit;
    }

    /// <summary>
    /// The empty-field checks only — <see cref="Create"/> and <see cref="Update"/> both
    /// call this before running the database-backed <see cref="CreatesLoop"/> check, in this
    /// order: original URL, destination URL, redirect type, match type, then the destination's
    /// form when its type is URL.
    /// </summary>
    private static string? Validate(RedirectDto dto)
    {
        if (string.IsNullOrWhiteSpace(dto.OriginalUrl))
        {
            return "Original URL is required.";
        }

        if (string.IsNullOrWhiteSpace(dto.DestinationUrl))
        {
            return "Destination URL is required.";
        }

        if (dto.RedirectType is null)
        {
            return "Redirect type is required.";
        }

        if (dto.MatchType is null)
        {
            return "Match type is required.";
        }

        // Only a plain "url" destination has to be a valid, http(s)-schemed URL to be saveable.
        if (dto.DestinationType == "url")
        {
            if (!Uri.TryCreate(dto.DestinationUrl, UriKind.RelativeOrAbsolute, out Uri? destination))
            {
                return "Destination URL is not a valid URL.";
            }

            if (destination.IsAbsoluteUri && destination.Scheme != Uri.UriSchemeHttp && destination.Scheme != Uri.UriSchemeHttps)
            {
                return "Destination URL must use http or https.";
            }
        }

        return null;
    }

    /// <summary>
    /// True when following the chain that starts with this rule comes back to a path it has
    /// already visited, or runs past <see cref="MaxChainDepth"/> hops.
    /// </summary>
    private bool CreatesLoop(IUmbracoDatabase db, string originalUrl, string? destinationUrl, string? siteId, string? excludeKey)
    {
        ChainWalkResult result = WalkChain(db, originalUrl, destinationUrl, siteId, excludeKey);
        // Running past the cap counts the same as a loop, so an overly long chain is also refused.
        return result.IsLoop || result.TruncatedAtMaxDepth;
    }

    private ChainWalkResult WalkChain(IUmbracoDatabase db, string originalUrl, string? destinationUrl, string? siteId, string? excludeKey)
    {
        HashSet<string> hostsForSite = SiteHosts(siteId);
        var hops = new List<RedirectChainHop>();

        bool destinationExternal = IsExternal(destinationUrl, hostsForSite);
        hops.Add(new RedirectChainHop(originalUrl, destinationUrl, destinationExternal));

        // A null or external destination ends the chain at its first hop, since nothing on this
        // site can continue it.
        if (destinationExternal || destinationUrl is null)
        {
            return new ChainWalkResult(hops, IsLoop: false, TruncatedAtMaxDepth: false);
        }

        // Seeding with the start path makes a chain that leads back to it count as a loop. The set
        // ignores case to match the LOWER() comparison in the lookup SQL.
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { NormalizePath(originalUrl) };
        // An absolute URL on one of the site's own hosts reaches here as internal and is reduced
        // to its path, so it is followed like a relative one.
        string current = NormalizePath(destinationUrl);

        // The loop runs at most MaxChainDepth lookups, so the hop list holds at most 26 entries:
        // the starting rule plus 25 followed rules. CreatesLoop treats hitting the cap as a loop,
        // so a chain that long is refused on save even without a repeat.
        for (int hop = 0; hop < MaxChainDepth; hop++)
        {
            // A repeat is detected before the lookup, so closing a loop costs no query.
            if (!visited.Add(current))
            {
                return new ChainWalkResult(hops, IsLoop: true, TruncatedAtMaxDepth: false);
            }

            RedirectDto? next = FindByOriginalUrl(db, current, siteId, excludeKey);
            if (next is null)
            {
                return new ChainWalkResult(hops, IsLoop: false, TruncatedAtMaxDepth: false);
            }

            bool nextExternal = IsExternal(next.DestinationUrl, hostsForSite);
            hops.Add(new RedirectChainHop(current, next.DestinationUrl, nextExternal));

            if (nextExternal)
            {
                return new ChainWalkResult(hops, IsLoop: false, TruncatedAtMaxDepth: false);
            }

            current = NormalizePath(next.DestinationUrl);
        }

        return new ChainWalkResult(hops, IsLoop: false, TruncatedAtMaxDepth: true);
    }

    /// <inheritdoc />
    public RedirectChainPreview PreviewChain(string originalUrl, string? destinationUrl, string? siteId, Guid? excludeKey)
    {
        using IScope scope = _scopeProvider.CreateScope();
        if (!IsTableReady(scope.Database))
        {
            scope.Complete();
            // Without the table there is nothing to follow. The lone hop is reported as internal
            // without checking its host.
            return new RedirectChainPreview(new[] { new RedirectChainHop(originalUrl, destinationUrl, false) }, false, false);
        }

        ChainWalkResult result = WalkChain(scope.Database, NormalizePath(originalUrl), destinationUrl, siteId, excludeKey?.ToString());
        scope.Complete();
        return new RedirectChainPreview(result.Hops, result.IsLoop, result.TruncatedAtMaxDepth);
    }

    /// <summary>
    /// A relative URL is never external. An absolute URL is external only when its host is not
    /// among the site's hosts, compared ignoring case.
    /// </summary>
    private static bool IsExternal(string? url, HashSet<string> siteHosts)
        => Uri.TryCreate(url, UriKind.RelativeOrAbsolute, out Uri? uri) && uri.IsAbsoluteUri && !siteHosts.Contains(uri.Host);

    private HashSet<string> SiteHosts(string? siteId)
    {
        string cacheKey = siteId ?? string.Empty;
        if (_siteHostsCache.TryGetValue(cacheKey, out HashSet<string>? cached))
        {
            return cached;
        }

        // A site id that parses as a GUID but maps to no document yields an empty host set, so
        // every absolute destination counts as external. A missing or non-GUID site id uses every
        // domain.
        IEnumerable<IDomain> domains = siteId is not null && Guid.TryParse(siteId, out Guid siteKey)
            ? _idKeyMap.GetIdForKey(siteKey, UmbracoObjectTypes.Document) is { Success: true }
                ? _domainService.GetAssignedDomainsAsync(siteKey, includeWildcards: false).GetAwaiter().GetResult()
                : Array.Empty<IDomain>()
            : _domainService.GetAllAsync(includeWildcards: false).GetAwaiter().GetResult();

        // A domain name that does not parse as an absolute URI, such as one stored without a
        // scheme, is used as it stands.
        HashSet<string> hosts = domains.Select(d => Uri.TryCreate(d.DomainName, UriKind.Absolute, out Uri? u) ? u.Host : d.DomainName)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        _siteHostsCache[cacheKey] = hosts;
        return hosts;
    }

    /// <summary>
    /// Lookup against <c>bellenorSeoRedirects</c>: <see cref="FindExactByOriginalUrl"/>, then
    /// <see cref="FindWildcardByOriginalUrl"/> as a fallback only, so an exact rule still
    /// beats any wildcard covering the same path.
    ///
    /// <para>Within each tier, rows saved for the given site outrank site-less rows for the
    /// same original URL — a site-less row is used only when no site-specific row
    /// matches.</para>
    /// </summary>
    private static RedirectDto? FindByOriginalUrl(IUmbracoDatabase db, string normalizedPath, string? siteId, string? excludeKey)
        => FindExactByOriginalUrl(db, normalizedPath, siteId, excludeKey)
            ?? FindWildcardByOriginalUrl(db, normalizedPath, siteId, excludeKey);

    /// <summary>
    /// Tier 1 of that lookup: a case-insensitive exact match on the whole saved path — the
    /// original, and still most specific, rule type.
    /// </summary>
    private static RedirectDto? FindExactByOriginalUrl(IUmbracoDatabase db, string normalizedPath, string? siteId, string? excludeKey)
    {
        RedirectDto? exact = null;

        if (siteId is not null)
        {
            // The site id is compared exactly in SQL, not lowercased like the path.
            exact = excludeKey is null
                ? db.FirstOrDefault<RedirectDto>("SELECT * FROM bellenorSeoRedirects WHERE LOWER(originalUrl) = LOWER(@0) AND siteId = @1 AND (matchType IS NULL OR matchType = 'exact')", normalizedPath, siteId)
                : db.FirstOrDefault<RedirectDto>("SELECT * FROM bellenorSeoRedirects WHERE LOWER(originalUrl) = LOWER(@0) AND siteId = @1 AND [key] <> @2 AND (matchType IS NULL OR matchType = 'exact')", normalizedPath, siteId, excludeKey);
        }

        // Site-less rules are consulted only when no site-specific exact rule matched, or when no
        // site was given.
        return exact ?? (excludeKey is null
            ? db.FirstOrDefault<RedirectDto>("SELECT * FROM bellenorSeoRedirects WHERE LOWER(originalUrl) = LOWER(@0) AND siteId IS NULL AND (matchType IS NULL OR matchType = 'exact')", normalizedPath)
            : db.FirstOrDefault<RedirectDto>("SELECT * FROM bellenorSeoRedirects WHERE LOWER(originalUrl) = LOWER(@0) AND siteId IS NULL AND [key] <> @1 AND (matchType IS NULL OR matchType = 'exact')", normalizedPath, excludeKey));
    }

    /// <summary>
    /// Tier 2 of that lookup: any <c>matchType='wildcard'</c> rule whose pattern covers
    /// <paramref name="normalizedPath"/> — same site-first, then site-less preference as
    /// exact. Narrowing by site in SQL and testing the pattern in memory keeps glob
    /// matching out of the query itself; <see cref="RedirectWildcardMatcher.IsMatch"/> caches
    /// the compiled pattern, so repeated lookups against the same rule don't recompile it.
    /// </summary>
    private static RedirectDto? FindWildcardByOriginalUrl(IUmbracoDatabase db, string normalizedPath, string? siteId, string? excludeKey)
    {
        // LINQ ordering is stable, so patterns with equal specificity keep the order the rows were
        // fetched in. That order is not specified by the query.
        static RedirectDto? FirstCoveringPattern(IEnumerable<RedirectDto> candidates, string normalizedPath, string? excludeKey)
            => candidates
                .Where(r => excludeKey is null || r.Key != excludeKey)
                .Where(r => RedirectWildcardMatcher.IsMatch(r.OriginalUrl, normalizedPath))
                // More specific patterns (fewer wildcards) win over broader ones
                // deterministically — without this a short pattern could shadow a longer,
                // more precise one depending purely on DB row order.
                .OrderByDescending(r => RedirectWildcardMatcher.Specificity(r.OriginalUrl))
                .FirstOrDefault();

        if (siteId is not null)
        {
            // Rows with a NULL match type never reach this tier, because the exact tier already
            // treats them as exact.
            List<RedirectDto> siteScoped = db.Fetch<RedirectDto>("SELECT * FROM bellenorSeoRedirects WHERE matchType = 'wildcard' AND siteId = @0", siteId);
            RedirectDto? hit = FirstCoveringPattern(siteScoped, normalizedPath, excludeKey);
            if (hit is not null)
            {
                return hit;
            }
        }

        List<RedirectDto> siteLess = db.Fetch<RedirectDto>("SELECT * FROM bellenorSeoRedirects WHERE matchType = 'wildcard' AND siteId IS NULL");
        return FirstCoveringPattern(siteLess, normalizedPath, excludeKey);
    }

    /// <summary>
    /// Lets an editor paste either form of URL into the original-URL field: a full URL is
    /// reduced to its path, since request matching is done on the path alone. A bare path
    /// goes through unchanged, and a trailing slash is trimmed ("/" is kept as the root).
    /// </summary>
    private static string NormalizePath(string path)
    {
        if (Uri.TryCreate(path, UriKind.Absolute, out Uri? uri))
        {
            path = uri.AbsolutePath;
        }

        path = path.Trim();
        // Only one trailing slash is removed: "/a//" becomes "/a/", and "/" stays "/".
        return path.Length > 1 && path.EndsWith('/') ? path[..^1] : path;
    }

    /// <inheritdoc />
    public bool Delete(Guid key)
    {
        using IScope scope = _scopeProvider.CreateScope();
        int affected = scope.Database.Execute("DELETE FROM bellenorSeoRedirects WHERE [key] = @0", key.ToString());
        scope.Complete();
        return affected > 0;
    }

    private record ChainWalkResult(IReadOnlyList<RedirectChainHop> Hops, bool IsLoop, bool TruncatedAtMaxDepth);

    private static bool IsTableReady(IUmbracoDatabase db)
    {
        // The flag is only ever set to true, so after the first successful check no further schema
        // queries run.
        if (_tableReady)
        {
            return true;
        }

        bool exists = db.SqlContext.SqlSyntax.GetTablesInSchema(db).Any(t => t.InvariantEquals("bellenorSeoRedirects"));
        if (exists)
        {
            _tableReady = true;
        }

        // A negative result is not cached, so each call re-checks until the migration has created
        // the table.
        return exists;
    }
}
