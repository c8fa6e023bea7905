/*
 * Tests SchemaOrgVocabularyService on its own, built with a fake HttpClient factory, a minimal
 * host environment rooted in a fresh temp folder, and a null logger. xUnit creates a new instance
 * for each test, so every test has its own cache folder, and Dispose deletes it recursively.
 * Fetched downloads through SchemaOrgStandInHandler and writes the cache before tests query types,
 * properties, enum members and control types. Other tests feed in a malformed response or a broken
 * cache file to check how corruption is handled.
 */
using System.Net;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Logging.Abstractions;
using Bellenor.Umbraco.SEO.Services;
using Bellenor.Umbraco.SEO.Stubs;

namespace Bellenor.Umbraco.SEO.Tests;

/// <summary>
/// The schema.org vocabulary, fetched through the stand-in into a cache folder of its own.
/// </summary>
public class VocabularyTests : IDisposable
{
    /// <summary>
    /// A unique temp folder per instance keeps cache files from leaking between tests.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("bellenor-vocabulary-").FullName;

    /// <summary>
    /// Where the service keeps its cache under ContentRootPath; tests read and corrupt this file
    /// directly.
    /// </summary>
    private string CacheFile => Path.Combine(_root, "App_Data", "Bellenor.Umbraco.SEO", "schema-vocab-cache.json");

    /// <summary>
    /// SchemaOrgStandInHandler is the default, so a test only passes a handler when it needs a
    /// different response.
    /// </summary>
    private SchemaOrgVocabularyService Service(HttpMessageHandler? handler = null)
        => new(new ClientFactory(handler ?? new SchemaOrgStandInHandler()), new Environment { ContentRootPath = _root }, NullLogger<SchemaOrgVocabularyService>.Instance);

    private async Task<SchemaOrgVocabularyService> Fetched()
    {
        var service = Service();
        await service.FetchAndCacheAsync();
        return service;
    }

    [Fact]
    public async Task Types_are_sorted_by_label_and_properties_apply_through_the_type_ancestry()
    {
        // Before any fetch there is no data: applicability reads as false and subtype checks as
        // null, meaning unknown.
        var cold = Service();
        Assert.False(cold.IsPropertyApplicableToType("name", "Thing"));
        Assert.Null(cold.IsSubtypeOf("Car", "Thing"));

        var vocabulary = await Fetched();

        var labels = (await vocabulary.GetAllTypesAsync()).Select(t => t.Label).ToList();
        // The labels must already be in case-insensitive ordinal order, so sorting them again
        // changes nothing.
        Assert.Equal(labels.Order(StringComparer.OrdinalIgnoreCase), labels);
        // AutoDealer gains name, legalName and geo through its ancestor types, while startDate, an
        // Event property, is not among them.
        var dealerProperties = (await vocabulary.GetApplicablePropertiesAsync("AutoDealer")).Select(p => p.Id).ToList();
        Assert.Contains("name", dealerProperties);
        Assert.Contains("legalName", dealerProperties);
        Assert.Contains("geo", dealerProperties);
        Assert.DoesNotContain("startDate", dealerProperties);
        Assert.True(vocabulary.IsPropertyApplicableToType("geo", "AutoDealer"));
        Assert.False(vocabulary.IsPropertyApplicableToType("startDate", "AutoDealer"));
        Assert.False(vocabulary.IsPropertyApplicableToType("geo", "NoSuchType"));
        Assert.True(vocabulary.IsSubtypeOf("AutoDealer", "Organization"));
        Assert.False(vocabulary.IsSubtypeOf("Car", "Organization"));
        // An unknown type gives null, while a known type that is not a subtype gives false.
        Assert.Null(vocabulary.IsSubtypeOf("NoSuchType", "Thing"));
    }

    [Fact]
    public async Task Relevant_page_types_leave_out_data_types_enumerations_and_the_type_itself()
    {
        var vocabulary = await Fetched();

        // The expected list holds only plain types, in alphabetical order, and leaves out Event
        // itself.
        var relevant = (await vocabulary.GetRelevantPageTypesAsync("Event")).Select(t => t.Id);

        Assert.Equal(["Offer", "Organization", "Person", "Place", "PostalAddress"], relevant);
    }

    [Fact]
    public async Task Enum_members_and_control_types_follow_the_ranges()
    {
        var vocabulary = await Fetched();

        // Enum members come back sorted by label, not by weekday order.
        Assert.Equal(["Friday", "Monday", "Saturday", "Sunday", "Thursday", "Tuesday", "Wednesday"], vocabulary.GetEnumMembers("DayOfWeek").Select(m => m.Label));
        // Each property's range picks its control; enums and nested structured values also carry
        // the range type name.
        Assert.Equal(new SchemaControlResolution(SchemaControlType.Number), vocabulary.TryResolveControlType("numberOfDoors"));
        Assert.Equal(new SchemaControlResolution(SchemaControlType.DateTime), vocabulary.TryResolveControlType("startDate"));
        Assert.Equal(new SchemaControlResolution(SchemaControlType.Boolean), vocabulary.TryResolveControlType("isAccessibleForFree"));
        Assert.Equal(new SchemaControlResolution(SchemaControlType.Enum, "EventStatusType"), vocabulary.TryResolveControlType("eventStatus"));
        Assert.Equal(new SchemaControlResolution(SchemaControlType.NestedStructuredValue, "PostalAddress"), vocabulary.TryResolveControlType("address"));
        Assert.Equal(new SchemaControlResolution(SchemaControlType.Text), vocabulary.TryResolveControlType("name"));
    }

    [Fact]
    public async Task A_malformed_download_leaves_the_cache_as_it_was()
    {
        await Fetched();
        string cached = await File.ReadAllTextAsync(CacheFile);

        var refetched = Service(new Malformed());
        // `force: true` downloads again even though a valid cache already exists.
        await refetched.FetchAndCacheAsync(force: true);

        // A failed parse sets the corruption flag but keeps the old file, and the types still come
        // from that earlier cache.
        Assert.True(refetched.IsCacheCorrupted);
        Assert.Equal(cached, await File.ReadAllTextAsync(CacheFile));
        Assert.NotEmpty(await refetched.GetAllTypesAsync());
    }

    [Fact]
    public async Task An_unreadable_cache_file_is_set_aside_and_reported()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(CacheFile)!);
        // Invalid JSON written before the service is created, so its first read hits the broken
        // file.
        await File.WriteAllTextAsync(CacheFile, "{ not json");
        var vocabulary = Service();

        Assert.Empty(await vocabulary.GetAllTypesAsync());
        Assert.True(vocabulary.IsCacheCorrupted);
        // The unreadable file is renamed with a .corrupted- suffix instead of being deleted,
        // leaving exactly one such file beside the original path.
        Assert.False(File.Exists(CacheFile));
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(CacheFile)!, "schema-vocab-cache.json.corrupted-*"));
    }

    public void Dispose() => Directory.Delete(_root, true);

    private sealed class ClientFactory(HttpMessageHandler handler) : IHttpClientFactory
    {
        /// <summary>
        /// Passing false for disposeHandler keeps the shared handler usable after each client is
        /// disposed.
        /// </summary>
        public HttpClient CreateClient(string name) => new(handler, false);
    }

    private sealed class Malformed : HttpMessageHandler
    {
        /// <summary>
        /// A 200 response with a truncated JSON body, so the failure happens while parsing, not at
        /// the HTTP level.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            => Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("{\"@graph\": [") });
    }

    /// <summary>
    /// The service gets its cache location from ContentRootPath; the other members hold empty
    /// defaults.
    /// </summary>
    private sealed class Environment : IWebHostEnvironment
    {
        public string WebRootPath { get; set; } = "";
        public IFileProvider WebRootFileProvider { get; set; } = new NullFileProvider();
        public string ApplicationName { get; set; } = "";
        public IFileProvider ContentRootFileProvider { get; set; } = new NullFileProvider();
        public string ContentRootPath { get; set; } = "";
        public string EnvironmentName { get; set; } = "";
    }
}
