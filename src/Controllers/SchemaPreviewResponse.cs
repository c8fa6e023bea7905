namespace Bellenor.Umbraco.SEO.Controllers;

/// <summary>
/// Response model for the schema preview endpoint.
/// Returns the generated schema.org JSON-LD string for a given content node,
/// or <c>null</c> when no schema template is assigned or the generator produced no output.
/// </summary>
/// <param name="Json">
/// Compact schema.org JSON-LD string generated for the requested node.
/// <c>null</c> when the node has no assigned schema template.
/// </param>
public record SchemaPreviewResponse(string? Json);
