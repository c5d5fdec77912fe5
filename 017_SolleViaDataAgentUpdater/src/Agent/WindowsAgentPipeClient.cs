using System.IO.Pipes;
using System.Runtime.Versioning;
using SolleVia.DataAgent.UpdaterPipe;

namespace SolleVia.DataAgent.Updater.Agent;

/// <summary>
/// How the updater reaches the Data Agent's control pipe (pipe
/// <c>SolleVia.DataAgent.Updater</c>, served by the <c>GWDataAgent</c> service).
/// </summary>
/// <remarks>
/// The far end is pinned: <see cref="WindowsPipeSecurity.IsServedByService"/> checks that the
/// pipe is served by the <c>GWDataAgent</c> service before the exchange goes ahead.
/// </remarks>
[SupportedOSPlatform("windows")]
internal sealed class WindowsAgentPipeClient : IAgentPipeClient
{
    /// <inheritdoc />
    public Task<UpdaterResponse> SendAsync(UpdaterRequest request, CancellationToken cancellationToken) =>
        UpdaterPipeProtocol.SendAsync(
            request,
            pipe => WindowsPipeSecurity.IsServedByService(pipe, "GWDataAgent"),
            cancellationToken,
            "SolleVia.DataAgent.Updater");
}
