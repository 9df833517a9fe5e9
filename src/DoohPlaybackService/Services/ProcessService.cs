/*
 * Finds every process sharing the current process's name, except this one, and kills each along
 * with its child processes. It waits up to five seconds for each to exit. A failure on one process
 * is logged and does not stop the loop, and every Process handle is disposed.
 */
using DoohPlaybackService.Interfaces.Services;
using Microsoft.Extensions.Logging;
using System.Collections.Immutable;
using System.Diagnostics;

namespace DoohPlaybackService.Services;

public sealed class ProcessService(
    ILogger<ProcessService> logger) : IProcessService
{

    private ILogger<ProcessService> Logger { get; } = logger;


    public void TerminateOtherProcesses()
    {
        // The current process handle is needed only for its name and ID and is disposed when the
        // method returns.
        using var currentProcess = Process.GetCurrentProcess();
        // Matching by name alone, excluding this PID so the service never kills itself.
        var processes = Process.GetProcessesByName(currentProcess.ProcessName)
            .Where(x => x.Id != currentProcess.Id)
            .ToImmutableList();
        if (processes.Count == 0)
        {
            Logger.LogDebug("There are no other processes with the same name running.");
            return;
        }

        foreach (var process in processes)
        {
            try
            {
                Logger.LogDebug("Terminating other process - {ProcessName} (PID: {ProcessId})", process.ProcessName, process.Id);
                // true ends the whole process tree, not just the top process.
                process.Kill(true);

                Logger.LogDebug("Waiting for process to exit - {ProcessName} (PID: {ProcessId})", process.ProcessName, process.Id);
                // Returns false on timeout. The result is ignored, so a slow exit only costs up to
                // 5000 ms before moving on.
                process.WaitForExit(5000);
            }
            catch (Exception ex)
            {
                // Any exception from Kill or WaitForExit is logged here, and the loop continues
                // with the next process.
                Logger.LogError(ex, "Failed to terminate process: {ProcessName} (PID: {ProcessId})", process.ProcessName, process.Id);
            }
            finally
            {
                Logger.LogDebug("Disposing process - {ProcessName} (PID: {ProcessId})", process.ProcessName, process.Id);
                // Disposes each handle from GetProcessesByName whether or not termination
                // succeeded.
                process.Dispose();
            }
        }
    }
}
