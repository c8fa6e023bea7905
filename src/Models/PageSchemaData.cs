using Umbraco.Cms.Core.Models;

namespace Bellenor.Umbraco.SEO.Models;

/// <summary>
/// Strongly-typed DTO that encapsulates all extracted page data for schema generation.
/// </summary>
public record PageSchemaData
{
    // ── Core ──────────────────────────────────────────────────────────────────────

    /// <summary>Resolved schema type value (defaults to "None").</summary>
    public string PageType { get; init; } = "None";

    /// <summary>URL of the page.</summary>
    public string PageUrl { get; init; } = string.Empty;

    /// <summary>Page name.</summary>
    public string PageName { get; init; } = string.Empty;

    /// <summary>Content creation date.</summary>
    public string ContentCreationDate { get; init; } = string.Empty;

    /// <summary>Content last-modified date.</summary>
    public string ContentLastModified { get; init; } = string.Empty;

    // ── Author ────────────────────────────────────────────────────────────────────

    /// <summary>Author display name.</summary>
    public string AuthorName { get; init; } = string.Empty;

    /// <summary>Author job title.</summary>
    public string AuthorJobTitle { get; init; } = string.Empty;

    /// <summary>Explicit datePublished override.</summary>
    public string DatePublishedOverride { get; init; } = string.Empty;

    /// <summary>Explicit dateModified override.</summary>
    public string DateModifiedOverride { get; init; } = string.Empty;

    // ── Vehicle – primary ─────────────────────────────────────────────────────────

    /// <summary>Full vehicle name.</summary>
    public string CarName { get; init; } = string.Empty;

    /// <summary>Vehicle body type (e.g. Hatchback, SUV).</summary>
    public string CarBodyType { get; init; } = string.Empty;

    /// <summary>Vehicle fuel type (e.g. Petrol, Diesel, Electric).</summary>
    public string CarFuelType { get; init; } = string.Empty;

    /// <summary>Vehicle drivetrain (e.g. FWD, RWD, AWD).</summary>
    public string CarDrivetrain { get; init; } = string.Empty;

    /// <summary>Transmission type (e.g. Automatic, Manual).</summary>
    public string CarTransmission { get; init; } = string.Empty;

    /// <summary>Number of doors.</summary>
    public int? CarDoors { get; init; }

    /// <summary>Number of seats.</summary>
    public int? CarSeats { get; init; }

    /// <summary>Engine description (e.g. 2.0L 4-Cylinder).</summary>
    public string CarEngineDescription { get; init; } = string.Empty;

    /// <summary>Starting price for the vehicle.</summary>
    public decimal? CarPriceFrom { get; init; }

    // ── Vehicle – secondary ───────────────────────────────────────────────────────

    /// <summary>Full vehicle name.</summary>
    public string Car2Name { get; init; } = string.Empty;

    /// <summary>Vehicle body type (e.g. Hatchback, SUV).</summary>
    public string Car2BodyType { get; init; } = string.Empty;

    /// <summary>Vehicle fuel type (e.g. Petrol, Diesel, Electric).</summary>
    public string Car2FuelType { get; init; } = string.Empty;

    /// <summary>Vehicle drivetrain (e.g. FWD, RWD, AWD).</summary>
    public string Car2Drivetrain { get; init; } = string.Empty;

    /// <summary>Transmission type (e.g. Automatic, Manual).</summary>
    public string Car2Transmission { get; init; } = string.Empty;

    /// <summary>Number of doors.</summary>
    public int? Car2Doors { get; init; }

    /// <summary>Number of seats.</summary>
    public int? Car2Seats { get; init; }

    /// <summary>Engine description (e.g. 2.0L 4-Cylinder).</summary>
    public string Car2EngineDescription { get; init; } = string.Empty;

    /// <summary>Starting price for the vehicle.</summary>
    public decimal? Car2PriceFrom { get; init; }

    /// <summary>Vehicle VIN.</summary>
    public string Vin { get; init; } = string.Empty;

    /// <summary>Odometer value.</summary>
    public int? OdometerValue { get; init; }

    /// <summary>Odometer unit (default "Miles").</summary>
    public string OdometerUnit { get; init; } = "Miles";

    /// <summary>Vehicle condition (e.g. Used, New).</summary>
    public string Condition { get; init; } = string.Empty;

    // ── Offer ─────────────────────────────────────────────────────────────────────

    /// <summary>Selling price.</summary>
    public decimal? OfferPrice { get; init; }

    /// <summary>ISO 4217 currency code (default "GBP").</summary>
    public string OfferCurrency { get; init; } = "GBP";

    /// <summary>Schema.org availability string (e.g. InStock, OutOfStock).</summary>
    public string OfferAvailability { get; init; } = string.Empty;

    // ── Event ─────────────────────────────────────────────────────────────────────

    /// <summary>Event start date-time.</summary>
    public string EventStartDate { get; init; } = string.Empty;

    /// <summary>Event end date-time.</summary>
    public string EventEndDate { get; init; } = string.Empty;

    /// <summary>Event status (e.g. EventScheduled, EventPostponed).</summary>
    public string EventStatus { get; init; } = string.Empty;

    /// <summary>Location name.</summary>
    public string EventLocationName { get; init; } = string.Empty;

    /// <summary>Location address.</summary>
    public string EventLocationAddress { get; init; } = string.Empty;

    // ── FAQs ──────────────────────────────────────────────────────────────────────

    /// <summary>Collected FAQ items from page content.</summary>
    public IReadOnlyList<SchemaFaqItem> Faqs { get; init; } = [];

    // ── Field Mappings ────────────────────────────────────────────────────────────

    /// <summary>Dictionary mapping property aliases to Schema.org field mappings.</summary>
    public IReadOnlyDictionary<string, PropertyMapping> FieldMappings { get; init; } = new Dictionary<string, PropertyMapping>();

    // ── Generic Schema Type Fields ────────────────────────────────────────────────

    /// <summary>The alias of the selected generic schema type.</summary>
    public string? GenericSchemaTypeId { get; init; }

    /// <summary>Dictionary mapping alias → resolved string value. Keys are alias strings.</summary>
    public IReadOnlyDictionary<string, string> GenericFieldValues { get; init; } = new Dictionary<string, string>();

    /// <summary>Dictionary mapping alias → PropertyMapping for generic fields. Keys are alias strings.</summary>
    public IReadOnlyDictionary<string, PropertyMapping> GenericFieldMappings { get; init; } = new Dictionary<string, PropertyMapping>();
}
