/*
 * Contract for stored play times: add DOOH and ad-serving entries, sum playout seconds since a
 * given time, count plays per SI, screen and day, pick unsent rows and mark them sent, prune old
 * rows and migrate the store. DoohService resolves it from a fresh DI scope for each save.
 */
using DoohPlaybackService.Models;

namespace DoohPlaybackService.Interfaces.Services;

public interface IPlaytimesReportingService
{
    void AddPlaytime(SiPlaytime playtime);
    void AddPlaytime(AdServingPlaytime playtime);
    double GetDoohSpotPlayoutSeconds(DateTime lookBehindDateTime);
    double GetAdServingSpotPlayoutSeconds(DateTime lookBehindDateTime);
    int GetActualNonFillUpDoohPlaytimesForSiAndDay(int spotInstanceId, int screenNr, DateTime date);
    int GetActualDoohPlaytimesForSiAndDay(int siId, int screenNr, DateTime date);
    int GetFillUpDoohPlaytimesForSiAndDay(int siId, int screenNr, DateTime date);
    void DeleteOldPlaytimesFromDb();
    List<SiPlaytime> GetPlaytimesToSend();
    void UpdateSentPlaytimes(List<SiPlaytime> playtimes);
    void Migrate();
}
