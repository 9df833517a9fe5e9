/*
 * Hosted background service that runs once at startup. It logs a banner with the addon name,
 * product version and process ID, and warns when the ad-serving API is mocked. It then asks the
 * process service to end every other process with the same name, so this process is the one left
 * running. ExecuteAsync returns an already completed task, so the service does no ongoing work. On
 * shutdown it logs a matching stopping banner before the base stop logic runs. Settings are read
 * through CurrentValue at each call, so reloaded configuration is picked up.
 */
using DoohPlaybackService.Interfaces.Services;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Diagnostics;
using System.Reflection;

namespace DoohPlaybackService.Services;

public sealed class DuplicateInstanceDetectionService(
    ILogger<DuplicateInstanceDetectionService> logger,
    IOptionsMonitor<Config> configOptionsMonitor,
    IProcessService processService) : BackgroundService
{

    private ILogger<DuplicateInstanceDetectionService> Logger { get; } = logger;
    private IOptionsMonitor<Config> ConfigOptionsMonitor { get; } = configOptionsMonitor;
    private IProcessService ProcessService { get; } = processService;


    /// <summary>
    /// Logs first, then lets BackgroundService.StopAsync signal the stopping token and wait for
    /// ExecuteAsync.
    /// </summary>
    public override Task StopAsync(CancellationToken cancellationToken)
    {
        LogApplicationStopping();

        return base.StopAsync(cancellationToken);
    }

    /// <summary>
    /// Does all its work synchronously. BackgroundService.StartAsync receives a finished task, so
    /// duplicates are killed before host startup continues.
    /// </summary>
    protected override Task ExecuteAsync(CancellationToken stoppingToken)
    {
        LogApplicationStarted();
        // Runs after the banner, so the log shows which PID stayed alive before others are ended.
        ProcessService.TerminateOtherProcesses();
        return Task.CompletedTask;
    }

    private void LogApplicationStarted()
    {
        var executingAssembly = Assembly.GetExecutingAssembly();
        // Reads the version resources from the assembly file on disk.
        var versionInfo = FileVersionInfo.GetVersionInfo(executingAssembly.Location);
        var currentProcess = Process.GetCurrentProcess();
        Logger.LogInformation("#################################################################################");
        Logger.LogInformation("### Started addon {AddonName} - {ProductVersion} - {ProcessId}", ConfigOptionsMonitor.CurrentValue.DoohPlaybackService.AddonName, versionInfo.ProductVersion, currentProcess.Id);
        Logger.LogInformation("#################################################################################");

        // When the mock flag is set, it is reported once per start as a warning, so test mode
        // stands out in logs.
        if (ConfigOptionsMonitor.CurrentValue.Mock.MockAdServingApi)
        {
            Logger.LogWarning(
                "AdServing API is mocked for testing mode. No actual requests to the AdServing API are performed.");
        }
    }

    private void LogApplicationStopping()
    {
        var executingAssembly = Assembly.GetExecutingAssembly();
        var versionInfo = FileVersionInfo.GetVersionInfo(executingAssembly.Location);
        var currentProcess = Process.GetCurrentProcess();
        Logger.LogInformation("#################################################################################");
        Logger.LogInformation("### Stopping addon {AddonName} - {ProductVersion} - {ProcessId}", ConfigOptionsMonitor.CurrentValue.DoohPlaybackService.AddonName, versionInfo.ProductVersion, currentProcess.Id);
        Logger.LogInformation("#################################################################################");
    }
}
