using Microsoft.AspNetCore.Mvc;
using Bellenor.Umbraco.SEO.Services;

namespace Bellenor.Umbraco.SEO.Controllers;

/// <summary>
/// Serves the SEO-managed sitemap at the root.
///
/// Once the cached sitemap spans more than one chunk, the plain /sitemap.xml route serves a
/// sitemap INDEX instead, linking each /sitemap-N.xml chunk. A single-chunk site serves the
/// sitemap itself; a zero-chunk site 404s rather than serving an empty XML shell.
/// </summary>
[ApiExplorerSettings(IgnoreApi = true)]
[Route("sitemap.xml")]
public class SitemapController : Controller
{
    private readonly SitemapService _sitemapService;

    public SitemapController(SitemapService sitemapService)
    {
        _sitemapService = sitemapService;
    }

    [HttpGet]
    public IActionResult Index()
    {
        int chunkCount = _sitemapService.GetChunkCount();
        if (chunkCount == 0)
        {
            return NotFound();
        }

        if (chunkCount == 1)
        {
            SitemapService.CurrentResult cached = _sitemapService.GetCurrent();
            if (cached.Result is null)
            {
                return NotFound();
            }

            return Content(cached.Result.Xml, "application/xml", System.Text.Encoding.UTF8);
        }

        string baseUrl = $"{Request.Scheme}://{Request.Host}";
        string? index = _sitemapService.GetSitemapIndexXml(baseUrl);
        if (index is null)
        {
            return NotFound();
        }

        return Content(index, "application/xml", System.Text.Encoding.UTF8);
    }

    /// <summary>
    /// Serves one chunk of a multi-chunk sitemap (<c>/sitemap-{n}.xml</c>); 404s when the chunk
    /// is not available.
    /// </summary>
    [HttpGet("/sitemap-{index:int}.xml")]
    public IActionResult Chunk(int index)
    {
        // Chunk URLs are 1-based; the service takes a 0-based index.
        string? xml = _sitemapService.GetChunk(index - 1);
        if (xml is null)
        {
            return NotFound();
        }

        return Content(xml, "application/xml", System.Text.Encoding.UTF8);
    }
}
