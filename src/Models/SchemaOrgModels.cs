/*
 * Plain data shapes for the schema.org vocabulary: SchemaOrgType, SchemaOrgProperty and
 * SchemaOrgEnumMember hold vocabulary entries that refer to each other by string Id through
 * ParentTypes, DomainIncludes, RangeIncludes and ClassId. The response classes and records wrap
 * lists of these entries, and the three entry classes default their string and array properties to
 * empty rather than null.
 */
namespace Bellenor.Umbraco.SEO.Models;

public class SchemaOrgType
{
    public string Id { get; set; } = "";
    public string Label { get; set; } = "";
    public string Comment { get; set; } = "";
    public string[] ParentTypes { get; set; } = Array.Empty<string>();
    public bool IsDataType { get; set; }
}

public class SchemaOrgProperty
{
    public string Id { get; set; } = "";
    public string Label { get; set; } = "";
    public string Comment { get; set; } = "";
    public string[] DomainIncludes { get; set; } = Array.Empty<string>();
    public string[] RangeIncludes { get; set; } = Array.Empty<string>();
}

public class SchemaOrgEnumMember
{
    public string Id { get; set; } = "";
    public string Label { get; set; } = "";
    public string ClassId { get; set; } = "";
}

public class SchemaDefinitionsResponse
{
    public IReadOnlyList<SchemaOrgType> Types { get; set; } = Array.Empty<SchemaOrgType>();
    public DateTime? LastRefreshed { get; set; }

    public bool VocabularyCorrupted { get; set; }

    /// <summary>
    /// The parameterless constructor leaves Types empty, LastRefreshed null and VocabularyCorrupted
    /// false.
    /// </summary>
    public SchemaDefinitionsResponse() { }

    public SchemaDefinitionsResponse(IReadOnlyList<SchemaOrgType> types, DateTime? lastRefreshed, bool vocabularyCorrupted = false)
    {
        Types = types;
        LastRefreshed = lastRefreshed;
        VocabularyCorrupted = vocabularyCorrupted;
    }
}

/// <summary>
/// EnumOptions and NestedTypeId are optional and stay null when they are not passed.
/// </summary>
public record SchemaPropertyDto(
    string Id,
    string Label,
    string Comment,
    string ControlType,
    bool IsDirect,
    IReadOnlyList<SchemaEnumOptionDto>? EnumOptions = null,
    string? NestedTypeId = null);

public record SchemaEnumOptionDto(string Id, string Label);

public record SchemaPropertiesResponse(string TypeId, IReadOnlyList<SchemaPropertyDto> Properties);

public record SchemaRelevantTypesResponse(string SiteTypeId, IReadOnlyList<SchemaOrgType> Types);
