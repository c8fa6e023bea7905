/*
 * Builds a schema.org JSON-LD string, a single "@context" with a "@graph" array, that describes
 * the site's organisation and the current page. The two entry overloads gather PageSchemaData in
 * different ways. One reads a published node's stored "schemaConfig" JSON. The other takes a
 * caller-supplied object plus draft content. Both run three mapping passes that replace stored
 * values with text resolved from content properties, then hand the result to the core builder. The
 * core builder puts the site entity from GlobalSeoSettings first, adds a WebSite node and the
 * page-type-specific nodes, and serialises the graph. Nodes refer to one another by "@id" strings,
 * formed from the site id URL or from the page URL plus a fragment.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Umbraco.Cms.Core.Models;
using Umbraco.Cms.Core.Models.PublishedContent;
using Umbraco.Cms.Core.Routing;
using Umbraco.Extensions;
using Bellenor.Umbraco.SEO.Models;

namespace Bellenor.Umbraco.SEO.Services;

public class SchemaOutputService : ISchemaOutputService {
    /// <summary>
    /// Case-insensitive binding lets stored schemaConfig JSON with camelCase keys fill the record's
    /// PascalCase properties.
    /// </summary>
    private static readonly JsonSerializerOptions _readOptions = new() { PropertyNameCaseInsensitive = true };
    // Maximum recursion depth for nested structured value serialisation.
    private const int MaxNestedStructuredValueDepth = 2;

    /// <summary>
    /// The URL provider supplies the absolute page URL. The mapping resolver turns a
    /// PropertyMapping into text from published or draft content. The vocabulary service decides
    /// which generic properties apply to a type and how their raw values are coerced.
    /// </summary>
    private readonly IPublishedUrlProvider _urlProvider;
    private readonly ISchemaFieldMappingResolver _mappingResolver;
    private readonly ISchemaOrgVocabularyService _schemaVocabService;
    /// <summary>
    /// These options are used only when serialising the final graph, and they produce indented
    /// JSON.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOptions = new() {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public SchemaOutputService(IPublishedUrlProvider urlProvider, ISchemaFieldMappingResolver mappingResolver, ISchemaOrgVocabularyService schemaVocabService) {
        _urlProvider = urlProvider;
        _mappingResolver = mappingResolver;
        _schemaVocabService = schemaVocabService;
    }

    /// <summary>
    /// Published-content entry point: it rebuilds PageSchemaData from the node's stored
    /// configuration, then delegates to the core builder.
    /// </summary>
    public string? BuildPageGraphJson(GlobalSeoSettings settings, IPublishedContent page) {
        PageSchemaData? pageData = null;

        // A missing or blank schemaConfig leaves pageData null, so the core builder emits only the
        // site entity.
        string schemaConfigJson = page.Value<string>("schemaConfig") ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(schemaConfigJson)) {
            try {
                // Any exception inside the try is swallowed. pageData then keeps the last value
                // assigned to it, which is null if deserialisation itself threw, and the page
                // still gets a site-level graph.
                var sc = JsonSerializer.Deserialize<PageSchemaData>(schemaConfigJson, _readOptions);
                if (sc is not null) {
                    // URL, name and both dates come from the node itself and overwrite whatever
                    // the stored JSON held for them. The dates use the invariant culture and a
                    // four-digit-year, month and day form joined by dashes, and this is the only
                    // place those fallback dates are set.
                    pageData = sc with {
                        PageUrl = _urlProvider.GetUrl(page, UrlMode.Absolute, null, null),
                        PageName = page.Name ?? string.Empty,
                        ContentCreationDate = page.CreateDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                        ContentLastModified = page.UpdateDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                    };
                    // The three passes run in sequence, each on the record returned by the
                    // previous one. A pass returns either the same instance or a copy made with
                    // `with`, so the deserialised record itself is not changed.
                    pageData = ApplyFieldMappings(pageData, m => _mappingResolver.ResolveFromPublished(page, m));
                    pageData = ApplyFaqItemMappings(pageData, m => _mappingResolver.ResolveFromPublished(page, m));
                    pageData = ApplyGenericFieldMappings(pageData, m => _mappingResolver.ResolveFromPublished(page, m));
                }
            } catch { }
        }

        return BuildPageGraphJson(settings, pageData);
    }

    /// <summary>
    /// Draft/preview entry point. The caller builds pageData itself, and mappings are resolved from
    /// unpublished content for the given culture. When mappingSourceContent is null, the data
    /// reaches the core builder unmapped.
    /// </summary>
    public string? BuildPageGraphJson(GlobalSeoSettings settings, PageSchemaData? pageData, IContent? mappingSourceContent, string? culture = null) {
        if (mappingSourceContent is not null) {
            pageData = ApplyFieldMappings(pageData!, m => _mappingResolver.ResolveFromDraft(mappingSourceContent, m, culture));
            pageData = ApplyFaqItemMappings(pageData!, m => _mappingResolver.ResolveFromDraft(mappingSourceContent, m, culture));
            pageData = ApplyGenericFieldMappings(pageData!, m => _mappingResolver.ResolveFromDraft(mappingSourceContent, m, culture));
        }
        return BuildPageGraphJson(settings, pageData);
    }

    // ── Field mapping helpers ──────────────────────────────────────────────

    private static PageSchemaData ApplyFieldMappings(PageSchemaData pageData, Func<PropertyMapping, string?> resolve) {
        // Fills fixed scalar slots from per-slot mappings. With no mappings at all, the record is
        // returned as is.
        if (pageData.FieldMappings is null || pageData.FieldMappings.Count == 0) return pageData;
        // Mappings are applied in dictionary enumeration order. A null resolution keeps the stored
        // value. An empty string is non-null and does overwrite it.
        foreach (var (slotKey, mapping) in pageData.FieldMappings) {
            var resolved = resolve(mapping);
            if (resolved is null) continue;
            // Slot keys are matched exactly and case-sensitively. Any key not listed, for example
            // "AuthorName" with a capital A, falls to the discard arm and leaves the record
            // unchanged.
            pageData = slotKey switch {
                "authorName"               => pageData with { AuthorName = resolved },
                "authorJobTitle"           => pageData with { AuthorJobTitle = resolved },
                "carName"                  => pageData with { CarName = resolved },
                "carEngineDescription"     => pageData with { CarEngineDescription = resolved },
                "car2Name"                 => pageData with { Car2Name = resolved },
                "car2EngineDescription"    => pageData with { Car2EngineDescription = resolved },
                "vin"                      => pageData with { Vin = resolved },
                "eventLocationName"        => pageData with { EventLocationName = resolved },
                "eventLocationAddress"     => pageData with { EventLocationAddress = resolved },
                _                          => pageData
            };
        }
        return pageData;
    }

    private static PageSchemaData ApplyFaqItemMappings(PageSchemaData pageData, Func<PropertyMapping, string?> resolve) {
        // Replaces FAQ question and answer text with mapped content. With no FAQs, nothing is
        // copied.
        if (pageData.Faqs is null || pageData.Faqs.Count == 0) return pageData;
        // Each FAQ is copied, and its question or answer is replaced only when that mapping exists
        // and resolves to non-null. Unmapped FAQs keep their stored text, and the list keeps its
        // original order and length.
        var resolvedFaqs = pageData.Faqs.Select(faq => {
            string? q = faq.QuestionMapping is not null ? resolve(faq.QuestionMapping) : null;
            string? a = faq.AnswerMapping is not null ? resolve(faq.AnswerMapping) : null;
            return faq with {
                Question = q ?? faq.Question,
                Answer = a ?? faq.Answer
            };
        }).ToList();
        return pageData with { Faqs = resolvedFaqs };
    }

    private static PageSchemaData ApplyGenericFieldMappings(PageSchemaData pageData, Func<PropertyMapping, string?> resolve) {
        if (pageData.GenericFieldMappings is null || pageData.GenericFieldMappings.Count == 0) return pageData;
        // Existing values are copied into a fresh dictionary, so the record's own map is never
        // written to. Mapped values then win over stored ones with the same property id. For
        // example, stored {"name":"A"} plus a mapping for "name" resolving to "B" gives
        // {"name":"B"}, while a mapping resolving to null leaves "A".
        var merged = pageData.GenericFieldValues is { } existing
            ? new Dictionary<string, string>(existing)
            : new Dictionary<string, string>();
        foreach (var (propertyId, mapping) in pageData.GenericFieldMappings) {
            var resolved = resolve(mapping);
            if (resolved is not null) merged[propertyId] = resolved;
        }
        return pageData with { GenericFieldValues = merged };
    }

    // ── Public builder methods ──

    public string? BuildPageGraphJson(GlobalSeoSettings settings, PageSchemaData? pageData = null) {
        // Core builder. It returns null, meaning no JSON at all, when the site type is None, when
        // the entity name is blank, or when BuildSiteEntity declines, as it does for a Generic
        // site without a type id.
        if (settings.SiteType == SiteSchemaType.None) return null;
        if (string.IsNullOrWhiteSpace(settings.SchemaEntityName)) return null;

        var siteEntity = BuildSiteEntity(settings, _schemaVocabService);
        if (siteEntity is null) return null;

        // The site entity is always the first graph node. Page nodes point back to it through
        // SchemaEntityIdUrl references such as publisher, brand, seller and organizer.
        var graph = new List<Dictionary<string, object?>> { siteEntity };

        // Without page data, only the site entity is emitted. The WebSite node additionally needs
        // an origin from GetSiteUrl, while page entities are added even when no origin could be
        // derived.
        if (pageData is not null) {
            var siteUrl = GetSiteUrl(settings, pageData);
            if (siteUrl is not null) graph.Add(BuildWebSiteEntity(settings, siteUrl));
            graph.AddRange(BuildPageEntities(settings, pageData, _schemaVocabService));
        }

        return JsonSerializer.Serialize(new Dictionary<string, object?> {
            ["@context"] = "https://schema.org",
            ["@graph"]   = graph.ToArray()
        }, _jsonOptions);
    }

    private static string? GetSiteUrl(GlobalSeoSettings s, PageSchemaData pageData) {
        // Prefer the schemaEntityIdUrl (the site's canonical @id, e.g. https://www.site.example/#organization)
        // so the derived url matches the @id origin used in the graph. Fall back to the page URL.
        if (!string.IsNullOrWhiteSpace(s.SchemaEntityIdUrl) && Uri.TryCreate(s.SchemaEntityIdUrl, UriKind.Absolute, out var idUri))
            return $"{idUri.Scheme}://{idUri.Host}{(idUri.IsDefaultPort ? "" : $":{idUri.Port}")}";
        // Reached when the id URL is blank or not an absolute URI. A null result means the graph
        // gets no WebSite node.
        if (!string.IsNullOrWhiteSpace(pageData.PageUrl) && Uri.TryCreate(pageData.PageUrl, UriKind.Absolute, out var pageUri))
            return $"{pageUri.Scheme}://{pageUri.Host}{(pageUri.IsDefaultPort ? "" : $":{pageUri.Port}")}";
        return null;
    }

    /// <summary>
    /// Builds the top-level organisation node. It returns null only for a Generic site without a
    /// type id or for a site type the switch doesn't handle.
    /// </summary>
    private static Dictionary<string, object?>? BuildSiteEntity(GlobalSeoSettings s, ISchemaOrgVocabularyService schemaVocabService) {
        var entity = new Dictionary<string, object?>();

        // OEM and DealerGroup share AddOemFields and differ only in @type: OEM writes a two-value
        // type array, DealerGroup a plain "Organization". Dealer gets address, hours and geo
        // fields instead.
        switch (s.SiteType) {
            case SiteSchemaType.OEM:
                entity["@type"] = new[] { "Organization", "Corporation" };
                AddOemFields(entity, s);
                break;
            case SiteSchemaType.Dealer:
                entity["@type"] = "AutoDealer";
                AddDealerFields(entity, s);
                break;
            case SiteSchemaType.DealerGroup:
                entity["@type"] = "Organization";
                AddOemFields(entity, s);
                break;
            case SiteSchemaType.Generic:
                // Returning null here suppresses the whole graph, because the core builder returns
                // null when the site entity is missing.
                if (string.IsNullOrWhiteSpace(s.GenericSchemaTypeId)) return null;
                entity["@type"] = s.GenericSchemaTypeId;
                // Generic site fields are filtered and coerced against the chosen vocabulary type,
                // at nesting depth 0.
                AddGenericFields(entity, s.GenericFieldValues, schemaVocabService, s.GenericSchemaTypeId);
                break;
            default:
                return null;
        }

        // For every non-Generic type, a non-blank override replaces the @type set by the switch,
        // including OEM's two-value array. Generic keeps its vocabulary type id because its fields
        // were filtered against that id.
        if (s.SiteType != SiteSchemaType.Generic && !string.IsNullOrWhiteSpace(s.SchemaTypeOverride))
            entity["@type"] = s.SchemaTypeOverride;

        // The shared fields are written after the type-specific ones. "name" is written
        // unconditionally because the core builder has already rejected a blank entity name.
        if (!string.IsNullOrWhiteSpace(s.SchemaEntityIdUrl)) entity["@id"] = s.SchemaEntityIdUrl;
        entity["name"] = s.SchemaEntityName;
        if (!string.IsNullOrWhiteSpace(s.SchemaLogoUrl)) entity["logo"] = s.SchemaLogoUrl;
        if (!string.IsNullOrWhiteSpace(s.SchemaDescription)) entity["description"] = s.SchemaDescription;
        // Blank entries are dropped. If every entry is blank, "sameAs" is omitted rather than
        // written as an empty array.
        if (s.SchemaSameAsUrls.Length > 0) {
            var sameAs = s.SchemaSameAsUrls.Where(u => !string.IsNullOrWhiteSpace(u)).ToArray();
            if (sameAs.Length > 0) entity["sameAs"] = sameAs;
        }

        return entity;
    }

    private static void AddOemFields(Dictionary<string, object?> entity, GlobalSeoSettings s) {
        // One non-blank brand becomes a single Brand object, several become an array of Brand
        // objects, and none leaves "brand" out.
        var brands = s.SchemaBrandNames.Where(b => !string.IsNullOrWhiteSpace(b)).ToArray();
        if (brands.Length == 1)
            entity["brand"] = new Dictionary<string, object?> { ["@type"] = "Brand", ["name"] = brands[0] };
        else if (brands.Length > 1)
            entity["brand"] = brands.Select(b => new Dictionary<string, object?> { ["@type"] = "Brand", ["name"] = b }).ToArray();

        // The parent organisation is always typed Corporation. Its sameAs is a single URL string,
        // not an array.
        if (!string.IsNullOrWhiteSpace(s.SchemaParentOrgName)) {
            var parent = new Dictionary<string, object?> { ["@type"] = "Corporation", ["name"] = s.SchemaParentOrgName };
            if (!string.IsNullOrWhiteSpace(s.SchemaParentOrgSameAs)) parent["sameAs"] = s.SchemaParentOrgSameAs;
            entity["parentOrganization"] = parent;
        }

        // The area served is written as a Country whose name is the free-text setting.
        if (!string.IsNullOrWhiteSpace(s.SchemaAreaServed))
            entity["areaServed"] = new Dictionary<string, object?> { ["@type"] = "Country", ["name"] = s.SchemaAreaServed };
    }

    private static void AddDealerFields(Dictionary<string, object?> entity, GlobalSeoSettings s) {
        if (!string.IsNullOrWhiteSpace(s.SchemaTelephone)) entity["telephone"] = s.SchemaTelephone;

        // Only street, locality or postal code trigger an address. Region or country alone produce
        // no address, but both are included once any of those three is present.
        var hasAddress = !string.IsNullOrWhiteSpace(s.SchemaStreetAddress)
            || !string.IsNullOrWhiteSpace(s.SchemaAddressLocality)
            || !string.IsNullOrWhiteSpace(s.SchemaPostalCode);

        if (hasAddress) {
            var addr = new Dictionary<string, object?> { ["@type"] = "PostalAddress" };
            if (!string.IsNullOrWhiteSpace(s.SchemaStreetAddress))   addr["streetAddress"]   = s.SchemaStreetAddress;
            if (!string.IsNullOrWhiteSpace(s.SchemaAddressLocality)) addr["addressLocality"] = s.SchemaAddressLocality;
            if (!string.IsNullOrWhiteSpace(s.SchemaAddressRegion))   addr["addressRegion"]   = s.SchemaAddressRegion;
            if (!string.IsNullOrWhiteSpace(s.SchemaPostalCode))      addr["postalCode"]      = s.SchemaPostalCode;
            if (!string.IsNullOrWhiteSpace(s.SchemaAddressCountry))  addr["addressCountry"]  = s.SchemaAddressCountry;
            entity["address"] = addr;
        }

        // A geo point is written only when both coordinates are present; a lone latitude or
        // longitude is dropped.
        if (s.SchemaLatitude.HasValue && s.SchemaLongitude.HasValue)
            entity["geo"] = new Dictionary<string, object?> { ["@type"] = "GeoCoordinates", ["latitude"] = s.SchemaLatitude.Value, ["longitude"] = s.SchemaLongitude.Value };

        if (s.SchemaOpeningHours.Length > 0) {
            // Entries with no days are dropped. A single day is written as a plain value rather
            // than a one-element array, and opens/closes are each optional.
            var specs = s.SchemaOpeningHours
                .Where(h => h.DaysOfWeek.Length > 0)
                .Select(h => {
                    var spec = new Dictionary<string, object?> {
                        ["@type"]     = "OpeningHoursSpecification",
                        ["dayOfWeek"] = h.DaysOfWeek.Length == 1 ? h.DaysOfWeek[0] : (object)h.DaysOfWeek
                    };
                    if (!string.IsNullOrWhiteSpace(h.Opens))  spec["opens"]  = h.Opens;
                    if (!string.IsNullOrWhiteSpace(h.Closes)) spec["closes"] = h.Closes;
                    return spec;
                }).ToArray();
            if (specs.Length > 0) entity["openingHoursSpecification"] = specs;
        }

        // branchOf is a bare "@id" reference to another organisation node, with no type or name.
        if (!string.IsNullOrWhiteSpace(s.SchemaBranchOfId))
            entity["branchOf"] = new Dictionary<string, object?> { ["@id"] = s.SchemaBranchOfId };
    }

    private static Dictionary<string, object?> BuildWebSiteEntity(GlobalSeoSettings s, string siteUrl) {
        return new Dictionary<string, object?> {
            ["@type"] = "WebSite",
            ["@id"]   = $"{siteUrl}/#website",
            ["name"]  = s.SchemaEntityName,
            ["url"]   = siteUrl,
            ["potentialAction"] = new Dictionary<string, object?> {
                ["@type"] = "SearchAction",
                ["target"] = new Dictionary<string, object?> {
                    ["@type"]       = "EntryPoint",
                    ["urlTemplate"] = $"{siteUrl}/?s={{search_term_string}}"
                },
                ["query-input"] = "required name=search_term_string"
            }
        };
    }

    /// <summary>
    /// Returns the page-level nodes in graph order: main entities first, then any FAQ node.
    /// </summary>
    private static List<Dictionary<string, object?>> BuildPageEntities(GlobalSeoSettings settings, PageSchemaData pageData, ISchemaOrgVocabularyService schemaVocabService) {
        var entities = new List<Dictionary<string, object?>>();

        // A page type that doesn't parse into PageSchemaType (ignoring case) yields a generic
        // entity only when it is exactly "SchemaOrgGeneric", and otherwise nothing. FAQ output
        // below is skipped in both cases.
        if (!Enum.TryParse<PageSchemaType>(pageData.PageType, ignoreCase: true, out var pageType)) {
            if (pageData.PageType == "SchemaOrgGeneric") {
                var genericEntity = BuildGenericEntity(pageData, schemaVocabService);
                if (genericEntity is not null) entities.Add(genericEntity);
            }
            return entities;
        }


        // FAQHub has no case here, so such a page produces only the FAQ node added after the
        // switch.
        switch (pageType) {
            case PageSchemaType.ExpertArticle:
            case PageSchemaType.QAArticle:
            case PageSchemaType.NewsArticle: {
                var article = BuildArticleEntity(settings, pageData, pageType);
                if (article is not null) entities.Add(article);
                break;
            }
            // A model landing page always tries a Car node. The article node is added only when an
            // author name is present.
            case PageSchemaType.ModelLandingPage: {
                var car = BuildCarEntity(settings, pageData);
                if (car is not null) entities.Add(car);
                if (!string.IsNullOrWhiteSpace(pageData.AuthorName)) {
                    var article = BuildArticleEntity(settings, pageData, pageType);
                    if (article is not null) entities.Add(article);
                }
                break;
            }
            // Distinct "#car1" and "#car2" fragments keep the two cars' @ids apart. The second car
            // is built only when it has a name or a body type.
            case PageSchemaType.ComparisonPage: {
                var car1 = BuildCarEntity(settings, pageData, fragment: "#car1");
                if (car1 is not null) entities.Add(car1);
                if (!string.IsNullOrWhiteSpace(pageData.Car2Name) || !string.IsNullOrWhiteSpace(pageData.Car2BodyType)) {
                    var car2 = BuildCarEntity(settings, pageData, fragment: "#car2", isSecondCar: true);
                    if (car2 is not null) entities.Add(car2);
                }
                if (!string.IsNullOrWhiteSpace(pageData.AuthorName)) {
                    var article = BuildArticleEntity(settings, pageData, pageType);
                    if (article is not null) entities.Add(article);
                }
                break;
            }
            case PageSchemaType.UsedVehicleListing: {
                var car = BuildUsedVehicleEntity(settings, pageData);
                if (car is not null) entities.Add(car);
                break;
            }
            case PageSchemaType.SalesEvent: {
                var ev = BuildEventEntity(settings, pageData);
                if (ev is not null) entities.Add(ev);
                break;
            }
        }

        // The FAQ node is appended after the main entities for these types only.
        // UsedVehicleListing and NewsArticle never get one.
        if (pageType is PageSchemaType.ModelLandingPage 
            or PageSchemaType.ComparisonPage 
            or PageSchemaType.SalesEvent 
            or PageSchemaType.FAQHub 
            or PageSchemaType.QAArticle 
            or PageSchemaType.ExpertArticle) {
            var faq = BuildFaqEntity(pageData, pageType);
            if (faq is not null) entities.Add(faq);
        }

        return entities;
    }

    private static Dictionary<string, object?>? BuildFaqEntity(PageSchemaData pageData, PageSchemaType pageType) {
        // Only FAQs whose question and answer are both non-blank count as valid.
        var validFaqs = pageData.Faqs?.Where(f => !string.IsNullOrWhiteSpace(f.Question) && !string.IsNullOrWhiteSpace(f.Answer)).ToList();
        if (validFaqs is null || validFaqs.Count == 0) return null;
        
        // A QAArticle with exactly one valid FAQ gets no FAQPage, because BuildArticleEntity
        // already uses that FAQ as the QAPage's mainEntity. With two or more, the FAQPage lists
        // all of them, the first included.
        if (pageType == PageSchemaType.QAArticle && validFaqs.Count == 1) {
            return null;
        }

        var entity = new Dictionary<string, object?> {
            ["@type"]      = "FAQPage",
            ["mainEntity"] = validFaqs.Select(f => new Dictionary<string, object?> {
                ["@type"]          = "Question",
                ["name"]           = f.Question,
                ["acceptedAnswer"] = new Dictionary<string, object?> { ["@type"] = "Answer", ["text"] = f.Answer }
            }).ToArray()
        };
        // The page URL plus "#faq" gives the node a stable @id distinct from the article's
        // "#article".
        if (!string.IsNullOrWhiteSpace(pageData.PageUrl)) entity["@id"] = $"{pageData.PageUrl}#faq";
        if (!string.IsNullOrWhiteSpace(pageData.PageName)) entity["name"] = pageData.PageName;
        return entity;
    }

    private static Dictionary<string, object?>? BuildArticleEntity(GlobalSeoSettings settings, PageSchemaData pageData, PageSchemaType pageType) {
        string type;
        // QAArticle maps to QAPage and NewsArticle to NewsArticle. ExpertArticle, ModelLandingPage
        // and ComparisonPage all fall through to plain Article.
        if (pageType == PageSchemaType.QAArticle) {
            type = "QAPage";
        } else if (pageType == PageSchemaType.NewsArticle) {
            type = "NewsArticle";
        } else {
            type = "Article";
        }

        var entity = new Dictionary<string, object?> { ["@type"] = type };
        if (!string.IsNullOrWhiteSpace(pageData.PageUrl)) entity["@id"] = $"{pageData.PageUrl}#article";
        if (!string.IsNullOrWhiteSpace(pageData.PageName)) entity["headline"] = pageData.PageName;

        if (!string.IsNullOrWhiteSpace(pageData.AuthorName)) {
            var author = new Dictionary<string, object?> { ["@type"] = "Person", ["name"] = pageData.AuthorName };
            if (!string.IsNullOrWhiteSpace(pageData.AuthorJobTitle)) author["jobTitle"] = pageData.AuthorJobTitle;
            entity["author"] = author;
        }

        // A non-blank override wins; otherwise the node's date is used. That date is set by the
        // published overload, and in the draft overload it comes only from whatever the caller put
        // in pageData.
        var datePublished = !string.IsNullOrWhiteSpace(pageData.DatePublishedOverride)
            ? pageData.DatePublishedOverride : pageData.ContentCreationDate;
        if (!string.IsNullOrWhiteSpace(datePublished)) entity["datePublished"] = datePublished;

        var dateModified = !string.IsNullOrWhiteSpace(pageData.DateModifiedOverride)
            ? pageData.DateModifiedOverride : pageData.ContentLastModified;
        if (!string.IsNullOrWhiteSpace(dateModified)) entity["dateModified"] = dateModified;

        // The publisher is a reference to the site entity's @id, not a copy of its fields.
        if (!string.IsNullOrWhiteSpace(settings.SchemaEntityIdUrl))
            entity["publisher"] = new Dictionary<string, object?> { ["@id"] = settings.SchemaEntityIdUrl };

        // The QAPage's mainEntity is the first valid FAQ, which is why BuildFaqEntity drops a lone
        // FAQ for this page type.
        if (pageType == PageSchemaType.QAArticle && pageData.Faqs is not null) {
            var faq = pageData.Faqs.FirstOrDefault(f => !string.IsNullOrWhiteSpace(f.Question) && !string.IsNullOrWhiteSpace(f.Answer));
            if (faq is not null) {
                entity["mainEntity"] = new Dictionary<string, object?> {
                    ["@type"] = "Question",
                    ["name"] = faq.Question,
                    ["acceptedAnswer"] = new Dictionary<string, object?> {
                        ["@type"] = "Answer",
                        ["text"] = faq.Answer
                    }
                };
            }
        }

        return entity;
    }

    private static Dictionary<string, object?>? BuildCarEntity(GlobalSeoSettings settings, PageSchemaData pageData, string fragment = "#car", bool isSecondCar = false) {
        var carName = isSecondCar ? pageData.Car2Name : pageData.CarName;
        var carBodyType = isSecondCar ? pageData.Car2BodyType : pageData.CarBodyType;
        var carFuelType = isSecondCar ? pageData.Car2FuelType : pageData.CarFuelType;
        var carDrivetrain = isSecondCar ? pageData.Car2Drivetrain : pageData.CarDrivetrain;
        var carTransmission = isSecondCar ? pageData.Car2Transmission : pageData.CarTransmission;
        var carDoors = isSecondCar ? pageData.Car2Doors : pageData.CarDoors;
        var carSeats = isSecondCar ? pageData.Car2Seats : pageData.CarSeats;
        var carEngineDesc = isSecondCar ? pageData.Car2EngineDescription : pageData.CarEngineDescription;
        var carPriceFrom = isSecondCar ? pageData.Car2PriceFrom : pageData.CarPriceFrom;

        // Without a name or a body type there is nothing to describe, so no Car node is produced.
        if (string.IsNullOrWhiteSpace(carName) && string.IsNullOrWhiteSpace(carBodyType)) return null;

        var entity = new Dictionary<string, object?> { ["@type"] = "Car" };
        if (!string.IsNullOrWhiteSpace(pageData.PageUrl)) entity["@id"] = $"{pageData.PageUrl}{fragment}";
        if (!string.IsNullOrWhiteSpace(carName)) entity["name"] = carName;
        if (!string.IsNullOrWhiteSpace(carBodyType)) entity["bodyType"] = carBodyType;
        if (!string.IsNullOrWhiteSpace(carFuelType)) entity["fuelType"] = carFuelType;
        if (!string.IsNullOrWhiteSpace(carDrivetrain)) entity["driveWheelConfiguration"] = carDrivetrain;
        if (!string.IsNullOrWhiteSpace(carTransmission)) entity["vehicleTransmission"] = carTransmission;
        if (carDoors.HasValue) entity["numberOfDoors"] = carDoors.Value;
        if (carSeats.HasValue) entity["seatingCapacity"] = carSeats.Value;
        if (!string.IsNullOrWhiteSpace(carEngineDesc))
            entity["vehicleEngine"] = new Dictionary<string, object?> { ["@type"] = "EngineSpecification", ["description"] = carEngineDesc };
        // A price is written only when it is positive, so zero or negative values omit the offer.
        // The currency is fixed to GBP here.
        if (carPriceFrom.HasValue && carPriceFrom.Value > 0)
            entity["offers"] = new Dictionary<string, object?> { ["@type"] = "Offer", ["priceCurrency"] = "GBP", ["price"] = carPriceFrom.Value };
        if (!string.IsNullOrWhiteSpace(settings.SchemaEntityIdUrl))
            entity["brand"] = new Dictionary<string, object?> { ["@id"] = settings.SchemaEntityIdUrl };

        return entity;
    }

    private static Dictionary<string, object?> BuildUsedVehicleEntity(GlobalSeoSettings settings, PageSchemaData pageData) {
        var entity = new Dictionary<string, object?> { ["@type"] = "Car" };
        if (!string.IsNullOrWhiteSpace(pageData.PageUrl)) entity["@id"] = $"{pageData.PageUrl}#car";
        if (!string.IsNullOrWhiteSpace(pageData.CarName)) entity["name"] = pageData.CarName;
        if (!string.IsNullOrWhiteSpace(pageData.CarBodyType)) entity["bodyType"] = pageData.CarBodyType;
        if (!string.IsNullOrWhiteSpace(pageData.CarFuelType)) entity["fuelType"] = pageData.CarFuelType;
        if (!string.IsNullOrWhiteSpace(pageData.CarDrivetrain)) entity["driveWheelConfiguration"] = pageData.CarDrivetrain;
        if (!string.IsNullOrWhiteSpace(pageData.CarTransmission)) entity["vehicleTransmission"] = pageData.CarTransmission;
        if (pageData.CarDoors.HasValue) entity["numberOfDoors"] = pageData.CarDoors.Value;
        if (pageData.CarSeats.HasValue) entity["seatingCapacity"] = pageData.CarSeats.Value;
        if (!string.IsNullOrWhiteSpace(pageData.CarEngineDescription))
            entity["vehicleEngine"] = new Dictionary<string, object?> { ["@type"] = "EngineSpecification", ["description"] = pageData.CarEngineDescription };
        if (!string.IsNullOrWhiteSpace(pageData.Vin)) entity["vehicleIdentificationNumber"] = pageData.Vin;
        if (pageData.OdometerValue.HasValue) {
            // An odometer unit of "Km" in any case gives KMT. Anything else, including a missing
            // unit, gives SMI.
            var unitCode = (pageData.OdometerUnit ?? "Miles").Equals("Km", StringComparison.OrdinalIgnoreCase) ? "KMT" : "SMI";
            entity["mileageFromOdometer"] = new Dictionary<string, object?> { ["@type"] = "QuantitativeValue", ["value"] = pageData.OdometerValue.Value, ["unitCode"] = unitCode };
        }
        // A condition of "New" in any case maps to NewCondition. Any other non-blank text maps to
        // UsedCondition.
        if (!string.IsNullOrWhiteSpace(pageData.Condition))
            entity["itemCondition"] = pageData.Condition.Equals("New", StringComparison.OrdinalIgnoreCase) ? "https://schema.org/NewCondition" : "https://schema.org/UsedCondition";
        // The offer appears only for a positive price, and its currency falls back to GBP when
        // blank.
        if (pageData.OfferPrice.HasValue && pageData.OfferPrice.Value > 0) {
            var offer = new Dictionary<string, object?> {
                ["@type"] = "Offer",
                ["priceCurrency"] = string.IsNullOrWhiteSpace(pageData.OfferCurrency) ? "GBP" : pageData.OfferCurrency,
                ["price"] = pageData.OfferPrice.Value
            };
            // "InStock" in any case maps to InStock. Any other non-blank availability maps to
            // OutOfStock, and a blank one omits the field.
            if (!string.IsNullOrWhiteSpace(pageData.OfferAvailability))
                offer["availability"] = pageData.OfferAvailability.Equals("InStock", StringComparison.OrdinalIgnoreCase)
                    ? "https://schema.org/InStock" : "https://schema.org/OutOfStock";
            if (!string.IsNullOrWhiteSpace(settings.SchemaEntityIdUrl))
                offer["seller"] = new Dictionary<string, object?> { ["@id"] = settings.SchemaEntityIdUrl };
            entity["offers"] = offer;
        }
        if (!string.IsNullOrWhiteSpace(settings.SchemaEntityIdUrl))
            entity["brand"] = new Dictionary<string, object?> { ["@id"] = settings.SchemaEntityIdUrl };
        return entity;
    }

    private static Dictionary<string, object?>? BuildEventEntity(GlobalSeoSettings settings, PageSchemaData pageData) {
        // An event needs a start date or a location name. A location address alone does not create
        // the node, though it is included once the node exists.
        if (string.IsNullOrWhiteSpace(pageData.EventStartDate) && string.IsNullOrWhiteSpace(pageData.EventLocationName)) return null;
        var entity = new Dictionary<string, object?> { ["@type"] = "SaleEvent" };
        if (!string.IsNullOrWhiteSpace(pageData.PageUrl)) entity["@id"] = $"{pageData.PageUrl}#event";
        if (!string.IsNullOrWhiteSpace(pageData.PageName)) entity["name"] = pageData.PageName;
        if (!string.IsNullOrWhiteSpace(pageData.EventStartDate)) entity["startDate"] = pageData.EventStartDate;
        if (!string.IsNullOrWhiteSpace(pageData.EventEndDate)) entity["endDate"] = pageData.EventEndDate;
        // The status match is exact and case-sensitive, so "cancelled" or any unrecognised
        // non-blank status becomes EventScheduled. A blank status omits the field.
        if (!string.IsNullOrWhiteSpace(pageData.EventStatus))
            entity["eventStatus"] = pageData.EventStatus switch {
                "Cancelled"  => "https://schema.org/EventCancelled",
                "Postponed"  => "https://schema.org/EventPostponed",
                _            => "https://schema.org/EventScheduled"
            };
        // The Place carries whichever of name and address are present, so an address without a
        // name still yields a location.
        if (!string.IsNullOrWhiteSpace(pageData.EventLocationName) || !string.IsNullOrWhiteSpace(pageData.EventLocationAddress)) {
            var location = new Dictionary<string, object?> { ["@type"] = "Place" };
            if (!string.IsNullOrWhiteSpace(pageData.EventLocationName)) location["name"] = pageData.EventLocationName;
            if (!string.IsNullOrWhiteSpace(pageData.EventLocationAddress)) location["address"] = pageData.EventLocationAddress;
            entity["location"] = location;
        }
        // The organizer references the site entity by @id.
        if (!string.IsNullOrWhiteSpace(settings.SchemaEntityIdUrl))
            entity["organizer"] = new Dictionary<string, object?> { ["@id"] = settings.SchemaEntityIdUrl };
        return entity;
    }

    // ── Generic schema.org builder ──────────────────────────────────

    private static Dictionary<string, object?>? BuildGenericEntity(PageSchemaData pageData, ISchemaOrgVocabularyService schemaVocabService) {
        // A generic page node needs a vocabulary type id. Its @id uses the "#entity" fragment, and
        // its fields start at nesting depth 0.
        if (string.IsNullOrWhiteSpace(pageData.GenericSchemaTypeId)) return null;

        var entity = new Dictionary<string, object?> { ["@type"] = pageData.GenericSchemaTypeId };
        if (!string.IsNullOrWhiteSpace(pageData.PageUrl)) entity["@id"] = $"{pageData.PageUrl}#entity";

        AddGenericFields(entity, pageData.GenericFieldValues, schemaVocabService, pageData.GenericSchemaTypeId);

        return entity;
    }

    /// <summary>
    /// Iterates generic schema field values, resolves applicability against <paramref name="typeId"/>
    /// via <paramref name="schemaVocabService"/>, coerces each value per its canonical control type,
    /// and adds the properties to <paramref name="entity"/>.
    /// Nested structured values (ControlType == NestedStructuredValue) are serialised as typed
    /// sub-objects up to <see cref="MaxNestedStructuredValueDepth"/> levels deep.
    /// </summary>
    private static void AddGenericFields(
        Dictionary<string, object?> entity,
        IReadOnlyDictionary<string, string>? values,
        ISchemaOrgVocabularyService schemaVocabService,
        string typeId,
        int depth = 0)
    {
        // With no values the entity keeps only what the caller already put in it, such as "@type"
        // and "@id".
        if (values is null) return;
        foreach (var (propertyId, rawJson) in values)
        {
            if (string.IsNullOrWhiteSpace(rawJson)) continue;
            // Properties the vocabulary doesn't allow on this type are skipped even when they hold
            // a value.
            if (!schemaVocabService.IsPropertyApplicableToType(propertyId, typeId)) continue;
            // A property whose control type can't be resolved is treated as plain text.
            var resolution = schemaVocabService.TryResolveControlType(propertyId) ?? new SchemaControlResolution(SchemaControlType.Text, null);
            // Depth trace: the top-level call at depth 0 nests with depth 1, which can nest again
            // with depth 2. At depth 2 the test fails and the raw JSON goes to CoerceForOutput
            // with its NestedStructuredValue control type, so output holds at most two levels of
            // sub-objects.
            if (resolution.ControlType == SchemaControlType.NestedStructuredValue
                && resolution.MatchedRangeId is not null
                && depth < MaxNestedStructuredValueDepth)
            {
                var nested = CoerceNestedStructuredValue(resolution.MatchedRangeId, rawJson, schemaVocabService, depth + 1);
                // When the nested value yields nothing, the property is omitted entirely rather
                // than written empty.
                if (nested is not null) entity[propertyId] = nested;
            }
            else
            {
                entity[propertyId] = SchemaOrgControlTypeResolver.CoerceForOutput(resolution.ControlType, rawJson);
            }
        }
    }

    /// <summary>
    /// Deserialises a NestedStructuredValue JSON instance array into typed sub-objects.
    /// Returns a single object when only one instance remains, otherwise an array.
    /// Returns null when rawJson is malformed, empty, or contains no meaningful property values.
    /// </summary>
    private static object? CoerceNestedStructuredValue(
        string nestedTypeId,
        string rawJson,
        ISchemaOrgVocabularyService schemaVocabService,
        int depth)
    {
        List<Dictionary<string, string>>? instances;
        try
        {
            // The raw value must be a JSON array of objects with string values. Any other shape
            // throws JsonException, which becomes null here; only that exception type is caught.
            instances = JsonSerializer.Deserialize<List<Dictionary<string, string>>>(rawJson);
        }
        catch (JsonException)
        {
            return null;
        }
        // A JSON "null" literal or an empty array "[]" both produce no value.
        if (instances is null || instances.Count == 0) return null;

        var nestedArray = instances
            .Select(instance =>
            {
                var obj = new Dictionary<string, object?> { ["@type"] = nestedTypeId };
                // depth is passed on unchanged because the caller has already incremented it for
                // this level.
                AddGenericFields(obj, instance, schemaVocabService, nestedTypeId, depth);
                return obj;
            })
            .Where(obj => obj.Count > 1) // skip bodies where no properties were emitted
            .ToList();

        // Example: [{"name":"A"},{"name":""}], where "name" applies to the type. The second
        // instance's blank value is skipped, leaving only "@type", so it is filtered out, and the
        // result is the single object rather than a one-element array.
        if (nestedArray.Count == 0) return null;
        return nestedArray.Count == 1 ? (object)nestedArray[0] : nestedArray.ToArray();
    }
}
