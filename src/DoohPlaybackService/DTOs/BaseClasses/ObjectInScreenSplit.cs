/*
 * Carries a screen number and a split number as two integers.
 */
namespace DoohPlaybackService.DTOs.BaseClasses
{
    public class ObjectInScreenSplit
    {
        public int ScreenNr { get; set; }
        public int SplitNr { get; set; }
    }
}
