using System;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

namespace ObmeNo.Core.ConnectorPlugins;

/// <summary>
/// A host-only WebSocket operation needed after the connector-facing binder
/// has validated and consumed its private handoff.
/// </summary>
internal interface IHostPlatformWebSocket : IDisposable
{
    /// <summary>
    /// Current socket state, read before sending or closing.
    /// </summary>
    WebSocketState State { get; }
    /// <summary>
    /// Headers must be set before ConnectAsync to reach the handshake.
    /// </summary>
    void SetRequestHeader(string name, string value);
    /// <summary>
    /// Opens the connection to the endpoint.
    /// </summary>
    Task ConnectAsync(Uri endpoint, CancellationToken cancellationToken);
    /// <summary>
    /// Sends one message of the given type.
    /// </summary>
    ValueTask SendAsync(
        ReadOnlyMemory<byte> payload,
        WebSocketMessageType messageType,
        CancellationToken cancellationToken);
    /// <summary>
    /// Closes the socket; Dispose still releases it afterwards.
    /// </summary>
    Task CloseAsync(CancellationToken cancellationToken);
}
