/*
 * Positional record naming a property by alias and editor alias, optionally located within a
 * block.
 */
namespace Bellenor.Umbraco.SEO.Models;

public record PropertyMapping(
    string PropertyAlias,
    string PropertyEditorAlias,
    string? BlockContentTypeAlias = null,
    string? InnerPropertyAlias = null,
    Guid? BlockKey = null);
