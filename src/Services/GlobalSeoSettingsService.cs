using Microsoft.Extensions.Logging;
using Umbraco.Cms.Core.Services;
using Bellenor.Umbraco.SEO.Models;

namespace Bellenor.Umbraco.SEO.Services;

/// <summary>
/// Keeps the global SEO settings in the key-value store, in the same versioned envelope as
/// <see cref="SeoSettingsReader"/>. Nothing stored, or nothing readable, gives the defaults.
/// </summary>
public class GlobalSeoSettingsService : IGlobalSeoSettingsService
{
    private const string SettingsKey = "Bellenor.Umbraco.SEO.GlobalSettings";
    private const int CurrentVersion = 1;

    private readonly IKeyValueService _keyValueService;
    private readonly ILogger<GlobalSeoSettingsService> _logger;

    public GlobalSeoSettingsService(IKeyValueService keyValueService, ILogger<GlobalSeoSettingsService> logger)
    {
        _keyValueService = keyValueService;
        _logger = logger;
    }

    public GlobalSeoSettings GetSettings()
    {
        (GlobalSeoSettings? settings, _) = JsonBlobCache.Deserialize<GlobalSeoSettings>(
            _keyValueService.GetValue(SettingsKey), _logger, "global settings", null, CurrentVersion);

        return settings ?? new GlobalSeoSettings();
    }

    public void SaveSettings(GlobalSeoSettings settings)
    {
        _keyValueService.SetValue(SettingsKey, JsonBlobCache.Serialize(settings, CurrentVersion));
    }
}
