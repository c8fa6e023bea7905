/*
 * Creates the public page cache table from the attributes on PublicSeoPageCacheDto, then adds a
 * unique index over contentKey and culture. The table and the index are checked independently, so
 * a table that exists without the index still gets it.
 */
using Umbraco.Cms.Infrastructure.Migrations;
using Bellenor.Umbraco.SEO.Infrastructure;

namespace Bellenor.Umbraco.SEO.Migrations;

/// <summary>
/// Creates the public page cache table and its unique index on content key and culture.
/// </summary>
public class AddPublicSeoPageCacheTable : AsyncMigrationBase
{
    public AddPublicSeoPageCacheTable(IMigrationContext context)
        : base(context)
    {
    }

    protected override Task MigrateAsync()
    {
        if (TableExists("bellenorSeoPublicPageCache") == false)
        {
            Create.Table<PublicSeoPageCacheDto>().Do();
        }

        // Rejects a second row for the same content key and culture.
        if (IndexExists("UX_bellenorSeoPublicPageCache_ContentKey_Culture") == false)
        {
            Create.Index("UX_bellenorSeoPublicPageCache_ContentKey_Culture")
                .OnTable("bellenorSeoPublicPageCache")
                .OnColumn("contentKey").Ascending()
                .OnColumn("culture").Ascending()
                .WithOptions().Unique()
                .Do();
        }

        return Task.CompletedTask;
    }
}
