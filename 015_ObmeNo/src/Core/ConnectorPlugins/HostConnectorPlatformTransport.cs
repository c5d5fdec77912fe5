using System.Net.WebSockets;
using System.Text.Json;
using SolleVia.DataAgent.ConnectorContracts;

namespace ObmeNo.Core.ConnectorPlugins;

/// <summary>
/// The host's platform transport capability. A plugin names only its route; the host resolves the
/// route to the bound platform origin and connector token, so the token never reaches the plugin.
/// Requests carry the same authorization header as the agent's own calls; media goes over the
/// agent's call WebSocket as a metadata text message followed by the binary payload.
/// </summary>
internal sealed class HostConnectorPlatformTransport(IConnectorPlatformBindingSource bindings, IHttpClientFactory httpClientFactory) : IConnectorPlatformTransport
{
    public async ValueTask<ConnectorPlatformResponse> SendAsync(ConnectorPlatformRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var binding = Resolve(request.Route);
        using var message = new HttpRequestMessage(new HttpMethod(request.Method), new Uri(binding.PlatformOrigin, request.Path));
        message.Headers.Add("Accept", "application/json");
        message.Headers.Add("X-GW-AUTHORIZATION", $"Bearer {binding.ConnectorToken}");
        if (!request.Body.IsEmpty)
        {
            message.Content = new ReadOnlyMemoryContent(request.Body);
            if (request.ContentType is not null) { message.Content.Headers.TryAddWithoutValidation("Content-Type", request.ContentType); }
        }
        using var response = await httpClientFactory.CreateClient().SendAsync(message, cancellationToken).ConfigureAwait(false);
        var body = request.ExpectsResponseBody ? await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false) : Array.Empty<byte>();
        return new ConnectorPlatformResponse(response.StatusCode, body);
    }

    public async ValueTask<IConnectorPlatformMediaSession> OpenMediaSessionAsync(ConnectorPlatformMediaSessionRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var binding = Resolve(request.Route);
        var origin = binding.PlatformOrigin;
        var endpoint = new UriBuilder(origin) { Scheme = origin.Scheme == "https" ? "wss" : "ws", Path = "/ws/agent/" + Uri.EscapeDataString(request.PlatformCallId) }.Uri;
        var socket = new ClientWebSocket();
        socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(30.0);
        socket.Options.SetRequestHeader("X-GW-AUTHORIZATION", $"Bearer {binding.ConnectorToken}");
        try { await socket.ConnectAsync(endpoint, cancellationToken).ConfigureAwait(false); }
        catch { socket.Dispose(); throw; }
        return new MediaSession(socket);
    }

    private ConnectorPlatformBinding Resolve(ConnectorPlatformRoute route) => bindings.Bind(route.RouteId, string.Empty);

    private sealed class MediaSession(ClientWebSocket socket) : IConnectorPlatformMediaSession
    {
        private readonly SemaphoreSlim _sendLock = new(1, 1);

        public async ValueTask SendAsync(ConnectorPlatformMediaFrame frame, CancellationToken cancellationToken = default)
        {
            var metadata = JsonSerializer.SerializeToUtf8Bytes(new
            {
                participantId = frame.ParticipantId,
                dialogId = frame.DialogId,
                encoding = frame.Encoding,
                sequence = frame.Sequence,
                timestamp = frame.Timestamp
            });
            await _sendLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                await socket.SendAsync(metadata, WebSocketMessageType.Text, true, cancellationToken).ConfigureAwait(false);
                await socket.SendAsync(frame.Payload, WebSocketMessageType.Binary, true, cancellationToken).ConfigureAwait(false);
            }
            finally { _sendLock.Release(); }
        }

        public async ValueTask CompleteAsync(CancellationToken cancellationToken = default)
        {
            if (socket.State == WebSocketState.Open)
            { await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "complete", cancellationToken).ConfigureAwait(false); }
        }

        public ValueTask DisposeAsync()
        {
            socket.Dispose();
            _sendLock.Dispose();
            return ValueTask.CompletedTask;
        }
    }
}
