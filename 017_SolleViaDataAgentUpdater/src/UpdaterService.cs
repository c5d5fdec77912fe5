using Microsoft.Extensions.Hosting;
using SolleVia.DataAgent.Updater.Agent;
using SolleVia.DataAgent.Updater.Lab;
using SolleVia.DataAgent.Updater.Staging;
using SolleVia.DataAgent.Updater.Status;
using SolleVia.DataAgent.Updater.Swap;
using SolleVia.DataAgent.UpdaterPipe;

namespace SolleVia.DataAgent.Updater;

/// <summary>
/// The updater's service loop: settles a swap left half done, then on every pass takes a queued
/// lab command, or else asks the agent for its state and runs the command it carries, and
/// hands the agent the reports the cloud has not acknowledged.
/// </summary>
internal sealed class UpdaterService(
    AgentChannel agent,
    StatusStore statuses,
    LabQueue lab,
    CommandProcessor processor,
    SwapEngine swap,
    PayloadStager stager,
    UpdaterOptions options,
    Pacer pacer,
    ILogger<UpdaterService> logger) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // A report reaches the agent as soon as it is recorded, not only on the next pass.
        statuses.ReportRecorded += () => _ = DeliverQuietlyAsync(stoppingToken);
        stager.RemoveAbandonedStaging();

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await PassAsync(stoppingToken);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                return;
            }
            catch (Exception exception)
            {
                logger.LogError(exception, "The updater pass failed; trying again in {Interval}", options.PollInterval);
            }

            await pacer.DelayAsync(options.PollInterval, stoppingToken);
        }
    }

    internal async Task PassAsync(CancellationToken cancellationToken)
    {
        // Recovery comes first, so no command starts over a swap left half done.
        await swap.RecoverAsync(cancellationToken);
        if (swap.IsHeld)
        {
            return;
        }

        if (lab.TryTake() is { } labCommand)
        {
            await RunAsync(() => processor.RunLabAsync(labCommand, cancellationToken));
            return;
        }

        agent.Ready = true;
        UpdaterResponse response;
        try
        {
            response = await agent.GetStateAsync(cancellationToken);
        }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested && AgentChannel.IsUnreachable(exception))
        {
            logger.LogDebug(exception, "The agent is not reachable");
            return;
        }

        if (response.Acknowledgement is { } acknowledgement)
        {
            statuses.Acknowledge(acknowledgement);
        }

        await DeliverAsync(cancellationToken);
        if (response.Command is { } command && !statuses.IsHandled(command.CommandId))
        {
            await RunAsync(() => processor.RunAsync(command, cancellationToken));
        }
    }

    private async Task RunAsync(Func<Task> run)
    {
        agent.Ready = false;
        try
        {
            await run();
        }
        finally
        {
            agent.Ready = true;
        }
    }

    /// <summary>Hands the agent every report the cloud has not acknowledged, oldest first.</summary>
    private async Task DeliverAsync(CancellationToken cancellationToken)
    {
        foreach (var report in statuses.Unacknowledged())
        {
            var response = await agent.SendStatusAsync(report, cancellationToken);
            if (response.Acknowledgement is { } acknowledgement)
            {
                statuses.Acknowledge(acknowledgement);
            }

            switch (response.Outcome)
            {
                case "invalid":
                    // The agent will never take it, so keeping it would only resend it forever.
                    statuses.Drop(report);
                    break;
                case "backlog_full":
                    return;
            }
        }
    }

    private async Task DeliverQuietlyAsync(CancellationToken cancellationToken)
    {
        try
        {
            await DeliverAsync(cancellationToken);
        }
        catch (Exception exception) when (cancellationToken.IsCancellationRequested || AgentChannel.IsUnreachable(exception))
        {
            // The agent is stopped during a swap; the next pass delivers what is left.
        }
        catch (Exception exception)
        {
            logger.LogWarning(exception, "Handing a status report to the agent failed");
        }
    }
}
