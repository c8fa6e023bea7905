/*
 * Adds two nullable 4000-character text columns, renderedXml and llmsMarkdownLine, to the public
 * page cache table. Each column is checked separately before it is added, so a database that
 * already has one of them only receives the other.
 */
using Umbraco.Cms.Infrastructure.Migrations;

namespace Bellenor.Umbraco.SEO.Migrations;

/// <summary>
/// Adds the renderedXml and llmsMarkdownLine columns to the public page cache table.
/// </summary>
public class AddPublicCacheRenderedColumns : AsyncMigrationBase
{
    public AddPublicCacheRenderedColumns(IMigrationContext context)
        : base(context)
    {
    }

    protected override Task MigrateAsync()
    {
        if (ColumnExists("bellenorSeoPublicPageCache", "renderedXml") == false)
        {
            Alter.Table("bellenorSeoPublicPageCache")
                .AddColumn("renderedXml").AsString(4000).Nullable()
                .Do();
        }

        if (ColumnExists("bellenorSeoPublicPageCache", "llmsMarkdownLine") == false)
        {
            Alter.Table("bellenorSeoPublicPageCache")
                .AddColumn("llmsMarkdownLine").AsString(4000).Nullable()
                .Do();
        }

        return Task.CompletedTask;
    }
}
