using Umbraco.Cms.Core.Models.Blocks;
using Umbraco.Cms.Core.Models.PublishedContent;
using Umbraco.Cms.Core.Serialization;
using Umbraco.Cms.Core.Services;
using Umbraco.Extensions;
using Bellenor.Umbraco.SEO.Models;
using Microsoft.Extensions.Logging;
using IContent = Umbraco.Cms.Core.Models.IContent;

namespace Bellenor.Umbraco.SEO.Services;

/// <summary>
/// Resolves a field mapping's value for draft (IContent) and published
/// (IPublishedContent) documents, transparently handling block-list/grid-nested
/// values when the mapping's block target fields are populated.
/// </summary>
/// <remarks>
/// Block data in Umbraco lives nested inside the holding property's value rather
/// than as separate root-level properties, which is why the plain property-path
/// lookup returns nothing for mappings whose source field sits inside a Block List
/// or Block Grid. A null return from <see cref="ResolveFromDraft"/> already covers
/// the block-nested case, so callers need no root-level retry.
/// <para>
/// The draft side locates the matching <see cref="BlockItemData"/> from the raw
/// block-list JSON via the injected <see cref="IJsonSerializer"/> and resolves
/// each candidate item's content type through
/// <see cref="IContentTypeService"/>.
/// </para>
/// </remarks>
public class SchemaFieldMappingResolver : ISchemaFieldMappingResolver
{
    private readonly IContentTypeService _contentTypeService;
    private readonly IJsonSerializer _jsonSerializer;
    private readonly ILogger<SchemaFieldMappingResolver> _logger;

    public SchemaFieldMappingResolver(
        IContentTypeService contentTypeService,
        IJsonSerializer jsonSerializer,
        ILogger<SchemaFieldMappingResolver> logger)
    {
        _contentTypeService = contentTypeService;
        _jsonSerializer = jsonSerializer;
        _logger = logger;
    }

    /// <inheritdoc />
    public string? ResolveFromDraft(IContent content, PropertyMapping mapping, string culture)
    {
        // Plain mapping: root-level draft read, no block walking.
        if (mapping.BlockContentTypeAlias == null || mapping.InnerPropertyAlias == null)
        {
            return content.GetValue<string>(mapping.PropertyAlias, culture);
        }

        var matchedBlock = FindDraftBlock(
            content,
            mapping.PropertyAlias,
            mapping.BlockContentTypeAlias,
            mapping.BlockKey,
            culture);

        return matchedBlock == null
            ? null
            : ExtractPropertyValue(matchedBlock, mapping.InnerPropertyAlias, culture);
    }

    /// <summary>
    /// Finds the first <see cref="BlockItemData"/> whose content type alias matches
    /// and, when a block key is given, whose <see cref="BlockItemData.Key"/> equals it.
    /// Returns null when no item matches - the caller falls to `null` (missing value)
    /// rather than throwing, matching a plain mapping with no stored value.
    /// </summary>
    private BlockItemData? FindDraftBlock(
        IContent content,
        string propertyAlias,
        string blockContentTypeAlias,
        Guid? blockKey,
        string culture)
    {
        var blockValue = ReadDraftBlockValue(content, propertyAlias, culture);
        if (blockValue?.ContentData == null)
        {
            return null;
        }

        foreach (var item in blockValue.ContentData)
        {
            if (!IsBlockOfType(item, blockContentTypeAlias))
            {
                continue;
            }

            if (!blockKey.HasValue || item.Key == blockKey.Value)
            {
                return item;
            }
        }

        return null;
    }

    /// <summary>
    /// Reads the holding property's raw value from the draft and decodes it into a
    /// <see cref="BlockListValue"/> via the shared <see cref="BlockValueUtils"/> seam,
    /// using the injected deserializer.
    /// </summary>
    private BlockListValue? ReadDraftBlockValue(IContent content, string propertyAlias, string culture)
    {
        var raw = content.GetValue<string>(propertyAlias, culture);
        return BlockValueUtils.Deserialize(_jsonSerializer, raw, _logger, propertyAlias);
    }

    private bool IsBlockOfType(BlockItemData item, string contentTypeAlias)
    {
        // The block's content type may no longer exist, so a null type just
        // means "not this one" rather than an error.
        var type = _contentTypeService.Get(item.ContentTypeKey);
        return type != null && type.Alias == contentTypeAlias;
    }

    private static string? ExtractPropertyValue(BlockItemData item, string propertyAlias, string culture)
    {
        // Prefer a culture-exact match; fall back to an invariant (culture == null)
        // entry of the same alias when there is no culture-specific value.
        var value = item.Values.FirstOrDefault(v => v.Alias == propertyAlias && v.Culture == culture)
                 ?? item.Values.FirstOrDefault(v => v.Alias == propertyAlias && v.Culture == null);
        return BlockValueUtils.ExtractString(value?.Value);
    }

    /// <inheritdoc />
    public string? ResolveFromPublished(IPublishedContent page, PropertyMapping mapping)
    {
        if (mapping.BlockContentTypeAlias == null || mapping.InnerPropertyAlias == null)
        {
            return page.Value<string>(mapping.PropertyAlias);
        }

        var blockItems = GetPublishedBlockItems(page, mapping.PropertyAlias);

        var matchingItems = blockItems
            .Where(el => el.ContentType.Alias == mapping.BlockContentTypeAlias);

        var matchedElement = mapping.BlockKey == null
            ? matchingItems.FirstOrDefault()
            : matchingItems.FirstOrDefault(el => el.Key == mapping.BlockKey.Value);

        return matchedElement == null
            ? null
            : matchedElement.Value<string>(mapping.InnerPropertyAlias);
    }

    /// <summary>
    /// Reads the holding property's published value as a block collection,
    /// preferring Block List and falling back to Block Grid when the property
    /// holds no list items.
    /// </summary>
    private static IEnumerable<IPublishedElement> GetPublishedBlockItems(IPublishedContent page, string propertyAlias)
    {
        var blockList = page.Value<BlockListModel>(propertyAlias);
        if (blockList != null && blockList.Count > 0)
        {
            return blockList.Select(item => item.Content);
        }

        var blockGrid = page.Value<BlockGridModel>(propertyAlias);
        if (blockGrid != null && blockGrid.Any())
        {
            return blockGrid.Select(item => item.Content);
        }

        return Enumerable.Empty<IPublishedElement>();
    }
}
