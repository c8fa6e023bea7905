/*
 * Helpers for migrations that must detect SQLite and add a column with hand-written SQL instead of
 * the fluent builder.
 */
using Umbraco.Cms.Infrastructure.Migrations;

namespace Bellenor.Umbraco.SEO.Migrations;

internal static class SqliteColumnHelper
{
    public static bool IsSqlite(IMigrationContext context)
    {
        // Detection checks whether the SQL syntax provider's type name contains Sqlite, ignoring
        // case.
        return context.Database.SqlContext.SqlSyntax.GetType().Name.Contains("Sqlite", StringComparison.OrdinalIgnoreCase);
    }

    public static void AddNullableColumnRaw(IMigrationContext context, string table, string column, string sqlColumnType)
    {
        context.Database.Execute($"ALTER TABLE {table} ADD COLUMN {column} {sqlColumnType} NULL");
    }
}
