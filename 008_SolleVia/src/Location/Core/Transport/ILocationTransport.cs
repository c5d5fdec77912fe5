namespace SolleVia.Location.Core.Transport;

/// <summary>
/// A source of framed location records.
/// </summary>
public interface ILocationTransport : IAsyncDisposable
{
    string TransportType { get; }

    bool IsRunning { get; }

    event EventHandler<LocationDataReceivedEventArgs>? DataReceived;

    event EventHandler<TransportErrorEventArgs>? TransportError;

    Task StartAsync(CancellationToken cancellationToken = default);

    Task StopAsync(CancellationToken cancellationToken = default);
}
