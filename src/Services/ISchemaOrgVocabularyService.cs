using Bellenor.Umbraco.SEO.Models;

namespace Bellenor.Umbraco.SEO.Services;

/// <summary>
/// Loads and caches the schema.org vocabulary, exposing type and property metadata.
/// </summary>
public interface ISchemaOrgVocabularyService
{
    /// <summary>
    /// Fetches the vocabulary and rebuilds the cache.
    /// </summary>
    Task FetchAndCacheAsync(bool force = false, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns every schema.org type in the cached vocabulary.
    /// </summary>
    Task<IReadOnlyList<SchemaOrgType>> GetAllTypesAsync();

    /// <summary>
    /// Returns the refresh timestamp of the cache, or null if none.
    /// </summary>
    Task<DateTime?> GetLastRefreshedAsync();

    /// <summary>
    /// Returns the properties applicable to a type.
    /// </summary>
    Task<IReadOnlyList<SchemaOrgProperty>> GetApplicablePropertiesAsync(string schemaTypeId);

    /// <summary>
    /// Resolves a property identifier to a UI control type.
    /// </summary>
    SchemaControlResolution TryResolveControlType(string propertyId);

    /// <summary>
    /// Returns the enumeration members of a class.
    /// </summary>
    IReadOnlyList<SchemaOrgEnumMember> GetEnumMembers(string classId);

    /// <summary>
    /// Whether the property applies to the given type.
    /// </summary>
    bool IsPropertyApplicableToType(string propertyId, string typeId);

    /// <summary>
    /// Whether the given type is a subtype of the named ancestor.
    /// </summary>
    bool? IsSubtypeOf(string typeId, string ancestorId);

    /// <summary>
    /// Returns page types relevant to the given site-level type.
    /// </summary>
    Task<IReadOnlyList<SchemaOrgType>> GetRelevantPageTypesAsync(string siteTypeId);

    /// <summary>
    /// Whether the cache failed to load.
    /// </summary>
    bool IsCacheCorrupted { get; }
}
