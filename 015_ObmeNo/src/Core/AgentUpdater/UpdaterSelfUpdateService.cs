using System.Runtime.Versioning;
using SolleVia.DataAgent.UpdaterPipe;
using SolleVia.DataAgent.UpdaterPipe.Security;
using SolleVia.DataAgent.UpdaterPipe.Service;
using ObmeNo.Configuration;
using Microsoft.Extensions.Hosting.WindowsServices;
using Serilog;

namespace ObmeNo.Core.AgentUpdater;

/// <summary>
/// Installs the updater a new agent version brings, and rolls it back when a rollback is asked,
/// checking again after each configured interval.
/// </summary>
internal sealed class UpdaterSelfUpdateService : BackgroundService
{
    private readonly Serilog.ILogger _logger = Log.ForContext<UpdaterSelfUpdateService>();
    private readonly AgentPaths _paths;
    private readonly UpdaterRelay _relay;
    private readonly UpdaterSelfUpdateOptions _options;
    private readonly TimeProvider _time;

    public UpdaterSelfUpdateService(
        AgentPaths paths, UpdaterRelay relay, UpdaterSelfUpdateOptions options, TimeProvider time)
    {
        _paths = paths;
        _relay = relay;
        _options = options;
        _time = time;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Yield first, so the host's startup runs to completion before this service makes its
        // first move.
        await Task.Yield();

        try
        {
            // Only the installed agent service swaps the updater.
            if (!OperatingSystem.IsWindows() || !WindowsServiceHelpers.IsWindowsService()
                || await IsAgentServiceAsync(stoppingToken) is false)
            {
                _logger.Debug("Updater self-update not started: this process is not the installed {ServiceName} service", "GWDataAgent");
                return;
            }

            UpdaterSwapLayout layout = UpdaterSwapLayout.Resolve(_paths.InstallRoot);
            // The check is on the parent of the versions folder, the Updater folder, so a machine
            // that has no updater never starts this loop.
            if (Directory.Exists(Path.GetDirectoryName(layout.InstalledUpdatersRoot)) is false)
            {
                _logger.Debug("Updater self-update not started: no updater is installed beside the agent");
                return;
            }

            // Disabled only skips installs; the loop below still runs so that rollbacks are
            // carried out.
            if (_options.Enabled is false)
            {
                _logger.Information("Installing the updater this agent version carries is switched off; rollback requests still run");
            }

            var swapper = new UpdaterSwapper(
                layout,
                new UpdaterSwapStore(layout),
                new WindowsServiceManager(),
                new WindowsFolderSecurity(),
                new WindowsUpdaterBinaries(),
                _relay,
                _options,
                "1.1.9",
                _time,
                _logger);

            await RunAsync(swapper, stoppingToken);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // Process shutdown.
        }
        catch (Exception exception)
        {
            // Installed updates keep working; only this service's own schedule stops.
            _logger.Warning(exception, "Updater self-update stopped; it resumes when the agent restarts");
        }
    }

    [SupportedOSPlatform("windows")]
    private async Task<bool> IsAgentServiceAsync(CancellationToken stoppingToken)
    {
        // This retries until the check succeeds or shutdown cancels the delay; a failure never
        // ends up treated as "not the service".
        while (true)
        {
            try
            {
                return WindowsPipeSecurity.IsCurrentProcessService("GWDataAgent");
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                _logger.Warning(
                    exception,
                    "Could not confirm this process is the {ServiceName} service; retrying in {Interval}",
                    "GWDataAgent",
                    _options.CheckInterval);
            }

            // Retries on the same interval as the regular checks.
            await Task.Delay(_options.CheckInterval, _time, stoppingToken);
        }
    }

    /// <summary>
    /// The loop and nothing else — isolated so a test drives passes against canned collaborators
    /// instead of the host's own startup.
    /// </summary>
    internal async Task RunAsync(UpdaterSwapper swapper, CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // Recovery runs first on every pass, so a swap left half done by a crash is
                // settled before any new install or rollback starts.
                await swapper.RecoverAsync(stoppingToken);
                swapper.AdoptOutsideChanges();
                swapper.DeliverReports();

                // A rollback the cloud asked for comes first, then a locally queued one, and only
                // then an install of the updater this agent version carries.
                if (_relay.TakeCommandForAgent() is { } command)
                {
                    // requested is false for cloud commands and true for local ones; the local one
                    // is never reported to the cloud.
                    await swapper.RollbackAsync(command.CommandId, lab: false, stoppingToken, command.TargetVersion);
                }
                else
                {
                    string? labRequest = swapper.TakeLabRequest();
                    if (labRequest is not null)
                    {
                        await swapper.RollbackAsync(labRequest, lab: true, stoppingToken, targetVersion: null);
                    }
                    else if (_options.Enabled)
                    {
                        await swapper.TryInstallAsync(stoppingToken);
                    }
                }

                // Refreshed after every successful pass, so the relay offers a rollback target
                // that matches the swap record on disk.
                _relay.UpdaterRollbackVersion = swapper.RollbackVersion();
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                return;
            }
            catch (Exception exception)
            {
                // One pass failing never stops the service; the next pass tries again.
                _logger.Warning(exception, "Updater self-update check failed; trying again in {Interval}", _options.CheckInterval);
            }

            // Runs after a failed pass too; a cancelled delay ends the loop by throwing to
            // ExecuteAsync.
            await Task.Delay(_options.CheckInterval, _time, stoppingToken);
        }
    }
}
