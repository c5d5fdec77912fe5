using System;
using System.Threading.Tasks;
using SolleVia.DataAgent.ConnectorContracts;
using ObmeNo.Core.ConnectorPlugins;

namespace ObmeNo.Core.ConnectorUpgrades;

/// <summary>
/// Prepares the stop request used to retire one loaded connector generation.
/// </summary>
internal delegate Task<ConnectorStopRequest> ConnectorRetirementPreparation(
    LoadedConnectorPlugin generation,
    ConnectorStopRequest request,
    Action evidenceAvailable);
