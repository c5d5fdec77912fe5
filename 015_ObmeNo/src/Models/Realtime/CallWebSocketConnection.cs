/*
 * Keeps one client WebSocket per call to the realtime host and carries the call's outgoing
 * messages over it. Callers queue messages through SendMessage or Enqueue, and SendLoop drains the
 * queue in batches through SendInternal. A separate readiness task sends heartbeats, and
 * SendReplayBatchAsync sends replay frames directly. Every write to the socket and the graceful
 * close take _sendLock, so frames from different writers never interleave. _cts stops the receive,
 * send and readiness loops together. ConnectAsync must succeed before the loops run, and
 * DisconnectAsync (graceful) or Dispose (abort) tears them down.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ObmeNo.Connectors.SIPY.Services;
using ObmeNo.Models.AppConnect;
using ObmeNo.Models.Realtime.Messages;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Serilog;

namespace ObmeNo.Models.Realtime;

public class CallWebSocketConnection : IDisposable
{
	/// <summary>
	/// Close status and description taken from the remote close frame; ReceiveLoop stores it and
	/// LastRemoteClose reads it.
	/// </summary>
	internal sealed record RemoteCloseInfo(WebSocketCloseStatus? Status, string Description);
	private readonly string _callId;

	private readonly string _solleViaCallId;

	private readonly StartupArgs _startupArgs;

	private readonly IWebSocketConnectionManager _wsManager;

	private readonly Serilog.ILogger _logger;

	private readonly string _captureId;

	/// <summary>
	/// Shared stop signal for all three loops, fired through SafeCancel on remote close, fatal
	/// send/receive errors, readiness failure, disconnect and dispose.
	/// </summary>
	private readonly CancellationTokenSource _cts;

	/// <summary>
	/// Single-permit lock around every socket write and the close, because ClientWebSocket allows
	/// only one send in flight at a time.
	/// </summary>
	private readonly SemaphoreSlim _sendLock;

	private readonly Queue<MessageBase> _messageQueue;

	private readonly object _queueLock;

	/// <summary>
	/// Wake-up flag for SendLoop with a maximum count of 1, so many enqueues collapse into one
	/// release; the loop then drains until the queue is empty.
	/// </summary>
	private readonly SemaphoreSlim _queueSignal;

	/// <summary>
	/// SendMessage drops the oldest queued message once this many are waiting; Enqueue has no such
	/// cap.
	/// </summary>
	private const int MaxQueueSize = 50000;

	private const int MessageBatchSize = 500;

	/// <summary>
	/// Drops are logged only on every 10000th occurrence, e.g. at drop 10000 and 20000, to keep a
	/// flood from flooding the log.
	/// </summary>
	private const int DropLogEvery = 10000;

	private int _dropLogCount;

	private ClientWebSocket? _webSocket;

	private volatile Task? _receiveTask;

	private Task? _sendTask;

	private Task? _readinessTask;

	private volatile bool _disposed;

	private volatile bool _disconnecting;

	private RemoteCloseInfo? _lastRemoteClose;
	/// <summary>
	/// Becomes true after the first replay metadata and payload pair has been written, and never
	/// goes back to false.
	/// </summary>
	private volatile bool _replayFrameSent;

	/// <summary>
	/// Set only while the handshake in ConnectAsync is running, so CancelPendingConnect can abort
	/// it; null at all other times.
	/// </summary>
	private volatile CancellationTokenSource? _pendingConnectCts;

	private static readonly JsonSerializerSettings ReplayMetadataSettings = new JsonSerializerSettings
	{
		ContractResolver = new CamelCasePropertyNamesContractResolver()
	};

	/// <summary>
	/// Bounds the wait for _sendLock and the send itself together, because both use the same linked
	/// token.
	/// </summary>
	private static readonly TimeSpan SendTimeout = TimeSpan.FromSeconds(10.0);
	private static readonly TimeSpan ReadinessVerificationTimeout = TimeSpan.FromSeconds(2.0);

	public CallWebSocketConnection(Serilog.ILogger logger, string callId, string captureId, string solleViaCallId, StartupArgs startupArgs, IWebSocketConnectionManager manager)
	{
		_callId = callId;
		_solleViaCallId = solleViaCallId;
		_startupArgs = startupArgs;
		_wsManager = manager;
		_logger = logger.ForContext<CallWebSocketConnection>();
		_captureId = captureId;
		_cts = new CancellationTokenSource();
		_sendLock = new SemaphoreSlim(1, 1);
		_messageQueue = new Queue<MessageBase>();
		_queueLock = new object();
		_queueSignal = new SemaphoreSlim(0, 1);
	}

	internal bool IsOpen => _webSocket?.State == WebSocketState.Open;
	internal CancellationToken ClosedToken => _cts.Token;
	/// <summary>
	/// Every 10 seconds, runs verifyReady and then sends a heartbeat under the send lock with ready
	/// true or false. A second call throws. The call returns without starting anything if the
	/// connection is already shutting down or _cts is cancelled.
	/// </summary>
	internal void StartReplayReadiness(Func<Task<bool>> verifyReady, Func<bool> canAdvertiseReady, Action onSendFailure, TimeProvider? timeProvider = null)
	{
		if (_disposed || _disconnecting)
			return;
		CancellationToken token;
		// Reading the token of a disposed source throws, so a call racing with Dispose just
		// returns.
		try { token = _cts.Token; }
		catch (ObjectDisposedException) { return; }
		if (token.IsCancellationRequested)
			return;
		if (_readinessTask != null)
			throw new InvalidOperationException("Readiness sender already started.");
		var clock = timeProvider ?? TimeProvider.System;
		_readinessTask = Task.Run(async () =>
		{
			bool? previousReady = null;
			try
			{
				while (!token.IsCancellationRequested)
				{
					var verificationStarted = clock.GetTimestamp();
					var verified = false;
					try
					{
						// A timeout or any non-cancellation error counts as not verified; only
						// shutdown cancellation leaves the loop.
						verified = await verifyReady().WaitAsync(ReadinessVerificationTimeout, clock, token).ConfigureAwait(false);
					}
					catch (TimeoutException) { }
					catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
					catch (Exception exception) { _logger.CallWarning(_callId, "Replay readiness verification failed ({ErrorType})", exception.GetType().Name); }
					using var sendCts = CancellationTokenSource.CreateLinkedTokenSource(token);
					sendCts.CancelAfter(SendTimeout);
					await _sendLock.WaitAsync(sendCts.Token).ConfigureAwait(false);
					try
					{
						// Returning here ends the whole readiness task quietly, without calling
						// onSendFailure, once the socket is no longer open.
						if (_disconnecting || _disposed || _webSocket?.State != WebSocketState.Open) return;
						// The elapsed time includes the wait for the send lock. For example, a 1.5
						// s verification plus a 0.8 s lock wait gives 2.3 s, so false is sent even
						// though verification passed.
						var ready = verified && clock.GetElapsedTime(verificationStarted) < ReadinessVerificationTimeout && canAdvertiseReady();
						var payload = ready
							? "{\"type\":\"heartbeat\",\"audioReplay\":{\"version\":1,\"ready\":true}}"u8.ToArray()
							: "{\"type\":\"heartbeat\",\"audioReplay\":{\"version\":1,\"ready\":false}}"u8.ToArray();
						await _webSocket.SendAsync(new ArraySegment<byte>(payload), WebSocketMessageType.Text, true, sendCts.Token).ConfigureAwait(false);
						// Logs only on a change; the first heartbeat always logs because
						// previousReady starts as null.
						if (ready != previousReady)
						{
							_logger.CallInformation(_callId, "Audio replay readiness changed (Ready={Ready})", ready);
							previousReady = ready;
						}
					}
					finally { _sendLock.Release(); }
					await Task.Delay(TimeSpan.FromSeconds(10), clock, token).ConfigureAwait(false);
				}
			}
			catch (OperationCanceledException) when (token.IsCancellationRequested) { }
			catch (Exception exception)
			{
				// Any other failure lands here, including a send-lock timeout, whose cancellation
				// does not come from token. It triggers onSendFailure unless shutting down, and
				// always stops every loop.
				_logger.CallWarning(_callId, "Replay readiness sender failed ({ErrorType})", exception.GetType().Name);
				try
				{
					if (!token.IsCancellationRequested && !_disconnecting && !_disposed)
						onSendFailure();
				}
				finally
				{
					SafeCancel();
				}
			}
		});
	}

	internal RemoteCloseInfo? LastRemoteClose => Volatile.Read(ref _lastRemoteClose);

	public async Task ConnectAsync(CancellationToken externalCancellationToken = default)
	{
		if (_disposed)
		{
			throw new ObjectDisposedException("CallWebSocketConnection");
		}
		_webSocket = new ClientWebSocket();
		_webSocket.Options.KeepAliveInterval = TimeSpan.FromSeconds(30.0);
		var uri = new Uri(_startupArgs.RealtimeHost);
		// The port is kept only when it is not 80 or 443; for example, an https host on port 8443
		// keeps ":8443", while port 443 is omitted.
		string host = uri.Host + ((uri.Port > 0 && uri.Port != 80 && uri.Port != 443) ? $":{uri.Port}" : "");
		// Only the https scheme maps to wss; any other scheme gets plain ws.
		string wsScheme = ((!(uri.Scheme == "https")) ? "ws" : "wss");
		string wsUrl = wsScheme + "://" + host + "/ws/agent/" + _solleViaCallId;
		// Linked, so either Dispose/SafeCancel or the caller's token aborts the handshake.
		var pendingConnectCts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token, externalCancellationToken);
		try
		{
			_pendingConnectCts = pendingConnectCts;
			try
			{
				await _webSocket.ConnectAsync(new Uri(wsUrl), pendingConnectCts.Token);
			}
			finally
			{
				// Cleared whether the handshake succeeds or throws, so CancelPendingConnect never
				// targets a finished attempt.
				_pendingConnectCts = null;
			}
			_logger.CallDebug(_callId, "WebSocket connected to {Url}", wsUrl);
			// The loops start only after a successful handshake; if ConnectAsync throws, neither
			// loop runs.
			_receiveTask = Task.Run(ReceiveLoop);
			_sendTask = Task.Run(SendLoop);
		}
		finally
		{
			pendingConnectCts?.Dispose();
		}
	}

	/// <summary>
	/// Bounded enqueue. When shut down, the message is not queued but is still reported through
	/// NotifyMessageSent. At 50000 waiting messages, the oldest is dropped and reported both as
	/// sent and as a queue drop.
	/// </summary>
	public void SendMessage(MessageBase message)
	{
		if (_disposed || _disconnecting)
		{
			_wsManager.NotifyMessageSent(_captureId);
			return;
		}
		lock (_queueLock)
		{
			if (_messageQueue.Count >= MaxQueueSize)
			{
				var dropped = _messageQueue.Dequeue();
				_wsManager.NotifyMessageSent(_captureId);
				_dropLogCount++;
				if (_dropLogCount % DropLogEvery == 0)
				{
					_logger.CallWarning(_callId, "Dropped queued {DroppedType} message because buffer reached limit ({Limit}) (occurrences={Count})", dropped?.GetType().Name ?? "MessageBase", MaxQueueSize, _dropLogCount);
				}
				_wsManager.NotifyConnectionQueueDrop("connection_queue_overflow", _captureId);
			}
			_messageQueue.Enqueue(message);
		}
		SignalSendLoop();
	}

	/// <summary>
	/// Unbounded enqueue; when shut down, the message is discarded without any manager
	/// notification.
	/// </summary>
	public void Enqueue(MessageBase message)
	{
		if (!_disposed && !_disconnecting)
		{
			lock (_queueLock)
			{
				_messageQueue.Enqueue(message);
			}
			SignalSendLoop();
		}
	}

	/// <summary>
	/// Returns how many messages were removed; these are not reported through NotifyMessageSent.
	/// </summary>
	public int ClearQueue()
	{
		lock (_queueLock)
		{
			int count = _messageQueue.Count;
			_messageQueue.Clear();
			return count;
		}
	}

	/// <summary>
	/// Releases only when no signal is pending. The catches cover two callers racing past the count
	/// check and a release after Dispose.
	/// </summary>
	private void SignalSendLoop()
	{
		if (_queueSignal.CurrentCount > 0)
		{
			return;
		}
		try
		{
			_queueSignal.Release();
		}
		catch (SemaphoreFullException)
		{
		}
		catch (ObjectDisposedException)
		{
		}
	}

	/// <summary>
	/// Sends one message for SendLoop and always reports it through NotifyMessageSent, whether
	/// sent, skipped or failed. Outside a disconnect, a closed socket or a failed send is raised as
	/// a fatal error, and a failed send also cancels all loops.
	/// </summary>
	private async Task SendInternal(MessageBase message)
	{
		if (_webSocket?.State != WebSocketState.Open)
		{
			_wsManager.NotifyMessageSent(_captureId);
			if (!_disconnecting)
			{
				_wsManager.NotifyConnectionError("socket_not_open");
				_wsManager.HandleFatalConnectionError("socket_not_open", _captureId);
			}
			return;
		}
		var stopwatch = Stopwatch.StartNew();
		using var sendCts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
		sendCts.CancelAfter(SendTimeout);
		bool lockTaken = false;
		try
		{
			await _sendLock.WaitAsync(sendCts.Token);
			lockTaken = true;
			string json = JsonConvert.SerializeObject(message);
			byte[] jsonBytes = Encoding.UTF8.GetBytes(json);
			// The JSON text frame goes first; for an RTP message, the raw Data follows as a binary
			// frame while the same lock is held, so the two stay adjacent.
			await _webSocket.SendAsync(new ArraySegment<byte>(jsonBytes), WebSocketMessageType.Text, endOfMessage: true, sendCts.Token);
			if (message is RTPMessage { Data: not null } rtpMessage)
			{
				await _webSocket.SendAsync(new ArraySegment<byte>(rtpMessage.Data), WebSocketMessageType.Binary, endOfMessage: true, sendCts.Token);
			}
			_wsManager.NotifyMessageSent(_captureId);
			_wsManager.NotifySendDuration(stopwatch.Elapsed.TotalMilliseconds, message.GetType().Name);
		}
		catch (Exception exception)
		{
			_wsManager.NotifyMessageSent(_captureId);
			if (_disconnecting)
			{
				_logger.CallDebug(_callId, exception, "Send failed during disconnect for {MessageType} message", message.GetType().Name);
			}
			else
			{
				_logger.CallWarning(_callId, exception, "Error sending {MessageType} message", message.GetType().Name);
				_wsManager.NotifyConnectionError("send_failed");
				_wsManager.HandleFatalConnectionError("send_failed", _captureId);
				SafeCancel();
			}
		}
		finally
		{
			// Release only if the wait succeeded; a timeout while waiting leaves the lock unowned.
			if (lockTaken)
			{
				try
				{
					_sendLock.Release();
				}
				catch (ObjectDisposedException)
				{
					// Dispose won the race while this call unwound.
				}
			}
		}
	}


	/// <summary>
	/// Payload must be 1 to 8192 bytes. Unlike SendInternal, failures are thrown to the caller,
	/// including a WebSocketException for a closed socket, and nothing is reported to the manager.
	/// </summary>
	internal async Task SendReplayBatchAsync(RTPBatchMessage message, CancellationToken cancellationToken)
	{
		if (message.Payload.Length == 0 || message.Payload.Length > 8192)
			throw new ArgumentOutOfRangeException(nameof(message), "Invalid replay batch payload size.");
		using var sendCts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token, cancellationToken);
		sendCts.CancelAfter(SendTimeout);
		await _sendLock.WaitAsync(sendCts.Token).ConfigureAwait(false);
		try
		{
			var socket = _webSocket;
			if (_disposed || _disconnecting || socket?.State != WebSocketState.Open) throw new WebSocketException("Recovery WebSocket is not open.");
			var metadata = SerializeReplayMetadata(message);
			await socket.SendAsync(new ArraySegment<byte>(metadata), WebSocketMessageType.Text, true, sendCts.Token).ConfigureAwait(false);
			await socket.SendAsync(new ArraySegment<byte>(message.Payload), WebSocketMessageType.Binary, true, sendCts.Token).ConfigureAwait(false);
			_replayFrameSent = true;
		}
		finally
		{
			_sendLock.Release();
		}
	}

	internal bool ReplayFrameSent => _replayFrameSent;

	/// <summary>
	/// Uses camelCase property names, unlike the default settings used in SendInternal.
	/// </summary>
	internal static byte[] SerializeReplayMetadata(RTPBatchMessage message) =>
		Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(message, ReplayMetadataSettings));

	/// <summary>
	/// Reads until a close frame, cancellation or an error. Text fragments are appended to
	/// messageBuffer and the buffer is reset at EndOfMessage; other frame types are just read past.
	/// </summary>
	private async Task ReceiveLoop()
	{
		var buffer = new byte[8192];
		var messageBuffer = new MemoryStream();
		try
		{
			while (_webSocket?.State == WebSocketState.Open && !_cts.Token.IsCancellationRequested)
			{
				var result = await _webSocket.ReceiveAsync(new ArraySegment<byte>(buffer), _cts.Token);
				if (result.MessageType == WebSocketMessageType.Close)
				{
					// Stored before the manager is notified, so LastRemoteClose is already set
					// during that notification.
					Volatile.Write(ref _lastRemoteClose, new RemoteCloseInfo(result.CloseStatus, result.CloseStatusDescription));
					_logger.CallInformation(_callId, "Remote endpoint closed WebSocket (Status={Status}, Description={Description})", result.CloseStatus, result.CloseStatusDescription);
					if (!_disconnecting)
					{
						_wsManager.NotifyConnectionError("remote_close");
						_wsManager.HandleFatalConnectionError("remote_close", _captureId, result.CloseStatus, result.CloseStatusDescription);
					}
					SafeCancel();
					break;
				}
				if (result.MessageType == WebSocketMessageType.Text)
				{
					messageBuffer.Write(buffer, 0, result.Count);
					if (result.EndOfMessage)
					{
						messageBuffer.SetLength(0L);
					}
				}
			}
		}
		catch (OperationCanceledException)
		{
		}
		catch (Exception exception)
		{
			if (_disconnecting)
			{
				_logger.CallDebug(_callId, exception, "Receive loop ended during disconnect");
			}
			else
			{
				_logger.CallError(_callId, exception, "Receive loop faulted");
				_wsManager.NotifyConnectionError("receive_fault");
				_wsManager.HandleFatalConnectionError("receive_fault", _captureId);
				SafeCancel();
			}
		}
		finally
		{
			messageBuffer.Dispose();
		}
	}

	/// <summary>
	/// Waits for a signal, then drains the queue in batches of up to 500, reporting each batch's
	/// count and RTP bytes. For example, 1200 queued messages go out as 500, 500 and 200, after
	/// which the loop waits again.
	/// </summary>
	private async Task SendLoop()
	{
		try
		{
			while (!_cts.Token.IsCancellationRequested)
			{
				await _queueSignal.WaitAsync(_cts.Token);
				while (!_cts.Token.IsCancellationRequested)
				{
					// A closed socket ends the send loop for good and cancels the other loops; it
					// is raised as fatal only outside a disconnect.
					if (_webSocket == null || _webSocket.State != WebSocketState.Open)
					{
						if (!_disconnecting)
						{
							_wsManager.NotifyConnectionError("socket_not_open");
							_wsManager.HandleFatalConnectionError("socket_not_open", _captureId);
						}
						SafeCancel();
						return;
					}
					int processed = 0;
					int payloadBytes = 0;
					while (processed < MessageBatchSize && _webSocket?.State == WebSocketState.Open)
					{
						MessageBase? message;
						lock (_queueLock)
						{
							if (_messageQueue.Count == 0)
							{
								break;
							}
							message = _messageQueue.Dequeue();
						}
						if (message is RTPMessage { Data: not null } rtpMessage)
						{
							payloadBytes += rtpMessage.Data.Length;
						}
						await SendInternal(message);
						processed++;
					}
					if (processed > 0)
					{
						_wsManager.NotifyWebSocketBatch(processed, payloadBytes);
					}
					bool moreWork;
					lock (_queueLock)
					{
						moreWork = _messageQueue.Count > 0;
					}
					if (!moreWork)
					{
						break;
					}
				}
			}
		}
		catch (OperationCanceledException)
		{
		}
		catch (Exception exception)
		{
			if (_disconnecting)
			{
				_logger.CallDebug(_callId, exception, "Send loop ended during disconnect");
				return;
			}
			_logger.CallWarning(_callId, exception, "Send loop faulted");
			_wsManager.HandleFatalConnectionError("send_loop_fault", _captureId);
			return;
		}
		finally
		{
			// Messages still queued when the loop ends are each reported once as sent, whatever
			// way the loop exited.
			List<MessageBase> remainingMessages;
			lock (_queueLock)
			{
				remainingMessages = _messageQueue.ToList();
				_messageQueue.Clear();
			}
			foreach (MessageBase remainingMessage in remainingMessages)
			{
				_wsManager.NotifyMessageSent(_captureId);
			}
		}
	}

	/// <summary>
	/// Setting _disconnecting first turns later send/receive errors into debug logs instead of
	/// fatal errors. The close is done under the send lock so it cannot cut into a frame pair.
	/// Afterwards all loops are cancelled and awaited.
	/// </summary>
	public async Task DisconnectAsync()
	{
		if (_disposed)
		{
			return;
		}
		_disconnecting = true;
		var ws = _webSocket;
		if (ws != null && (ws.State == WebSocketState.Open || ws.State == WebSocketState.CloseReceived))
		{
			bool lockTaken = false;
			try
			{
				using var lockCts = new CancellationTokenSource(SendTimeout);
				await _sendLock.WaitAsync(lockCts.Token);
				lockTaken = true;
				// Rechecked after the lock wait, because a remote close or a failure may have
				// changed the state in the meantime.
				WebSocketState state = ws.State;
				if (state == WebSocketState.Open || state == WebSocketState.CloseReceived)
				{
					using var closeCts = new CancellationTokenSource(SendTimeout);
					// If the peer already sent its close, CloseAsync completes the handshake.
					// Otherwise CloseOutputAsync only sends our close frame; the pending receive
					// in ReceiveLoop gets the reply, which is not treated as an error because
					// _disconnecting is set.
					if (state == WebSocketState.CloseReceived)
					{
						await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "Call ended", closeCts.Token);
					}
					else
					{
						await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "Call ended", closeCts.Token);
					}
				}
				else
				{
					_logger.CallDebug(_callId, "WebSocket state changed to {State} while waiting for send lock, skipping close", state);
				}
			}
			catch (Exception exception)
			{
				_logger.CallWarning(_callId, exception, "Error closing WebSocket gracefully");
				try
				{
					// A failed close or a lock-wait timeout falls back to aborting the socket.
					ws.Abort();
				}
				catch (Exception innerEx)
				{
					_logger.CallDebug(_callId, innerEx, "Error aborting WebSocket after close failure");
				}
			}
			finally
			{
				if (lockTaken)
				{
					try
					{
						_sendLock.Release();
					}
					catch (ObjectDisposedException disposedEx)
					{
						_logger.CallDebug(_callId, disposedEx, "Send lock already disposed during WebSocket close");
					}
				}
			}
		}
		SafeCancel();
		if (_readinessTask != null)
		{
			try { await _readinessTask.ConfigureAwait(false); }
			catch (OperationCanceledException) { }
		}
		if (_receiveTask != null)
		{
			try
			{
				await _receiveTask;
			}
			catch (Exception exception)
			{
				_logger.CallDebug(_callId, exception, "Receive task faulted during disconnect");
			}
		}
		if (_sendTask != null)
		{
			try
			{
				await _sendTask;
			}
			catch (Exception exception)
			{
				_logger.CallDebug(_callId, exception, "Send task faulted during disconnect");
			}
		}
	}

	/// <summary>
	/// Tolerates an already disposed _cts, so loops racing with Dispose can call it.
	/// </summary>
	private void SafeCancel()
	{
		try
		{
			_cts.Cancel();
		}
		catch (ObjectDisposedException)
		{
		}
	}

	/// <summary>
	/// Aborts a handshake in progress. If no connection was ever made, it cancels _cts instead, so
	/// the linked token makes any later ConnectAsync fail. Once connected, it does nothing.
	/// </summary>
	public void CancelPendingConnect()
	{
		var connectCts = _pendingConnectCts;
		if (connectCts != null)
		{
			try
			{
				connectCts.Cancel();
			}
			catch (ObjectDisposedException)
			{
			}
			return;
		}
		if (_receiveTask == null)
		{
			SafeCancel();
		}
	}

	/// <summary>
	/// Synchronous teardown: aborts the socket rather than closing it, then waits up to 10 s for
	/// each task before disposing the primitives those tasks use. The ObjectDisposedException
	/// handlers elsewhere cover tasks still running past that wait.
	/// </summary>
	public void Dispose()
	{
		if (_disposed)
		{
			return;
		}
		_disconnecting = true;
		_disposed = true;
		SafeCancel();
		try
		{
			_webSocket?.Abort();
		}
		catch (Exception exception)
		{
			_logger.CallDebug(_callId, exception, "Error aborting WebSocket during dispose");
		}
		try
		{
			if (_receiveTask != null && !_receiveTask.Wait(TimeSpan.FromSeconds(10.0)))
			{
				_logger.CallWarning(_callId, "Receive task did not complete within timeout during dispose");
			}
		}
		catch (Exception exception)
		{
			_logger.CallDebug(_callId, exception, "Error waiting for receive task during dispose");
		}
		try
		{
			if (_sendTask != null && !_sendTask.Wait(TimeSpan.FromSeconds(10.0)))
			{
				_logger.CallWarning(_callId, "Send task did not complete within timeout during dispose");
			}
		}
		catch (Exception exception)
		{
			_logger.CallDebug(_callId, exception, "Error waiting for send task during dispose");
		}
		try { _readinessTask?.Wait(TimeSpan.FromSeconds(10.0)); }
		catch (Exception exception) { _logger.CallDebug(_callId, exception, "Error waiting for readiness sender during dispose"); }
		try
		{
			Thread.Sleep(100);
		}
		catch (ThreadInterruptedException ex)
		{
			_logger.CallDebug(_callId, ex, "Thread interrupted during native I/O wait");
		}
		try
		{
			_cts?.Dispose();
		}
		catch (ObjectDisposedException)
		{
		}
		try
		{
			_sendLock?.Dispose();
		}
		catch (ObjectDisposedException)
		{
		}
		try
		{
			_queueSignal?.Dispose();
		}
		catch (ObjectDisposedException)
		{
		}
		try
		{
			_webSocket?.Dispose();
		}
		catch (Exception exception)
		{
			_logger.CallDebug(_callId, exception, "Error disposing WebSocket resources");
		}
	}
}
