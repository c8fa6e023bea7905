using Umbraco.Cms.Infrastructure.Migrations;
using Bellenor.Umbraco.SEO.Infrastructure;

namespace Bellenor.Umbraco.SEO.Migrations;

/// <summary>
/// Creates the SEO redirects table for managing URL redirects.
/// </summary>
public class AddRedirectsTable : AsyncMigrationBase
{
    public AddRedirectsTable(IMigrationContext context)
        : base(context)
    {
    }

    protected override Task MigrateAsync()
    {
        if (TableExists("bellenorSeoRedirects") == false)
        {
            Create.Table<RedirectDto>().Do();
        }

        return Task.CompletedTask;
    }
}
