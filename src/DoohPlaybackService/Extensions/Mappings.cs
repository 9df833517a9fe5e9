/*
 * Converts a player's SpotEnded message into playtime reports, and spot-instance calculation
 * results into the MQTT spot instance sent to players. The playtime mapping reads the day's stored
 * counts through the reporting service and adds the current playback to them. The MQTT mapping
 * copies the spot fields, attaches the fill-up flag and the recommendations, and appends the sync
 * iteration to Param.
 */
using DoohPlaybackService.DTOs;
using DoohPlaybackService.DTOs.Mqtt;
using DoohPlaybackService.Interfaces.Services;
using DoohPlaybackService.Models;
using DoohPlaybackService.Utilities;
using System.Linq;

namespace DoohPlaybackService.Extensions
{
    public static class Mappings
    {

        public static SiPlaytime ToSiPlaytime(this SpotEnded spotEnded, int targetPlaytimes, int screenNr, IPlaytimesReportingService playtimesReportingService)
        {
            if (spotEnded == null)
            {
                return null;
            }

            var siPlaybackReport = new SiPlaytime
            {
                SpotInstanceId = spotEnded.SpotInstanceID,
                SpotId = spotEnded.SpotID,
                CountsAsPlayed = spotEnded.CountsAsPlayed,
                StartingTime = spotEnded.StartingTime,
                FinishTime = spotEnded.FinishTime,
                PlaytimeSeconds = spotEnded.Playtime,
                ScreenNumber = screenNr,
            };

            // Playbacks that do not count leave DateId, target and playtime counts at their
            // defaults and skip the reporting-service lookups.
            if (!siPlaybackReport.CountsAsPlayed)
            {
                return siPlaybackReport;
            }

            siPlaybackReport.DateId = StaticTools.GetDateId(spotEnded.StartingTime);
            siPlaybackReport.TargetPlaytimes = targetPlaytimes;
            // The stored counts are incremented by one so they include the playback being
            // reported. With 4 stored actual and 1 stored fill-up plays, a fill-up playback
            // reports 5 and 2, and a normal one reports 5 and 1.
            siPlaybackReport.AcutalPlaytimes = playtimesReportingService.GetActualDoohPlaytimesForSiAndDay(siPlaybackReport.SpotInstanceId, screenNr, spotEnded.StartingTime) + 1;
            var fillUpPlaytimes = playtimesReportingService.GetFillUpDoohPlaytimesForSiAndDay(siPlaybackReport.SpotInstanceId, screenNr, spotEnded.StartingTime);
            siPlaybackReport.IsFillUp = spotEnded.IsDoohFillUp;
            siPlaybackReport.FillUpPlaytimes = spotEnded.IsDoohFillUp ? fillUpPlaytimes + 1 : fillUpPlaytimes;
            return siPlaybackReport;
        }

        /// <summary>
        /// Copies only the basic playback fields. Unlike ToSiPlaytime, it needs no count lookups.
        /// </summary>
        public static AdServingPlaytime ToAdServingPlaytime(this SpotEnded spotEnded, int screenNr)
        {
            if (spotEnded == null)
            {
                return null;
            }

            var adServingPlaybackReport = new AdServingPlaytime();
            adServingPlaybackReport.SpotId = spotEnded.SpotID;
            adServingPlaybackReport.SpotInstanceId = spotEnded.SpotInstanceID;
            adServingPlaybackReport.CountsAsPlayed = spotEnded.CountsAsPlayed;
            adServingPlaybackReport.StartingTime = spotEnded.StartingTime;
            adServingPlaybackReport.FinishTime = spotEnded.FinishTime;
            adServingPlaybackReport.PlaytimeSeconds = spotEnded.Playtime;
            adServingPlaybackReport.ScreenNumber = screenNr;
            return adServingPlaybackReport;
        }

        public static DTOs.Mqtt.SpotInstance ToMqttSpotInstance(this SpotInstanceCalculationResult siResult, int iteration)
        {
            // Returns null both for a null result and for a result without a spot instance.
            if (siResult?.SpotInstance == null)
            {
                return null;
            }

            // Recommendations are ordered by impressions, highest first. A nullable count sorts as
            // the lowest value, so entries without one come last. Null recommendations stay null.
            var spotInstance = new DTOs.Mqtt.SpotInstance
            {
                ContentFilename = siResult.SpotInstance.ContentFilename,
                Data1 = siResult.SpotInstance.Data1,
                Duration = siResult.SpotInstance.Duration,
                IsPreloadable = siResult.SpotInstance.IsPreloadable,
                Mute = siResult.SpotInstance.Mute,
                Param = siResult.SpotInstance.Param,
                SpotID = siResult.SpotInstance.SpotID,
                SpotInstanceID = siResult.SpotInstance.SpotInstanceID,
                SpotName = siResult.SpotInstance.SpotName,
                SpotTypeData1 = siResult.SpotInstance.SpotTypeData1,
                TypNr = siResult.SpotInstance.TypNr,
                CustomData = new CustomData
                {
                    IsDoohFillUp = siResult.IsFillUp,
                    Recommendations = siResult.Recommendations
                        ?.Select(x => new CustomDataRecommendation
                        {
                            Segment = x.Segment,
                            Impressions = x.Impressions
                        })
                        .OrderByDescending(x => x.Impressions)
                        .ToList()
                },
            };
            // The iteration is appended as a query-style pair. An empty Param with iteration 3
            // becomes "syncIteration=3", and "a=1" becomes "a=1&syncIteration=3".
            if (string.IsNullOrWhiteSpace(spotInstance.Param))
            {
                spotInstance.Param = $"syncIteration={iteration}";
            }
            else
            {
                spotInstance.Param += $"&syncIteration={iteration}";
            }

            return spotInstance;
        }

        /// <summary>
        /// Wraps a plain spot instance without recommendations, and returns null for null input.
        /// </summary>
        public static SpotInstanceCalculationResult ToSpotInstanceCalculationResult(this DTOs.SpotInstance spotInstance, bool isFillUp = false)
        {
            if (spotInstance != null)
            {
                return new SpotInstanceCalculationResult
                {
                    SpotInstance = spotInstance,
                    IsFillUp = isFillUp,
                };
            }

            return null;
        }
    }
}
