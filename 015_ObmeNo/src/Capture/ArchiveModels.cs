/*
 * Supplies the shared pieces of archive delivery: settings clamped from ingestion options, with
 * jittered backoff; a lock-guarded health record that publishes snapshots; a one-slot wake signal
 * that can end a timed wait early; and exceptions that carry failure codes. Health receives sweep
 * results as journal entries, counts them per phase, and folds blocked codes into coarse
 * categories through Category. State changes, retirements and sweeps push a fresh snapshot to the
 * optional publish callback. Trust, inventory, error and confirmation updates appear only in the
 * next snapshot.
 */
namespace ObmeNo.Capture;


internal sealed record ArchiveDeliverySettings(int ParallelBundles, int WorkPerSweep, int RangeBytes, int UploadPartBytes, int ListPageSize, int BackoffBaseSeconds, int BackoffMaxSeconds, int SweepIntervalSeconds, long DiskCacheBytes, int RpcTimeoutSeconds, int TrustRefreshSeconds, long MaxProcessingBytes)
{
    /// <summary>
    /// Each option is forced into a fixed range. The upload part size is always 8 MiB. The backoff
    /// maximum is raised to at least the base before clamping. Disk cache megabytes become bytes.
    /// Processing bytes stay between 1 and 2 GiB.
    /// </summary>
    public static ArchiveDeliverySettings From(ObmeNo.Configuration.CaptureIngestionOptions options) => new(
        Math.Clamp(options.ArchiveParallelBundles, 1, 8),
        Math.Clamp(options.ArchiveWorkPerSweep, 1, 500),
        Math.Clamp(options.ArchiveRangeBytes, 65_536, 786_432),
        8 * 1024 * 1024,
        Math.Clamp(options.ArchiveListPageSize, 1, 500),
        Math.Clamp(options.ArchiveBackoffBaseSeconds, 1, 300),
        Math.Clamp(Math.Max(options.ArchiveBackoffMaxSeconds, options.ArchiveBackoffBaseSeconds), 1, 3600),
        Math.Clamp(options.ArchiveSweepIntervalSeconds, 5, 3600),
        Math.Clamp(options.ArchiveDiskCacheMegabytes, 256L, 32_768L) * 1024 * 1024,
        Math.Clamp(options.ArchiveRpcTimeoutSeconds, 1, 300),
        Math.Clamp(options.ArchiveTrustRefreshSeconds, 60, 86_400),
        Math.Min(Math.Max(1L, options.MaxRecordingBytes), 2_147_483_648L));

    /// <summary>
    /// Uses full jitter: the result is uniform below an exponential ceiling, floored at one second.
    /// With base 5, max 300 and 3 failures, the ceiling is min(300, 40) = 40, so the delay falls
    /// between 1 and 40 seconds. Clamping the exponent to 0..20 treats negative counts as zero and
    /// keeps Pow bounded.
    /// </summary>
    public TimeSpan Backoff(int failures, Random random)
    {
        int exponent = Math.Clamp(failures, 0, 20);
        double ceiling = Math.Min(BackoffMaxSeconds, BackoffBaseSeconds * Math.Pow(2, exponent));
        return TimeSpan.FromSeconds(Math.Max(1, random.NextDouble() * ceiling));
    }
}

public sealed class ArchiveDeliveryHealth(TimeProvider clock, Action<object>? publish = null)
{
    private readonly object _gate = new();
    private string _state = "starting";
    private string? _reason;
    private string? _inventory;
    /// <summary>
    /// This and _blocked are replaced wholesale on each sweep, so they describe only the latest
    /// sweep.
    /// </summary>
    private Dictionary<string, int> _phases = new(StringComparer.Ordinal);
    private Dictionary<string, int> _blocked = new(StringComparer.Ordinal);
    private long _confirmed;
    /// <summary>
    /// Unlike the phase counts, retirement counts accumulate for the object's whole lifetime.
    /// </summary>
    private readonly Dictionary<string, long> _retired = new(StringComparer.Ordinal);
    private long _errors;
    private string? _lastError;
    private DateTimeOffset? _lastConfirmedAt;
    private DateTimeOffset? _lastSweepAt;
    private long _trustVersion;
    public string State { get { lock (_gate) return _state; } }

    public long Confirmed { get { lock (_gate) return _confirmed; } }

    internal void SetState(string state, string? reason = null)
    { lock (_gate) { _state = state; _reason = reason; } Publish(); }

    internal void Trust(long version)
    { lock (_gate) _trustVersion = version; }

    internal void Inventory(string status)
    { lock (_gate) _inventory = status; }

    internal void Error(string code)
    { lock (_gate) { _errors = _errors == long.MaxValue ? _errors : _errors + 1; _lastError = code.Length > 64 ? code[..64] : code; } }

    internal void Retired(string reason)
    { lock (_gate) _retired[reason] = _retired.GetValueOrDefault(reason) + 1; Publish(); }

    internal void ConfirmedOne()
    { lock (_gate) { _confirmed++; _lastConfirmedAt = clock.GetUtcNow(); } }

    internal void Swept(IEnumerable<ArchiveJournalEntry> entries)
    {
        // The entries are materialized before taking the lock, so enumerating a lazy source does
        // not run under _gate.
        var rows = entries.ToArray();
        lock (_gate)
        {
            _phases = rows.GroupBy(entry => entry.Phase, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.Count(), StringComparer.Ordinal);
            _blocked = rows.Where(entry => entry.Blocked is not null).GroupBy(entry => Category(entry.Blocked!), StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.Count(), StringComparer.Ordinal);
            _lastSweepAt = clock.GetUtcNow();
        }
        Publish();
    }

    /// <summary>
    /// Arm order matters: exact codes win before the prefix tests. For example, RECEIPT_EXPIRED
    /// maps to expired, not proof_rejected. Any other RECEIPT_ code that is not source-unavailable
    /// becomes proof_rejected, and everything else becomes retrying.
    /// </summary>
    internal static string Category(string code) => code switch
    {
        "RECEIPT_UNKNOWN_KID" => "unknown_key",
        "ARCHIVE_IDENTITY_CONFLICT" or "ARCHIVE_BINDING_MISMATCH" => "conflict",
        "ARCHIVE_EXPIRED" or "RECEIPT_EXPIRED" => "expired",
        "disk_pressure" => "disk_pressure",
        "RECEIPT_KEY_REVOKED" or "ARCHIVE_PROOF_REVOKED" => "revoked",
        "ARCHIVE_TOO_LARGE" => "too_large",
        "key_unavailable" => "key_unavailable",
        _ when ArchiveContract.IsSourceUnavailable(code) => "source_unavailable",
        _ when code.StartsWith("RECEIPT_", StringComparison.Ordinal) => "proof_rejected",
        _ => "retrying"
    };

    /// <summary>
    /// The dictionaries are copied under the lock, so a published snapshot does not change with
    /// later updates.
    /// </summary>
    public object Snapshot()
    {
        lock (_gate)
            return new
            {
                State = _state,
                Reason = _reason,
                Inventory = _inventory,
                TrustVersion = _trustVersion,
                Phases = new Dictionary<string, int>(_phases),
                Blocked = new Dictionary<string, int>(_blocked),
                Confirmed = _confirmed,
                Errors = _errors,
                LastError = _lastError,
                LastConfirmedAt = _lastConfirmedAt,
                LastSweepAt = _lastSweepAt,
                Retired = new Dictionary<string, long>(_retired)
            };
    }

    private void Publish()
    {
        // Callers invoke this after releasing _gate; Snapshot takes the lock again itself.
        publish?.Invoke(Snapshot());
    }
}

public sealed class ArchiveWakeSignal
{
    /// <summary>
    /// A maximum count of 1 makes repeated pulses merge into a single pending wake-up.
    /// </summary>
    private readonly SemaphoreSlim _signal = new(0, 1);

    public void Pulse()
    {
        // Pulsing while a wake-up is already pending throws SemaphoreFullException, which is
        // ignored so the pulse stays idempotent.
        try { _signal.Release(); }
        catch (SemaphoreFullException) { }
    }

    /// <summary>
    /// Returns true when a pulse arrived and false on timeout. Whichever task loses is cancelled
    /// and awaited, so neither the wait nor the timer is left pending. Cancellation by the caller
    /// surfaces as an exception rather than false.
    /// </summary>
    internal async Task<bool> WaitAsync(TimeSpan timeout, TimeProvider clock, CancellationToken ct)
    {
        using var delay = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var wait = _signal.WaitAsync(delay.Token);
        var timer = Task.Delay(timeout, clock, delay.Token);
        await Task.WhenAny(wait, timer).ConfigureAwait(false);
        delay.Cancel();
        try { await Task.WhenAll(wait, timer).ConfigureAwait(false); }
        catch (OperationCanceledException) { }
        ct.ThrowIfCancellationRequested();
        return wait.IsCompletedSuccessfully;
    }
}

internal sealed record ArchiveBinding(Guid ManagedConnectionId, long TenantId, Guid CaptureInstanceId, string ConnectionsOrigin);

internal sealed class ArchiveException(string code, bool block = false) : Exception(code)
{
    public string Code => code;

    public bool Block => block;
}

internal sealed class ArchiveUnsupportedException() : Exception("Capture does not support archive receipts.");

internal sealed class ArchiveRetireException(string reason) : Exception(reason)
{
    public string Reason => reason;
}
