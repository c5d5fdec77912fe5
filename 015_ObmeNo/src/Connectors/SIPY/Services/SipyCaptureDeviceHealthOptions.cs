namespace ObmeNo.Connectors.SIPY.Services;

/// <summary>
/// Settings for local capture-device health monitoring.
/// </summary>
internal sealed record SipyCaptureDeviceHealthOptions(
    bool MonitorLinkState,
    TimeSpan? NoTrafficTimeout)
{
    /// <summary>
    /// A null NoTrafficTimeout is allowed by the type; the default sets sixty minutes.
    /// </summary>
    internal static SipyCaptureDeviceHealthOptions Default { get; } = new(
        MonitorLinkState: true,
        NoTrafficTimeout: TimeSpan.FromMinutes(60));
}
