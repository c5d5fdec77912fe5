/*
 * Runs one sweep of a spool directory, deleting top-level *.spool files and every file under
 * archive-cache, at any depth, that was last written before one shared cutoff. A failure on any
 * single file is logged and skipped so the rest continue. Any other error is logged by the outer
 * catch instead of being thrown to the caller.
 */
using Serilog;

namespace ObmeNo.Capture;

// Deletes spool and archive-cache files older than the retention window.
internal static class CaptureSpoolCleanup
{
    public static void SweepOrphaned(string spoolDirectory, int maxAgeMinutes, ILogger logger)
    {
        try
        {
            if (!Directory.Exists(spoolDirectory))
            {
                return;
            }

            // The age is clamped to at least one minute, so 0 or a negative value acts as 1. For
            // example, 30 gives a cutoff 30 minutes before now.
            var cutoff = DateTime.UtcNow - TimeSpan.FromMinutes(Math.Max(1, maxAgeMinutes));
            var removed = 0;
            // Not recursive; spool files in subdirectories are left alone.
            foreach (var file in Directory.EnumerateFiles(spoolDirectory, "*.spool"))
            {
                try
                {
                    if (File.GetLastWriteTimeUtc(file) < cutoff)
                    {
                        File.Delete(file);
                        removed++;
                    }
                }
                catch (Exception ex)
                {
                    logger.Warning(ex, "Failed to sweep orphaned capture spool file {Path}", file);
                }
            }

            var archiveCache = Path.Combine(spoolDirectory, "archive-cache");
            if (Directory.Exists(archiveCache))
            {
                // Deletes files only, so emptied subdirectories remain.
                foreach (var file in Directory.EnumerateFiles(archiveCache, "*", SearchOption.AllDirectories))
                {
                    try
                    {
                        if (File.GetLastWriteTimeUtc(file) < cutoff)
                        {
                            File.Delete(file);
                            removed++;
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Warning(ex, "Failed to sweep archive cache file {Path}", file);
                    }
                }
            }

            // The log reports the unclamped maxAgeMinutes.
            if (removed > 0)
            {
                logger.Information(
                    "Capture spool cleanup: removed {Count} orphaned file(s) older than {MaxAgeMinutes}m from {Directory}",
                    removed,
                    maxAgeMinutes,
                    spoolDirectory);
            }
        }
        catch (Exception ex)
        {
            logger.Warning(ex, "Capture spool cleanup failed for {Directory}", spoolDirectory);
        }
    }
}
