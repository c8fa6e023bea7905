using Umbraco.Cms.Core.Models;
using Umbraco.Cms.Core.Models.PublishedContent;
using Bellenor.Umbraco.SEO.Models;

namespace Bellenor.Umbraco.SEO.Services;

/// <summary>
/// Resolves a Schema.org field mapping to a string value for one node.
/// </summary>
public interface ISchemaFieldMappingResolver
{
    /// <summary>Resolve a property value from the IContent (draft) side.</summary>
    string? ResolveFromDraft(IContent content, PropertyMapping mapping, string culture);

    /// <summary>Resolve a property value from the IPublishedContent side.</summary>
    string? ResolveFromPublished(IPublishedContent page, PropertyMapping mapping);
}
