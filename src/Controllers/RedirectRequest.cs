/*
 * Positional records that carry redirect and sitemap data: a redirect's origin and destination
 * with its options, a chain preview request and its hops, and generated sitemap XML with counts
 * and flags.
 */
using System;
using System.Collections.Generic;

namespace Bellenor.Umbraco.SEO.Controllers;

/// <summary>
/// RedirectType and MatchType are nullable, so a request can leave either one unset.
/// </summary>
public record RedirectRequest(
    string SiteId,
    string OriginalType,
    string OriginalUrl,
    string OriginalName,
    string OriginalUnique,
    string DestinationType,
    string DestinationUrl,
    string DestinationName,
    string DestinationUnique,
    Models.RedirectType? RedirectType,
    Models.RedirectMatchType? MatchType,
    bool ForwardQueryString);

public record RedirectChainPreviewRequest(
    string SiteId,
    string OriginalUrl,
    string DestinationType,
    string DestinationUrl,
    string DestinationUnique,
    Guid? ExcludeKey);

public record RedirectChainHopResponse(string FromUrl, string ToUrl, bool IsExternal);

public record RedirectChainPreviewResponse(
    IReadOnlyList<RedirectChainHopResponse> Hops,
    bool IsLoop,
    bool TruncatedAtMaxDepth);

public record SitemapResponse(string Xml, DateTime? GeneratedAt, int PageCount, bool CacheCorrupted, int ChunkCount);
