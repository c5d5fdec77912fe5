/*
 * Keeps a file-based spool under one root folder with four subfolders: pending, uploaded, failed
 * and rejected. EnqueueAsync writes a payload into pending. Callers then list pending files with
 * GetPendingFiles, read each with ReadPayloadAsync, and move it with MarkUploadedAsync or
 * MarkFailedAsync. Payloads that could not be parsed go straight to rejected, together with a
 * reason sidecar file. PurgeUploadedOlderThan clears aged files from uploaded, and
 * GetOldestPendingAge reports how long the oldest pending item has waited; most public methods
 * call EnsureDirectories first, so the tree need not exist beforehand.
 */
using System.Text;

namespace ObmeNo.Connectors.CAD.FlightVector;

public sealed class FlightVectorSpoolStore
{
    private readonly string _pendingDirectory;
    private readonly string _uploadedDirectory;
    private readonly string _failedDirectory;
    private readonly string _rejectedDirectory;
    /// <summary>
    /// Deletion action used by purging; the public constructor passes File.Delete, and the internal
    /// one accepts any substitute.
    /// </summary>
    private readonly Action<string> _deleteFile;

    public FlightVectorSpoolStore(string rootDirectory)
        : this(rootDirectory, File.Delete)
    {
    }

    /// <summary>
    /// Only builds the paths; nothing is created on disk until EnsureDirectories, or a method that
    /// calls it, runs.
    /// </summary>
    internal FlightVectorSpoolStore(string rootDirectory, Action<string> deleteFile)
    {
        ArgumentNullException.ThrowIfNull(deleteFile);

        RootDirectory = rootDirectory;
        _pendingDirectory = Path.Combine(rootDirectory, "pending");
        _uploadedDirectory = Path.Combine(rootDirectory, "uploaded");
        _failedDirectory = Path.Combine(rootDirectory, "failed");
        _rejectedDirectory = Path.Combine(rootDirectory, "rejected");
        _deleteFile = deleteFile;
    }

    public string RootDirectory { get; }

    public void EnsureDirectories()
    {
        Directory.CreateDirectory(_pendingDirectory);
        Directory.CreateDirectory(_uploadedDirectory);
        Directory.CreateDirectory(_failedDirectory);
        Directory.CreateDirectory(_rejectedDirectory);
    }

    public async Task PersistRejectedAsync(string payload, string reason, CancellationToken cancellationToken = default)
    {
        EnsureDirectories();

        // The fixed-width UTC timestamp makes name order match time order, and the GUID keeps two
        // rejections in the same millisecond apart.
        var fileName = $"{DateTime.UtcNow:yyyyMMddHHmmssfff}-{Guid.NewGuid():N}.json";
        var finalPath = Path.Combine(_rejectedDirectory, fileName);

        await File.WriteAllTextAsync(finalPath, payload, cancellationToken);
        // The reason goes to a sidecar named after the payload plus .reason.txt, which the *.json
        // filter in GetRejectedFiles does not list.
        await File.WriteAllTextAsync($"{finalPath}.reason.txt", reason, cancellationToken);
    }

    public IReadOnlyList<string> GetRejectedFiles()
    {
        EnsureDirectories();
        // An ordinal, case-insensitive sort of the timestamp-prefixed names returns the oldest
        // entries first.
        return Directory.EnumerateFiles(_rejectedDirectory, "*.json")
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public IReadOnlyList<string> GetFailedFiles()
    {
        EnsureDirectories();
        return Directory.EnumerateFiles(_failedDirectory, "*.json")
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Only the uploaded folder is purged; pending, failed and rejected are untouched here.
    /// </summary>
    public FlightVectorSpoolPurgeResult PurgeUploadedOlderThan(TimeSpan retention, DateTime utcNow)
    {
        EnsureDirectories();
        var uploadedResult = PurgeDirectory(_uploadedDirectory, retention, utcNow);
        return new FlightVectorSpoolPurgeResult(uploadedResult.Deleted, uploadedResult.Failures);
    }

    /// <summary>
    /// Returns null when pending holds no .json file with a readable timestamp; files whose time
    /// cannot be read are skipped rather than counted.
    /// </summary>
    public TimeSpan? GetOldestPendingAge(DateTime utcNow)
    {
        EnsureDirectories();

        DateTime? oldestPending = null;
        foreach (var path in Directory.EnumerateFiles(_pendingDirectory, "*.json"))
        {
            var lastWriteTimeUtc = SafeGetLastWriteTimeUtc(path);
            if (lastWriteTimeUtc is null)
            {
                continue;
            }

            if (oldestPending is null || lastWriteTimeUtc < oldestPending)
            {
                oldestPending = lastWriteTimeUtc;
            }
        }

        if (!oldestPending.HasValue)
        {
            return null;
        }

        var age = utcNow - oldestPending.Value;
        // A write time later than utcNow would give a negative age, so the age is clamped to zero.
        return age < TimeSpan.Zero ? TimeSpan.Zero : age;
    }

    private DirectoryPurgeResult PurgeDirectory(string directory, TimeSpan retention, DateTime utcNow)
    {
        // Example: utcNow 12:00 with a 2-hour retention gives a threshold of 10:00, so a file
        // written at 10:00 or earlier is deleted and one written at 10:01 is kept.
        var threshold = utcNow - retention;
        var deleted = 0;
        var failures = 0;

        foreach (var filePath in Directory.EnumerateFiles(directory))
        {
            var lastWriteTimeUtc = SafeGetLastWriteTimeUtc(filePath);
            // An unreadable timestamp counts as a failure, and that file is left in place.
            if (lastWriteTimeUtc is null)
            {
                failures++;
                continue;
            }

            if (lastWriteTimeUtc > threshold)
            {
                continue;
            }

            try
            {
                _deleteFile(filePath);
                // Any aged file in the folder is deleted, but only .json deletions are counted.
                if (filePath.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                {
                    deleted++;
                }
            }
            catch (Exception)
            {
                failures++;
            }
        }

        return new DirectoryPurgeResult(deleted, failures);
    }

    /// <summary>
    /// Turns any error from the lookup into null, so one bad file does not stop a scan.
    /// </summary>
    private static DateTime? SafeGetLastWriteTimeUtc(string path)
    {
        try
        {
            return File.GetLastWriteTimeUtc(path);
        }
        catch (Exception)
        {
            return null;
        }
    }

    public async Task<FlightVectorSpoolFile> EnqueueAsync(string sysId, string payload, CancellationToken cancellationToken = default)
    {
        EnsureDirectories();

        var fileSafeSysId = SanitizeFileName(sysId);
        // The name joins the timestamp, the sanitized sysId and a GUID, so names sort by time and
        // do not collide.
        var fileName = $"{DateTime.UtcNow:yyyyMMddHHmmssfff}-{fileSafeSysId}-{Guid.NewGuid():N}.json";
        var finalPath = Path.Combine(_pendingDirectory, fileName);
        // Writing to a .tmp name first keeps the file out of GetPendingFiles, whose *.json filter
        // matches it only after the move below.
        var tempPath = $"{finalPath}.tmp";

        // CreateNew throws if the temp path already exists, and WriteThrough asks the OS to write
        // through to disk rather than hold the data in cache.
        await using (var stream = new FileStream(
                         tempPath,
                         FileMode.CreateNew,
                         FileAccess.Write,
                         FileShare.None,
                         bufferSize: 4096,
                         options: FileOptions.WriteThrough | FileOptions.Asynchronous))
        {
            var bytes = Encoding.UTF8.GetBytes(payload);
            await stream.WriteAsync(bytes, cancellationToken);
            await stream.FlushAsync(cancellationToken);
        }

        // The move runs only after the stream is disposed, so pending never shows a partly written
        // .json file.
        File.Move(tempPath, finalPath);
        return new FlightVectorSpoolFile(finalPath);
    }

    public IReadOnlyList<FlightVectorSpoolFile> GetPendingFiles()
    {
        EnsureDirectories();

        return Directory.EnumerateFiles(_pendingDirectory, "*.json")
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
            .Select(path => new FlightVectorSpoolFile(path))
            .ToList();
    }

    public Task<string> ReadPayloadAsync(FlightVectorSpoolFile file, CancellationToken cancellationToken = default)
    {
        return File.ReadAllTextAsync(file.Path, cancellationToken);
    }

    public Task MarkUploadedAsync(FlightVectorSpoolFile file)
    {
        MoveTo(file.Path, _uploadedDirectory);
        return Task.CompletedTask;
    }

    public Task MarkFailedAsync(FlightVectorSpoolFile file)
    {
        MoveTo(file.Path, _failedDirectory);
        return Task.CompletedTask;
    }

    private static void MoveTo(string sourcePath, string destinationDirectory)
    {
        Directory.CreateDirectory(destinationDirectory);

        var fileName = Path.GetFileName(sourcePath);
        var destinationPath = Path.Combine(destinationDirectory, fileName);

        // On a name clash, a GUID suffix goes before the extension; for example, a.json becomes
        // a-<guid>.json.
        if (File.Exists(destinationPath))
        {
            destinationPath = Path.Combine(destinationDirectory, $"{Path.GetFileNameWithoutExtension(sourcePath)}-{Guid.NewGuid():N}{Path.GetExtension(sourcePath)}");
        }

        // Stamping the write time now makes the uploaded retention count from when the file was
        // marked, not from when it was spooled.
        File.SetLastWriteTimeUtc(sourcePath, DateTime.UtcNow);
        File.Move(sourcePath, destinationPath);
    }

    private static string SanitizeFileName(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var sanitized = new string(value.Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim();
        // Invalid characters become underscores, and a sysId that is empty or blank after trimming
        // falls back to "request".
        return string.IsNullOrWhiteSpace(sanitized) ? "request" : sanitized;
    }

    private readonly record struct DirectoryPurgeResult(int Deleted, int Failures);
}
