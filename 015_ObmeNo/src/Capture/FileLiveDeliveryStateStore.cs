/*
 * Persists per-recording live-delivery state as one JSON file per recording, under a directory
 * keyed by a hash of the capture endpoint, and hands out HTTP attempts, retries and terminal
 * intents from it. Every public operation except the directory scan in PruneAcknowledgedAsync runs
 * under one semaphore. Each write goes to a temporary file that is then moved over the target
 * path, and also updates an in-memory schedule index. That index is built lazily on the first
 * due-query and holds due times for retry entries and terminal entries separately. An owner id
 * marks in-flight attempts. Loading a state whose in-flight attempt belongs to another owner
 * rewrites it as recovery-pending. An optional async-local expected generation makes every write
 * fail when the stored or new generation differs.
 */
using System.Text.Json;
using Google.Protobuf;
using SolleVia.Capture.Delivery.Grpc;
using Serilog;

namespace ObmeNo.Capture;

internal sealed class FileLiveDeliveryStateStore
{
    private const string DirectoryName = "live-delivery-state";
    /// <summary>
    /// Total write tries in SaveLockedWithRetryAsync, so up to three delayed retries follow the
    /// first failure.
    /// </summary>
    private const int StateWriteRetryCount = 4;
    private readonly TimeProvider _timeProvider;
    private readonly string _directory;
    /// <summary>
    /// Stamped on in-flight attempts; a state carrying a different owner id is treated as abandoned
    /// by ReconcileForeignAttemptAsync.
    /// </summary>
    private readonly string _ownerId;
    /// <summary>
    /// Set once EnsureIndexLockedAsync has scanned the directory; stays false if that scan throws,
    /// so the next due-query scans again.
    /// </summary>
    private bool _indexLoaded;
    /// <summary>
    /// Serialises all file access and index mutation; every method ending in Locked assumes the
    /// caller holds it.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    /// <summary>
    /// Due-time queues ordered by due time first, so a TakeWhile over them stops at the first entry
    /// not yet due.
    /// </summary>
    private readonly SortedSet<(DateTimeOffset DueUtc, string RecordingId)>
        _retries = [], _terminals = [];
    /// <summary>
    /// Reverse lookup of each indexed recording's current queue entry, needed to remove the old
    /// tuple before re-adding.
    /// </summary>
    private readonly Dictionary<string, (DateTimeOffset DueUtc, bool Terminal)>
        _scheduled = new(StringComparer.Ordinal);
    private readonly Serilog.ILogger _cleanupLogger;
    /// <summary>
    /// Paths already warned about by PruneAcknowledgedAsync, so a persistent failure is logged once
    /// until it succeeds again.
    /// </summary>
    private readonly HashSet<string> _cleanupFailures = new(StringComparer.Ordinal);
    /// <summary>
    /// Test hook: a non-null exception it returns is thrown before any bytes are written.
    /// </summary>
    private readonly Func<LiveDeliveryState, Exception?>? _writeFailureFactory;
    /// <summary>
    /// Flows with the async context, so a scope opened by a caller applies to every save it awaits,
    /// including saves made by reconciliation.
    /// </summary>
    private readonly AsyncLocal<long?> _expectedGeneration = new();

    /// <summary>
    /// Scopes are nestable: disposing restores whatever value was active before, e.g.
    /// ExpectGeneration(2) inside ExpectGeneration(1) reverts to 1 on dispose.
    /// </summary>
    public IDisposable ExpectGeneration(long? generation)
    {
        var previous = _expectedGeneration.Value;
        _expectedGeneration.Value = generation;
        return new GenerationScope(() => _expectedGeneration.Value = previous);
    }

    private sealed class GenerationScope(Action restore) : IDisposable
    {
        public void Dispose() => restore();
    }

    public FileLiveDeliveryStateStore(
        string spoolDirectory,
        string captureEndpoint,
        string? ownerId = null,
        Func<LiveDeliveryState, Exception?>? writeFailureFactory = null,
        TimeProvider? timeProvider = null,
        Serilog.ILogger? cleanupLogger = null)
    {
        var endpoint = CaptureEndpointIdentity.GetIdentity(captureEndpoint);
        // Only the first 16 hex characters of the SHA-256 are kept; each endpoint identity gets
        // its own subdirectory.
        var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(endpoint)))[..16];
        _directory = Path.Combine(spoolDirectory, DirectoryName, hash);
        // A blank owner id yields a fresh GUID, so each such instance treats attempts left by any
        // other instance as foreign.
        _ownerId = string.IsNullOrWhiteSpace(ownerId) ? Guid.NewGuid().ToString("N") : ownerId;
        _writeFailureFactory = writeFailureFactory;
        _timeProvider = timeProvider ?? TimeProvider.System;
        _cleanupLogger = cleanupLogger ?? Log.Logger;
    }

    public async Task<LiveDeliveryState> GetAsync(string recordingId, CancellationToken ct)
    {
        var path = GetPath(recordingId);
        // Unlocked fast path for absent files; rechecked under the lock because a RemoveAsync or
        // prune may delete it meanwhile.
        if (!File.Exists(path)) return LiveDeliveryState.Initial;
        await _writeLock.WaitAsync(ct);
        try
        {
            if (!File.Exists(path)) return LiveDeliveryState.Initial;
            // Corrupt or mismatched files surface as InvalidDataException with the inner cause
            // kept.
            try { return await LoadStateLockedAsync(path, recordingId, ct); }
            catch (InvalidDataException ex) { throw new InvalidDataException("Live delivery state is unavailable.", ex); }
        }
        finally { _writeLock.Release(); }
    }

    /// <summary>
    /// Routing is fixed by the first call for a recording; later calls must present the same
    /// connector, tenant and managed connection.
    /// </summary>
    public async Task<string?> SelectRoutingAsync(
        string recordingId, int? connectorId, string? profileId, CancellationToken ct,
        long? tenantId = null, Guid? managedConnectionId = null, string? connectionsBaseUrl = null)
    {
        await _writeLock.WaitAsync(ct);
        try
        {
            var path = GetPath(recordingId);
            var state = File.Exists(path)
                ? await LoadStateLockedAsync(path, recordingId, ct)
                : LiveDeliveryState.Initial;
            if (state.RoutingSelected)
            {
                // A mismatch on any of the three identities throws LiveDeliveryOwnershipException
                // instead of re-routing.
                if (state.ConnectorId != connectorId || state.TenantId != tenantId || state.ManagedConnectionId != managedConnectionId) throw new LiveDeliveryOwnershipException();
                return state.TranscriptionProfileId;
            }
            // A profile is only accepted before any HTTP attempt; e.g. with HttpAttempts 2 the
            // stored profile becomes null.
            var selected = state.HttpAttempts == 0 ? profileId : null;
            // Provenance id and connections base URL are recorded only when there are no attempts
            // and no terminal disposition; RememberMetadataAsync needs both before allowing a
            // redrive.
            await SaveLockedAsync(recordingId, state with
            {
                RoutingSelected = true,
                TranscriptionProfileId = selected,
                ConnectorId = connectorId,
                TenantId = tenantId,
                ManagedConnectionId = managedConnectionId,
                ProvenanceId = state.HttpAttempts == 0 && state.TerminalDisposition is null ? Guid.NewGuid().ToString("N") : null,
                ConnectionsBaseUrl = state.HttpAttempts == 0 && state.TerminalDisposition is null ? connectionsBaseUrl : null
            }, ct);
            return selected;
        }
        finally { _writeLock.Release(); }
    }

    public async Task SaveAsync(string recordingId, LiveDeliveryState state, CancellationToken ct)
    {
        await _writeLock.WaitAsync(ct);
        try
        {
            var current = File.Exists(GetPath(recordingId))
                ? await LoadStateLockedAsync(GetPath(recordingId), recordingId, ct)
                : LiveDeliveryState.Initial;
            // Optimistic concurrency: the caller's state must carry the generation currently on
            // disk, otherwise the write is refused.
            if (current.Generation != state.Generation) throw new InvalidOperationException("Stale delivery generation.");
            await SaveLockedAsync(recordingId, state, ct);
        }
        finally { _writeLock.Release(); }
    }

    public async Task<bool> TryReserveHttpAttemptAsync(
        string recordingId, DateTimeOffset deadline, int maxAttempts, CancellationToken ct)
    {
        // Zero or negative limits short-circuit without touching the file or the lock.
        if (maxAttempts <= 0) return false;
        await _writeLock.WaitAsync(ct);
        try
        {
            var path = GetPath(recordingId);
            var state = File.Exists(path)
                ? await LoadStateLockedAsync(path, recordingId, ct)
                : LiveDeliveryState.Initial;
            var now = _timeProvider.GetUtcNow();
            // A recovery-pending attempt, including one just reconciled from a foreign owner
            // during the load, is resumed without consuming another attempt.
            var retainedAttempt = state.HttpAttemptRecoveryPending;
            // Refuses when terminal, past the deadline, backed off, already in flight, or out of
            // attempts; e.g. HttpAttempts 3 with maxAttempts 3 fails unless recovery is pending.
            if (state.TerminalDisposition is not null || deadline <= now || state.NextAttemptUtc > now ||
                state.HttpAttemptInFlight || (!retainedAttempt && state.HttpAttempts >= maxAttempts)) return false;
            // Clearing NextAttemptUtc and marking in-flight under this owner id removes the entry
            // from the due index until the attempt ends.
            await SaveLockedAsync(
                recordingId,
                state with
                {
                    HttpAttempts = retainedAttempt ? state.HttpAttempts : state.HttpAttempts + 1,
                    NextAttemptUtc = DateTimeOffset.MinValue,
                    HttpAttemptInFlight = true,
                    HttpAttemptRecoveryPending = false,
                    HttpAttemptOwnerId = _ownerId
                },
                ct);
            return true;
        }
        finally { _writeLock.Release(); }
    }

    public async Task ScheduleRetryAsync(
        string recordingId, Func<LiveDeliveryState, DateTimeOffset> nextAttemptUtcFactory, CancellationToken ct)
    {
        await _writeLock.WaitAsync(ct);
        try
        {
            var path = GetPath(recordingId);
            try
            {
                var state = File.Exists(path)
                    ? await LoadStateLockedAsync(path, recordingId, ct)
                    : LiveDeliveryState.Initial;
                // Only an attempt stamped with this instance's owner id counts as owned; otherwise
                // an existing recovery-pending flag is preserved.
                var ownsAttempt = state.HttpAttemptInFlight &&
                    string.Equals(state.HttpAttemptOwnerId, _ownerId, StringComparison.Ordinal);
                // RetryFailures saturates: 5 becomes 6, while 30 and 31 both become 31.
                var updated = state with
                {
                    NextAttemptUtc = nextAttemptUtcFactory(state),
                    RetryFailures = Math.Min(state.RetryFailures, 30) + 1,
                    HttpAttemptInFlight = false,
                    HttpAttemptRecoveryPending = !ownsAttempt && state.HttpAttemptRecoveryPending,
                    HttpAttemptOwnerId = null
                };
                await SaveLockedWithRetryAsync(recordingId, updated, ct);
            }
            catch (InvalidDataException ex)
            {
                // Unreadable state is logged and left in place; no retry is scheduled and the
                // exception is not rethrown.
                if (File.Exists(path)) Quarantine(path, ex);
            }
        }
        finally { _writeLock.Release(); }
    }

    /// <summary>
    /// Deleting a missing file is skipped; the index entry is cleared either way.
    /// </summary>
    public async Task RemoveAsync(string recordingId, CancellationToken ct)
    {
        await _writeLock.WaitAsync(ct);
        try
        {
            var path = GetPath(recordingId);
            if (File.Exists(path)) File.Delete(path);
            Index(recordingId, null);
        }
        finally { _writeLock.Release(); }
    }

    /// <summary>
    /// Stores the first metadata for a recording, or applies a redrive when the metadata carries a
    /// higher RedriveGeneration.
    /// </summary>
    public async Task RememberMetadataAsync(RecordingMetadataProto metadata, CancellationToken ct, int deadlineSeconds = 300)
    {
        await _writeLock.WaitAsync(ct);
        try
        {
            var path = GetPath(metadata.RecordingId);
            var state = File.Exists(path) ? await LoadStateLockedAsync(path, metadata.RecordingId, ct) : LiveDeliveryState.Initial;
            // Decided before any changes: equal generation with metadata already stored is a
            // no-op, and the incoming metadata is not compared.
            var shouldSave = state.Metadata is null || metadata.RedriveGeneration > state.Generation;
            if (metadata.RedriveGeneration < state.Generation) throw new InvalidOperationException("Stale delivery generation.");
            if (metadata.RedriveGeneration > state.Generation)
            {
                // In-flight here can only be this owner's attempt, because foreign ones were
                // reconciled to recovery-pending by the load.
                if (!state.RoutingSelected || string.IsNullOrEmpty(state.ProvenanceId) || string.IsNullOrWhiteSpace(state.ConnectionsBaseUrl) || state.HttpAttemptInFlight)
                    throw new InvalidOperationException("Recovery provenance unavailable or delivery active.");
                // Encoded originals can only be redriven if the encoded profile and representation
                // captured earlier are still stored.
                if (state.Metadata is not null)
                {
                    var originalMetadata = RecordingMetadataProto.Parser.ParseFrom(state.Metadata);
                    if (originalMetadata.Audio?.IsRawAudio == false &&
                        (state.EncodedRepresentationJson is null || state.EncodedProfileJson is null))
                        throw new InvalidOperationException("Original encoded recovery evidence unavailable.");
                }
                if (!metadata.HasRedrivenAtUnixMs) throw new InvalidDataException("Redrive time is required.");
                var original = state.Metadata is null ? null : RecordingMetadataProto.Parser.ParseFrom(state.Metadata);
                if (original is null) throw new InvalidDataException("Recovery metadata unavailable.");
                // Identity check ignores only the fields a redrive may change: generation, redrive
                // time and sync status.
                var comparable = metadata.Clone();
                comparable.RedriveGeneration = original.RedriveGeneration;
                if (original.HasRedrivenAtUnixMs)
                    comparable.RedrivenAtUnixMs = original.RedrivenAtUnixMs;
                else
                    comparable.ClearRedrivenAtUnixMs();
                comparable.SyncStatus = original.SyncStatus;
                if (!comparable.Equals(original)) throw new InvalidDataException("Recovery metadata identity changed.");
                // The new deadline is the earlier of redrive time plus deadlineSeconds and media
                // start plus 8 hours; e.g. redriven 7h59m after start with 300 seconds gives start
                // plus 8h.
                var mediaEnd = DateTimeOffset.FromUnixTimeMilliseconds(metadata.StartUtcUnixMs).AddHours(8);
                var redriveDeadline = DateTimeOffset.FromUnixTimeMilliseconds(metadata.RedrivenAtUnixMs).AddSeconds(deadlineSeconds);
                // A redrive resets attempts, backoff, terminal outcome, acknowledgement and
                // ownership so delivery starts over under the new generation.
                state = state with
                {
                    Generation = metadata.RedriveGeneration,
                    HttpAttempts = 0,
                    NextAttemptUtc = DateTimeOffset.MinValue,
                    TerminalDisposition = null,
                    TerminalReason = null,
                    HttpAttemptInFlight = false,
                    HttpAttemptRecoveryPending = false,
                    HttpAttemptOwnerId = null,
                    RetryFailures = 0,
                    Acknowledged = false,
                    DeadlineUtc = redriveDeadline < mediaEnd ? redriveDeadline : mediaEnd,
                    Metadata = metadata.ToByteArray()
                };
            }
            // Equal-generation path on first sight: metadata is attached without touching the rest
            // of the state.
            if (state.Metadata is null) state = state with { Metadata = metadata.ToByteArray() };
            if (shouldSave) await SaveLockedAsync(metadata.RecordingId, state, ct);
        }
        finally { _writeLock.Release(); }
    }

    /// <summary>
    /// Returns Expired or Rejected radio recordings still within 8 hours of their start that have
    /// everything a redrive requires.
    /// </summary>
    public async Task<IReadOnlyList<LiveDeliveryState>> RecoveryStatesAsync(CancellationToken ct)
    {
        await _writeLock.WaitAsync(ct);
        try
        {
            var states = new List<LiveDeliveryState>();
            if (!Directory.Exists(_directory)) return states;
            foreach (var path in Directory.EnumerateFiles(_directory, "*.json"))
            {
                // Reads raw without reconciliation, and any invalid file throws out of the whole
                // call instead of being skipped.
                var entry = await LoadAsync(path, ct);
                ValidatePath(path, entry.RecordingId);
                if (entry.State.Metadata is not null)
                {
                    var metadata = RecordingMetadataProto.Parser.ParseFrom(entry.State.Metadata);
                    // Entries whose media start is 8 hours or more in the past are left out,
                    // matching the cap RememberMetadataAsync applies to redrive deadlines.
                    if (DateTimeOffset.FromUnixTimeMilliseconds(metadata.StartUtcUnixMs).AddHours(8) <= _timeProvider.GetUtcNow())
                        continue;
                    var terminal = entry.State.TerminalDisposition;
                    if ((terminal == "Expired" || terminal == "Rejected") &&
                        entry.State.RoutingSelected &&
                        !string.IsNullOrWhiteSpace(entry.State.ProvenanceId) &&
                        !string.IsNullOrWhiteSpace(entry.State.ConnectionsBaseUrl) &&
                        metadata.MediaType.Equals("Radio", StringComparison.OrdinalIgnoreCase) &&
                        metadata.Audio is not null &&
                        (metadata.Audio.IsRawAudio ||
                            (entry.State.EncodedProfileJson is not null && entry.State.EncodedRepresentationJson is not null)))
                        states.Add(entry.State);
                }
            }
            // Writing and deleting a throwaway probe makes the call fail when the directory cannot
            // be written, even if states were found.
            var probe = Path.Combine(_directory, $".{Guid.NewGuid():N}.probe");
            try { await File.WriteAllTextAsync(probe, string.Empty, ct); }
            finally { if (File.Exists(probe)) File.Delete(probe); }
            return states;
        }
        finally { _writeLock.Release(); }
    }

    /// <summary>
    /// Deletes acknowledged, idle, non-retained states 8 hours past their retention anchor, taking
    /// the lock per file so other calls interleave.
    /// </summary>
    public async Task PruneAcknowledgedAsync(
        DateTimeOffset now, IReadOnlySet<string> retained, CancellationToken ct)
    {
        if (!Directory.Exists(_directory)) return;
        foreach (var path in Directory.EnumerateFiles(_directory, "*.json"))
        {
            Exception? warning = null;
            await _writeLock.WaitAsync(ct);
            try
            {
                var entry = await LoadAsync(path, ct);
                ValidatePath(path, entry.RecordingId);
                if (entry.State.Acknowledged && !entry.State.HttpAttemptInFlight && !retained.Contains(entry.RecordingId))
                {
                    // The anchor is the recording start from metadata, or the file's last write
                    // time when no metadata was stored.
                    var retention = entry.State.Metadata is null
                        ? new DateTimeOffset(File.GetLastWriteTimeUtc(path))
                        : DateTimeOffset.FromUnixTimeMilliseconds(
                            RecordingMetadataProto.Parser.ParseFrom(entry.State.Metadata).StartUtcUnixMs);
                    if (retention.AddHours(8) <= now)
                    { File.Delete(path); Index(entry.RecordingId, null); }
                }
                // A successful pass over a path re-arms its warning for any later failure.
                _cleanupFailures.Remove(path);
            }
            catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException or ArgumentOutOfRangeException)
            { if (_cleanupFailures.Add(path)) warning = ex; }
            finally { _writeLock.Release(); }
            // Logged after the lock is released so logging never holds up other store operations.
            if (warning is not null)
                _cleanupLogger.Warning(warning, "Could not prune live delivery state {Path}; state retained", path);
            // Yields between files so a large directory doesn't monopolise the calling context.
            await Task.Yield();
        }
    }

    /// <summary>
    /// Keeps the in-memory queues in sync with a state; a null state just unindexes the recording.
    /// </summary>
    private void Index(string id, LiveDeliveryState? state)
    {
        if (_scheduled.Remove(id, out var previous))
            (previous.Terminal ? _terminals : _retries).Remove((previous.DueUtc, id));
        // Acknowledged, in-flight, and non-terminal states without metadata are not scheduled;
        // terminal states are scheduled even without metadata.
        if (state is null || state.Acknowledged || state.HttpAttemptInFlight ||
            (state.TerminalDisposition is null && state.Metadata is null)) return;
        var terminal = state.TerminalDisposition is not null;
        _scheduled[id] = (state.NextAttemptUtc, terminal);
        (terminal ? _terminals : _retries).Add((state.NextAttemptUtc, id));
    }

    /// <summary>
    /// One-time rebuild from disk; foreign in-flight attempts found here are rewritten as
    /// recovery-pending before indexing.
    /// </summary>
    private async Task EnsureIndexLockedAsync(CancellationToken ct)
    {
        if (_indexLoaded) return;
        if (Directory.Exists(_directory))
            foreach (var path in Directory.EnumerateFiles(_directory, "*.json"))
            {
                try
                {
                    var entry = await LoadAsync(path, ct);
                    ValidatePath(path, entry.RecordingId);
                    var id = entry.RecordingId;
                    var state = await ReconcileForeignAttemptAsync(entry.RecordingId, entry.State, ct);
                    Index(id, state);
                }
                catch (InvalidDataException ex) { Quarantine(path, ex); }
            }
        _indexLoaded = true;
    }

    /// <summary>
    /// Hands out up to maxCount due entries of one kind and leases each for one second so repeated
    /// polls don't return it again immediately.
    /// </summary>
    private async Task<List<StoredLiveDeliveryState>> DueAsync(
        DateTimeOffset now, bool terminal, int maxCount, CancellationToken ct)
    {
        var result = new List<StoredLiveDeliveryState>();
        if (maxCount <= 0) return result;
        await _writeLock.WaitAsync(ct);
        try
        {
            await EnsureIndexLockedAsync(ct);
            var index = terminal ? _terminals : _retries;
            // Materialised first because the loop mutates the SortedSet, which cannot be changed
            // during enumeration.
            var candidates = index.TakeWhile(item => item.DueUtc <= now).Take(maxCount).ToArray();
            foreach (var item in candidates)
            {
                var path = GetPath(item.RecordingId);
                // A file deleted behind the index is dropped from the queue.
                if (!File.Exists(path)) { Index(item.RecordingId, null); continue; }
                try
                {
                    var state = await LoadStateLockedAsync(path, item.RecordingId, ct);
                    // Disk wins over the index: an entry now in flight or of the other kind is
                    // re-indexed and skipped, still counting toward maxCount.
                    if (state.HttpAttemptInFlight || (state.TerminalDisposition is not null) != terminal)
                    {
                        Index(item.RecordingId, state); continue;
                    }
                    result.Add(new StoredLiveDeliveryState(item.RecordingId, state));
                    index.Remove(item);
                    // The lease is in memory only; unless a save reschedules the entry, it becomes
                    // due again one second later.
                    var leased = now.AddSeconds(1);
                    _scheduled[item.RecordingId] = (leased, terminal);
                    index.Add((leased, item.RecordingId));
                }
                catch (InvalidDataException ex) { Quarantine(path, ex); Index(item.RecordingId, null); }
            }
            return result;
        }
        finally { _writeLock.Release(); }
    }

    public async Task<IReadOnlyList<RecordingMetadataProto>> GetDueRecordingsAsync(DateTimeOffset now, int maxCount, CancellationToken ct)
    {
        var entries = await DueAsync(now, false, maxCount, ct);
        // Retry entries without metadata yield nothing.
        return [.. entries.Where(e => e.State.Metadata is not null).Select(e => RecordingMetadataProto.Parser.ParseFrom(e.State.Metadata))];
    }

    public async Task<IReadOnlyList<LiveDeliveryTerminalIntent>> GetDueTerminalIntentsAsync(DateTimeOffset now, CancellationToken ct, int maxCount = int.MaxValue)
    {
        var entries = await DueAsync(now, true, maxCount, ct);
        // The null-forgiving operator holds because DueAsync returns terminal-queue entries only
        // when the reloaded disposition is non-null.
        return [.. entries.Select(e => new LiveDeliveryTerminalIntent(e.RecordingId, e.State.TerminalDisposition!, e.State.TerminalReason, e.State.Generation))];
    }

    /// <summary>
    /// File name is the full uppercase SHA-256 hex of the recording id, 64 characters plus .json.
    /// </summary>
    private string GetPath(string recordingId) => Path.Combine(_directory, Convert.ToHexString(
        System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(recordingId))) + ".json");

    /// <summary>
    /// Loads, checks the stored id against both the requested id and the file name, then reconciles
    /// foreign attempts, which may write.
    /// </summary>
    private async Task<LiveDeliveryState> LoadStateLockedAsync(string path, string recordingId, CancellationToken ct)
    {
        try
        {
            var entry = await LoadAsync(path, ct);
            ValidateRecordingId(path, entry, recordingId);
            return await ReconcileForeignAttemptAsync(entry.RecordingId, entry.State, ct);
        }
        catch (InvalidDataException ex)
        {
            throw new InvalidDataException("Live delivery state is unavailable.", ex);
        }
    }

    private async Task<LiveDeliveryState> ReconcileForeignAttemptAsync(
        string recordingId, LiveDeliveryState state, CancellationToken ct)
    {
        // Unchanged when nothing is in flight or this instance owns the attempt.
        if (!state.HttpAttemptInFlight || string.Equals(state.HttpAttemptOwnerId, _ownerId, StringComparison.Ordinal)) return state;
        // The attempt count stays, so TryReserveHttpAttemptAsync later resumes this attempt
        // without charging a new one.
        var recovered = state with
        {
            HttpAttemptInFlight = false,
            HttpAttemptRecoveryPending = true,
            HttpAttemptOwnerId = null
        };
        await SaveLockedAsync(recordingId, recovered, ct);
        return recovered;
    }

    private async Task SaveLockedAsync(string recordingId, LiveDeliveryState state, CancellationToken ct)
    {
        // Inside an ExpectGeneration scope, both the on-disk generation and the new state's
        // generation must equal the expected value.
        if (_expectedGeneration.Value is { } expected)
        {
            var currentPath = GetPath(recordingId);
            var current = File.Exists(currentPath)
                ? (await LoadAsync(currentPath, ct)).State
                : LiveDeliveryState.Initial;
            if (current.Generation != expected || state.Generation != expected)
                throw new InvalidOperationException("Stale delivery generation.");
        }
        var configuredFailure = _writeFailureFactory?.Invoke(state);
        if (configuredFailure is not null) throw configuredFailure;
        Directory.CreateDirectory(_directory);
        var path = GetPath(recordingId);
        // Dot-prefixed .tmp names in the same directory are not matched by the *.json scans.
        var temporaryPath = Path.Combine(_directory, $".{Guid.NewGuid():N}.tmp");
        try
        {
            await File.WriteAllTextAsync(temporaryPath,
                JsonSerializer.Serialize(new StoredLiveDeliveryState(recordingId, state)), ct);
            // The target path only ever receives a fully written file via this move, overwriting
            // the previous state.
            File.Move(temporaryPath, path, overwrite: true);
            // The index follows the file only after the move has succeeded.
            Index(recordingId, state);
        }
        finally
        {
            // Removes the temporary file when the write or move failed.
            if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
        }
    }

    private async Task SaveLockedWithRetryAsync(string recordingId, LiveDeliveryState state, CancellationToken ct)
    {
        for (var attempt = 0; ; attempt++)
        {
            try { await SaveLockedAsync(recordingId, state, ct); return; }
            catch (Exception ex) when (attempt < StateWriteRetryCount - 1 && ex is IOException or UnauthorizedAccessException)
            {
                // Backoff doubles per retry: 25, 50 then 100 ms; other exception types or the last
                // failure propagate immediately.
                await Task.Delay(TimeSpan.FromMilliseconds(25 * (1 << attempt)), ct);
            }
        }
    }

    /// <summary>
    /// Static and reconciliation-free: it validates structure only, turning malformed JSON into
    /// InvalidDataException.
    /// </summary>
    private static async Task<StoredLiveDeliveryState> LoadAsync(string path, CancellationToken ct)
    {
        try
        {
            var json = await File.ReadAllTextAsync(path, ct);
            var stored = JsonSerializer.Deserialize<StoredLiveDeliveryState>(json)
                ?? throw new InvalidDataException("Live delivery state file is empty.");
            if (string.IsNullOrWhiteSpace(stored.RecordingId) || !IsValidState(stored.State))
                throw new InvalidDataException("Live delivery state file is invalid.");
            var metadataBytes = stored.State.Metadata;
            // Stored metadata must parse and name the same recording as the envelope.
            if (metadataBytes is not null)
                try { if (RecordingMetadataProto.Parser.ParseFrom(metadataBytes).RecordingId != stored.RecordingId) throw new InvalidDataException("Persisted recovery metadata is invalid."); }
                catch (InvalidProtocolBufferException) { throw new InvalidDataException("Persisted recovery metadata is invalid."); }
            return stored;
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException("Live delivery state file cannot be read safely.", ex);
        }
    }

    private void ValidateRecordingId(string path, StoredLiveDeliveryState entry, string recordingId)
    {
        if (!string.Equals(entry.RecordingId, recordingId, StringComparison.Ordinal))
            throw new InvalidDataException("Live delivery state recording identity does not match its path.");
        ValidatePath(path, entry.RecordingId);
    }

    /// <summary>
    /// Case-insensitive match of the file name against the hash of the stored recording id, so
    /// files moved or renamed under another name are rejected.
    /// </summary>
    private void ValidatePath(string path, string recordingId)
    {
        if (!string.Equals(Path.GetFileName(path), Path.GetFileName(GetPath(recordingId)), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Live delivery state file name does not match its recording identity.");
    }

    /// <summary>
    /// Structural invariants: known dispositions only, reason at most 512 chars and only with a
    /// disposition, in-flight exactly when an owner id is set, recovery-pending exclusive with
    /// in-flight and terminal, and either flag requires at least one attempt.
    /// </summary>
    private static bool IsValidState(LiveDeliveryState state) =>
        state is not null && state.HttpAttempts >= 0 && state.Generation >= 0 &&
        state.TerminalDisposition is null or "Accepted" or "Rejected" or "Expired" &&
        state.TerminalReason is null or { Length: <= 512 } &&
        (state.TerminalDisposition is not null || state.TerminalReason is null) &&
        (state.HttpAttemptOwnerId is null || !string.IsNullOrWhiteSpace(state.HttpAttemptOwnerId)) &&
        (!state.HttpAttemptInFlight || !string.IsNullOrWhiteSpace(state.HttpAttemptOwnerId)) &&
        (state.HttpAttemptInFlight || state.HttpAttemptOwnerId is null) &&
        (!state.HttpAttemptInFlight || !state.HttpAttemptRecoveryPending) &&
        (!state.HttpAttemptInFlight && !state.HttpAttemptRecoveryPending || state.HttpAttempts > 0) &&
        (!state.HttpAttemptRecoveryPending || (!state.HttpAttemptInFlight &&
            state.HttpAttemptOwnerId is null && state.TerminalDisposition is null));

    /// <summary>
    /// Only logs through the global logger; the file stays where it is.
    /// </summary>
    private static void Quarantine(string path, InvalidDataException error)
        => Log.Warning(error, "Live delivery state is unavailable at {Path}", path);

    /// <summary>
    /// JSON envelope pairing the state with its recording id so content can be checked against the
    /// hashed file name.
    /// </summary>
    private sealed record StoredLiveDeliveryState(string RecordingId, LiveDeliveryState State);
}
