namespace Bellenor.Umbraco.SEO.Controllers;

/// <summary>
/// Response model for the SEO settings endpoint.
/// Exposes the current SEO configuration values and the caller's effective permissions,
/// allowing Settings dashboard JavaScript to show or hide controls accordingly.
/// </summary>
/// <param name="MetaTitleLevel">Enforcement level for meta title checks: "Off", "Warning", or "Mandatory".</param>
/// <param name="MetaDescriptionLevel">Enforcement level for meta description checks: "Off", "Warning", or "Mandatory".</param>
/// <param name="MetaHeadingLevel">Enforcement level for heading hierarchy checks: "Off", "Warning", or "Mandatory".</param>
/// <param name="ImageAltLevel">Enforcement level for image alt checks: "Off", "Warning", or "Mandatory".</param>
/// <param name="SchemaValidationLevel">Enforcement level for schema checks: "Off", "Warning", or "Mandatory".</param>
/// <param name="LlmsTxtEnabled">Whether automatic LLMs.txt publish-time generation is enabled.</param>
/// <param name="RobotsTxtEnabled">Whether serving <c>/robots.txt</c> is enabled.</param>
/// <param name="RobotsTxtDisallowAll">
/// Whether <c>/robots.txt</c> emits a global <c>Disallow: /</c> directive.
/// </param>
/// <param name="RobotsTxtDisallowNoIndexPages">
/// Whether <c>/robots.txt</c> excludes pages explicitly marked <c>noindex</c>.
/// </param>
/// <param name="SettingsCorrupted">
/// <c>true</c> when the stored config file could not be deserialized and was reset to defaults.
/// </param>
/// <param name="HasManagePermission">
/// <c>true</c> when the authenticated backoffice user holds
/// <c>bellenorSeoManageSEO</c> on at least one reachable content node.
/// </param>
/// <param name="IsAdmin">
/// <c>true</c> when the authenticated backoffice user is a member of the built-in
/// <c>admin</c> user group.
/// </param>
public record SeoSettingsResponse(
    string MetaTitleLevel,
    string MetaDescriptionLevel,
    string MetaHeadingLevel,
    string ImageAltLevel,
    string SchemaValidationLevel,
    bool LlmsTxtEnabled,
    bool RobotsTxtEnabled,
    bool RobotsTxtDisallowAll,
    bool RobotsTxtDisallowNoIndexPages,
    bool SettingsCorrupted,
    bool HasManagePermission,
    bool IsAdmin);
