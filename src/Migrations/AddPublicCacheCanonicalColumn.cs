/*
 * Adds the nullable isCanonical column to bellenorSeoPublicPageCache only once, returning early
 * when the column already exists, so running the migration again changes nothing.
 */
using Umbraco.Cms.Infrastructure.Migrations;

namespace Bellenor.Umbraco.SEO.Migrations;

/// <summary>
/// Adds the <c>isCanonical</c> column to <c>bellenorSeoPublicPageCache</c>.
///
/// Nullable: existing rows stay NULL.
/// </summary>
public class AddPublicCacheCanonicalColumn : AsyncMigrationBase
{
    public AddPublicCacheCanonicalColumn(IMigrationContext context)
        : base(context)
    {
    }

    protected override Task MigrateAsync()
    {
        if (ColumnExists("bellenorSeoPublicPageCache", "isCanonical"))
        {
            return Task.CompletedTask;
        }

        // SQLite gets the column through SqliteColumnHelper as raw TEXT and then returns, so the
        // fluent Alter below runs only on other databases.
        if (SqliteColumnHelper.IsSqlite(Context))
        {
            SqliteColumnHelper.AddNullableColumnRaw(Context, "bellenorSeoPublicPageCache", "isCanonical", "TEXT");
            return Task.CompletedTask;
        }

        Alter.Table("bellenorSeoPublicPageCache")
            .AddColumn("isCanonical").AsString(1).Nullable()
            .Do();
        return Task.CompletedTask;
    }
}
