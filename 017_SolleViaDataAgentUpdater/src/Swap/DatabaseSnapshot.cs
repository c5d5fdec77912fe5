using System.Security.Cryptography;
using System.Text.Json;
using SolleVia.DataAgent.UpdaterPipe;

namespace SolleVia.DataAgent.Updater.Swap;

/// <summary>
/// A byte-for-byte copy of this agent's database files.
/// </summary>
/// <remarks>
/// <para>
/// The copy is plain file IO, so the updater never holds a database connection of its own
/// while the agent's files are being copied.
/// </para>
/// <para>
/// Completeness is not assumed and not trusted — the manifest lists every file that belongs
/// to the snapshot, with its size and hash, and is written last.
/// </para>
/// </remarks>
internal static class DatabaseSnapshot
{
    private static readonly string[] DatabaseSuffixes = [".db", ".db-wal", ".db-shm", ".db-journal"];

    /// <summary>The file naming the other files that belong to a snapshot.</summary>
    /// <remarks>
    /// A snapshot without one — a folder that was copying when the updater was interrupted —
    /// is incomplete, and is not restored from.
    /// </remarks>
    public const string ManifestFileName = "manifest.json";

    /// <summary>Whether a file in the database folder is one of this agent's.</summary>
    /// <param name="fileName">A bare file name.</param>
    /// <param name="stem">The database file name without its extension.</param>
    public static bool IsDatabaseFile(string fileName, string stem) =>
        DatabaseSuffixes.Any(suffix => string.Equals(fileName, stem + suffix, StringComparison.OrdinalIgnoreCase));

    /// <summary>Total size of the database files, for the space check.</summary>
    public static long SizeOf(string stateFolder, string stem) =>
        DatabaseFiles(stateFolder, stem).Sum(file => file.Length);

    /// <summary>
    /// Copies the database files into <paramref name="snapshotFolder"/> and publishes the
    /// folder only once every one of them is there and written out in full.
    /// </summary>
    /// <remarks>
    /// If anything is wrong, the publish does not happen and the next attempt removes the
    /// leftovers rather than restoring from them. Restoring from a partial snapshot is worse
    /// than having none, because every later attempt would insist it was usable.
    /// </remarks>
    /// <exception cref="IOException">Thrown when the database cannot be copied.</exception>
    public static void Take(string stateFolder, string snapshotFolder, string stem)
    {
        // Deleted before anything is copied, so no file from an older snapshot can end up beside
        // the new copy without being listed.
        if (Directory.Exists(snapshotFolder))
        {
            // Only ever one snapshot: a new one replaces the old, and a folder without its
            // manifest is one that was being copied when the updater was interrupted.
            Directory.Delete(snapshotFolder, recursive: true);
        }

        Directory.CreateDirectory(snapshotFolder);

        // ToArray forces every copy to finish before the manifest is written; a lazy sequence
        // would copy while the manifest was being serialised.
        var files = DatabaseFiles(stateFolder, stem)
            .Select(file => CopyDurably(file.FullName, Path.Combine(snapshotFolder, file.Name)))
            .ToArray();

        // Written last: a snapshot that lacks its manifest is incomplete, so whatever was
        // counted here is exactly what a restore is allowed to bring back.
        DurableFile.WriteJson(Path.Combine(snapshotFolder, ManifestFileName), new SnapshotManifest(1, files));
    }

    /// <summary>
    /// Puts the agent's database back to what it was when <paramref name="snapshotFolder"/>
    /// was taken.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Every file is copied under a different name and only switched to once it is all
    /// there and verified.
    /// </para>
    /// <para>
    /// Any leftover <c>-wal</c>, <c>-shm</c> and <c>-journal</c> files are removed. They
    /// belong to the database that was just replaced, and leaving one beside it can make
    /// SQLite roll the restored database forward over the page images it just put there.
    /// </para>
    /// <para>
    /// There is no other complete copy to fall back on if this fails, so a failure is
    /// reported as a failure and the attempt stops — it does not quietly proceed.
    /// </para>
    /// </remarks>
    /// <exception cref="SnapshotException">Thrown when the snapshot is incomplete or a file differs from what was taken.</exception>
    /// <exception cref="IOException">Thrown when a file cannot be written.</exception>
    public static void Restore(string snapshotFolder, string stateFolder, string stem)
    {
        // A missing or unreadable manifest comes back null and is treated as incomplete.
        var manifest = ReadManifest(snapshotFolder)
            ?? throw new SnapshotException($"The snapshot in '{snapshotFolder}' is incomplete.");

        // Verified entirely up front: a snapshot that has lost a file should not then be
        // half-restored and left half wrong.
        foreach (var file in manifest.Files)
        {
            if (!Matches(Path.Combine(snapshotFolder, file.Name), file))
            {
                throw new SnapshotException($"The snapshot's {file.Name} is missing or changed.");
            }
        }

        // Each file is written under a name that is not its own, and switched to only once
        // everything is in place.
        var database = stem + ".db";
        var staged = new List<(string Temporary, string Destination)>();

        try
        {
            // The database file is staged first and the companions after it; a false key sorts
            // before a true one, so the database gets 0 and every other file 1.
            foreach (var file in manifest.Files.OrderBy(file => !IsDatabase(file.Name, database) ? 1 : 0))
            {
                // The staging name sits beside the destination in the state folder, so the final
                // switch is a replace within one folder.
                var temporary = Path.Combine(stateFolder, file.Name + ".restoring");
                // Recorded before the copy starts, so a copy that fails halfway still has its
                // temporary file deleted in the catch below.
                staged.Add((temporary, Path.Combine(stateFolder, file.Name)));

                var (bytes, sha256) = Write(Path.Combine(snapshotFolder, file.Name), temporary);
                // Checked again after writing: the manifest verification read the snapshot's copy,
                // while this confirms the bytes that actually landed beside the agent's files.
                if (bytes != file.Size || sha256 != file.Sha256)
                {
                    throw new SnapshotException($"The restored {file.Name} does not match the snapshot.");
                }
            }
        }
        catch
        {
            // Nothing has been switched over, so none of this is a half-restored database.
            foreach (var (temporary, _) in staged)
            {
                File.Delete(temporary);
            }

            // Rethrown unchanged, so the caller sees the original SnapshotException or IOException
            // rather than a wrapped one.
            throw;
        }

        // Everything the agent is about to be pointed at has been verified. Anything that was
        // logged since the snapshot is in the companion files this is about to remove, and
        // cannot be got back.
        foreach (var stale in DatabaseFiles(stateFolder, stem).Where(file => !IsDatabase(file.Name, database)))
        {
            // Only companions are deleted here; the database itself is overwritten by the replace
            // below, or removed just after when the snapshot had none.
            stale.Delete();
        }

        // A snapshot that holds no database file restores to no database file.
        if (!manifest.Files.Any(file => IsDatabase(file.Name, database)))
        {
            // With no staged database to replace it, an existing database would otherwise stay
            // beside the restored companions.
            File.Delete(Path.Combine(stateFolder, database));
        }

        foreach (var (temporary, destination) in staged)
        {
            // Switched over in staging order, so the database file is replaced before its
            // companions.
            DurableFile.Replace(temporary, destination);
        }
    }

    /// <summary>Whether <paramref name="fileName"/> is the database itself rather than one of its companions.</summary>
    private static bool IsDatabase(string fileName, string database) =>
        string.Equals(fileName, database, StringComparison.OrdinalIgnoreCase);

    /// <summary>Whether a snapshot is present and was written all the way through.</summary>
    public static bool IsComplete(string snapshotFolder) => ReadManifest(snapshotFolder) is not null;

    private static SnapshotManifest? ReadManifest(string snapshotFolder) =>
        DurableFile.ReadJson<SnapshotManifest>(Path.Combine(snapshotFolder, ManifestFileName));

    private static IEnumerable<FileInfo> DatabaseFiles(string stateFolder, string stem) =>
        new DirectoryInfo(stateFolder).EnumerateFiles().Where(file => IsDatabaseFile(file.Name, stem));

    // Verified before any of it is trusted: a file that has changed size or rotted is not
    // what was taken.
    private static bool Matches(string path, SnapshotFile expected)
    {
        if (!File.Exists(path))
        {
            return false;
        }

        // Hashed from the start of the same stream whose length was compared, so size and hash
        // describe one open of the file.
        using var stream = File.OpenRead(path);
        return stream.Length == expected.Size
            && Convert.ToHexStringLower(SHA256.HashData(stream)) == expected.Sha256;
    }

    /// <summary>
    /// Copies a file under a name that means it is not complete yet, and only publishes it
    /// once it has been written all the way through.
    /// </summary>
    private static SnapshotFile CopyDurably(string source, string destination)
    {
        // The ".copying" suffix does not match any of the database suffixes, so a leftover stage
        // file is never listed as a database file.
        var stagePath = destination + ".copying";
        var (bytes, sha256) = Write(source, stagePath);

        // Only ever published whole: a snapshot that is missing its tail is worse than one
        // that does not exist, because a later restore would restore that too.
        DurableFile.Replace(stagePath, destination);

        return new SnapshotFile(Path.GetFileName(destination), bytes, sha256);
    }

    private static (long Bytes, string Sha256) Write(string source, string destination)
    {
        // FileShare.Read lets other readers keep the source open while it is copied, but refuses
        // anyone who holds it open for writing.
        using var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var output = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None);
        using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

        var buffer = new byte[81_920];
        int read;

        while ((read = input.Read(buffer)) > 0)
        {
            hasher.AppendData(buffer, 0, read);
            output.Write(buffer, 0, read);
        }

        // Flushed before the bytes are counted or published: an unpublished file is one a
        // crash can leave behind, so "done" has to mean it is on the disk.
        output.Flush(flushToDisk: true);

        // The length is the written output's, not the source's, so it counts what landed on disk
        // even if the source changed during the copy.
        return (output.Length, Convert.ToHexStringLower(hasher.GetHashAndReset()));
    }
}
