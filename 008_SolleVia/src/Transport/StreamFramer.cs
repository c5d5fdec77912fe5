/*
 * Adapts the shared base transport into a push-driven framer. Callers hand it bytes through
 * Receive. Retire shuts it off by raising a flag and clearing buffered data. It then returns an
 * action that waits for dispatches already under way. Stop, Dispose and DisposeAsync all retire
 * and then run that wait on the calling thread.
 */
using SolleVia.Location.Core.Options;
using SolleVia.Location.Core.Transport;
using Microsoft.Extensions.Logging;

namespace SolleVia.Transport;

internal sealed class StreamFramer(
    FramingStrategy strategy,
    int idleTimeoutMs,
    string source,
    ILogger logger,
    int maxRecordBytes,
    string esnPattern,
    Func<bool>? guard = null) :
    BaseLocationTransport(logger),
    IDisposable
{
    /// <summary>
    /// Set once by Retire and read through Volatile, so a Receive on another thread sees the
    /// change.
    /// </summary>
    private bool _retired;

    public bool HasIncompleteRecord => HasBufferedData;
    protected override FramingStrategy FramingStrategy => strategy;
    protected override int IdleTimeoutMs => idleTimeoutMs;
    protected override int MaxRecordBytes => maxRecordBytes;
    protected override string EsnTerminatorPattern => esnPattern;
    protected override string SourceIdentifier => source;
    public override string TransportType => "stream";

    /// <summary>
    /// The lambda reads the flag and the optional guard on every invocation, so both must hold for
    /// it to return true. With no guard, only the flag counts.
    /// </summary>
    public void Receive(ReadOnlySpan<byte> data, DateTimeOffset receivedAt) =>
        ProcessIncomingData(data, receivedAt, () => !Volatile.Read(in _retired) && (guard?.Invoke() ?? true));

    /// <summary>
    /// The flag is raised before the buffers are invalidated. The returned action does not wait
    /// until it is invoked, and then blocks on the drained dispatches.
    /// </summary>
    public Action Retire()
    {
        Volatile.Write(ref _retired, true);
        var drain = InvalidateAndClearBuffers();
        return () => WaitForInvalidatedDispatches(drain);
    }

    /// <summary>
    /// Suppressing flow keeps the caller's ExecutionContext, such as AsyncLocal values, out of the
    /// background wait task, whose result is discarded.
    /// </summary>
    public void RetireDetached()
    {
        var wait = Retire();
        using var suppressedFlow = System.Threading.ExecutionContext.SuppressFlow();
        _ = Task.Run(wait);
    }

    public override Task StartAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

    public override Task StopAsync(CancellationToken cancellationToken = default)
    {
        Retire()();
        return Task.CompletedTask;
    }

    public void Dispose() => Retire()();

    public override ValueTask DisposeAsync()
    {
        Dispose();
        return ValueTask.CompletedTask;
    }
}
