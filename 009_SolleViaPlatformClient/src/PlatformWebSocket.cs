/*
 * Authorization hooks for HTTP requests and media sessions, and an internal WebSocket abstraction
 * that sets headers, connects, sends and closes.
 */
using System.Net.WebSockets;

namespace SolleVia.PlatformClient;

public interface IPlatformRequestAuthorizer
{
    ValueTask AuthorizeAsync(
        PlatformRequestContext context,
        HttpRequestMessage request,
        CancellationToken cancellationToken);
}

public interface IPlatformMediaSessionAuthorizer
{
    ValueTask AuthorizeAsync(
        PlatformRequestContext context,
        PlatformMediaSessionAuthorization request,
        CancellationToken cancellationToken);
}

/// <summary>
/// Wraps a WebSocket behind an interface. State reports the WebSocketState, and the owner must
/// dispose the connection.
/// </summary>
internal interface IPlatformWebSocketConnection : IDisposable
{
    WebSocketState State { get; }

    /// <summary>
    /// Headers must be set before ConnectAsync for them to go out with the handshake.
    /// </summary>
    void SetRequestHeader(string name, string value);

    ValueTask ConnectAsync(
        Uri endpoint,
        CancellationToken cancellationToken);

    ValueTask SendAsync(
        ReadOnlyMemory<byte> buffer,
        WebSocketMessageType messageType,
        bool endOfMessage,
        CancellationToken cancellationToken);

    ValueTask CloseAsync(
        WebSocketCloseStatus closeStatus,
        string statusDescription,
        CancellationToken cancellationToken);
}
