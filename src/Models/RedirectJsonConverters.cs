using System.Text.Json;
using System.Text.Json.Serialization;

namespace Bellenor.Umbraco.SEO.Models;

/// <summary>
/// JSON converter for RedirectMatchType enum — serializes as enum names; integer values are not allowed.
/// </summary>
internal sealed class RedirectMatchTypeJsonConverter : JsonStringEnumConverter<RedirectMatchType>
{
    /// <summary>
    /// Null naming policy writes member names exactly as declared; with integers disallowed, a
    /// numeric JSON value fails instead of mapping to a member.
    /// </summary>
    public RedirectMatchTypeJsonConverter() : base(namingPolicy: null, allowIntegerValues: false) { }
}

/// <summary>
/// JSON converter for RedirectType enum — serializes as enum names; integer values are not allowed.
/// </summary>
internal sealed class RedirectTypeJsonConverter : JsonStringEnumConverter<RedirectType>
{
    /// <summary>
    /// Same settings as the match-type converter, so both enums read and write by name only.
    /// </summary>
    public RedirectTypeJsonConverter() : base(namingPolicy: null, allowIntegerValues: false) { }
}
