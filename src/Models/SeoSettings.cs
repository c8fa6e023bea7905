namespace Bellenor.Umbraco.SEO.Models;

public record SeoSettings
{
    public string MetaTitleLevel { get; init; } = "warn";
    public string MetaDescriptionLevel { get; init; } = "warn";
    public string MetaHeadingLevel { get; init; } = "warn";
    public string SchemaValidationLevel { get; init; } = "none";
    public string ImageAltLevel { get; init; } = "warn";
    public bool LlmsTxtEnabled { get; init; } = false;

    /// <summary>
    /// Whether <c>/robots.txt</c> is served by the package meta routes. Enabled by default.
    /// </summary>
    public bool RobotsTxtEnabled { get; init; } = true;

    /// <summary>
    /// When true, generated robots.txt contains <c>User-agent: *</c> and <c>Disallow: /</c> only (blocks all crawling).
    /// </summary>
    public bool RobotsTxtDisallowAll { get; init; } = false;

    /// <summary>
    /// When true, URLs from SEO scoring results with effective noindex are listed as
    /// individual <c>Disallow:</c> lines for <c>User-agent: *</c>. Ignored when <see cref="RobotsTxtDisallowAll"/> is true.
    /// </summary>
    public bool RobotsTxtDisallowNoIndexPages { get; init; } = false;
}
