namespace ObmeNo.Connectors.SIPY.Services;

public enum SipyNetworkLinkState
{
    Unknown,
    Up,
    Down,
}

/// <summary>
/// Link state and receive counter of the network interface behind a capture device.
/// </summary>
internal sealed record SipyNetworkInterfaceHealthSnapshot(
    string DeviceName,
    SipyNetworkLinkState LinkState,
    long? BytesReceived,
    string? InterfaceName = null,
    string? InterfaceDescription = null);
