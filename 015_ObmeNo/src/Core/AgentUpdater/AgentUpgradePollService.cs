using Microsoft.Extensions.Hosting;
using SolleVia.DataAgent.UpdaterPipe;

namespace ObmeNo.Core.AgentUpdater;

/// <summary>
/// The pull channel: polls the Connections endpoint with this agent's version, the updater's state
/// and the statuses awaiting the cloud, records the cloud's acknowledgements and offers the command
/// it hands back to the <see cref="UpdaterRelay"/>, where the updater collects it.
/// </summary>
internal sealed class AgentUpgradePollService(
    AgentUpgradePollOptions options,
    ConnectionsEndpoint endpoint,
    UpdaterRelay relay,
    Func<CancellationToken, Task<string?>> readToken,
    AgentUpgradePollClient client,
    string agentVersion,
    TimeProvider time) : BackgroundService
{
    /// <summary>The wait between polls when the reply names none, or the poll failed.</summary>
    internal static readonly TimeSpan DefaultInterval = TimeSpan.FromSeconds(60);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (!options.Enabled || endpoint.Origin is null)
        {
            Log.Information("Agent upgrade poll not started");
            return;
        }

        while (!stoppingToken.IsCancellationRequested)
        {
            TimeSpan wait = DefaultInterval;
            try
            {
                wait = await PollOnceAsync(endpoint.Origin, stoppingToken);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                Log.Warning(exception, "Agent upgrade poll failed; retrying in {Interval}", wait);
            }

            try
            {
                await Task.Delay(wait, time, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    /// <summary>One poll; returns the wait before the next.</summary>
    internal async Task<TimeSpan> PollOnceAsync(Uri origin, CancellationToken ct)
    {
        string? token = await readToken(ct);
        if (string.IsNullOrEmpty(token))
        {
            return DefaultInterval;
        }

        AgentPollResult result = await client.PollAsync(origin, token, BuildRequest(), ct);
        if (result.Outcome != AgentPollOutcome.Polled || result.Response is not { } response)
        {
            Log.Warning("Agent upgrade poll: {Outcome} (HTTP {Status})", result.Outcome, result.StatusCode);
            return DefaultInterval;
        }

        foreach (AgentPollAcknowledgement ack in response.UpgradeAcknowledgements ?? [])
        {
            if (ack.CommandId is not null && DateTimeOffset.TryParse(ack.At, out DateTimeOffset at))
            {
                relay.RecordCloudAcknowledgement(ack.CommandId, ack.Stage, at);
            }
        }

        if (response.UpgradeCommand is { CommandId: { } id, Action: { } action } command)
        {
            var upgrade = new UpgradeCommand(id, action, command.TargetVersion, command.DownloadUrl,
                command.Sha256, command.Size, command.RequiresInstaller, command.Force);
            if (UpdaterRelay.MalformedField(upgrade) is { } field)
            {
                Log.Warning("Upgrade command {CommandId} refused: {Field} is malformed", id, field);
            }
            else if (!relay.OfferCommand(upgrade))
            {
                Log.Information("Upgrade command {CommandId} not taken by the updater relay", id);
            }
        }

        return response.NextPollSeconds is > 0 and var seconds ? TimeSpan.FromSeconds(seconds) : DefaultInterval;
    }

    private AgentPollRequest BuildRequest()
    {
        AgentPollUpdater? updater = relay.LastUpdaterContact is { } contact
            ? new AgentPollUpdater(contact.LastRequestAt.ToString("O"), contact.ProtocolVersion, contact.Version, relay.UpdaterRollbackVersion)
            : null;
        var statuses = relay.StatusesAwaitingCloud()
            .Select(report => new AgentPollStatus(
                report.CommandId, report.Stage, report.At.ToString("O"), report.Version ?? agentVersion,
                report.Reason, report.Forced,
                report.LiveMedia?.Select(family => new AgentPollLiveMedia(
                    family.Family, family.ActiveConnectors, family.ActiveSessions,
                    family.LastMediaAt?.ToString("O") ?? string.Empty)).ToArray()))
            .ToArray();
        return new AgentPollRequest(agentVersion, updater, statuses);
    }
}
