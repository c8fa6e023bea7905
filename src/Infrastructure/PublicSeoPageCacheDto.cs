/*
 * Maps one row of the bellenorSeoPublicPageCache table for a single content item and culture
 * through NPoco. Umbraco's migration builder reads these column attributes when it creates the
 * table from this class. Required text columns default to empty strings, so inserts never write
 * null into NOT NULL columns, while the rendered and summary fields stay nullable. The canonical
 * flag is stored as a one-character string and exposed to callers as a nullable boolean.
 */
using NPoco;
using Umbraco.Cms.Infrastructure.Persistence.DatabaseAnnotations;
using Umbraco.Cms.Infrastructure.Persistence.DatabaseModelDefinitions;

namespace Bellenor.Umbraco.SEO.Infrastructure;

/// <summary>
/// Public page cache row for one node and culture.
/// </summary>
[TableName("bellenorSeoPublicPageCache")]
[PrimaryKey("id")]
[ExplicitColumns]
public class PublicSeoPageCacheDto
{
    internal const int LlmsSummaryMaxLength = 2000;
    /// <summary>
    /// The rendered columns use this 4000 width, the same width the later migration gives
    /// renderedXml and llmsMarkdownLine, so the constant and that migration must change together.
    /// </summary>
    internal const int RenderedFieldMaxLength = 4000;

    [Column("id")]
    [PrimaryKeyColumn(AutoIncrement = true)]
    public int Id { get; set; }

    [Column("contentId")]
    [Index(IndexTypes.NonClustered, Name = "IX_bellenorSeoPublicPageCache_ContentId")]
    public int ContentId { get; set; }

    /// <summary>
    /// The document's Umbraco key, as a string.
    /// </summary>
    [Column("contentKey")]
    [NullSetting(NullSetting = NullSettings.NotNull)]
    [Length(36)]
    [Index(IndexTypes.NonClustered, Name = "IX_bellenorSeoPublicPageCache_ContentKey")]
    public string ContentKey { get; set; } = "";

    /// <summary>
    /// Together with ContentKey this forms the pair that the table migration's unique index
    /// enforces, so there is one row per page per culture.
    /// </summary>
    [Column("culture")]
    [NullSetting(NullSetting = NullSettings.NotNull)]
    [Length(10)]
    public string Culture { get; set; } = "";

    [Column("url")]
    [NullSetting(NullSetting = NullSettings.NotNull)]
    [Length(2000)]
    public string Url { get; set; } = "";

    [Column("name")]
    [NullSetting(NullSetting = NullSettings.NotNull)]
    [Length(500)]
    public string Name { get; set; } = "";

    [Column("path")]
    [NullSetting(NullSetting = NullSettings.NotNull)]
    [Length(400)]
    public string Path { get; set; } = "";

    [Column("isXDefault")]
    public bool IsXDefault { get; set; }

    [Column("lastModified")]
    public DateTime LastModified { get; set; }

    [Column("noIndex")]
    public bool NoIndex { get; set; }

    [Column("isProtected")]
    public bool IsProtected { get; set; }

    [Column("isCanonical")]
    [NullSetting(NullSetting = NullSettings.Null)]
    [Length(1)]
    public string? IsCanonicalRaw { get; set; }

    [Ignore]
    public bool? IsCanonical
    {
        // Only "1" reads as true; null means unset, and any other stored text, such as "0", reads
        // as false.
        get => IsCanonicalRaw == null ? null : IsCanonicalRaw == "1";
        // Setting null clears the column rather than writing "0", which keeps unset distinct from
        // false.
        set => IsCanonicalRaw = value == null ? null : (value.Value ? "1" : "0");
    }

    [Column("schemaPageType")]
    [NullSetting(NullSetting = NullSettings.Null)]
    [Length(100)]
    public string? SchemaPageType { get; set; }

    [Column("llmsSummary")]
    [NullSetting(NullSetting = NullSettings.Null)]
    [Length(LlmsSummaryMaxLength)]
    public string? LlmsSummary { get; set; }

    [Column("sitemapImagesJson")]
    [NullSetting(NullSetting = NullSettings.Null)]
    [Length(RenderedFieldMaxLength)]
    public string? SitemapImagesJson { get; set; }

    [Column("sitemapVideosJson")]
    [NullSetting(NullSetting = NullSettings.Null)]
    [Length(RenderedFieldMaxLength)]
    public string? SitemapVideosJson { get; set; }

    [Column("renderedXml")]
    [NullSetting(NullSetting = NullSettings.Null)]
    [Length(RenderedFieldMaxLength)]
    public string? RenderedXml { get; set; }

    [Column("llmsMarkdownLine")]
    [NullSetting(NullSetting = NullSettings.Null)]
    [Length(RenderedFieldMaxLength)]
    public string? LlmsMarkdownLine { get; set; }
}
