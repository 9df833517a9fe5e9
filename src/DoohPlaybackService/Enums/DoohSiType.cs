namespace DoohPlaybackService.Enums;

// Represents the DOOH SI behaviors
public enum DoohSiType : byte
{
    /// <summary>
    /// Explicit byte values; changing them changes any stored or compared number.
    /// </summary>
    Simple = 0,
    LiveTag = 1,
    GuaranteedFrequency = 2,
    ShareOfVoice = 3
}
