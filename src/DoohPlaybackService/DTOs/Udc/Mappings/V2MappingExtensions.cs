/*
 * Converts version-2 UDC data for one player location into the version-neutral UdcData model. The
 * location properties are taken from the first entry whose LcId equals the player location id. The
 * air time ratio also comes from that entry, but only when no top-level ratio is given. Spot
 * instances carry their seconds and percent targets and their duration across, while their
 * category groups and blocks are always left empty.
 */
using System.Collections.Generic;
using System.Linq;
using DoohPlaybackService.DTOs.Udc.Abstractions;

namespace DoohPlaybackService.DTOs.Udc.Mappings
{
    public static class V2MappingExtensions
    {
        public static UdcData Abstract(this V2.UdcData versionedUdcData, int playerLocationId)
        {
            if (versionedUdcData == null)
            {
                return null;
            }

            // A missing location entry gives an empty LocationCategoryProperties rather than null.
            // A top-level AirTimeRatio is used exactly as given, without the clamping applied to
            // the per-location value.
            var udcData = new UdcData
            {
                SpotInstances = versionedUdcData.SpotInstances?.Abstract().ToList()
                                ?? new List<UdcSpotInstance>(),
                BufferPercentage = versionedUdcData.BufferPercentage,
                LocationCategoryProperties = versionedUdcData.LocationCategoryProperties?
                                                 .FirstOrDefault(x => x.LcId == playerLocationId)
                                                 ?.Abstract()
                                             ?? new LocationCategoryProperties(),
                AirTimeRatio = versionedUdcData.AirTimeRatio ??
                               GetAirTimeRatioPercentage(
                                   versionedUdcData.LocationCategoryProperties,
                                   playerLocationId)
            };

            return udcData;
        }

        private static LocationCategoryProperties Abstract(this V2.LocationCategoryProperties locationCategoryProperties)
        {
            if (locationCategoryProperties == null)
            {
                return null;
            }

            // Only the two deactivation dates are copied from the versioned entry.
            var locationCategories = new LocationCategoryProperties
            {
                DeactivatedFromDate = locationCategoryProperties.DeactivatedFromDate,
                DeactivatedToDate = locationCategoryProperties.DeactivatedToDate
            };
            return locationCategories;
        }

        private static double GetAirTimeRatioPercentage(
            IEnumerable<V2.LocationCategoryProperties> locationCategoryProperties,
            int playerLocationId)
        {
            // With no matching entry, or a null ratio on it, the value is 0. The result is then
            // clamped to 0..100, so 130 becomes 100 and -5 becomes 0.
            var airTimeRatio =
                (locationCategoryProperties?.FirstOrDefault(x => playerLocationId == x.LcId)?.AirTimeRatio ?? 0);

            if (airTimeRatio < 0)
            {
                airTimeRatio = 0;
            }

            if (airTimeRatio > 100)
            {
                airTimeRatio = 100;
            }

            return airTimeRatio;
        }

        private static IEnumerable<UdcSpotInstance> Abstract(this List<V2.UdcSpotInstance> versionedSpotInstances)
        {
            // Null entries are skipped. The caller's ?. guard means the list itself is never null
            // here.
            foreach (var spotInstance in versionedSpotInstances)
            {
                if (spotInstance == null)
                {
                    continue;
                }

                // Category groups and blocks are set to empty lists. As a result, GetPsBlock on
                // these instances returns a block with Id 0 whenever the SI and its block id are
                // found in the XML.
                var udcSpotInstance = new UdcSpotInstance
                {
                    SiId = spotInstance.SiId,
                    DoohPriority = spotInstance.DoohPriority,
                    ConflictTagIds = spotInstance.ConflictTagIds,
                    TargetPlaytimesPerDay = spotInstance.TargetPlaytimesPerDay,
                    TargetPlaytimesPercent = spotInstance.TargetPlaytimesPercent,
                    TargetPlaytimesSec = spotInstance.TargetPlaytimesSec,
                    DurationSec = spotInstance.DurationSec,
                    CategoryGroups = new List<CategoryGroup>(),
                    PsBlocks = new List<UdcPsBlock>(),
                };
                yield return udcSpotInstance;
            }
        }
    }
}
