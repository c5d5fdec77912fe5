using System.Net;

namespace SolleVia.Pelvirel.Options;

/// <summary>
/// Immutable static console mapping with a fail-closed validation helper.
/// </summary>
/// <param name="PositionId">LRDI position that owns the console.</param>
/// <param name="ConsoleIp">Concrete IPv4 or IPv6 console address.</param>
/// <param name="ConsolePort">SIP port that exactly identifies the console.</param>
public sealed record StaticConsoleMapping
{
    public required string PositionId { get; init; }

    public required string ConsoleIp { get; init; }

    public required int ConsolePort { get; init; }

    /// <summary>
    /// Returns the accepted mappings in input order with ConsoleIp rewritten to its parsed
    /// canonical form. Any bad entry throws, so a config never runs with only some of its mappings.
    /// </summary>
    public static IReadOnlyList<StaticConsoleMapping> Validate(
        IEnumerable<StaticConsoleMapping> mappings,
        int lrdiPort)
    {
        // PositionId matches ordinally, so "Pos1" and "pos1" count as two different positions.
        HashSet<string> positions = new(StringComparer.Ordinal);
        // Endpoint keys use the canonical address text, so two spellings of one address collide
        // and count as duplicates.
        HashSet<(string Ip, int Port)> endpoints = [];
        List<StaticConsoleMapping> captured = [];

        // A null element fails the first check below, so the whole list is rejected instead of the
        // entry being skipped.
        foreach (StaticConsoleMapping? mapping in mappings)
        {
            // The wildcard addresses are refused because they do not name one console. A port
            // equal to the LRDI listener port is refused so that console and LRDI traffic cannot
            // share an endpoint.
            if (mapping is null
                || string.IsNullOrWhiteSpace(mapping.PositionId)
                || mapping.PositionId != mapping.PositionId.Trim()
                || !IPAddress.TryParse(mapping.ConsoleIp, out IPAddress? address)
                || address.Equals(IPAddress.Any)
                || address.Equals(IPAddress.IPv6Any)
                || mapping.ConsolePort is < 1 or > 65535
                || mapping.ConsolePort == lrdiPort)
            {
                throw new ArgumentException(
                    "Each static console mapping needs a PositionId, a concrete IP address, and " +
                    "a valid console port distinct from the LRDI port.");
            }

            // Normalizing before the duplicate check means an IPv6 address written in two
            // notations reaches the endpoint set as the same string.
            StaticConsoleMapping normalized = mapping with { ConsoleIp = address.ToString() };
            if (!positions.Add(normalized.PositionId)
                || !endpoints.Add((normalized.ConsoleIp, normalized.ConsolePort)))
            {
                throw new ArgumentException(
                    "Static console mappings must have unique position IDs and console endpoints.");
            }

            captured.Add(normalized);
            // This check runs after the add, so the 1025th valid mapping is the one that throws.
            // Exactly 1024 mappings pass.
            if (captured.Count > 1024)
            {
                throw new ArgumentException("At most 1024 static console mappings are supported per connector.");
            }
        }

        // An empty input and one made only of whitespace-free but unusable entries both end here
        // or above. Static capture never starts with an empty map.
        if (captured.Count == 0)
        {
            throw new ArgumentException("Static capture requires at least one console mapping.");
        }

        return captured;
    }
}

/// <summary>
/// Configuration options for the Pelvirel phone extension plugin.
/// </summary>
public class PelvirelOptions
{
    /// <summary>
    /// Whether the Pelvirel extension is enabled
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Run the default LRDI listener or the no-LRDI static-console mode.
    /// </summary>
    public PelvirelCaptureMode CaptureMode { get; set; }

    /// <summary>
    /// LRDI TCP listener configuration
    /// </summary>
    public LrdiListenerOptions LrdiListener { get; set; } = new();

    /// <summary>
    /// SIP header name that contains the W position identifier (e.g., "X-MaxCT-GUID")
    /// </summary>
    public string SipToLrdiHeaderName { get; set; } = "X-MaxCT-GUID";

    /// <summary>
    /// Circular RTP buffer size in seconds (default: 10 seconds)
    /// </summary>
    public int RtpBufferSeconds { get; set; } = 10;

    /// <summary>
    /// Time window for correlating early LRDI records - CAD, info, subscriber with None position (default: 1 hour).
    /// These early LRDIs (before position assignment) are correlated to Full Duplex calls on the same console endpoint.
    /// </summary>
    public int CorrelationWindowSeconds { get; set; } = 3600;

    /// <summary>
    /// Session timeout in minutes - how long to keep session alive (default: 480 min = 8 hours).
    /// Used by RtpBuffer cleanup service to prevent memory leaks from abandoned sessions.
    /// </summary>
    public int SessionTimeoutMinutes { get; set; } = 480;

    /// <summary>
    /// Call timeout in minutes - how long a call can remain active without a Stop (default: 120 min = 2 hours).
    /// Used by PelvirelStateService to detect orphaned calls and prevent memory leaks.
    /// </summary>
    public int CallTimeoutMinutes { get; set; } = 120;

    /// <summary>
    /// Whether to emit RTP events to the event bus (default: true)
    /// </summary>
    public bool EnableRtpEventEmission { get; set; } = true;

    /// <summary>
    /// Event queue type (default: InMemory)
    /// </summary>
    public string EventQueueType { get; set; } = "InMemory";

    /// <summary>
    /// Seconds a static-mode call stays pending so that repeated SIP signals from one endpoint reuse the same WAV-P context. Default: 1 second.
    /// </summary>
    public double StaticOrderingWindowSeconds { get; set; } = 1.0;

    /// <summary>
    /// Optional console-IP/port to position mappings used only by <see cref="PelvirelCaptureMode.StaticConsoleMap"/>.
    /// </summary>
    public List<StaticConsoleMapping> ConsoleMappings { get; set; } = [];

    /// <summary>
    /// Whether sipy is allowed to prepare Prerollator LIST_* commands and append AudioFileOutput
    /// metadata for this connector. Disabled by default so deployments can opt out explicitly.
    /// </summary>
    public bool EnableAudioFileOutput { get; set; }

    /// <summary>
    /// RTP timeout check interval in seconds (default: 60 seconds)
    /// </summary>
    public int TimeoutCheckIntervalSeconds { get; set; } = 60;
}
