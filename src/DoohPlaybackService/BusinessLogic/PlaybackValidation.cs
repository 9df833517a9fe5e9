/*
 * Decides whether a spot instance may play at the current moment, reading the time from
 * tools.DateTimeNow(). It runs three independent checks: a deactivation window, a weekday bitmask
 * and a holidays JSON file.
 */
using System.Text.Json;
using DoohPlaybackService.Interfaces.BusinessLogic;
using DoohPlaybackService.Interfaces.Utilities;
using DoohPlaybackService.Utilities;

namespace DoohPlaybackService.BusinessLogic;

public class PlaybackValidation : IPlaybackValidation
{
    /// <summary>
    /// Bit 7 of the same weekdays byte allows an SI on holidays, while bits 0–6 are the days.
    /// </summary>
    private const byte HolidaysBit = 1 << 7;

    private readonly ITools tools;

    public PlaybackValidation(ITools tools)
    {
        this.tools = tools ?? throw new ArgumentNullException(nameof(tools));
    }

    public bool CheckIfDoohIsDeactivated(DateTime? doohIsDeactivatedFromDate, DateTime? doohIsDeactivatedToDate)
    {
        // With no bounds at all there is no deactivation window.
        if (doohIsDeactivatedFromDate == null && doohIsDeactivatedToDate == null)
        {
            return false;
        }

        var now = tools.DateTimeNow();
        // A null bound is open-ended and both ends are inclusive; e.g. from set and to null means
        // deactivated from that moment on.
        return (doohIsDeactivatedFromDate == null || doohIsDeactivatedFromDate <= now)
               && (doohIsDeactivatedToDate == null || now <= doohIsDeactivatedToDate);
    }

    /// <summary>
    ///     Bit 0 is Monday ... bit 6 is Sunday.
    /// </summary>
    public bool CheckWeekdays(byte weekdays)
    {
        // DayOfWeek counts Sunday as 0, so adding 6 mod 7 maps Monday (1) to 0 and Sunday (0) to
        // 6.
        var dayBit = ((int)tools.DateTimeNow().DayOfWeek + 6) % 7;
        return (weekdays & (1 << dayBit)) != 0;
    }

    /// <summary>
    ///     On a date listed in the holidays file (JSON array of "yyyy-MM-dd") only SIs with bit 7 set are valid.
    /// </summary>
    public bool CheckHolidays(byte weekdays, string holidaysFilePath)
    {
        // Without a holidays file every SI passes.
        if (!File.Exists(holidaysFilePath))
        {
            return true;
        }

        // The file is read on each call, and a JSON null becomes an empty list.
        var holidays = JsonSerializer.Deserialize<List<string>>(File.ReadAllText(holidaysFilePath)) ?? new List<string>();
        // This is an exact string match, so entries must have the form ToDateString produces.
        if (!holidays.Contains(tools.DateTimeNow().ToDateString()))
        {
            return true;
        }

        return (weekdays & HolidaysBit) != 0;
    }
}
