using System.Globalization;

namespace Bellenor.Umbraco.SEO.Services;

/// <summary>
/// The outcome of mapping a schema.org property's `rangeIncludes` to a control
/// type: a typed control encoding for what the property carries, plus, for an
/// enum or structured-value range, the specific range the match came from.
/// </summary>
public record SchemaControlResolution(SchemaControlType ControlType, string? MatchedRangeId = null);

public static class SchemaOrgControlTypeResolver
{
    /// <summary>
    /// Resolves a schema.org property's full `rangeIncludes` list to a control
    /// type, in precedence order: scalars first (`Boolean`, `DateTime`, `Date`,
    /// `Number`/`Float`, `Integer`, `URL`), then the first enum-shaped range
    /// (a closed item list) or first structured value range (a single nested
    /// record with its own sub-properties), then the text fallback
    /// (`Text`/`CssSelectorType`/`XPathType`).
    /// </summary>
    /// <remarks>
    /// <para>
    /// `Text` / `CssSelectorType` / `XPathType` are deliberately checked LAST,
    /// not first. Individual schema.org `rangeIncludes` lists freely mix text
    /// with typed ranges: checking `Text` early would short-circuit those to a
    /// plain text input, so the typed range value (a child record, a closed
    /// enum, or a scalar) would never be reached. Properties that are
    /// genuinely just `Text` still fall through to `Text`.
    /// </para>
    /// <para>
    /// `hasEnumMembers` / `isStructuredValue` are injected rather than
    /// hardcoded here, so the precedence logic does not depend on a live
    /// vocabulary.
    /// </para>
    /// </remarks>
    public static SchemaControlResolution Resolve(
        IReadOnlyList<string> rangeIncludes,
        Func<string, bool> hasEnumMembers,
        Func<string, bool> isStructuredValue)
    {
        // Checks are case-sensitive exact matches, so "boolean" falls through. A scalar anywhere
        // in the list beats every enum, structured or text range; for example, ["Text", "Integer"]
        // resolves to Integer.
        if (rangeIncludes.Contains("Boolean")) return new(SchemaControlType.Boolean);
        // DateTime is tested before Date, so a list carrying both gets the DateTime control.
        if (rangeIncludes.Contains("DateTime")) return new(SchemaControlType.DateTime);
        if (rangeIncludes.Contains("Date")) return new(SchemaControlType.Date);
        // Number/Float win over Integer, so ["Number", "Integer"] becomes Number and decimal
        // values still parse as double on output.
        if (rangeIncludes.Contains("Number") || rangeIncludes.Contains("Float")) return new(SchemaControlType.Number);
        if (rangeIncludes.Contains("Integer")) return new(SchemaControlType.Integer);
        if (rangeIncludes.Contains("URL")) return new(SchemaControlType.Url);

        // List order decides: the first range the predicate accepts is the one reported.
        // Predicates run only on lists with no scalar match.
        var enumRange = rangeIncludes.FirstOrDefault(hasEnumMembers);
        if (enumRange != null) return new(SchemaControlType.Enum, enumRange);

        // Enum is tested first, so a range both predicates accept resolves as Enum.
        var structuredRange = rangeIncludes.FirstOrDefault(isStructuredValue);
        if (structuredRange != null) return new(SchemaControlType.NestedStructuredValue, structuredRange);

        if (rangeIncludes.Contains("Text") || rangeIncludes.Contains("CssSelectorType") || rangeIncludes.Contains("XPathType"))
            return new(SchemaControlType.Text);

        // Reached only when `rangeIncludes` is non-empty but every type is
        // unrecognised; such ranges fall back to a text input.
        if (rangeIncludes.Count > 0) return new(SchemaControlType.Text);

        // Reached only for an empty `rangeIncludes`.
        return new(SchemaControlType.Unsupported);
    }

    /// <summary>
    /// Coerces a raw stored string value (what
    /// <see cref="ISchemaFieldMappingResolver"/> reads off a content node)
    /// into the JSON-typed value the output builder should emit for a given
    /// control type.
    /// </summary>
    /// <remarks>
    /// A value that doesn't parse cleanly falls back to the raw string rather
    /// than producing a corrupt/null JSON node. `Enum` becomes the full
    /// `https://schema.org/Member` URI as a JSON string rather than a bare
    /// member name.
    /// </remarks>
    public static object CoerceForOutput(SchemaControlType controlType, string value) => controlType switch
    {
        SchemaControlType.Number => double.TryParse(value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var d) ? d : value,
        SchemaControlType.Integer => long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var l) ? l : value,
        SchemaControlType.Boolean => bool.TryParse(value, out var b) ? b : value,
        SchemaControlType.Enum => $"https://schema.org/{value}",
        _ => value,
    };
}
