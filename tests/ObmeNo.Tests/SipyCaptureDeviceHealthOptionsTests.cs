/*
 * Checks that the default options turn on link-state monitoring and use a 60-minute no-traffic
 * timeout.
 */
using ObmeNo.Connectors.SIPY.Services;
using Xunit;

namespace ObmeNo.Tests;

public sealed class SipyCaptureDeviceHealthOptionsTests
{
    [Fact]
    public void Default_MatchesDocumentedProductionDefaults()
    {
        var options = SipyCaptureDeviceHealthOptions.Default;

        Assert.True(options.MonitorLinkState);
        Assert.Equal(TimeSpan.FromMinutes(60), options.NoTrafficTimeout);
    }
}
