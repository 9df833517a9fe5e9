/*
 * Contract with one parameterless check that reports whether air time is available.
 */
namespace DoohPlaybackService.Interfaces.BusinessLogic;

public interface IAirTimeService
{
    bool CheckIfAirTimeIsAvailable();
}
