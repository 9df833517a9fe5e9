/*
 * Provides the helper service for DOOH playback: it reads the playlist and playtimes XML files for
 * each screen, turns SI nodes plus UDC data into DoohSpotInstance objects, and keeps per
 * screen/split state lists up to date. Playlist lookups rely on a fixed nesting: an SI sits under
 * a parent holding block validity, whose parent is the block (priority and DOOH marker attribute),
 * whose parent is the PS carrying the id. Other helpers parse MQTT topics, serialize MQTT
 * messages, match live tags, decide sync-follower status, and build server URIs and the proxy from
 * configuration. The configuration is read once at construction and used by all later calls.
 */
using DoohPlaybackService.DTOs;
using DoohPlaybackService.DTOs.Mqtt;
using DoohPlaybackService.DTOs.Udc.Abstractions;
using DoohPlaybackService.Extensions;
using DoohPlaybackService.Interfaces.Utilities;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml;
using SpotInstance = DoohPlaybackService.DTOs.SpotInstance;

namespace DoohPlaybackService.Utilities
{
    /// <summary>
    /// Stateless apart from the configuration snapshot and two static locks, so instances can be
    /// shared; the two locks are process-wide and are taken only by the SI playback and
    /// calculation-state upsert methods.
    /// </summary>
    public class Tools : ITools
    {
        /// <summary>
        /// Used for debug traces, warnings on partial XML failures, and errors that are logged
        /// before being rethrown.
        /// </summary>
        private readonly ILogger<Tools> logger;
        /// <summary>
        /// The DoohPlaybackService section of the configuration, used for the data directory, the
        /// DOOH block marker and the MQTT topic template.
        /// </summary>
        private readonly DoohPlaybackServiceConfig config;
        /// <summary>
        /// The full configuration, needed for sections outside DoohPlaybackService: Mock, Dooh,
        /// Player and Common.
        /// </summary>
        private readonly Config baseConfig;

        /// <summary>
        /// Reads CurrentValue only here, so later changes seen by the options monitor do not reach
        /// this instance, including a changed Mock.DateTimeNow.
        /// </summary>
        public Tools(IOptionsMonitor<Config> config, ILogger<Tools> logger)
        {
            this.baseConfig = config.CurrentValue;
            this.config = config.CurrentValue.DoohPlaybackService;
            this.logger = logger;
        }

        #region Configuration and File Tools
        public short GetDateId(DateTime date) => StaticTools.GetDateId(date);

        /// <summary>
        /// Expects hours in characters 0-1 and minutes in characters 3-4, with seconds fixed at 0;
        /// for example "07:45" becomes 7 h 45 min. Null or empty text gives null, which
        /// CreateFromDateTime and CreateToDateTime treat as an open bound.
        /// </summary>
        public TimeSpan? GetTimespan(string? text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return null;
            }

            return new TimeSpan(Convert.ToInt32(text[..2]), Convert.ToInt32(text.Substring(3, 2)), 0);
        }

        /// <summary>
        /// Reads by fixed position: day from characters 0-1, month from 3-4, year from 6-9. The
        /// separators are ignored and the time of day is midnight. Null or empty text gives null,
        /// meaning no date limit.
        /// </summary>
        public DateTime? GetDateTime(string? text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return null;
            }

            return new DateTime(Convert.ToInt32(text.Substring(6, 4)), Convert.ToInt32(text.Substring(3, 2)), Convert.ToInt32(text[..2]));
        }

        /// <summary>
        /// Compares by serialized JSON text, ignoring case. Two objects count as equal when their
        /// Newtonsoft output matches, so string values that differ only in letter case also match.
        /// Two nulls are equal; null and non-null are not.
        /// </summary>
        public bool CompareObjects(object? obj1, object? obj2)
        {
            if (obj1 == null && obj2 == null)
            {
                return true;
            }

            if (obj1 == null || obj2 == null)
            {
                return false;
            }

            var objJson1 = JsonConvert.SerializeObject(obj1);
            var objJson2 = JsonConvert.SerializeObject(obj2);

            return String.Equals(objJson1, objJson2, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Drops fractional seconds, so 10:15:30.7 becomes 10:15:30. This reads the system clock
        /// directly, so Mock.DateTimeNow does not affect it.
        /// </summary>
        public TimeSpan TimeSpanNow() => TimeSpan.FromSeconds((int)DateTime.Now.TimeOfDay.TotalSeconds);

        /// <summary>
        /// Returns the configured mock time, when one is set, in place of the real clock. This lets
        /// callers test schedules against a fixed moment.
        /// </summary>
        public DateTime DateTimeNow() => baseConfig.Mock.DateTimeNow ?? DateTime.Now;

        /// <summary>
        /// Builds an inclusive lower bound. A null date falls back to DateTime.MinValue's day and a
        /// null time to 00:00, so a missing value leaves the range open at the start. Seconds are
        /// always 0.
        /// </summary>
        public DateTime CreateFromDateTime(DateTime? date, TimeSpan? time)
            => new(date?.Year ?? DateTime.MinValue.Year,
                   date?.Month ?? DateTime.MinValue.Month,
                   date?.Day ?? DateTime.MinValue.Day,
                   time?.Hours ?? 0,
                   time?.Minutes ?? 0,
                   0);

        /// <summary>
        /// Builds an inclusive upper bound. A null date falls back to DateTime.MaxValue's day and a
        /// null time to 23:59, with seconds always 59. A date with no time therefore covers the
        /// whole day up to 23:59:59.
        /// </summary>
        public DateTime CreateToDateTime(DateTime? date, TimeSpan? time)
            => new(date?.Year ?? DateTime.MaxValue.Year,
                   date?.Month ?? DateTime.MaxValue.Month,
                   date?.Day ?? DateTime.MaxValue.Day,
                   time?.Hours ?? 23,
                   time?.Minutes ?? 59,
                   59);

        /// <summary>
        /// An ad passes only if every live tag it lists is satisfied: the player must have a tag
        /// with the same name (ignoring case) and share at least one value with it. When
        /// impressions are enabled, a tag can also pass through HasActiveImpressionLiveTags. For
        /// example, ad tag weather=[rain,snow] with player weather=[SNOW] passes, while player
        /// weather=[sun] fails.
        /// </summary>
        public bool CheckForActiveLiveTags(DoohSpotInstance spotInstance, List<LiveTag> playerLiveTags)
        {
            if (spotInstance == null)
            {
                throw new ArgumentNullException(nameof(spotInstance));
            }

            // no live tags to evaluate
            if (spotInstance.LiveTags == null || spotInstance.LiveTags.Count < 1)
            {
                return true;
            }

            // player has no live tags yet but ad should be evaluated by them
            if (playerLiveTags == null || playerLiveTags.Count < 1)
            {
                return false;
            }

            foreach (var spotLiveTag in spotInstance.LiveTags)
            {
                var playerLiveTag = playerLiveTags.FirstOrDefault(x => string.Equals(x.Name, spotLiveTag.Name, StringComparison.OrdinalIgnoreCase));

                // player doesn't have the live tag the ad requires
                if (playerLiveTag == null)
                {
                    return false;
                }

                // evaluate impression live tags
                if (baseConfig.Dooh.UseImpressionsForPlayout &&
                    spotLiveTag.HasActiveImpressionLiveTags(spotInstance, playerLiveTags))
                {
                    continue;
                }

                // player has none of the values that the ad requires
                if (spotLiveTag.Values.All(s => !playerLiveTag.Values.Any(p => string.Equals(s, p, StringComparison.OrdinalIgnoreCase))))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Reads only the first LiveTags child of the SI and stops with break. Each element under
        /// it is a tag group: its "key" attribute becomes the name, and the inner text of each of
        /// its children becomes one value. An SI with no children or no LiveTags element yields an
        /// empty list.
        /// </summary>
        public List<LiveTag> GetLiveTagsForXmlSi(XmlNode si)
        {
            var liveTags = new List<LiveTag>();

            if (!si.HasChildNodes)
            {
                return liveTags;
            }

            foreach (XmlNode childNode in si.ChildNodes)
            {
                if (!string.Equals(childNode.Name, "LiveTags", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var tagGroups = childNode.ChildNodes;

                foreach (XmlNode tagGroup in tagGroups)
                {
                    // A group without a "key" attribute produces a LiveTag whose Name is null.
                    var tagGroupName = tagGroup.Attributes!["key"]?.Value;
                    var values = new List<string>();

                    var tagGroupChildNodes = tagGroup.ChildNodes;

                    foreach (XmlNode tagGroupChildNode in tagGroupChildNodes)
                    {
                        values.Add(tagGroupChildNode.InnerText);
                    }

                    liveTags.Add(new LiveTag { Name = tagGroupName, Values = values });
                }

                break;
            }

            return liveTags;
        }

        /// <summary>
        /// Playlist files live at DataDir/ps/default-{screenNr}.xml; LoadPlaylistXml reads the same
        /// path.
        /// </summary>
        public bool PlaylistXmlExists(int screenNr) => File.Exists(Path.Combine(config.DataDir.ToString(), "ps", $"default-{screenNr}.xml"));

        /// <summary>
        /// Playtimes files live at DataDir/playtimes/{screenNr}.xml; LoadPlaytimesXml reads the
        /// same path.
        /// </summary>
        public bool PlaytimesXmlExists(int screenNr) => File.Exists(Path.Combine(config.DataDir.ToString(), "playtimes", $"{screenNr}.xml"));

        /// <summary>
        /// Parses the whole file on every call; nothing is cached. Load errors are logged and then
        /// rethrown, so callers still see the exception.
        /// </summary>
        public XmlElement LoadPlaylistXml(int screenNr)
        {
            try
            {
                var playlistXml = new XmlDocument();
                playlistXml.Load(Path.Combine(config.DataDir.ToString(), "ps", $"default-{screenNr}.xml"));
                return playlistXml.DocumentElement!;
            }
            catch (Exception e)
            {
                logger.LogError(e, "Failed to load playlist.xml.");
                throw;
            }
        }

        /// <summary>
        /// Unlike LoadPlaylistXml, this does not log; any load or parse exception goes straight to
        /// the caller. GetOperationTimeForScreenForDay checks that the file exists first.
        /// </summary>
        public XmlElement LoadPlaytimesXml(int screenNr)
        {
            var playtimesXml = new XmlDocument();

            playtimesXml.Load(Path.Combine(config.DataDir.ToString(), "playtimes", $"{screenNr}.xml"));

            return playtimesXml.DocumentElement!;
        }

        /// <summary>
        /// Returns the "nr" of every SplitScreen whose psID points to a PS that holds a DOOH block.
        /// A missing file or any outer failure gives an empty list. A single bad SplitScreen, such
        /// as one missing its attributes, is logged as a warning and skipped, so the other splits
        /// are still returned.
        /// </summary>
        public List<int> GetDoohSplits(int screenNr)
        {
            try
            {
                var splits = new List<int>();

                if (!PlaylistXmlExists(screenNr))
                {
                    logger.LogDebug("No playlist xml for screen <{ScreenNr}> found.", screenNr);
                    return splits;
                }

                var playlistXml = LoadPlaylistXml(screenNr);

                var xmlSplits = playlistXml.SelectNodes("//SplitScreen");

                foreach (XmlNode xmlSplit in xmlSplits!)
                {
                    try
                    {
                        var psId = xmlSplit.Attributes!["psID"]!.Value;

                        if (!PsContainsDoohBlock(psId, playlistXml))
                        {
                            continue;
                        }

                        splits.Add(Convert.ToInt32(xmlSplit.Attributes!["nr"]!.Value));
                    }
                    catch (Exception e)
                    {
                        logger.LogWarning(e, "Failed to get information for one (DOOH?) split from playlist.xml.");
                    }
                }

                return splits;
            }
            catch (Exception e)
            {
                logger.LogError(e, "Failed to get the DOOH splits for screen <{screenNr}>.", screenNr);
                return new List<int>();
            }
        }

        /// <summary>
        /// Add new sp id on screen/split or update existing one.
        /// </summary>
        public void UpdateOrCreateSiIdInScreenSplit(List<SiIdInScreenSplit> siList, int siId, int screenNr, int splitNr)
        {
            // Upsert keyed by screen and split only. At most one SI id is kept per split, and a
            // new id replaces the old one.
            var existingSiInScreenSplit = siList.FirstOrDefault(x => x.ScreenNr == screenNr && x.SplitNr == splitNr);

            if (existingSiInScreenSplit == null)
            {
                siList.Add(new SiIdInScreenSplit { SiId = siId, ScreenNr = screenNr, SplitNr = splitNr });
            }
            else
            {
                existingSiInScreenSplit.SiId = siId;
            }
        }

        /// <summary>
        /// Static, so it serializes SI playback updates across all Tools instances that share a
        /// list.
        /// </summary>
        private static readonly object SiPlaybackLock = new object();

        /// <summary>
        /// Add new SI playback info on screen/split or update existing one.
        /// </summary>
        public void UpdateOrCreateSiPlaybackInScreenSplit(List<SiPlaybackInScreenSplit> siList, int siId, int screenNr, int splitNr, DateTime? lastPlaybackEnd, DateTime? lastPlanned)
        {
            lock (SiPlaybackLock)
            {
                var existingSiInScreenSplit = siList.FirstOrDefault(x => x.ScreenNr == screenNr && x.SplitNr == splitNr && x.SiId == siId);

                if (existingSiInScreenSplit == null)
                {
                    siList.Add(new SiPlaybackInScreenSplit { SiId = siId, LastPlaybackEnd = lastPlaybackEnd, LastPlanned = lastPlanned, ScreenNr = screenNr, SplitNr = splitNr });
                }
                else
                {
                    // Writes the same SiId that was just used to find the entry.
                    existingSiInScreenSplit.SiId = siId;

                    if (lastPlaybackEnd != null)
                    {
                        existingSiInScreenSplit.LastPlaybackEnd = lastPlaybackEnd;
                    }

                    if (lastPlanned != null)
                    {
                        existingSiInScreenSplit.LastPlanned = lastPlanned;
                    }
                }
            }
        }

        /// <summary>
        /// Add new priority on screen/split or update existing one.
        /// </summary>
        public void UpdateOrCreatePrioOfScreenSplit(List<PrioOfScreenSplit> siList, int prio, int screenNr, int splitNr)
        {
            var existingPrioOfIdInScreenSplit = siList.FirstOrDefault(x => x.ScreenNr == screenNr && x.SplitNr == splitNr);

            if (existingPrioOfIdInScreenSplit == null)
            {
                siList.Add(new PrioOfScreenSplit { Prio = prio, ScreenNr = screenNr, SplitNr = splitNr });
            }
            else
            {
                existingPrioOfIdInScreenSplit.Prio = prio;
            }
        }

        /// <summary>
        /// Add new SI-List (sorted by priority ASC) on screen/split or update existing one.
        /// </summary>
        public void UpdateOrCreateDoohSiListInScreenSplit(List<DoohSiListForScreenSplit> siListForScreenSplit, List<DoohSpotInstance> siList, int screenNr, int splitNr)
        {
            var existingSiInScreenSplit = siListForScreenSplit.FirstOrDefault(x => x.ScreenNr == screenNr && x.SplitNr == splitNr);

            if (existingSiInScreenSplit == null)
            {
                siListForScreenSplit.Add(new DoohSiListForScreenSplit { SiList = siList.DeepCopy(), ScreenNr = screenNr, SplitNr = splitNr });
            }
            else
            {
                existingSiInScreenSplit.SiList = siList.DeepCopy();
            }
        }

        /// <summary>
        /// Add new SI on screen/split or update existing one.
        /// </summary>
        public void UpdateOrCreateSiInScreenSplit(List<SiInScreenSplit> siList, SpotInstanceCalculationResult si, int screenNr, int splitNr)
        {
            var existingSiInScreenSplit = siList.FirstOrDefault(x => x.ScreenNr == screenNr && x.SplitNr == splitNr);

            if (existingSiInScreenSplit == null)
            {
                siList.Add(new SiInScreenSplit { SI = si, ScreenNr = screenNr, SplitNr = splitNr });
            }
            else
            {
                existingSiInScreenSplit.SI = si;
            }
        }

        /// <summary>
        /// Static, so calculation-state updates are serialized across all Tools instances.
        /// </summary>
        private static readonly object CalcStateLock = new object();

        /// <summary>
        /// A null flag means "leave unchanged" for an existing entry and "false" for a new one. For
        /// example, calling with (true, null) on a new split stores CalculatedSpot=true and
        /// ReceivedSpotWillEndSoon=false.
        /// </summary>
        public void UpdateOrCreateCalculationStateOfScreenSplit(List<CalculationStateOfScreenSplit> list, bool? calculatedSpot, bool? receivedSpotWillEndSoon, int screenNr, int splitNr)
        {
            lock (CalcStateLock)
            {
                var existingState = list.FirstOrDefault(x => x.ScreenNr == screenNr && x.SplitNr == splitNr);

                if (existingState == null)
                {
                    list.Add(new CalculationStateOfScreenSplit { CalculatedSpot = calculatedSpot ?? false, ReceivedSpotWillEndSoon = receivedSpotWillEndSoon ?? false, ScreenNr = screenNr, SplitNr = splitNr });
                }
                else
                {
                    if (calculatedSpot != null)
                    {
                        existingState.CalculatedSpot = calculatedSpot.Value;
                    }

                    if (receivedSpotWillEndSoon != null)
                    {
                        existingState.ReceivedSpotWillEndSoon = receivedSpotWillEndSoon.Value;
                    }
                }
            }
        }
        #endregion

        #region Helper for playlist xml file (QtPlayer)
        /// <summary>
        /// Throws when no SI element has this spotInstanceID. Otherwise it checks the SI's
        /// grandparent, which is the block, for the DOOH marker.
        /// </summary>
        public bool SiIsDoohSpot(int siId, XmlNode playlistXml, string doohBlockAttributeName, string doohBlockAttributeValue)
        {
            var xmlSi = playlistXml.SelectSingleNode($"//SI[@spotInstanceID='{siId}']");

            if (xmlSi == null)
            {
                throw new Exception($"SI <{siId}> could not be found in the playlist.xml.");
            }

            var xmlBlock = xmlSi.SelectSingleNode("../..");

            return BlockIsDoohBlock(xmlBlock, doohBlockAttributeName, doohBlockAttributeValue);
        }

        /// <summary>
        /// The block must carry the named attribute, or reading Value throws. The value is compared
        /// ignoring case.
        /// </summary>
        public bool BlockIsDoohBlock(XmlNode xmlBlock, string doohBlockAttributeName, string doohBlockAttributeValue)
        {
            var block = xmlBlock.Attributes![doohBlockAttributeName]!.Value;
            return string.Equals(block, doohBlockAttributeValue, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The priority is read from the SI's grandparent block. A missing "priority" attribute
        /// converts to 0, because Convert.ToInt32 of a null string returns 0. A missing SI throws,
        /// is logged and is rethrown.
        /// </summary>
        public int GetPrioOfSi(int siId, XmlElement playlistXml)
        {
            try
            {
                var xmlSi = playlistXml.SelectSingleNode($"//SI[@spotInstanceID='{siId}']");
                var xmlBlock = xmlSi!.SelectSingleNode("../..");
                var prio = Convert.ToInt32(xmlBlock!.Attributes!["priority"]?.Value);
                logger.LogDebug("Priority of SI <{SpotInstanceId}>: <{Priority}>.", siId, prio);
                return prio;
            }
            catch (Exception e)
            {
                logger.LogError(e, "Failed to get priority of SI with ID <{SpotInstanceId}>.", siId);
                throw;
            }
        }

        /// <summary>
        /// Returns the "nr" of every SplitScreen that references this PS, anywhere in the document.
        /// An empty result means no split plays that PS.
        /// </summary>
        public List<int> GetSplitsForPsId(string psId, XmlNode playlistXml)
        {
            var xmlSplits = playlistXml.SelectNodes("//SplitScreen[@psID='" + psId + "']");
            return xmlSplits!.Cast<XmlNode>().Select(split => Convert.ToInt32(split.Attributes!["nr"]!.Value)).ToList();
        }
        #endregion

        #region General Helpers
        public int ExtractScreenNrFromMqttTopic(string topic)
            => ExtractIntValueFromMqttTopic(topic, "screen");

        public int ExtractSplitNrFromMqttTopic(string topic)
            => ExtractIntValueFromMqttTopic(topic, "split");

        /// <summary>
        /// Skips the key plus one separator character and reads up to the next '/'. For example,
        /// "x/screen/3/split/1/spot" gives "3/split/1/spot" for key "screen", so 3; for "split" it
        /// gives "1/spot", so 1. The key match is the first one, ignoring case. The number must be
        /// followed by '/', otherwise Substring throws.
        /// </summary>
        private int ExtractIntValueFromMqttTopic(string topic, string key)
        {
            var index = topic.IndexOf(key, StringComparison.OrdinalIgnoreCase) + key.Length + 1;
            var textAfterKey = topic.Substring(index);
            var indexSlash = textAfterKey.IndexOf('/');
            return Convert.ToInt32(textAfterKey.Substring(0, indexSlash));
        }

        /// <summary>
        /// Returns null when the screen has no playtimes file. Otherwise it collects the PlayTime
        /// entries whose PlayDate matches day and merges them into one window. The dates are parsed
        /// with the current culture, and day must have no time part to match, because PlayDate is
        /// reduced to its date.
        /// </summary>
        public OperationTime GetOperationTimeForScreenForDay(int screenNr, DateTime day)
        {
            if (!PlaytimesXmlExists(screenNr))
            {
                logger.LogDebug("No playtimes (operation times) xml for screen <{ScreenNr}> found.", screenNr);
                return null;
            }

            var playtimesXml = LoadPlaytimesXml(screenNr);
            var xmlPlayTimes = playtimesXml.SelectNodes("//PlayTime");

            var playtimesForToday = new List<OperationTime>();

            foreach (XmlNode xmlPlaytimeNode in xmlPlayTimes!)
            {
                // Only the date part of PlayDate is compared; PlayFrom and PlayTo keep only their
                // time of day.
                var playDate = Convert.ToDateTime(xmlPlaytimeNode.Attributes!["PlayDate"]!.Value).Date;

                if (playDate != day)
                {
                    continue;
                }

                var from = Convert.ToDateTime(xmlPlaytimeNode.Attributes!["PlayFrom"]!.Value);
                var to = Convert.ToDateTime(xmlPlaytimeNode.Attributes!["PlayTo"]!.Value);

                playtimesForToday.Add(new OperationTime { From = from.TimeOfDay, To = to.TimeOfDay });
            }

            // make sure that from is the smallest and to the biggest time and not just the first and last in the list
            var operationTime = new OperationTime { From = playtimesForToday.OrderBy(x => x.From).FirstOrDefault()?.From, To = playtimesForToday.OrderByDescending(x => x.To).FirstOrDefault()?.To };

            if (playtimesForToday.Count > 1)
            {
                var playtimesToPrint = string.Join(" , ", playtimesForToday.Select(x => $"{x.From}-{x.To}"));
                logger.LogWarning("Found more than 1 operation time for screen <{ScreenNr}> for today: <{PlaytimesToPrint}>.", screenNr, playtimesToPrint);
            }

            logger.LogDebug("Operation time for screen <{ScreenNr}> for today: <{PlaytimeFrom}-{PlaytimeTo}>.", screenNr, operationTime?.From, operationTime?.To);

            return operationTime;
        }

        /// <summary>
        /// Replaces every {screenNr} and {splitNr} placeholder; text without placeholders is
        /// returned unchanged.
        /// </summary>
        public string SubstituteScreenAndSplitNr(string text, int screenNr, int splitNr)
        {
            return text.Replace("{screenNr}", screenNr.ToString()).Replace("{splitNr}", splitNr.ToString());
        }

        public string GetPlannedSpotsPublishTopic(int screenNr, int splitNr)
        {
            // replace variables
            return SubstituteScreenAndSplitNr(config.MqttTopicPublishPlannedSpots, screenNr, splitNr);
        }

        /// <summary>
        /// Removes every backslash and unquotes arrays that were embedded as JSON strings, so
        /// {"Data":"[{\"a\":1}]"} becomes {"Data":[{"a":1}]}. Backslashes inside ordinary string
        /// values are removed as well.
        /// </summary>
        public string SerializeMqttMessage(MqttMessage mqttMessage)
            => JsonConvert.SerializeObject(mqttMessage).Replace("\\", string.Empty).Replace("\"[", "[").Replace("]\"", "]");
        #endregion

        #region Playlist Calculation Tools
        /// <summary>
        /// Returns null when the SI is absent or its block is not a DOOH block. It throws when
        /// udcSIs has no entry for the SI, and throws on any missing validity attribute, because
        /// each one is read with a null-forgiving operator.
        /// </summary>
        public DoohSpotInstance GetDoohSpotInstanceFromPlaylistXml(int spotInstanceId, List<UdcSpotInstance> udcSIs, XmlNode playlistXml, string doohBlockAttributeName, string doohBlockAttributeValue)
        {
            // get node with all information about the SI
            var xmlSi = GetXmlSiFromPlaylistXml(spotInstanceId, playlistXml);

            if (xmlSi == null)
            {
                return null;
            }

            #region Get Validity for SI
            var validFromDateSi = GetDateTime(xmlSi.Attributes!["validFromDate"]!.Value);
            var validToDateSi = GetDateTime(xmlSi.Attributes!["validToDate"]!.Value);

            var validFromTimeSi = GetTimespan(xmlSi.Attributes!["validFromTime"]!.Value);
            var validToTimeSi = GetTimespan(xmlSi.Attributes!["validToTime"]!.Value);

            // Reads the SI's date-time attributes with the same "HH:mm" parser as the daily times;
            // they supply the time part of the SI's overall range.
            var validFromDateTimeSi = GetTimespan(xmlSi.Attributes!["validFromDateTime"]!.Value);
            var validToDateTimeSi = GetTimespan(xmlSi.Attributes!["validToDateTime"]!.Value);

            // Kept as the raw byte from the XML; it is copied into ValidWeekdays unchanged.
            var validWeekdaysSi = Convert.ToByte(xmlSi.Attributes!["validWeekdays"]!.Value);
            #endregion

            #region Get Validity for PS
            // Block validity comes from the SI's direct parent, not from the block that carries
            // the priority.
            var parentNode = xmlSi.SelectSingleNode("..");

            var validFromDateBlock = GetDateTime(parentNode!.Attributes!["validFromDate"]!.Value);
            var validToDateBlock = GetDateTime(parentNode.Attributes!["validToDate"]!.Value);

            var validFromTimeBlock = GetTimespan(parentNode.Attributes!["validFromTime"]!.Value);
            var validToTimeBlock = GetTimespan(parentNode.Attributes!["validToTime"]!.Value);
            #endregion

            #region Get prio of PS 
            var grandparentNode = xmlSi.SelectSingleNode("../..");
            var prio = Convert.ToInt32(grandparentNode!.Attributes!["priority"]?.Value);
            #endregion

            #region Compare Validities
            // This check comes after the validity and priority reads, so an SI in a non-DOOH block
            // still needs all of those attributes, or it throws before getting here.
            if (!BlockIsDoohBlock(grandparentNode, doohBlockAttributeName, doohBlockAttributeValue))
            {
                logger.LogDebug("SI <{SpotInstanceId}> is not in a DOOH playlist according to playlist.xml.", spotInstanceId);
                return null;
            }

            // The PS sits one level above the block; its id selects which splits play this SI.
            var psNode = grandparentNode.SelectSingleNode("..");
            var psId = psNode!.Attributes!["id"]!.Value;

            var blockValidFrom = CreateFromDateTime(validFromDateBlock, validFromTimeBlock);
            var blockValidTo = CreateToDateTime(validToDateBlock, validToTimeBlock);

            // calculate validity range of the SI
            var siValidFrom = CreateFromDateTime(validFromDateSi, validFromDateTimeSi);
            var siValidTo = CreateToDateTime(validToDateSi, validToDateTimeSi);

            // take the narrower range of block and SI
            var validFromDateTime = new List<DateTime> { blockValidFrom, siValidFrom }.Max();
            var validToDateTime = new List<DateTime> { blockValidTo, siValidTo }.Min();

            // The daily time-of-day window comes from the SI alone; block times only affect the
            // overall date-time range.
            var validFromTime = validFromTimeSi;
            var validToTime = validToTimeSi;
            #endregion

            #region Take UDC Information into Account
            // get udc values, like tag ids, duration and target playtimes
            var udcSi = udcSIs.FirstOrDefault(x => x.SiId == spotInstanceId);

            if (udcSi == null)
            {
                throw new Exception($"SI <{spotInstanceId}> could not be found in udcSIs.");
            }

            #endregion

            var spotInstance = new DoohSpotInstance
            {
                SI = GetSpotInstanceFromXmlNode(xmlSi, udcSi.DurationSec),
                Validity = new ValidityRange
                {
                    ValidFromDateTime = validFromDateTime,
                    ValidToDateTime = validToDateTime,
                    ValidFromTime = validFromTime,
                    ValidToTime = validToTime
                },
                ValidWeekdays = validWeekdaysSi,
                Priority = prio,
                ConflictTagIds = udcSi.ConflictTagIds,
                DoohPriority = udcSi.DoohPriority,
                TargetPlaytimesPerDay = udcSi.TargetPlaytimesPerDay.GetPlaytimesForToday(),
                FrequencyIntervalSec = udcSi.TargetPlaytimesSec,
                ShareOfVoicePercentage = udcSi.TargetPlaytimesPercent,
                Splits = GetSplitsForPsId(psId, playlistXml),
                LiveTags = GetLiveTagsForXmlSi(xmlSi)
            };

            return spotInstance;
        }

        /// <summary>
        /// Loads the playlist fresh and maps the SI without a UDC fallback, so a duration below 1
        /// is kept as it is. Returns null when the SI is not found.
        /// </summary>
        public SpotInstance GetSpotInstanceFromPlaylistXml(int spotInstanceId, int screenNr)
        {
            var playlistXml = LoadPlaylistXml(screenNr);

            var xmlSi = GetXmlSiFromPlaylistXml(spotInstanceId, playlistXml);

            return GetSpotInstanceFromXmlNode(xmlSi);
        }

        /// <summary>
        /// Only logs at debug level when the SI is missing, and returns null for the caller to
        /// handle.
        /// </summary>
        private XmlNode GetXmlSiFromPlaylistXml(int spotInstanceId, XmlNode playlistXml)
        {
            var xmlSi = playlistXml.SelectSingleNode($"//SI[@spotInstanceID='{spotInstanceId}']");

            if (xmlSi == null)
            {
                logger.LogDebug("SI <{SpotInstanceId}> could not be found in the playlist.xml.", spotInstanceId);
            }

            return xmlSi;
        }

        /// <summary>
        /// True when the PS with this id has a direct Block child whose DOOH marker attribute
        /// matches. XPath compares the value exactly, whereas BlockIsDoohBlock ignores case. A
        /// blank id or an unknown PS gives false.
        /// </summary>
        private bool PsContainsDoohBlock(string psId, XmlNode playlistXml)
        {
            if (string.IsNullOrWhiteSpace(psId))
            {
                return false;
            }

            var ps = playlistXml.SelectSingleNode($"//PS[@id='" + psId + "']");

            var doohXmlBlock = ps?.SelectSingleNode($"Block[@{config.DoohBlockAttributeName}='{config.DoohBlockAttributeValue}']");

            return doohXmlBlock != null;
        }

        /// <summary>
        /// Returns null for a missing node or one without attributes. Every attribute it reads must
        /// exist, or it throws. The content filename is the text of the node's first child.
        /// </summary>
        private SpotInstance GetSpotInstanceFromXmlNode(XmlNode xmlSi, int udcDurationSec = 0)
        {
            if (xmlSi?.Attributes == null)
            {
                return null;
            }

            var duration = Convert.ToInt32(xmlSi.Attributes["duration"].Value);

            // replace missing duration from playlist xml with duration from UDC
            if (duration < 1)
            {
                duration = udcDurationSec;
            }

            return new SpotInstance
            {
                ContentFilename = xmlSi.FirstChild?.InnerText,
                Data1 = xmlSi.Attributes["data1"].Value,
                Duration = duration,
                IsPreloadable = xmlSi.Attributes["isPreloadable"].Value,
                Mute = xmlSi.Attributes["mute"].Value,
                Param = xmlSi.Attributes["param"].Value,
                SpotID = xmlSi.Attributes["spotID"].Value,
                SpotInstanceID = xmlSi.Attributes["spotInstanceID"].Value,
                SpotName = xmlSi.Attributes["spotName"].Value,
                SpotTypeData1 = xmlSi.Attributes["spotTypeData1"].Value,
                TypNr = Convert.ToInt32(xmlSi.Attributes["typNr"].Value)
            };
        }

        /// <summary>
        /// Takes the screen and split numbers from the topic using ExtractIntValueFromMqttTopic, so
        /// the topic must follow that method's format.
        /// </summary>
        public bool SplitIsSyncFollower(string topic)
        {
            var screenNr = ExtractScreenNrFromMqttTopic(topic);
            var splitNr = ExtractSplitNrFromMqttTopic(topic);

            return SplitIsSyncFollower(screenNr, splitNr);
        }

        /// <summary>
        /// A split follows only when SyncGroup &gt;= 0, the master algorithm is MANUAL, and it is
        /// not the configured master split. With SyncMasterScreen=2 and SyncMasterSplit=1, split
        /// 2/1 is the master and 2/0 follows. A negative SyncMasterSplit makes even the master
        /// screen's splits followers.
        /// </summary>
        public bool SplitIsSyncFollower(int screenNr, int splitNr)
        {
            var playerCfg = baseConfig.Player;

            if (playerCfg.SyncGroup < 0 || !string.Equals(playerCfg.SyncMasterAlgorithm, "MANUAL", StringComparison.OrdinalIgnoreCase) || (playerCfg.SyncMasterScreen == screenNr && playerCfg.SyncMasterSplit >= 0 && playerCfg.SyncMasterSplit == splitNr))
            {
                return false;
            }

            return true;
        }
        #endregion

        #region Hosts and Proxy
        public bool TryGetHostFromUriString(string uriString, out string host)
        {
            // remove slash at the end
            uriString = uriString.TrimEnd('/');

            // check if full uri is given
            var uriCreated = Uri.TryCreate(uriString, UriKind.Absolute, out var uri);
            // The scheme check is needed because strings such as "srv:8080" also parse as absolute
            // URIs with "srv" as their scheme.
            if (uriCreated && (uriString.StartsWith(Uri.UriSchemeHttps) || uriString.StartsWith(Uri.UriSchemeHttp)))
            {
                host = uri.Host;
                return true;
            }

            // check if uri is given without scheme and port
            var indexPort = uriString.IndexOf(':');
            if (indexPort == -1)
            {
                host = uriString;
                return false;
            }

            // otherwise uri is given without protocol but with port
            host = uriString[..indexPort];
            return true;
        }

        /// <summary>
        /// The port that an uri string names ("host:port" or "scheme://host:port"), else -1 (the scheme's default port).
        /// </summary>
        private static int GetPortFromUriString(string uriString)
            => int.TryParse(uriString.TrimEnd('/').Split(':').Last(), out var port) ? port : -1;

        /// <summary>
        /// Create an uri builder based on the server host that is stored in the common config.
        /// </summary>
        public UriBuilder GetServerHostUriBuilder(int port)
        {
            var uriBuilder = new UriBuilder
            {
                // set base info
                Scheme = baseConfig.Common.Https ? Uri.UriSchemeHttps : Uri.UriSchemeHttp,
                Host = baseConfig.Common.Server
            };

            // check if host is a full uri and change host name and port accordingly (can happen when people fill out the config incorrectly)
            if (TryGetHostFromUriString(baseConfig.Common.Server, out var host))
            {
                uriBuilder.Host = host;
                // When Server is "srv:8080", the host becomes srv and the port 8080, instead of
                // UriBuilder holding "srv:8080" as the host.
                uriBuilder.Port = GetPortFromUriString(baseConfig.Common.Server);
            }

            // change port if it is set
            if (port > 0)
            {
                uriBuilder.Port = port;
            }

            return uriBuilder;
        }

        /// <summary>
        /// Create an uri builder based on the ad serving server host, falling back to the server host that is stored in the common config.
        /// </summary>
        public UriBuilder GetApiServingServerHostUriBuilder()
        {
            if (string.IsNullOrWhiteSpace(baseConfig.DoohPlaybackService.AdServingServerHost))
            {
                return GetServerHostUriBuilder(baseConfig.DoohPlaybackService.AdServingServerPort);
            }

            // create Uri builder
            var uriBuilder = new UriBuilder
            {
                // set base info
                Scheme = baseConfig.Common.Https ? Uri.UriSchemeHttps : Uri.UriSchemeHttp,
                Host = baseConfig.DoohPlaybackService.AdServingServerHost
            };

            // check if host is a full uri and change host name and port accordingly (can happen when people fill out the config incorrectly)
            if (TryGetHostFromUriString(baseConfig.DoohPlaybackService.AdServingServerHost, out var host))
            {
                uriBuilder.Host = host;
                uriBuilder.Port = GetPortFromUriString(baseConfig.DoohPlaybackService.AdServingServerHost);
            }

            // change port if it is set
            if (baseConfig.DoohPlaybackService.AdServingServerPort > 0)
            {
                uriBuilder.Port = baseConfig.DoohPlaybackService.AdServingServerPort;
            }

            return uriBuilder;
        }

        /// <summary>
        /// If there is a proxy server in the configuration return a web proxy for it.
        /// </summary>
        public IWebProxy GetProxy()
        {
            // leave, if no proxy is set
            if (string.IsNullOrWhiteSpace(baseConfig.Common.Proxy))
            {
                return null;
            }

            logger.LogInformation("Use proxy server <{Proxy}> for generic reporting.", baseConfig.Common.Proxy);
            var webProxy = new WebProxy(baseConfig.Common.Proxy);

            // leave, if no proxy credentials are set
            if (string.IsNullOrWhiteSpace(baseConfig.Common.ProxyUser))
            {
                return webProxy;
            }

            logger.LogInformation("Set proxy credentials: username <{ProxyUser}>.", baseConfig.Common.ProxyUser);
            webProxy.Credentials = new NetworkCredential(baseConfig.Common.ProxyUser, baseConfig.Common.ProxyPass);
            
            return webProxy;
        }
        #endregion
    }
}
