/*
 * Immutable record form of a spot, produced from the wire model, with value-based equality and
 * init-only fields.
 */
namespace DoohPlaybackService.DTOs.AdServing;

public record AdServingSpot()
{
    public int SpotId { get; init; }
    public int SpotInstanceId { get; init; }
    public string FileName { get; init; } = null!;
    public int SpotDuration { get; init; }

    public IEnumerable<string>? TrackingStartUrls { get; init; }
    public IEnumerable<string>? TrackingCompleteUrls { get; init; }
};
