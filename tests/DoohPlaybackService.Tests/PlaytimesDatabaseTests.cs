/*
 * Checks how the playtimes reporting service stores rows in SQLite, picks which rows to send,
 * marks them sent and deletes old ones, all through one DI scope. The helper builds rows that
 * differ only in spot instance, start time and actual count, so each assertion shows how one of
 * these drives the service.
 */
using DoohPlaybackService.Exceptions;
using DoohPlaybackService.Interfaces.Services;
using DoohPlaybackService.Models;
using DoohPlaybackService.Utilities;
using Microsoft.Extensions.DependencyInjection;

namespace DoohPlaybackService.Tests;

public class PlaytimesDatabaseTests
{
    /// <summary>
    /// Every row lasts 10 seconds, targets 5 plays and takes its DateId from its start, so two rows
    /// with starts on the same day fall on the same day.
    /// </summary>
    private static SiPlaytime Playtime(int siId, DateTime start, int actual = 1) => new()
    {
        SpotId = 7, SpotInstanceId = siId, ScreenNumber = 1, StartingTime = start, FinishTime = start.AddSeconds(10),
        PlaytimeSeconds = 10, DateId = StaticTools.GetDateId(start), AcutalPlaytimes = actual, TargetPlaytimes = 5,
        CountsAsPlayed = true
    };

    [Fact]
    public void PlaytimesAreStoredOnceSentAsNewestPerDayAndDeletedWhenOld()
    {
        // With a 3-day limit, the row started 5 days ago counts as old, and the two rows started
        // minutes ago do not.
        using var services = new TestServices(new() { ["Dooh:DeleteDoohPlaytimesFromDbAfterDays"] = "3" });
        using var scope = services.Provider.CreateScope();
        var playtimes = scope.ServiceProvider.GetRequiredService<IPlaytimesReportingService>();
        var now = DateTime.Now;
        var old = now.AddDays(-5);

        // Migrate comes first so the SQLite file in the temporary folder has its tables before any
        // insert.
        playtimes.Migrate();
        playtimes.AddPlaytime(Playtime(11, now.AddMinutes(-2), 1));
        playtimes.AddPlaytime(Playtime(11, now.AddMinutes(-1), 2));
        playtimes.AddPlaytime(Playtime(12, old, 1));
        // The same spot instance with the same start as the row before is rejected, even though
        // the two rows are separate objects.
        Assert.Throws<DuplicatePlayTimeInsertionException>(() => playtimes.AddPlaytime(Playtime(11, now.AddMinutes(-1), 2)));

        // Instance 11 has two rows that day but yields one entry, the one with actual count 2, so
        // 3 rows give 2 entries.
        var toSend = playtimes.GetPlaytimesToSend();
        Assert.Equal(2, toSend.Count);
        Assert.Equal(2, toSend.Single(x => x.SpotInstanceId == 11).AcutalPlaytimes);
        Assert.Equal(2, playtimes.GetActualDoohPlaytimesForSiAndDay(11, 1, now));

        playtimes.DeleteOldPlaytimesFromDb();
        // Still 2 after the delete, so unsent rows are kept even when they are older than the
        // limit.
        Assert.Equal(2, playtimes.GetPlaytimesToSend().Count);

        playtimes.UpdateSentPlaytimes(toSend);
        Assert.Empty(playtimes.GetPlaytimesToSend());
        playtimes.DeleteOldPlaytimesFromDb();

        var db = scope.ServiceProvider.GetRequiredService<PlaytimesDbContext>();
        // Only the newest row of instance 11 was in the sent batch, so only rows with count 2 are
        // checked for the flag.
        Assert.All(db.SiPlaytimes.Where(x => x.SpotInstanceId == 11 && x.AcutalPlaytimes == 2), x => Assert.True(x.SentToServer));
        Assert.DoesNotContain(db.SiPlaytimes, x => x.SpotInstanceId == 12);
        // The two rows of instance 11 remain, including the unsent count-1 row, while the old row
        // of instance 12 was deleted once it was sent.
        Assert.Equal(2, db.SiPlaytimes.Count());
    }
}
