using System.Net;
using System.Text;
using SolleVia.PlatformClient;
using Xunit;

namespace ObmeNo.Tests.Contracts;

public class PlatformClientTests
{
    private sealed class RecordingExecutor(string responseJson) : IPlatformRequestExecutor
    {
        public PlatformRequest? Request { get; private set; }

        public ValueTask<PlatformResponse> SendAsync(PlatformRequestContext context, PlatformRequest request, CancellationToken cancellationToken)
        {
            Request = request;
            return ValueTask.FromResult(new PlatformResponse(HttpStatusCode.OK, Encoding.UTF8.GetBytes(responseJson)));
        }
    }

    [Fact]
    public async Task StartCallRoundTripsThroughTheJsonContext()
    {
        var executor = new RecordingExecutor("{\"id\":\"call-7\",\"positionId\":42}");
        var client = new SolleViaPlatformClient(executor);

        var response = await client.StartCallAsync(new PlatformRequestContext("route-1", "tenant-1"), new PlatformCallStartRequest
        {
            From = "sip:911@127.0.0.1",
            To = "sip:taker@127.0.0.1",
            ReferenceCallId = "ref-1",
            Cdr = new PlatformCallDetailRecord { CallId = "ref-1", CallType = PlatformCallType.Inbound, CallStatus = PlatformCallStatus.Abandoned }
        });

        Assert.Equal(("call-7", 42L), (response!.Id, response.PositionId));
        Assert.Equal("/u/agent/call", executor.Request!.Path);
        var body = Encoding.UTF8.GetString(executor.Request.Body.Span);
        Assert.Contains("\"mediaLayout\":\"DUAL\"", body);
        Assert.Contains("\"callType\":\"INCOMING\"", body);
        Assert.Contains("\"callStatus\":\"MISSED\"", body);
    }
}
