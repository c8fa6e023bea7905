using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using Umbraco.Cms.Core.Models.Blocks;
using Umbraco.Cms.Core.Serialization;

namespace Bellenor.Umbraco.SEO.Services;

/// <summary>
/// Reads the stored values of block editors and of the text editors found inside them.
/// </summary>
internal static class BlockValueUtils
{
    /// <summary>Editors whose stored value is text written out as page content.</summary>
    public static readonly HashSet<string> TextishEditorAliases = new()
    {
        "Umbraco.TextBox",
        "Umbraco.TextArea",
        "Umbraco.RichText",
        "Umbraco.TinyMCE",
        "Umbraco.MarkdownEditor",
    };

    /// <summary>
    /// The stored value of a Block List or Block Grid, or null when it is empty or can't be read.
    /// Only the content data is of use here; the layout is not read.
    /// </summary>
    public static BlockListValue? Deserialize(IJsonSerializer jsonSerializer, string? raw, ILogger logger, string label)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        try
        {
            return jsonSerializer.Deserialize<BlockListValue>(raw);
        }
        catch (JsonException ex)
        {
            logger.LogWarning(ex, "Bellenor SEO: could not read the block value of '{Label}'.", label);
            return null;
        }
    }

    /// <summary>
    /// A block property's stored value as text: a string as it is, a JSON node as its string or raw JSON.
    /// </summary>
    public static string? ExtractString(object? value) => value switch
    {
        null => null,
        string text => text,
        JsonValue jsonValue when jsonValue.TryGetValue(out string? text) => text,
        JsonNode node => node.ToJsonString(),
        _ => value.ToString(),
    };

    /// <summary>
    /// The markup of a rich text value, stored as <c>{"markup": …, "blocks": …}</c>; plain HTML comes back as it is.
    /// </summary>
    public static string ExtractRichTextMarkup(string value)
    {
        if (!value.TrimStart().StartsWith('{'))
        {
            return value;
        }

        try
        {
            return JsonNode.Parse(value)?["markup"]?.GetValue<string>() ?? string.Empty;
        }
        catch (JsonException)
        {
            return value;
        }
    }
}
