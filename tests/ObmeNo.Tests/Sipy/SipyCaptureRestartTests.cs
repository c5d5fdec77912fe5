using System.Reflection;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using ObmeNo.Connectors.SIPY;
using ObmeNo.Connectors.SIPY.Services;
using ObmeNo.Core;
using ObmeNo.Tests.Core;
using SharpPcap;
using SolleVia.Sipy.Core.Services;
using Xunit;

namespace ObmeNo.Tests.Sipy;

/// <summary>
/// A SIPY_AUDIO connector, as ConnectorManager creates it, on a capture device that is not there. Live capture:
/// needs libpcap and root.
/// </summary>
[Collection(nameof(AgentHost))]
public sealed class SipyCaptureRestartTests
{
    /// <summary>
    /// The capture is started again at the health monitor's poll interval and runs once the device can be
    /// opened (the capture source's device opener opens lo under its name), the connector not restarted.
    /// </summary>
    [Fact]
    public async Task MissingCaptureDevice_CaptureStartsOnceTheDeviceIsThere_WithoutAConnectorRestart()
    {
        await using var cloud = new SipyTestCloud(JsonNode.Parse("""
            [{"ConnectorId":11,"AttributeKey":"network_interface","TypeName":"string","Caption":"n","Value":"nosuch0"}]
            """)!.AsArray());
        await using var host = new SipyAgentHost(cloud);
        host.CreateClient();
        SipyServiceConnector? connector = null;
        await cloud.WaitUntil(() => (connector = host.Services.GetRequiredService<ConnectorManager>()
            .GetSipyConnectorByName("sipy-test")) is { LocationCapabilityGeneration: 1 });
        var fields = new SipyFeedRun();
        var pipeline = fields.Field<SipyCapturePipeline>(connector!, "_pipeline");
        Assert.False(pipeline.IsActive);

        var capture = fields.Field<SipyServiceContext>(connector!, "_serviceContext").PacketCapture!;
        Func<string, (ICaptureDevice?, string?)> opener = name =>
        {
            var device = CaptureDeviceList.New().Single(d => d.Name == "lo");
            device.Open(DeviceModes.None, 100);
            return (device, null);
        };
        typeof(PacketCaptureService).GetProperty("CaptureDeviceOpener", BindingFlags.NonPublic | BindingFlags.Instance)!
            .SetValue(capture, opener);
        await cloud.WaitUntil(() => pipeline.IsActive, 45);

        Assert.True(pipeline.IsActive);
        Assert.Same(pipeline, fields.Field<SipyCapturePipeline>(connector!, "_pipeline"));
        Assert.Equal(1, connector!.LocationCapabilityGeneration);
    }
}
