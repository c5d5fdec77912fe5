namespace SolleVia.Location.Core.Transport;

/// <summary>
/// The connected stream <see cref="TcpTransport"/> reads from.
/// </summary>
internal interface ITcpConnection : IDisposable
{
    ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken);
}
