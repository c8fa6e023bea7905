namespace Bellenor.Umbraco.SEO.Controllers;

/// <summary>
/// Response model for the LLMs.txt generate-on-demand endpoint.
/// </summary>
/// <param name="Text">The generated LLMs.txt content.</param>
/// <param name="GeneratedAt">
/// UTC timestamp indicating when the content was last regenerated.
/// <c>null</c> when the corrupt-cache fallback path is used and no valid entry exists.
/// </param>
/// <param name="PageCount">Number of public, indexable pages included in the output.</param>
/// <param name="CacheCorrupted">
/// <c>true</c> when the stored cache entry could not be deserialized and was replaced
/// with a safe empty fallback. <c>GeneratedAt</c> will be <c>null</c> in this case.
/// </param>
public record LlmsTxtResponse(
    string Text,
    DateTime? GeneratedAt,
    int PageCount,
    bool CacheCorrupted);
