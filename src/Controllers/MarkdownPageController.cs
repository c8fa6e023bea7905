using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Umbraco.Cms.Core;
using Umbraco.Cms.Core.Models;
using Umbraco.Cms.Core.Models.PublishedContent;
using Umbraco.Cms.Core.Services;
using Umbraco.Cms.Core.Web;
using Umbraco.Extensions;
using Bellenor.Umbraco.SEO.Services;

namespace Bellenor.Umbraco.SEO.Controllers;

/// <summary>
/// Serves a published Umbraco page as clean Markdown when the URL ends in ".md" — handy for piping
/// content to LLMs or AI agents with no HTML overhead. Returns 404 if the settings toggle is off,
/// the content isn't found, or it isn't safely exportable. Paths that don't resolve exactly are
/// simply not exported.
/// </summary>
[ApiExplorerSettings(IgnoreApi = true)]
[Route("{*path:regex(^.*\\.md$):markdownexportenabled}")]
public class MarkdownPageController : Controller
{
    private readonly IUmbracoContextFactory _contextFactory;
    private readonly IContentTypeService _contentTypeService;
    private readonly IDocumentUrlService _documentUrlService;
    private readonly ILanguageService _languageService;
    private readonly IKeyValueService _keyValueService;
    private readonly IPublicAccessService _publicAccessService;
    private readonly MarkdownContentService _markdownContentService;
    private readonly ILogger<MarkdownPageController> _logger;

    public MarkdownPageController(
        IUmbracoContextFactory contextFactory,
        IContentTypeService contentTypeService,
        IDocumentUrlService documentUrlService,
        ILanguageService languageService,
        IKeyValueService keyValueService,
        IPublicAccessService publicAccessService,
        MarkdownContentService markdownContentService,
        ILogger<MarkdownPageController> logger)
    {
        _contextFactory = contextFactory;
        _contentTypeService = contentTypeService;
        _documentUrlService = documentUrlService;
        _languageService = languageService;
        _keyValueService = keyValueService;
        _publicAccessService = publicAccessService;
        _markdownContentService = markdownContentService;
        _logger = logger;
    }

    [HttpGet]
    public async Task<IActionResult> Index(string path)
    {
        // ".md" lookups are mostly used by LLM clients, so keep them tied to
        // the llms.txt toggle in SEO's global settings.
        if (!SeoSettingsReader.IsLlmsTxtEnabled(_keyValueService, _logger))
        {
            return NotFound();
        }

        // Resolve the URL back to a page Umbraco knows about — exact only, no fuzzy/fallback lookups.
        string strippedPath = path[..^3]; // trim trailing ".md"
        string route = "/" + strippedPath;

        Guid? key = await ResolveKeyByRouteAsync(route);
        if (key == null)
        {
            // ".md" alone or "index.md" means the home/root page.
            if (strippedPath.Length == 0 || strippedPath.Equals("index", StringComparison.OrdinalIgnoreCase))
            {
                key = await ResolveKeyByRouteAsync("/");
                if (key != null)
                {
                    // Resetting the route makes the culture match and the URL fallback use the
                    // root URL rather than "/index".
                    route = "/";
                }
            }
        }

        if (key == null)
        {
            return NotFound();
        }

        // Only content from the published cache is exported, and none that is marked noIndex
        // or protected by a public access rule.
        using var contextReference = _contextFactory.EnsureUmbracoContext();
        IPublishedContent? content = contextReference.UmbracoContext.Content?.GetById(key.Value);
        if (content == null)
        {
            return NotFound();
        }

        // Pages without a true "noIndex" value are exported.
        if (content.Value<bool>("noIndex"))
        {
            return NotFound();
        }

        if (_publicAccessService.IsProtected(content.Path).Success)
        {
            return NotFound();
        }

        // BuildPageMarkdown needs the full content type, so a page whose type cannot be loaded is
        // treated as not found.
        var contentType = _contentTypeService.Get(content.ContentType.Id);
        if (contentType == null)
        {
            return NotFound();
        }

        string? requestCulture = ResolveRequestCulture(content, route);
        string url = content.Url(requestCulture, UrlMode.Absolute);
        // When Url gives null or "#", the request route is used instead, so the front matter then
        // holds a relative path such as "/about".
        string absoluteUrl = url != null && url != "#" ? url : route;

        // A null body still produces a response that carries only the front matter.
        string markdown = _markdownContentService.BuildPageMarkdown(content, contentType, requestCulture) ?? string.Empty;

        // Variant content takes the name of the resolved culture; otherwise the content's own name is used.
        string name = requestCulture != null && content.Cultures.TryGetValue(requestCulture, out var cultureInfo)
            ? cultureInfo.Name
            : content.Name ?? string.Empty;

        var frontMatter = SchemaStatusEvaluator.TryResolveSchemaData(content);
        string output = MarkdownContentService.RenderFrontMatter(
            new MarkdownFrontMatter(name, absoluteUrl, content.UpdateDate, frontMatter?.PageType)) + "\n" + markdown;

        return Content(output, "text/markdown", System.Text.Encoding.UTF8);
    }

    /// <summary>
    /// Route -> key lookup. Tries the route without a culture first; if that yields nothing,
    /// fans out across all installed languages.
    /// </summary>
    private async Task<Guid?> ResolveKeyByRouteAsync(string route)
    {
        // A lookup without a culture is tried before any language. After that, the first installed
        // language that resolves the route wins, so the order of the language list decides which
        // key is used.
        Guid? key = _documentUrlService.GetDocumentKeyByRoute(route, null, null, false);
        if (key != null)
        {
            return key;
        }

        IEnumerable<ILanguage> languages = await _languageService.GetAllAsync();
        foreach (ILanguage language in languages)
        {
            key = _documentUrlService.GetDocumentKeyByRoute(route, language.IsoCode, null, false);
            if (key != null)
            {
                return key;
            }
        }

        return null;
    }

    /// <summary>
    /// Pick which culture to render the requested page in. Content without cultures returns
    /// <c>null</c>; content with a single culture returns that culture. Otherwise each culture's
    /// <c>Url(culture)</c> is tried until one matches the requested path; falls back to the first
    /// culture with a warning if none match.
    /// </summary>
    private string? ResolveRequestCulture(IPublishedContent content, string route)
    {
        IReadOnlyDictionary<string, PublishedCultureInfo>? cultures = content.Cultures;
        if (cultures == null || cultures.Count == 0)
        {
            return null;
        }

        // With only one culture there is nothing to choose between, so its URL is not checked
        // against the request.
        if (cultures.Count == 1)
        {
            return cultures.Keys.First();
        }

        string expected = $"{Request.Scheme}://{Request.Host}{route}".TrimEnd('/');
        foreach (string culture in cultures.Keys)
        {
            string url = content.Url(culture, UrlMode.Absolute);
            if (string.IsNullOrEmpty(url) || url == "#")
            {
                continue;
            }

            if (string.Equals(url.TrimEnd('/'), expected, StringComparison.OrdinalIgnoreCase))
            {
                return culture;
            }
        }

        _logger.LogWarning(
            "Bellenor SEO: could not match the requested .md URL to a specific culture for {ContentKey} — falling back to the first published culture.",
            content.Key);
        return cultures.Keys.FirstOrDefault();
    }
}
