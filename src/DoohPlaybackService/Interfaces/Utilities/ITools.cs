/*
 * Contract for the shared helpers: clock, playlist XML loading and SI lookups, MQTT topic parsing
 * and substitution, server URIs and proxy. The UpdateOrCreate methods edit lists that callers own
 * and that are keyed by screen and split. DoohService calls them only under its calculation lock,
 * because plain lists carry no locking of their own.
 */
using System.Net;
using System.Xml;
using DoohPlaybackService.DTOs;
using DoohPlaybackService.DTOs.Udc.Abstractions;

namespace DoohPlaybackService.Interfaces.Utilities;

public interface ITools
{
    short GetDateId(DateTime date);
    bool CompareObjects(object? obj1, object? obj2);
    TimeSpan TimeSpanNow();
    /// <summary>
    /// PlaybackValidation and DoohService read the current time only through this.
    /// </summary>
    DateTime DateTimeNow();
    bool CheckForActiveLiveTags(DoohSpotInstance spotInstance, List<LiveTag> playerLiveTags);
    List<LiveTag> GetLiveTagsForXmlSi(XmlNode si);
    XmlElement LoadPlaylistXml(int screenNr);
    List<int> GetDoohSplits(int screenNr);
    void UpdateOrCreateSiIdInScreenSplit(List<SiIdInScreenSplit> siList, int siId, int screenNr, int splitNr);
    void UpdateOrCreateSiPlaybackInScreenSplit(List<SiPlaybackInScreenSplit> lastSiPlayback, int siId, int screenNr, int splitNr, DateTime? lastPlayed, DateTime? plannedFor);
    void UpdateOrCreatePrioOfScreenSplit(List<PrioOfScreenSplit> prioOfScreenSplit, int prio, int screenNr, int splitNr);
    void UpdateOrCreateDoohSiListInScreenSplit(List<DoohSiListForScreenSplit> doohSiListInScreenSplit, List<DoohSpotInstance> doohSis, int screenNr, int splitNr);
    void UpdateOrCreateSiInScreenSplit(List<SiInScreenSplit> siInScreenSplit, SpotInstanceCalculationResult siResult, int screenNr, int splitNr);
    /// <summary>
    /// DoohService passes null for the flag an event does not concern, e.g. (true, null) after
    /// publishing a spot and (null, true) when a spot will end soon.
    /// </summary>
    void UpdateOrCreateCalculationStateOfScreenSplit(List<CalculationStateOfScreenSplit> list, bool? calculatedSpot, bool? receivedSpotWillEndSoon, int screenNr, int splitNr);
    bool SiIsDoohSpot(int siId, XmlNode playlistXml, string doohAttributeName, string doohAttributeValue);
    int GetPrioOfSi(int siId, XmlElement playlistXml);
    int ExtractScreenNrFromMqttTopic(string topic);
    int ExtractSplitNrFromMqttTopic(string topic);
    OperationTime GetOperationTimeForScreenForDay(int screenNr, DateTime date);
    string SubstituteScreenAndSplitNr(string text, int screenNr, int splitNr);
    string GetPlannedSpotsPublishTopic(int screenNr, int splitNr);
    DoohSpotInstance GetDoohSpotInstanceFromPlaylistXml(int siId, List<UdcSpotInstance> udcSIs, XmlNode playlistXml, string doohAttributeName, string doohAttributeValue);
    SpotInstance GetSpotInstanceFromPlaylistXml(int spotInstanceId, int screenNr);
    /// <summary>
    /// Decided from the topic alone; DoohService skips spot calculation for such splits.
    /// </summary>
    bool SplitIsSyncFollower(string topic);
    UriBuilder GetServerHostUriBuilder(int port);
    UriBuilder GetApiServingServerHostUriBuilder();
    /// <summary>
    /// Shared by the REST clients; PlayerClient skips it for a loopback player host.
    /// </summary>
    IWebProxy GetProxy();
}
