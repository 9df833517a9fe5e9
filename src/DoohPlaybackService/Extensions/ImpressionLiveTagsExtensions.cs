/*
 * Parses live-tag values reported by a player into segment and impression entries, then matches
 * and merges them for a spot instance. GetActiveLiveTagsImpressionsInfos splits each value of the
 * form "segment:count" and keeps any other value whole as its segment. BySpotInstance filters
 * those entries to the spot's own live tags, and GroupBySegment sums impressions per segment.
 * HasActiveImpressionLiveTags checks a spot's stored entries against the player's current values.
 */
using DoohPlaybackService.DTOs;
using DoohPlaybackService.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace DoohPlaybackService.Extensions
{
    internal static class ImpressionLiveTagsExtensions
    {
        /// <summary>
        /// The greedy first group makes the last colon the separator, so "a:b:12" yields segment
        /// "a:b" and count "12".
        /// </summary>
        private const string ImpressionLiveTagsPattern = @"^(.+):([0-9]+)$";

        public static IEnumerable<DoohSpotInstance.LiveTagsImpressionsInfo> GetActiveLiveTagsImpressionsInfos(this IEnumerable<LiveTag> activePlayerLiveTags)
        {
            foreach (var activePlayerLiveTag in activePlayerLiveTags)
            {
                foreach (var playerLiveTagValue in activePlayerLiveTag.Values)
                {
                    var match = Regex.Match(playerLiveTagValue, ImpressionLiveTagsPattern);
                    if (match.Success)
                    {
                        yield return new DoohSpotInstance.LiveTagsImpressionsInfo
                        {
                            Segment = match.Groups[1].Value,
                            Impressions = int.TryParse(match.Groups[2].Value, out var impressionsInt) ? impressionsInt : 0,
                            Name = activePlayerLiveTag.Name,
                            Value = playerLiveTagValue
                        };
                    }
                    else
                    {
                        // Values without a numeric suffix keep Impressions unset, which marks them
                        // for plain value matching later.
                        yield return new DoohSpotInstance.LiveTagsImpressionsInfo
                        {
                            Segment = playerLiveTagValue,
                            Name = activePlayerLiveTag.Name,
                            Value = playerLiveTagValue
                        };
                    }
                }
            }
        }

        /// <summary>
        /// Lazily yields an entry once for every spot live tag with the same name, compared
        /// case-insensitively, whose values contain a match.
        /// </summary>
        public static IEnumerable<DoohSpotInstance.LiveTagsImpressionsInfo> BySpotInstance(this IEnumerable<DoohSpotInstance.LiveTagsImpressionsInfo> activeLiveTagsImpressionsInfos, DoohSpotInstance spotInstance)
        {
            foreach (var activeLiveTagsImpressionsInfo in activeLiveTagsImpressionsInfos)
            {
                foreach (var spotInstanceLiveTag in spotInstance.LiveTags)
                {
                    if (!string.Equals(spotInstanceLiveTag.Name, activeLiveTagsImpressionsInfo.Name, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // this means that simple segmentation is possible
                    if (!activeLiveTagsImpressionsInfo.Impressions.HasValue && spotInstanceLiveTag.Values.Any(spotLiveTagValue => string.Equals(spotLiveTagValue, activeLiveTagsImpressionsInfo.Value, StringComparison.OrdinalIgnoreCase)))
                    {
                        yield return activeLiveTagsImpressionsInfo;
                    }

                    // this means that impressions segmentation is possible
                    if (activeLiveTagsImpressionsInfo.Impressions.HasValue && spotInstanceLiveTag.Values.Any(spotLiveTagValue => string.Equals(spotLiveTagValue, activeLiveTagsImpressionsInfo.Segment, StringComparison.OrdinalIgnoreCase)))
                    {
                        yield return activeLiveTagsImpressionsInfo;
                    }
                }
            }
        }

        /// <summary>
        /// Segments are grouped with the default case-sensitive comparer. Sum skips null
        /// impressions, so "x:100" and "x:50" merge to 150, and a group with no counts keeps null.
        /// Name and Value come from the first entry of each group.
        /// </summary>
        public static IEnumerable<DoohSpotInstance.LiveTagsImpressionsInfo> GroupBySegment(this IEnumerable<DoohSpotInstance.LiveTagsImpressionsInfo> liveTagsImpressionsInfos) => liveTagsImpressionsInfos.GroupBy(x => x.Segment).Select(x => new DoohSpotInstance.LiveTagsImpressionsInfo
        {
            Segment = x.Key,
            Impressions = !x.Any(y => y.Impressions.HasValue) ? (int?)null : x.Sum(y => y.Impressions),
            Name = x.First().Name,
            Value = x.First().Value
        });

        /// <summary>
        /// Throws on any null argument, and returns false when the spot has no stored active
        /// entries.
        /// </summary>
        public static bool HasActiveImpressionLiveTags(this LiveTag spotLiveTag, DoohSpotInstance spotInstance, List<LiveTag> activePlayerLiveTags)
        {
            if (spotLiveTag is null)
            {
                throw new ArgumentNullException(nameof(spotLiveTag));
            }

            if (spotInstance is null)
            {
                throw new ArgumentNullException(nameof(spotInstance));
            }

            if (activePlayerLiveTags is null)
            {
                throw new ArgumentNullException(nameof(activePlayerLiveTags));
            }

            if (spotInstance.ActiveLiveTagsImpressionsInfos is null)
            {
                return false;
            }

            if (spotInstance.ActiveLiveTagsImpressionsInfos.Count == 0)
            {
                return false;
            }

            // Collects the current values of every player tag sharing the spot tag's name. The
            // check is true if any stored entry's raw Value equals one of them,
            // case-insensitively, whatever that entry's own tag name is.
            var activePlayerLiveTagsValues = activePlayerLiveTags.Where(x => string.Equals(x.Name, spotLiveTag.Name, StringComparison.OrdinalIgnoreCase)).SelectMany(x => x.Values);

            return spotInstance.ActiveLiveTagsImpressionsInfos.Any(s => activePlayerLiveTagsValues.Any(
                    p => string.Equals(s.Value, p, StringComparison.OrdinalIgnoreCase)));
        }
    }
}
