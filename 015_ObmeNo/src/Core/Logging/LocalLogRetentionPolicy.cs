namespace ObmeNo.Core.Logging;

/// <summary>
/// Note: do not reference Serilog from this assembly; it intentionally keeps the
/// Core project free of local file logger dependencies.
/// </summary>
public static class LocalLogRetentionPolicy
{
    /// <summary>
    /// Default maximum size, in bytes, for an individual local log file.
    /// </summary>
    public const long FileSizeLimitBytes = 20L * 1024L * 1024L;

    /// <summary>
    /// Default maximum size, in bytes, for the managed local log directory.
    /// </summary>
    public const long DirectoryQuotaBytes = 1024L * 1024L * 1024L;
}
