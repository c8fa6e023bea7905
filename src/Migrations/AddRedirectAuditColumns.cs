/*
 * Adds nullable createdBy and updatedBy text columns of up to 255 characters to the redirects
 * table. Existing rows get null in both, and each column is added only if missing, so a rerun
 * after one column was created adds only the other.
 */
using Umbraco.Cms.Infrastructure.Migrations;

namespace Bellenor.Umbraco.SEO.Migrations;

/// <summary>
/// Adds CreatedBy and UpdatedBy to the redirect table for backoffice audit trails.
/// </summary>
public class AddRedirectAuditColumns : AsyncMigrationBase
{
    public AddRedirectAuditColumns(IMigrationContext context)
        : base(context)
    {
    }

    protected override Task MigrateAsync()
    {
        if (ColumnExists("bellenorSeoRedirects", "createdBy") == false)
        {
            Alter.Table("bellenorSeoRedirects")
                .AddColumn("createdBy").AsString(255).Nullable()
                .Do();
        }

        if (ColumnExists("bellenorSeoRedirects", "updatedBy") == false)
        {
            Alter.Table("bellenorSeoRedirects")
                .AddColumn("updatedBy").AsString(255).Nullable()
                .Do();
        }

        return Task.CompletedTask;
    }
}
