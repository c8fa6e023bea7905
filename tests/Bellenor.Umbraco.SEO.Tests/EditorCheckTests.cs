/*
 * Integration tests that publish, save and delete pages and media through the Umbraco services on
 * a shared site, then check publish results, event messages, link relations and page cache rows.
 * Each test first saves the SeoSettings levels it relies on ("enforce", "warn" or "none"). The
 * collection shares one site, so settings, pages and relations from earlier tests stay in place.
 * Counts are therefore compared with live totals or checked per page, never against fixed numbers.
 */
using Umbraco.Cms.Core;
using Umbraco.Cms.Core.Events;
using Umbraco.Cms.Core.Models;
using Umbraco.Cms.Core.Services;
using Bellenor.Umbraco.SEO.Infrastructure;
using Bellenor.Umbraco.SEO.Models;
using Bellenor.Umbraco.SEO.Services;

namespace Bellenor.Umbraco.SEO.Tests;

/// <summary>
/// Publish compliance, alt text on media save, internal-link tracking and the page cache.
/// </summary>
[Collection(nameof(SiteCollection))]
public class EditorCheckTests(SiteFixture site)
{
    /// <summary>
    /// Any non-empty text counts as a filled meta field.
    /// </summary>
    private const string Filled = "Filled";

    /// <summary>
    /// Fills all three meta fields, so tests about images or schema are not blocked or warned by
    /// the meta checks. With copies it and never changes it.
    /// </summary>
    private static readonly Dictionary<string, object?> AllMeta = new()
    {
        ["metaPageTitle"] = Filled,
        ["metaPageDescription"] = Filled,
        ["metaPageHeading"] = Filled,
    };

    private IContentService Contents => site.Get<IContentService>();

    /// <summary>
    /// Creates the page unpublished under Home, then publishes every culture ("*"). Messages are
    /// matched on the quoted page name, so every test needs page names unique across the
    /// collection, or it would pick up another page's messages.
    /// </summary>
    private (bool Published, EventMessage[] Messages) Publish(string name, IDictionary<string, object?> values, string? documentType = null)
    {
        var page = site.CreatePage(name, documentType ?? site.PageType.Alias, values, site.Home.Id, publish: false);
        var result = Contents.Publish(page, ["*"]);
        // Outside a request the messages of earlier operations stay in the accessor; keep this page's own.
        return (result.Success, result.EventMessages!.GetAll().Where(m => m.Message.Contains($"'{name}'")).ToArray());
    }

    /// <summary>
    /// Starts from a copy of AllMeta and lets each pair add or override an alias. For example,
    /// With(("image", x)) gives four entries, three meta fields plus the image.
    /// </summary>
    private static Dictionary<string, object?> With(params (string Alias, object? Value)[] values)
    {
        var all = new Dictionary<string, object?>(AllMeta);
        foreach (var (alias, value) in values)
        {
            all[alias] = value;
        }

        return all;
    }

    /// <summary>A document type without the SEO composition.</summary>
    private string PlainType()
    {
        // Gets or creates "plainPage". RemoveContentType returns true only when the SEO
        // composition was still attached, so the type is saved only on that first call. Later
        // calls just return the alias.
        var plain = site.Get<IContentTypeService>().Get("plainPage") ?? site.CreateDocumentType("plainPage");
        if (plain.RemoveContentType("seoAndMetadata"))
        {
            site.Get<IContentTypeService>().UpdateAsync(plain, Constants.Security.SuperUserKey).GetAwaiter().GetResult();
        }

        return "plainPage";
    }

    /// <summary>
    /// Reads every row of the page cache in a scope and keeps those whose ContentKey equals the
    /// page key as a string. It returns a list, so Assert.Single can check that a page has exactly
    /// one row.
    /// </summary>
    private List<SeoPageCacheDto> CacheRows(IContent page)
        => site.Scoped<SeoPageCacheService, IReadOnlyList<SeoPageCacheDto>>(s => s.GetAll()).Where(r => r.ContentKey == page.Key.ToString()).ToList();

    [Fact]
    public void Publishing_with_empty_meta_fields_is_blocked_under_enforce()
    {
        // The heading level is "none", so only title and description should appear in the error.
        site.SaveSettings(new SeoSettings { MetaTitleLevel = "enforce", MetaDescriptionLevel = "enforce", MetaHeadingLevel = "none" });

        var (published, messages) = Publish("Enforced Meta", new Dictionary<string, object?>());

        Assert.False(published);
        // Both empty fields are reported together in one error message, not one message each.
        var error = Assert.Single(messages);
        Assert.Equal(EventMessageType.Error, error.MessageType);
        Assert.Contains("the following required fields are empty — Meta Page Title, Meta Page Description.", error.Message);
        Assert.DoesNotContain("Meta Page Heading", error.Message);
    }

    [Fact]
    public void Meta_levels_warn_or_say_nothing_and_pages_without_seo_fields_are_not_checked()
    {
        // Only the title is at "warn". The description is blank but at "none", so it adds nothing,
        // and the single warning lists only the title.
        site.SaveSettings(new SeoSettings { MetaTitleLevel = "warn", MetaDescriptionLevel = "none", MetaHeadingLevel = "none", ImageAltLevel = "none" });

        var (published, messages) = Publish("Warned Meta", new Dictionary<string, object?> { ["metaPageDescription"] = "" });
        Assert.True(published);
        var warning = Assert.Single(messages);
        Assert.Equal(EventMessageType.Warning, warning.MessageType);
        Assert.Contains("missing SEO fields: Meta Page Title. Please populate the SEO and Metadata tab.", warning.Message);

        // With every meta level at "enforce", a page whose type lacks the SEO composition still
        // publishes, because it has no SEO fields to check.
        site.SaveSettings(new SeoSettings { MetaTitleLevel = "enforce", MetaDescriptionLevel = "enforce", MetaHeadingLevel = "enforce" });
        Assert.True(Publish("Plain Page", new Dictionary<string, object?>(), PlainType()).Published);
    }

    [Fact]
    public void Images_without_alt_text_block_publishing_under_enforce_wherever_they_are_picked()
    {
        site.SaveSettings(new SeoSettings { ImageAltLevel = "enforce" });
        // Three images cover the cases. The first has no alt text at all and is picked at the top
        // level. The second has empty alt text and sits in a Block List. The third has alt text
        // and sits in a Block Grid. The error should name only the first two, each labelled with
        // where it was picked.
        var missing = site.CreateImage("No Alt", null);
        var nested = site.CreateImage("Nested No Alt", "");
        var described = site.CreateImage("Described", "A description");
        // A plain File media item, picked on "Alt Fine", shows that non-image media is not checked
        // for alt text.
        var file = site.Get<IMediaService>().CreateMedia("Document", -1, Constants.Conventions.MediaTypes.File);
        site.Get<IMediaService>().Save(file);

        var (published, messages) = Publish("Alt Enforced", With(
            ("image", SiteFixture.PickerValue(missing)),
            ("blocks", site.BlockValue(Constants.PropertyEditors.Aliases.BlockList, new Dictionary<string, object> { ["picture"] = SiteFixture.PickerValue(nested) })),
            ("grid", site.BlockValue(Constants.PropertyEditors.Aliases.BlockGrid, new Dictionary<string, object> { ["picture"] = SiteFixture.PickerValue(described) }))));

        Assert.False(published);
        var error = Assert.Single(messages);
        Assert.Contains("the following images are missing alt text — No Alt (image), Nested No Alt (SEO Block → picture).", error.Message);

        // The same missing-alt image under "warn" publishes, with one warning instead of an error.
        site.SaveSettings(new SeoSettings { ImageAltLevel = "warn" });
        (published, messages) = Publish("Alt Warned", With(("image", SiteFixture.PickerValue(missing))));
        Assert.True(published);
        Assert.Equal(EventMessageType.Warning, Assert.Single(messages).MessageType);

        (published, messages) = Publish("Alt Fine", With(
            ("attachment", SiteFixture.PickerValue(file)),
            ("grid", site.BlockValue(Constants.PropertyEditors.Aliases.BlockGrid, new Dictionary<string, object> { ["picture"] = SiteFixture.PickerValue(described) }))));
        Assert.True(published);
        Assert.Empty(messages);
    }

    [Fact]
    public void Schema_errors_block_under_enforce_and_recommendations_only_warn()
    {
        // Image alt checks are set to "none" so that the schema messages are the only ones left.
        site.SaveSettings(new SeoSettings { SchemaValidationLevel = "enforce", ImageAltLevel = "none" });

        // A UsedVehicleListing without a VIN is an error under "enforce", and the whole message is
        // checked word for word.
        var (published, messages) = Publish("Schema Listing", With(("schemaConfig", "{\"pageType\":\"UsedVehicleListing\",\"offerPrice\":9000,\"condition\":\"Used\",\"odometerValue\":100}")));
        Assert.False(published);
        Assert.Equal("Publish blocked for 'Schema Listing': VIN is required for Used Vehicle Listing schema. Please populate the Schema tab.", Assert.Single(messages).Message);

        (published, messages) = Publish("Schema Landing", With(("schemaConfig", "{\"pageType\":\"ModelLandingPage\",\"authorName\":\"Ann\",\"carFuelType\":\"Petrol\"}")));
        Assert.True(published);
        Assert.Equal(EventMessageType.Warning, Assert.Single(messages).MessageType);

        // Under "warn", the same missing VIN that blocked publishing above is reported only as a
        // warning.
        site.SaveSettings(new SeoSettings { SchemaValidationLevel = "warn", ImageAltLevel = "none" });
        (published, messages) = Publish("Schema Warned", With(("schemaConfig", "{\"pageType\":\"UsedVehicleListing\"}")));
        Assert.True(published);
        Assert.Contains("has incomplete schema fields: VIN is required", Assert.Single(messages).Message);
    }

    [Fact]
    public void Saving_an_image_without_alt_text_is_cancelled_under_enforce_only()
    {
        var media = site.Get<IMediaService>();
        var image = site.CreateImage("Saved Without Alt", null);

        site.SaveSettings(new SeoSettings { ImageAltLevel = "enforce" });
        // The refusal comes back on Save itself; the message is read from the operation result's
        // event messages.
        var refused = media.Save(image);
        Assert.False(refused.Success);
        Assert.Contains("Cannot save without alt text: Saved Without Alt.", refused.Result!.EventMessages!.GetAll().Single().Message);

        image.SetValue("alt", "Now described");
        Assert.True(media.Save(image).Success);

        // Under "warn", clearing the alt text again does not stop the save.
        site.SaveSettings(new SeoSettings { ImageAltLevel = "warn" });
        image.SetValue("alt", "");
        Assert.True(media.Save(image).Success);
    }

    [Fact]
    public void Internal_links_are_tracked_as_relations_and_counted_on_the_target()
    {
        site.SaveSettings(new SeoSettings { ImageAltLevel = "none" });
        var target = site.CreatePage("Link Target", site.PageType.Alias, parentId: site.Home.Id);
        var linking = site.CreatePage("Link Source", site.PageType.Alias, parentId: site.Home.Id, values: new Dictionary<string, object?>
        {
            ["bodyText"] = $"<p><a type=\"document\" href=\"/{{localLink:{target.Key}}}\">target</a></p>",
        });
        var relations = site.Get<IRelationService>();

        // Queries the relations again on every call, so each assertion sees the state after the
        // latest save or delete.
        IRelation[] Outbound() => relations.GetByParentId(linking.Id)!.Where(r => r.RelationType.Alias == "bellenorSeoInternalLink").ToArray();
        Assert.Equal(target.Id, Assert.Single(Outbound()).ChildId);
        Assert.Equal(1, CacheRows(target).Single().InboundLinkCount);

        linking.SetValue("bodyText", "<p>No links.</p>");
        // A plain save, with no publish, is enough to drop the relation and bring the target's
        // count back to 0.
        Contents.Save(linking);
        Assert.Empty(Outbound());
        Assert.Equal(0, CacheRows(target).Single().InboundLinkCount);

        var picking = site.CreatePage("Picker Source", site.PageType.Alias, parentId: site.Home.Id, values: new Dictionary<string, object?>
        {
            ["teaser"] = $"umb://document/{target.Key:N}",
        });
        Assert.Equal(1, CacheRows(target).Single().InboundLinkCount);

        // Deleting the linking page must remove its relations, its own cache row and its share of
        // the target's inbound count.
        Contents.Delete(picking);
        Assert.DoesNotContain(relations.GetByChildId(target.Id)!, r => r.RelationType.Alias == "bellenorSeoInternalLink");
        Assert.Empty(CacheRows(picking));
        Assert.Equal(0, CacheRows(target).Single().InboundLinkCount);
    }

    [Fact]
    public void The_page_cache_holds_each_page_seo_status_and_clears_the_url_on_unpublish()
    {
        site.SaveSettings(new SeoSettings { ImageAltLevel = "none" });
        var page = site.CreatePage("Cached Page", site.PageType.Alias, parentId: site.Home.Id, values: new Dictionary<string, object?>
        {
            ["metaPageTitle"] = "Title",
            ["metaPageDescription"] = " ",
            ["noFollow"] = true,
            ["canonicalUrl"] = "https://example.com/canonical",
            ["schemaConfig"] = "{\"pageType\":\"SalesEvent\"}",
        });

        var row = Assert.Single(CacheRows(page));
        // A filled title gives a null status. The whitespace-only description counts as "empty",
        // and so does the heading that was never set.
        Assert.Equal((null, "empty", "empty"), (row.MetaTitleStatus, row.MetaDescriptionStatus, row.MetaHeadingStatus));
        Assert.Equal((false, true), (row.NoIndex, row.NoFollow));
        Assert.Equal("https://example.com/canonical", row.CanonicalUrl);
        // A schema page type with none of its fields filled gives status "missing".
        Assert.Equal(("missing", "SalesEvent"), (row.SchemaStatus, row.SchemaPageType));
        Assert.True(row.IsPublished);
        Assert.Equal("/cached-page/", row.Url);

        Contents.Unpublish(page);
        row = Assert.Single(CacheRows(page));
        Assert.False(row.IsPublished);
        // Unpublishing keeps the row but marks it unpublished and blanks the URL.
        Assert.Equal("", row.Url);

        var plain = site.CreatePage("Uncomposed Page", PlainType(), parentId: site.Home.Id);
        // A type without the SEO fields reports "missing" rather than "empty", which tells an
        // absent field apart from a blank one.
        Assert.Equal("missing", Assert.Single(CacheRows(plain)).MetaTitleStatus);
    }

    [Fact]
    public void Rebuilds_recreate_the_page_cache_and_the_link_relations_from_the_content_tree()
    {
        site.SaveSettings(new SeoSettings { ImageAltLevel = "none" });
        var target = site.CreatePage("Rebuild Target", site.PageType.Alias, parentId: site.Home.Id);
        site.CreatePage("Rebuild Source", site.PageType.Alias, parentId: site.Home.Id, values: new Dictionary<string, object?> { ["teaser"] = $"umb://document/{target.Key:N}" });
        var relations = site.Get<IRelationService>();
        var relationType = relations.GetRelationTypeByAlias("bellenorSeoInternalLink")!;
        // Deleting every relation of the link type first means the backfill has to create them
        // again from the content itself.
        relations.DeleteRelationsOfType(relationType);

        var (synced, created, _) = site.Scoped<BellenorSEOLinkService, (int, int, int)>(s => s.BackfillAll());
        var (contentCount, cacheRows) = site.Scoped<SeoPageCacheService, (int, int)>(s => s.RebuildAll());

        // Both rebuilds walk all content, including pages left by earlier tests, so their counts
        // are compared with the live total. The one teaser link guarantees that at least one
        // relation is created.
        Assert.Equal(Contents.Count(), synced);
        Assert.True(created >= 1);
        Assert.Equal(Contents.Count(), contentCount);
        Assert.Equal(cacheRows, site.Scoped<SeoPageCacheService, int>(s => s.Count()));
        Assert.Equal(1, CacheRows(target).Single().InboundLinkCount);
    }
}
