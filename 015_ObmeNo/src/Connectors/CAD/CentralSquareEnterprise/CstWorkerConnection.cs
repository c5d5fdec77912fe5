/*
 * Runs request and reply exchanges with a worker process over framed pipes and relays its
 * JSON-lines log. SendAsync gives each request a rising id, holds a one-slot semaphore so only one
 * frame is written at a time, and registers a completion source under that id before writing.
 * ReadRepliesAsync, started in the constructor, completes the source when a reply with the same id
 * arrives. When the output ends, it sets _closed and resolves every waiter as Lost. DisposeAsync
 * closes input, waits for exit or kills the process, disposes it, then cancels both background
 * loops.
 */
using System.Collections.Concurrent;
using System.IO.Pipes;
using SolleVia.DataAgent.Workers.CST.Core.Protocol;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ObmeNo.Connectors.CAD.CentralSquareEnterprise;

/// <summary>
/// Result is set only for Succeeded and Error only for Failed; the other outcomes carry neither.
/// </summary>
internal readonly record struct CstWorkerReply(
    CstWorkerDelivery Delivery,
    JToken? Result = null,
    WorkerError? Error = null);

/// <summary>
/// Queue bounds the wait for the send slot; Send bounds writing one frame and entering the slot in
/// CloseInputAsync; Dispose bounds both the wait for exit and the wait for the loops to end.
/// </summary>
internal sealed record CstWorkerTimeouts(TimeSpan Queue, TimeSpan Send, TimeSpan Dispose)
{
    public static readonly CstWorkerTimeouts Default = new(TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(10));
}

/// <summary>
/// The agent's end of one worker's pipes: sends one request frame at a time, matches reply frames
/// to requests by id, and forwards the worker's JSON-lines log to Serilog. Disposing it stops the
/// worker and disposes its process.
/// </summary>
internal sealed class CstWorkerConnection : IAsyncDisposable
{
    private readonly ILogger _logger;
    private readonly CstWorkerTimeouts _timeouts;
    private readonly TimeProvider _time;
    private readonly SemaphoreSlim _send = new(1, 1);
    /// <summary>
    /// Several paths can remove an entry: a reply, a failed write, a reply timeout and the reader's
    /// final sweep. Each uses TryRemove, so at most one of them acts on a waiter.
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource<CstWorkerReply>> _pending = new(StringComparer.Ordinal);
    private readonly CancellationTokenSource _closing = new();
    private readonly Task _reading;
    private readonly Task _logging;
    private long _nextId;
    /// <summary>
    /// Volatile because the reader task sets it while sender threads read it.
    /// </summary>
    private volatile bool _closed;
    private volatile bool _inputClosed;

    public CstWorkerConnection(ICstWorkerProcess process, ILogger logger, CstWorkerTimeouts timeouts, TimeProvider time)
    {
        Process = process;
        _logger = logger.ForContext<CstWorkerConnection>();
        _timeouts = timeouts;
        _time = time;
        _reading = Task.Run(ReadRepliesAsync);
        _logging = Task.Run(ForwardLogAsync);
    }

    public ICstWorkerProcess Process { get; }

    /// <summary>
    /// Sends one request and waits for its reply. A request that never left is NotSent or
    /// TooLarge; one whose reply did not come within replyTimeout, or before stopToken, is Lost.
    /// Only cancellationToken throws.
    /// </summary>
    public async Task<CstWorkerReply> SendAsync(string operation, object payload, TimeSpan replyTimeout, CancellationToken stopToken, CancellationToken cancellationToken)
    {
        // Ids run 1, 2, 3… as invariant-culture strings, so the third request is "3" and matches
        // the reply id by ordinal comparison.
        var id = Interlocked.Increment(ref _nextId).ToString(System.Globalization.CultureInfo.InvariantCulture);
        var frame = System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { id, operation, payload }, WorkerJson.Settings));
        // Checked before queueing, so an oversized request never holds the send slot.
        if (frame.Length > FrameCodec.MaxFrameLength)
        {
            return new CstWorkerReply(CstWorkerDelivery.TooLarge);
        }

        using (var queueTimeout = new CancellationTokenSource(_timeouts.Queue, _time))
        using (var queue = CancellationTokenSource.CreateLinkedTokenSource(queueTimeout.Token, stopToken, cancellationToken))
        {
            try
            {
                await _send.WaitAsync(queue.Token);
            }
            catch (OperationCanceledException)
            {
                // Only the caller's token throws; a queue timeout or stopToken gives NotSent
                // because nothing was written.
                cancellationToken.ThrowIfCancellationRequested();
                return new CstWorkerReply(CstWorkerDelivery.NotSent);
            }
        }

        var waiter = new TaskCompletionSource<CstWorkerReply>(TaskCreationOptions.RunContinuationsAsynchronously);
        try
        {
            // Checked while holding the slot, so no frame is written after CloseInputAsync has
            // closed the input or after the reader has ended.
            if (_closed || _inputClosed)
            {
                return new CstWorkerReply(CstWorkerDelivery.NotSent);
            }

            // Registered before writing, so a reply that arrives before the write returns still
            // finds its waiter.
            _pending[id] = waiter;
            using var sendTimeout = new CancellationTokenSource(_timeouts.Send, _time);
            try
            {
                await FrameCodec.WriteFrameAsync(Process.Input, frame, sendTimeout.Token);
            }
            catch (Exception exception) when (exception is IOException or ObjectDisposedException or OperationCanceledException)
            {
                // Part of the frame may have reached the worker.
                _pending.TryRemove(id, out _);
                return new CstWorkerReply(CstWorkerDelivery.Lost);
            }
        }
        finally
        {
            // Runs on every path after the slot was entered, including the NotSent and Lost
            // returns.
            _send.Release();
        }

        // The reader may have ended after the frame was written; its sweep missed this waiter.
        if (_closed && _pending.TryRemove(id, out _))
        {
            return new CstWorkerReply(CstWorkerDelivery.Lost);
        }

        // The reply timeout starts only after the frame is fully written, so time spent queueing
        // does not count against it.
        using var timeout = new CancellationTokenSource(replyTimeout, _time);
        using var wait = CancellationTokenSource.CreateLinkedTokenSource(timeout.Token, stopToken, cancellationToken);
        try
        {
            return await waiter.Task.WaitAsync(wait.Token);
        }
        catch (OperationCanceledException) when (!waiter.Task.IsCompleted)
        {
            // Removed first, so a reply that comes later is logged as unmatched instead of
            // completing a waiter nobody awaits.
            _pending.TryRemove(id, out _);
            cancellationToken.ThrowIfCancellationRequested();
            return new CstWorkerReply(CstWorkerDelivery.Lost);
        }
    }

    /// <summary>Closes the worker's input, which ends it normally once it has answered what it holds.</summary>
    public async Task CloseInputAsync()
    {
        // On timeout entered is false and the input is closed anyway; the Release below is then
        // skipped so the slot count stays at one.
        var entered = await _send.WaitAsync(_timeouts.Send);
        try
        {
            // Set before disposing, so a sender that enters the slot afterwards returns NotSent.
            _inputClosed = true;
            await Process.Input.DisposeAsync();
        }
        catch (IOException)
        {
            // The worker already closed its end.
        }
        finally
        {
            if (entered)
            {
                _send.Release();
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (!_inputClosed)
        {
            await CloseInputAsync();
        }

        try
        {
            // Throws TimeoutException when the process has not exited within the Dispose timeout.
            await Process.Exited.WaitAsync(_timeouts.Dispose, _time);
        }
        catch (TimeoutException)
        {
            _logger.Warning("CentralSquare Enterprise worker {ProcessId} did not exit within {DisposeTimeout}; ending it", Process.Id, _timeouts.Dispose);
            Process.Kill();
        }

        await Process.DisposeAsync();
        // Cancelling unblocks any read still pending. The bounded wait that follows lets disposal
        // finish even if a loop does not stop.
        _closing.Cancel();
        await Task.WhenAny(Task.WhenAll(_reading, _logging), Task.Delay(_timeouts.Dispose, _time));
    }

    private async Task ReadRepliesAsync()
    {
        try
        {
            // ReadFrameAsync returns null at end of stream, which ends the loop normally and still
            // runs the sweep below.
            while (await FrameCodec.ReadFrameAsync(Process.Output, _closing.Token) is { } frame)
            {
                JObject reply;
                try
                {
                    reply = JObject.Parse(System.Text.Encoding.UTF8.GetString(frame));
                }
                catch (JsonException)
                {
                    _logger.Warning("CentralSquare Enterprise worker sent a reply that is not JSON");
                    continue;
                }

                // Whether an "error" property is present decides between Failed and Succeeded
                // below.
                var error = reply["error"]?.ToObject<WorkerError>();
                // Covers a missing id, a non-string id and an id no longer pending, such as one
                // that already timed out.
                if (reply["id"]?.Type != JTokenType.String || !_pending.TryRemove((string)reply["id"]!, out var waiter))
                {
                    // A reply without a known id (a refused frame) answers no waiting request.
                    _logger.Warning("CentralSquare Enterprise worker sent a reply to no pending request: {ErrorCode}", error?.Code);
                    continue;
                }

                waiter.TrySetResult(error is null
                    ? new CstWorkerReply(CstWorkerDelivery.Succeeded, reply["result"])
                    : new CstWorkerReply(CstWorkerDelivery.Failed, null, error));
            }
        }
        catch (Exception exception) when (exception is IOException or ObjectDisposedException or OperationCanceledException or FrameTooLargeException)
        {
            _logger.Debug("CentralSquare Enterprise worker output ended: {ExceptionType}", exception.GetType().Name);
        }
        finally
        {
            // With the output gone no waiting request can be answered.
            _closed = true;
            // Walks the keys while senders may remove entries concurrently, so each removal is
            // guarded by TryRemove.
            foreach (var id in _pending.Keys)
            {
                if (_pending.TryRemove(id, out var waiter))
                {
                    waiter.TrySetResult(new CstWorkerReply(CstWorkerDelivery.Lost));
                }
            }
        }
    }

    private async Task ForwardLogAsync()
    {
        try
        {
            // ReadLineAsync returns null once the log stream ends.
            while (await Process.Log.ReadLineAsync(_closing.Token) is { } line)
            {
                JObject entry;
                try
                {
                    entry = JObject.Parse(line);
                }
                catch (JsonException)
                {
                    _logger.Information("CentralSquare Enterprise worker: {WorkerLine}", line);
                    continue;
                }

                // A missing or unrecognised level is logged as Information.
                var level = (string?)entry["level"] switch
                {
                    "error" => Serilog.Events.LogEventLevel.Error,
                    "warn" => Serilog.Events.LogEventLevel.Warning,
                    "debug" => Serilog.Events.LogEventLevel.Debug,
                    _ => Serilog.Events.LogEventLevel.Information,
                };
                // For {"time":1,"level":"warn","event":"x","n":3} this logs at Warning with event
                // "x" and fields {n:"3"}.
                var fields = entry.Properties()
                    .Where(property => property.Name is not ("time" or "level" or "event"))
                    .ToDictionary(property => property.Name, property => property.Value.ToString());
                _logger.Write(level, "CentralSquare Enterprise worker {WorkerEvent} {@WorkerFields}", (string?)entry["event"], fields);
            }
        }
        catch (Exception exception) when (exception is IOException or ObjectDisposedException or OperationCanceledException)
        {
        }
    }
}
