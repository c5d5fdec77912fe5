/*
 * Pins the provider's parsing and status-mapping helpers to fixed inputs. Also checks that
 * GetSnapshots filters and deduplicates configured names and falls back to an Unknown snapshot
 * when no interface matches.
 */
using System.Net.NetworkInformation;
using ObmeNo.Connectors.SIPY.Services;
using Xunit;

namespace ObmeNo.Tests;

public sealed class SipyNetworkInterfaceHealthProviderTests
{
    /// <summary>
    /// All three spellings reduce to the same bare id. The braced forms take the text between the
    /// last '{' and the last '}', and the unbraced NPF path has its prefix stripped.
    /// </summary>
    [Theory]
    [InlineData("\\Device\\NPF_{0C3D2D8E-ACE6-4ED4-A665-ABA07FFDA97A}", "0C3D2D8E-ACE6-4ED4-A665-ABA07FFDA97A")]
    [InlineData("\\Device\\NPF_0C3D2D8E-ACE6-4ED4-A665-ABA07FFDA97A", "0C3D2D8E-ACE6-4ED4-A665-ABA07FFDA97A")]
    [InlineData("{0C3D2D8E-ACE6-4ED4-A665-ABA07FFDA97A}", "0C3D2D8E-ACE6-4ED4-A665-ABA07FFDA97A")]
    public void GetInterfaceIdentifier_NpfDevicePath_ReturnsNetworkInterfaceId(
        string captureDeviceName,
        string expectedInterfaceId)
    {
        var interfaceId = SipyNetworkInterfaceHealthProvider.GetInterfaceIdentifier(captureDeviceName);

        Assert.Equal(expectedInterfaceId, interfaceId);
    }

    /// <summary>
    /// A name with neither braces nor the NPF prefix yields null. The empty and null cases stop at
    /// the IsNullOrWhiteSpace guard.
    /// </summary>
    [Theory]
    [InlineData("Ethernet adapter eth0", null)]
    [InlineData("", null)]
    [InlineData(null, null)]
    public void GetInterfaceIdentifier_NonNpfName_ReturnsNull(
        string captureDeviceName,
        string expectedInterfaceId)
    {
        var interfaceId = SipyNetworkInterfaceHealthProvider.GetInterfaceIdentifier(captureDeviceName);

        Assert.Equal(expectedInterfaceId, interfaceId);
    }

    /// <summary>
    /// Only Up maps to Up, and only Down, NotPresent and LowerLayerDown map to Down. Testing,
    /// Dormant and Unknown fall to the discard arm.
    /// </summary>
    [Theory]
    [InlineData(OperationalStatus.Up, SipyNetworkLinkState.Up)]
    [InlineData(OperationalStatus.Down, SipyNetworkLinkState.Down)]
    [InlineData(OperationalStatus.NotPresent, SipyNetworkLinkState.Down)]
    [InlineData(OperationalStatus.LowerLayerDown, SipyNetworkLinkState.Down)]
    [InlineData(OperationalStatus.Testing, SipyNetworkLinkState.Unknown)]
    [InlineData(OperationalStatus.Dormant, SipyNetworkLinkState.Unknown)]
    [InlineData(OperationalStatus.Unknown, SipyNetworkLinkState.Unknown)]
    public void Classify_WindowsOperationalStatus_ReturnsExpectedLinkState(
        OperationalStatus operationalStatus,
        SipyNetworkLinkState expectedLinkState)
    {
        var linkState = SipyNetworkInterfaceHealthProvider.Classify(operationalStatus);

        Assert.Equal(expectedLinkState, linkState);
    }

    [Fact]
    public void GetSnapshots_UnavailableConfiguredDevice_ReturnsUnknownSnapshot()
    {
        const string deviceName = @"\Device\NPF_{00000000-0000-0000-0000-000000000000}";

        // The repeated name collapses under the case-insensitive Distinct and the whitespace entry
        // is filtered out, so one snapshot remains. With no matching interface, it carries Unknown
        // and no counter, name or description.
        var snapshots = SipyNetworkInterfaceHealthProvider.GetSnapshots([deviceName, deviceName, " "]);

        var snapshot = Assert.Single(snapshots);
        Assert.Equal(deviceName, snapshot.DeviceName);
        Assert.Equal(SipyNetworkLinkState.Unknown, snapshot.LinkState);
        Assert.Null(snapshot.BytesReceived);
        Assert.Null(snapshot.InterfaceName);
        Assert.Null(snapshot.InterfaceDescription);
    }
}
