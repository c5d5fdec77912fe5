using System.IO.Pipes;
using SolleVia.DataAgent.UpdaterPipe;
using Xunit;

namespace ObmeNo.Tests.Updater;

public class UpdaterPipeTests
{
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task ARequestIsSentOnlyToTheServerTheCheckAccepts(bool accepted)
    {
        var name = "updater-test-" + Guid.NewGuid().ToString("N")[..8];
        await using var server = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var serving = Task.Run(async () =>
        {
            await server.WaitForConnectionAsync();
            var request = await UpdaterPipeProtocol.ReadAsync<UpdaterRequest>(server, CancellationToken.None);
            await UpdaterPipeProtocol.WriteAsync(server, new UpdaterResponse(Outcome: request!.Operation), CancellationToken.None);
        });

        var send = UpdaterPipeProtocol.SendAsync(new UpdaterRequest(1, "state", null, "1.0.0", true), _ => accepted, CancellationToken.None, name);

        if (accepted)
        {
            Assert.Equal("state", (await send).Outcome);
            await serving;
        }
        else
        {
            await Assert.ThrowsAsync<UpdaterPipeException>(() => send);
            // The server saw the client leave without a word.
            await Assert.ThrowsAsync<UpdaterPipeException>(() => serving);
        }
    }
}
