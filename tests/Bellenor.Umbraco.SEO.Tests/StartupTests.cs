/*
 * Checks what the package has set up once the shared site has started: its database tables, the
 * default robots.txt, a relation type, the back-office API document, the SEO composition and its
 * data types, alt text on image media types, section access and the manager group. It also drives
 * the setup handler's heal step and the composing of newly created document types. Most tests only
 * read state that start-up created. The heal and new-type tests add their own document types to
 * the shared database, and the policy test saves a user.
 */
using System.Reflection;
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.DependencyInjection;
using NPoco;
using Umbraco.Cms.Core;
using Umbraco.Cms.Core.Actions;
using Umbraco.Cms.Core.Models;
using Umbraco.Cms.Core.Models.Membership;
using Umbraco.Cms.Core.Security;
using Umbraco.Cms.Core.Services;
using Umbraco.Cms.Core.Strings;
using Umbraco.Cms.Core.Configuration.Models;
using Microsoft.Extensions.Options;
using Umbraco.Cms.Infrastructure.Scoping;
using Bellenor.Umbraco.SEO.Authorization;
using Bellenor.Umbraco.SEO.Infrastructure;
using Bellenor.Umbraco.SEO.Notifications;
using Bellenor.Umbraco.SEO.Services;

namespace Bellenor.Umbraco.SEO.Tests;

/// <summary>
/// What the package sets up when the site starts, and the back-office plumbing.
/// </summary>
[Collection(nameof(SiteCollection))]
public class StartupTests(SiteFixture site)
{
    [Fact]
    public void Migrations_create_the_tables_with_every_column()
    {
        using var scope = site.Get<IScopeProvider>().CreateScope();
        foreach (Type dto in new[] { typeof(SeoPageCacheDto), typeof(RedirectDto), typeof(PublicSeoPageCacheDto) })
        {
            // The table name is read from each DTO's NPoco TableName attribute.
            string table = dto.GetCustomAttribute<TableNameAttribute>()!.Value;
            // Collects the column name of every mapped property. Properties without a Column
            // attribute give null and are filtered out.
            var expected = dto.GetProperties().Select(p => p.GetCustomAttribute<ColumnAttribute>()?.Name).OfType<string>();

            var columns = scope.Database.Fetch<string>($"SELECT name FROM pragma_table_info('{table}')");

            // Extra columns in the table are allowed, and only a mapped column missing from it
            // fails.
            Assert.Empty(expected.Except(columns));
        }
    }

    [Fact]
    public async Task Robots_txt_allows_all_and_names_the_sitemap_by_default()
    {
        // Default settings are saved first, so settings left by another test do not change the
        // output.
        site.SaveSettings(new Models.SeoSettings());
        string body = await site.Client().GetStringAsync("/robots.txt");

        Assert.Equal("User-agent: *\nAllow: /\n\nSitemap: http://localhost/sitemap.xml\n", body.Replace("\r\n", "\n"));
    }

    [Fact]
    public void Internal_link_relation_type_has_its_fixed_key()
    {
        var relationType = site.Get<IRelationService>().GetRelationTypeByAlias("bellenorSeoInternalLink");

        Assert.NotNull(relationType);
        // The relation type must carry the handler's constant key, not just the alias.
        Assert.Equal(BellenorSEOSetupHandler.LinkRelationTypeKey, relationType.Key);
    }

    [Fact]
    public async Task Back_office_api_document_is_served_with_its_title()
    {
        string json = await site.Client().GetStringAsync("/umbraco/openapi/visarcseo.json");

        // Checks the title text inside the served JSON rather than parsing the document.
        Assert.Contains("\"title\": \"Bellenor SEOBackoffice API\"", json);
    }

    [Fact]
    public async Task Setup_creates_the_seo_composition_on_its_data_types()
    {
        var composition = site.Get<IContentTypeService>().Get("seoAndMetadata")!;
        var dataTypes = site.Get<IDataTypeService>();

        // The composition is an element type, split into the two tabs in this order.
        Assert.True(composition.IsElement);
        Assert.Equal(["SEO and Metadata", "Schema"], composition.PropertyGroups.Select(g => g.Name));
        Assert.All(composition.PropertyGroups, g => Assert.Equal(PropertyGroupType.Tab, g.Type));
        // The Schema tab holds exactly one property, schemaConfig.
        Assert.Equal("schemaConfig", Assert.Single(composition.PropertyGroups["schema"]!.PropertyTypes!).Alias);
        // The SEO tab's properties must appear in this exact order.
        Assert.Equal(
            ["metaPageTitle", "metaPageDescription", "metaPageHeading", "noIndex", "noFollow", "canonicalUrl", "ogTitle", "ogDescription", "ogImage", "twitterTitle", "twitterDescription", "twitterImage"],
            composition.PropertyGroups["seoAndMetadata"]!.PropertyTypes!.Select(p => p.Alias));

        (string Alias, Guid DataType, string Editor, int? MaxChars)[] expected =
        [
            ("metaPageTitle", SeoDataTypeService.MetaTitleDataTypeKey, "Umbraco.TextBox", 60),
            ("metaPageDescription", SeoDataTypeService.MetaDescriptionDataTypeKey, "Umbraco.TextArea", 160),
            ("ogTitle", SeoDataTypeService.OgTitleDataTypeKey, "Umbraco.TextBox", 60),
            ("ogDescription", SeoDataTypeService.OgDescriptionDataTypeKey, "Umbraco.TextArea", 200),
            ("canonicalUrl", SeoDataTypeService.CanonicalUrlDataTypeKey, "Umbraco.TextBox", null),
            ("schemaConfig", SeoDataTypeService.SchemaConfigDataTypeKey, "Umbraco.TextArea", null),
            ("noIndex", Constants.DataTypes.Guids.CheckboxGuid, "Umbraco.TrueFalse", null),
            ("ogImage", Constants.DataTypes.Guids.MediaPicker3SingleImageGuid, "Umbraco.MediaPicker3", null),
        ];
        // For each listed alias, the composition's property must use the data type found by key,
        // with the expected editor. A null maxChars skips the length check.
        foreach (var (alias, key, editor, maxChars) in expected)
        {
            var dataType = (await dataTypes.GetAsync(key))!;
            Assert.Equal(dataType.Id, composition.PropertyTypes.Single(p => p.Alias == alias).DataTypeId);
            Assert.Equal(editor, dataType.EditorAlias);
            if (maxChars.HasValue)
            {
                // Configuration values come back as objects, so Convert.ToInt32 accepts whichever
                // numeric type was stored.
                Assert.Equal(maxChars.Value, Convert.ToInt32(dataType.ConfigurationData["maxChars"]));
            }
        }
    }

    [Fact]
    public void Setup_adds_alt_text_to_both_image_media_types()
    {
        var mediaTypes = site.Get<IMediaTypeService>();

        Assert.True(mediaTypes.Get("Image")!.PropertyTypeExists("alt"));
        Assert.True(mediaTypes.Get("umbracoMediaVectorGraphics")!.PropertyTypeExists("alt"));
    }

    [Fact]
    public async Task New_document_type_gets_the_composition_but_a_new_element_type_does_not()
    {
        // Saved through the fixture, so it goes through the same creation path as any new document
        // type.
        var page = site.CreateDocumentType("startupPage");
        // An element type is built directly, so it goes through creation with IsElement set.
        var element = new ContentType(site.Get<IShortStringHelper>(), -1) { Alias = "startupElement", Name = "Startup Element", IsElement = true };
        await site.Get<IContentTypeService>().CreateAsync(element, Constants.Security.SuperUserKey);

        Assert.Contains(page.ContentTypeComposition, c => c.Alias == "seoAndMetadata");
        Assert.Contains(page.CompositionPropertyTypes, p => p.Alias == "metaPageTitle");
        // Re-reads the element type, so the assertion sees what was persisted.
        Assert.DoesNotContain(site.Get<IContentTypeService>().Get("startupElement")!.ContentTypeComposition, c => c.Alias == "seoAndMetadata");
    }

    [Fact]
    public async Task Heal_composes_clean_document_types_and_reports_colliding_ones_unchanged()
    {
        var contentTypes = site.Get<IContentTypeService>();
        var textstring = (await site.Get<IDataTypeService>().GetAsync(Constants.DataTypes.Guids.TextstringGuid))!;
        var clean = site.CreateDocumentType("healClean");
        var colliding = site.CreateDocumentType("healColliding");
        // Both types get the composition on creation and then have it removed, leaving them
        // without it as heal input.
        foreach (var contentType in new[] { clean, colliding })
        {
            contentType.RemoveContentType("seoAndMetadata");
        }

        // The colliding type's own metaPageTitle clashes with the composition's property of the
        // same alias.
        colliding.AddPropertyType(new PropertyType(site.Get<IShortStringHelper>(), textstring, "metaPageTitle") { Name = "Own title" }, "content", "Content");
        await contentTypes.UpdateAsync(clean, Constants.Security.SuperUserKey);
        await contentTypes.UpdateAsync(colliding, Constants.Security.SuperUserKey);

        using var scope = site.Services.CreateScope();
        // HealAsync throws to report the collision, yet it has still composed the clean type, as
        // the last assertions show.
        var error = await Assert.ThrowsAsync<SeoCompositionCollisionException>(
            () => scope.ServiceProvider.GetRequiredService<BellenorSEOSetupHandler>().HealAsync());

        var collision = Assert.Single(error.Collisions);
        Assert.Equal("healColliding", collision.ContentTypeAlias);
        // Only the clashing alias is reported, not every property of the composition.
        Assert.Equal(["metaPageTitle"], collision.ConflictingAliases);
        Assert.Contains("re-run Heal", error.Message);
        Assert.Contains(contentTypes.Get("healClean")!.ContentTypeComposition, c => c.Alias == "seoAndMetadata");
        // The colliding type is left without the composition rather than partly merged.
        Assert.DoesNotContain(contentTypes.Get("healColliding")!.ContentTypeComposition, c => c.Alias == "seoAndMetadata");
    }

    [Fact]
    public async Task Section_is_granted_to_admins_and_the_seo_manager_group_is_created()
    {
        var userGroups = site.Get<IUserGroupService>();

        Assert.Contains("BellenorSEO.Section", (await userGroups.GetAsync(Constants.Security.AdminGroupAlias))!.AllowedSections);
        var manager = (await userGroups.GetAsync("bellenorSeoManager"))!;
        Assert.Contains("BellenorSEO.Section", manager.AllowedSections);
        // The manager group holds the package's permission letter as well as the section.
        Assert.Contains(BellenorSeoManageAction.ActionLetter, manager.Permissions);
    }

    [Fact]
    public async Task Section_policy_admits_users_with_the_section_only()
    {
        // The package's action has to be in the registered action collection.
        Assert.Contains(site.Get<ActionCollection>(), a => a is BellenorSeoManageAction);

        var writer = new User(site.Get<IOptions<GlobalSettings>>().Value,
            "Writer", "writer@example.com", "writer@example.com", "not-a-hash");
        // The writer group does not hold the SEO section, so this user should be refused.
        writer.AddGroup((await site.Get<IUserGroupService>().GetAsync("writer"))!.ToReadOnlyGroup());
        site.Get<IUserService>().Save(writer);

        Assert.True(await IsAuthorized("admin@example.com"));
        Assert.False(await IsAuthorized("writer@example.com"));
    }

    private async Task<bool> IsAuthorized(string email)
    {
        // Builds the back-office principal for the user and evaluates the named policy directly.
        // The HttpContext is set on the accessor first, so handlers that read the current request
        // see this user and scope.
        using var scope = site.Services.CreateScope();
        var userManager = scope.ServiceProvider.GetRequiredService<IBackOfficeUserManager>();
        var user = (await userManager.FindByEmailAsync(email))!;
        var principal = await scope.ServiceProvider.GetRequiredService<IUserClaimsPrincipalFactory<BackOfficeIdentityUser>>().CreateAsync(user);
        scope.ServiceProvider.GetRequiredService<IHttpContextAccessor>().HttpContext =
            new DefaultHttpContext { RequestServices = scope.ServiceProvider, User = principal };

        var result = await scope.ServiceProvider.GetRequiredService<IAuthorizationService>().AuthorizeAsync(principal, "BellenorSEOSectionAccess");
        return result.Succeeded;
    }
}
