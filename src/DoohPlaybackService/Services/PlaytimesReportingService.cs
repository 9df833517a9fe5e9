/*
 * Stores playback intervals for two kinds of spots in a local EF Core database and answers
 * reporting queries over them. Every public method that touches the context takes one static lock,
 * so database access is serialized across all instances. Inserts are rejected when an identical
 * interval exists. Daily counts come from the latest counted entry per spot instance, screen and
 * day. The newest entry of each such group is sent in batches, then marked sent, and groups whose
 * newest entry was sent and has aged out are purged. Migrate applies pending EF migrations.
 */
using DoohPlaybackService.Exceptions;
using DoohPlaybackService.Interfaces.Services;
using DoohPlaybackService.Interfaces.Utilities;
using DoohPlaybackService.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DoohPlaybackService.Services;

internal sealed class PlaytimesReportingService : IPlaytimesReportingService
{
    /// <summary>
    /// Static, so every instance in the process shares it; an EF Core DbContext does not support
    /// concurrent use, and the lock also keeps each duplicate check and its insert together.
    /// </summary>
    private static readonly object DbLock = new object();

    private readonly Microsoft.Extensions.Logging.ILogger<PlaytimesReportingBackgroundService> logger;
    private readonly ITools tools;
    private readonly PlaytimesDbContext db;
    private readonly Config config;

    public PlaytimesReportingService(Microsoft.Extensions.Logging.ILogger<PlaytimesReportingBackgroundService> logger, PlaytimesDbContext db, ITools tools, IOptions<Config> configOptions)
    {
        this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        this.db = db ?? throw new ArgumentNullException(nameof(db));
        this.tools = tools ?? throw new ArgumentNullException(nameof(tools));
        this.config = configOptions?.Value ?? throw new ArgumentNullException(nameof(configOptions));
    }

    public void AddPlaytime(SiPlaytime playtime)
    {
        lock (DbLock)
        {
            // perform validations
            var sameEntryQuery = db
                .SiPlaytimes
                .Where(x => x.SpotInstanceId == playtime.SpotInstanceId)
                .Where(x => x.ScreenNumber == playtime.ScreenNumber)
                .Where(x => x.StartingTime == playtime.StartingTime)
                .Where(x => x.FinishTime == playtime.FinishTime);

            // A duplicate is an exact match on spot instance, screen, start and finish; an
            // overlapping interval with different bounds is still accepted. The exception is
            // thrown before Add, so nothing is saved.
            if (sameEntryQuery.Any())
            {
                throw new DuplicatePlayTimeInsertionException($"There is already an play time of SI <{playtime.SpotInstanceId}> between <{playtime.StartingTime}> and <{playtime.FinishTime}> on screen <{playtime.ScreenNumber}>.");
            }

            db.Add(playtime);
            db.SaveChanges();
        }
    }

    /// <summary>
    /// Same check and insert as the SiPlaytime overload, against the ad-serving table.
    /// </summary>
    public void AddPlaytime(AdServingPlaytime playtime)
    {
        lock (DbLock)
        {
            // perform validations
            var sameEntryQuery = db
                .AdServingPlaytimes
                .Where(x => x.SpotInstanceId == playtime.SpotInstanceId)
                .Where(x => x.ScreenNumber == playtime.ScreenNumber)
                .Where(x => x.StartingTime == playtime.StartingTime)
                .Where(x => x.FinishTime == playtime.FinishTime);

            if (sameEntryQuery.Any())
            {
                throw new DuplicatePlayTimeInsertionException($"There is already an play time of SI <{playtime.SpotInstanceId}> between <{playtime.StartingTime}> and <{playtime.FinishTime}> on screen <{playtime.ScreenNumber}>.");
            }
            db.Add(playtime);
            db.SaveChanges();
        }
    }

    /// <summary>
    /// Sums PlaytimeSeconds of counted entries that start after the cutoff, then adds only the part
    /// of a straddling entry that lies after it. Example: cutoff 10:00:00 and a counted entry from
    /// 09:59:50 to 10:00:20 adds 20 seconds on top of the sum.
    /// </summary>
    public double GetDoohSpotPlayoutSeconds(DateTime lookBehindDateTime)
    {
        lock (DbLock)
        {
            var playoutSeconds = db
                .SiPlaytimes
                .Where(x => x.StartingTime > lookBehindDateTime && x.CountsAsPlayed)
                .Sum(x => x.PlaytimeSeconds);

            var entryOverlapping = db
                .SiPlaytimes
                .FirstOrDefault(x => x.StartingTime < lookBehindDateTime && x.FinishTime > lookBehindDateTime && x.CountsAsPlayed);
            if (entryOverlapping == null)
            {
                return playoutSeconds;
            }

            var overlappingSeconds = (entryOverlapping.FinishTime - lookBehindDateTime).TotalSeconds;

            return playoutSeconds + overlappingSeconds;
        }
    }
    
    /// <summary>
    /// Same calculation as GetDoohSpotPlayoutSeconds, over ad-serving entries.
    /// </summary>
    public double GetAdServingSpotPlayoutSeconds(DateTime lookBehindDateTime)
    {
        lock (DbLock)
        {
            var playoutSeconds = db
                .AdServingPlaytimes
                .Where(x => x.StartingTime > lookBehindDateTime && x.CountsAsPlayed)
                .Sum(x => x.PlaytimeSeconds);

            var entryOverlapping = db
                .AdServingPlaytimes
                .FirstOrDefault(x => x.StartingTime < lookBehindDateTime && x.FinishTime > lookBehindDateTime && x.CountsAsPlayed);
            if (entryOverlapping == null)
            {
                return playoutSeconds;
            }

            var overlappingSeconds = (entryOverlapping.FinishTime - lookBehindDateTime).TotalSeconds;

            return playoutSeconds + overlappingSeconds;
        }
    }

    /// <summary>
    /// Reads the day's total from the latest counted entry rather than summing entries. Any
    /// exception is logged and returns 0, so a read failure looks the same to the caller as a day
    /// with no plays.
    /// </summary>
    public int GetActualNonFillUpDoohPlaytimesForSiAndDay(int siId, int screenNr, DateTime date)
    {
        int actualPlaytimes;

        try
        {
            lock (DbLock)
            {
                var lastEntry = GetLastEntry(siId, screenNr, date);
                if (lastEntry == null)
                {
                    logger.LogDebug("Last known playtimes count for SI <{siId}>: <0>.", siId);
                    return 0;
                }

                // Fill-ups are part of the actual count, so removing them leaves the regular
                // plays. Example: actual 12 and fill-up 3 give 9.
                actualPlaytimes = lastEntry.AcutalPlaytimes - lastEntry.FillUpPlaytimes;
                logger.LogDebug("Last known non-fill-up playtimes count for SI <{siId}>: <{count}> (actual: <{actualPlaytimes}>, fill-up <{fillUpPlaytimes}>).", siId, actualPlaytimes, lastEntry.AcutalPlaytimes, lastEntry.FillUpPlaytimes);
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Last known playtimes count for SI <{SpotInstanceId}> could not be read from addon db.", siId);
            actualPlaytimes = 0;
        }

        return actualPlaytimes;
    }
    
    public int GetActualDoohPlaytimesForSiAndDay(int siId, int screenNr, DateTime date)
    {
        int actualPlaytimes;

        try
        {
            lock (DbLock)
            {
                // A missing entry yields 0 through the null-conditional and the coalesce.
                actualPlaytimes = GetLastEntry(siId, screenNr, date)?.AcutalPlaytimes ?? 0;
                logger.LogDebug("Last known playtimes count for SI <{siId}>: <{count}>.", siId, actualPlaytimes);
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Last known playtimes count for SI <{siId}> could not be read from addon db.", siId);
            actualPlaytimes = 0;
        }

        return actualPlaytimes;
    }

    public int GetFillUpDoohPlaytimesForSiAndDay(int siId, int screenNr, DateTime date)
    {
        int fillUpPlaytimes;
        try
        {
            lock (DbLock)
            {
                // Same lookup as GetActualDoohPlaytimesForSiAndDay, returning the fill-up counter
                // instead.
                fillUpPlaytimes = GetLastEntry(siId, screenNr, date)?.FillUpPlaytimes ?? 0;
                logger.LogDebug("Last known fill-up count for SI <{SpotInstanceId}>: <{Count}>.", siId, fillUpPlaytimes);
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Last known fill-up count for SI <{SpotInstanceId}> could not be read from addon db.", siId);
            fillUpPlaytimes = 0;
        }

        return fillUpPlaytimes;
    }

    /// <summary>
    /// Loads every SiPlaytime into memory and groups by day, spot instance and screen. A whole
    /// group is removed only when its newest entry by FinishTime is marked sent and started more
    /// than DeleteDoohPlaytimesFromDbAfterDays days ago. Example: with 7 days, a group whose newest
    /// entry started 8 days ago and is sent is removed entirely, while a group whose newest entry
    /// is unsent is kept. Failures are logged and swallowed.
    /// </summary>
    public void DeleteOldPlaytimesFromDb()
    {
        try
        {
            lock (DbLock)
            {
                var playtimes = db.SiPlaytimes.ToList();
                var newestPlaytimesOfEachDay = playtimes
                    .GroupBy(x => new { x.DateId, x.SpotInstanceId, x.ScreenNumber })
                    .Select(x => x.ToList().OrderByDescending(y => y.FinishTime).ToList())
                    .Select(x => x.First())
                    .ToList();

                var entriesToDelete = playtimes
                    .Where(x => newestPlaytimesOfEachDay.Any(
                        y => y.DateId == x.DateId && y.SpotInstanceId == x.SpotInstanceId && y.ScreenNumber == x.ScreenNumber
                            && y.StartingTime.AddDays(config.Dooh.DeleteDoohPlaytimesFromDbAfterDays) < DateTime.Now && y.SentToServer))
                    .ToList();

                // SaveChanges runs only when something was removed, but the count is logged either
                // way, including 0.
                if (entriesToDelete.Count > 0)
                {
                    foreach (var entry in entriesToDelete)
                    {
                        db.SiPlaytimes.Remove(entry);
                    }

                    db.SaveChanges();
                }

                logger.LogInformation("Deleted <{Count}> playtime entries from local addon db.", entriesToDelete.Count);
            }
        }
        catch (Exception e)
        {
            logger.LogError(e, "Failed to delete old playtimes from addon db");
        }
    }

    /// <summary>
    /// Keeps only the newest entry of each day, spot instance and screen group. The unsent filter
    /// runs after that choice, so a group whose newest entry is already sent contributes nothing
    /// even if older entries are unsent. Unlike most methods here, exceptions are not caught.
    /// </summary>
    public List<SiPlaytime> GetPlaytimesToSend()
    {
        lock (DbLock)
        {
            var result = db
                .SiPlaytimes
                .GroupBy(x => new { x.DateId, x.SpotInstanceId, x.ScreenNumber })
                .Select(x => x.ToList().OrderByDescending(y => y.FinishTime).ToList())
                .Select(x => x.First())
                .AsEnumerable()
                .Where(x => !x.SentToServer)
                .Take(config.Dooh.SendDoohPlaytimesReportBatchSize)
                .ToList();
            logger.LogInformation("Got {count} playtimes to send to server.", result.Count);
            logger.LogDebug("Playtimes to send: <{@PlayTimes}>.", result);

            return result;
        }
    }

    /// <summary>
    /// Marks rows as sent by Id; duplicate ids are collapsed and ids not found in the database are
    /// ignored. On failure nothing is marked, so GetPlaytimesToSend returns the same entries again.
    /// </summary>
    public void UpdateSentPlaytimes(List<SiPlaytime> playtimes)
    {
        try
        {
            lock (DbLock)
            {
                var playtimeIds = playtimes.Select(x => x.Id).Distinct().ToList();
                var playtimesDb = db.SiPlaytimes.Where(x => playtimeIds.Contains(x.Id)).ToList();
                foreach (var playtime in playtimesDb)
                {
                    // These are tracked entities, so SaveChanges persists the flag. A sent newest
                    // entry is also what allows DeleteOldPlaytimesFromDb to purge its group.
                    playtime.SentToServer = true;
                }

                db.SaveChanges();
                logger.LogInformation("Updated 'SentToServer' status of playtimes in local addon db.");
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to updated 'SentToServer' status of playtimes in local addon db.");
        }
    }

    /// <summary>
    /// Errors are logged and not rethrown, so the caller continues even when the schema could not
    /// be updated.
    /// </summary>
    public void Migrate()
    {
        try
        {
            lock (DbLock)
            {
                logger.LogInformation("Migrating database...");
                db.Database.Migrate();
                logger.LogInformation("Database is migrated successfully.");
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error occurred on migrating db");
        }
    }

    /// <summary>
    /// Called only from inside the lock held by its callers. Maps the date to a DateId through
    /// tools, then picks the counted entry with the latest StartingTime; returns null when none
    /// exists.
    /// </summary>
    private SiPlaytime? GetLastEntry(int siId, int screenNr, DateTime date)
    {
        var dateId = tools.GetDateId(date);
        return db
                   .SiPlaytimes
                   .Where(x => x.CountsAsPlayed)
                   .Where(x => x.SpotInstanceId == siId)
                   .Where(x => x.ScreenNumber == screenNr)
                   .Where(x => x.DateId == dateId)
                   .OrderByDescending(y => y.StartingTime)
                   .FirstOrDefault();
    }
}
