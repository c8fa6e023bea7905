using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Umbraco.Cms.Core;
using Umbraco.Cms.Core.Models;
using Umbraco.Cms.Core.PropertyEditors;
using Umbraco.Cms.Core.Serialization;
using Umbraco.Cms.Core.Services;
using Umbraco.Cms.Core.Strings;
using Bellenor.Umbraco.SEO.Models;
using Bellenor.Umbraco.SEO.Services;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Bellenor.Umbraco.SEO.Tests;

/// <summary>
/// The example site, booted in-process on a fresh temporary SQLite database.
/// </summary>
public class SiteFixture : WebApplicationFactory<Program>
{
    /// <summary>
    /// A fresh file per fixture, so no run reuses another's database.
    /// </summary>
    private readonly string _databasePath = Path.Combine(Path.GetTempPath(), $"bellenor-seo-{Guid.NewGuid():N}.sqlite.db");

    public SiteFixture()
    {
        // The site fetches the schema.org vocabulary through the stand-in, not from a cache an earlier run left.
        string vocabularyCache = Path.Combine(ExampleRoot, "App_Data", "Bellenor.Umbraco.SEO");
        if (Directory.Exists(vocabularyCache))
        {
            Directory.Delete(vocabularyCache, true);
        }

        // Reading Services builds and starts the host, and with it the start-up work the next line
        // waits for.
        _ = Services;

        // The start-up backfill runs in the background and ends by writing the sitemap; let it finish first.
        WaitUntil(() => Task.FromResult(Scoped<SitemapService, int>(s => s.GetChunkCount()) > 0)).GetAwaiter().GetResult();
        // Home is created only after the backfill has finished.
        Home = CreatePage("Home", PageType.Alias, new Dictionary<string, object?> { ["bodyText"] = "<p>Welcome home.</p>" });
    }

    /// <summary>
    /// The site's first root, served at <c>/</c>; pages whose URLs matter go under it. Umbraco caches some of
    /// its services in static fields on first use, so every test class shares this one booted site.
    /// </summary>
    public IContent Home { get; }

    /// <summary>
    /// Five levels up from the build output directory to the repository root, then into example.
    /// </summary>
    private static string ExampleRoot { get; } = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "example"));

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseEnvironment("Development");
        // Dispose clears the SQLite connection pools before it deletes the files.
        builder.UseSetting("ConnectionStrings:umbracoDbDSN", $"Data Source={_databasePath};Cache=Shared;Foreign Keys=True;Pooling=True");
        builder.UseSetting("Umbraco:CMS:WebRouting:UmbracoApplicationUrl", "http://localhost/");
    }

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    /// <summary>Runs <paramref name="action"/> with a scoped service, as a request would get it.</summary>
    public TResult Scoped<T, TResult>(Func<T, TResult> action) where T : notnull
    {
        using IServiceScope scope = Services.CreateScope();
        return action(scope.ServiceProvider.GetRequiredService<T>());
    }

    /// <summary>
    /// Redirects are not followed, so tests see 301 and 302 answers and their Location.
    /// </summary>
    public HttpClient Client() => CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });

    public void SaveSettings(SeoSettings settings) => SeoSettingsReader.SaveSettings(Get<IKeyValueService>(), settings);

    /// <summary>
    /// Creates a document type allowed at root, with the given extra properties on Umbraco's built-in data types.
    /// It is saved like any new document type, so it gets the SEO composition.
    /// </summary>
    public IContentType CreateDocumentType(string alias, bool variant = false, params (string Alias, Guid DataTypeKey)[] properties)
    {
        var dataTypeService = Get<IDataTypeService>();
        var contentType = new ContentType(Get<IShortStringHelper>(), -1)
        {
            Alias = alias,
            Name = alias,
            AllowedAsRoot = true,
            Variations = variant ? ContentVariation.Culture : ContentVariation.Nothing,
        };
        foreach (var (propertyAlias, dataTypeKey) in properties)
        {
            var dataType = dataTypeService.GetAsync(dataTypeKey).GetAwaiter().GetResult()!;
            contentType.AddPropertyType(
                new PropertyType(Get<IShortStringHelper>(), dataType, propertyAlias) { Name = propertyAlias, Variations = contentType.Variations },
                "content", "Content");
        }

        var result = Get<IContentTypeService>().CreateAsync(contentType, Constants.Security.SuperUserKey).GetAwaiter().GetResult();
        // On failure the message shows the operation status.
        Assert.True(result.Success, result.Result.ToString());
        // The type is read back from the service, so callers get the stored version with what was
        // added on save.
        return Get<IContentTypeService>().Get(alias)!;
    }

    /// <summary>
    /// The page type most tests use, created once per site: <c>seoPage</c> with rich text, a text area, an image
    /// picker, a media picker, and a block list and a block grid of the element type <c>seoBlock</c> (a text box and an image picker).
    /// </summary>
    public IContentType PageType => _pageType ??= CreatePageType();

    private IContentType? _pageType;

    private IContentType CreatePageType()
    {
        var block = new ContentType(Get<IShortStringHelper>(), -1) { Alias = "seoBlock", Name = "SEO Block", IsElement = true };
        foreach (var (alias, key) in new[] { ("text", Constants.DataTypes.Guids.TextstringGuid), ("picture", Constants.DataTypes.Guids.MediaPicker3SingleImageGuid) })
        {
            var dataType = Get<IDataTypeService>().GetAsync(key).GetAwaiter().GetResult()!;
            block.AddPropertyType(new PropertyType(Get<IShortStringHelper>(), dataType, alias) { Name = alias }, "content", "Content");
        }

        // The element type must exist before the block editors below refer to its key.
        Get<IContentTypeService>().CreateAsync(block, Constants.Security.SuperUserKey).GetAwaiter().GetResult();

        Guid BlockEditor(string editorAlias)
        {
            var editor = Get<PropertyEditorCollection>()[editorAlias]!;
            var dataType = new DataType(editor, Get<IConfigurationEditorJsonSerializer>())
            {
                Name = editorAlias,
                ConfigurationData = new Dictionary<string, object>
                {
                    ["blocks"] = new[] { new Dictionary<string, object> { ["contentElementTypeKey"] = block.Key, ["allowAtRoot"] = true } },
                },
            };
            Assert.True(Get<IDataTypeService>().CreateAsync(dataType, Constants.Security.SuperUserKey).GetAwaiter().GetResult().Success);
            return dataType.Key;
        }

        return CreateDocumentType("seoPage", false,
            ("bodyText", Constants.DataTypes.Guids.RichtextEditorGuid),
            ("teaser", Constants.DataTypes.Guids.TextareaGuid),
            ("image", Constants.DataTypes.Guids.MediaPicker3SingleImageGuid),
            ("attachment", Constants.DataTypes.Guids.MediaPicker3Guid),
            ("blocks", BlockEditor(Constants.PropertyEditors.Aliases.BlockList)),
            ("grid", BlockEditor(Constants.PropertyEditors.Aliases.BlockGrid)));
    }

    /// <summary>A block editor value holding one <c>seoBlock</c> item with the given values.</summary>
    public string BlockValue(string editorAlias, IDictionary<string, object> values) => BlockValue(editorAlias, (Guid.NewGuid(), values));

    /// <summary>A block editor value holding a <c>seoBlock</c> item per entry.</summary>
    public string BlockValue(string editorAlias, params (Guid Key, IDictionary<string, object> Values)[] items)
    {
        // Makes sure seoBlock exists even when no test has used PageType yet.
        _ = PageType;
        Guid blockType = Get<IContentTypeService>().Get("seoBlock")!.Key;
        // Each item shows up in layout, contentData and expose, linked by its key; values are
        // alias/value pairs.
        return System.Text.Json.JsonSerializer.Serialize(new Dictionary<string, object>
        {
            ["layout"] = new Dictionary<string, object> { [editorAlias] = items.Select(i => new { contentKey = i.Key }) },
            ["contentData"] = items.Select(i => new Dictionary<string, object?>
            {
                ["contentTypeKey"] = blockType,
                ["key"] = i.Key,
                ["values"] = i.Values.Select(v => new Dictionary<string, object?> { ["alias"] = v.Key, ["value"] = v.Value }).ToArray(),
            }),
            ["settingsData"] = Array.Empty<object>(),
            ["expose"] = items.Select(i => new { contentKey = i.Key }),
        });
    }

    /// <summary>A media picker value picking <paramref name="media"/>.</summary>
    public static string PickerValue(IMedia media) => $"[{{\"key\":\"{Guid.NewGuid()}\",\"mediaKey\":\"{media.Key}\"}}]";

    /// <summary>Creates an image media item, with alt text when given.</summary>
    public IMedia CreateImage(string name, string? alt)
    {
        var media = Get<IMediaService>().CreateMedia(name, -1, Constants.Conventions.MediaTypes.Image);
        // The lowercased name gives the file path, e.g. "Car" becomes /media/car.jpg.
        media.SetValue(Constants.Conventions.Media.File, $"{{\"src\":\"/media/{name.ToLowerInvariant()}.jpg\"}}");
        media.SetValue("alt", alt);
        Get<IMediaService>().Save(media);
        return media;
    }

    /// <summary>Creates, saves and (unless told not to) publishes a page.</summary>
    public IContent CreatePage(string name, string documentTypeAlias, IDictionary<string, object?>? values = null, int parentId = -1, bool publish = true)
    {
        var contentService = Get<IContentService>();
        var content = contentService.Create(name, parentId, documentTypeAlias);
        // With no values given, the page keeps its defaults.
        foreach (var (alias, value) in values ?? new Dictionary<string, object?>())
        {
            content.SetValue(alias, value);
        }

        contentService.Save(content);
        if (publish)
        {
            Assert.True(contentService.Publish(content, ["*"]).Success);
        }

        // Read back, so the caller sees the state after save and publish.
        return contentService.GetById(content.Key)!;
    }

    /// <summary>Polls until <paramref name="condition"/> holds, for at most <paramref name="seconds"/>.</summary>
    public static async Task WaitUntil(Func<Task<bool>> condition, int seconds = 30)
    {
        // The deadline is only checked after a failed check, and polling runs every 250 ms.
        DateTime end = DateTime.UtcNow.AddSeconds(seconds);
        while (!await condition())
        {
            Assert.True(DateTime.UtcNow < end, "Condition not met in time.");
            await Task.Delay(250);
        }
    }

    protected override void Dispose(bool disposing)
    {
        // The host is stopped first; clearing the pools releases pooled connections so the files
        // can be deleted.
        base.Dispose(disposing);
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        // The wildcard also removes SQLite side files that share the database file's name.
        foreach (string file in Directory.GetFiles(Path.GetTempPath(), Path.GetFileName(_databasePath) + "*"))
        {
            System.IO.File.Delete(file);
        }
    }
}

/// <summary>
/// Every class in this collection shares one booted SiteFixture.
/// </summary>
[CollectionDefinition(nameof(SiteCollection))]
public class SiteCollection : ICollectionFixture<SiteFixture>
{
}
