/*
 * EF Core migration that creates the AdServingPlaytimes table in the PlaytimesDbContext database.
 * The table holds one row per playback, recording the spot, the instance, the screen, start and
 * finish times, duration in seconds and whether the playback counts as played. Up creates the
 * table and a unique index, and Down drops the table again. BuildTargetModel records the whole
 * model as it stands after this migration, including the SiPlaytimes entity, which this migration
 * does not create.
 */
using System;
using DoohPlaybackService.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace DoohPlaybackService.Migrations;

[DbContext(typeof(PlaytimesDbContext))]
[Migration("20211109165419_AddAdServingPlaytimes")]
public partial class AddAdServingPlaytimes : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Every column is non-nullable. The Sqlite autoincrement annotation lets the database
        // assign Id values, so inserts can leave Id unset.
        migrationBuilder.CreateTable(
            name: "AdServingPlaytimes",
            columns: table => new
            {
                Id = table.Column<long>(nullable: false)
                    .Annotation("Sqlite:Autoincrement", true),
                SpotId = table.Column<int>(nullable: false),
                SpotInstanceId = table.Column<int>(nullable: false),
                ScreenNumber = table.Column<int>(nullable: false),
                StartingTime = table.Column<DateTime>(nullable: false),
                FinishTime = table.Column<DateTime>(nullable: false),
                PlaytimeSeconds = table.Column<double>(nullable: false),
                CountsAsPlayed = table.Column<bool>(nullable: false)
            },
            constraints: table =>
            {
                // The primary key is on Id alone.
                table.PrimaryKey("PK_AdServingPlaytimes", x => x.Id);
            });

        // A separate unique index on the same Id column as the primary key.
        migrationBuilder.CreateIndex(
            name: "IX_AdServingPlaytimes_Id",
            table: "AdServingPlaytimes",
            column: "Id",
            unique: true);
    }

    /// <summary>
    /// Dropping the table also removes its index and every stored row.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropTable(
            name: "AdServingPlaytimes");
    }

    /// <summary>
    /// The model EF Core compares against when it applies or generates migrations that follow this
    /// one. It must stay in step with Up.
    /// </summary>
    protected override void BuildTargetModel(ModelBuilder modelBuilder)
    {
#pragma warning disable 612, 618
        modelBuilder
            .HasAnnotation("ProductVersion", "2.1.0-rtm-30799");

        modelBuilder.Entity("DoohPlaybackService.Models.AdServingPlaytime", b =>
            {
                b.Property<long>("Id")
                    .ValueGeneratedOnAdd();

                b.Property<bool>("CountsAsPlayed");

                b.Property<DateTime>("FinishTime");

                b.Property<double>("PlaytimeSeconds");

                b.Property<int>("ScreenNumber");

                b.Property<int>("SpotId");

                b.Property<int>("SpotInstanceId");

                b.Property<DateTime>("StartingTime");

                b.HasKey("Id");

                b.HasIndex("Id")
                    .IsUnique();

                b.ToTable("AdServingPlaytimes");
            });

        // SiPlaytimes at this point has no fill-up columns; AddFillUp adds them.
        modelBuilder.Entity("DoohPlaybackService.Models.SiPlaytime", b =>
            {
                b.Property<long>("Id")
                    .ValueGeneratedOnAdd();

                b.Property<int>("AcutalPlaytimes");

                b.Property<bool>("CountsAsPlayed");

                b.Property<short>("DateId");

                b.Property<DateTime>("FinishTime");

                b.Property<double>("PlaytimeSeconds");

                b.Property<int>("ScreenNumber");

                b.Property<bool>("SentToServer");

                b.Property<int>("SpotId");

                b.Property<int>("SpotInstanceId");

                b.Property<DateTime>("StartingTime");

                b.Property<int>("TargetPlaytimes");

                b.HasKey("Id");

                b.HasIndex("Id")
                    .IsUnique();

                b.ToTable("SiPlaytimes");
            });
#pragma warning restore 612, 618
    }
}
