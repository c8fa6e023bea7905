namespace Bellenor.Umbraco.SEO.Controllers;

/// <summary>
/// Response model for the public cache rebuild-on-demand endpoint.
/// </summary>
/// <param name="Processed">Number of publishable content items processed during the rebuild.</param>
/// <param name="Written">Number of page entries successfully written to the public cache table.</param>
/// <param name="Sitemap">Refreshed sitemap payload (either rebuilt output or stored rows fallback).</param>
public record PublicCacheRebuildResponse(
    int Processed,
    int Written,
    SitemapResponse Sitemap);
