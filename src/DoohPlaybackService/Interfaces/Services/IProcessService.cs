/*
 * Contract for ending other running copies of this program.
 */
namespace DoohPlaybackService.Interfaces.Services;

public interface IProcessService 
{
    void TerminateOtherProcesses();
}
