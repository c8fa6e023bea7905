/*
 * Tests redirect rules both through IRedirectService directly and through HTTP requests to the
 * booted site. Rule builds a URL-to-URL rule that by default matches exactly, is permanent,
 * belongs to no site and drops the query string. Create saves the rule in a fresh DI scope as user
 * "editor". Request sends a GET with a client that does not follow redirects, so the status and
 * Location header can be read. Rules stay in the shared database between tests, so each test uses
 * its own paths to keep clear of other tests' rules.
 */
using System.Net;
using Umbraco.Cms.Core.Models.ContentEditing;
using Umbraco.Cms.Core.Services;
using Umbraco.Cms.Infrastructure.Scoping;
using Bellenor.Umbraco.SEO.Infrastructure;
using Bellenor.Umbraco.SEO.Models;
using Bellenor.Umbraco.SEO.Services;

namespace Bellenor.Umbraco.SEO.Tests;

/// <summary>
/// Redirect rules kept through <see cref="IRedirectService"/>, and the content finder that follows them.
/// </summary>
[Collection(nameof(SiteCollection))]
public class RedirectTests(SiteFixture site)
{
    /// <summary>
    /// Both the original and the destination are of type "url", and only the arguments vary between
    /// tests.
    /// </summary>
    private static RedirectDto Rule(string from, string to, RedirectMatchType match = RedirectMatchType.exact,
        RedirectType type = RedirectType.permanent, string? siteId = null, bool forwardQuery = false) => new()
    {
        OriginalType = "url",
        OriginalUrl = from,
        DestinationType = "url",
        DestinationUrl = to,
        RedirectType = type,
        MatchType = match,
        SiteId = siteId,
        ForwardQueryString = forwardQuery,
    };

    /// <summary>
    /// Each call resolves the service in its own scope, as a request would.
    /// </summary>
    private RedirectSaveResult Create(RedirectDto rule) => site.Scoped<IRedirectService, RedirectSaveResult>(s => s.Create(rule, "editor"));

    /// <summary>
    /// Uses the fixture's default client unless a caller passes one built for a different host.
    /// </summary>
    private async Task<HttpResponseMessage> Request(string path, HttpClient? client = null) => await (client ?? site.Client()).GetAsync(path);

    [Fact]
    public async Task A_request_with_no_content_follows_a_matching_rule()
    {
        // /moved-page has no content, so the request falls through to the rule.
        Assert.Equal(RedirectSaveOutcome.Success, Create(Rule("/moved-page", "/new-page")).Outcome);

        var response = await Request("/moved-page");

        Assert.Equal(HttpStatusCode.MovedPermanently, response.StatusCode);
        // Location carries the destination exactly as stored, here a relative path.
        Assert.Equal("/new-page", response.Headers.Location!.OriginalString);
    }

    [Fact]
    public void Create_normalizes_the_original_url_and_stamps_the_rule()
    {
        var saved = Create(Rule("https://www.example.com/Normalized/Path/?x=1", "/target")).Redirect!;

        Assert.Equal("/Normalized/Path", saved.OriginalUrl);
        // Create gives the rule a GUID key in string form.
        Assert.True(Guid.TryParse(saved.Key, out _));
        Assert.Equal("editor", saved.CreatedBy);
        Assert.Equal("editor", saved.UpdatedBy);
        // On create, the creation and update stamps share one value.
        Assert.Equal(saved.CreatedUtc, saved.UpdatedUtc);
        // The root path stays "/" rather than being trimmed to an empty string.
        Assert.Equal("/", Create(Rule("/", "/root-target")).Redirect!.OriginalUrl);
    }

    [Theory]
    [InlineData("", "/to", "permanent", "exact", "Original URL is required.")]
    [InlineData("/from", " ", "permanent", "exact", "Destination URL is required.")]
    [InlineData("/from", "/to", null, "exact", "Redirect type is required.")]
    [InlineData("/from", "/to", "permanent", null, "Match type is required.")]
    [InlineData("/from", "http://[invalid", "permanent", "exact", "Destination URL is not a valid URL.")]
    [InlineData("/from", "ftp://files.example.com/a", "permanent", "exact", "Destination URL must use http or https.")]
    public void Create_refuses_an_incomplete_or_invalid_rule(string from, string to, string? type, string? match, string message)
    {
        // Null type or match is applied after Rule, because Rule always fills both in.
        var rule = Rule(from, to);
        rule.RedirectType = type is null ? null : Enum.Parse<RedirectType>(type);
        rule.MatchType = match is null ? null : Enum.Parse<RedirectMatchType>(match);

        var result = Create(rule);

        // Each row breaks one check. A whitespace-only destination counts as missing, and ftp is
        // refused for its scheme rather than its form.
        Assert.Equal(RedirectSaveOutcome.Invalid, result.Outcome);
        Assert.Equal(message, result.Error);
    }

    [Fact]
    public void Loops_are_refused_on_create_and_an_update_is_not_checked_against_itself()
    {
        // Builds the chain /loop-a → /loop-b → /loop-c.
        var first = Create(Rule("/loop-a", "/loop-b")).Redirect!;
        Create(Rule("/loop-b", "/loop-c"));

        // Adding /loop-c → /loop-a would close the chain into a loop, so the rule is refused and
        // never stored.
        var closing = Create(Rule("/loop-c", "/loop-a"));
        Assert.Equal(RedirectSaveOutcome.Invalid, closing.Outcome);
        Assert.Equal("This redirect would create a loop with an existing redirect rule.", closing.Error);

        // The update keeps the key, creation time and creator, takes the new updater, and
        // normalises /loop-a/ to /loop-a.
        var updated = site.Scoped<IRedirectService, RedirectSaveResult>(s => s.Update(Guid.Parse(first.Key), Rule("/loop-a/", "/loop-d"), "reviewer"));
        Assert.Equal(RedirectSaveOutcome.Success, updated.Outcome);
        Assert.Equal(first.Key, updated.Redirect!.Key);
        Assert.Equal(first.CreatedUtc, updated.Redirect.CreatedUtc);
        Assert.Equal("editor", updated.Redirect.CreatedBy);
        Assert.Equal("reviewer", updated.Redirect.UpdatedBy);
        Assert.Equal("/loop-a", updated.Redirect.OriginalUrl);

        // Pointing the rule back at /loop-b succeeds, since the refused /loop-c rule was never
        // stored. A null user is also accepted.
        var looping = site.Scoped<IRedirectService, RedirectSaveResult>(s => s.Update(Guid.Parse(first.Key), Rule("/loop-a", "/loop-b"), null));
        Assert.Equal(RedirectSaveOutcome.Success, looping.Outcome);
        // A key with no stored rule gives NotFound rather than Invalid.
        Assert.Equal(RedirectSaveOutcome.NotFound, site.Scoped<IRedirectService, RedirectSaveResult>(s => s.Update(Guid.NewGuid(), Rule("/x", "/y"), null)).Outcome);
    }

    [Fact]
    public void Listing_finding_loops_and_deleting()
    {
        var older = Create(Rule("/list-old", "/list-target")).Redirect!;
        var newer = Create(Rule("/list-new", "/list-target")).Redirect!;
        // These rows are inserted straight into the table, so the service's loop check never sees
        // them and a stored x ↔ y loop results.
        using (var scope = site.Get<IScopeProvider>().CreateScope())
        {
            // A loop saved before loops were refused.
            foreach (var (from, to) in new[] { ("/legacy-x", "/legacy-y"), ("/legacy-y", "/legacy-x") })
            {
                var rule = Rule(from, to);
                // A direct insert gets none of the service's stamping, so the key and times are
                // set by hand.
                rule.Key = Guid.NewGuid().ToString();
                rule.CreatedUtc = rule.UpdatedUtc = DateTime.UtcNow;
                scope.Database.Insert(rule);
            }

            // Without Complete, the scope would roll the inserts back when disposed.
            scope.Complete();
        }

        var all = site.Scoped<IRedirectService, IReadOnlyList<RedirectDto>>(s => s.GetAll()).Select(r => r.Key).ToList();
        // GetAll lists the newer rule ahead of the older one.
        Assert.True(all.IndexOf(newer.Key) < all.IndexOf(older.Key));
        // Both halves of the stored loop are reported, and an ordinary rule is not.
        var looping = site.Scoped<IRedirectService, IReadOnlyList<RedirectDto>>(s => s.FindLoopingRedirects()).Select(r => r.OriginalUrl).ToList();
        Assert.Contains("/legacy-x", looping);
        Assert.Contains("/legacy-y", looping);
        Assert.DoesNotContain("/list-new", looping);

        Assert.True(site.Scoped<IRedirectService, bool>(s => s.Delete(Guid.Parse(older.Key))));
        // A second delete of the same key returns false, since the rule is already gone.
        Assert.False(site.Scoped<IRedirectService, bool>(s => s.Delete(Guid.Parse(older.Key))));
    }

    [Fact]
    public async Task Preview_lists_hops_marks_external_destinations_and_reports_loops_and_long_chains()
    {
        var home = site.CreatePage("Redirect Home", site.PageType.Alias);
        await site.Get<IDomainService>().UpdateDomainsAsync(home.Key, new DomainsUpdateModel { Domains = [new DomainModel { DomainName = "www.own-site.example", IsoCode = "en-US" }] });
        string siteId = home.Key.ToString();
        // These three rules are scoped to the new site, so the preview has to be run with the same
        // siteId.
        Create(Rule("/chain-b", "/chain-c", siteId: siteId));
        Create(Rule("/chain-c", "https://www.own-site.example/chain-d", siteId: siteId));
        Create(Rule("/chain-d", "https://elsewhere.example/", siteId: siteId));

        // Previews a proposed rule from /chain-a/ to /chain-b, and follows it through the stored
        // rules.
        var preview = site.Scoped<IRedirectService, RedirectChainPreview>(s => s.PreviewChain("/chain-a/", "/chain-b", siteId, null));

        Assert.Equal(
            [("/chain-a", "/chain-b", false), ("/chain-b", "/chain-c", false), ("/chain-c", "https://www.own-site.example/chain-d", false), ("/chain-d", "https://elsewhere.example/", true)],
            preview.Hops.Select(h => (h.FromUrl, h.ToUrl, h.IsExternal)));
        Assert.False(preview.IsLoop);
        Assert.False(preview.TruncatedAtMaxDepth);

        // /chain-c → /chain-b leads back to /chain-c through the stored rule, so the preview
        // reports a loop.
        Assert.True(site.Scoped<IRedirectService, RedirectChainPreview>(s => s.PreviewChain("/chain-c", "/chain-b", siteId, null)).IsLoop);
        // A null destination gives a single hop with no target.
        Assert.Equal([("/chain-a", null, false)], site.Scoped<IRedirectService, RedirectChainPreview>(s => s.PreviewChain("/chain-a", null!, siteId, null))
            .Hops.Select(h => (h.FromUrl, h.ToUrl, h.IsExternal)));

        // Adds the 26 site-less rules /long-0 → /long-1 through /long-25 → /long-26.
        for (int i = 0; i < 26; i++)
        {
            Create(Rule($"/long-{i}", $"/long-{i + 1}"));
        }

        // Starting from /long-start → /long-0, the full chain would be 27 hops, but the preview
        // stops at 26 and sets TruncatedAtMaxDepth.
        var truncated = site.Scoped<IRedirectService, RedirectChainPreview>(s => s.PreviewChain("/long-start", "/long-0", null!, null));
        Assert.True(truncated.TruncatedAtMaxDepth);
        Assert.Equal(26, truncated.Hops.Count);
    }

    [Fact]
    public async Task Matching_prefers_exact_rules_then_the_most_specific_wildcard_ignoring_case_and_trailing_slash()
    {
        Create(Rule("/old/*", "/wildcard", RedirectMatchType.wildcard));
        Create(Rule("/old/exact-*", "/specific", RedirectMatchType.wildcard));
        Create(Rule("/old/exact-page", "/exact"));

        // Upper case and a trailing slash still hit the exact rule ahead of both wildcards.
        Assert.Equal("/exact", (await Request("/OLD/Exact-Page/")).Headers.Location!.OriginalString);
        Assert.Equal("/specific", (await Request("/old/exact-other")).Headers.Location!.OriginalString);
        Assert.Equal("/wildcard", (await Request("/old/a/b")).Headers.Location!.OriginalString);
    }

    [Fact]
    public async Task Site_rules_win_over_site_less_ones_on_that_site_domain()
    {
        var siteRoot = site.CreatePage("Domain Site", site.PageType.Alias);
        await site.Get<IDomainService>().UpdateDomainsAsync(siteRoot.Key, new DomainsUpdateModel { Domains = [new DomainModel { DomainName = "site-rules.example", IsoCode = "en-US" }] });
        Create(Rule("/shared-rule", "/from-site-less"));
        // Both rules share one original path, one without a site and one tied to the site root.
        Create(Rule("/shared-rule", "/from-site", siteId: siteRoot.Key.ToString()));

        // Requests through this client carry the site's host, so its domain resolves to the site
        // root.
        var onSite = site.CreateClient(new() { AllowAutoRedirect = false, BaseAddress = new Uri("http://site-rules.example") });

        Assert.Equal("/from-site", (await Request("/shared-rule", onSite)).Headers.Location!.OriginalString);
        // The default localhost host belongs to no domain, so the site-less rule answers.
        Assert.Equal("/from-site-less", (await Request("/shared-rule")).Headers.Location!.OriginalString);
    }

    [Fact]
    public async Task Temporary_rules_answer_302_and_the_query_string_is_forwarded_when_asked()
    {
        Create(Rule("/temporary", "/temporary-target", type: RedirectType.temporary));
        Create(Rule("/forwarded", "/target?keep=1", forwardQuery: true));
        Create(Rule("/dropped", "/target"));

        var temporary = await Request("/temporary");
        Assert.Equal(HttpStatusCode.Redirect, temporary.StatusCode);
        // The incoming query is appended to the destination's own query with "&".
        Assert.Equal("/target?keep=1&a=2", (await Request("/forwarded?a=2")).Headers.Location!.OriginalString);
        // Without ForwardQueryString, the incoming query is dropped.
        Assert.Equal("/target", (await Request("/dropped?a=2")).Headers.Location!.OriginalString);
    }

    [Fact]
    public async Task A_path_with_content_is_served_whatever_rules_exist()
    {
        var root = site.CreatePage("Content Wins", site.PageType.Alias);
        await site.Get<IDomainService>().UpdateDomainsAsync(root.Key, new DomainsUpdateModel { Domains = [new DomainModel { DomainName = "content-wins.example", IsoCode = "en-US" }] });
        // This site-less rule for "/" would redirect if content did not take precedence.
        Create(Rule("/", "/elsewhere"));

        // On this host, "/" resolves to the Content Wins page.
        var response = await Request("/", site.CreateClient(new() { AllowAutoRedirect = false, BaseAddress = new Uri("http://content-wins.example") }));

        Assert.NotEqual(HttpStatusCode.MovedPermanently, response.StatusCode);
        Assert.Null(response.Headers.Location);
    }
}
