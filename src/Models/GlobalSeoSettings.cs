using System.Text.Json.Serialization;
using Umbraco.Cms.Core.Serialization;

namespace Bellenor.Umbraco.SEO.Models;

public record GlobalSeoSettings
{
    public string WebsiteTitle { get; init; } = string.Empty;
    public string TitleSeparator { get; init; } = " | ";
    /// <summary>
    /// Controls how the website root ("Home") name participates in document titles and
    /// in the {0} format placeholder.
    /// <list type="bullet">
    ///   <item><term>page-first</term><description>"{page name} {separator} {website name}".</description></item>
    ///   <item><term>website-first</term><description>"{website name} {separator} {page name}".</description></item>
    ///   <item><term>website-only</term><description>"{website name}". All document titles and the {0} placeholder resolve to the website root name; the separator is not used.</description></item>
    ///   <item><term>none</term><description>"{page name}". No website name in titles or the {0} placeholder.</description></item>
    /// </list>
    /// </summary>
    public string TitleOrder { get; init; } = "page-first";
    public string OpenGraphImageUrl { get; init; } = string.Empty;
    public string TwitterImageUrl { get; init; } = string.Empty;
    public string TwitterSiteHandle { get; init; } = string.Empty;
    public int MaxMetaTitleLength { get; init; } = 60;
    public int MaxMetaDescriptionLength { get; init; } = 160;
    public int MaxOgTitleLength { get; init; } = 60;
    public int MaxOgDescriptionLength { get; init; } = 200;

    // Schema.org structured data
    public SiteSchemaType SiteType { get; init; } = SiteSchemaType.None;
    public string SchemaEntityName { get; init; } = string.Empty;
    public string SchemaEntityIdUrl { get; init; } = string.Empty;
    public string SchemaLogoUrl { get; init; } = string.Empty;
    public string SchemaDescription { get; init; } = string.Empty;
    public string[] SchemaBrandNames { get; init; } = [];
    public string SchemaParentOrgName { get; init; } = string.Empty;
    public string SchemaParentOrgSameAs { get; init; } = string.Empty;
    public string SchemaAreaServed { get; init; } = string.Empty;
    public string[] SchemaSameAsUrls { get; init; } = [];

    // Address
    public string SchemaStreetAddress { get; init; } = string.Empty;
    public string SchemaAddressLocality { get; init; } = string.Empty;
    public string SchemaAddressRegion { get; init; } = string.Empty;
    public string SchemaPostalCode { get; init; } = string.Empty;
    public string SchemaAddressCountry { get; init; } = string.Empty;
    public string SchemaTelephone { get; init; } = string.Empty;

    // Geo and opening hours
    public double? SchemaLatitude { get; init; }
    public double? SchemaLongitude { get; init; }
    public OpeningHoursSpec[] SchemaOpeningHours { get; init; } = [];

    // BranchOf org ID
    public string SchemaBranchOfId { get; init; } = string.Empty;

    [JsonIgnore]
    public string? SchemaTypeOverride { get; init; }
    [JsonIgnore]
    public string? GenericSchemaTypeId { get; init; }

    // Derived property alias values, keyed by field key.
    [JsonIgnore]
    public IReadOnlyDictionary<string, string>? GenericFieldValues { get; init; }
}
