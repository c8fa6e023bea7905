using Bellenor.Umbraco.SEO.Models;

namespace Bellenor.Umbraco.SEO.Services;

public interface IGlobalSeoSettingsService
{
    /// <summary>
    /// Reads the global SEO settings.
    /// </summary>
    GlobalSeoSettings GetSettings();

    /// <summary>
    /// Persists global SEO settings.
    /// </summary>
    void SaveSettings(GlobalSeoSettings settings);
}
