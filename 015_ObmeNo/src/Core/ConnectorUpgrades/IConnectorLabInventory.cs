using System.Threading;
using System.Threading.Tasks;
using ObmeNo.Models.AppConnect;

namespace ObmeNo.Core.ConnectorUpgrades;

/// <summary>
/// Captures every reloadable connector runtime plus every desired connector
/// configuration for one Lab labeled deployment.
/// </summary>
internal interface IConnectorLabInventory
{
    /// <summary>
    /// Pairs each captured runtime with its desired configuration from the supplied agent document.
    /// </summary>
    Task<ConnectorLabCapture> CaptureAsync(
        LabAuthority authority,
        AgentDto desired,
        CancellationToken token);
}
