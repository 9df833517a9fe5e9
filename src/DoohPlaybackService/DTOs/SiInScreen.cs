/*
 * Pairs an optional spot instance with a screen number.
 */
namespace DoohPlaybackService.DTOs;

public class SiInScreen
{
    public SpotInstance? Si { get; set; }

    public int ScreenNr { get; set; }
}
