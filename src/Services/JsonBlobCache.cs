using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;

namespace Bellenor.Umbraco.SEO.Services;

/// <summary>
/// Shared logic for cached JSON blobs stored in a version envelope
/// (<c>{ "v": N, "data": ... }</c>): writing the envelope and reading it back.
/// Depends only on <see cref="JsonSerializer"/>/<see cref="JsonNode"/> and the logging abstraction.
/// </summary>
internal static class JsonBlobCache
{
    /// <summary>Wraps <paramref name="value"/> in the <c>{ "v": version, "data": ... }</c> envelope.</summary>
    public static string Serialize<T>(T value, int version)
    {
        var envelope = new JsonObject
        {
            ["v"] = version,
            ["data"] = JsonSerializer.SerializeToNode(value),
        };
        return envelope.ToJsonString();
    }

    /// <summary>
    /// Reads the stored envelope (or a bare, pre-envelope object — treated as <c>v:0</c>), deserializes it,
    /// and optionally upgrades the value to <paramref name="currentVersion"/>.
    /// </summary>
    /// <param name="corrupted">
    /// <see langword="true"/> only for a genuine parse/structure failure (a <see cref="JsonException"/>,
    /// i.e. the stored blob can't be read at all). Always <see langword="false"/> for empty/missing input
    /// and for a null-but-otherwise-valid deserialization.
    /// </param>
    public static (T? Value, bool Corrupted) Deserialize<T>(
        string? json,
        ILogger? logger,
        string blobName,
        Func<T, int, T>? upgrade = null,
        int currentVersion = 1)
    {
        if (string.IsNullOrEmpty(json))
        {
            // The row/column simply isn't populated yet — absence is different from corruption.
            return (default, false);
        }

        try
        {
            var root = JsonNode.Parse(json);
            var version = 0;
            JsonNode? dataNode = root;
            if (root is JsonObject envelope && envelope.TryGetPropertyValue("data", out JsonNode? maybeData) && maybeData is not null)
            {
                // Envelope form: { "v": N, "data": ... }.
                dataNode = maybeData;
                if (envelope.TryGetPropertyValue("v", out JsonNode? maybeVersion) && maybeVersion is JsonValue { } versionValue)
                {
                    versionValue.TryGetValue(out version);
                }
            }
            // else: pre-envelope bare object — treat as v0.

            T? value = dataNode.Deserialize<T>();
            if (value is null)
            {
                // Distinct from a parse failure: a valid-but-empty `{ "v":N, "data": null }`
                // envelope — not corruption, just "nothing generated yet".
                return (default, false);
            }

            return (upgrade is not null && version < currentVersion ? upgrade(value, version) : value, false);
        }
        catch (JsonException ex)
        {
            logger?.LogWarning(ex, "Bellenor SEO: corrupted {BlobName} cache — treating as not generated.", blobName);
            return (default, true);
        }
    }
}
