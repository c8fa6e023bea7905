/*
 * Answers GET /robots.txt by building the text from the current request's origin and returning it
 * as UTF-8 plain text, or a 404 when the service yields null.
 */
using Microsoft.AspNetCore.Mvc;
using Bellenor.Umbraco.SEO.Services;

namespace Bellenor.Umbraco.SEO.Controllers;

/// <summary>
/// Serves the SEO-managed robots.txt at the root; returns 404 when none is generated.
/// </summary>
[ApiExplorerSettings(IgnoreApi = true)]
[Route("robots.txt")]
public class RobotsTxtController : Controller
{
    private readonly RobotsTxtService _robotsTxtService;

    public RobotsTxtController(RobotsTxtService robotsTxtService)
    {
        _robotsTxtService = robotsTxtService;
    }

    [HttpGet]
    public IActionResult Index()
    {
        // Scheme and host form the base URL, including any non-default port that Request.Host
        // carries, but no path or query.
        string baseUrl = $"{Request.Scheme}://{Request.Host}";
        string? text = _robotsTxtService.Generate(baseUrl);

        if (text is null)
        {
            return NotFound();
        }

        return Content(text, "text/plain", System.Text.Encoding.UTF8);
    }
}
