/*
 * Defines a value-type key that pairs a source provider generation id with a capture id; as a
 * record struct it compares by value. It can also be built from an integer connector id, which is
 * stored as text.
 */
using System.Buffers;
using System.ComponentModel;
using System.Text.Json;
using SolleVia.DataAgent.ConnectorContracts;
using SolleVia.Location.Core.Models;
using SolleVia.Location.Core.Parsers;
using SolleVia.Location.Core.Transport;
using SolleVia.Sipy;
using SolleVia.Vesta.Core;
using ObmeNo.Configuration;
using ObmeNo.Core;
using ObmeNo.Core.ConnectorUpgrades;
using ObmeNo.Core.Logging;
using ObmeNo.Models.Realtime;
using Microsoft.Extensions.Logging;
using Quartz;
using Polly;
using Polly.Retry;
using ObmeNo.Models.AppConnect;
using ObmeNo.Models.Data;
using ObmeNo.Models.Location;

namespace ObmeNo.Connectors.Location;

/// <summary>
/// Location Connector for receiving location messages.
/// Supports serial port, TCP client/server, file watching, network capture,
/// SIPY and mock transports.
/// </summary>
public partial class LocationServiceConnector : IServiceConnector, IAsyncDisposable, IVariableOptionsProvider
{
}

/// <summary>
/// Two keys are equal only when both string components match exactly, including case.
/// </summary>
internal readonly record struct PrrLocationQueueKey(string SourceProviderGenerationId, string CaptureId)
{
    /// <summary>
    /// Chains to the primary constructor with the id's string form, so connector 42 with capture
    /// "c1" equals the key ("42", "c1").
    /// </summary>
    internal PrrLocationQueueKey(int sourceConnectorId, string captureId)
        : this(sourceConnectorId.ToString(), captureId)
    {
    }
}
