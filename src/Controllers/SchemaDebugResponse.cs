namespace Bellenor.Umbraco.SEO.Controllers;

/// <summary>
/// Response model for the schema debug endpoint.
/// Returns the raw stored schema for a content node and the generator output for comparison.
/// </summary>
/// <param name="StoredJson">
/// The raw schema payload stored for the node, serialized back to a JSON string.
/// <c>null</c> when no schema template is assigned.
/// </param>
/// <param name="SiteType">
/// The site type assigned to the node, corresponding to an element type alias.
/// <c>null</c> when no schema template is assigned to the node.
/// </param>
/// <param name="SchemaEntityName">
/// The schema.org entity name for the assigned site type (e.g. "WebSite", "Organization").
/// <c>null</c> when no schema template is assigned or no schema options config is found.
/// </param>
/// <param name="OutputJson">
/// The JSON-LD string produced by the schema generator for this node at the time of the debug request.
/// <c>null</c> when generator output could not be produced.
/// </param>
/// <param name="NullReason">
/// Descriptive explanation of why stored JSON or generator output is missing.
/// <c>null</c> only when both stored JSON and generator output are populated.
/// </param>
public record SchemaDebugResponse(
    string? StoredJson,
    string? SiteType,
    string? SchemaEntityName,
    string? OutputJson,
    string? NullReason);
