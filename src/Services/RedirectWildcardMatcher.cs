using System.Collections.Concurrent;
using System.Text.RegularExpressions;

namespace Bellenor.Umbraco.SEO.Services;

/// <summary>
/// Matches a request path against a redirect rule's <c>matchType='wildcard'</c> pattern:
/// plain text plus <c>*</c> as a wildcard for &quot;any characters&quot; — glob semantics,
/// not regular expressions, and case-insensitive. <c>/old/*</c> covers <c>/old/</c>,
/// <c>/old/anything</c>, and <c>/old/a/and/b</c> alike, and a <c>*</c> in the middle
/// (<c>/old/*/new</c>) matches any characters in that position.
///
/// Used by <see cref="RedirectService"/> for the wildcard lookup and for choosing between
/// several matching candidates.
/// </summary>
internal static class RedirectWildcardMatcher
{
    private static readonly TimeSpan MatchTimeout = TimeSpan.FromMilliseconds(250);

    // Compiled patterns are cached for the process lifetime — the same few rows are tested
    // against every request, so they aren't recompiled on every check.
    private static readonly ConcurrentDictionary<string, Regex> Cache = new(StringComparer.Ordinal);

    public static bool IsMatch(string pattern, string path)
        => Cache.GetOrAdd(pattern, static p => Build(p)).IsMatch(path);

    /// <summary>
    /// Count of non-wildcard characters in <paramref name="pattern"/> — higher means more
    /// specific (<c>/old/exact-page</c> beats <c>/old/*</c>). Character count rather than
    /// segment count, so a mid-segment <c>*</c> (e.g. <c>/old-*</c>) can still be compared
    /// against a longer literal like <c>/old/exact-page</c>.
    /// </summary>
    public static int Specificity(string pattern) => pattern.Count(c => c != '*');

    private static Regex Build(string pattern)
    {
        string[] segments = pattern.Split('*');
        IEnumerable<string> escaped = segments.Select(Regex.Escape);
        return new Regex(
            "^" + string.Join(".*", escaped) + "$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled,
            MatchTimeout);
    }
}
