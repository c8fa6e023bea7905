/*
 * Records holding a named check's health and detail, and an overall result.
 */
namespace Bellenor.Umbraco.SEO.Notifications;

public record SetupHealthCheckItem(string Name, bool Healthy, string Detail);

public record SetupHealthCheckResult(bool Healthy, IReadOnlyList<SetupHealthCheckItem> Items);
