/*
 * Match mode of a redirect rule, serialized through RedirectMatchTypeJsonConverter.
 */
using System.Text.Json.Serialization;

namespace Bellenor.Umbraco.SEO.Models;

[JsonConverter(typeof(RedirectMatchTypeJsonConverter))]
public enum RedirectMatchType
{
    exact,
    wildcard,
}
