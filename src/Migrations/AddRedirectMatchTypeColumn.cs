using Umbraco.Cms.Infrastructure.Migrations;

namespace Bellenor.Umbraco.SEO.Migrations;

/// <summary>
/// Adds the nullable MatchType column to bellenorSeoRedirects.
/// On SQLite the column is added with a raw ALTER TABLE statement.
/// </summary>
public class AddRedirectMatchTypeColumn : AsyncMigrationBase
{
    public AddRedirectMatchTypeColumn(IMigrationContext context)
        : base(context)
    {
    }

    protected override Task MigrateAsync()
    {
        if (ColumnExists("bellenorSeoRedirects", "matchType"))
        {
            return Task.CompletedTask;
        }

        if (SqliteColumnHelper.IsSqlite(Context))
        {
            SqliteColumnHelper.AddNullableColumnRaw(Context, "bellenorSeoRedirects", "matchType", "TEXT");
        }
        else
        {
            Alter.Table("bellenorSeoRedirects")
                .AddColumn("matchType").AsString(20).Nullable()
                .Do();
        }

        return Task.CompletedTask;
    }
}
