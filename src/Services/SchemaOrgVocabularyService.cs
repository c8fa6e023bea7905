using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Logging;
using Bellenor.Umbraco.SEO.Models;

namespace Bellenor.Umbraco.SEO.Services
{
    /// <summary>
    /// Schema.org <see cref="ISchemaOrgVocabularyService"/> impl. Fetches the full vocab graph from
    /// schema.org, parses the JSON-LD graph into typed objects, and caches the parsed result in
    /// <c>App_Data/Bellenor.Umbraco.SEO/schema-vocab-cache.json</c>. The cache lookup uses the file's
    /// <c>LastWriteTimeUtc</c> as the "last refreshed" stamp — no metadata sidecar needed.
    /// </summary>
    public class SchemaOrgVocabularyService : ISchemaOrgVocabularyService
    {
        private const string VocabUrl = "https://schema.org/version/latest/schemaorg-current-https.jsonld";
        private static readonly TimeSpan StalenessThreshold = TimeSpan.FromDays(30);

        private readonly IHttpClientFactory _httpClientFactory;
        private readonly IWebHostEnvironment _webHostEnvironment;
        private readonly ILogger<SchemaOrgVocabularyService> _logger;
        private readonly string _cacheFilePath;

        // Loaded-in-memory copy, guarded by _lock, so repeated calls don't re-read the cache file
        // from disk.
        private readonly SemaphoreSlim _lock = new(1, 1);
        private IReadOnlyList<SchemaOrgType>? _cachedTypes;
        private IReadOnlyList<SchemaOrgProperty>? _cachedProperties;
        private IReadOnlyList<SchemaOrgEnumMember>? _cachedEnumMembers;

        /// <summary>
        /// True when <see cref="GetAllAsync"/> found the on-disk cache unreadable as JSON, or a fetch
        /// returned malformed JSON, as distinct from a healthy but empty cache before the first fetch.
        /// Cleared once a fresh fetch or a successful read repopulates the cache.
        /// </summary>
        public bool IsCacheCorrupted { get; private set; }

        // Per-typeId memo over BuildAncestorClosure. The closure is a pure function of (typeId,
        // cached _cachedTypes), so memoizing on typeId is safe provided we clear the dictionary
        // whenever _cachedTypes is replaced.
        private readonly ConcurrentDictionary<string, string[]> _ancestorClosureCache = new();

        public SchemaOrgVocabularyService(
            IHttpClientFactory httpClientFactory,
            IWebHostEnvironment webHostEnvironment,
            ILogger<SchemaOrgVocabularyService> logger)
        {
            _httpClientFactory = httpClientFactory;
            _webHostEnvironment = webHostEnvironment;
            _logger = logger;
            string appData = Path.Combine(webHostEnvironment.ContentRootPath, "App_Data", "Bellenor.Umbraco.SEO");
            _cacheFilePath = Path.Combine(appData, "schema-vocab-cache.json");
        }

        /// <inheritdoc/>
        /// <remarks>
        /// Synchronous — reads only the loaded-in-memory parses GetAllAsync already cached.
        /// <c>_cachedProperties</c> is only non-null after GetAllAsync has populated it; while it is
        /// still null this returns null rather than kicking off the lazy load from a sync caller.
        /// </remarks>
        public SchemaControlResolution? TryResolveControlType(string propertyId)
        {
            if (string.IsNullOrWhiteSpace(propertyId) || _cachedProperties == null)
            {
                return null;
            }

            SchemaOrgProperty? property = _cachedProperties.FirstOrDefault(p => p.Id == propertyId);
            return property == null ? null : ResolveControlType(property);
        }

        /// <inheritdoc/>
        public IReadOnlyList<SchemaOrgEnumMember> GetEnumMembers(string classId)
        {
            if (string.IsNullOrWhiteSpace(classId) || _cachedEnumMembers == null)
            {
                return Array.Empty<SchemaOrgEnumMember>();
            }

            return _cachedEnumMembers
                .Where(m => m.ClassId == classId)
                .OrderBy(m => m.Label, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <inheritdoc/>
        public bool? IsSubtypeOf(string typeId, string ancestorId)
        {
            if (string.IsNullOrWhiteSpace(typeId) || string.IsNullOrWhiteSpace(ancestorId))
            {
                return null;
            }

            // No synchronous lazy-load here — same rationale as TryResolveControlType above: a cold
            // cache returns null.
            if (_cachedTypes == null)
            {
                return null;
            }

            string[] closure = _ancestorClosureCache.GetOrAdd(typeId, id => BuildAncestorClosure(id, _cachedTypes));
            if (closure.Length == 0)
            {
                return null;
            }

            return closure.Contains(ancestorId, StringComparer.Ordinal);
        }

        /// <inheritdoc/>
        /// <remarks>
        /// Same rule as <see cref="GetApplicablePropertiesAsync"/>: the property's domainIncludes must
        /// meet the type's self + ancestor closure. Synchronous, so a cold cache answers false.
        /// </remarks>
        public bool IsPropertyApplicableToType(string propertyId, string typeId)
        {
            IReadOnlyList<SchemaOrgType>? types = _cachedTypes;
            SchemaOrgProperty? property = _cachedProperties?.FirstOrDefault(p => p.Id == propertyId);
            if (types == null || property == null || string.IsNullOrWhiteSpace(typeId))
            {
                return false;
            }

            string[] closure = _ancestorClosureCache.GetOrAdd(typeId, id => BuildAncestorClosure(id, types));
            return property.DomainIncludes.Any(closure.Contains);
        }

        private SchemaControlResolution ResolveControlType(SchemaOrgProperty property)
        {
            return SchemaOrgControlTypeResolver.Resolve(
                property.RangeIncludes,
                typeId =>
                {
                    IReadOnlyList<SchemaOrgEnumMember>? enumMembers = _cachedEnumMembers;
                    return enumMembers?.Any(m => m.ClassId == typeId) == true;
                },
                typeId =>
                {
                    // True when the range type has StructuredValue in its ancestor closure; false
                    // when the type graph isn't loaded.
                    if (_cachedTypes == null)
                    {
                        return false;
                    }

                    string[] closure = _ancestorClosureCache.GetOrAdd(typeId, id => BuildAncestorClosure(id, _cachedTypes));
                    return closure.Contains("StructuredValue", StringComparer.Ordinal);
                });
        }

        /// <summary>Last-refreshed timestamp = the cache file's LastWriteTimeUtc. Null when the file does not exist.</summary>
        public Task<DateTime?> GetLastRefreshedAsync()
        {
            if (!File.Exists(_cacheFilePath))
            {
                return Task.FromResult<DateTime?>(null);
            }
            return Task.FromResult<DateTime?>(File.GetLastWriteTimeUtc(_cacheFilePath));
        }

        /// <summary>All parsed types from the cache, label-ascending. Empty if never fetched.</summary>
        public async Task<IReadOnlyList<SchemaOrgType>> GetAllTypesAsync()
        {
            (IReadOnlyList<SchemaOrgType> types, _, _) = await GetAllAsync();
            return types;
        }

        /// <summary>Properties whose domainIncludes set contains the schema type's self + ancestor closure. Label-ascending. Empty if the type was not found or the cache is empty. Walks subClassOf so properties declared on a supertype show on every subtype's editor.</summary>
        public async Task<IReadOnlyList<SchemaOrgProperty>> GetApplicablePropertiesAsync(string schemaTypeId)
        {
            if (string.IsNullOrWhiteSpace(schemaTypeId))
            {
                return Array.Empty<SchemaOrgProperty>();
            }

            var (types, properties, _) = await GetAllAsync();
            if (types.Count == 0)
            {
                return Array.Empty<SchemaOrgProperty>();
            }

            string[] closure = _ancestorClosureCache.GetOrAdd(schemaTypeId, id => BuildAncestorClosure(id, types));
            if (closure.Length == 0)
            {
                return Array.Empty<SchemaOrgProperty>();
            }

            var closureSet = new HashSet<string>(closure, StringComparer.Ordinal);
            return properties
                .Where(p => p.DomainIncludes.Any(closureSet.Contains))
                .OrderBy(p => p.Label, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>Types that appear in the rangeIncludes of any property applicable to the given site schemaType (self + ancestors), excluding the site type itself, data types and enumerations; label-ascending. Empty if the site schemaType isn't in the cache.</summary>
        public async Task<IReadOnlyList<SchemaOrgType>> GetRelevantPageTypesAsync(string siteTypeId)
        {
            if (string.IsNullOrWhiteSpace(siteTypeId))
            {
                return Array.Empty<SchemaOrgType>();
            }

            var (types, properties, _) = await GetAllAsync();
            if (types.Count == 0)
            {
                return Array.Empty<SchemaOrgType>();
            }

            return ComputeRelevantPageTypes(siteTypeId, types, properties);
        }

        // Static helper so the filtering can be exercised without an
        // IHttpClientFactory / IWebHostEnvironment ctor pair.
        internal static IReadOnlyList<SchemaOrgType> ComputeRelevantPageTypes(
            string siteTypeId,
            IReadOnlyList<SchemaOrgType> types,
            IReadOnlyList<SchemaOrgProperty> properties)
        {
            string[] closure = BuildAncestorClosure(siteTypeId, types);
            if (closure.Length == 0)
            {
                return Array.Empty<SchemaOrgType>();
            }

            var closureSet = new HashSet<string>(closure, StringComparer.Ordinal);

            // Property-centric filter: a candidate page type must appear in the rangeIncludes of at
            // least one property whose domainIncludes overlaps the closure. Excluded:
            //   - Any candidate that has a DataType anywhere in its ancestor chain (scalar value types).
            //   - Any candidate that has Enumeration in its ancestor chain.
            HashSet<string> relevantRangeIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (SchemaOrgProperty p in properties)
            {
                if (!p.DomainIncludes.Any(closureSet.Contains))
                {
                    continue;
                }

                foreach (string r in p.RangeIncludes)
                {
                    relevantRangeIds.Add(r);
                }
            }

            var byId = types.ToDictionary(t => t.Id, StringComparer.Ordinal);
            var candidates = new List<SchemaOrgType>();
            foreach (string rangeId in relevantRangeIds)
            {
                if (rangeId == siteTypeId || !byId.TryGetValue(rangeId, out SchemaOrgType? rangeType))
                {
                    continue;
                }

                string[] rangeClosure = BuildAncestorClosure(rangeId, types);
                if (rangeClosure.Any(id => byId.TryGetValue(id, out SchemaOrgType? anc) && anc.IsDataType))
                {
                    continue;
                }
                if (rangeClosure.Contains("Enumeration", StringComparer.Ordinal))
                {
                    continue;
                }

                candidates.Add(rangeType);
            }

            return candidates
                .OrderBy(t => t.Label, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        // Breadth-first walk ParentTypes from the schemaTypeId; returns the closure (self included).
        // Defensive against cycles via the visited set.
        internal static string[] BuildAncestorClosure(string schemaTypeId, IReadOnlyList<SchemaOrgType> types)
        {
            var byId = types.ToDictionary(t => t.Id, StringComparer.Ordinal);
            if (!byId.ContainsKey(schemaTypeId))
            {
                return Array.Empty<string>();
            }

            var visited = new HashSet<string>(StringComparer.Ordinal);
            var queue = new Queue<string>();
            queue.Enqueue(schemaTypeId);
            visited.Add(schemaTypeId);

            while (queue.Count > 0)
            {
                string current = queue.Dequeue();
                if (byId.TryGetValue(current, out SchemaOrgType? node))
                {
                    foreach (string parent in node.ParentTypes)
                    {
                        if (visited.Add(parent))
                        {
                            queue.Enqueue(parent);
                        }
                    }
                }
            }

            return visited.ToArray();
        }

        /// <summary>Internal helper that ensures the cache is populated and returns the loaded-in-memory
        /// parse. Reads from disk only on first invocation per process; subsequent calls return the
        /// in-memory cache. Holds the lock for the ensure-load path so two near-simultaneous
        /// first calls don't both pay the deserialize cost.
        /// <para>Unreadable JSON is logged with exception context, moved aside to a
        /// <c>.corrupted-{timestamp}</c> file so a restart doesn't hit the same corruption, and
        /// surfaced via <see cref="IsCacheCorrupted"/>. I/O errors are not caught here.</para></summary>
        private async Task<(IReadOnlyList<SchemaOrgType> Types, IReadOnlyList<SchemaOrgProperty> Properties, IReadOnlyList<SchemaOrgEnumMember> EnumMembers)> GetAllAsync()
        {
            IReadOnlyList<SchemaOrgType>? cachedTypes = _cachedTypes;
            IReadOnlyList<SchemaOrgProperty>? cachedProperties = _cachedProperties;
            IReadOnlyList<SchemaOrgEnumMember>? cachedEnumMembers = _cachedEnumMembers;
            if (cachedTypes != null && cachedProperties != null && cachedEnumMembers != null)
            {
                return (cachedTypes, cachedProperties, cachedEnumMembers);
            }

            await _lock.WaitAsync();
            try
            {
                // Re-check inside the lock so a concurrent waiter doesn't redundantly reload.
                cachedTypes = _cachedTypes;
                cachedProperties = _cachedProperties;
                cachedEnumMembers = _cachedEnumMembers;
                if (cachedTypes != null && cachedProperties != null && cachedEnumMembers != null)
                {
                    return (cachedTypes, cachedProperties, cachedEnumMembers);
                }

                if (!File.Exists(_cacheFilePath))
                {
                    _cachedTypes = Array.Empty<SchemaOrgType>();
                    _cachedProperties = Array.Empty<SchemaOrgProperty>();
                    _cachedEnumMembers = Array.Empty<SchemaOrgEnumMember>();
                    return (_cachedTypes, _cachedProperties, _cachedEnumMembers);
                }

                // Read and deserialize the cached file.
                string json = await File.ReadAllTextAsync(_cacheFilePath);
                try
                {
                    var envelope = JsonSerializer.Deserialize<SchemaVocabularyCache>(json);
                    _cachedTypes = envelope?.Types ?? new List<SchemaOrgType>();
                    _cachedProperties = envelope?.Properties ?? new List<SchemaOrgProperty>();
                    _cachedEnumMembers = envelope?.EnumMembers ?? new List<SchemaOrgEnumMember>();
                    // New _cachedTypes → drop any stale ancestor-closure memos.
                    _ancestorClosureCache.Clear();
                    IsCacheCorrupted = false;
                }
                catch (JsonException ex)
                {
                    _logger.LogWarning(ex,
                        "Bellenor SEO: corrupted schema.org vocabulary cache file — treating as empty until next refresh.");
                    _cachedTypes = Array.Empty<SchemaOrgType>();
                    _cachedProperties = Array.Empty<SchemaOrgProperty>();
                    _cachedEnumMembers = Array.Empty<SchemaOrgEnumMember>();
                    IsCacheCorrupted = true;
                    QuarantineCorruptedCacheFile();
                }

                return (_cachedTypes, _cachedProperties, _cachedEnumMembers);
            }
            finally
            {
                _lock.Release();
            }
        }

        /// <summary>
        /// Moves an unreadable cache file aside so a future restart won't hit the same corruption.
        /// Best-effort — never throws (the corruption handling path mustn't crash itself).</summary>
        private void QuarantineCorruptedCacheFile()
        {
            try
            {
                string quarantinePath = $"{_cacheFilePath}.corrupted-{DateTime.UtcNow:yyyyMMddHHmmss}";
                File.Move(_cacheFilePath, quarantinePath, overwrite: true);
                _logger.LogWarning(
                    "Bellenor SEO: moved the corrupted vocabulary cache file aside to {Path} — a future restart won't hit the same corruption.",
                    quarantinePath);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex,
                    "Bellenor SEO: failed to quarantine the corrupted vocabulary cache file — it will be re-detected as corrupted on the next process restart.");
            }
        }

        /// <summary>Fetches schema.org's full vocab JSON-LD, parses into typed objects, and writes the
        /// cache file. Skips the fetch if the cache file is less than <see cref="StalenessThreshold"/>
        /// old and <paramref name="force"/> is false. On success, updates the in-memory cache too so
        /// the next read is hot.</summary>
        public async Task FetchAndCacheAsync(bool force = false, CancellationToken cancellationToken = default)
        {
            // Cheap pre-check OUTSIDE the lock for the common fresh-cache case, but re-check inside
            // the lock below to avoid double-fetch when two callers race within the
            // staleness window and both pass this first check.
            if (!force)
            {
                DateTime? last = await GetLastRefreshedAsync();
                if (last.HasValue && DateTime.UtcNow - last.Value < StalenessThreshold)
                {
                    _logger.LogDebug("Bellenor SEO: schema.org vocabulary cache is fresh — skipping fetch.");
                    return;
                }
            }

            await _lock.WaitAsync(cancellationToken);
            try
            {
                // Re-check freshness inside the lock.
                if (!force)
                {
                    DateTime? reCheck = await GetLastRefreshedAsync();
                    if (reCheck.HasValue && DateTime.UtcNow - reCheck.Value < StalenessThreshold)
                    {
                        return;
                    }
                }

                _logger.LogInformation("Bellenor SEO: fetching schema.org vocabulary from {Url}.", VocabUrl);

                HttpClient httpClient = _httpClientFactory.CreateClient("Bellenor.Umbraco.SEO.SchemaOrg");
                HttpResponseMessage response = await httpClient.GetAsync(VocabUrl, cancellationToken);
                response.EnsureSuccessStatusCode();

                string json = await response.Content.ReadAsStringAsync(cancellationToken);

                IReadOnlyList<SchemaOrgType> types;
                IReadOnlyList<SchemaOrgProperty> properties;
                IReadOnlyList<SchemaOrgEnumMember> enumMembers;
                try
                {
                    using JsonDocument doc = JsonDocument.Parse(json);
                    JsonElement graph = doc.RootElement.TryGetProperty("@graph", out JsonElement g) ? g : default;
                    types = ParseTypes(graph);
                    properties = ParseProperties(graph);

                    // Build a lookup set of all parsed type ids so enum-member class matching is O(1).
                    var typeIdSet = new HashSet<string>(types.Select(t => t.Id), StringComparer.Ordinal);
                    enumMembers = ParseEnumMembers(graph, typeIdSet);
                }
                catch (JsonException ex)
                {
                    _logger.LogWarning(ex, "Bellenor SEO: schema.org returned malformed JSON — vocabulary not refreshed.");
                    IsCacheCorrupted = true;
                    return;
                }

                Directory.CreateDirectory(Path.GetDirectoryName(_cacheFilePath)!);

                var envelope = new SchemaVocabularyCache
                {
                    Types = types.ToList(),
                    Properties = properties.ToList(),
                    EnumMembers = enumMembers.ToList(),
                };
                await File.WriteAllTextAsync(_cacheFilePath, JsonSerializer.Serialize(envelope), cancellationToken);

                // Update the in-memory cache to match the disk we just wrote — next read skips disk.
                // Clear the ancestor-closure memo so closures from the previous cache
                // generation can't leak through.
                _cachedTypes = types;
                _cachedProperties = properties;
                _cachedEnumMembers = enumMembers;
                _ancestorClosureCache.Clear();
                // A fresh fetch replaced the (possibly null/corrupt) cache, so clear the corruption flag.
                IsCacheCorrupted = false;

                _logger.LogInformation(
                    "Bellenor SEO: cached {TypeCount} schema.org types, {PropertyCount} properties, {EnumMemberCount} enum members.",
                    types.Count,
                    properties.Count,
                    enumMembers.Count);
            }
            finally
            {
                _lock.Release();
            }
        }

        // ─────────────────── Cache envelope ───────────────────

        private class SchemaVocabularyCache
        {
            public List<SchemaOrgType> Types { get; set; } = new();
            public List<SchemaOrgProperty> Properties { get; set; } = new();
            public List<SchemaOrgEnumMember> EnumMembers { get; set; } = new();
        }

        // ─────────────────── JSON-LD parsing helpers ───────────────────

        /// <summary>Internal ParseTypes wrapper over a raw JSON-LD string; reads the @graph node.</summary>
        internal static IReadOnlyList<SchemaOrgType> ParseTypes(string json)
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            JsonElement graph = doc.RootElement.TryGetProperty("@graph", out JsonElement g) ? g : default;
            return ParseTypes(graph);
        }

        private static IReadOnlyList<SchemaOrgType> ParseTypes(JsonElement graph)
        {
            if (graph.ValueKind != JsonValueKind.Array)
            {
                return Array.Empty<SchemaOrgType>();
            }

            var results = new List<SchemaOrgType>();
            foreach (JsonElement entry in graph.EnumerateArray())
            {
                if (!IsClass(entry))
                {
                    continue;
                }

                string rawId = GetString(entry, "@id");
                if (string.IsNullOrEmpty(rawId) || !IsSchemaOrgId(rawId))
                {
                    continue;
                }

                string label = GetLangString(entry, "rdfs:label");
                if (string.IsNullOrEmpty(label))
                {
                    label = StripPrefix(rawId);
                }

                results.Add(new SchemaOrgType
                {
                    Id = StripPrefix(rawId),
                    Label = label,
                    Comment = GetLangString(entry, "rdfs:comment"),
                    ParentTypes = GetTypeRefs(entry, "rdfs:subClassOf"),
                    IsDataType = HasType(entry, "schema:DataType"),
                });
            }

            return results.OrderBy(t => t.Label, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>Internal ParseProperties wrapper over a raw JSON-LD string; reads the @graph node.</summary>
        internal static IReadOnlyList<SchemaOrgProperty> ParseProperties(string json)
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            JsonElement graph = doc.RootElement.TryGetProperty("@graph", out JsonElement g) ? g : default;
            return ParseProperties(graph);
        }

        /// <summary>Internal ParseEnumMembers wrapper over a raw JSON-LD string; reads the @graph node.
        /// Builds its known-types set internally from the same graph via <see cref="ParseTypes(string)"/>'s
        /// element overload; <see cref="FetchAndCacheAsync"/> passes its own set instead.</summary>
        internal static IReadOnlyList<SchemaOrgEnumMember> ParseEnumMembers(string json)
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            JsonElement graph = doc.RootElement.TryGetProperty("@graph", out JsonElement g) ? g : default;
            // Build the known-types set from the SAME graph.
            var typeIds = new HashSet<string>(ParseTypes(graph).Select(t => t.Id), StringComparer.Ordinal);
            return ParseEnumMembers(graph, typeIds);
        }

        private static IReadOnlyList<SchemaOrgProperty> ParseProperties(JsonElement graph)
        {
            if (graph.ValueKind != JsonValueKind.Array)
            {
                return Array.Empty<SchemaOrgProperty>();
            }

            var results = new List<SchemaOrgProperty>();
            foreach (JsonElement entry in graph.EnumerateArray())
            {
                if (!IsProperty(entry))
                {
                    continue;
                }

                string rawId = GetString(entry, "@id");
                if (string.IsNullOrEmpty(rawId) || !IsSchemaOrgId(rawId))
                {
                    continue;
                }

                string label = GetLangString(entry, "rdfs:label");
                if (string.IsNullOrEmpty(label))
                {
                    label = StripPrefix(rawId);
                }

                results.Add(new SchemaOrgProperty
                {
                    Id = StripPrefix(rawId),
                    Label = label,
                    Comment = GetLangString(entry, "rdfs:comment"),
                    DomainIncludes = GetTypeRefs(entry, "schema:domainIncludes"),
                    RangeIncludes = GetTypeRefs(entry, "schema:rangeIncludes"),
                });
            }

            return results.OrderBy(p => p.Label, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>Walks the @graph looking for schema.org enum-member instances: entries that are
        /// neither <c>rdfs:Class</c> nor <c>rdf:Property</c>, have an <c>@id</c> in the
        /// <c>schema:</c> namespace, and carry a <c>@type</c> pointing at one of the graph's classes.
        /// The <paramref name="knownTypeIds"/> set comes from the just-parsed types.</summary>
        private static IReadOnlyList<SchemaOrgEnumMember> ParseEnumMembers(JsonElement graph, IReadOnlySet<string> knownTypeIds)
        {
            if (graph.ValueKind != JsonValueKind.Array)
            {
                return Array.Empty<SchemaOrgEnumMember>();
            }

            var results = new List<SchemaOrgEnumMember>();
            foreach (JsonElement entry in graph.EnumerateArray())
            {
                // Skip class / property nodes — enum members are concrete individuals.
                if (IsClass(entry) || IsProperty(entry))
                {
                    continue;
                }

                string rawId = GetString(entry, "@id");
                if (string.IsNullOrEmpty(rawId) || !IsSchemaOrgId(rawId))
                {
                    continue;
                }

                // An enum member may carry multiple @type values, so keep every type reference that
                // matches a known class and emit one row per matched class.
                string[] typeRefs = GetTypeValues(entry, "@type");
                string[] matchedClasses = typeRefs.Where(knownTypeIds.Contains).ToArray();
                if (matchedClasses.Length == 0)
                {
                    continue;
                }

                string label = GetLangString(entry, "rdfs:label");
                if (string.IsNullOrEmpty(label))
                {
                    label = StripPrefix(rawId);
                }

                foreach (string classId in matchedClasses)
                {
                    results.Add(new SchemaOrgEnumMember
                    {
                        ClassId = classId,
                        Id = StripPrefix(rawId),
                        Label = label,
                    });
                }
            }

            return results;
        }

        // ─────────────────── Low-level helpers ───────────────────

        private static bool IsClass(JsonElement entry)
        {
            return HasType(entry, "rdfs:Class");
        }

        private static bool IsProperty(JsonElement entry)
        {
            return HasType(entry, "rdf:Property");
        }

        private static bool IsSchemaOrgId(string id)
        {
            return id.StartsWith("schema:", StringComparison.Ordinal);
        }

        private static bool HasType(JsonElement entry, string typeName)
        {
            if (!entry.TryGetProperty("@type", out JsonElement typeEl))
            {
                return false;
            }

            if (typeEl.ValueKind == JsonValueKind.String)
            {
                return typeEl.GetString() == typeName;
            }

            if (typeEl.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement typeItem in typeEl.EnumerateArray())
                {
                    if (typeItem.ValueKind == JsonValueKind.String && typeItem.GetString() == typeName)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        private static string GetString(JsonElement entry, string key)
        {
            return entry.TryGetProperty(key, out JsonElement el) && el.ValueKind == JsonValueKind.String
                ? el.GetString() ?? ""
                : "";
        }

        private static string GetLangString(JsonElement entry, string key)
        {
            if (!entry.TryGetProperty(key, out JsonElement el))
            {
                return "";
            }

            if (el.ValueKind == JsonValueKind.String)
            {
                return el.GetString() ?? "";
            }

            if (el.ValueKind == JsonValueKind.Object)
            {
                return el.TryGetProperty("@value", out JsonElement v) ? v.GetString() ?? "" : "";
            }

            if (el.ValueKind == JsonValueKind.Array)
            {
                string? firstValue = null;
                foreach (JsonElement item in el.EnumerateArray())
                {
                    if (item.ValueKind != JsonValueKind.Object)
                    {
                        continue;
                    }

                    string? value = item.TryGetProperty("@value", out JsonElement v) ? v.GetString() : null;
                    if (value == null)
                    {
                        continue;
                    }

                    string? language = item.TryGetProperty("@language", out JsonElement lang) ? lang.GetString() : null;
                    if (language == "en")
                    {
                        return value;
                    }

                    firstValue ??= value;
                }

                return firstValue ?? "";
            }

            return "";
        }

        /// <summary>Reads a rdfs:subClassOf / domainIncludes / rangeIncludes value, which may be a single object {"@id": "schema:X"}, an array of such objects, or absent. Strips the prefix from each resulting Id.</summary>
        private static string[] GetTypeRefs(JsonElement entry, string key)
        {
            if (!entry.TryGetProperty(key, out JsonElement el))
            {
                return Array.Empty<string>();
            }

            if (el.ValueKind == JsonValueKind.Object)
            {
                string id = el.TryGetProperty("@id", out JsonElement v) ? StripPrefix(v.GetString() ?? "") : "";
                return string.IsNullOrEmpty(id) ? Array.Empty<string>() : new[] { id };
            }

            if (el.ValueKind == JsonValueKind.Array)
            {
                return el.EnumerateArray()
                    .Where(e => e.ValueKind == JsonValueKind.Object && e.TryGetProperty("@id", out _))
                    .Select(e => StripPrefix(e.GetProperty("@id").GetString() ?? ""))
                    .Where(s => !string.IsNullOrEmpty(s))
                    .ToArray();
            }

            return Array.Empty<string>();
        }

        /// <summary>Reads an entry-level key (most often "@type") whose value is a single string or a JSON array of strings, and returns the prefix-stripped values. Sibling of <see cref="GetTypeRefs"/> for keys that hold bare IRIs rather than object refs.</summary>
        private static string[] GetTypeValues(JsonElement entry, string key)
        {
            if (!entry.TryGetProperty(key, out JsonElement el))
            {
                return Array.Empty<string>();
            }

            if (el.ValueKind == JsonValueKind.String)
            {
                string single = StripPrefix(el.GetString() ?? "");
                return string.IsNullOrEmpty(single) ? Array.Empty<string>() : new[] { single };
            }

            if (el.ValueKind == JsonValueKind.Array)
            {
                return el.EnumerateArray()
                    .Where(e => e.ValueKind == JsonValueKind.String)
                    .Select(e => StripPrefix(e.GetString() ?? ""))
                    .Where(s => !string.IsNullOrEmpty(s))
                    .ToArray();
            }

            return Array.Empty<string>();
        }

        private static string StripPrefix(string id)
        {
            int colon = id.IndexOf(':');
            return colon < 0 ? id : id.Substring(colon + 1);
        }
    }
}
