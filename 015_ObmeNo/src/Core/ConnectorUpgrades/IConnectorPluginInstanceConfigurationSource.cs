using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ObmeNo.Core.ConnectorUpgrades;

/// <summary>
/// Supplies complete normalized settings by exact revision, package, and instance.
/// </summary>
internal interface IConnectorPluginInstanceConfigurationSource
{
    /// <summary>
    /// Returns settings for the exact revision only, so a candidate cannot load a newer
    /// configuration than the one pinned.
    /// </summary>
    ValueTask<IReadOnlyDictionary<string, string>> GetConfigurationAsync(
        string packageId,
        string instanceId,
        string configurationRevision,
        CancellationToken cancellationToken);
}
