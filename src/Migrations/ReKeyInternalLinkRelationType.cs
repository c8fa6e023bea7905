using Microsoft.Extensions.Logging;
using Umbraco.Cms.Infrastructure.Migrations;
using Bellenor.Umbraco.SEO.Notifications;

namespace Bellenor.Umbraco.SEO.Migrations;

/// <summary>
/// Re-keys the Bellenor SEO internal link RelationType to the package's deterministic
/// <c>LinkRelationTypeKey</c>, so its Deploy UDI matches every other environment.
///
/// <para>
/// Nothing is done when the relation type does not exist, has an empty key, or already has
/// the expected key. The stored key may be read back as a <see cref="Guid"/> or as a
/// <see cref="string"/>, depending on the database driver.
/// </para>
/// </summary>
public class ReKeyInternalLinkRelationType : AsyncMigrationBase
{
    public ReKeyInternalLinkRelationType(IMigrationContext context)
        : base(context)
    {
    }

    protected override Task MigrateAsync()
    {
        var raw = Database.ExecuteScalar<object>(
                     "SELECT typeUniqueId FROM umbracoRelationType WHERE alias = @0",
                     "bellenorSeoInternalLink");

        Guid? currentKey = raw switch
        {
            Guid key => key,
            string s when Guid.TryParse(s, out var parsed) => parsed,
            _ => null,
        };

        if (currentKey is null || currentKey == Guid.Empty)
        {
            return Task.CompletedTask;
        }

        if (currentKey == BellenorSEOSetupHandler.LinkRelationTypeKey)
        {
            return Task.CompletedTask;
        }

        Database.Execute(
            "UPDATE umbracoRelationType SET typeUniqueId = @0 WHERE alias = @1",
            BellenorSEOSetupHandler.LinkRelationTypeKey,
            "bellenorSeoInternalLink");

        Logger.LogInformation(
            "Bellenor SEO: re-keyed '{Alias}' relation type from {OldKey} to {NewKey} " +
            "so its Deploy UDI matches every other environment.",
            "bellenorSeoInternalLink",
            currentKey.Value,
            BellenorSEOSetupHandler.LinkRelationTypeKey);

        return Task.CompletedTask;
    }
}
