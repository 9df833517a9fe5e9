/*
 * Converts version-1 UDC data into the version-neutral UdcData model. The buffer percentage is
 * copied and each spot instance is mapped. The location properties are always set to an empty
 * object and the air time ratio to 100. Each spot instance keeps its ids, priority, conflict tags
 * and daily targets, and its seconds and percent targets are set to 0. Category groups are
 * converted both on the instance and inside each of its blocks.
 */
using System.Collections.Generic;
using System.Linq;
using DoohPlaybackService.DTOs.Udc.Abstractions;

namespace DoohPlaybackService.DTOs.Udc.Mappings
{
    public static class V1MappingExtensions
    {
        public static UdcData Abstract(this V1.UdcData versionedUdcData)
        {
            if (versionedUdcData == null)
            {
                return null;
            }

            // A null spot instance list becomes an empty list, so consumers can iterate it without
            // null checks.
            var udcData = new UdcData
            {
                SpotInstances = versionedUdcData.SpotInstances?.Abstract().ToList()
                                ?? new List<UdcSpotInstance>(),
                BufferPercentage = versionedUdcData.BufferPercentage,
                LocationCategoryProperties = new LocationCategoryProperties(),
                AirTimeRatio = 100
            };

            return udcData;
        }

        private static IEnumerable<UdcSpotInstance> Abstract(this List<V1.UdcSpotInstance> versionedSpotInstances)
        {
            // The loop runs lazily, once, when the caller's ToList is reached. The ?. guard there
            // means it only ever sees a non-null list. Null entries are skipped, so the output can
            // be shorter than the input.
            foreach (var spotInstance in versionedSpotInstances)
            {
                if (spotInstance == null)
                {
                    continue;
                }

                // DurationSec is not assigned and so stays 0. A null PsBlocks becomes an empty
                // list, and a null category list becomes an empty list through the sequence
                // mapper.
                var udcSpotInstance = new UdcSpotInstance
                {
                    SiId = spotInstance.SiId,
                    DoohPriority = spotInstance.DoohPriority,
                    ConflictTagIds = spotInstance.ConflictTagIds,
                    TargetPlaytimesPerDay = spotInstance.TargetPlaytimesPerDay,
                    TargetPlaytimesPercent = 0,
                    TargetPlaytimesSec = 0,
                    CategoryGroups = spotInstance.CategoryGroups.Abstract().ToList(),
                    PsBlocks = spotInstance.PsBlocks?.Select(x => new UdcPsBlock
                    {
                        Id = x.Id,
                        CategoryGroups = x.CategoryGroups.Abstract().ToList()
                    }).ToList() ?? new List<UdcPsBlock>()
                };
                yield return udcSpotInstance;
            }
        }

        private static IEnumerable<CategoryGroup> Abstract(this IEnumerable<V1.CategoryGroup> categoryGroups)
        {
            // A null sequence maps to an empty list. A null group inside the sequence stays a null
            // entry, because the single-group mapper returns null for it.
            return categoryGroups?.Select(x => x.Abstract()).ToList() ?? new List<CategoryGroup>();
        }

        private static CategoryGroup Abstract(this V1.CategoryGroup categoryGroup)
        {
            if (categoryGroup == null)
            {
                return null;
            }

            // CategoryIds is assigned by reference, so the new group shares the same list
            // instance.
            var newCategoryGroup = new CategoryGroup()
            {
                LocationId = categoryGroup.LocationId,
                IsNegated = categoryGroup.IsNegated,
                CategoryIds = categoryGroup.CategoryIds
            };
            return newCategoryGroup;
        }
    }
}
