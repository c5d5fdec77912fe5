using System.IO.Pipes;
using ObmeNo.Capture;
using SolleVia.DataAgent.UpdaterPipe;

namespace ObmeNo.Core.AgentUpdater;

/// <summary>
/// The agent's end of the updater's control pipe (<see cref="UpdaterPipeProtocol.PipeName"/>):
/// answers "state" with the agent's state and the command <see cref="UpdaterRelay"/> holds, and
/// hands "status" reports to the relay. Every request records the updater's contact.
/// </summary>
/// <remarks>
/// One instance serves one exchange at a time, as the updater sends them. The pipe is open to the
/// current user only; on Windows the client must also be the running GWAgentUpdater service.
/// </remarks>
internal sealed class UpdaterPipeService : BackgroundService
{
    /// <summary>The service whose process alone may ask, on Windows.</summary>
    private const string UpdaterService = "GWAgentUpdater";

    /// <summary>Connector rows past this many are left out of the state and counted as omitted.</summary>
    private const int MaximumConnectors = 1000;

    private readonly UpdaterRelay _relay;
    private readonly AgentRuntimeStatus _runtime;
    private readonly IUpdaterConnectorStateSource _connectors;
    private readonly RadioDeliveryActivity? _radio;
    private readonly AgentIdentity _identity;
    private readonly ILogger _logger;
    private readonly string _pipeName;

    public UpdaterPipeService(UpdaterRelay relay, AgentRuntimeStatus runtime, IUpdaterConnectorStateSource connectors,
        RadioDeliveryActivity? radio, AgentPaths paths, string stateFolder, string version, ILogger logger,
        string pipeName = UpdaterPipeProtocol.PipeName)
    {
        _relay = relay;
        _runtime = runtime;
        _connectors = connectors;
        _radio = radio;
        _identity = new AgentIdentity(version, Environment.ProcessId, paths.InstallRoot, stateFolder);
        _logger = logger;
        _pipeName = pipeName;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await using var pipe = new NamedPipeServerStream(_pipeName, PipeDirection.InOut, 1,
                    PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
                await pipe.WaitForConnectionAsync(stoppingToken).ConfigureAwait(false);
                if (OperatingSystem.IsWindows() && !WindowsPipeSecurity.IsClientService(pipe, UpdaterService))
                {
                    _logger.Warning("Updater pipe: a process other than the {Service} service connected; closed", UpdaterService);
                    continue;
                }

                // A client that connects and sends nothing frees the pipe after ten seconds.
                using var deadline = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
                deadline.CancelAfter(TimeSpan.FromSeconds(10));
                var request = await UpdaterPipeProtocol.ReadAsync<UpdaterRequest>(pipe, deadline.Token).ConfigureAwait(false)
                    ?? throw new InvalidDataException("Missing updater request.");
                await UpdaterPipeProtocol.WriteAsync(pipe, Answer(request), deadline.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                _logger.Warning("Updater pipe exchange failed. Exception type={ExceptionType}", ex.GetType().FullName);
            }
        }
    }

    private UpdaterResponse Answer(UpdaterRequest request)
    {
        _relay.RecordUpdaterContact(request.UpdaterVersion, request.ApiVersion, request.Ready);
        if (request.ApiVersion != UpdaterPipeProtocol.ApiVersion)
        {
            return new UpdaterResponse(Error: "unsupported_api_version");
        }

        switch (request.Operation)
        {
            case "state":
                return new UpdaterResponse(State(), _relay.PendingCommand, _relay.CloudAcknowledgedStatus);
            case "status":
                var outcome = request.Report is null ? StatusReportOutcome.Invalid : _relay.ReportStatus(request.Report);
                return new UpdaterResponse(Acknowledgement: _relay.CloudAcknowledgedStatus, Outcome: outcome switch
                {
                    StatusReportOutcome.Accepted => "accepted",
                    StatusReportOutcome.BacklogFull => "backlog_full",
                    _ => "invalid",
                });
            default:
                return new UpdaterResponse(Error: "unknown_operation");
        }
    }

    private AgentState State()
    {
        var connectors = _connectors.GetConnectorHealth();
        var activity = _connectors.GetLiveMediaActivity();
        if (_radio?.Read() is { } radio)
        {
            activity = AgentActivities.Summarize(activity.Families.Append(radio));
        }

        // Healthy while no active connector has failed.
        var health = new AgentHealth(
            connectors.All(connector => !connector.Active || connector.State != "failed"),
            _runtime.FirstCloudPollAt,
            _runtime.LastCloudPollAt,
            _connectors.ConfigurationAppliedAt,
            connectors.Take(MaximumConnectors).ToArray(),
            Math.Max(0, connectors.Count - MaximumConnectors));
        return new AgentState(_identity, health, activity);
    }
}
