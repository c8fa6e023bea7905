using System.Text.Json.Serialization;

namespace Bellenor.Umbraco.SEO.Models;

/// <summary>
/// Per-page Schema.org type.
/// Distinct from <see cref="SiteSchemaType"/>.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum PageSchemaType
{
    None,

    Homepage,

    ModelLandingPage,

    ExpertArticle,

    QAArticle,

    NewsArticle,

    ComparisonPage,

    SalesEvent,

    FAQHub,

    UsedVehicleListing,

    ServicePage,

    FindADealer,
}
