/*
 * Groups the connector's timeouts for initialization, replies, stopping and worker connections;
 * Default sets 3 minutes, 90 seconds, 35 seconds and the worker's own defaults.
 */
namespace ObmeNo.Connectors.CAD.CentralSquareEnterprise;

internal sealed record CstConnectorTimings(
    TimeSpan Initialize,
    TimeSpan Reply,
    TimeSpan StopDeadline,
    CstWorkerTimeouts Connection)
{
    public static readonly CstConnectorTimings Default = new(
        Initialize: TimeSpan.FromMinutes(3),
        Reply: TimeSpan.FromSeconds(90),
        StopDeadline: TimeSpan.FromSeconds(35),
        Connection: CstWorkerTimeouts.Default);
}
