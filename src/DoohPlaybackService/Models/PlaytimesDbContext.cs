/*
 * EF Core context holding the SI and ad-serving playtime tables, with a unique index on each
 * entity's Id.
 */
using Microsoft.EntityFrameworkCore;

namespace DoohPlaybackService.Models;

public class PlaytimesDbContext : DbContext
{
    /// <summary>
    /// The design-time factory passes this name as the migrations history table, so migrations
    /// created there record into it.
    /// </summary>
    public const         string                              MigrationTable = "__EFMigrationsHistory";
    public PlaytimesDbContext(DbContextOptions<PlaytimesDbContext> options) : base(options)
    {
    }

    public DbSet<SiPlaytime>          SiPlaytimes          { get; set; }
    public DbSet<AdServingPlaytime>   AdServingPlaytimes   { get; set; }

    protected override void OnModelCreating(ModelBuilder builder)
    {
        builder.Entity<SiPlaytime>().ToTable("SiPlaytimes");
        builder.Entity<AdServingPlaytime>().ToTable("AdServingPlaytimes");

        // The index is unique, so saving two rows with the same Id in one table fails.
        builder.Entity<SiPlaytime>().HasIndex(s => s.Id).IsUnique();
        builder.Entity<AdServingPlaytime>().HasIndex(s => s.Id).IsUnique();
    }
}
