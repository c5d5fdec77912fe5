/*
 * Immutable positional record carrying one capture device's identity, interface, availability and
 * reason, plus two device counts.
 */
namespace ObmeNo.Connectors.SIPY.Services;

internal sealed record SipyCaptureDeviceMetricUpdate(
    string DeviceName,
    string DeviceId,
    string InterfaceName,
    string InterfaceDescription,
    bool Unavailable,
    string Reason,
    int RemainingActiveDevices,
    int UsableCaptureDevices);
