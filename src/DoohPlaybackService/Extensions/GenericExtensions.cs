/*
 * Picks one element at random with probability proportional to a weight taken from each element.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DoohPlaybackService.Extensions
{
    public static class GenericExtensions
    {
        public static T RandomElementByWeight<T>(this IEnumerable<T> sequence, Func<T, double> weightSelector)
        {
            var totalWeight = sequence.Sum(weightSelector);
            // The sequence is enumerated twice, once to sum the weights and once to walk the
            // running total. Weights 1 and 3 with a draw of 2.5 pass 1, then reach 4 > 2.5 and
            // return the second item.
            var itemWeightIndex = new Random().NextDouble() * totalWeight;
            var currentWeightIndex = 0d;

            foreach (var item in from weightedItem in sequence select new { Value = weightedItem, Weight = weightSelector(weightedItem) })
            {
                currentWeightIndex += item.Weight;
                if (currentWeightIndex > itemWeightIndex)
                    return item.Value;
            }
            // Reached for an empty sequence or when all weights are zero, because a running total
            // of 0 is never greater than a draw of 0.
            return default(T);
        }
    }
}
