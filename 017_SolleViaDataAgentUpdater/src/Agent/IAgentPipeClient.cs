using SolleVia.DataAgent.UpdaterPipe;

namespace SolleVia.DataAgent.Updater.Agent;

/// <summary>Sends one request to the Data Agent's control pipe and returns its response.</summary>
internal interface IAgentPipeClient
{
    /// <summary>
    /// A transport failure surfaces as an exception; see AgentChannel.IsUnreachable.
    /// </summary>
    Task<UpdaterResponse> SendAsync(UpdaterRequest request, CancellationToken cancellationToken);
}
