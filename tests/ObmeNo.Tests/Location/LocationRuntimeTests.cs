using System.Text;
using SolleVia.Location.Core.Models;
using SolleVia.Location.Runtime;
using Xunit;

namespace ObmeNo.Tests.Location;

public class LocationRuntimeTests
{
    private sealed class Sink : ILocationRecordSink
    {
        public readonly TaskCompletionSource<(LocationCallContext Call, LocationRecord Location)> Published = new();

        public ValueTask<LocationDeliveryOutcome> PublishAsync(LocationCallContext call, LocationRecord location, CancellationToken cancellationToken)
        {
            Published.TrySetResult((call, location));
            return ValueTask.FromResult(LocationDeliveryOutcome.Published);
        }
    }

    [Fact]
    public async Task PrrWaitingForItsCallIsPublishedOnceTheCallRegisters()
    {
        var json = """{"fullRecord":{"record":{"recordID":"CNC1_abc123","report":{"cncID":"CNC1"},"reportUpdates":{"userLocations":[{"locationTimestamp":1710512525000,"civicLocation":{"latitude":38.2544,"longitude":-104.6091}}]}}}}""";
        Assert.True(AxonPrrParser.TryParse(Encoding.UTF8.GetBytes(json), DateTimeOffset.UtcNow, out var record, out _));
        var route = new LocationRoute("route-1", "tenant-1", "CNC1");
        var sink = new Sink();
        await using var runtime = new LocationIngestionRuntime(sink);

        Assert.Equal(LocationIngestionDisposition.PendingCall, runtime.SubmitPrr(route, record!).Disposition);
        var registered = runtime.RegisterCall(new LocationCallContext(route, record!.XCallId, "ref-1", null, null, null));

        Assert.Equal(LocationIngestionDisposition.Accepted, registered.Disposition);
        var (call, location) = await sink.Published.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal("ref-1", call.ReferenceCallId);
        Assert.Equal(38.2544, location.Coordinates!.Value.Latitude, 4);
        for (var i = 0; i < 50 && runtime.GetStatus().Published == 0; i++) await Task.Delay(20);
        await Task.Delay(100);
        Assert.Equal((1, 0), (runtime.GetStatus().Published, runtime.GetStatus().Failed));
    }
}
