// Stand-in for schema.org, which can't be reached from here. Answers a GET for the vocabulary
// file's URL with a small hand-written vocabulary in schema.org's JSON-LD format
// (schemaorg-current-https.jsonld beside this file), and 404 for anything else.
using System.Net;

namespace Bellenor.Umbraco.SEO.Stubs;

public class SchemaOrgStandInHandler : HttpMessageHandler
{
    public const string VocabularyUrl = "https://schema.org/version/latest/schemaorg-current-https.jsonld";

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        if (request.Method != HttpMethod.Get || request.RequestUri?.AbsoluteUri != VocabularyUrl)
        {
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound));
        }

        Stream vocabulary = typeof(SchemaOrgStandInHandler).Assembly.GetManifestResourceStream("schemaorg-current-https.jsonld")!;
        return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StreamContent(vocabulary) });
    }
}
