/*
 * Adds nullable schemaPageType (100 characters) and schemaStatus (20 characters) columns to the
 * bellenorSeoPageCache table, not the public cache table. Each column is created only when absent,
 * so the step can run against a database that already has either one.
 */
using Umbraco.Cms.Infrastructure.Migrations;

namespace Bellenor.Umbraco.SEO.Migrations;

/// <summary>
/// Adds SchemaPageType and SchemaStatus columns to the SEO page cache table.
/// </summary>
public class AddSchemaStatusColumns : AsyncMigrationBase
{
    public AddSchemaStatusColumns(IMigrationContext context)
        : base(context)
    {
    }

    protected override Task MigrateAsync()
    {
        if (ColumnExists("bellenorSeoPageCache", "schemaPageType") == false)
        {
            Alter.Table("bellenorSeoPageCache")
                .AddColumn("schemaPageType").AsString(100).Nullable()
                .Do();
        }

        if (ColumnExists("bellenorSeoPageCache", "schemaStatus") == false)
        {
            Alter.Table("bellenorSeoPageCache")
                .AddColumn("schemaStatus").AsString(20).Nullable()
                .Do();
        }

        return Task.CompletedTask;
    }
}
