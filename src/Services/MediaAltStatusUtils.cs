using Umbraco.Cms.Core.Models;

namespace Bellenor.Umbraco.SEO.Services;

/// <summary>
/// Helpers for deriving media alt-text status. The alt value is a plain property read at the media level.
/// </summary>
internal static class MediaAltStatusUtils
{
    /// <summary>Media type aliases treated as images.</summary>
    public static readonly HashSet<string> ImageMediaTypeAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        "Image",
        "umbracoMediaVectorGraphics",
    };

    /// <summary>
    /// True when the media type alias is one of <see cref="ImageMediaTypeAliases"/>.
    /// </summary>
    public static bool IsImageMediaType(string mediaTypeAlias)
        => ImageMediaTypeAliases.Contains(mediaTypeAlias);

    /// <summary>
    /// True when the media has no alt text: no <c>alt</c> property at all, or an empty value.
    /// </summary>
    public static bool IsMissingAltText(IMedia media)
        => !media.HasProperty("alt") || string.IsNullOrWhiteSpace(media.GetValue<string?>("alt"));
}
