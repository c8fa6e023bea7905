/*
 * Builds a robots.txt body from SEO settings, or returns null when the feature is off. It writes
 * either a blanket Disallow or an Allow, optionally followed by one Disallow per distinct no-index
 * page path taken from the public SEO cache, and always ends with a Sitemap line.
 */
using System.Text;
using Bellenor.Umbraco.SEO.Infrastructure;
using Microsoft.Extensions.Logging;
using Umbraco.Cms.Core.Services;

namespace Bellenor.Umbraco.SEO.Services;

public class RobotsTxtService
{
    private readonly IKeyValueService _keyValueService;
    private readonly PublicSeoCacheService _publicCacheService;
    private readonly ILogger<RobotsTxtService> _logger;

    public RobotsTxtService(
        IKeyValueService keyValueService,
        PublicSeoCacheService publicCacheService,
        ILogger<RobotsTxtService> logger)
    {
        _keyValueService = keyValueService;
        _publicCacheService = publicCacheService;
        _logger = logger;
    }

    /// <summary>
    /// Returns the robots.txt body, or null when the feature is disabled.
    /// </summary>
    public string? Generate(string baseUrl)
    {
        var settings = SeoSettingsReader.GetSettings(_keyValueService, _logger);
        if (!settings.RobotsTxtEnabled) return null;

        var sb = new StringBuilder();
        sb.AppendLine("User-agent: *");

        if (settings.RobotsTxtDisallowAll)
        {
            sb.AppendLine("Disallow: /");
        }
        else
        {
            sb.AppendLine("Allow: /");

            if (settings.RobotsTxtDisallowNoIndexPages)
                foreach (var path in GetNoIndexPaths())
                    sb.Append("Disallow: ").AppendLine(path);
        }

        sb.AppendLine();
        // Trailing slashes are trimmed first, so a base of "site/" or "site" both yield
        // "site/sitemap.xml" with no double slash.
        sb.Append("Sitemap: ").AppendLine($"{baseUrl.TrimEnd('/')}/sitemap.xml");
        return sb.ToString();
    }

    private IEnumerable<string> GetNoIndexPaths()
    {
        // Deduplicate: two pages can share an AbsolutePath, so this set
        // keeps each Disallow line in the list only once.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var page in _publicCacheService.GetAll())
        {
            if (!page.NoIndex || string.IsNullOrEmpty(page.Url)) continue;

            string path;
            try
            {
                // Only the path is kept, so host, query and fragment never reach the Disallow
                // line; a URL Uri cannot parse is skipped.
                path = new Uri(page.Url).AbsolutePath;
            }
            catch (UriFormatException)
            {
                continue;
            }

            // Add returns false on a repeat, even one differing only in letter case, so each path
            // is yielded once.
            if (seen.Add(path)) yield return path;
        }
    }
}
