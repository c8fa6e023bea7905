/*
 * Reports images that a content item references but whose media has no alt text. FindViolations
 * reads each property's raw string value and sends media picker values straight to
 * CollectFromMediaPickerValue. Block list and block grid values are first split into their element
 * items, and each media picker property inside them goes to the same method. All violations build
 * up in one shared list.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Umbraco.Cms.Core.Models;
using Umbraco.Cms.Core.Models.Blocks;
using Umbraco.Cms.Core.Models.ContentEditing;
using Umbraco.Cms.Core.Serialization;
using Umbraco.Cms.Core.Services;

namespace Bellenor.Umbraco.SEO.Services;

public class ImageAltComplianceService(
    IMediaService mediaService,
    IContentTypeService contentTypeService,
    IJsonSerializer jsonSerializer,
    ILogger<ImageAltComplianceService> logger) : IImageAltComplianceService
{
    /// <summary>
    /// Case-insensitive matching lets a key such as mediaKey bind to MediaKey, and the static
    /// instance is built once and reused.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    public IReadOnlyList<ImageAltViolation> FindViolations(IContent content)
    {
        var violations = new List<ImageAltViolation>();

        foreach (IProperty property in content.Properties)
        {
            // GetValue is resilient: may return null or a non-string for non-string editors.
            if (property.GetValue() is not string raw || string.IsNullOrWhiteSpace(raw))
            {
                continue;
            }

            // Properties with any other editor alias are ignored; the label uses the display name,
            // or the alias when the name is null.
            switch (property.PropertyType.PropertyEditorAlias)
            {
                case "Umbraco.MediaPicker3":
                    CollectFromMediaPickerValue(raw, property.PropertyType.Name ?? property.Alias, violations);
                    break;
                case "Umbraco.BlockList":
                case "Umbraco.BlockGrid":
                    CollectFromBlockValue(raw, property.PropertyType.Name ?? property.Alias, violations);
                    break;
            }
        }

        return violations;
    }

    // --- Block editors ---

    private void CollectFromBlockValue(string raw, string propertyLabel, List<ImageAltViolation> violations)
    {
        BlockListValue? blockValue = BlockValueUtils.Deserialize(jsonSerializer, raw, logger, propertyLabel);

        if (blockValue?.ContentData is null)
        {
            return;
        }

        foreach (BlockItemData blockItem in blockValue.ContentData)
        {
            // Element types are looked up by key so their property editors can be checked; a block
            // whose type does not resolve is skipped.
            IContentType? elementType = contentTypeService.Get(blockItem.ContentTypeKey);
            if (elementType is null)
            {
                continue;
            }

            foreach (IPropertyType innerPropertyType in elementType.PropertyTypes)
            {
                // Only direct media picker properties of the element are checked; block editors
                // nested inside an element are not entered.
                if (innerPropertyType.PropertyEditorAlias != "Umbraco.MediaPicker3")
                {
                    continue;
                }

                // Values are matched to the property type by alias; a missing value gives null,
                // and the blank check below skips it.
                BlockPropertyValue? innerValue = blockItem.Values
                    .FirstOrDefault(v => v.Alias == innerPropertyType.Alias);

                string? innerRaw = BlockValueUtils.ExtractString(innerValue?.Value);
                if (string.IsNullOrWhiteSpace(innerRaw))
                {
                    continue;
                }

                CollectFromMediaPickerValue(
                    innerRaw,
                    $"{elementType.Name} → {innerPropertyType.Name}",
                    violations);
            }
        }
    }

    // --- MediaPicker3 ---

    private void CollectFromMediaPickerValue(string raw, string propertyLabel, List<ImageAltViolation> violations)
    {
        List<MediaPickerEntryDto>? entries;
        try
        {
            entries = JsonSerializer.Deserialize<List<MediaPickerEntryDto>>(raw, JsonOpts);
        }
        catch (JsonException ex)
        {
            // Only a JsonException is caught, so malformed JSON skips just this property and the
            // scan goes on.
            logger.LogWarning(ex, "Bellenor SEO: failed to parse media picker value for property '{Label}'.", propertyLabel);
            return;
        }

        // A literal JSON null deserializes to null rather than to an empty list.
        if (entries is null)
        {
            return;
        }

        foreach (MediaPickerEntryDto entry in entries)
        {
            IMedia? media = mediaService.GetById(entry.MediaKey);
            if (media is null)
            {
                continue;
            }

            // Media that is not an image type is ignored.
            if (!MediaAltStatusUtils.IsImageMediaType(media.ContentType.Alias))
            {
                continue;
            }

            if (MediaAltStatusUtils.IsMissingAltText(media))
            {
                // The violation is labelled with the media name, or with the media key as a string
                // when the name is null.
                violations.Add(new ImageAltViolation(media.Name ?? entry.MediaKey.ToString(), propertyLabel));
            }
        }
    }

    // Mirrors MediaPicker3's serialized value entry shape (only the field needed here).
    private sealed record MediaPickerEntryDto(Guid MediaKey);
}
