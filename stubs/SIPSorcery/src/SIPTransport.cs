// Part of the SIPSorcery stand-in: SIP channels (UDP, TCP, TLS) and the transport over them.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace SIPSorcery.SIP;

public delegate Task SIPMessageReceivedAsyncDelegate(SIPChannel sipChannel, SIPEndPoint localEndPoint, SIPEndPoint remoteEndPoint, byte[] buffer);

public delegate Task SIPTransportRequestAsyncDelegate(SIPEndPoint localSIPEndPoint, SIPEndPoint remoteEndPoint, SIPRequest sipRequest);

/// <summary>A listening socket. Every received message goes through SIPMessageReceived.</summary>
public abstract class SIPChannel : IDisposable
{
    protected readonly CancellationTokenSource Closing = new();

    protected SIPChannel(SIPProtocolsEnum protocol, IPEndPoint listenEndPoint)
    {
        Protocol = protocol;
        ListeningEndPoint = listenEndPoint;
    }

    public SIPProtocolsEnum Protocol { get; }
    public IPEndPoint ListeningEndPoint { get; protected set; }
    public SIPEndPoint ListeningSIPEndPoint => new(Protocol, ListeningEndPoint);

    public SIPMessageReceivedAsyncDelegate? SIPMessageReceived { get; set; }

    internal abstract void Start();

    internal abstract Task SendAsync(IPEndPoint remote, byte[] buffer);

    protected Task Deliver(IPEndPoint remote, byte[] buffer) =>
        SIPMessageReceived?.Invoke(this, ListeningSIPEndPoint, new SIPEndPoint(Protocol, remote), buffer) ?? Task.CompletedTask;

    public virtual void Close() => Closing.Cancel();

    public void Dispose()
    {
        Close();
        GC.SuppressFinalize(this);
    }
}

public class SIPUDPChannel : SIPChannel
{
    private readonly Socket _socket;

    public SIPUDPChannel(IPEndPoint endPoint, bool useDualMode) : base(SIPProtocolsEnum.udp, endPoint)
    {
        _socket = new Socket(endPoint.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
        if (endPoint.AddressFamily == AddressFamily.InterNetworkV6) _socket.DualMode = useDualMode;
        _socket.Bind(endPoint);
        ListeningEndPoint = (IPEndPoint)_socket.LocalEndPoint!;
    }

    internal override void Start() => _ = ReceiveLoop();

    private async Task ReceiveLoop()
    {
        var buffer = new byte[65535];
        var any = new IPEndPoint(ListeningEndPoint.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
        while (!Closing.IsCancellationRequested)
        {
            SocketReceiveFromResult received;
            try
            {
                received = await _socket.ReceiveFromAsync(buffer, SocketFlags.None, any, Closing.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { return; }
            catch (ObjectDisposedException) { return; }
            catch (SocketException) { continue; }
            if (received.ReceivedBytes == 0) continue;
            try
            {
                await Deliver((IPEndPoint)received.RemoteEndPoint, buffer.AsSpan(0, received.ReceivedBytes).ToArray()).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // One bad datagram does not stop the channel.
            }
        }
    }

    internal override async Task SendAsync(IPEndPoint remote, byte[] buffer) =>
        await _socket.SendToAsync(buffer, SocketFlags.None, remote).ConfigureAwait(false);

    public override void Close()
    {
        base.Close();
        _socket.Dispose();
    }
}

/// <summary>A stream channel: accepts connections and frames SIP messages by Content-Length.</summary>
public class SIPTCPChannel : SIPChannel
{
    private readonly TcpListener _listener;
    private readonly ConcurrentDictionary<IPEndPoint, Stream> _connections = new();

    public SIPTCPChannel(IPEndPoint endPoint, bool useDualMode) : this(SIPProtocolsEnum.tcp, endPoint, useDualMode)
    {
    }

    protected SIPTCPChannel(SIPProtocolsEnum protocol, IPEndPoint endPoint, bool useDualMode) : base(protocol, endPoint)
    {
        _listener = new TcpListener(endPoint);
        if (endPoint.AddressFamily == AddressFamily.InterNetworkV6) _listener.Server.DualMode = useDualMode;
        _listener.Start();
        ListeningEndPoint = (IPEndPoint)_listener.LocalEndpoint;
    }

    internal override void Start() => _ = AcceptLoop();

    protected virtual Task<Stream> OpenStreamAsync(TcpClient client) => Task.FromResult<Stream>(client.GetStream());

    private async Task AcceptLoop()
    {
        while (!Closing.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await _listener.AcceptTcpClientAsync(Closing.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { return; }
            catch (ObjectDisposedException) { return; }
            catch (SocketException) { continue; }
            _ = ServeConnection(client);
        }
    }

    private async Task ServeConnection(TcpClient client)
    {
        var remote = (IPEndPoint)client.Client.RemoteEndPoint!;
        using (client)
        {
            Stream stream;
            try
            {
                stream = await OpenStreamAsync(client).ConfigureAwait(false);
            }
            catch (Exception)
            {
                return;
            }
            _connections[remote] = stream;
            var pending = new MemoryStream();
            var chunk = new byte[8192];
            try
            {
                while (!Closing.IsCancellationRequested)
                {
                    var read = await stream.ReadAsync(chunk, Closing.Token).ConfigureAwait(false);
                    if (read == 0) break;
                    pending.Write(chunk, 0, read);
                    foreach (var message in TakeMessages(pending))
                    {
                        try
                        {
                            await Deliver(remote, message).ConfigureAwait(false);
                        }
                        catch (Exception)
                        {
                            // A message the handler rejects does not close the connection.
                        }
                    }
                }
            }
            catch (Exception) when (Closing.IsCancellationRequested || client.Connected == false)
            {
            }
            catch (IOException)
            {
            }
            finally
            {
                _connections.TryRemove(remote, out _);
                stream.Dispose();
            }
        }
    }

    /// <summary>Removes each whole message (headers plus Content-Length body) from the front of the buffer.</summary>
    internal static List<byte[]> TakeMessages(MemoryStream pending)
    {
        var messages = new List<byte[]>();
        var data = pending.ToArray();
        var offset = 0;
        while (true)
        {
            // Keep-alive CRLFs between messages are skipped.
            while (offset + 1 < data.Length && data[offset] == '\r' && data[offset + 1] == '\n') offset += 2;
            var headerEnd = SIPMessageBuffer.FindHeaderEnd(data, offset, data.Length - offset);
            if (headerEnd < 0) break;
            var headers = Encoding.UTF8.GetString(data, offset, headerEnd - offset).Split("\r\n");
            var contentLength = Math.Max(0, headers.Select(SIPMessageBuffer.ContentLengthOf).FirstOrDefault(l => l >= 0, 0));
            var end = headerEnd + 4 + contentLength;
            if (end > data.Length) break;
            messages.Add(data[offset..end]);
            offset = end;
        }
        pending.SetLength(0);
        pending.Write(data, offset, data.Length - offset);
        return messages;
    }

    internal override async Task SendAsync(IPEndPoint remote, byte[] buffer)
    {
        if (!_connections.TryGetValue(remote, out var stream))
            throw new InvalidOperationException("No " + Protocol + " connection to " + remote + ".");
        await stream.WriteAsync(buffer).ConfigureAwait(false);
        await stream.FlushAsync().ConfigureAwait(false);
    }

    public override void Close()
    {
        base.Close();
        _listener.Stop();
        foreach (var stream in _connections.Values) stream.Dispose();
    }
}

public class SIPTLSChannel : SIPTCPChannel
{
    private readonly X509Certificate2 _certificate;

    public SIPTLSChannel(X509Certificate2 serverCertificate, IPEndPoint endPoint, bool useDualMode, object? clientCertificates,
        object? certificateValidation) : base(SIPProtocolsEnum.tls, endPoint, useDualMode)
    {
        _certificate = serverCertificate;
    }

    protected override async Task<Stream> OpenStreamAsync(TcpClient client)
    {
        var ssl = new SslStream(client.GetStream(), leaveInnerStreamOpen: false);
        await ssl.AuthenticateAsServerAsync(_certificate, clientCertificateRequired: false, checkCertificateRevocation: false).ConfigureAwait(false);
        return ssl;
    }
}

/// <summary>Parses what its channels receive, raises requests and sends responses back on the channel they came in on.</summary>
public class SIPTransport : IDisposable
{
    private readonly List<SIPChannel> _channels = new();

    public event SIPTransportRequestAsyncDelegate? SIPTransportRequestReceived;

    public event Action<SIPEndPoint, SIPEndPoint, SIPResponse>? SIPTransportResponseReceived;

    public void AddSIPChannel(SIPChannel channel)
    {
        lock (_channels) _channels.Add(channel);
        channel.SIPMessageReceived = ReceiveMessage;
        channel.Start();
    }

    private async Task ReceiveMessage(SIPChannel channel, SIPEndPoint localEndPoint, SIPEndPoint remoteEndPoint, byte[] buffer)
    {
        var message = SIPMessageBuffer.ParseSIPMessage(buffer, localEndPoint, remoteEndPoint);
        if (message == null) return;
        if (message.SIPMessageType == SIPMessageTypesEnum.Request)
        {
            SIPRequest request;
            try
            {
                request = SIPRequest.ParseSIPRequest(message);
            }
            catch (FormatException)
            {
                return;
            }
            if (SIPTransportRequestReceived is { } handler)
                await handler(localEndPoint, remoteEndPoint, request).ConfigureAwait(false);
        }
        else
        {
            try
            {
                SIPTransportResponseReceived?.Invoke(localEndPoint, remoteEndPoint, SIPResponse.ParseSIPResponse(message));
            }
            catch (FormatException)
            {
            }
        }
    }

    public Task SendResponseAsync(SIPResponse response) => SendResponseAsync(response, false);

    public async Task SendResponseAsync(SIPResponse response, bool waitForDns)
    {
        var remote = response.RemoteSIPEndPoint ?? ViaEndPoint(response);
        if (remote == null) throw new InvalidOperationException("The response has no destination.");
        SIPChannel? channel;
        lock (_channels)
        {
            channel = _channels.FirstOrDefault(c => c.Protocol == remote.Protocol &&
                                                    (response.LocalSIPEndPoint == null || c.ListeningEndPoint.Port == response.LocalSIPEndPoint.Port) &&
                                                    c.ListeningEndPoint.AddressFamily == remote.Address.AddressFamily)
                      ?? _channels.FirstOrDefault(c => c.Protocol == remote.Protocol);
        }
        if (channel == null) throw new InvalidOperationException("No " + remote.Protocol + " channel to send the response on.");
        await channel.SendAsync(remote.GetIPEndPoint(), Encoding.UTF8.GetBytes(response.ToString())).ConfigureAwait(false);
    }

    private static SIPEndPoint? ViaEndPoint(SIPResponse response)
    {
        var via = response.Header.Vias.TopViaHeader;
        if (via == null) return null;
        var host = via.Received ?? new SIPURI(string.Empty, via.SentBy, null).HostAddress;
        var portText = via.RPort is { Length: > 0 } rport ? rport : via.SentBy.Contains(':') ? via.SentBy[(via.SentBy.LastIndexOf(':') + 1)..] : "5060";
        return IPAddress.TryParse(host, out var address) && int.TryParse(portText, out var port)
            ? new SIPEndPoint(via.Transport, address, port)
            : null;
    }

    public void Shutdown()
    {
        lock (_channels)
        {
            foreach (var channel in _channels) channel.Close();
            _channels.Clear();
        }
    }

    public void Dispose()
    {
        Shutdown();
        GC.SuppressFinalize(this);
    }
}
