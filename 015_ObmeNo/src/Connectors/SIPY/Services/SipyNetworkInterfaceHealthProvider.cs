/*
 * Maps configured packet-capture device names to the operating-system network interfaces behind
 * them, and reports each one's link state and received-byte count. GetSnapshots indexes every
 * interface by its normalized Id. For each distinct, non-blank configured name, CreateSnapshot
 * extracts an id with GetInterfaceIdentifier, looks it up and classifies its OperationalStatus. A
 * name that yields no id, or has no matching interface, still gets an Unknown snapshot with no
 * counter.
 */
using System.Net.NetworkInformation;

namespace ObmeNo.Connectors.SIPY.Services;

/// <summary>
/// Reads operating-system interface state without blocking on packet capture.
/// </summary>
internal static class SipyNetworkInterfaceHealthProvider
{
    internal static IReadOnlyCollection<SipyNetworkInterfaceHealthSnapshot> GetSnapshots(
        IReadOnlyCollection<string> configuredDeviceNames)
    {
        ArgumentNullException.ThrowIfNull(configuredDeviceNames);

        // Keys are Ids with whitespace and braces stripped, compared case-insensitively, which is
        // the same form GetInterfaceIdentifier returns. Grouping first keeps ToDictionary from
        // throwing when two Ids normalize alike, and the first of them wins.
        var interfaces = NetworkInterface.GetAllNetworkInterfaces()
            .GroupBy(networkInterface => NormalizeIdentifier(networkInterface.Id), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

        // Blank names are dropped and names that differ only in case are snapshotted once, so the
        // output can be shorter than the input.
        return configuredDeviceNames
            .Where(deviceName => !string.IsNullOrWhiteSpace(deviceName))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(deviceName => CreateSnapshot(deviceName, interfaces))
            .ToArray();
    }

    internal static string? GetInterfaceIdentifier(string? captureDeviceName)
    {
        if (string.IsNullOrWhiteSpace(captureDeviceName))
        {
            return null;
        }

        // Both indexes come from LastIndexOf, so "\Device\NPF_{ABC}" yields "ABC". The braced form
        // is tried before the prefix form.
        var firstBraceIndex = captureDeviceName.LastIndexOf('{');
        var lastBraceIndex = captureDeviceName.LastIndexOf('}');
        if (firstBraceIndex >= 0 && lastBraceIndex > firstBraceIndex)
        {
            var tokenStart = firstBraceIndex + 1;
            return NormalizeIdentifier(captureDeviceName[tokenStart..lastBraceIndex]);
        }

        // Without braces, only the NPF prefix is recognised: "\Device\NPF_ABC" gives "ABC" and
        // anything else gives null.
        return captureDeviceName.StartsWith(@"\Device\NPF_", StringComparison.OrdinalIgnoreCase)
            ? NormalizeIdentifier(captureDeviceName[@"\Device\NPF_".Length..])
            : null;
    }

    internal static SipyNetworkLinkState Classify(OperationalStatus status) => status switch
    {
        OperationalStatus.Up => SipyNetworkLinkState.Up,
        OperationalStatus.Down or OperationalStatus.NotPresent or OperationalStatus.LowerLayerDown =>
            SipyNetworkLinkState.Down,
        _ => SipyNetworkLinkState.Unknown,
    };

    private static SipyNetworkInterfaceHealthSnapshot CreateSnapshot(
        string deviceName,
        IReadOnlyDictionary<string, NetworkInterface> interfaces)
    {
        var interfaceId = GetInterfaceIdentifier(deviceName);
        if (interfaceId is null || !interfaces.TryGetValue(interfaceId, out var networkInterface))
        {
            return new SipyNetworkInterfaceHealthSnapshot(deviceName, SipyNetworkLinkState.Unknown, null);
        }

        long? bytesReceived = null;
        // If reading statistics throws either caught exception, BytesReceived stays null while
        // link state, name and description are still reported.
        try
        {
            bytesReceived = networkInterface.GetIPStatistics().BytesReceived;
        }
        catch (NetworkInformationException)
        {
        }
        catch (PlatformNotSupportedException)
        {
        }

        return new SipyNetworkInterfaceHealthSnapshot(
            deviceName,
            Classify(networkInterface.OperationalStatus),
            bytesReceived,
            networkInterface.Name,
            networkInterface.Description);
    }

    private static string NormalizeIdentifier(string value)
    {
        // Trims whitespace first, then every leading and trailing brace.
        return value.Trim().Trim('{', '}');
    }
}
