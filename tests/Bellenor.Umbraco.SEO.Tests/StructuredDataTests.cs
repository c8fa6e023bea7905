/*
 * Checks the SEO package's JSON-LD graph, its stored global settings and its character-limit data
 * types, all resolved from the shared site fixture's container. Graph asks ISchemaOutputService
 * for JSON inside a scope and returns the parsed "@graph" array, or null when the service returns
 * no JSON. Entity then picks the single node of a given type from that array. PageGraph does the
 * same for a published page, opening an Umbraco context first so the page can be looked up by key.
 * Tests that change stored settings or data types put them back in finally blocks, because the
 * collection fixture outlives each test.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Umbraco.Cms.Core;
using Umbraco.Cms.Core.Models;
using Umbraco.Cms.Core.Models.PublishedContent;
using Umbraco.Cms.Core.Services;
using Umbraco.Cms.Core.Web;
using Bellenor.Umbraco.SEO.Models;
using Bellenor.Umbraco.SEO.Services;

namespace Bellenor.Umbraco.SEO.Tests;

/// <summary>
/// JSON-LD output, global settings and character limits, through the site's container.
/// </summary>
[Collection(nameof(SiteCollection))]
public class StructuredDataTests(SiteFixture site)
{
    /// <summary>
    /// Base dealer settings shared by every test; tests derive variants with `with` copies instead
    /// of changing this static instance, and a non-blank entity name is set so a graph is produced.
    /// </summary>
    private static readonly GlobalSeoSettings Dealer = new()
    {
        SiteType = SiteSchemaType.Dealer,
        SchemaEntityName = "Bellenor Motors",
        SchemaEntityIdUrl = "https://www.bellenor.example/#organization",
        SchemaStreetAddress = "1 High Street",
        SchemaPostalCode = "AB1 2CD",
        SchemaLatitude = 51.5,
        SchemaLongitude = -0.1,
        SchemaOpeningHours = [new OpeningHoursSpec { DaysOfWeek = ["Monday", "Tuesday"], Opens = "09:00", Closes = "17:00" }],
        SchemaBranchOfId = "https://group.example/#org",
    };

    /// <summary>
    /// The `is { } json` pattern null-checks and binds in one step, so a null from the service
    /// becomes a null graph instead of a parse error.
    /// </summary>
    private JsonNode? Graph(GlobalSeoSettings settings, PageSchemaData? page = null)
        => site.Scoped<ISchemaOutputService, string?>(s => s.BuildPageGraphJson(settings, page)) is { } json ? JsonNode.Parse(json)!["@graph"] : null;

    private static JsonNode Entity(JsonNode graph, string type) => graph.AsArray().Single(e => e!["@type"]!.ToJsonString().Contains($"\"{type}\""))!;

    /// <summary>The graph of a published page, built inside an Umbraco context as a template would.</summary>
    private JsonNode PageGraph(IContent page)
    {
        // The context is kept open by `using var` until the graph is built, because the published
        // content is read through it.
        using var context = site.Get<IUmbracoContextFactory>().EnsureUmbracoContext();
        IPublishedContent published = context.UmbracoContext.Content!.GetById(page.Key)!;
        return JsonNode.Parse(site.Scoped<ISchemaOutputService, string>(s => s.BuildPageGraphJson(Dealer, published)))!["@graph"]!;
    }

    [Fact]
    public void A_published_page_gets_its_graph_from_the_global_settings_and_its_schema_config()
    {
        // schemaConfig is stored as a JSON string. pageType ExpertArticle should add an Article
        // entity whose author name and job title come from this config.
        var page = site.CreatePage("Article Page", site.PageType.Alias, parentId: site.Home.Id, values: new Dictionary<string, object?>
        {
            ["schemaConfig"] = "{\"pageType\":\"ExpertArticle\",\"authorName\":\"Ann Writer\",\"authorJobTitle\":\"Editor\"}",
        });

        var graph = PageGraph(page);

        Assert.Equal("Bellenor Motors", Entity(graph, "AutoDealer")["name"]!.GetValue<string>());
        // The expected WebSite @id shares the origin of SchemaEntityIdUrl but uses a #website
        // fragment.
        Assert.Equal("https://www.bellenor.example/#website", Entity(graph, "WebSite")["@id"]!.GetValue<string>());
        var article = Entity(graph, "Article");
        Assert.Equal("Article Page", article["headline"]!.GetValue<string>());
        Assert.Equal("Ann Writer", article["author"]!["name"]!.GetValue<string>());
        Assert.Equal("Editor", article["author"]!["jobTitle"]!.GetValue<string>());
        // datePublished is expected to be the page's creation date, formatted as yyyy-MM-dd.
        Assert.Equal($"{page.CreateDate:yyyy-MM-dd}", article["datePublished"]!.GetValue<string>());
        Assert.Equal("https://www.bellenor.example/#organization", article["publisher"]!["@id"]!.GetValue<string>());
    }

    [Fact]
    public void Global_settings_are_read_back_as_saved_and_default_when_nothing_is_stored()
    {
        var keyValues = site.Get<IKeyValueService>();
        // Clearing the stored value makes GetSettings fall back to its defaults, which the next
        // assert checks.
        keyValues.SetValue("Bellenor.Umbraco.SEO.GlobalSettings", "");
        try
        {
            var defaults = site.Scoped<IGlobalSeoSettingsService, GlobalSeoSettings>(s => s.GetSettings());
            // A tuple compares four defaults in one assert: no site type, " | " separator, 60
            // title characters and 200 OG description characters.
            Assert.Equal((SiteSchemaType.None, " | ", 60, 200), (defaults.SiteType, defaults.TitleSeparator, defaults.MaxMetaTitleLength, defaults.MaxOgDescriptionLength));

            // Scoped needs a result type, so the save lambda returns a throwaway true.
            site.Scoped<IGlobalSeoSettingsService, bool>(s => { s.SaveSettings(Dealer with { WebsiteTitle = "Saved" }); return true; });
            var read = site.Scoped<IGlobalSeoSettingsService, GlobalSeoSettings>(s => s.GetSettings());

            Assert.Equal("Saved", read.WebsiteTitle);
            Assert.Equal(SiteSchemaType.Dealer, read.SiteType);
            // The round trip has to keep the nested opening-hours list and the double latitude,
            // not only the top-level strings.
            Assert.Equal(["Monday", "Tuesday"], read.SchemaOpeningHours.Single().DaysOfWeek);
            Assert.Equal(51.5, read.SchemaLatitude);
        }
        finally
        {
            // The llms.txt header reads these settings.
            keyValues.SetValue("Bellenor.Umbraco.SEO.GlobalSettings", "");
        }
    }

    [Fact]
    public void No_graph_without_a_site_type_or_an_entity_name()
    {
        // A None site type alone, or a whitespace-only entity name alone, suppresses the whole
        // graph.
        Assert.Null(Graph(Dealer with { SiteType = SiteSchemaType.None }));
        Assert.Null(Graph(Dealer with { SchemaEntityName = " " }));
    }

    [Fact]
    public void Dealer_and_oem_sites_describe_the_organization()
    {
        // The Dealer site type yields an AutoDealer node carrying the address, geo point, opening
        // hours and a branchOf reference by @id.
        var dealer = Entity(Graph(Dealer)!, "AutoDealer");
        Assert.Equal("1 High Street", dealer["address"]!["streetAddress"]!.GetValue<string>());
        Assert.Equal(-0.1, dealer["geo"]!["longitude"]!.GetValue<double>());
        Assert.Equal(["Monday", "Tuesday"], dealer["openingHoursSpecification"]![0]!["dayOfWeek"]!.AsArray().Select(d => d!.GetValue<string>()));
        Assert.Equal("https://group.example/#org", dealer["branchOf"]!["@id"]!.GetValue<string>());

        // `[0]` takes the first graph node, which this test expects to be the OEM organization.
        var oem = Graph(new GlobalSeoSettings
        {
            SiteType = SiteSchemaType.OEM,
            SchemaEntityName = "Bellenor",
            SchemaBrandNames = ["Bell", "Nor"],
            SchemaParentOrgName = "Bellenor Group",
            SchemaAreaServed = "United Kingdom",
        })![0]!;
        Assert.Equal("[\"Organization\",\"Corporation\"]", oem["@type"]!.ToJsonString());
        // Each brand name becomes its own object with a name, in the order given.
        Assert.Equal(["Bell", "Nor"], oem["brand"]!.AsArray().Select(b => b!["name"]!.GetValue<string>()));
        Assert.Equal("Bellenor Group", oem["parentOrganization"]!["name"]!.GetValue<string>());
        Assert.Equal("United Kingdom", oem["areaServed"]!["name"]!.GetValue<string>());
    }

    [Fact]
    public void Page_types_add_their_own_entities()
    {
        // A UsedVehicleListing page adds a Car. The odometer value goes into mileageFromOdometer
        // with unit code SMI, and the short availability "InStock" is expanded to its full
        // schema.org URL.
        var listing = Entity(Graph(Dealer, new PageSchemaData
        {
            PageType = "UsedVehicleListing", PageUrl = "https://www.bellenor.example/cars/1", CarName = "Roadster",
            Vin = "VIN1", OdometerValue = 1200, OfferPrice = 9500m, OfferAvailability = "InStock",
        })!, "Car");
        Assert.Equal("VIN1", listing["vehicleIdentificationNumber"]!.GetValue<string>());
        Assert.Equal(1200, listing["mileageFromOdometer"]!["value"]!.GetValue<int>());
        Assert.Equal("SMI", listing["mileageFromOdometer"]!["unitCode"]!.GetValue<string>());
        Assert.Equal(9500m, listing["offers"]!["price"]!.GetValue<decimal>());
        Assert.Equal("https://schema.org/InStock", listing["offers"]!["availability"]!.GetValue<string>());

        var sale = Entity(Graph(Dealer, new PageSchemaData { PageType = "SalesEvent", EventStartDate = "2027-01-01", EventStatus = "Postponed" })!, "SaleEvent");
        Assert.Equal("https://schema.org/EventPostponed", sale["eventStatus"]!.GetValue<string>());

        // The FAQ item with an empty question is dropped, so Assert.Single proves that mainEntity
        // holds only the answered one.
        var faq = Entity(Graph(Dealer, new PageSchemaData { PageType = "FAQHub", Faqs = [new SchemaFaqItem("Open on Sunday?", "No."), new SchemaFaqItem("", "Skipped")] })!, "FAQPage");
        var question = Assert.Single(faq["mainEntity"]!.AsArray())!;
        Assert.Equal("No.", question["acceptedAnswer"]!["text"]!.GetValue<string>());
    }

    [Fact]
    public async Task A_generic_page_emits_only_the_fields_that_apply_to_its_type_typed_by_their_control()
    {
        var vocabulary = site.Get<ISchemaOrgVocabularyService>();
        // Waits until the vocabulary reports latitude as applicable to LocalBusiness, so the
        // applicability filtering below runs against loaded data.
        await SiteFixture.WaitUntil(() => Task.FromResult(vocabulary.IsPropertyApplicableToType("latitude", "LocalBusiness")));
        // Danish culture uses a comma as its decimal separator, so the latitude assert only passes
        // if "51.5" is parsed without regard to the current culture.
        CultureInfo.CurrentCulture = new CultureInfo("da-DK");

        // Generic values arrive as strings and are typed by the control the vocabulary gives each
        // property. latitude becomes a number and isAccessibleForFree a boolean. address and
        // openingHoursSpecification become nested objects, and vehicleIdentificationNumber is
        // dropped because it does not apply to LocalBusiness.
        var entity = Entity(Graph(Dealer, new PageSchemaData
        {
            PageType = "SchemaOrgGeneric",
            GenericSchemaTypeId = "LocalBusiness",
            GenericFieldValues = new Dictionary<string, string>
            {
                ["name"] = "Corner Shop",
                ["latitude"] = "51.5",
                ["isAccessibleForFree"] = "true",
                ["address"] = "[{\"streetAddress\":\"1 High St\",\"vehicleIdentificationNumber\":\"no\"}]",
                ["openingHoursSpecification"] = "[{\"dayOfWeek\":\"Monday\"}]",
                ["vehicleIdentificationNumber"] = "VIN123",
            },
        })!, "LocalBusiness");

        Assert.Equal("Corner Shop", entity["name"]!.GetValue<string>());
        Assert.Equal(51.5, entity["latitude"]!.GetValue<double>());
        Assert.True(entity["isAccessibleForFree"]!.GetValue<bool>());
        // The one-item address array collapses to a single object with "@type":"PostalAddress"
        // added, and its inner vehicleIdentificationNumber is removed because it does not apply to
        // PostalAddress.
        Assert.Equal("{\"@type\":\"PostalAddress\",\"streetAddress\":\"1 High St\"}", entity["address"]!.ToJsonString());
        // dayOfWeek inside the nested value is expanded from "Monday" to its schema.org URL.
        Assert.Equal("https://schema.org/Monday", entity["openingHoursSpecification"]!["dayOfWeek"]!.GetValue<string>());
        Assert.Null(entity["vehicleIdentificationNumber"]);
    }

    [Fact]
    public void Field_mappings_fill_slots_from_page_properties_and_block_items_for_published_and_draft_pages()
    {
        // Two block keys: the authorJobTitle mapping pins the second block, and the vin mapping
        // names no key.
        Guid first = Guid.NewGuid(), second = Guid.NewGuid();
        // fieldMappings override the literal authorName "Unmapped" with the teaser property.
        // authorJobTitle reads the text of the block whose key is second.
        string schemaConfig = "{\"pageType\":\"ExpertArticle\",\"authorName\":\"Unmapped\",\"fieldMappings\":{"
            + "\"authorName\":{\"propertyAlias\":\"teaser\",\"propertyEditorAlias\":\"Umbraco.TextArea\"},"
            + $"\"authorJobTitle\":{{\"propertyAlias\":\"blocks\",\"propertyEditorAlias\":\"Umbraco.BlockList\",\"blockContentTypeAlias\":\"seoBlock\",\"innerPropertyAlias\":\"text\",\"blockKey\":\"{second}\"}},"
            + "\"vin\":{\"propertyAlias\":\"blocks\",\"propertyEditorAlias\":\"Umbraco.BlockList\",\"blockContentTypeAlias\":\"seoBlock\",\"innerPropertyAlias\":\"text\"}}}";
        var page = site.CreatePage("Mapped Page", site.PageType.Alias, parentId: site.Home.Id, values: new Dictionary<string, object?>
        {
            ["teaser"] = "Mapped Author",
            ["blocks"] = site.BlockValue(Constants.PropertyEditors.Aliases.BlockList,
                (first, new Dictionary<string, object> { ["text"] = "First Block" }),
                (second, new Dictionary<string, object> { ["text"] = "Second Block" })),
            ["schemaConfig"] = schemaConfig,
        });

        var fromPublished = PageGraph(page);
        // The draft path resolves schema data straight from the IContent instead of published
        // content, and it must map both fields the same way as the published path.
        var fromDraft = JsonNode.Parse(site.Scoped<ISchemaOutputService, string>(s =>
            s.BuildPageGraphJson(Dealer, SchemaStatusEvaluator.TryResolveSchemaData(page), page)))!["@graph"]!;

        foreach (var graph in new[] { fromPublished, fromDraft })
        {
            var author = Entity(graph, "Article")["author"]!;
            Assert.Equal("Mapped Author", author["name"]!.GetValue<string>());
            Assert.Equal("Second Block", author["jobTitle"]!.GetValue<string>());
        }

        // With no blockKey in the mapping, the first block of type seoBlock is used, so the result
        // is "First Block".
        var vin = site.Scoped<ISchemaFieldMappingResolver, string?>(s =>
            s.ResolveFromDraft(page, new PropertyMapping("blocks", "Umbraco.BlockList", "seoBlock", "text"), null!));
        Assert.Equal("First Block", vin);
    }

    [Fact]
    public async Task Character_limits_follow_the_settings()
    {
        var dataTypes = site.Get<IDataTypeService>();
        try
        {
            // Writes the four limits into the maxChars configuration of four package data types.
            await site.Scoped<ISeoDataTypeService, Task>(s => s.UpdateCharLimitsAsync(new GlobalSeoSettings
            {
                MaxMetaTitleLength = 65, MaxMetaDescriptionLength = 155, MaxOgTitleLength = 70, MaxOgDescriptionLength = 190,
            }));

            // Reads each data type back by its key in parallel. Convert.ToInt32 is used because
            // the configuration value is stored as an object.
            int[] limits = await Task.WhenAll(
                new[] { SeoDataTypeService.MetaTitleDataTypeKey, SeoDataTypeService.MetaDescriptionDataTypeKey, SeoDataTypeService.OgTitleDataTypeKey, SeoDataTypeService.OgDescriptionDataTypeKey }
                    .Select(async key => Convert.ToInt32((await dataTypes.GetAsync(key))!.ConfigurationData["maxChars"])));
            Assert.Equal([65, 155, 70, 190], limits);
        }
        finally
        {
            // Writing a default GlobalSeoSettings restores the default limits for the other tests
            // in the collection.
            await site.Scoped<ISeoDataTypeService, Task>(s => s.UpdateCharLimitsAsync(new GlobalSeoSettings()));
        }
    }
}
