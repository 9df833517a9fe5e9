namespace DoohPlaybackService.Enums;

/// <summary>
/// Stored as a byte with gaps between values. A larger value means higher priority.
/// </summary>
public enum CalculationPriority : byte
{
    /// <summary>
    /// When scheduled for deactivated times for a DooH
    /// </summary>
    Low = 0,

    /// <summary>
    /// When no DooH spots are available in airtime (ad serving > live tag > guaranteed > housekeeping)
    /// </summary>
    Medium = 50,

    /// <summary>
    /// When no spots are available at all or ad serving / live tags needs to be recalculated
    /// </summary>
    High = 100
}
