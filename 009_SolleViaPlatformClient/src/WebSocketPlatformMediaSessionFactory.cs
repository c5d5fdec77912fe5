/*
 * Opens one WebSocket media session per platform call and sends frames over it. Options are
 * validated once, when the factory is built. OpenAsync then derives a wss endpoint from the base
 * address, path prefix and escaped call ID, lets the application authorizer add upgrade headers,
 * copies them onto a new connection and connects, all under one timeout. The returned session lets
 * one operation run at a time, sends each frame as a JSON text message followed by a binary
 * payload message, and stops sending for good after a write fails. CompleteAsync closes the socket
 * normally; DisposeAsync releases it.
 */
namespace SolleVia.PlatformClient;

/// <summary>Configures WebSocket-based platform call media transport.</summary>
public sealed class WebSocketPlatformMediaSessionFactoryOptions
{
  /// <summary>
  /// Equals 4,294,967,294 ms, about 49.7 days; Validate compares against the same bound, and this
  /// constant supplies the number in its error message.
  /// </summary>
  internal const long MaximumTimeoutMilliseconds = uint.MaxValue - 1L;

  /// <summary>Gets the realtime platform base address; only its scheme, host, and port are used.</summary>
  public required System.Uri RealtimeBaseAddress { get; init; }

  /// <summary>Gets the absolute path prefix that owns platform call media.</summary>
  public string WebSocketPathPrefix { get; init; } = "/ws/agent";

  /// <summary>Gets the timeout for authorization, connection, sends, and close.</summary>
  public System.TimeSpan OperationTimeout { get; init; } = System.TimeSpan.FromSeconds(30);

  /// <summary>Validates configurations that are owned by this transport.</summary>
  internal void Validate()
  {
    // Only an absolute https base is accepted; BuildEndpoint always swaps the scheme to wss, so an
    // http base is rejected, not mapped to ws.
    if (!RealtimeBaseAddress.IsAbsoluteUri
        || !string.Equals(
            RealtimeBaseAddress.Scheme,
            System.Uri.UriSchemeHttps,
            System.StringComparison.OrdinalIgnoreCase))
    {
      throw new System.ArgumentException(
          "RealtimeBaseAddress must be an absolute HTTPS URI.",
          nameof(RealtimeBaseAddress));
    }

    // Zero or negative values are rejected, and so are values that are too large:
    // TimeSpan.FromDays(50) is 4,320,000,000 ms and throws.
    if (OperationTimeout <= System.TimeSpan.Zero
        || OperationTimeout.TotalMilliseconds > uint.MaxValue - 1D)
    {
      throw new System.ArgumentOutOfRangeException(
          nameof(OperationTimeout),
          $"OperationTimeout must be greater than zero and no more than {MaximumTimeoutMilliseconds} milliseconds.");
    }

    // The anchors \A and \z must match the whole string. "/ws/agent" passes, while "ws/agent",
    // "/ws/", "/ws//agent" and "/ws/a.b" fail.
    if (string.IsNullOrEmpty(WebSocketPathPrefix)
        || WebSocketPathPrefix.Length > 256
        || !System.Text.RegularExpressions.Regex.IsMatch(
            WebSocketPathPrefix,
            @"\A/[a-zA-Z0-9_-]+(?:/[a-zA-Z0-9_-]+)*\z",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant))
    {
      throw new System.ArgumentException(
          "WebSocketPathPrefix must be an absolute path of plain, nonempty segments without a trailing slash.", nameof(WebSocketPathPrefix));
    }
  }
}

/// <summary>Creates authenticated WebSocket media-stream sessions for platform calls.</summary>
public sealed class WebSocketPlatformMediaSessionFactory : IPlatformMediaSessionFactory
{
  private readonly IPlatformMediaSessionAuthorizer _authorizer;
  private readonly WebSocketPlatformMediaSessionFactoryOptions _options;
  /// <summary>
  /// Called once per OpenAsync, so each session gets its own connection; the internal constructor
  /// can supply a different source.
  /// </summary>
  private readonly System.Func<IPlatformWebSocketConnection> _connectionFactory;

  /// <summary>Creates a factory that uses ClientWebSocket for each session.</summary>
  public WebSocketPlatformMediaSessionFactory(
      WebSocketPlatformMediaSessionFactoryOptions options,
      IPlatformMediaSessionAuthorizer authorizer)
      : this(options, authorizer, CreateConnection)
  {
  }

  internal WebSocketPlatformMediaSessionFactory(
      WebSocketPlatformMediaSessionFactoryOptions options,
      IPlatformMediaSessionAuthorizer authorizer,
      System.Func<IPlatformWebSocketConnection> connectionFactory)
  {
    System.ArgumentNullException.ThrowIfNull(options);
    System.ArgumentNullException.ThrowIfNull(authorizer);
    System.ArgumentNullException.ThrowIfNull(connectionFactory);
    // A bad option throws here, so it fails when the factory is built and not on the first call.
    options.Validate();
    _options = options;
    _authorizer = authorizer;
    _connectionFactory = connectionFactory;
  }

  /// <summary>Authorizes and opens a session for one platform call ID.</summary>
  public async System.Threading.Tasks.ValueTask<IPlatformMediaSession> OpenAsync(
      PlatformRequestContext context,
      string solleViaCallId,
      System.Threading.CancellationToken cancellationToken = default)
  {
    System.ArgumentNullException.ThrowIfNull(context);
    System.ArgumentException.ThrowIfNullOrWhiteSpace(solleViaCallId);
    // EscapeDataString leaves "." and ".." as they are, and Uri would then normalize them away.
    // "/ws/agent/.." would become "/ws/", which leaves the prefix.
    if (solleViaCallId is "." or "..")
    {
      throw new System.ArgumentException(
          "The platform call ID must not be a URI dot segment.", nameof(solleViaCallId));
    }

    var endpoint = BuildEndpoint(solleViaCallId);
    // One linked timeout covers both authorization and connect together, not each step on its own;
    // it is disposed when OpenAsync returns.
    using var timeout = CreateOperationTimeout(cancellationToken);
    var authorization = new PlatformMediaSessionAuthorization(endpoint);
    // Authorization runs before any connection exists, so a failing or cancelled authorizer leaves
    // nothing to dispose.
    await _authorizer.AuthorizeAsync(context, authorization, timeout.Token).ConfigureAwait(false);
    var connection = _connectionFactory();
    try
    {
      // Headers must be on the socket options before ConnectAsync, because they are sent only with
      // the upgrade request.
      foreach (var header in authorization.Headers)
      {
        connection.SetRequestHeader(header.Key, header.Value);
      }

      await connection.ConnectAsync(endpoint, timeout.Token).ConfigureAwait(false);
      // On success the session takes ownership of the connection; the session applies the timeout
      // again to each of its own calls.
      return new WebSocketPlatformMediaSession(connection, _options.OperationTimeout);
    }
    catch
    {
      // Any failure after creation, including a rejected header or a failed connect, disposes the
      // connection before the exception is rethrown.
      connection.Dispose();
      throw;
    }
  }

  private System.Uri BuildEndpoint(string solleViaCallId)
      => new System.UriBuilder(_options.RealtimeBaseAddress)
      {
        Scheme = System.Uri.UriSchemeWss,
        Path = $"{_options.WebSocketPathPrefix}/{System.Uri.EscapeDataString(solleViaCallId)}",
        Query = string.Empty,
        Fragment = string.Empty,
      }.Uri;

  private System.Threading.CancellationTokenSource CreateOperationTimeout(
      System.Threading.CancellationToken cancellationToken)
  {
    // The token cancels when the caller's token does or when OperationTimeout passes; the caller
    // must dispose the returned source.
    var timeout = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
    timeout.CancelAfter(_options.OperationTimeout);
    return timeout;
  }

  private static IPlatformWebSocketConnection CreateConnection() => new ClientPlatformWebSocketConnection();
}

/// <summary>Adapts ClientWebSocket to the package's test-substitutable transport boundary.</summary>
internal sealed class ClientPlatformWebSocketConnection : IPlatformWebSocketConnection
{
  /// <summary>
  /// Each adapter owns one ClientWebSocket, which cannot be reused after it closes.
  /// </summary>
  private readonly System.Net.WebSockets.ClientWebSocket _socket = new();

  public System.Net.WebSockets.WebSocketState State => _socket.State;
  public void SetRequestHeader(string name, string value)
      => _socket.Options.SetRequestHeader(name, value);
  public System.Threading.Tasks.ValueTask ConnectAsync(
      System.Uri endpoint, System.Threading.CancellationToken cancellationToken)
      => new(_socket.ConnectAsync(endpoint, cancellationToken));

  public System.Threading.Tasks.ValueTask SendAsync(
      System.ReadOnlyMemory<byte> buffer,
      System.Net.WebSockets.WebSocketMessageType messageType,
      bool endOfMessage,
      System.Threading.CancellationToken cancellationToken)
      => _socket.SendAsync(buffer, messageType, endOfMessage, cancellationToken);

  public System.Threading.Tasks.ValueTask CloseAsync(
      System.Net.WebSockets.WebSocketCloseStatus closeStatus,
      string statusDescription,
      System.Threading.CancellationToken cancellationToken)
      => new(_socket.CloseAsync(closeStatus, statusDescription, cancellationToken));

  public void Dispose() => _socket.Dispose();
}

/// <summary>Serializes platform call media frames through one live WebSocket connection.</summary>
internal sealed class WebSocketPlatformMediaSession : IPlatformMediaSession
{
  private readonly IPlatformWebSocketConnection _connection;
  private readonly System.TimeSpan _operationTimeout;
  /// <summary>
  /// A single slot keeps each metadata and payload pair together, so the messages of two concurrent
  /// sends cannot interleave.
  /// </summary>
  private readonly System.Threading.SemaphoreSlim _gate = new(1, 1);
  private int _connectionDisposed;
  /// <summary>
  /// Set at the start of DisposeAsync, before it waits for the gate, so new calls fail at once;
  /// _disposed is set only after the connection is released.
  /// </summary>
  private int _disposeRequested;
  private int _disposed;
  /// <summary>
  /// Set after a failed write; from then on every send throws, while CompleteAsync and DisposeAsync
  /// still work.
  /// </summary>
  private int _poisoned;

  public WebSocketPlatformMediaSession(
      IPlatformWebSocketConnection connection, System.TimeSpan operationTimeout)
  {
    _connection = connection;
    _operationTimeout = operationTimeout;
  }

  /// <summary>Sends one metadata frame and its binary RTP payload.</summary>
  public async System.Threading.Tasks.ValueTask SendAsync(
      PlatformMediaFrame frame,
      System.Threading.CancellationToken cancellationToken = default)
  {
    System.ArgumentNullException.ThrowIfNull(frame);
    // Checking before the wait lets a disposed or poisoned session fail without queueing; the
    // check repeats inside the gate because either flag may change during the wait.
    ThrowIfUnavailableForSend();
    using var timeout = CreateTimeout(cancellationToken);
    // WaitAsync sits outside the try, so a cancelled wait throws without releasing a slot it never
    // took.
    await _gate.WaitAsync(timeout.Token).ConfigureAwait(false);
    try
    {
      ThrowIfUnavailableForSend();
      // A socket that is not open throws here without poisoning the session, because nothing has
      // been written yet.
      EnsureOpen();
      var metadata = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(
          new PlatformMediaMetadata(
              frame.ParticipantId,
              frame.DialogId,
              frame.Encoding,
              frame.Sequence,
              frame.Timestamp),
          PlatformJsonContext.Default.PlatformMediaMetadata);
      // A failure or timeout in either send may leave metadata without its payload on the wire.
      // The session is therefore poisoned and its connection dropped instead of risking a
      // misaligned pair.
      try
      {
        await _connection.SendAsync(
            metadata,
            System.Net.WebSockets.WebSocketMessageType.Text,
            endOfMessage: true,
            timeout.Token).ConfigureAwait(false);
        await _connection.SendAsync(
            frame.Payload,
            System.Net.WebSockets.WebSocketMessageType.Binary,
            endOfMessage: true,
            timeout.Token).ConfigureAwait(false);
      }
      catch
      {
        System.Threading.Interlocked.Exchange(ref _poisoned, 1);
        DisposeConnection();
        throw;
      }
    }
    finally
    {
      _gate.Release();
    }
  }

  /// <summary>Reports normal completion and closes the owned connection if it is still open.</summary>
  public async System.Threading.Tasks.ValueTask CompleteAsync(
      System.Threading.CancellationToken cancellationToken = default)
  {
    // Only disposal is checked, not poisoning, so a session whose send failed can still be
    // completed.
    ThrowIfDisposed();
    using var timeout = CreateTimeout(cancellationToken);
    await _gate.WaitAsync(timeout.Token).ConfigureAwait(false);
    try
    {
      ThrowIfDisposed();
      // In any other state the close is skipped without an error. CompleteAsync does not dispose
      // the connection, so DisposeAsync is still needed.
      if (_connection.State is System.Net.WebSockets.WebSocketState.Open
          or System.Net.WebSockets.WebSocketState.CloseReceived)
      {
        await _connection.CloseAsync(
            System.Net.WebSockets.WebSocketCloseStatus.NormalClosure,
            "call completed",
            timeout.Token).ConfigureAwait(false);
      }
    }
    finally
    {
      _gate.Release();
    }
  }


  public async System.Threading.Tasks.ValueTask DisposeAsync()
  {
    System.Threading.Interlocked.Exchange(ref _disposeRequested, 1);
    // No cancellation is used, so disposal waits for any send or close in progress to finish or
    // time out before it releases the socket.
    await _gate.WaitAsync(System.Threading.CancellationToken.None).ConfigureAwait(false);
    try
    {
      // A second DisposeAsync returns here without touching the connection again.
      if (System.Threading.Volatile.Read(in _disposed) != 0)
      {
        return;
      }

      DisposeConnection();
      System.Threading.Volatile.Write(ref _disposed, 1);
    }
    finally
    {
      _gate.Release();
    }
  }

  private System.Threading.CancellationTokenSource CreateTimeout(
      System.Threading.CancellationToken cancellationToken)
  {
    var timeout = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
    timeout.CancelAfter(_operationTimeout);
    return timeout;
  }

  private void EnsureOpen()
  {
    // Connecting, CloseSent, CloseReceived, Closed and Aborted all reject a send.
    if (_connection.State != System.Net.WebSockets.WebSocketState.Open)
    {
      throw new System.Net.WebSockets.WebSocketException(
          $"Platform media session is not open ({_connection.State}).");
    }
  }

  private void DisposeConnection()
  {
    // Both a failed send and DisposeAsync call this while holding the gate; the flag makes sure
    // the connection is disposed only once.
    if (System.Threading.Volatile.Read(in _connectionDisposed) != 0)
    {
      return;
    }

    _connection.Dispose();
    System.Threading.Volatile.Write(ref _connectionDisposed, 1);
  }

  private void ThrowIfUnavailableForSend()
  {
    ThrowIfDisposed();
    if (System.Threading.Volatile.Read(in _poisoned) != 0)
    {
      throw new System.Net.WebSockets.WebSocketException(
          "Platform media session cannot send after a prior frame write failed.");
    }
  }

  private void ThrowIfDisposed()
      => System.ObjectDisposedException.ThrowIf(_disposeRequested != 0, this);

  /// <summary>
  /// The JSON names are fixed by the attributes, so renaming a C# property does not change the wire
  /// format.
  /// </summary>
  internal sealed record PlatformMediaMetadata(
      [property: System.Text.Json.Serialization.JsonPropertyName("participantId")]
      string ParticipantId,
      [property: System.Text.Json.Serialization.JsonPropertyName("dialogId")]
      string DialogId,
      [property: System.Text.Json.Serialization.JsonPropertyName("encoding")]
      string Encoding,
      [property: System.Text.Json.Serialization.JsonPropertyName("sequence")]
      ushort Sequence,
      [property: System.Text.Json.Serialization.JsonPropertyName("timestamp")]
      uint Timestamp)
  {
    /// <summary>
    /// Version and Type are constants that go into every metadata message along with the five frame
    /// fields.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("version")]
    public string Version => "1.0";

    [System.Text.Json.Serialization.JsonPropertyName("type")]
    public string Type => "rtp";
  }
}
