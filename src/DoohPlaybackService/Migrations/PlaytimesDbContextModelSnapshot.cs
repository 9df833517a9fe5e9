/*
 * EF Core's record of the current PlaytimesDbContext model, made up of the AdServingPlaytimes and
 * SiPlaytimes entities with their columns, keys and unique Id indexes. EF Core diffs the live
 * model against this snapshot to decide what a new migration must contain. It therefore has to
 * match the target model of the latest migration, AddFillUp.
 */
using DoohPlaybackService.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using System;

namespace DoohPlaybackService.Migrations
{
    [DbContext(typeof(PlaytimesDbContext))]
    partial class PlaytimesDbContextModelSnapshot : ModelSnapshot
    {
        /// <summary>
        /// Any change here without a matching migration makes EF Core's next diff omit or repeat
        /// schema changes.
        /// </summary>
        protected override void BuildModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            modelBuilder
                .HasAnnotation("ProductVersion", "2.1.0-rtm-30799");

            // Same shape as the table created by AddAdServingPlaytimes.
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

            // Includes the FillUpPlaytimes and IsFillUp columns from AddFillUp, which makes it the
            // latest shape of this table.
            modelBuilder.Entity("DoohPlaybackService.Models.SiPlaytime", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<int>("AcutalPlaytimes");

                    b.Property<bool>("CountsAsPlayed");

                    b.Property<short>("DateId");

                    b.Property<int>("FillUpPlaytimes");

                    b.Property<DateTime>("FinishTime");

                    b.Property<bool>("IsFillUp");

                    b.Property<double>("PlaytimeSeconds");

                    b.Property<int>("ScreenNumber");

                    b.Property<bool>("SentToServer");

                    b.Property<int>("SpotId");

                    b.Property<int>("SpotInstanceId");

                    b.Property<DateTime>("StartingTime");

                    b.Property<int>("TargetPlaytimes");

                    b.HasKey("Id");

                    // The unique Id index declared here matches the one the migrations create.
                    b.HasIndex("Id")
                        .IsUnique();

                    b.ToTable("SiPlaytimes");
                });
#pragma warning restore 612, 618
        }
    }
}
