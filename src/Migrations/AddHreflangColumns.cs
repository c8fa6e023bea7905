using Umbraco.Cms.Infrastructure.Migrations;

namespace Bellenor.Umbraco.SEO.Migrations;

/// <summary>
/// Multi-language SEO migration: adds <c>culture</c> and <c>isXDefault</c> columns to
/// <c>bellenorSeoPageCache</c> and swaps the unique index from <c>contentKey</c> to the
/// composite key (<c>contentKey</c>, <c>culture</c>). Existing rows are backfilled with
/// <c>culture = ''</c> (invariant).
/// </summary>
public class AddHreflangColumns : AsyncMigrationBase
{
    public AddHreflangColumns(IMigrationContext context)
        : base(context)
    {
    }

    protected override Task MigrateAsync()
    {
        if (!ColumnExists("bellenorSeoPageCache", "culture"))
        {
            Alter.Table("bellenorSeoPageCache")
                .AddColumn("culture").AsString(10).NotNullable().WithDefaultValue("")
                .Do();
        }

        if (!ColumnExists("bellenorSeoPageCache", "isXDefault"))
        {
            Alter.Table("bellenorSeoPageCache")
                .AddColumn("isXDefault").AsBoolean().NotNullable().WithDefaultValue(false)
                .Do();
        }

        if (IndexExists("UX_bellenorSeoPageCache_ContentKey"))
        {
            Delete.Index("UX_bellenorSeoPageCache_ContentKey")
                .OnTable("bellenorSeoPageCache")
                .Do();
        }

        if (!IndexExists("UX_bellenorSeoPageCache_ContentKey_Culture"))
        {
            Create.Index("UX_bellenorSeoPageCache_ContentKey_Culture")
                .OnTable("bellenorSeoPageCache")
                .OnColumn("contentKey").Ascending()
                .OnColumn("culture").Ascending()
                .WithOptions().Unique()
                .Do();
        }

        return Task.CompletedTask;
    }
}
