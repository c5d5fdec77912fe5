using Microsoft.Extensions.Logging;

namespace SolleVia.DataAgent.Updater.Swap;

/// <summary>Storage back-pressure: prunes old payload folders and database snapshots after a version
/// activates. It never deletes the active version or the rollback version.</summary>
internal static class Retention
{
    /// <summary>Removes all but the retention-floor payload folders and database snapshots.</summary>
    public static void Apply(UpdaterLayout layout, UpdaterOptions options, UpdaterStateFile state, ILogger logger)
    {
        // Versions compare case-insensitively, so a folder name that differs from the recorded
        // version only in letter case still counts as protected.
        var protectedVersions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (state.Current is { } current)
            protectedVersions.Add(current.Version);
        if (state.RollbackTarget is { } rollback)
            protectedVersions.Add(rollback.Version);

        if (Directory.Exists(layout.VersionsRoot))
        {
            var stale = Directory.EnumerateDirectories(layout.VersionsRoot).Select(Path.GetFileName).OfType<string>()
                .Where(name => name.Count(character => character == '.') == 2 && Version.TryParse(name, out _))
                .OrderByDescending(Version.Parse).ToList()
                .Skip(options.RetainedVersions)
                .Where(name => !protectedVersions.Contains(name));
            // Deletion is not caught here, so a locked file makes Directory.Delete throw and the
            // remaining stale folders and the snapshot pass are skipped.
            foreach (var version in stale)
            {
                logger.LogInformation("Removing version folder {Version}", version);
                Directory.Delete(layout.VersionFolder(version), true);
                if (File.Exists(layout.VersionManifestFile(version)))
                    File.Delete(layout.VersionManifestFile(version)); // the version's manifest goes with its folder
            }
        }

        if (Directory.Exists(layout.BackupsRoot))
        {
            var snapshots = new DirectoryInfo(layout.BackupsRoot).EnumerateDirectories();
            // Snapshots are ranked by last write time rather than by name, and no version is
            // protected here; only the newest RetainedBackups folders remain.
            foreach (var snapshot in snapshots.OrderByDescending(folder => folder.LastWriteTimeUtc).Skip(options.RetainedBackups))
            {
                logger.LogInformation("Removing database snapshot {Snapshot}", snapshot.Name);
                snapshot.Delete(true);
            }
        }
    }
}
