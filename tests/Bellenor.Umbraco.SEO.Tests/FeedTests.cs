/*
 * End-to-end HTTP tests of robots.txt, sitemap.xml, its chunks, llms.txt and per-page Markdown,
 * plus the public page cache those outputs read from. The sitemap catches up on its own after
 * publish, unpublish, delete and access changes, so those tests poll with WaitForSitemap. Settings
 * changes also drop the cached Markdown-export flag, so the .md routes see the new setting on the
 * next request. Tests that change the stored sitemap or robots settings restore them in finally,
 * because the site is shared by the collection.
 */
using System.Net;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Umbraco.Cms.Core;
using Umbraco.Cms.Core.Models;
using Umbraco.Cms.Core.Notifications;
using Umbraco.Cms.Core.Services;
using Umbraco.Cms.Infrastructure.Scoping;
using Bellenor.Umbraco.SEO.Models;
using Bellenor.Umbraco.SEO.Notifications;
using Bellenor.Umbraco.SEO.Routing;
using Bellenor.Umbraco.SEO.Services;

namespace Bellenor.Umbraco.SEO.Tests;

/// <summary>
/// robots.txt, sitemap.xml, llms.txt and pages as Markdown, and the public cache behind them.
/// </summary>
[Collection(nameof(SiteCollection))]
public class FeedTests(SiteFixture site)
{
    private readonly HttpClient _client = site.Client();

    private IContent Home => site.Home;

    private IContent Page(string name, IDictionary<string, object?>? values = null)
        => site.CreatePage(name, site.PageType.Alias, values, Home.Id);

    /// <summary>
    /// Removing the cached flag makes the Markdown route constraint read the saved setting on the
    /// next request, instead of answering from a cached earlier one.
    /// </summary>
    private void Settings(SeoSettings settings)
    {
        site.SaveSettings(settings);
        site.Get<IMemoryCache>().Remove(MarkdownExportEnabledConstraint.CacheKey);
    }

    /// <summary>
    /// Keeps fetching /sitemap.xml until the condition holds, because the sitemap is updated after
    /// the content change.
    /// </summary>
    private Task WaitForSitemap(Func<string, bool> condition)
        => SiteFixture.WaitUntil(async () => condition(await _client.GetStringAsync("/sitemap.xml")));

    [Fact]
    public async Task Publishing_puts_pages_in_the_sitemap_and_unpublishing_or_deleting_takes_them_out()
    {
        var kept = Page("Sitemap Kept");
        var unpublished = Page("Sitemap Unpublished");
        var deleted = Page("Sitemap Deleted");

        // The public cache row is asserted at once, while the sitemap is awaited. "Sitemap
        // Deleted" is created last, so once it shows up, the earlier pages are in too.
        Assert.Contains(site.Scoped<PublicSeoCacheService, IReadOnlyList<Infrastructure.PublicSeoPageCacheDto>>(s => s.GetAll()), r => r.ContentKey == kept.Key.ToString());
        await WaitForSitemap(xml => xml.Contains("/sitemap-deleted/"));
        string xml = await _client.GetStringAsync("/sitemap.xml");
        // The lastmod is today's date in local time, written as yyyy-MM-dd on the next line with
        // four spaces of indent. Line endings are normalised before the comparison.
        Assert.Contains($"<loc>http://localhost/sitemap-kept/</loc>\n    <lastmod>{DateTime.Now:yyyy-MM-dd}</lastmod>", xml.Replace("\r\n", "\n"));
        // Splitting on the loc and skipping the first piece leaves exactly one piece, so the page
        // is listed once.
        Assert.Single(xml.Split("<loc>http://localhost/sitemap-kept/</loc>").Skip(1));

        site.Get<IContentService>().Unpublish(unpublished);
        site.Get<IContentService>().Delete(deleted);

        await WaitForSitemap(xml => !xml.Contains("/sitemap-deleted/") && !xml.Contains("/sitemap-unpublished/"));
        Assert.Contains("/sitemap-kept/", await _client.GetStringAsync("/sitemap.xml"));
    }

    [Fact]
    public async Task Sitemap_leaves_out_noindex_non_canonical_and_protected_pages()
    {
        Page("Excluded Noindex", new Dictionary<string, object?> { ["noIndex"] = true });
        // A canonical URL that points to another host keeps the page out of the sitemap. One that
        // equals the page's own URL keeps it in.
        Page("Excluded Canonical", new Dictionary<string, object?> { ["canonicalUrl"] = "https://elsewhere.example/page" });
        Page("Included Canonical", new Dictionary<string, object?> { ["canonicalUrl"] = "http://localhost/included-canonical/" });
        var protectedPage = Page("Excluded Protected");
        var login = Page("Login");

        var entry = new PublicAccessEntry(protectedPage, login, login,
            [new PublicAccessRule { RuleType = Constants.Conventions.PublicAccess.MemberRoleRuleType, RuleValue = "Members" }]);
        site.Get<IPublicAccessService>().Save(entry);

        // Waiting for the later-created login page shows that the sitemap has caught up past the
        // protection change.
        await WaitForSitemap(xml => xml.Contains("/login/") && !xml.Contains("/excluded-protected/"));
        string xml = await _client.GetStringAsync("/sitemap.xml");
        Assert.DoesNotContain("/excluded-noindex/", xml);
        Assert.DoesNotContain("excluded-canonical", xml);
        Assert.Contains("/included-canonical/", xml);

        site.Get<IPublicAccessService>().Delete(site.Get<IPublicAccessService>().GetEntryForContent(protectedPage)!);
        await WaitForSitemap(xml => xml.Contains("/excluded-protected/"));
    }

    [Fact]
    public async Task Sitemap_serves_chunks_an_index_past_one_chunk_and_404_before_any_is_generated()
    {
        Page("Chunked");
        // Generates the sitemap directly. With one page set, it fits in a single chunk, so
        // /sitemap-2.xml is 404.
        var result = site.Scoped<SitemapService, SitemapResult>(s => s.Generate());
        var keyValues = site.Get<IKeyValueService>();
        try
        {
            Assert.Equal(result.Xml, await _client.GetStringAsync("/sitemap-1.xml"));
            Assert.Equal(HttpStatusCode.NotFound, (await _client.GetAsync("/sitemap-2.xml")).StatusCode);

            // Stored chunk keys count from 0 while the URLs count from 1, so chunk key 1 is served
            // as /sitemap-2.xml.
            keyValues.SetValue("Bellenor.Umbraco.SEO.SitemapChunk.1", "<urlset>second</urlset>");
            // Sitemap metadata with ChunkCount 2 makes /sitemap.xml an index pointing to both
            // chunk URLs.
            keyValues.SetValue("Bellenor.Umbraco.SEO.SitemapMeta", JsonBlobCache.Serialize(new { result.GeneratedAt, result.PageCount, ChunkCount = 2 }, 1));
            string index = await _client.GetStringAsync("/sitemap.xml");
            Assert.Contains("<sitemapindex", index);
            Assert.Contains("<loc>http://localhost/sitemap-1.xml</loc>", index);
            Assert.Contains("<loc>http://localhost/sitemap-2.xml</loc>", index);
            Assert.Equal("<urlset>second</urlset>", await _client.GetStringAsync("/sitemap-2.xml"));

            // Empty metadata reads as nothing generated yet, and /sitemap.xml then returns 404.
            keyValues.SetValue("Bellenor.Umbraco.SEO.SitemapMeta", "");
            Assert.Equal(HttpStatusCode.NotFound, (await _client.GetAsync("/sitemap.xml")).StatusCode);
        }
        finally
        {
            // Regenerates the sitemap so that later tests do not read the chunk and metadata
            // written by hand above.
            site.Scoped<SitemapService, SitemapResult>(s => s.Generate());
        }
    }

    [Fact]
    public async Task Robots_txt_follows_its_settings()
    {
        Page("Robots Hidden", new Dictionary<string, object?> { ["noIndex"] = true });
        try
        {
            Settings(new SeoSettings { RobotsTxtDisallowAll = true, RobotsTxtDisallowNoIndexPages = true });
            // Disallowing everything gives the whole body as a single "Disallow: /" plus the
            // sitemap line. No per-page lines appear, even though the noindex setting is also on.
            Assert.Equal("User-agent: *\nDisallow: /\n\nSitemap: http://localhost/sitemap.xml\n", (await _client.GetStringAsync("/robots.txt")).Replace("\r\n", "\n"));

            Settings(new SeoSettings { RobotsTxtDisallowNoIndexPages = true });
            string robots = await _client.GetStringAsync("/robots.txt");
            Assert.Contains("Allow: /", robots);
            // Without disallow-all, the noindex page gets exactly one Disallow line of its own.
            Assert.Single(robots.Split("Disallow: /robots-hidden/").Skip(1));

            Settings(new SeoSettings { RobotsTxtEnabled = false });
            Assert.Equal(HttpStatusCode.NotFound, (await _client.GetAsync("/robots.txt")).StatusCode);
        }
        finally
        {
            Settings(new SeoSettings());
        }
    }

    [Fact]
    public async Task Llms_txt_lists_public_pages_by_schema_page_type_with_their_summaries()
    {
        // With default settings, llms.txt is 404.
        Settings(new SeoSettings());
        Assert.Equal(HttpStatusCode.NotFound, (await _client.GetAsync("/llms.txt")).StatusCode);

        // The description is 16 words of 9 letters, 159 characters in all. The first 150
        // characters are 15 words, each followed by a space; after TrimEnd they end in
        // "Described", and then the ellipsis is added.
        string longDescription = string.Join(" ", Enumerable.Repeat("Described", 16));
        Page("Llms Described", new Dictionary<string, object?> { ["metaPageDescription"] = longDescription });
        Page("Llms Article", new Dictionary<string, object?>
        {
            ["teaser"] = "Written about cars.",
            ["schemaConfig"] = "{\"pageType\":\"ExpertArticle\",\"authorName\":\"Ann\"}",
        });
        Page("Llms Hidden", new Dictionary<string, object?> { ["noIndex"] = true });
        Settings(new SeoSettings { LlmsTxtEnabled = true });
        // The cache is rebuilt after enabling llms.txt, so the new pages' summaries are in place
        // before the request.
        site.Scoped<PublicSeoCacheRebuilder, object?>(s => s.Rebuild());

        string llms = (await _client.GetStringAsync("/llms.txt")).Replace("\r\n", "\n");
        Assert.StartsWith("# Home\n", llms);
        // The schema page type names the section, the teaser serves as the summary, and links
        // point to .md URLs. The home page's link is index.md.
        string articles = llms.Split("\n## ").Single(section => section.StartsWith("ExpertArticle\n"));
        Assert.Contains("\n- [Llms Article](http://localhost/llms-article.md): Written about cars.\n", articles);
        Assert.Contains($"- [Llms Described](http://localhost/llms-described.md): {longDescription[..150].TrimEnd()}…\n", llms);
        Assert.Contains("- [Home](http://localhost/index.md): Welcome home.", llms);
        // The ExpertArticle section comes before "## Pages".
        Assert.True(llms.IndexOf("## ExpertArticle", StringComparison.Ordinal) < llms.IndexOf("## Pages", StringComparison.Ordinal));
        Assert.DoesNotContain("Llms Hidden", llms);
    }

    [Fact]
    public async Task Page_markdown_has_front_matter_then_text_rich_text_and_block_content()
    {
        Settings(new SeoSettings { LlmsTxtEnabled = true });
        Page("Markdown Page", new Dictionary<string, object?>
        {
            ["bodyText"] = "{\"markup\":\"<h2>Intro</h2><p>Some <strong>bold</strong> and <a href=\\\"/x\\\">a link</a>.</p><ul><li>One</li><li>Two</li></ul>\",\"blocks\":null}",
            ["teaser"] = "Plain teaser",
            ["blocks"] = site.BlockValue(Constants.PropertyEditors.Aliases.BlockList, new Dictionary<string, object> { ["text"] = "Text in a list block" }),
            ["grid"] = site.BlockValue(Constants.PropertyEditors.Aliases.BlockGrid, new Dictionary<string, object> { ["text"] = "Text in a grid block" }),
            ["schemaConfig"] = "{\"pageType\":\"NewsArticle\"}",
            ["metaPageTitle"] = "Not exported",
        });

        string markdown = (await _client.GetStringAsync("/markdown-page.md")).Replace("\r\n", "\n");

        // The front matter gives title, URL, UTC lastModified to whole seconds and the schema page
        // type, in that order.
        Assert.Matches(@"^---\ntitle: Markdown Page\nurl: http://localhost/markdown-page/\nlastModified: \d{4}-\d\d-\d\dT\d\d:\d\d:\d\dZ\nschemaPageType: NewsArticle\n---\n", markdown);
        Assert.Contains("## Intro\n\nSome **bold** and [a link](/x).\n\n- One\n- Two", markdown);
        Assert.Contains("Plain teaser", markdown);
        Assert.Contains("Text in a list block", markdown);
        Assert.Contains("Text in a grid block", markdown);
        // Meta fields are not part of the exported text.
        Assert.DoesNotContain("Not exported", markdown);
        Assert.Contains("Welcome home.", await _client.GetStringAsync("/index.md"));
    }

    [Fact]
    public async Task Page_markdown_is_404_for_unknown_noindex_and_protected_pages_and_while_off()
    {
        Page("Markdown Hidden", new Dictionary<string, object?> { ["noIndex"] = true });
        var protectedPage = Page("Markdown Protected");
        site.Get<IPublicAccessService>().Save(new PublicAccessEntry(protectedPage, Home, Home,
            [new PublicAccessRule { RuleType = Constants.Conventions.PublicAccess.MemberUsernameRuleType, RuleValue = "someone" }]));
        Page("Markdown Shown");

        Settings(new SeoSettings { LlmsTxtEnabled = true });
        Assert.Equal(HttpStatusCode.OK, (await _client.GetAsync("/markdown-shown.md")).StatusCode);
        // An unknown page, a noindex page and a page protected by a member rule all return 404
        // while export is on.
        foreach (string path in new[] { "/no-such-page.md", "/markdown-hidden.md", "/markdown-protected.md" })
        {
            Assert.Equal(HttpStatusCode.NotFound, (await _client.GetAsync(path)).StatusCode);
        }

        Settings(new SeoSettings());
        // Switching the setting off makes even the exportable page 404.
        Assert.Equal(HttpStatusCode.NotFound, (await _client.GetAsync("/markdown-shown.md")).StatusCode);
    }

    [Fact]
    public async Task Backfill_fills_the_cache_for_content_published_before_it_once_and_rebuild_does_it_on_demand()
    {
        var keyValues = site.Get<IKeyValueService>();
        // The completion key must still be unset here, so that the first backfill run below really
        // does the work.
        Assert.Null(keyValues.GetValue(PublicSeoCacheBackfillHandler.BackfillCompleteKey));
        var page = Page("Backfilled");
        // Emptying the public cache after creating the page stands for content that was published
        // before the cache existed.
        ClearPublicCache();

        await RunBackfill();
        // The handler's work finishes after HandleAsync returns, so the test polls for the
        // completion key.
        await SiteFixture.WaitUntil(() => Task.FromResult(keyValues.GetValue(PublicSeoCacheBackfillHandler.BackfillCompleteKey) != null));
        Assert.Contains(site.Scoped<PublicSeoCacheService, IReadOnlyList<Infrastructure.PublicSeoPageCacheDto>>(s => s.GetAll()), r => r.ContentKey == page.Key.ToString());
        Assert.Contains("/backfilled/", await _client.GetStringAsync("/sitemap.xml"));

        ClearPublicCache();
        await RunBackfill();
        // Once the key is set, a second run does nothing. After a second's wait, the cleared cache
        // is still empty.
        await Task.Delay(1000);
        Assert.Equal(0, site.Scoped<PublicSeoCacheService, int>(s => s.Count()));

        var rebuilt = site.Scoped<PublicSeoCacheRebuilder, PublicSeoCacheRebuilder.RebuildResult?>(s => s.Rebuild())!;
        // The rebuild runs on demand even though the key is set. It processes at least Home and
        // the backfilled page, and it returns the regenerated sitemap.
        Assert.True(rebuilt.Processed >= 2);
        Assert.True(rebuilt.Written >= rebuilt.Processed);
        Assert.Contains("/backfilled/", rebuilt.Sitemap.Xml);
    }

    private void ClearPublicCache()
    {
        // Deletes every row straight from the table inside a scope. Complete commits the delete.
        using var scope = site.Get<IScopeProvider>().CreateScope();
        scope.Database.Execute("DELETE FROM bellenorSeoPublicPageCache");
        scope.Complete();
    }

    /// <summary>
    /// Builds the handler from the site's services and calls it with a startup notification, as
    /// though the application had just started.
    /// </summary>
    private Task RunBackfill()
        => ActivatorUtilities.CreateInstance<PublicSeoCacheBackfillHandler>(site.Services)
            .HandleAsync(new UmbracoApplicationStartedNotification(false), CancellationToken.None);
}
