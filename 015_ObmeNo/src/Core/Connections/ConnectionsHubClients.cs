using Microsoft.Extensions.Hosting;
using ObmeNo.Configuration;

namespace ObmeNo.Core.Connections;

/// <summary>
/// Keeps one <see cref="ConnectionsHubClient"/> per active connector of the applied configuration,
/// each connected with that connector's token, while ConnectionsHub:Url is set. A connector that
/// goes away, or whose token or name changes, has its client disposed (and a new one started).
/// </summary>
internal sealed class ConnectionsHubClients(
    ConnectorManager connectors,
    LocalApiInvoker invoker,
    LocalRecordDispatcher records,
    ConnectionsHubConfiguration config,
    ILogger logger) : BackgroundService
{
    private static readonly TimeSpan ReconcileInterval = TimeSpan.FromSeconds(5);

    private readonly Dictionary<int, (string Name, string Token, ConnectionsHubClient Client)> _clients = new();

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (string.IsNullOrWhiteSpace(config.Url))
        {
            logger.Information("ConnectionsHub is not configured; no connector connects to it");
            return;
        }

        try
        {
            await connectors.WaitForConfigurationAsync(stoppingToken);
            using var timer = new PeriodicTimer(ReconcileInterval);
            do
            {
                await ReconcileAsync();
            }
            while (await timer.WaitForNextTickAsync(stoppingToken));
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
        finally
        {
            foreach (var (_, _, client) in _clients.Values)
                await client.DisposeAsync();
            _clients.Clear();
        }
    }

    private async Task ReconcileAsync()
    {
        var wanted = (connectors.GetCurrentConfiguration()?.Connectors ?? [])
            .Where(c => c.IsActive && !string.IsNullOrWhiteSpace(c.Token))
            .GroupBy(c => c.Id)
            .ToDictionary(g => g.Key, g => g.First());

        foreach (var (id, (name, token, client)) in _clients.ToList())
        {
            if (wanted.TryGetValue(id, out var connector) && connector.Token == token && connector.Name == name)
                continue;
            _clients.Remove(id);
            await client.DisposeAsync();
        }

        foreach (var (id, connector) in wanted)
        {
            if (_clients.ContainsKey(id))
                continue;
            var client = new ConnectionsHubClient(id, connector.Name, connector.Token, invoker, records, config, logger);
            _clients[id] = (connector.Name, connector.Token, client);
            client.Start();
        }
    }
}
