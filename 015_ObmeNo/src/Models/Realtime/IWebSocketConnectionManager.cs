/*
 * Callbacks a WebSocket sender uses to report sends, queue drops, errors, fatal closes, send
 * timings and batch sizes; fatal errors take an optional close status and description.
 */
using System.Net.WebSockets;

namespace ObmeNo.Models.Realtime
{
    public interface IWebSocketConnectionManager
    {
        void NotifyMessageSent(string callId);
        void NotifyConnectionQueueDrop(string connectionQueueOverflow, string captureId);
        void NotifyConnectionError(string socketNotOpen);
        void HandleFatalConnectionError(string reason, string captureId, WebSocketCloseStatus? closeStatus = null,
            string? closeDescription = null);
        void NotifySendDuration(double elapsedTotalMilliseconds, string name);
        void NotifyWebSocketBatch(int processed, int payloadBytes);
    }
}
