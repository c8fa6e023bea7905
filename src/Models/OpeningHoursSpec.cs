namespace Bellenor.Umbraco.SEO.Models;

/// <summary>
/// One emitted Schema.org <c>OpeningHoursSpecification</c> entry.
/// </summary>
public record OpeningHoursSpec
{
    public string[] DaysOfWeek { get; init; } = Array.Empty<string>();
    public string Opens { get; init; } = string.Empty;
    public string Closes { get; init; } = string.Empty;
}
