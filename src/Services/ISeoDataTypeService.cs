using Bellenor.Umbraco.SEO.Models;

namespace Bellenor.Umbraco.SEO.Services;

public interface ISeoDataTypeService
{
    /// <summary>
    /// Syncs the DataType character limits with the given settings.
    /// </summary>
    Task UpdateCharLimitsAsync(GlobalSeoSettings settings);
}
