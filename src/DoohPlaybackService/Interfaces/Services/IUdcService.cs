/*
 * Contract exposing UDC data, an air-time ratio and an SI's optional daily target.
 */
using DoohPlaybackService.DTOs.Udc.Abstractions;

namespace DoohPlaybackService.Interfaces.Services;

public interface IUdcService
{
    UdcData GetUdcData();
    double GetAirTimeRatioPercentage();
    int? GetTargetPlaytimesPerDay(int spotInstanceId);
}
