namespace Bellenor.Umbraco.SEO.Notifications;

/// <summary>
/// A single set of collisions for one content type: its alias, and every SEO
/// property alias it defines directly that a Bellenor SEO property also uses.
/// </summary>
public record SeoCompositionCollision(string ContentTypeAlias, IReadOnlyList<string> ConflictingAliases);

/// <summary>
/// Thrown when one or more user-defined content types declare a property with the
/// same alias as one of this package's SEO properties. Lists every collision
/// found, across all affected content types.
/// </summary>
public sealed class SeoCompositionCollisionException : Exception
{
    public IReadOnlyList<SeoCompositionCollision> Collisions { get; }

    public SeoCompositionCollisionException(IReadOnlyList<SeoCompositionCollision> collisions)
        : base(BuildMessage(collisions))
    {
        Collisions = collisions;
    }

    private static string BuildMessage(IReadOnlyList<SeoCompositionCollision> collisions)
        => "Bellenor SEO: cannot apply the SEO composition — the following content type(s) already define a " +
           "property with the same alias as one or more SEO properties:" + "\n" +
           string.Join("\n", collisions.Select(c =>
               $"- '{c.ContentTypeAlias}': {string.Join(", ", c.ConflictingAliases)}")) +
           "\n" +
           "Rename or remove the conflicting properties on these content types, then re-run Heal.";
}
