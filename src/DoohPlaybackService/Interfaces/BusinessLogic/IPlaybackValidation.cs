/*
 * Contract of boolean checks for a DOOH deactivation date range, a weekdays byte, and holidays
 * read from a file path.
 */
namespace DoohPlaybackService.Interfaces.BusinessLogic;

public interface IPlaybackValidation
{
    bool CheckIfDoohIsDeactivated(DateTime? doohIsDeactivatedFromDate, DateTime? doohIsDeactivatedToDate);
    bool CheckWeekdays(byte weekdays);
    bool CheckHolidays(byte weekdays, string holidaysFilePath);
}
