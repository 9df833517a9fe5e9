/*
 * Picks one fill-up spot at random from the candidate DOOH spot instances, weighting each
 * candidate by its playout interval. GetNextFillUpSpot checks the config switch, delegates to
 * CalculateNextSpot and logs the outcome. CalculateNextSpot drops candidates whose interval is not
 * positive, scales each interval by the largest one, and normalises these fractions into
 * probabilities for RandomElementByWeight. The net effect is a probability proportional to the
 * interval: intervals of 30 s and 60 s give fractions 0.5 and 1.0, a sum of 1.5, and probabilities
 * 1/3 and 2/3.
 */
using DoohPlaybackService.DTOs;
using DoohPlaybackService.DTOs.FillUp;
using DoohPlaybackService.Extensions;
using DoohPlaybackService.Interfaces.BusinessLogic;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DoohPlaybackService.BusinessLogic
{
    public class FillUpService : IFillUpService
    {
        private readonly ILogger<FillUpService> logger;
        private readonly Config config;

        public FillUpService(ILogger<FillUpService> logger, IOptions<Config> config)
        {
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.config = config.Value ?? throw new ArgumentNullException(nameof(config));
        }

        /// <summary>
        /// Calculates the SpotInstance to play as fill-up.
        /// </summary>
        /// <param name="possibleSpotInstances">List of SpotInstances that are planned for playback or already
        /// played back in the next hour.</param>
        /// <returns>The SpotInstance to play as fill-up. <see langword="null"/> if there is
        /// none.</returns>
        public SpotInstance? GetNextFillUpSpot(int screenNr,
            List<DoohSpotInstance>? possibleSpotInstances)
        {
            // Any exception in the calculation is logged and turned into null, so the caller sees
            // "no fill-up spot" instead of an error.
            try
            {
                // With fill-up disabled the method returns null before any logging or calculation.
                if (!config.Dooh.FillUpDoohSpots)
                {
                    return null;
                }

                logger.LogDebug("Attempting to calculate next fill up spot for screen <{ScreenNr}>.", screenNr);

                var nextSpot = CalculateNextSpot(possibleSpotInstances);

                logger.LogInformation("Calculated next fill up spot: SI-ID <{Id}>, name <{Name}>.",
                    nextSpot?.SpotInstanceID,
                    nextSpot?.SpotName);

                return nextSpot;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to calculate next fill up spot for screen <{ScreenNr}>.", screenNr);

                return null;
            }
        }

        private SpotInstance? CalculateNextSpot(List<DoohSpotInstance>? possibleSpotInstances)
        {
            if (possibleSpotInstances == null)
            {
                return null;
            }

            // A zero or negative interval would give a zero or negative weight, so such candidates
            // are excluded up front.
            var relevantSpotInstances = possibleSpotInstances
                .Where(x => x.GetPlayoutIntervalSeconds() > 0)
                .ToList();

            if (relevantSpotInstances.Count == 0)
            {
                logger.LogDebug("No relevant spot instances found.");

                return null;
            }

            var maxInterval = relevantSpotInstances.Select(x => x.GetPlayoutIntervalSeconds()).Max();

            var relevantSis = relevantSpotInstances
                .Select(x => new SiWithIntervalFraction()
                {
                    Si = x,
                    IntervalFraction = (double)x.GetPlayoutIntervalSeconds() / maxInterval
                })
                .ToList();

            var intervalFractionSum = relevantSis.Sum(x => x.IntervalFraction);

            logger.LogDebug("Fill up variables: relevantSis <{RelevantSpotInstancesCount}>, maxInterval <{MaxInterval}>, intervalFractionSum <{IntervalFractionSum}>.",
                relevantSpotInstances.Count,
                maxInterval,
                intervalFractionSum);

            // Guards the division below, where the sum is the divisor.
            if (intervalFractionSum == 0)
            {
                return null;
            }

            var weightedRelevantSpotInstances = relevantSis
                .Select(x => new SiWithProbability()
                {
                    SpotInstance = x.Si,
                    Probability = x.IntervalFraction / intervalFractionSum
                });

            var randomSi = weightedRelevantSpotInstances.RandomElementByWeight(x => x.Probability);

            // Returns the inner SI of the chosen DoohSpotInstance, not the wrapper; null if no
            // element was picked.
            return randomSi?.SpotInstance.SI;
        }
    }
}
