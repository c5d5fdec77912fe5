/*
 * Bundles one agent's captured upgrade state: its configuration, fingerprint, lab inventory,
 * resolution request, instances and selection revision. The resolution request is the only member
 * that can be reassigned after construction.
 */
using System.Security.Cryptography;
using System.Text.Json;
using SolleVia.DataAgent.ConnectorContracts.Manifest;
using SolleVia.DataAgent.UpgradeGraph;
using ObmeNo.Models.AppConnect;

namespace ObmeNo.Core.ConnectorUpgrades;

internal sealed class ConnectorLabCapture
{
    public required AgentDto Agent { get; init; }
    public required string Fingerprint { get; init; }
    public required LabInventory WireInventory { get; init; }
    public required ConnectorReleaseSetResolutionRequest Resolution { get; set; }
    public required IReadOnlyList<SipyAgentInstance> Instances { get; init; }
    public required long SelectionRevision { get; init; }
}
