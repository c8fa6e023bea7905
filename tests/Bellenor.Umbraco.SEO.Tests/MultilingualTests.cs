/*
 * Exercises the SEO package on a second root whose pages have English and Danish variants, with
 * one domain per language. Root builds that site on its first call and finds it again by document
 * type on later calls, so the tests can run in any order against the shared site. Page adds a
 * child named in both languages and publishes only the cultures asked for. VariantMetaType swaps
 * the shared SEO composition for meta fields that vary by culture. The tests then check the
 * sitemap, publish results and warnings, page cache rows, publish blocking and llms.txt.
 */
using Umbraco.Cms.Core;
using Umbraco.Cms.Core.Models;
using Umbraco.Cms.Core.Models.ContentEditing;
using Umbraco.Cms.Core.Services;
using Umbraco.Cms.Core.Strings;
using Bellenor.Umbraco.SEO.Models;
using Bellenor.Umbraco.SEO.Services;

namespace Bellenor.Umbraco.SEO.Tests;

/// <summary>
/// A second site in English (default) and Danish, with a domain per language on its root.
/// </summary>
[Collection(nameof(SiteCollection))]
public class MultilingualTests(SiteFixture site)
{
    /// <summary>
    /// The three meta aliases that VariantMetaType adds per culture, which the enforcement test
    /// fills in English only.
    /// </summary>
    private static readonly string[] MetaAliases = ["metaPageTitle", "metaPageDescription", "metaPageHeading"];

    private IContent Root()
    {
        var contentService = site.Get<IContentService>();
        // If a multiPage root already exists, it is returned as is, so the language, document type
        // and domains below are set up only once for the shared site.
        if (contentService.GetRootContent().FirstOrDefault(c => c.ContentType.Alias == "multiPage") is { } root)
        {
            return root;
        }

        // Danish has to exist as a language before the root can take a da-DK name or a domain
        // bound to it.
        site.Get<ILanguageService>().CreateAsync(new Language("da-DK", "Danish"), Constants.Security.SuperUserKey).GetAwaiter().GetResult();
        // This is a culture-variant type with an image picker, and it is saved like any new
        // document type.
        site.CreateDocumentType("multiPage", true, ("image", Constants.DataTypes.Guids.MediaPicker3SingleImageGuid));
        root = contentService.Create("Root", -1, "multiPage");
        root.SetCultureName("Root", "en-US");
        root.SetCultureName("Rod", "da-DK");
        contentService.Save(root);
        site.Get<IDomainService>().UpdateDomainsAsync(root.Key, new DomainsUpdateModel
        {
            Domains = [new DomainModel { DomainName = "multi.example/en", IsoCode = "en-US" }, new DomainModel { DomainName = "multi.example/da", IsoCode = "da-DK" }],
        }).GetAwaiter().GetResult();
        // "*" publishes every culture, so both variants of the root are live before any child is
        // published.
        contentService.Publish(root, ["*"]);
        return root;
    }

    /// <summary>
    /// A variant page type whose meta fields and noindex vary by language: its own fields, in place of the SEO composition.
    /// </summary>
    private string VariantMetaType()
    {
        var contentTypeService = site.Get<IContentTypeService>();
        // The type is created only on the first call, and later calls just return its alias.
        if (contentTypeService.Get("variantMetaPage") is null)
        {
            var type = site.CreateDocumentType("variantMetaPage", true);
            // Dropping the composition frees its aliases, so culture-varying properties with the
            // same aliases can be added without a clash.
            type.RemoveContentType("seoAndMetadata");
            foreach (var alias in MetaAliases.Append("noIndex"))
            {
                // noIndex gets the checkbox data type, and each meta alias gets a textstring.
                var dataType = site.Get<IDataTypeService>().GetAsync(alias == "noIndex" ? Constants.DataTypes.Guids.CheckboxGuid : Constants.DataTypes.Guids.TextstringGuid).GetAwaiter().GetResult()!;
                // Culture variation lets each language hold its own value, which is how a test can
                // set noIndex on da-DK alone.
                type.AddPropertyType(new PropertyType(site.Get<IShortStringHelper>(), dataType, alias) { Name = alias, Variations = ContentVariation.Culture }, "content", "Content");
            }

            // Nothing is persisted until this update, because the additions above only change the
            // type in memory.
            contentTypeService.UpdateAsync(type, Constants.Security.SuperUserKey).GetAwaiter().GetResult();
        }

        return "variantMetaPage";
    }

    /// <summary>
    /// Creates a child of the multilingual root and returns the result of publishing just the
    /// cultures in publish. For example, ["en-US"] leaves the Danish variant saved but unpublished.
    /// </summary>
    private (IContent Page, PublishResult Result) Page(string english, string danish, string[] publish, Action<IContent>? configure = null, string documentType = "multiPage")
    {
        var contentService = site.Get<IContentService>();
        var page = contentService.Create(english, Root().Id, documentType);
        page.SetCultureName(english, "en-US");
        page.SetCultureName(danish, "da-DK");
        // configure runs before Save, so the values it sets are in the version that Publish then
        // publishes.
        configure?.Invoke(page);
        contentService.Save(page);
        return (page, contentService.Publish(page, publish));
    }

    [Fact]
    public async Task Sitemap_gives_each_culture_its_alternates_and_x_default_and_the_picked_image()
    {
        var image = site.CreateImage("Car", "A red car");
        Page("Cars", "Biler", ["*"], page =>
        {
            page.SetValue("image", SiteFixture.PickerValue(image), "en-US");
            page.SetValue("image", SiteFixture.PickerValue(image), "da-DK");
        });
        // Trucks is noindex in Danish only, so /da/lastbiler/ should leave the sitemap while
        // /en/trucks/ stays in it.
        Page("Trucks", "Lastbiler", ["*"], page => page.SetValue("noIndex", true, "da-DK"), VariantMetaType());

        var client = site.Client();
        // Polls until both new pages show up in the sitemap before asserting on its content.
        await SiteFixture.WaitUntil(async () => (await client.GetStringAsync("/sitemap.xml")) is var map && map.Contains("/da/biler/") && map.Contains("/en/trucks/"));
        // Line endings are normalised so the multi-line expected fragments match on any platform.
        string xml = (await client.GetStringAsync("/sitemap.xml")).Replace("\r\n", "\n");

        // This is the hreflang block expected for Cars: one link per culture, plus x-default
        // pointing at the English URL.
        const string alternates =
            "    <xhtml:link rel=\"alternate\" hreflang=\"en-US\" href=\"http://multi.example/en/cars/\"/>\n" +
            "    <xhtml:link rel=\"alternate\" hreflang=\"da-DK\" href=\"http://multi.example/da/biler/\"/>\n" +
            "    <xhtml:link rel=\"alternate\" hreflang=\"x-default\" href=\"http://multi.example/en/cars/\"/>\n";
        Assert.Contains("<loc>http://multi.example/en/cars/</loc>", xml);
        Assert.Contains("<loc>http://multi.example/da/biler/</loc>", xml);
        Assert.DoesNotContain("<loc>http://multi.example/da/lastbiler/</loc>", xml);
        // Splitting on the block gives one more piece than there are occurrences, so 2 means it
        // appears exactly twice, once under each of Cars' two loc entries.
        Assert.Equal(2, xml.Split(alternates).Length - 1);
        // The picked image is listed with the media name as its title and the alt text as its
        // caption.
        Assert.Contains("<image:loc>http://localhost/media/car.jpg</image:loc>\n      <image:title>Car</image:title>\n      <image:caption>A red car</image:caption>", xml);
    }

    [Fact]
    public void Publishing_some_languages_warns_of_the_others_and_the_page_cache_keeps_a_row_per_language()
    {
        // All meta levels are set to none, so empty titles do not stop the partial publish.
        site.SaveSettings(new SeoSettings { MetaTitleLevel = "none", MetaDescriptionLevel = "none", MetaHeadingLevel = "none" });
        // Only en-US is published, while da-DK is saved with noIndex and left unpublished.
        var (page, result) = Page("Half", "Halv", ["en-US"], page =>
        {
            page.SetValue("metaPageTitle", "Half title", "en-US");
            page.SetValue("noIndex", true, "da-DK");
        }, VariantMetaType());

        Assert.True(result.Success);
        // The publish succeeds but carries a warning that names the culture still unpublished.
        Assert.Contains(result.EventMessages!.GetAll(), m => m.Category == "Hreflang Warning" && m.Message.Contains("'Half' has language variants that have not been published yet (da-DK)"));
        // Rows are ordered by culture, so da-DK comes before en-US in both assertions below.
        var rows = site.Scoped<SeoPageCacheService, IReadOnlyList<Infrastructure.SeoPageCacheDto>>(s => s.GetAll())
            .Where(r => r.ContentKey == page.Key.ToString()).OrderBy(r => r.Culture).ToList();
        // The unpublished Danish row has no URL and is not x-default, while the English row is
        // x-default, published and has its domain URL.
        Assert.Equal([("da-DK", false, false, ""), ("en-US", true, true, "http://multi.example/en/half/")], rows.Select(r => (r.Culture, r.IsXDefault, r.IsPublished, r.Url)));
        // No Danish title was set, so its status is "empty". noIndex is kept per culture: true for
        // Danish and false for English.
        Assert.Equal([(null, "empty", true), ("Half title", null, false)], rows.Select(r => (r.MetaTitle, r.MetaTitleStatus, r.NoIndex)));
    }

    [Fact]
    public void Meta_fields_that_vary_by_language_are_enforced_in_the_languages_being_published()
    {
        Root();
        // ImageAltLevel none keeps image checks out, so only the three meta fields decide the
        // Danish publish.
        site.SaveSettings(new SeoSettings { MetaTitleLevel = "enforce", MetaDescriptionLevel = "enforce", MetaHeadingLevel = "enforce", ImageAltLevel = "none" });
        try
        {
            var (page, english) = Page("Variant Meta", "Variant Meta DA", ["en-US"], page =>
            {
                foreach (var alias in MetaAliases)
                {
                    page.SetValue(alias, "Filled", "en-US");
                }
            }, VariantMetaType());

            // Danish has no meta values, so publishing that culture alone is blocked, and the
            // message names all three fields by property name.
            var danish = site.Get<IContentService>().Publish(page, ["da-DK"]);

            Assert.True(english.Success);
            Assert.False(danish.Success);
            Assert.Contains(danish.EventMessages!.GetAll(), m => m.Message.Contains("Publish blocked for 'Variant Meta': the following required fields are empty — Meta Page Title, Meta Page Description, Meta Page Heading."));
        }
        finally
        {
            // Default settings are restored even when an assertion fails, because every test class
            // shares the site.
            site.SaveSettings(new SeoSettings());
        }
    }

    [Fact]
    public async Task Llms_txt_is_headed_by_the_first_root_named_in_the_default_language()
    {
        var contentService = site.Get<IContentService>();
        var root = Root();
        var roots = contentService.GetRootContent().ToList();
        site.SaveSettings(new SeoSettings { LlmsTxtEnabled = true });
        try
        {
            // Moves the multilingual root to the front, so it becomes the first root that llms.txt
            // is headed by.
            contentService.Sort(roots.OrderBy(r => r.Key == root.Key ? 0 : 1));
            // The public cache is rebuilt explicitly so the new order shows up in llms.txt.
            site.Scoped<PublicSeoCacheRebuilder, object?>(s => s.Rebuild());

            string llms = await site.Client().GetStringAsync("/llms.txt");

            // The heading is "Root", the en-US name, rather than the Danish name "Rod".
            Assert.StartsWith("# Root\n", llms.Replace("\r\n", "\n"));
        }
        finally
        {
            // Puts the roots back in their captured order and rebuilds again for the tests that
            // follow.
            contentService.Sort(roots);
            site.Scoped<PublicSeoCacheRebuilder, object?>(s => s.Rebuild());
        }
    }
}
