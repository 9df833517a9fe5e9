using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace DoohPlaybackService.Models;

// Used by EF to determine the DB provider
internal class DesignTimeDbFactory : IDesignTimeDbContextFactory<PlaytimesDbContext>
{
    public PlaytimesDbContext CreateDbContext(string[] args)
    {
        var optionsBuilder = new DbContextOptionsBuilder<PlaytimesDbContext>();
        // Both the provider and the history table name come from here, so tooling uses the same
        // PlaytimesDbContext.MigrationTable constant.
        optionsBuilder.UseSqlite(
            "dummy_string", // because it doesn't use the connection string anyway
            x => x.MigrationsHistoryTable(PlaytimesDbContext.MigrationTable)
        );

        return new PlaytimesDbContext(optionsBuilder.Options);
    }
}
