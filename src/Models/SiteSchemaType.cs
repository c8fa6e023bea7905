/*
 * Serialized by member name, so renaming a member changes its JSON value.
 */
using System.Text.Json.Serialization;

namespace Bellenor.Umbraco.SEO.Models;

/// <summary>
/// Site-level Schema.org type.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum SiteSchemaType
{
    None,
    OEM,
    Dealer,
    DealerGroup,
    Generic,
}
