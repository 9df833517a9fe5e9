/*
 * Contract for synchronous reads of UDC data, player locations and screen categories.
 */
namespace DoohPlaybackService.Interfaces.Communication.Rest;

public interface IPlayerClient
{
    string GetUdcFileInfo();
    string GetUdcMediaFile(Uri uri);
    List<int> GetPlayerLocations();
    int GetLeafPlayerLocationId();
    List<int> GetScreenCategoryIds(int screenNr);
}
