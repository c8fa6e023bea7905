/*
 * Redirect kind, permanent or temporary, serialized through RedirectTypeJsonConverter.
 */
using System.Text.Json.Serialization;

namespace Bellenor.Umbraco.SEO.Models;

[JsonConverter(typeof(RedirectTypeJsonConverter))]
public enum RedirectType
{
    permanent,
    temporary,
}
