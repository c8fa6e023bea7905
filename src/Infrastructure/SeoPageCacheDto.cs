/*
 * Maps one row of the bellenorSeoPageCache table for NPoco, holding per-content SEO data. The row
 * stores title, description and heading texts, each with a status string, plus robots flags, an
 * inbound link count, timestamps, a canonical URL, schema fields, name, URL and culture. The three
 * meta text widths are internal constants, so code elsewhere in the assembly can read the same
 * limits the columns declare.
 */
using NPoco;
using NPoco.Expressions;
using Umbraco.Cms.Infrastructure.Persistence.DatabaseAnnotations;

namespace Bellenor.Umbraco.SEO.Infrastructure;

[TableName("bellenorSeoPageCache")]
[PrimaryKey("id")]
[ExplicitColumns]
public class SeoPageCacheDto
{
    /// <summary>
    /// These constants feed the Length attributes below, so changing one changes the declared
    /// column width for that text.
    /// </summary>
    internal const int MetaTitleMaxLength = 1000;
    internal const int MetaDescriptionMaxLength = 2000;
    internal const int MetaHeadingMaxLength = 1000;

    /// <summary>
    /// The database assigns the id on insert, so a new row is saved with the default 0.
    /// </summary>
    [Column("id")]
    [PrimaryKeyColumn(AutoIncrement = true)]
    public int Id { get; set; }

    /// <summary>
    /// The index is non-unique, so nothing here stops several rows from sharing one content id.
    /// </summary>
    [Column("contentId")]
    [Index(IndexTypes.NonClustered, Name = "IX_bellenorSeoPageCache_ContentId")]
    public int ContentId { get; set; }

    [Column("isPublished")]
    public bool IsPublished { get; set; }

    /// <summary>
    /// Each status column holds free text of up to 20 characters and may be null, independently of
    /// whether its matching text column is filled.
    /// </summary>
    [Column("metaTitleStatus")]
    [NullSetting(NullSetting = NullSettings.Null)]
    [Length(20)]
    public string? MetaTitleStatus { get; set; }

    [Column("metaDescriptionStatus")]
    [NullSetting(NullSetting = NullSettings.Null)]
    [Length(20)]
    public string? MetaDescriptionStatus { get; set; }

    [Column("metaHeadingStatus")]
    [NullSetting(NullSetting = NullSettings.Null)]
    [Length(20)]
    public string? MetaHeadingStatus { get; set; }

    [Column("metaTitle")]
    [NullSetting(NullSetting = NullSettings.Null)]
    [Length(MetaTitleMaxLength)]
    public string? MetaTitle { get; set; }

    [Column("metaDescription")]
    [NullSetting(NullSetting = NullSettings.Null)]
    [Length(MetaDescriptionMaxLength)]
    public string? MetaDescription { get; set; }

    [Column("metaHeading")]
    [NullSetting(NullSetting = NullSettings.Null)]
    [Length(MetaHeadingMaxLength)]
    public string? MetaHeading { get; set; }

    [Column("noIndex")]
    public bool NoIndex { get; set; }

    [Column("noFollow")]
    public bool NoFollow { get; set; }

    /// <summary>
    /// A plain int column, so a row saved without counting stores 0.
    /// </summary>
    [Column("inboundLinkCount")]
    public int InboundLinkCount { get; set; }

    [Column("lastModified")]
    public DateTime LastModified { get; set; }

    /// <summary>
    /// LastPublished is nullable, unlike LastModified, so a row can record no publish time at all.
    /// </summary>
    [Column("lastPublished")]
    [NullSetting(NullSetting = NullSettings.Null)]
    public DateTime? LastPublished { get; set; }

    [Column("canonicalUrl")]
    [NullSetting(NullSetting = NullSettings.Null)]
    [Length(2000)]
    public string? CanonicalUrl { get; set; }

    [Column("isXDefault")]
    public bool IsXDefault { get; set; }

    [Column("schemaPageType")]
    [NullSetting(NullSetting = NullSettings.Null)]
    [Length(100)]
    public string? SchemaPageType { get; set; }

    [Column("schemaStatus")]
    [NullSetting(NullSetting = NullSettings.Null)]
    [Length(20)]
    public string? SchemaStatus { get; set; }

    /// <summary>
    /// ContentKey is NOT NULL with an empty default and a non-unique index, so duplicate keys are
    /// not rejected at the database level.
    /// </summary>
    [Column("contentKey")]
    [NullSetting(NullSetting = NullSettings.NotNull)]
    [Length(36)]
    [Index(IndexTypes.NonClustered, Name = "IX_bellenorSeoPageCache_ContentKey")]
    public string ContentKey { get; set; } = "";

    [Column("name")]
    [NullSetting(NullSetting = NullSettings.NotNull)]
    [Length(500)]
    public string Name { get; set; } = "";

    [Column("contentType")]
    [NullSetting(NullSetting = NullSettings.NotNull)]
    [Length(255)]
    public string ContentType { get; set; } = "";

    [Column("url")]
    [NullSetting(NullSetting = NullSettings.NotNull)]
    [Length(2000)]
    public string Url { get; set; } = "";

    /// <summary>
    /// An unset culture is stored as an empty string rather than null, and values are limited to 10
    /// characters.
    /// </summary>
    [Column("culture")]
    [NullSetting(NullSetting = NullSettings.NotNull)]
    [Length(10)]
    public string Culture { get; set; } = "";
}
