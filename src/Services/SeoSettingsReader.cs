using Microsoft.Extensions.Logging;
using Umbraco.Cms.Core.Services;
using Bellenor.Umbraco.SEO.Models;

namespace Bellenor.Umbraco.SEO.Services;

/// <summary>
/// Typed access to Bellenor.Umbraco.SEO's own settings blob.
/// </summary>
internal static class SeoSettingsReader
{
    private const string SettingsKey = "Bellenor.Umbraco.SEO.Settings";
    private const int CurrentVersion = 1;

    public static bool IsLlmsTxtEnabled(IKeyValueService keyValueService, ILogger? logger = null)
    {
        return GetSettings(keyValueService, logger).LlmsTxtEnabled;
    }

    public static SeoSettings GetSettings(IKeyValueService keyValueService, ILogger? logger = null)
    {
        return GetSettingsWithStatus(keyValueService, logger).Settings;
    }

    /// <summary>
    /// Reads settings plus whether the backing store was unreadable, so callers can avoid treating a
    /// fallback-to-defaults as authoritative.
    /// </summary>
    public static (SeoSettings Settings, bool Degraded) GetSettingsWithStatus(IKeyValueService keyValueService, ILogger? logger = null)
    {
        (SeoSettings? settings, bool degraded) = JsonBlobCache.Deserialize<SeoSettings>(
            keyValueService.GetValue(SettingsKey), logger, "settings", null, CurrentVersion);

        return (settings ?? new SeoSettings(), degraded);
    }

    public static void SaveSettings(IKeyValueService keyValueService, SeoSettings settings)
    {
        keyValueService.SetValue(SettingsKey, JsonBlobCache.Serialize(settings, CurrentVersion));
    }
}
