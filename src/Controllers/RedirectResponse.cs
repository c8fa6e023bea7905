/*
 * Flat record describing one redirect: its key and site, each end as type, URL, name and unique
 * value, plus matching, query-string and audit fields.
 */
using System;
using Bellenor.Umbraco.SEO.Models;

namespace Bellenor.Umbraco.SEO.Controllers
{
    /// <summary>
    /// Being a record, two instances compare equal only when every positional value matches.
    /// </summary>
    public record RedirectResponse(
        Guid Key,
        string SiteId,
        string OriginalType,
        string OriginalUrl,
        string OriginalName,
        string OriginalUnique,
        string DestinationType,
        string DestinationUrl,
        string DestinationName,
        string DestinationUnique,
        RedirectType RedirectType,
        RedirectMatchType MatchType,
        bool ForwardQueryString,
        DateTime CreatedUtc,
        DateTime UpdatedUtc,
        string CreatedBy,
        string UpdatedBy);
}
