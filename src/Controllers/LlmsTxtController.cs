using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Umbraco.Cms.Core.Services;
using Bellenor.Umbraco.SEO.Services;

namespace Bellenor.Umbraco.SEO.Controllers;

/// <summary>
/// Serves the SEO-managed llms.txt at the root. Disabled settings return 404 so
/// llms.txt is not discoverable on sites where it was never opted into.
/// </summary>
[ApiExplorerSettings(IgnoreApi = true)]
[Route("llms.txt")]
public class LlmsTxtController : Controller
{
    private readonly LlmsTxtService _llmsTxtService;
    private readonly IKeyValueService _keyValueService;
    private readonly ILogger<LlmsTxtController> _logger;

    public LlmsTxtController(LlmsTxtService llmsTxtService, IKeyValueService keyValueService, ILogger<LlmsTxtController> logger)
    {
        _llmsTxtService = llmsTxtService;
        _keyValueService = keyValueService;
        _logger = logger;
    }

    [HttpGet]
    public IActionResult Index()
    {
        if (!SeoSettingsReader.IsLlmsTxtEnabled(_keyValueService, _logger))
        {
            return NotFound();
        }

        LlmsTxtService.CurrentResult cached = _llmsTxtService.GetCurrent();
        if (cached.Result is null)
        {
            return NotFound();
        }

        return Content(cached.Result.Text, "text/plain", System.Text.Encoding.UTF8);
    }
}
