using System.Collections.Concurrent;
using DoohPlaybackService.DTOs;
using DoohPlaybackService.DTOs.Mqtt.Torrivia;
using DoohPlaybackService.Interfaces.BusinessLogic.Torrivia;
using DoohPlaybackService.Utilities;

namespace DoohPlaybackService.BusinessLogic.Torrivia;

/// <summary>
/// Keeps the Torrivia live tag snapshots, keyed by Guid, and answers which one matches the live
/// tags that are active now.
/// </summary>
public class TorriviaHandler : ITorriviaHandler
{
    private readonly DoohPlaybackServiceConfig config;
    private readonly ILogger<TorriviaHandler> logger;

    public TorriviaHandler(IOptionsMonitor<Config> config, ILogger<TorriviaHandler> logger)
    {
        this.config = config.CurrentValue.DoohPlaybackService;
        this.logger = logger;
    }

    /// <summary>
    ///     ConcurrentDictionary as a thread-safe implementation for LiveTagSnapshots
    /// </summary>
    public ConcurrentDictionary<Guid, LiveTagsSnapshot> LiveTagsSnapshots { get; set; } = new();

    /// <summary>
    ///     Searches for last Torrivia live tag snapshot in respect of given live tags.
    /// </summary>
    /// <param name="currentlyActiveLiveTags">Currently active live tags of playback to find the according torrivia live tags snapshot for</param>
    /// <returns>Corresponding Torrivia live tags snapshot</returns>
    public LiveTagsSnapshot? GetRelevantLiveTagsSnapshot(List<LiveTag>? currentlyActiveLiveTags)
    {
        try
        {
            // Last() throws when nothing matches, and the catch below turns that into a null
            // result. If several snapshots match, the newest by TimeStamp wins. "== true" makes a
            // snapshot whose LiveTags is null count as no match.
            var liveTagsSnapshot = LiveTagsSnapshots
                .Where(lts => lts.Value.LiveTags?.IsEqualTo(currentlyActiveLiveTags) == true)
                .OrderBy(lts => lts.Value.TimeStamp)
                .Last();

            return liveTagsSnapshot.Value;
        }
        catch
        {
            logger.LogDebug("No relevant live tags snapshot found for currently active live tags <{@CurrentlyActiveLiveTags}>.",
                currentlyActiveLiveTags);
            return null;
        }
    }

    /// <summary>
    ///     Removes old LiveTagsSnapshots from ConcurrentDictionary.
    /// </summary>
    public void CleanupOldLiveTagsSnapshots()
    {
        try
        {
            // Keys are copied with ToList before removing, so the dictionary is not changed while
            // it is being enumerated. Example: with CleanupOldLiveTagsSnapshotsOlderThanSec = 300,
            // every snapshot stamped more than 5 minutes before now is dropped.
            var keysToRemove = LiveTagsSnapshots
                .Where(x => x.Value.TimeStamp < DateTime.Now.AddSeconds(-config.CleanupOldLiveTagsSnapshotsOlderThanSec)).Select(x => x.Key).ToList();

            var counter = 0;
            foreach (var key in keysToRemove)
            {
                var success = LiveTagsSnapshots.TryRemove(key, out _);
                // TryRemove returns false if another thread already removed the key, so the
                // counter holds only removals done here.
                if (success)
                {
                    counter++;
                }
            }

            logger.LogDebug("Deleted <{Counter}> old live tag snapshots.", counter);
        }
        catch (Exception exc)
        {
            logger.LogError(exc, "Failed to cleanup old live tag snapshots.");
        }
    }
}
