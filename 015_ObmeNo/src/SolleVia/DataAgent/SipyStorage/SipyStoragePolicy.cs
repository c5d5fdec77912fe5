/*
 * Resolves telephony buffer storage settings from a string-keyed reader into an immutable record,
 * falling back to defaults when a value is missing or unparseable, and supplies helpers for
 * range-safe time arithmetic and default directory paths. Resolve reads each key through the
 * supplied delegate, parsing flags leniently and sizes as positive integers. ResolveDirectories
 * either uses one configured directory for both data and database or derives two defaults under
 * the current working directory.
 */
using System.Security.Cryptography;
using System.Text;

namespace SolleVia.DataAgent.SipyStorage;

internal sealed record SipyStoragePolicy(
    bool TemporaryEnabled = true,
    bool RetainedEnabled = false,
    int RetentionHours = SipyStoragePolicy.TemporaryExpiryHours,
    int TemporaryQuotaMegabytes = SipyStoragePolicy.DefaultTemporaryQuotaMegabytes,
    int FreeSpaceFloorMegabytes = SipyStoragePolicy.DefaultFreeSpaceFloorMegabytes)
{
    public const int TemporaryExpiryHours = 24;
    public const int DefaultTemporaryQuotaMegabytes = 16 * 1024;
    public const int DefaultFreeSpaceFloorMegabytes = 2 * 1024;
    public const long BytesPerMegabyte = 1024L * 1024L;
    public const string TemporaryQuotaKey = "Telephony:Buffer:TemporaryQuotaMegabytes";
    public const string FreeSpaceFloorKey = "Telephony:Buffer:FreeSpaceFloorMegabytes";

    public const int MaximumCleanupIntervalMinutes = 71_582;
    public const string TemporaryKey = "Telephony:Buffer:TemporaryEnabled";
    public const string RetainedKey = "Telephony:Buffer:Enabled";

    public static bool IsBudgetSupported(int megabytes) => megabytes >= 1;
    /// <summary>
    /// The multiplication runs in long because BytesPerMegabyte is long, so the default 16384 MB
    /// gives 17,179,869,184 bytes without int overflow.
    /// </summary>
    public long TemporaryQuotaBytes => TemporaryQuotaMegabytes * BytesPerMegabyte;

    public long FreeSpaceFloorBytes => FreeSpaceFloorMegabytes * BytesPerMegabyte;

    /// <summary>
    /// Any value outside 1 through MaximumCleanupIntervalMinutes becomes 60; for example 0 or -5
    /// yield 60, while 90 stays 90.
    /// </summary>
    public static int ResolveCleanupInterval(int minutes)
        => minutes is >= 1 and <= MaximumCleanupIntervalMinutes ? minutes : 60;

    /// <summary>
    /// Rejects negative hours and any count that would move now past either end of the
    /// DateTimeOffset range in either direction.
    /// </summary>
    public static bool IsRetentionSupported(int hours, DateTimeOffset now) =>
        hours >= 0
        && hours <= (DateTimeOffset.MaxValue.UtcTicks - now.UtcTicks) / TimeSpan.TicksPerHour
        && hours <= (now.UtcTicks - DateTimeOffset.MinValue.UtcTicks) / TimeSpan.TicksPerHour;

    /// <summary>
    /// Hours past either end of the DateTimeOffset range clamp to MaxValue or MinValue instead of
    /// letting AddHours throw.
    /// </summary>
    public static DateTimeOffset AddHoursClamped(DateTimeOffset timestamp, int hours)
    => hours >= 0
           && hours > (DateTimeOffset.MaxValue.UtcTicks - timestamp.UtcTicks) / TimeSpan.TicksPerHour
        ? DateTimeOffset.MaxValue
        : hours < 0
          && -(long)hours > (timestamp.UtcTicks - DateTimeOffset.MinValue.UtcTicks)
          / TimeSpan.TicksPerHour
            ? DateTimeOffset.MinValue
            : timestamp.ToUniversalTime().AddHours(hours);

    public static string LegacyDefaultDirectory(string name)
    {
        // A null name falls back to "sipy"; each invalid file name character and each space is
        // replaced by an underscore, so "My Box" becomes "My_Box".
        var safe = string.Join("_", (name ?? "sipy").Split(Path.GetInvalidFileNameChars()))
            .Replace(" ", "_", StringComparison.Ordinal);
        return Path.Combine(Environment.CurrentDirectory, safe, "telephony-buffer");
    }

    public static string DefaultInstanceDirectory(string instanceId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(instanceId);
        // Hashing gives a fixed 64-character lowercase hex folder name whatever characters the id
        // contains.
        var digest = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(instanceId))).ToLowerInvariant();
        return Path.Combine(Environment.CurrentDirectory, "sipy", digest, "telephony-buffer");
    }

    /// <summary>
    /// A blank configured directory counts as unset; a set one serves as both the data and the
    /// database directory.
    /// </summary>
    public static (string DataDirectory, string DatabaseDirectory) ResolveDirectories(
        string? configuredDirectory, string name, string instanceId)
        => string.IsNullOrWhiteSpace(configuredDirectory)
            ? (LegacyDefaultDirectory(name), DefaultInstanceDirectory(instanceId))
            : (configuredDirectory, configuredDirectory);

    public bool CaptureEnabled => TemporaryEnabled || RetainedEnabled;

    /// <summary>
    /// Retention accepts zero and above; a negative or unparseable value falls back to 24 hours.
    /// </summary>
    public static SipyStoragePolicy Resolve(Func<string, string?> read)
        => new(
            Boolean(read(TemporaryKey), true),
            Boolean(read(RetainedKey), false),
            int.TryParse(read("Telephony:Buffer:RetentionHours"), out var hours) && hours >= 0
                ? hours
                : TemporaryExpiryHours,
            Budget(read(TemporaryQuotaKey), DefaultTemporaryQuotaMegabytes),
            Budget(read(FreeSpaceFloorKey), DefaultFreeSpaceFloorMegabytes));

    /// <summary>
    /// Zero, negative or unparseable sizes fall back to the given default.
    /// </summary>
    private static int Budget(string? value, int fallback)
        => int.TryParse(value, out var megabytes) && IsBudgetSupported(megabytes)
            ? megabytes : fallback;

    private static bool Boolean(string? value, bool fallback)
    {
        if (value is null)
        {
            return fallback;
        }

        var normalized = value.Trim();
        // One matching pair of quotes is removed, so "'Yes'" becomes Yes; mismatched quotes stay
        // and the value then hits the fallback.
        if (normalized.Length >= 2 && (normalized[0] == '"' && normalized[^1] == '"'
            || normalized[0] == '\'' && normalized[^1] == '\''))
        {
            normalized = normalized[1..^1].Trim();
        }

        // Lowercasing makes the match case-insensitive; any other text returns the fallback rather
        // than throwing.
        return normalized.ToLowerInvariant() switch
        {
            "true" or "yes" or "1" => true,
            "false" or "no" or "0" => false,
            _ => fallback
        };
    }
}
