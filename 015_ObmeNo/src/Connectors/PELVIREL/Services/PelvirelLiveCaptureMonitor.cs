/*
 * Watches a capture task and treats any ending that is not a requested stop as a failure: it sets
 * HasFailed, logs the ending as an error and aborts the static input. The constructor starts the
 * watch at once and exposes it as Completion. StopObserving and the end-of-capture check take the
 * same lock, so a stop that gets the lock first suppresses the failure, while a stop that comes
 * later leaves HasFailed set.
 */
using SolleVia.Pelvirel.Services;
using Serilog;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace ObmeNo.Connectors.PELVIREL.Services;

/// <summary>
/// Treat every unintended capture termination as a terminal connector failure.
/// </summary>
internal sealed class PelvirelLiveCaptureMonitor
{
  private readonly object _gate = new();
  private bool _stopping;
  private volatile bool _failed;

  public PelvirelLiveCaptureMonitor(
    Task capture,
    CancellationToken token,
    StaticPelvirelInput input,
    ILogger logger,
    string source = "Live Pelvirel packet capture")
  {
    Completion = Observe(capture, token, input, logger, source);
  }

  public bool HasFailed => _failed;
  internal Task Completion { get; }

  public void StopObserving()
  {
    lock (_gate) _stopping = true;
  }

  private async Task Observe(
    Task capture,
    CancellationToken token,
    StaticPelvirelInput input,
    ILogger logger,
    string source)
  {
    Exception? unexpected = null;
    try { await capture.ConfigureAwait(false); }
    catch (Exception faulted) { unexpected = faulted; }

    lock (_gate)
    {
      // A cancelled token also counts as an intended stop, even when the capture ended with a
      // fault.
      if (_stopping || token.IsCancellationRequested) return;
      _failed = true;
      logger.Error(
        "{Source} terminated unexpectedly ({FailureType}); capture is unavailable and the connector must be restarted. Stack: {FailureStackTrace}",
        source,
        unexpected?.GetType().Name ?? "completed without cancellation",
        unexpected is null ? null : new StackTrace(unexpected, false).ToString());
      try { input?.Abort(); }
      catch (Exception cleanup)
      {
        logger.Warning(
          "Error closing static intervals after {Source} termination ({FailureType}). Stack: {FailureStackTrace}",
          source, cleanup.GetType().FullName, new StackTrace(cleanup, false).ToString());
      }
    }
  }
}
