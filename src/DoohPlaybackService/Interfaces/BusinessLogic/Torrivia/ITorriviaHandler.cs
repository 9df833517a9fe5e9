/*
 * Contract that keeps live-tag snapshots by GUID in a concurrent dictionary, selects the one
 * relevant to active live tags and prunes old ones.
 */
using System.Collections.Concurrent;
using DoohPlaybackService.DTOs;
using DoohPlaybackService.DTOs.Mqtt.Torrivia;

namespace DoohPlaybackService.Interfaces.BusinessLogic.Torrivia;

public interface ITorriviaHandler
{
    ConcurrentDictionary<Guid, LiveTagsSnapshot> LiveTagsSnapshots { get; set; }
    LiveTagsSnapshot? GetRelevantLiveTagsSnapshot(List<LiveTag>? currentlyActiveLiveTags);
    void CleanupOldLiveTagsSnapshots();
}
