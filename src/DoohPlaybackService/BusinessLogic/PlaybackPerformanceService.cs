/*
 * Rates how far a Simple DOOH spot instance is ahead of or behind its daily play target, based on
 * how much of today's serving window has elapsed. RatePerformance is the entry point: it rejects
 * null and sends Simple instances to RatePerformanceSimpleType, which reads the current time from
 * the injected ITools. IsOverPerformance reuses that rating and compares actual plays against
 * expected plays. Other instance types get an empty result tagged with their type.
 */
using DoohPlaybackService.DTOs;
using DoohPlaybackService.Enums;
using DoohPlaybackService.Interfaces.BusinessLogic;
using DoohPlaybackService.Interfaces.Utilities;
using System;

namespace DoohPlaybackService.BusinessLogic
{
    public sealed class PlaybackPerformanceService : IPlaybackPerformanceService
    {
        /// <summary>
        /// Source of the current time, so ratings follow whatever clock the caller injects.
        /// </summary>
        private readonly ITools tools;


        public PlaybackPerformanceService(ITools tools)
        {
            this.tools = tools ?? throw new ArgumentNullException(nameof(tools));
        }
        public PlaybackPerformanceResult RatePerformance(DoohSpotInstance spotInstance)
        {
            if (spotInstance == null)
            {
                throw new ArgumentNullException(nameof(spotInstance));
            }

            // Only Simple instances are rated. Every other type gets a result that carries just
            // its type, with the play counts left at their defaults.
            switch (spotInstance.DoohSiType)
            {
                case DoohSiType.Simple:
                    return RatePerformanceSimpleType(spotInstance);
                default:
                    return new PlaybackPerformanceResult(spotInstance.DoohSiType);
            }
        }
        public bool IsOverPerformance(DoohSpotInstance spotInstance)
        {
            // Non-Simple instances are never over-performing, and they return here without being
            // rated.
            if(spotInstance.DoohSiType != DoohSiType.Simple)
            {
                return false;
            }

            var result = RatePerformance(spotInstance);

            // Over-performance means more plays so far than the elapsed share of the window calls
            // for. Reaching the daily target early does not count on its own.
            return result.ActualPlayTimes > result.ExpectedPlayTimes;
        }

        private PlaybackPerformanceResult RatePerformanceSimpleType(DoohSpotInstance spotInstance)
        {
            PlaybackPerformanceResult result = new(spotInstance.DoohSiType);

            if (spotInstance.DoohSiType != DoohSiType.Simple)
            {
                return result;
            }

            DateTime now = tools.DateTimeNow();

            //How many seconds left of DOOH-SI serving window
            TimeSpan remainingTime = spotInstance.ValidToTime.HasValue && spotInstance.ValidToTime.Value > now.TimeOfDay ? spotInstance.ValidToTime.Value - now.TimeOfDay : TimeSpan.Zero;

            double totalActivePlaytimeForSelectedDay = spotInstance.ValidFromTime.HasValue && spotInstance.ValidToTime.HasValue ? (spotInstance.ValidToTime.Value - spotInstance.ValidFromTime.Value).TotalSeconds : 0;

            // Despite its name, this is the elapsed part of the window. For example, with a window
            // of 08:00–18:00 (36000 s) at 13:00, 18000 s remain, so 18000 s have elapsed. Before
            // the window starts, the remaining time exceeds the total and this becomes 0.
            double remainingActivePlaytimeForSelectedDay = totalActivePlaytimeForSelectedDay > remainingTime.TotalSeconds ? totalActivePlaytimeForSelectedDay - remainingTime.TotalSeconds : 0;

            //avoid division by 0
            double remainingPercent = totalActivePlaytimeForSelectedDay != 0 ? remainingActivePlaytimeForSelectedDay / totalActivePlaytimeForSelectedDay : 0;


            result.TargetPlayTimes = spotInstance.TargetPlaytimesToday;
            // The target scaled by the elapsed share and rounded up. For example, a share of 0.5
            // with a target of 101 gives Ceiling(50.5) = 51.
            result.ExpectedPlayTimes = (int)Math.Ceiling(remainingPercent * spotInstance.TargetPlaytimesToday);
            result.ActualPlayTimes = spotInstance.PlaytimesToday;
            // Goes negative when the actual plays already exceed the target.
            result.PlayTimesLeft = spotInstance.TargetPlaytimesToday - result.ActualPlayTimes;
            result.LastCalculatedTargetPlayback = spotInstance.LastCalculatedTargetPlayback;

            return result;
        }
    }
}
