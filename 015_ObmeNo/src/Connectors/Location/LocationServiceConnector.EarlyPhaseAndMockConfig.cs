using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using ObmeNo.Core;
using ObmeNo.Models;
using ObmeNo.Models.Realtime;
using Location = ObmeNo.Models.Location;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Quartz;

namespace ObmeNo.Connectors.Location;

/// <summary>
/// Location Service Connector.
///
/// Processes location data from serial, TCP, file, capture, SIPY or mock sources containing:
/// - Lat/Lon coordinates
/// - ESN (Electronic Serial Number)
/// - Address information
/// </summary>
public partial class LocationServiceConnector : IServiceConnector, IConnector, IAsyncDisposable, IVariableOptionsProvider
{
    // Holds the Early Phase Location settings: enable_early_phase_location (default false),
    // early_phase_delay_seconds (default 5) and early_phase_location. All three are server-only
    // and shown only while location parsing is enabled.
    private record EarlyPhaseLocationConfig(
        bool Enabled, int DelaySeconds,
        string Latitude, string Longitude, string Address, string City, string State);

    private record MockLocationConfig(
        int IntervalSeconds,
        double OriginLatitude,
        double OriginLongitude,
        double MaxStepMeters,
        double MaxDriftMeters,
        string City,
        string State,
        string Address);
}
