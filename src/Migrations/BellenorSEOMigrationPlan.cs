using Umbraco.Cms.Infrastructure.Migrations;

namespace Bellenor.Umbraco.SEO.Migrations;

/// <summary>
/// Migration plan for Bellenor.Umbraco.SEO.
/// Append one entry per new schema change (e.g. <c>.To&lt;AddXColumnsToY&gt;("StateB")</c>).
/// The state token must be unique within the plan; use a short descriptive string.
/// </summary>
public class BellenorSEOMigrationPlan : MigrationPlan
{
    public BellenorSEOMigrationPlan() : base("Bellenor.Umbraco.SEO")
    {
        From(string.Empty)
            .To<AddSeoPageCacheTable>("visarcseo-1.0.0")
            .To<AddHreflangColumns>("visarcseo-1.1.0")
            .To<AddSchemaStatusColumns>("visarcseo-1.2.0")
            .To<AddRedirectsTable>("visarcseo-1.3.0")
            .To<AddPublicSeoPageCacheTable>("visarcseo-1.4.0")
            .To<AddRedirectAuditColumns>("visarcseo-1.5.0")
            .To<AddPublicCacheRenderedColumns>("visarcseo-1.6.0")
            .To<AddPublicCacheCanonicalColumn>("visarcseo-1.7.0")
            .To<AddRedirectMatchTypeColumn>("visarcseo-1.8.0")
            .To<ReKeyInternalLinkRelationType>("visarcseo-1.9.0");
    }
}
