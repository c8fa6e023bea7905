using Umbraco.Cms.Core.Models;
using Umbraco.Cms.Core.Models.PublishedContent;
using Bellenor.Umbraco.SEO.Models;

namespace Bellenor.Umbraco.SEO.Services;

/// <summary>
/// Builds the runtime JSON-LD output from saved Schema.org mappings.
/// </summary>
public interface ISchemaOutputService
{
    /// <summary>Builds the output from settings and optional page data.</summary>
    string BuildPageGraphJson(GlobalSeoSettings settings, PageSchemaData? pageData = null);

    /// <summary>Builds the output for a published page.</summary>
    string BuildPageGraphJson(GlobalSeoSettings settings, IPublishedContent? page);

    /// <summary>Builds the output from page data and a mapping source content item.</summary>
    string BuildPageGraphJson(GlobalSeoSettings settings, PageSchemaData? pageData, IContent? mappingSourceContent, string? culture = null);
}
