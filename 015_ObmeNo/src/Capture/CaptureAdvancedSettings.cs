/*
 * Builds a validated copy of the ingestion options by applying named integer overrides on top of
 * the host's options, and describes each tunable setting for display. Fields is the single
 * catalogue both methods use: each entry's Name must match an int property on
 * CaptureIngestionOptions, because values are read and written through reflection by that name.
 * Resolve checks overrides against each field's inclusive range, then checks that every field's
 * value is at least 1, then checks the pairs of values that depend on each other, throwing
 * PairingException on the first violation.
 */
using System.Text.Json;
using SolleVia.Capture.Pairing;
using ObmeNo.Configuration;

namespace ObmeNo.Capture;

/// <summary>
/// One tunable setting: Name is the exact property name on CaptureIngestionOptions, and Min and Max
/// are inclusive bounds that apply only to override values.
/// </summary>
public sealed record CaptureAdvancedField(string Name, int Min, int Max, string Label, string Description);

/// <summary>Named, range-validated advanced overrides of the ingestion options.</summary>
public static class CaptureAdvancedSettings
{
    /// <summary>
    /// Names must stay unique, because Resolve looks them up with SingleOrDefault. Some bounds are
    /// computed, for example ArchiveRangeBytes allows 65536 to 786432 and ArchiveDiskCacheMegabytes
    /// allows 256 to 32768.
    /// </summary>
    public static IReadOnlyList<CaptureAdvancedField> Fields { get; } =
    [
        new("PollIntervalSeconds", 1, 60, "Retry check interval (seconds)", "Checks durable retries; healthy discovery does not wait for this timer."),
        new("PendingReconciliationSeconds", 1, 3600, "Pending reconciliation (seconds)", "Renews the stream to recover missed recording notifications."),
        new("MaxConcurrentFetches", 1, 1024, "Concurrent delivery workers", "Per Capture endpoint. Capture has its own independent fetch and decrypt limits."),
        new("PendingQueueCapacity", 1, 65536, "Pending queue capacity (recordings)", "Bounds metadata waiting for workers. Overflow is recovered through reconciliation."),
        new("CaptureInfoTimeoutSeconds", 1, 300, "Capture information timeout (seconds)", "Bounds the initial identity check."),
        new("LiveDeliveryResolveTimeoutSeconds", 1, 300, "Resolution timeout (seconds)", "Bounds each consumer checkpoint RPC."),
        new("BackoffBaseSeconds", 1, 3600, "Initial failure backoff (seconds)", "Initial retry delay after a delivery or discovery failure."),
        new("BackoffMaxSeconds", 1, 86400, "Maximum failure backoff (seconds)", "Upper bound for exponential backoff; server retry-after may be later."),
        new("DiagnosticsIntervalSeconds", 1, 3600, "Diagnostics refresh (seconds)", "Refreshes Capture source diagnostics."),
        new("DiagnosticsTimeoutSeconds", 1, 300, "Diagnostics RPC timeout (seconds)", "Bounds a diagnostics refresh."),
        new("ConfigurationRefreshSeconds", 1, 3600, "Configuration refresh (seconds)", "Requested refresh interval, shortened to at most one-third of the server lease."),
        new("ConfigurationTimeoutSeconds", 1, 300, "Configuration request timeout (seconds)", "Bounds cloud configuration requests, further limited by the active lease."),
        new("KeepAliveIntervalSeconds", 60, 86400, "Transport keepalive interval (seconds)", "Applies to this binding’s gRPC channel. Minimum 60 seconds protects the server from excessive pings."),
        new("KeepAliveTimeoutSeconds", 1, 300, "Transport keepalive timeout (seconds)", "Time allowed for the peer to answer a keepalive ping."),
        new("HealthTimeoutSeconds", 1, 300, "Health request timeout (seconds)", "Bounds health-session and status requests."),
        new("HealthRetrySeconds", 1, 3600, "Health retry interval (seconds)", "Delay after a failed health-session or status request."),
        new("ArchiveParallelBundles", 1, 8, "Archive bundles in parallel", "Per Capture endpoint. Parts within a bundle upload sequentially."),
        new("ArchiveWorkPerSweep", 1, 500, "Archive bundles per sweep", "Bounds archive work started in one reconciliation pass."),
        new("ArchiveRangeBytes", 64 * 1024, 768 * 1024, "Archive read range (bytes)", "Bytes read from Capture per archive range request."),
        new("ArchiveListPageSize", 1, 500, "Archive inventory page size", "Recordings requested per Capture archive inventory page."),
        new("ArchiveBackoffBaseSeconds", 1, 300, "Archive initial backoff (seconds)", "Doubles per failure with full jitter; archive work is never abandoned."),
        new("ArchiveBackoffMaxSeconds", 1, 3600, "Archive maximum backoff (seconds)", "Upper bound for archive retry delay."),
        new("ArchiveSweepIntervalSeconds", 5, 3600, "Archive sweep interval (seconds)", "Re-enumerates Capture archive inventory and due journal work."),
        new("ArchiveDiskCacheMegabytes", 256, 32 * 1024, "Archive cache (MiB)", "Disposable local copy of bytes being uploaded. The archive journal is never evicted."),
        new("ArchiveRpcTimeoutSeconds", 1, 300, "Archive request timeout (seconds)", "Bounds each archive Capture RPC and Connections request."),
        new("ArchiveTrustRefreshSeconds", 60, 86400, "Archive trust refresh (seconds)", "How often the signed key registry is relayed from Connections to Capture.")
    ];

    public static CaptureIngestionOptions Resolve(CaptureIngestionOptions host, IReadOnlyDictionary<string, int>? overrides = null)
    {
        // The JSON round-trip produces a separate instance, so the SetValue calls below change
        // only the result and never the caller's host object.
        var resolved = JsonSerializer.Deserialize<CaptureIngestionOptions>(JsonSerializer.Serialize(host))!;
        // A null overrides argument is treated as empty, so Resolve still copies and validates the
        // host values.
        foreach (var pair in overrides ?? new Dictionary<string, int>())
        {
            // Names match case-sensitively, so "pollintervalseconds" counts as unknown and is
            // rejected.
            var field = Fields.SingleOrDefault(f => f.Name == pair.Key);
            // An override of 0 for PollIntervalSeconds (range 1 to 60) throws, and so does 61.
            if (field is null || pair.Value < field.Min || pair.Value > field.Max)
                throw new PairingException("invalid_advanced_settings", "Check the Advanced setting names and ranges.");
            typeof(CaptureIngestionOptions).GetProperty(field.Name)!.SetValue(resolved, pair.Value);
        }
        // This pass also covers values that came from the host rather than from overrides, but it
        // checks only the floor of 1. A host KeepAliveIntervalSeconds of 30 passes even though its
        // override minimum is 60.
        foreach (var field in Fields)
        {
            // The cast assumes every catalogued property is an int. A property of another type
            // would throw InvalidCastException here rather than PairingException.
            var value = (int)typeof(CaptureIngestionOptions).GetProperty(field.Name)!.GetValue(resolved)!;
            if (value < 1) throw new PairingException("invalid_advanced_settings", $"{field.Name} ({field.Label}) is outside its supported range.");
        }
        // Overrides are applied one at a time, so this check sees the final combination. For
        // example, BackoffBaseSeconds 10 with BackoffMaxSeconds 5 fails.
        if (resolved.BackoffMaxSeconds < resolved.BackoffBaseSeconds)
            throw new PairingException("invalid_advanced_settings", "BackoffMaxSeconds must be at least BackoffBaseSeconds.");
        if (resolved.ArchiveBackoffMaxSeconds < resolved.ArchiveBackoffBaseSeconds)
            throw new PairingException("invalid_advanced_settings", "ArchiveBackoffMaxSeconds must be at least ArchiveBackoffBaseSeconds.");
        // Equal values pass: a timeout of 60 with an interval of 60 is accepted, but 120 with 60
        // is rejected.
        if (resolved.KeepAliveTimeoutSeconds > resolved.KeepAliveIntervalSeconds)
            throw new PairingException("invalid_advanced_settings", "Keepalive timeout cannot exceed its interval.");
        return resolved;
    }

    /// <summary>
    /// Returns an array of anonymous objects typed as object. Current is read from host, and
    /// Default is read from a freshly constructed CaptureIngestionOptions.
    /// </summary>
    public static object Describe(CaptureIngestionOptions host) =>
        Fields.Select(f => new
        {
            f.Name,
            f.Min,
            f.Max,
            f.Label,
            f.Description,
            Current = typeof(CaptureIngestionOptions).GetProperty(f.Name)!.GetValue(host),
            Default = typeof(CaptureIngestionOptions).GetProperty(f.Name)!.GetValue(new CaptureIngestionOptions())
        }).ToArray();
}
