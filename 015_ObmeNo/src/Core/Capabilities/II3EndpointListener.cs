using System;
using System.Threading;
using System.Threading.Tasks;
using SolleVia.Sipy.Runtime.Metadata;

namespace ObmeNo.Core.Capabilities;

/// <summary>
/// Owns one generation-scoped SIPY I3 TCP/TLS ingress endpoint.
/// </summary>
internal interface II3EndpointListener : IAsyncDisposable
{
    /// <summary>
    /// Emitted when decoded I3 bytes arrive from a remote sender.
    /// </summary>
    event Func<string, string, I3LogEvent, bool>?
        EventReceived;

    /// <summary>
    /// Resolves one remote sender to its immutable ingress scope.
    /// </summary>
    Func<string, string>? ResolveBundleScope { set; }

    /// <summary>
    /// Starts listening for TCP and, when requested, TLS connections.
    /// </summary>
    Task StartAsync(string listenAddress, int port, bool useTls, CancellationToken cancellationToken);
}
