/*
 * Wraps one optional string value of a player live tag.
 */
namespace DoohPlaybackService.DTOs;

public class PlayerLiveTagValue
{
    public string? Value { get; set; }
}
