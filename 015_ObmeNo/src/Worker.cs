using System.Threading.Channels;
using ObmeNo.Core;
using ObmeNo.Models.AppConnect;

namespace ObmeNo;

/// <summary>
/// Runs the agent for the life of the host: starts the connector monitor and the two core loops
/// with the host's stopping token, registers with the cloud on a first start with --token, asks
/// for the agent definition once so the connectors (and with them the info heartbeat) start, and
/// stops every connector when the host stops.
/// </summary>
public class Worker : BackgroundService
{
    private readonly TaskManager _taskManager;
    private readonly ConnectorManager _connectorManager;
    private readonly StartupArgs _startupArgs;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly Channel<AgentDto> _agentConfigurationChannel;
    private readonly Channel<InfoRequest> _infoChannel;
    private readonly ILogger _logger = Log.ForContext<Worker>();

    public Worker(
        TaskManager taskManager,
        ConnectorManager connectorManager,
        StartupArgs startupArgs,
        IServiceScopeFactory scopeFactory,
        Channel<AgentDto> agentConfigurationChannel,
        Channel<InfoRequest> infoChannel)
    {
        _taskManager = taskManager;
        _connectorManager = connectorManager;
        _startupArgs = startupArgs;
        _scopeFactory = scopeFactory;
        _agentConfigurationChannel = agentConfigurationChannel;
        _infoChannel = infoChannel;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _connectorManager.Initialize(stoppingToken);
        _taskManager.SetCancellationToken(stoppingToken);
        _taskManager.StartCoreTasks();

        try
        {
            using var scope = _scopeFactory.CreateScope();
            var appConnectService = scope.ServiceProvider.GetRequiredService<AppConnectService>();
            if (await appConnectService.GetAgentConfiguration() == null)
            {
                if (string.IsNullOrWhiteSpace(_startupArgs.Token))
                {
                    _logger.Warning("The agent is not registered; start it with --token or POST api/agent/register");
                    return;
                }

                var agent = await appConnectService.Register(_startupArgs.Token);
                if (agent == null)
                {
                    _logger.Error("Registration with the token given by --token failed");
                    return;
                }

                await _agentConfigurationChannel.Writer.WriteAsync(agent, stoppingToken);
                return;
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.Error(ex, "Could not register the agent");
            return;
        }

        // The stored registration: fetch the definition once so the connectors start.
        await _infoChannel.Writer.WriteAsync(new InfoRequest { ForceSync = true }, stoppingToken);
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        await _connectorManager.StopAllConnectors();
        await base.StopAsync(cancellationToken);
    }
}
