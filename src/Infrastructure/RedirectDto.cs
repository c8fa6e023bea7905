/*
 * Maps one row of the bellenorSeoRedirects table for NPoco, with Umbraco annotations setting
 * column lengths, nullability and indexes. The redirect and match types are stored as text columns
 * and exposed as enums through Ignore-marked wrapper properties. These wrappers parse
 * case-insensitively and write the enum name back. The raw text columns carry JsonIgnore, so JSON
 * serialization sees only the enum forms.
 */
using System.Text.Json.Serialization;
using NPoco;
using NPoco.Expressions;
using Umbraco.Cms.Infrastructure.Persistence.DatabaseAnnotations;
using Bellenor.Umbraco.SEO.Models;

namespace Bellenor.Umbraco.SEO.Infrastructure;

[TableName("bellenorSeoRedirects")]
[PrimaryKey("id")]
[ExplicitColumns]
public class RedirectDto
{
    /// <summary>
    /// The database assigns the id on insert, so a new row is saved with the default 0.
    /// </summary>
    [Column("id")]
    [PrimaryKeyColumn(AutoIncrement = true)]
    public int Id { get; set; }

    [Column("siteId")]
    [NullSetting(NullSetting = NullSettings.Null)]
    [Length(50)]
    public string? SiteId { get; set; }

    [Column("originalName")]
    [NullSetting(NullSetting = NullSettings.Null)]
    [Length(500)]
    public string? OriginalName { get; set; }

    [Column("originalUnique")]
    [NullSetting(NullSetting = NullSettings.Null)]
    [Length(50)]
    public string? OriginalUnique { get; set; }

    [Column("destinationName")]
    [NullSetting(NullSetting = NullSettings.Null)]
    [Length(500)]
    public string? DestinationName { get; set; }

    [Column("destinationUnique")]
    [NullSetting(NullSetting = NullSettings.Null)]
    [Length(50)]
    public string? DestinationUnique { get; set; }

    [Ignore]
    public RedirectType? RedirectType
    {
        // Parsing ignores case, and numeric text also parses, even to an undefined value;
        // unparseable text, including the empty default, reads back as null.
        get => Enum.TryParse<RedirectType>(RedirectTypeRaw, true, out var redirectType) ? redirectType : null;
        // A null assignment stores an empty string rather than a database null, because the
        // redirectType column is declared NOT NULL.
        set => RedirectTypeRaw = value?.ToString() ?? "";
    }

    [Column("matchType")]
    [JsonIgnore]
    [NullSetting(NullSetting = NullSettings.Null)]
    [Length(20)]
    public string? MatchTypeRaw { get; set; }

    [Ignore]
    public RedirectMatchType? MatchType
    {
        // Null or empty text returns null before any parse is attempted; other text parses
        // case-insensitively, as for RedirectType.
        get => !string.IsNullOrEmpty(MatchTypeRaw) && Enum.TryParse<RedirectMatchType>(MatchTypeRaw, true, out var matchType)
            ? matchType
            : null;
        // Unlike RedirectType, a null here is written as a database null, which the nullable
        // matchType column allows.
        set => MatchTypeRaw = value?.ToString();
    }

    [Column("forwardQueryString")]
    public bool ForwardQueryString { get; set; }

    /// <summary>
    /// Neither timestamp is nullable, so a row saved without setting one persists
    /// DateTime.MinValue.
    /// </summary>
    [Column("createdUtc")]
    public DateTime CreatedUtc { get; set; }

    [Column("updatedUtc")]
    public DateTime UpdatedUtc { get; set; }

    [Column("createdBy")]
    [NullSetting(NullSetting = NullSettings.Null)]
    [Length(255)]
    public string? CreatedBy { get; set; }

    [Column("updatedBy")]
    [NullSetting(NullSetting = NullSettings.Null)]
    [Length(255)]
    public string? UpdatedBy { get; set; }

    /// <summary>
    /// The unique index makes the database reject a second row with the same key, and the
    /// empty-string default counts as a value.
    /// </summary>
    [Column("key")]
    [NullSetting(NullSetting = NullSettings.NotNull)]
    [Length(36)]
    [Index(IndexTypes.UniqueNonClustered, Name = "IX_bellenorSeoRedirects_Key")]
    public string Key { get; set; } = "";

    [Column("originalType")]
    [NullSetting(NullSetting = NullSettings.NotNull)]
    [Length(20)]
    public string OriginalType { get; set; } = "";

    /// <summary>
    /// This index is non-unique, so several rows may share one original URL.
    /// </summary>
    [Column("originalUrl")]
    [NullSetting(NullSetting = NullSettings.NotNull)]
    [Length(2000)]
    [Index(IndexTypes.NonClustered, Name = "IX_bellenorSeoRedirects_OriginalUrl")]
    public string OriginalUrl { get; set; } = "";

    [Column("destinationType")]
    [NullSetting(NullSetting = NullSettings.NotNull)]
    [Length(20)]
    public string DestinationType { get; set; } = "";

    [Column("destinationUrl")]
    [NullSetting(NullSetting = NullSettings.NotNull)]
    [Length(2000)]
    public string DestinationUrl { get; set; } = "";

    [Column("redirectType")]
    [JsonIgnore]
    [NullSetting(NullSetting = NullSettings.NotNull)]
    [Length(20)]
    public string RedirectTypeRaw { get; set; } = "";
}
