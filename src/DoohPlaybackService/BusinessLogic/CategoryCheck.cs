/*
 * Tests whether a spot instance may play on a player by matching the category groups of both its
 * PS block and the spot instance against the player's location ids and the screen's category ids.
 * Each of the two passes when it has no groups or when any one of its groups matches, and both
 * must pass.
 */
using System.Collections.Generic;
using System.Linq;

using DoohPlaybackService.DTOs.Udc.Abstractions;

namespace DoohPlaybackService.BusinessLogic;

public static class CategoryCheck
{
    public static bool CheckCategoryGroups(UdcSpotInstance si, ICollection<int> playerLocations,
                                           ICollection<int> screenCategories,
                                           UdcPsBlock psBlock)
    {
        // Without a PS block the spot is rejected before any group is examined.
        if (psBlock == null)
        {
            return false;
        }

        return CheckPsBlockCategoryGroups(psBlock, playerLocations, screenCategories) &&
               CheckSiCategoryGroups(si, playerLocations, screenCategories);
    }

    private static bool CheckSiCategoryGroups(UdcSpotInstance si, ICollection<int> playerLocations,
                                              ICollection<int> screenCategories)
    {
        var siMatch = CheckCategoryGroupsOfEntity(si.CategoryGroups, playerLocations, screenCategories);
        return siMatch;
    }

    private static bool CheckPsBlockCategoryGroups(UdcPsBlock psBlock, ICollection<int> playerLocations,
                                                   ICollection<int> screenCategories)
    {
        var psMatch = CheckCategoryGroupsOfEntity(psBlock.CategoryGroups, playerLocations, screenCategories);
        return psMatch;
    }

    private static bool CheckCategoryGroupsOfEntity(IReadOnlyCollection<CategoryGroup> categoryGroups,
                                                    ICollection<int> playerLocations, ICollection<int> screenCategories)
    {
        // No groups means no restriction for this entity.
        if (categoryGroups.Count < 1)
        {
            return true;
        }

        return categoryGroups.Any(g =>
                                  {
                                      // A negated group matches when its location is set and
                                      // absent from the player, or when at least one of its
                                      // categories is missing from the screen; with categories {3,
                                      // 4} and screen {3}, it matches.
                                      if (g.IsNegated)
                                      {
                                          if (g.LocationId != null && g.LocationId > 0 &&
                                              !playerLocations.Contains(g.LocationId.Value))
                                          {
                                              return true;
                                          }

                                          return !g.CategoryIds.All(screenCategories.Contains);
                                      }

                                      // A LocationId that is null or not positive sets no location
                                      // constraint; a set one must be among the player locations,
                                      // and then every category must be on the screen, so an empty
                                      // CategoryIds list matches.
                                      if (g.LocationId != null && g.LocationId > 0 &&
                                          !playerLocations.Contains(g.LocationId.Value))
                                      {
                                          return false;
                                      }

                                      return g.CategoryIds.All(screenCategories.Contains);
                                  });
    }
}
