/*
 * Pairs a screen number with its optional operation time range.
 */
namespace DoohPlaybackService.DTOs;

public class OperationTimeForScreen
{
    public OperationTime? OperationTime { get; set; }

    public int ScreenNr { get; set; }
}
