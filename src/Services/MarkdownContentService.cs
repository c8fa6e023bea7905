/*
 * Turns a published Umbraco page into Markdown by walking its content type's properties in sort
 * order and reading each property's stored source value for one culture. Plain text editors are
 * appended as trimmed text, rich text goes through a regex-based HTML-to-Markdown pass, and Block
 * List or Block Grid values are deserialized so each block's own content type is walked by the
 * same property loop. Nested blocks recurse the same way, and one per-page cache of block content
 * types is shared down the recursion. Front-matter rendering is a separate static step that does
 * not depend on the body builder.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Umbraco.Cms.Core.Extensions;
using Umbraco.Cms.Core.Models;
using Umbraco.Cms.Core.Models.PublishedContent;
using Umbraco.Cms.Core.Serialization;
using Umbraco.Cms.Core.Services;

namespace Bellenor.Umbraco.SEO.Services;

/// <summary>
/// Builds page Markdown and YAML front-matter.
/// Body text is extracted from each property's source value (never the rendered template);
/// Block List / Block Grid content is resolved recursively from the block's content type.
/// </summary>
public class MarkdownContentService
{
    /// <summary>
    /// These aliases are filtered at every level, including inside blocks, so SEO metadata fields
    /// never appear in the body. The default comparer makes the match case-sensitive.
    /// </summary>
    public static readonly HashSet<string> ExcludedPropertyAliases = new()
    {
        "metaPageTitle", "metaPageDescription", "metaPageHeading",
        "noIndex", "noFollow",
        "ogTitle", "ogDescription", "ogImage",
        "twitterTitle", "twitterDescription", "twitterImage",
        "schemaConfig",
    };

    /// <summary>
    /// The \1 backreference makes the closing tag match the opening name, so &lt;b&gt;x&lt;/b&gt;
    /// becomes **x** but &lt;b&gt;x&lt;/strong&gt; is left alone. Singleline lets the lazy content
    /// span line breaks.
    /// </summary>
    private static readonly Regex StrongPattern = new(@"<(strong|b)(\s[^>]*)?>(.*?)</\1>", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
    private static readonly Regex EmPattern = new(@"<(em|i)(\s[^>]*)?>(.*?)</\1>", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
    /// <summary>
    /// Group 1 is the href value in either quote style and group 2 is the link text, which feed
    /// "[$2]($1)".
    /// </summary>
    private static readonly Regex LinkPattern = new(@"<a\s+[^>]*href\s*=\s*[""']([^""']*)[""'][^>]*>(.*?)</a>", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
    private static readonly Regex BlockquotePattern = new(@"<blockquote(\s[^>]*)?>(.*?)</blockquote>", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
    private static readonly Regex UnorderedListPattern = new(@"<ul(\s[^>]*)?>(.*?)</ul>", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
    private static readonly Regex OrderedListPattern = new(@"<ol(\s[^>]*)?>(.*?)</ol>", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
    private static readonly Regex ListItemPattern = new(@"<li(\s[^>]*)?>(.*?)</li>", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
    private static readonly Regex ParagraphPattern = new(@"<p(\s[^>]*)?>(.*?)</p>", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
    private static readonly Regex BreakPattern = new(@"<br\s*/?>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Group 1 is the level digit, and the closing tag must carry the same digit.
    /// </summary>
    private static readonly Regex HeadingPattern = new(@"<h([1-6])(\s[^>]*)?>(.*?)</h\1>", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
    private static readonly Regex TagPattern = new(@"<[^>]+>", RegexOptions.Compiled);
    /// <summary>
    /// Three or more newlines collapse to a single blank line.
    /// </summary>
    private static readonly Regex ExcessBlankLinesPattern = new(@"\n{3,}", RegexOptions.Compiled);

    private readonly IContentTypeService _contentTypeService;
    private readonly IJsonSerializer _jsonSerializer;
    private readonly ILogger<MarkdownContentService> _logger;

    public MarkdownContentService(
        IContentTypeService contentTypeService,
        IJsonSerializer jsonSerializer,
        ILogger<MarkdownContentService> logger)
    {
        _contentTypeService = contentTypeService;
        _jsonSerializer = jsonSerializer;
        _logger = logger;
    }

    /// <summary>
    /// Builds the Markdown body for a published page, or returns null when the page has no indexable content.
    /// </summary>
    public string? BuildPageMarkdown(
        IPublishedContent content,
        IContentType contentType,
        string culture)
    {
        var sb = new StringBuilder();
        // Null entries are stored too, so a block type key the service cannot resolve is looked up
        // only once per page build.
        var blockTypeCache = new Dictionary<Guid, IContentType?>();

        // Blocks reuse AppendProperties with their own value getter, while the page supplies this
        // lambda over its published properties.
        AppendProperties(sb, contentType, alias => content.GetProperty(alias)?.GetSourceValue(culture), blockTypeCache, culture);

        var result = sb.ToString().Trim();
        // Whitespace-only output counts as no content and yields null.
        return result.Length == 0 ? null : result;
    }

    private void AppendProperties(
        StringBuilder sb,
        IContentType contentType,
        Func<string, object?> getRawValue,
        Dictionary<Guid, IContentType?> blockTypeCache,
        string culture)
    {
        var properties = contentType.CompositionPropertyTypes
            .Where(p => !ExcludedPropertyAliases.Contains(p.Alias))
            .OrderBy(p => p.SortOrder);

        foreach (var prop in properties)
        {
            var editorAlias = prop.PropertyEditorAlias;
            var rawValue = getRawValue(prop.Alias);

            // Editors that are neither text-like nor block editors contribute nothing to the body.
            if (BlockValueUtils.TextishEditorAliases.Contains(editorAlias))
            {
                AppendTextish(sb, editorAlias, BlockValueUtils.ExtractString(rawValue));
            }
            else if (editorAlias == "Umbraco.BlockList" || editorAlias == "Umbraco.BlockGrid")
            {
                AppendBlockProperty(sb, BlockValueUtils.ExtractString(rawValue), prop.Alias, blockTypeCache, culture);
            }
        }
    }

    private void AppendBlockProperty(
        StringBuilder sb,
        string? rawJson,
        string propertyAlias,
        Dictionary<Guid, IContentType?> blockTypeCache,
        string culture)
    {
        var blockValue = BlockValueUtils.Deserialize(_jsonSerializer, rawJson, _logger, propertyAlias);
        if (blockValue?.ContentData is null)
        {
            return;
        }

        // A block property found inside a block re-enters this method through AppendProperties, so
        // nesting of any depth is flattened into the same builder.
        foreach (var item in blockValue.ContentData)
        {
            if (!blockTypeCache.TryGetValue(item.ContentTypeKey, out var blockContentType))
            {
                blockContentType = _contentTypeService.Get(item.ContentTypeKey);
                blockTypeCache[item.ContentTypeKey] = blockContentType;
            }

            // Blocks whose content type cannot be found are skipped without output.
            if (blockContentType is null)
            {
                continue;
            }

            // The block's value for the exact culture wins, and an invariant (null-culture) value
            // is the fallback.
            object? GetBlockValue(string alias)
            {
                var value = item.Values.FirstOrDefault(v => v.Alias == alias && v.Culture == culture)
                            ?? item.Values.FirstOrDefault(v => v.Alias == alias && v.Culture is null);
                return value?.Value;
            }

            AppendProperties(sb, blockContentType, GetBlockValue, blockTypeCache, culture);
        }
    }

    private static void AppendTextish(StringBuilder sb, string editorAlias, string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        // Only these two editors are treated as HTML. Every other text-like editor is appended
        // verbatim after trimming.
        var isRichText = editorAlias is "Umbraco.RichText" or "Umbraco.TinyMCE";
        var converted = isRichText ? HtmlToMarkdown(BlockValueUtils.ExtractRichTextMarkup(text)) : text.Trim();

        if (!string.IsNullOrWhiteSpace(converted))
        {
            // Each value ends with a blank line as a separator, and BuildPageMarkdown's final Trim
            // removes the last one.
            sb.Append(converted.Trim()).Append("\n\n");
        }
    }

    /// <summary>
    /// Regex/string Rich Text -> Markdown conversion (no external dependency). Handles headings,
    /// paragraphs, lists, links, emphasis and strong; strips remaining tags and decodes entities.
    /// </summary>
    private static string HtmlToMarkdown(string html)
    {
        if (string.IsNullOrWhiteSpace(html))
        {
            return string.Empty;
        }

        // Line endings are normalized first so the blockquote split and the blank-line collapse
        // see only \n.
        var md = html.Replace("\r\n", "\n").Replace("\r", "\n");

        // Inline markup is converted before headings, paragraphs and lists because those
        // replacements strip remaining tags. For example, <h2>Price <b>now</b></h2> becomes "##
        // Price **now**" instead of losing the bold.
        md = StrongPattern.Replace(md, "**$3**");
        md = EmPattern.Replace(md, "*$3*");
        md = LinkPattern.Replace(md, "[$2]($1)");
        md = HeadingPattern.Replace(md, m => $"\n\n{new string('#', int.Parse(m.Groups[1].Value))} {StripTags(m.Groups[3].Value).Trim()}\n\n");
        md = BlockquotePattern.Replace(md, m =>
        {
            var inner = StripTags(m.Groups[2].Value).Trim();
            // Empty lines are dropped and each remaining line gets a "> " prefix, so a two-line
            // quote becomes two quoted lines.
            var lines = inner.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => "> " + l.Trim());
            return "\n\n" + string.Join("\n", lines) + "\n\n";
        });
        // Unordered lists are converted before ordered ones, and each list match goes through
        // ConvertList.
        md = UnorderedListPattern.Replace(md, m => ConvertList(m.Groups[2].Value, ordered: false));
        md = OrderedListPattern.Replace(md, m => ConvertList(m.Groups[2].Value, ordered: true));
        md = ParagraphPattern.Replace(md, m => "\n\n" + StripTags(m.Groups[2].Value).Trim() + "\n\n");
        md = BreakPattern.Replace(md, "\n");

        // Any tag no pattern handled is removed. Entities are decoded only after this, so an
        // encoded &lt;tag&gt; in the text survives as literal text instead of being stripped.
        md = StripTags(md);
        md = System.Net.WebUtility.HtmlDecode(md);
        // The \n\n padding added around blocks can stack up, and this step collapses it.
        md = ExcessBlankLinesPattern.Replace(md, "\n\n");

        return md.Trim();
    }

    private static string ConvertList(string innerHtml, bool ordered)
    {
        var matches = ListItemPattern.Matches(innerHtml);
        // A list with no <li> items disappears from the output.
        if (matches.Count == 0)
        {
            return string.Empty;
        }

        var sb = new StringBuilder("\n\n");
        // Numbering restarts for each list, so three items become "1.", "2." and "3.".
        var index = 1;
        foreach (Match item in matches)
        {
            var text = StripTags(item.Groups[2].Value).Trim();
            sb.Append(ordered ? $"{index}. {text}\n" : $"- {text}\n");
            index++;
        }

        sb.Append('\n');
        return sb.ToString();
    }

    private static string StripTags(string html)
        => TagPattern.Replace(html, string.Empty);

    public static string RenderFrontMatter(MarkdownFrontMatter frontMatter)
    {
        var sb = new StringBuilder();
        sb.AppendLine("---");
        sb.AppendLine($"title: {EscapeYaml(frontMatter.Title)}");
        sb.AppendLine($"url: {frontMatter.Url}");
        // The timestamp is written with invariant culture and a literal Z suffix, after EnsureUtc.
        sb.AppendLine($"lastModified: {frontMatter.LastModified.EnsureUtc().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)}");
        // The key is omitted when the page type is null or empty.
        if (!string.IsNullOrEmpty(frontMatter.SchemaPageType))
        {
            sb.AppendLine($"schemaPageType: {frontMatter.SchemaPageType}");
        }

        sb.AppendLine("---");
        return sb.ToString();
    }

    private static string EscapeYaml(string value)
    {
        // Quoting happens only for a colon, a double quote or a hash. Backslashes are escaped
        // before quotes so the added escapes are not doubled, for example He said "hi": becomes
        // "He said \"hi\":".
        if (value.Contains(':') || value.Contains('"') || value.Contains('#'))
        {
            return $"\"{value.Replace("\\", "\\\\").Replace("\"", "\\\"")}\"";
        }

        return value;
    }
}

/// <summary>
/// Values consumed by RenderFrontMatter, where only SchemaPageType is optional.
/// </summary>
public record MarkdownFrontMatter(string Title, string Url, DateTime LastModified, string? SchemaPageType);
