/*
 * Keeps one JSON journal entry per source installation and recording, plus a size-limited cache of
 * uploaded bytes, each in its own folder for the endpoint. Both folder names come from the same
 * endpoint hash. The journal serializes its file access through one semaphore. A save writes to a
 * uniquely named temporary file, flushes it, and moves it over the entry's final name; retirement
 * deletes that file. The cache tracks protected bundles and outstanding byte reservations under
 * one lock, and evicts the oldest unprotected files until a new reservation fits.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace ObmeNo.Capture;

/// <summary>Owns each source's retirement marker and keeps uploaded-entry recovery independent.</summary>
internal sealed class FileArchiveDeliveryJournal
{
    public const string DirectoryName = "archive-journal";
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Optional hook checked before the lock is taken; if it returns an exception, that exception
    /// is thrown and nothing is written or deleted.
    /// </summary>
    private readonly Func<ArchiveJournalEntry, Exception?>? _writeFailure;
    private readonly SemaphoreSlim _lock = new(1, 1);

    public FileArchiveDeliveryJournal(string spoolDirectory, string captureEndpoint, Func<ArchiveJournalEntry, Exception?>? writeFailure = null)
    {
        Directory = Path.Combine(spoolDirectory, DirectoryName, EndpointHash(captureEndpoint));
        _writeFailure = writeFailure;
    }

    public string Directory { get; }

    /// <summary>
    /// Hashes the endpoint's identity rather than the raw string, so endpoint strings with the same
    /// identity share a folder; only the first 16 hex characters (8 digest bytes) are kept.
    /// </summary>
    internal static string EndpointHash(string captureEndpoint) =>
        Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(
            CaptureEndpointIdentity.GetIdentity(captureEndpoint))))[..16];

    public async Task<ArchiveJournalEntry?> GetAsync(string sourceInstallationId, string recordingId, CancellationToken ct)
    {
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try { return await ReadAsync(PathFor(sourceInstallationId, recordingId), ct).ConfigureAwait(false); }
        finally { _lock.Release(); }
    }

    public async Task<IReadOnlyList<ArchiveJournalEntry>> ListAsync(CancellationToken ct)
    {
        var entries = new List<ArchiveJournalEntry>();
        // Checked before locking; a missing folder returns an empty list and leaves Unreadable at
        // its previous value.
        if (!System.IO.Directory.Exists(Directory)) return entries;
        var unreadable = 0;
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            foreach (var path in System.IO.Directory.EnumerateFiles(Directory, "*.json"))
            {
                // Empty files, wrong schema versions, bad JSON and I/O errors are counted and
                // skipped instead of failing the whole listing; other exceptions still propagate.
                try { if (await ReadAsync(path, ct).ConfigureAwait(false) is { } entry) entries.Add(entry); }
                catch (Exception exception) when (exception is JsonException or InvalidDataException or IOException) { unreadable++; }
            }
        }
        finally { _lock.Release(); }
        // Assigned after the lock is released, so it describes only the most recent listing that
        // found the folder.
        Unreadable = unreadable;
        return entries;
    }

    public int Unreadable { get; private set; }

    public async Task SaveAsync(ArchiveJournalEntry entry, CancellationToken ct)
    {
        if (_writeFailure?.Invoke(entry) is { } failure) throw failure;
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            System.IO.Directory.CreateDirectory(Directory);
            var final = PathFor(entry.SourceInstallationId, entry.RecordingId);
            // The leading dot and .tmp extension keep leftovers out of ListAsync's *.json filter;
            // the random name keeps concurrent or stale temporaries apart.
            var temporary = System.IO.Path.Combine(Directory, $".{Guid.NewGuid():N}.tmp");
            try
            {
                var bytes = JsonSerializer.SerializeToUtf8Bytes(entry, Json);
                await using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough | FileOptions.Asynchronous))
                {
                    await stream.WriteAsync(bytes, ct).ConfigureAwait(false);
                    // Forces the bytes to disk before the rename makes them visible under the
                    // final name.
                    stream.Flush(true);
                }
                // Overwrite replaces any earlier entry for the same recording; after a successful
                // move the cleanup in finally finds no temporary.
                File.Move(temporary, final, true);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
        finally { _lock.Release(); }
    }

    public async Task RetireAsync(ArchiveJournalEntry entry, CancellationToken ct)
    {
        // The hook sees the entry as it would look once retired.
        if (_writeFailure?.Invoke(entry with { Phase = ArchivePhase.Retired }) is { } failure) throw failure;
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        // File.Delete does not throw when the file is already gone (the folder must exist), so
        // repeated retirement does not fail.
        try { File.Delete(PathFor(entry.SourceInstallationId, entry.RecordingId)); }
        finally { _lock.Release(); }
    }

    /// <summary>
    /// The newline separator keeps ("a","bc") and ("ab","c") apart; the name is the full
    /// 64-character hex digest.
    /// </summary>
    private string PathFor(string sourceInstallationId, string recordingId) =>
        System.IO.Path.Combine(Directory,
            Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(sourceInstallationId + "\n" + recordingId))) + ".json");

    private static async Task<ArchiveJournalEntry?> ReadAsync(string path, CancellationToken ct)
    {
        if (!File.Exists(path)) return null;
        var bytes = await File.ReadAllBytesAsync(path, ct).ConfigureAwait(false);
        var entry = JsonSerializer.Deserialize<ArchiveJournalEntry>(bytes, Json)
            ?? throw new InvalidDataException("Archive journal entry is empty.");
        return entry.SchemaVersion == 1 ? entry
            : throw new InvalidDataException("Unsupported archive journal schema.");
    }
}

/// <summary>Budgeted retention for uploaded bytes awaiting ACK-confirmed retirement; evicts the oldest unused files to fit.</summary>
internal sealed class ArchiveByteCache(string spoolDirectory, string captureEndpoint, long budgetBytes)
{
    public const string DirectoryName = "archive-cache";
    /// <summary>
    /// Bundle ids currently protected from eviction; a set, so disposing any handle for a bundle
    /// unprotects it even if another handle is still open.
    /// </summary>
    private readonly HashSet<string> _inUse = new(StringComparer.Ordinal);
    private readonly object _gate = new();
    /// <summary>
    /// Bytes promised to callers but not yet on disk; counted against the budget.
    /// </summary>
    private long _reserved;

    public string Directory { get; } = System.IO.Path.Combine(
        spoolDirectory, DirectoryName, FileArchiveDeliveryJournal.EndpointHash(captureEndpoint));
    public string PathFor(string bundleId, string role) => System.IO.Path.Combine(Directory, $"{bundleId}.{role}.bin");
    public IDisposable Use(string bundleId)
    {
        lock (_gate) _inUse.Add(bundleId);
        return new Release(() => { lock (_gate) _inUse.Remove(bundleId); });
    }
    public IDisposable? TryReserve(long bytes)
    {
        System.IO.Directory.CreateDirectory(Directory);
        lock (_gate)
        {
            // .partial files are neither counted nor evicted; the oldest last-write time goes
            // first.
            var files = new DirectoryInfo(Directory).EnumerateFiles().Where(file => file.Extension != ".partial").OrderBy(file => file.LastWriteTimeUtc).ToList();
            var used = files.Sum(file => file.Length) + _reserved;
            foreach (var file in files)
            {
                // Example: budget 100, files of 30 then 50, reserved 10, request 25: used 90, so
                // 115 exceeds 100; deleting the unprotected 30 gives 60, and 85 fits.
                if (used + bytes <= budgetBytes) break;
                // The bundle id is recovered as the file name up to its first dot.
                if (_inUse.Contains(file.Name.Split('.', StringSplitOptions.None)[0])) continue;
                // Files that cannot be deleted stay counted in used.
                try { var length = file.Length; file.Delete(); used -= length; } catch (IOException) { }
            }
            // A refusal does not undo evictions already made.
            if (used + bytes > budgetBytes) return null;
            // Also requires free disk space above the request plus 64 MiB; if the drive cannot be
            // queried, this check is skipped.
            try { if (new DriveInfo(System.IO.Path.GetPathRoot(System.IO.Path.GetFullPath(Directory))!).AvailableFreeSpace <= bytes + 64L * 1024 * 1024) return null; }
            catch (Exception exception) when (exception is ArgumentException or IOException or UnauthorizedAccessException) { }
            _reserved += bytes;
        }
        return new Release(() => { lock (_gate) _reserved -= bytes; });
    }
    public void Discard(string bundleId)
    {
        if (!System.IO.Directory.Exists(Directory)) return;
        // The pattern matches every role file of the bundle, including .partial ones; this runs
        // without taking the gate.
        foreach (var file in System.IO.Directory.EnumerateFiles(Directory, bundleId + ".*"))
            try { File.Delete(file); } catch (IOException) { }
    }

    private sealed class Release(Action release) : IDisposable
    {
        private int _released;
        /// <summary>
        /// Only the first Dispose runs the action, even when Dispose is called from concurrent
        /// threads.
        /// </summary>
        public void Dispose() { if (Interlocked.Exchange(ref _released, 1) == 0) release(); }
    }
}
