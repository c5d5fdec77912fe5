using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using SolleVia.DataAgent.AgentPayload;
using SolleVia.DataAgent.UpdaterPipe.Security;
using Microsoft.Extensions.Logging;

namespace SolleVia.DataAgent.Updater.Staging;

/// <summary>
/// One catalog version as the updater receives it: where to download the archive, its
/// SHA-256 and its size in bytes.
/// </summary>
internal sealed record StagingRequest(string Version, Uri DownloadUrl, string Sha256, long SizeBytes);

/// <summary>
/// The folder a staged version now occupies, with <see cref="Reused"/> set when a
/// matching copy was already there and the work was skipped.
/// </summary>
internal sealed record StagedVersion(string Version, string Folder, bool Reused);

/// <summary>
/// Downloads, unpacks, checks and installs one payload release. Everything that may be
/// wrong with the archive is discovered before the version folder exists, so a
/// <c>..\..\Windows\System32</c> entry or an unsigned binary never reaches an installed
/// version.
/// </summary>
/// <remarks>
/// One release's files are extracted into a staging folder and only the finished folder
/// is moved into place. The signatures are checked after extraction, once the whole
/// executable set is present.
/// </remarks>
internal sealed class PayloadStager
{
    // One copy through memory; 81,920 matches CopyToAsync's default and keeps the
    // buffer off the large-object heap.
    private const int BufferSize = 81_920;

    // A staging folder that is still moving under a file lock takes a few attempts; past
    // that the failure is reported rather than retried forever.
    private const int MoveAttempts = 10;
    private static readonly TimeSpan MoveRetryDelay = TimeSpan.FromSeconds(3);

    // The minimum bundle is the launcher, its entry assembly and the runtime
    // configuration; a payload missing any of them is refused before it is offered.
    private static readonly string[] RequiredFiles =
    [
        "ObmeNo.exe",
        "ObmeNo.dll",
        "ObmeNo.runtimeconfig.json",
    ];

    private readonly IAuthenticodeVerifier signatures;
    private readonly IDiskSpace disk;
    private readonly PayloadDownloader downloader;
    private readonly ILogger<PayloadStager> logger;
    private readonly UpdaterLayout layout;
    private readonly UpdaterOptions options;
    private readonly VersionManifests manifests;

    public PayloadStager(
        UpdaterLayout layout,
        UpdaterOptions options,
        PayloadDownloader downloader,
        IAuthenticodeVerifier signatures,
        IDiskSpace disk,
        VersionManifests manifests,
        ILogger<PayloadStager> logger)
    {
        this.layout = layout;
        this.options = options;
        this.downloader = downloader;
        this.signatures = signatures;
        this.disk = disk;
        this.manifests = manifests;
        this.logger = logger;
    }

    /// <summary>Stages a release: downloads and checks the archive before installing it.</summary>
    public Task<StagedVersion> StageAsync(StagingRequest request, CancellationToken cancellationToken)
    {
        return StageWithAsync(
            request.Version,
            request.Sha256,
            request.SizeBytes,
            (archive, token) => downloader.DownloadAsync(request.DownloadUrl, archive, request.SizeBytes, request.Sha256, token),
            cancellationToken);
    }

    /// <summary>
    /// Stages a release already on this disk instead of downloading it. It walks the same
    /// rails the downloaded path does, and the copy is checked against the size and hash
    /// the caller supplied, so an archive that changes underneath the copy is a failure.
    /// </summary>
    public Task<StagedVersion> StageLocalAsync(
        string version,
        string archivePath,
        string sha256,
        long sizeBytes,
        CancellationToken cancellationToken)
    {
        return StageWithAsync(
            version,
            sha256,
            sizeBytes,
            (archive, token) => CopyVerifiedAsync(archivePath, archive, sha256, sizeBytes, token),
            cancellationToken);
    }

    private async Task<StagedVersion> StageWithAsync(
        string version,
        string sha256,
        long sizeBytes,
        Func<string, CancellationToken, Task> fetch,
        CancellationToken cancellationToken)
    {
        var finalFolder = layout.VersionFolder(version);
        // The reuse shortcut needs both the folder and a manifest recorded for this exact version
        // and hash; a folder without one falls through to a full download and comparison further
        // down.
        if (Directory.Exists(finalFolder) && manifests.Matches(version, sha256, finalFolder))
        {
            logger.LogInformation("Version {Version} is already staged and unchanged", version);
            return new StagedVersion(version, finalFolder, Reused: true);
        }

        // Twice the archive size is reserved up front, once for the archive and once for its
        // extracted copy. checked turns an absurd declared size into an OverflowException instead
        // of a negative requirement that would always pass.
        RequireFreeSpace(checked(sizeBytes * 2));

        Directory.CreateDirectory(layout.DownloadsRoot);
        Directory.CreateDirectory(layout.StagingRoot);
        // Fresh GUID names keep concurrent or leftover runs from colliding on the same archive or
        // staging path.
        var archive = Path.Combine(layout.DownloadsRoot, Guid.NewGuid().ToString("N") + ".zip");
        var staging = Path.Combine(layout.StagingRoot, Guid.NewGuid().ToString("N"));

        try
        {
            await fetch(archive, cancellationToken);

            var files = await ExtractAsync(archive, staging, cancellationToken);
            // The archive is removed as soon as its contents are out, freeing its share of the
            // doubled space reservation before signatures are checked; the finally delete then
            // finds nothing.
            File.Delete(archive);

            // What is asked of the payload: a working bundle and a valid signature over
            // every file that requires one.
            RequireRuntimeFiles(files);
            // Signatures are checked in the staging folder, so a failure here throws before
            // finalFolder is touched and the finally removes the unsigned files.
            VerifySignatures(staging, files);

            if (Directory.Exists(finalFolder))
            {
                // The manifest did not vouch for the existing folder. It is kept only if
                // it holds exactly the archive's files; otherwise the version conflicts
                // and nothing already there is deleted.
                if (!VersionManifests.FolderHoldsExactly(finalFolder, files))
                {
                    throw new StagingException(
                        "version_folder_conflict",
                        $"versions\\{version} already exists with different content.");
                }

                // The staging copy is discarded by the finally; the existing folder stays in use.
                manifests.Save(version, sha256, files);
                return new StagedVersion(version, finalFolder, Reused: true);
            }

            // The manifest is written only after the move succeeds, so a manifest never vouches
            // for a folder that was never filled.
            await MoveIntoPlaceAsync(staging, finalFolder, cancellationToken);

            manifests.Save(version, sha256, files);
            logger.LogInformation("Staged version {Version} ({FileCount} files)", version, files.Count);
            return new StagedVersion(version, finalFolder, Reused: false);
        }
        finally
        {
            // Runs on success, failure and cancellation alike; DeleteQuietly logs rather than
            // throws, so a lingering file cannot hide the original exception.
            DeleteQuietly(archive);
            DeleteQuietly(staging);
        }
    }

    /// <summary>
    /// Copies a file already on this machine into the downloads folder, checking its size
    /// first and the copy's SHA-256 afterwards, so a file that differs from what was
    /// asked for is caught rather than staged as something else.
    /// </summary>
    private static async Task CopyVerifiedAsync(
        string source,
        string destination,
        string sha256,
        long sizeBytes,
        CancellationToken cancellationToken)
    {
        await using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read))
        await using (var output = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            // The length is checked before any byte is copied, so a wrongly sized source leaves
            // only an empty destination, which the caller's finally deletes.
            if (input.Length != sizeBytes)
            {
                throw new StagingException("size_mismatch", $"The payload is {input.Length} bytes; {sizeBytes} were expected.");
            }

            await input.CopyToAsync(output, cancellationToken);
            await output.FlushAsync(cancellationToken);
        }

        await using var copy = File.OpenRead(destination);
        var actual = Convert.ToHexStringLower(await SHA256.HashDataAsync(copy, cancellationToken));
        // The hash is taken over the copy rather than the source, so what gets extracted is
        // exactly what was verified. Case is ignored because the caller's string may be upper-case
        // hex.
        if (!string.Equals(actual, sha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new StagingException("hash_mismatch", "The payload's SHA-256 does not match.");
        }
    }

    /// <summary>
    /// Removes staging and download folders left behind by a run that stopped midway.
    /// </summary>
    public void RemoveAbandonedStaging()
    {
        // Both roots are removed whole, including anything a concurrent StageWithAsync is still
        // using; this is only for a time when no staging is running.
        DeleteQuietly(layout.StagingRoot);
        DeleteQuietly(layout.DownloadsRoot);
    }

    /// <summary>
    /// Reads the archive into <paramref name="staging"/> and returns each file's
    /// normalized path, size and SHA-256. A corrupt archive is reported as
    /// <c>archive_invalid</c>; the caller's <c>finally</c> removes the staging folder.
    /// </summary>
    private async Task<IReadOnlyList<PayloadFile>> ExtractAsync(string archivePath, string staging, CancellationToken cancellationToken)
    {
        try
        {
            using var archive = ZipFile.OpenRead(archivePath);

            // The entry count is checked up front, so an archive far outside the budget
            // is refused before anything is extracted.
            if (archive.Entries.Count == 0 || archive.Entries.Count > options.MaximumEntryCount)
            {
                throw Invalid("The archive's entry count is outside the allowed range.");
            }

            // Everything that may be wrong with the archive's shape — a link, a directory
            // entry, a bad or doubled path, a sum that runs out of budget — is settled
            // over the entries first, and an archive that fails here extracts nothing.
            var files = PlanExtraction(archive);

            // The declared expanded size must fit while keeping the minimum free space.
            RequireFreeSpace(files.Sum(entry => entry.Item1.Length));

            // The trailing separator makes the prefix test exact: without it, a sibling folder
            // whose name merely begins with the staging folder's name would pass the StartsWith
            // check.
            var stagingRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(staging)) + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(stagingRoot);

            var supported = new List<PayloadFile>(files.Count);
            foreach (var (entry, entryPath) in files)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Backslashes in entryPath are not rewritten here, so on Windows both separators
                // reach Path.Combine; the StartsWith check below is what holds the result inside
                // stagingRoot whatever NormalizePath let through.
                var output = Path.GetFullPath(Path.Combine(stagingRoot, entryPath.Replace('/', Path.DirectorySeparatorChar)));

                // Every entry must resolve inside the staging folder.
                if (!output.StartsWith(stagingRoot, StringComparison.OrdinalIgnoreCase))
                {
                    throw Invalid("An archive entry resolves outside the extraction folder.");
                }

                Directory.CreateDirectory(Path.GetDirectoryName(output)!);
                var hash = await CopyAsync(entry, output, cancellationToken);
                supported.Add(new PayloadFile(entryPath, entry.Length, hash));
            }

            return supported;
        }
        catch (InvalidDataException exception)
        {
            // ZipFile reports a corrupt archive as an InvalidDataException.
            throw Invalid("The archive is corrupt.", exception);
        }
    }

    /// <summary>
    /// Checks every entry's link and directory bits, the normalized path, the path
    /// registry, and the per-archive expansion budget, which is inclusive, using each
    /// entry's declared <see cref="ZipArchiveEntry.Length"/>.
    /// </summary>
    private List<(ZipArchiveEntry Entry, string EntryPath)> PlanExtraction(ZipArchive archive)
    {
        var registry = new ArchivePathRegistry();
        var plan = new List<(ZipArchiveEntry Entry, string EntryPath)>(archive.Entries.Count);
        long expandedTotal = 0;

        foreach (var entry in archive.Entries)
        {
            // Checked before the name is used.
            try
            {
                // Link entries are rejected before FullName is normalized or registered.
                ArchiveEntryRules.RejectLinkedEntry(entry);
            }
            catch (ArchiveEntryException exception)
            {
                throw Invalid(exception.Message, exception);
            }

            // An entry whose name ends in '/' is a directory record; refusing it means every
            // planned entry becomes exactly one file.
            if (entry.FullName.EndsWith('/'))
            {
                throw Invalid("The archive holds a directory entry; a payload holds files only.");
            }

            string entryPath;
            try
            {
                entryPath = ArchiveEntryRules.NormalizePath(entry.FullName, isDirectory: false);
                // The registry sees normalized paths, so two names that normalize to the same path
                // are caught as duplicates.
                registry.Register(entryPath, isDirectory: false);
            }
            catch (ArchiveEntryException exception)
            {
                throw Invalid(exception.Message, exception);
            }

            // Declared size, as a running sum that stops at the first entry that would
            // carry it past the cap. CopyAsync then holds every entry to its declared size
            // byte by byte.
            if (entry.Length < 0 || entry.Length > options.MaximumExpandedBytes - expandedTotal)
            {
                throw Invalid("The archive expands beyond the allowed size.");
            }

            expandedTotal += entry.Length;
            plan.Add((entry, entryPath));
        }

        return plan;
    }

    /// <summary>
    /// Streams one entry into place, hashing as it writes, and checks the bytes against
    /// the length the entry declared.
    /// </summary>
    private static async Task<string> CopyAsync(ZipArchiveEntry entry, string output, CancellationToken cancellationToken)
    {
        await using var source = entry.Open();
        await using var destination = new FileStream(
            output,
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.None,
            bufferSize: BufferSize,
            FileOptions.SequentialScan | FileOptions.Asynchronous);

        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = ArrayPool<byte>.Shared.Rent(BufferSize);
        long written = 0;
        try
        {
            int read;
            while ((read = await source.ReadAsync(buffer.AsMemory(0, BufferSize), cancellationToken)) > 0)
            {
                written += read;

                // An entry that produces more than it declared is stopped here rather
                // than hashed as though the declaration had been honest.
                if (written > entry.Length)
                {
                    throw Invalid("An archive entry is larger than its declared size.");
                }

                hash.AppendData(buffer, 0, read);
                await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            }
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }

        // A stream that ends early is also a mismatch; with the check above, the file on disk
        // always holds exactly the declared length.
        if (written != entry.Length)
        {
            throw Invalid("An archive entry is smaller than its declared size.");
        }

        await destination.FlushAsync(cancellationToken);
        // The async flush only empties the stream's buffer; this asks the OS to commit the bytes
        // to disk before the folder is moved into place and its manifest saved.
        destination.Flush(flushToDisk: true);

        return Convert.ToHexStringLower(hash.GetHashAndReset());
    }

    /// <summary>
    /// Renames the staged folder into place. A failed rename — such as a scanner still
    /// reading a file — is retried after a short wait. When the destination already
    /// exists, the loop ends rather than deleting what is there.
    /// </summary>
    private async Task MoveIntoPlaceAsync(string staging, string finalFolder, CancellationToken cancellationToken)
    {
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                Directory.Move(staging, finalFolder);
                return;
            }
            catch (Exception exception) when (attempt < MoveAttempts && !Directory.Exists(finalFolder) && exception is IOException or UnauthorizedAccessException)
            {
                logger.LogInformation("Renaming the staged folder failed ({ExceptionType}); retrying", exception.GetType().Name);
                // Cancellation during the wait ends the move; the caller's finally still deletes
                // the staging folder.
                await Task.Delay(MoveRetryDelay, cancellationToken);
            }
        }
    }

    /// <summary>Stops a bundle that lacks a required runtime file with <c>archive_invalid</c>.</summary>
    private static void RequireRuntimeFiles(IReadOnlyList<PayloadFile> files)
    {
        foreach (var required in RequiredFiles)
        {
            // Matching ignores case, so only a root-level path counts; a file of the same name
            // inside a subfolder does not satisfy the requirement.
            if (!files.Any(file => string.Equals(file.Path, required, StringComparison.OrdinalIgnoreCase)))
            {
                throw Invalid("The payload has no " + required + ".");
            }
        }
    }

    /// <summary>Every file that requires a signature must carry one the verifier trusts.</summary>
    private void VerifySignatures(string staging, IReadOnlyList<PayloadFile> files)
    {
        foreach (var file in files.Where(file => AgentSigningTargets.RequiresSignature(file.Path)))
        {
            var target = Path.Combine(staging, file.Path.Replace('/', Path.DirectorySeparatorChar));
            var result = signatures.Verify(target);
            if (!result.IsValid)
            {
                throw new StagingException("signature_invalid", $"{file.Path} is not validly signed by a trusted publisher ({result.Failure}).");
            }
        }
    }

    private void RequireFreeSpace(long bytesToWrite)
    {
        var available = disk.AvailableBytes(layout.VersionsRoot);
        // The remaining space must stay at or above the configured floor; with 10 GB available, a
        // 3 GB write and a 1 GB floor, 7 GB stays free and staging proceeds.
        if (available - bytesToWrite < options.MinimumFreeBytesAfterStaging)
        {
            throw new StagingException(
                "disk_space",
                $"Staging needs {bytesToWrite} bytes and keeps {options.MinimumFreeBytesAfterStaging} free, but only {available} are available.");
        }
    }

    private static StagingException Invalid(string message, Exception? innerException = null)
        => new("archive_invalid", message, innerException);

    private void DeleteQuietly(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
            else if (Directory.Exists(path))
            {
                Directory.Delete(path, recursive: true);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            logger.LogWarning(exception, "Could not remove the staging leftover {Path}", path);
        }
    }
}

/// <summary>
/// A staging failure carrying the reason word that is reported for it.
/// </summary>
internal sealed class StagingException : Exception
{
    public StagingException(string reason, string message, Exception? innerException = null)
        : base(message, innerException) => Reason = reason;

    /// <summary>The reported failure reason.</summary>
    public string Reason { get; }
}

internal sealed class DriveDiskSpace : IDiskSpace
{
    public long AvailableBytes(string path)
        => new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path))!).AvailableFreeSpace;
}

/// <summary>One file a staged version holds, with the hash the extracted bytes produced.</summary>
internal sealed record PayloadFile(string Path, long SizeBytes, string Sha256);
