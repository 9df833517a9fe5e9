/*
 * Defines an Entity Framework Core migration for the playtime store. Up creates the SiPlaytimes
 * table, with an auto-incrementing long key and a unique index on that key, and Down drops the
 * table again. BuildTargetModel records the entity model as it stands once this migration is
 * applied, so the columns in Up and the properties listed there must describe the same shape.
 */
using DoohPlaybackService.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using System;

namespace DoohPlaybackService.Migrations
{
    /// <summary>
    /// The DbContext attribute binds this migration to PlaytimesDbContext, and the Migration
    /// identifier is the key EF uses to order migrations and to record which ones a database has
    /// applied.
    /// </summary>
    [DbContext(typeof(PlaytimesDbContext))]
    [Migration("20191107131638_InitialCreate")]
    public class InitialCreate : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Every column is non-nullable, so each inserted row needs a value for all of them;
            // the autoincrement annotation lets SQLite assign Id.
            migrationBuilder.CreateTable(
                name: "SiPlaytimes",
                columns: table => new
                {
                    Id = table.Column<long>(nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    AcutalPlaytimes = table.Column<int>(nullable: false),
                    TargetPlaytimes = table.Column<int>(nullable: false),
                    ScreenNumber = table.Column<int>(nullable: false),
                    StartingTime = table.Column<DateTime>(nullable: false),
                    FinishTime = table.Column<DateTime>(nullable: false),
                    PlaytimeSeconds = table.Column<double>(nullable: false),
                    DateId = table.Column<short>(nullable: false),
                    SpotId = table.Column<int>(nullable: false),
                    SpotInstanceId = table.Column<int>(nullable: false),
                    CountsAsPlayed = table.Column<bool>(nullable: false),
                    SentToServer = table.Column<bool>(nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SiPlaytimes", x => x.Id);
                });

            migrationBuilder.CreateIndex(
                name: "IX_SiPlaytimes_Id",
                table: "SiPlaytimes",
                column: "Id",
                unique: true);
        }

        /// <summary>
        /// Reverses Up, and dropping the table also removes its index and every stored row.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "SiPlaytimes");
        }

        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            modelBuilder
                .HasAnnotation("ProductVersion", "2.1.0-rtm-30799");

            // Properties are listed alphabetically here rather than in column order; the names and
            // types must still match the SiPlaytime entity.
            modelBuilder.Entity("DoohPlaybackService.Models.SiPlaytime", b =>
                {
                    // ValueGeneratedOnAdd makes EF leave Id unset on insert and read back the
                    // value the database generates.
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
        }
    }
}
