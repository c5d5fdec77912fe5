using SolleVia.DataAgent.Updater.Status;
using SolleVia.DataAgent.UpdaterPipe;
using SolleVia.DataAgent.UpdaterPipe.Service;

namespace SolleVia.DataAgent.Updater.Swap;

/// <summary>One swap to run: the command it answers and the agent executable to switch to.</summary>
/// <param name="Before">The agent's state read while waiting for it to go idle; null when it was never reached.</param>
internal sealed record SwapRequest(
    string CommandId,
    bool Lab,
    SwapKind Kind,
    string ToVersion,
    string ToExecutable,
    bool Forced,
    AgentState? Before);

/// <summary>
/// Moves the agent service from one version to another: stop, snapshot the database, switch the
/// ImagePath, and watch the new version through the health gate; a version that does not pass is
/// reverted the same way back. Each step is written to the journal before it runs, so a swap the
/// updater did not see through is finished or undone when it starts again.
/// </summary>
internal sealed class SwapEngine(
    IServiceManager services,
    SwapJournalStore journals,
    UpdaterStateStore states,
    HealthGate gate,
    StatusStore statuses,
    LabReports labReports,
    UpdaterLayout layout,
    UpdaterOptions options,
    TimeProvider time,
    Pacer pacer,
    ILogger<SwapEngine> logger)
{
    private const string Service = "GWDataAgent";

    /// <summary>A journal is resumed automatically at most this many times.</summary>
    private const int MaximumRecoveries = 1;

    private static readonly TimeSpan StopPollInterval = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Whether a journal is left that the updater will not act on by itself — an undo that
    /// failed, a journal it cannot read, or one a newer updater wrote. No new swap starts then.
    /// </summary>
    public bool IsHeld { get; private set; }

    /// <summary>Runs one swap to its end.</summary>
    /// <returns>Null when the target was kept; otherwise the reason it was not.</returns>
    public async Task<string?> RunAsync(SwapRequest request, CancellationToken cancellationToken)
    {
        var sink = SinkFor(request.Lab);
        ServiceConfiguration configuration;
        ServiceImagePath image;
        ServiceFailureActions failureActions;
        string toImagePath;
        try
        {
            configuration = services.GetConfiguration(Service);
            image = ServiceImagePath.Parse(configuration.ImagePath);
            toImagePath = image.Rewrite(request.ToExecutable, image.StateFolder);
            failureActions = services.GetFailureActions(Service);
        }
        catch (Exception exception) when (exception is ServiceControlException or FormatException)
        {
            // Nothing has been changed yet, so there is nothing to undo.
            logger.LogError(exception, "The agent service's configuration cannot be read or rewritten");
            sink.Record(request.CommandId, "failed", request.ToVersion, UpdaterReasons.SwitchFailed, request.Forced);
            return UpdaterReasons.SwitchFailed;
        }

        // The agent has to be using the folder the ImagePath names, or the snapshot would be of
        // the wrong database.
        if (request.Before is { } before && !WindowsPaths.Same(before.Agent.StateFolder, image.StateFolder))
        {
            sink.Record(request.CommandId, "failed", request.ToVersion, UpdaterReasons.StateFolderMismatch, request.Forced);
            return UpdaterReasons.StateFolderMismatch;
        }

        var operationId = Guid.NewGuid().ToString("N");
        var journal = new SwapJournal(
            operationId,
            request.CommandId,
            request.Lab,
            states.Read().Current?.Version ?? request.Before?.Agent.Version ?? "unknown",
            request.ToVersion,
            configuration.ImagePath,
            toImagePath,
            image.StateFolder,
            configuration.StartType,
            failureActions,
            Path.Combine(layout.BackupsRoot, operationId),
            BaselineOf(request.Before),
            request.Forced,
            request.Before?.Activity.Families ?? [],
            SwapStep.Stopping,
            Kind: request.Kind);
        journals.Write(journal);
        return await ContinueAsync(journal, cancellationToken);
    }

    /// <summary>
    /// Finishes or undoes a swap a journal shows was under way: a swap interrupted before the
    /// new version ran is switched back, one interrupted while it ran is reverted in full, and
    /// one whose gate had passed is committed.
    /// </summary>
    public async Task RecoverAsync(CancellationToken cancellationToken)
    {
        // Held only while such a journal is there: once an operator has cleared it, work goes on.
        IsHeld = false;
        var journal = journals.Read(
            error =>
            {
                logger.LogError(error, "The swap journal cannot be read; no swap starts until it is looked at");
                IsHeld = true;
            },
            newer =>
            {
                logger.LogError("The swap journal of {CommandId} was written by a newer updater (schema {Schema}); leaving it to that updater", newer.CommandId, newer.SchemaVersion);
                IsHeld = true;
            });
        if (journal is null)
        {
            return;
        }

        if (journal.RestoreFailed)
        {
            logger.LogError("The swap of {CommandId} could not be undone; it waits for an operator", journal.CommandId);
            IsHeld = true;
            return;
        }

        if (journal.Recoveries >= MaximumRecoveries)
        {
            await HoldAsync(journal, "the recovery budget is spent");
            return;
        }

        logger.LogWarning("Resuming the swap of {CommandId} from {Step}", journal.CommandId, journal.Step);
        journal = journal with
        {
            Recoveries = journal.Recoveries + 1,
            Step = journal.Step switch
            {
                // The new version never ran, so there is nothing to restore.
                SwapStep.Stopping or SwapStep.Snapshotting => SwapStep.RevertingSwitch,
                // The ImagePath may already name the new version, which a restart would have run.
                SwapStep.Switching or SwapStep.HealthGate => SwapStep.RevertingStop,
                _ => journal.Step,
            },
            FailureReason = journal.FailureReason ?? (journal.Step == SwapStep.Committing ? null : UpdaterReasons.Interrupted),
        };
        journals.Write(journal);
        await ContinueAsync(journal, cancellationToken);
    }

    private async Task<string?> ContinueAsync(SwapJournal journal, CancellationToken cancellationToken)
    {
        var sink = SinkFor(journal.Lab);
        var stem = ServiceImagePath.Parse(journal.FromImagePath).DatabaseStem;
        while (true)
        {
            string? failure = null;
            SwapStep next;
            try
            {
                switch (journal.Step)
                {
                    case SwapStep.Stopping:
                        Record(sink, journal, "stopping");
                        (next, failure) = await StopAsync(cancellationToken)
                            ? (SwapStep.Snapshotting, null)
                            : (SwapStep.RevertingSwitch, UpdaterReasons.StopTimeout);
                        break;

                    case SwapStep.Snapshotting:
                        try
                        {
                            DatabaseSnapshot.Take(journal.StateFolder, journal.SnapshotFolder, stem);
                            next = SwapStep.Switching;
                        }
                        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                        {
                            logger.LogError(exception, "Snapshotting the database failed");
                            (next, failure) = (SwapStep.RevertingSwitch, UpdaterReasons.SnapshotFailed);
                        }

                        break;

                    case SwapStep.Switching:
                        try
                        {
                            // While the gate watches, the service control manager must not restart the
                            // agent behind its back: the gate counts every start itself.
                            services.SetFailureActionsVerified(Service, ServiceFailureActions.None);
                            services.SetImagePathVerified(Service, journal.ToImagePath);
                            next = SwapStep.HealthGate;
                        }
                        catch (ServiceControlException exception)
                        {
                            logger.LogError(exception, "Switching the agent to {Version} failed", journal.ToVersion);
                            (next, failure) = (SwapStep.RevertingSwitch, UpdaterReasons.SwitchFailed);
                        }

                        break;

                    case SwapStep.HealthGate:
                        Record(sink, journal, "health_gate");
                        failure = await gate.RunAsync(TargetOf(journal, journal.ToVersion, journal.ToImagePath), cancellationToken);
                        next = failure is null ? SwapStep.Committing : SwapStep.RevertingStop;
                        break;

                    case SwapStep.Committing:
                        RestoreServiceSettings(journal);
                        var state = new UpdaterStateFile(
                            new InstalledVersion(journal.ToVersion, journal.ToImagePath),
                            journal.Kind == SwapKind.Upgrade ? new InstalledVersion(journal.FromVersion, journal.FromImagePath) : null);
                        states.Write(state);
                        journals.Delete();
                        Record(sink, journal, "healthy");
                        Retention.Apply(layout, options, state, logger);
                        return null;

                    case SwapStep.RevertingStop:
                        Record(sink, journal, "rolling_back");
                        if (!await StopAsync(cancellationToken) && !await KillAsync(cancellationToken))
                        {
                            return await HoldAsync(journal, "the agent does not stop");
                        }

                        next = SwapStep.RevertingRestore;
                        break;

                    case SwapStep.RevertingRestore:
                        DatabaseSnapshot.Restore(journal.SnapshotFolder, journal.StateFolder, stem);
                        next = SwapStep.RevertingSwitch;
                        break;

                    case SwapStep.RevertingSwitch:
                        services.SetImagePathVerified(Service, journal.FromImagePath);
                        RestoreServiceSettings(journal);
                        next = SwapStep.RevertingCheck;
                        break;

                    case SwapStep.RevertingCheck:
                        var check = await gate.RunAsync(TargetOf(journal, journal.FromVersion, journal.FromImagePath), cancellationToken);
                        if (check is not null)
                        {
                            return await HoldAsync(journal, "the previous version did not pass the health gate: " + check);
                        }

                        journals.Delete();
                        var reason = FirstReason(journal);
                        Record(sink, journal, "rolled_back", reason);
                        return reason;

                    default:
                        throw new InvalidOperationException($"The journal names an unknown step {journal.Step}.");
                }
            }
            catch (Exception exception) when (journal.Step >= SwapStep.RevertingStop
                && exception is ServiceControlException or SnapshotException or IOException or UnauthorizedAccessException)
            {
                logger.LogError(exception, "Undoing the swap of {CommandId} failed at {Step}", journal.CommandId, journal.Step);
                return await HoldAsync(journal, $"{journal.Step}: {exception.Message}");
            }

            journal = journal with
            {
                Step = next,
                FailureReason = failure is null ? journal.FailureReason : Append(journal.FailureReason, failure),
            };
            journals.Write(journal);
        }
    }

    /// <summary>Leaves the journal for an operator, marked as an undo that failed.</summary>
    private Task<string?> HoldAsync(SwapJournal journal, string why)
    {
        logger.LogError("The swap of {CommandId} is held: {Why}", journal.CommandId, why);
        journals.Write(journal with { RestoreFailed = true, FailureReason = Append(journal.FailureReason, why) });
        IsHeld = true;
        SinkFor(journal.Lab).Record(journal.CommandId, "failed", journal.ToVersion, UpdaterReasons.RollbackFailed, journal.Forced);
        return Task.FromResult<string?>(UpdaterReasons.RollbackFailed);
    }

    private void RestoreServiceSettings(SwapJournal journal)
    {
        services.SetFailureActionsVerified(Service, journal.OriginalFailureActions);
        services.SetStartTypeVerified(Service, journal.OriginalStartType);
    }

    private async Task<bool> StopAsync(CancellationToken cancellationToken)
    {
        services.RequestStop(Service);
        var deadline = time.GetUtcNow() + options.StopTimeout;
        while (services.GetStatus(Service).State != ServiceState.Stopped)
        {
            if (time.GetUtcNow() >= deadline)
            {
                return false;
            }

            await pacer.DelayAsync(StopPollInterval, cancellationToken);
        }

        return true;
    }

    /// <summary>Ends an agent that would not stop when asked, as an undo cannot wait on it.</summary>
    private async Task<bool> KillAsync(CancellationToken cancellationToken)
    {
        using (var process = services.OpenProcess(services.GetStatus(Service).ProcessId))
        {
            process?.Kill();
        }

        return await StopAsync(cancellationToken);
    }

    private void Record(IStatusSink sink, SwapJournal journal, string stage, string? reason = null) =>
        sink.Record(journal.CommandId, stage, journal.ToVersion, reason, journal.Forced, journal.LiveMedia);

    private IStatusSink SinkFor(bool lab) => lab ? labReports : statuses;

    private GateTarget TargetOf(SwapJournal journal, string version, string imagePath) =>
        new(version,
            WindowsPaths.FolderOf(ServiceImagePath.Parse(imagePath).Executable),
            journal.StateFolder,
            journal.Baseline,
            options.HealthGateStablePeriod);

    private static GateBaseline BaselineOf(AgentState? state) =>
        state is null
            ? new GateBaseline(false, 0, [])
            : new GateBaseline(
                state.Health.ConfigurationAppliedAt is not null,
                state.Health.ConnectorsOmitted,
                state.Health.Connectors.Where(connector => HealthGate.IsRunning(connector.State)).Select(connector => connector.Id).ToArray());

    /// <summary>The reason the swap was turned back, which leads the journal's failure chain.</summary>
    private static string? FirstReason(SwapJournal journal) => journal.FailureReason?.Split('\n')[0];

    private static string Append(string? chain, string entry) => chain is null ? entry : chain + "\n" + entry;
}
