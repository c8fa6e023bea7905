/*
 * Creates the bellenorSeoPageCache table from the attributes on SeoPageCacheDto when it is absent,
 * and leaves an existing table and its columns untouched.
 */
using Umbraco.Cms.Infrastructure.Migrations;
using Bellenor.Umbraco.SEO.Infrastructure;

namespace Bellenor.Umbraco.SEO.Migrations;

/// <summary>
/// Creates the SEO page cache table.
/// </summary>
public class AddSeoPageCacheTable : AsyncMigrationBase
{
    public AddSeoPageCacheTable(IMigrationContext context)
        : base(context)
    {
    }

    protected override Task MigrateAsync()
    {
        if (TableExists("bellenorSeoPageCache") == false)
        {
            Create.Table<SeoPageCacheDto>().Do();
        }

        return Task.CompletedTask;
    }
}
