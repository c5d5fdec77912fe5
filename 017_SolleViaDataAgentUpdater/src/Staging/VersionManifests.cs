/*
 * Writes a manifest for each staged release folder, holding the version, the lowercased archive
 * hash, the staging time and the per-file list, and later compares a folder against it. Matches
 * reads the manifest for a version. It passes only when the version and archive hash agree and the
 * folder, walked recursively, holds exactly the recorded files with matching sizes and SHA-256
 * hashes. FolderHoldsExactly can also be called directly with any file list.
 */
using System.Security.Cryptography;
using SolleVia.DataAgent.UpdaterPipe;

namespace SolleVia.DataAgent.Updater.Staging;

/// <summary>
/// Records what each release folder was staged as, and checks that a folder still holds exactly that.
/// </summary>
internal sealed class VersionManifests(UpdaterLayout layout, TimeProvider time)
{
    /// <summary>
    /// Written into each manifest as SchemaVersion, but Matches does not compare it.
    /// </summary>
    private const int CurrentSchemaVersion = 1;

    /// <summary>
    /// StagedAt comes from the injected TimeProvider, and the collection expression puts the files
    /// into a new list.
    /// </summary>
    public void Save(string version, string archiveSha256, IReadOnlyList<PayloadFile> files) =>
        DurableFile.WriteJson(layout.VersionManifestFile(version), new VersionManifest(
            SchemaVersion: CurrentSchemaVersion,
            Version: version,
            ArchiveSha256: archiveSha256.ToLowerInvariant(),
            StagedAt: time.GetUtcNow(),
            Files: [.. files]));

    /// <summary>True when <paramref name="folder"/> already holds this release, byte for byte.</summary>
    public bool Matches(string version, string archiveSha256, string folder)
    {
        var recorded = DurableFile.ReadJson<VersionManifest>(layout.VersionManifestFile(version));

        // A missing manifest, one that records another version, or a different archive hash each
        // fail before any file is hashed.
        return recorded is not null
            && recorded.Version == version
            && string.Equals(recorded.ArchiveSha256, archiveSha256, StringComparison.OrdinalIgnoreCase)
            && FolderHoldsExactly(folder, recorded.Files);
    }

    /// <summary>Whether <paramref name="folder"/> contains exactly <paramref name="files"/> — no more, no less.</summary>
    public static bool FolderHoldsExactly(string folder, IReadOnlyCollection<PayloadFile> files)
    {
        var root = new DirectoryInfo(folder);
        // A root that is a reparse point fails outright instead of being followed.
        if (!root.Exists || (root.Attributes & FileAttributes.ReparsePoint) != 0)
        {
            return false;
        }

        // Paths are keyed case-insensitively, so two listed paths that differ only in case make
        // ToDictionary throw.
        var wanted = files.ToDictionary(file => file.Path, StringComparer.OrdinalIgnoreCase);
        var seen = 0;

        foreach (var entry in root.EnumerateFileSystemInfos("*", recurseSubdirectories(root)))
        {
            // Any link or junction inside the tree fails the match.
            if ((entry.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                return false;
            }

            if (entry is not FileInfo { } file)
            {
                continue; // An empty directory holds no release.
            }

            // For example, folder\bin\a.dll becomes bin/a.dll, so recorded paths must use forward
            // slashes to match.
            var relative = Path.GetRelativePath(folder, file.FullName).Replace(Path.DirectorySeparatorChar, '/');
            // The size is checked first, so a file of the wrong length fails without being hashed,
            // and an unlisted file also fails here.
            if (!wanted.TryGetValue(relative, out var expected) || file.Length != expected.SizeBytes || !string.Equals(HashOf(file.FullName), expected.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            seen++;
        }

        // Extra files have already failed above, so a shortfall means listed files are missing:
        // with three listed and two found, 2 != 3 gives false.
        return seen == wanted.Count;

        // Skipping no attributes makes hidden and system files count. IgnoreInaccessible set to
        // false makes an unreadable entry throw instead of being passed over.
        static EnumerationOptions recurseSubdirectories(DirectoryInfo _) => new()
        {
            RecurseSubdirectories = true,
            AttributesToSkip = FileAttributes.None,
            IgnoreInaccessible = false,
        };
    }

    private static string HashOf(string path)
    {
        // FileShare.Read lets other processes read the file but not write it while it is being
        // hashed.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, FileOptions.SequentialScan);

        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }
}
