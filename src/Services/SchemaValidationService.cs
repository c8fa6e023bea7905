/*
 * Reads a page's schema settings, stored as JSON in its "schemaConfig" property, into
 * PageSchemaData and checks the fields that the chosen page type needs. SchemaStatusEvaluator
 * turns that check into a status pair, while SchemaValidationService.Validate returns the
 * individual findings, and both apply the same rules in ValidateData. A missing property, blank or
 * unparsable JSON, or a page type that is empty or "None" counts as having no schema. Each finding
 * carries the severity "Error" or "Warning", and only errors change the status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Umbraco.Cms.Core.IO;
using Umbraco.Cms.Core.Models;
using Umbraco.Cms.Core.Models.PublishedContent;
using Umbraco.Cms.Core.PropertyEditors;
using Umbraco.Cms.Core.Scoping;
using Umbraco.Cms.Core.Serialization;
using Umbraco.Cms.Core.Services;
using Umbraco.Cms.Core.Strings;
using Umbraco.Extensions;
using Bellenor.Umbraco.SEO.Models;

namespace Bellenor.Umbraco.SEO.Services;

public static class SchemaStatusEvaluator
{
    /// <summary>
    /// Case-insensitive matching lets JSON keys bind to PageSchemaData properties whatever their
    /// casing.
    /// </summary>
    private static readonly JsonSerializerOptions _opts = new() { PropertyNameCaseInsensitive = true };

    public static PageSchemaData? TryResolveSchemaData(IContent content)
    {
        if (!content.HasProperty("schemaConfig")) return null;
        var json = content.GetValue<string>("schemaConfig");
        return ParseSchemaData(json);
    }

    public static PageSchemaData? TryResolveSchemaData(IPublishedContent content)
    {
        if (!content.HasProperty("schemaConfig")) return null;
        var json = content.Value<string>("schemaConfig");
        return ParseSchemaData(json);
    }

    private static PageSchemaData? ParseSchemaData(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        // Any deserialization failure, such as malformed JSON or a value of the wrong type, is
        // caught below and treated as no schema rather than thrown.
        try
        {
            // A JSON null literal deserializes to null and is swapped for a fresh PageSchemaData,
            // which then faces the same PageType test.
            var data = System.Text.Json.JsonSerializer.Deserialize<PageSchemaData>(json, _opts) ?? new PageSchemaData();
            return string.IsNullOrEmpty(data.PageType) || data.PageType == "None" ? null : data;
        }
        catch { return null; }
    }

    /// <summary>
    /// Returns ("not-configured", null) when there is no usable data. Otherwise it returns
    /// "missing" if any finding is an Error, or a null status, along with the page type. For
    /// example, a ModelLandingPage with an author but no body type has only warnings, so it gives
    /// (null, "ModelLandingPage").
    /// </summary>
    public static (string? status, string? pageType) Evaluate(IContent content)
    {
        var data = TryResolveSchemaData(content);
        if (data is null) return ("not-configured", null);
        return (SchemaValidationService.ValidateData(data).Any(r => r.Severity == "Error") ? "missing" : null, data.PageType);
    }
}

public record SchemaValidationResult(string FieldAlias, string Message, string Severity);

public static class SchemaValidationService
{
    private static readonly JsonSerializerOptions _opts = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Repeats the parsing steps in ParseSchemaData but returns an empty list for every
    /// unconfigured case, so an empty result does not tell an unconfigured page apart from a valid
    /// one.
    /// </summary>
    public static IReadOnlyList<SchemaValidationResult> Validate(IContent content)
    {
        if (!content.HasProperty("schemaConfig")) return Array.Empty<SchemaValidationResult>();
        var json = content.GetValue<string>("schemaConfig");
        if (string.IsNullOrWhiteSpace(json)) return Array.Empty<SchemaValidationResult>();
        PageSchemaData data;
        try { data = System.Text.Json.JsonSerializer.Deserialize<PageSchemaData>(json, _opts) ?? new PageSchemaData(); }
        catch { return Array.Empty<SchemaValidationResult>(); }
        if (string.IsNullOrEmpty(data.PageType) || data.PageType == "None") return Array.Empty<SchemaValidationResult>();
        return ValidateData(data);
    }

    /// <summary>
    /// Checks for the different page types add to one list, so a page type matched by more than one
    /// rule collects every applicable finding.
    /// </summary>
    internal static IReadOnlyList<SchemaValidationResult> ValidateData(PageSchemaData data)
    {
        var results = new List<SchemaValidationResult>();
        // The pattern binds tighter than &&, so this reads as "type is one of the five and author
        // is blank". A ModelLandingPage can therefore get this error as well as the car warnings
        // below.
        if (data.PageType is "ExpertArticle" or "QAArticle" or "NewsArticle" or "ModelLandingPage" or "ComparisonPage" && string.IsNullOrWhiteSpace(data.AuthorName))
            results.Add(new SchemaValidationResult("schemaAuthorName", "Author Name is required for Article schema.", "Error"));
        if (data.PageType is "ModelLandingPage" or "ComparisonPage")
        {
            if (string.IsNullOrWhiteSpace(data.CarBodyType)) results.Add(new SchemaValidationResult("schemaCarBodyType", "Car Body Type is recommended for Car schema.", "Warning"));
            if (string.IsNullOrWhiteSpace(data.CarFuelType)) results.Add(new SchemaValidationResult("schemaCarFuelType", "Car Fuel Type is recommended for Car schema.", "Warning"));
        }
        if (data.PageType == "UsedVehicleListing")
        {
            if (string.IsNullOrWhiteSpace(data.Vin)) results.Add(new SchemaValidationResult("schemaVin", "VIN is required for Used Vehicle Listing schema.", "Error"));
            // Only null is rejected here, so an offer price or odometer value of zero passes.
            if (data.OfferPrice is null) results.Add(new SchemaValidationResult("schemaOfferPrice", "Offer Price is required for Used Vehicle Listing schema.", "Error"));
            if (string.IsNullOrWhiteSpace(data.Condition)) results.Add(new SchemaValidationResult("schemaCondition", "Vehicle Condition is required for Used Vehicle Listing schema.", "Error"));
            if (data.OdometerValue is null) results.Add(new SchemaValidationResult("schemaOdometerValue", "Odometer Reading is required for Used Vehicle Listing schema.", "Error"));
        }
        if (data.PageType == "SalesEvent")
        {
            // The dates are checked only for being blank, not for their format or order.
            if (string.IsNullOrWhiteSpace(data.EventStartDate)) results.Add(new SchemaValidationResult("schemaEventStartDate", "Event Start Date is required for Sales Event schema.", "Error"));
            if (string.IsNullOrWhiteSpace(data.EventEndDate)) results.Add(new SchemaValidationResult("schemaEventEndDate", "Event End Date is required for Sales Event schema.", "Error"));
            if (string.IsNullOrWhiteSpace(data.EventStatus)) results.Add(new SchemaValidationResult("schemaEventStatus", "Event Status is required for Sales Event schema.", "Error"));
        }
        // Warns when the dictionary is absent or every value is blank; for example, {"name": " "}
        // still warns.
        if (data.PageType == "SchemaOrgGeneric" && (data.GenericFieldValues is null || !data.GenericFieldValues.Values.Any(v => !string.IsNullOrWhiteSpace(v))))
            results.Add(new SchemaValidationResult("schemaGenericFields", "No fields have been filled in for this schema type yet.", "Warning"));
        // Only items with both a question and an answer count. A null Faqs list makes the
        // expression null, which fails the Count pattern and raises the error.
        if (data.PageType == "FAQHub" && data.Faqs?.Where(f => !string.IsNullOrWhiteSpace(f.Question) && !string.IsNullOrWhiteSpace(f.Answer)).ToList() is not { Count: > 0 })
            results.Add(new SchemaValidationResult("schemaFaqs", "At least one FAQ item (with both question and answer) is required for FAQHub schema.", "Error"));
        return results;
    }
}
