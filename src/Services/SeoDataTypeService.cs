/*
 * Pushes the global SEO character limits into the configuration of four data types, each looked up
 * by a fixed key. UpdateCharLimitsAsync awaits one update per limit in turn, so if one throws, the
 * data types after it keep their old limits. A data type missing under its key is skipped without
 * a message.
 */
using Microsoft.Extensions.Logging;
using Umbraco.Cms.Core.Services;
using Bellenor.Umbraco.SEO.Models;

namespace Bellenor.Umbraco.SEO.Services;

public class SeoDataTypeService : ISeoDataTypeService
{
    internal static readonly Guid MetaTitleDataTypeKey       = new("3c8a1d2e-f094-4b5c-8e7f-000000000001");
    internal static readonly Guid MetaDescriptionDataTypeKey = new("3c8a1d2e-f094-4b5c-8e7f-000000000002");
    internal static readonly Guid OgTitleDataTypeKey         = new("3c8a1d2e-f094-4b5c-8e7f-000000000003");
    internal static readonly Guid OgDescriptionDataTypeKey   = new("3c8a1d2e-f094-4b5c-8e7f-000000000004");
    internal static readonly Guid SeoPreviewDataTypeKey      = new("3c8a1d2e-f094-4b5c-8e7f-000000000005");
    internal static readonly Guid SchemaConfigDataTypeKey    = new("3c8a1d2e-f094-4b5c-8e7f-000000000006");
    internal static readonly Guid CanonicalUrlDataTypeKey    = new("3c8a1d2e-f094-4b5c-8e7f-000000000007");

    private readonly IDataTypeService _dataTypeService;
    private readonly ILogger<SeoDataTypeService> _logger;

    public SeoDataTypeService(IDataTypeService dataTypeService, ILogger<SeoDataTypeService> logger)
    {
        _dataTypeService = dataTypeService;
        _logger = logger;
    }

    public async Task UpdateCharLimitsAsync(GlobalSeoSettings settings)
    {
        await UpdateMaxCharsAsync(MetaTitleDataTypeKey, settings.MaxMetaTitleLength);
        await UpdateMaxCharsAsync(MetaDescriptionDataTypeKey, settings.MaxMetaDescriptionLength);
        await UpdateMaxCharsAsync(OgTitleDataTypeKey, settings.MaxOgTitleLength);
        await UpdateMaxCharsAsync(OgDescriptionDataTypeKey, settings.MaxOgDescriptionLength);
    }

    /// <summary>
    /// Replaces the data type's whole ConfigurationData with a one-entry dictionary holding only
    /// maxChars, so any other configuration keys the data type had are not carried over. The update
    /// runs as the super user.
    /// </summary>
    private async Task UpdateMaxCharsAsync(Guid key, int maxChars)
    {
        var dt = await _dataTypeService.GetAsync(key);
        if (dt is null) return;
        dt.ConfigurationData = new Dictionary<string, object>
            { ["maxChars"] = maxChars };
        await _dataTypeService.UpdateAsync(dt, global::Umbraco.Cms.Core.Constants.Security.SuperUserKey);
    }
}
