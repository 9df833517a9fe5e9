using DoohPlaybackService.DTOs;

namespace DoohPlaybackService.Interfaces.BusinessLogic;

public interface IFillUpService
{
    /// <summary>
    ///     When there are no live tag si possible we need to fill up the spot remaining time with something
    /// </summary>
    /// <param name="screenNr">ScreenNr</param>
    /// <param name="possibleSpotInstances">Spot instances</param>
    /// <returns>Filled spot instance </returns>
    SpotInstance? GetNextFillUpSpot(int screenNr, List<DoohSpotInstance> possibleSpotInstances);
}
