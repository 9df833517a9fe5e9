/*
 * Tests IPlaybackValidation with the clock set by Mock:DateTimeNow to noon on Today. The tests
 * cover the deactivation range, the weekday bitmask and the holidays file.
 */
using DoohPlaybackService.Interfaces.BusinessLogic;

namespace DoohPlaybackService.Tests;

public class PlaybackValidationTests
{
    // a Wednesday
    private const string Today = "2026-12-09";

    private static TestServices CreateServices()
        => new(new() { ["Mock:DateTimeNow"] = $"{Today}T12:00:00" });

    [Fact]
    public void DoohIsDeactivatedWhileNowLiesInTheRangeWithOpenBounds()
    {
        using var services = CreateServices();
        var validation = services.Get<IPlaybackValidation>();
        var now = new DateTime(2026, 12, 9, 12, 0, 0);

        // A null bound is open. With both bounds null, the range is treated as not set and DOOH
        // stays active.
        Assert.False(validation.CheckIfDoohIsDeactivated(null, null));
        Assert.True(validation.CheckIfDoohIsDeactivated(now.AddHours(-1), now.AddHours(1)));
        Assert.True(validation.CheckIfDoohIsDeactivated(now.AddDays(-1), null));
        Assert.True(validation.CheckIfDoohIsDeactivated(null, now.AddDays(1)));
        Assert.False(validation.CheckIfDoohIsDeactivated(now.AddHours(1), null));
        Assert.False(validation.CheckIfDoohIsDeactivated(null, now.AddHours(-1)));
    }

    [Fact]
    public void WeekdaysBitZeroIsMondayAndTodaysBitDecides()
    {
        using var services = CreateServices();
        var validation = services.Get<IPlaybackValidation>();

        // 0b0000100 is bit 2. Counting bit 0 as Monday, that is Wednesday, so this passes, and the
        // mask that clears only bit 2 fails.
        Assert.True(validation.CheckWeekdays(0b0000100));
        Assert.False(validation.CheckWeekdays(0b1111011));
    }

    [Fact]
    public void HolidaysListedTodayNeedBitSeven()
    {
        using var services = CreateServices();
        var validation = services.Get<IPlaybackValidation>();
        var path = Path.Combine(services.Folder, "holidays.json");

        // No holidays.json has been written yet, so the weekday bits alone decide.
        Assert.True(validation.CheckHolidays(0b0111_1111, path));

        services.WriteFile("holidays.json", "[\"2026-12-24\"]");
        Assert.True(validation.CheckHolidays(0b0111_1111, path));

        services.WriteFile("holidays.json", $"[\"2026-12-24\", \"{Today}\"]");
        // Once today is listed, 0b0111_1111 (all seven weekday bits) no longer passes. Bit 7
        // alone, 0b1000_0000, does pass.
        Assert.False(validation.CheckHolidays(0b0111_1111, path));
        Assert.True(validation.CheckHolidays(0b1000_0000, path));
    }
}
