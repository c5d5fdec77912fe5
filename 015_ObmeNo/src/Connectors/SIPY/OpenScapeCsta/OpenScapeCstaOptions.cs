/*
 * Holds the settings for the direct-wire OpenScape CSTA processor: position source, address and
 * port filters, and numeric limits with their defaults. The configuration resolver binds these
 * values, clears filters through the internal methods, validates them and sets Enabled.
 * ToProcessorOptions then passes the numeric limits on to the processor. UsesAgentFeed is true
 * only for agent_id with a non-blank feed address or a feed port above zero. For example, agent_id
 * with no feed addresses and port 0 gives false.
 */
namespace ObmeNo.Connectors.SIPY.OpenScapeCsta;

/// <summary>Connector options for the direct-wire OpenScape CSTA processor.</summary>
public sealed class OpenScapeCstaOptions
{
    /// <summary>
    /// These backing fields let the internal clear methods reset the ports to zero after
    /// construction, which init-only properties cannot do.
    /// </summary>
    private int _port;
    private int _agentFeedPort;

    /// <summary>Canonical configured OpenScape call identifier source.</summary>
    public const string AgentIdPositionIdentifier = "agent_id";

    /// <summary>Deliberate subscriber-number fallback configured as subscriber_number.</summary>
    public const string SubscriberNumberPositionIdentifier = "subscriber_number";

    public const int DefaultMaximumRecordBytes = 1_048_576;
    /// <summary>
    /// This is twice the default record size, so the defaults meet the rule that buffered bytes per
    /// stream must be at least the record size.
    /// </summary>
    public const int DefaultMaximumBufferedBytesPerStream = 2_097_152;
    public const int DefaultMaximumXmlDepth = 64;
    public const int DefaultStreamIdleTimeoutSeconds = 30;
    /// <summary>
    /// 14,400 seconds is four hours.
    /// </summary>
    public const int DefaultCallStateTtlSeconds = 14_400;
    public const int DefaultCompletedCallStateTtlSeconds = 60;
    public const int DefaultPendingTransactionTtlSeconds = 30;
    /// <summary>
    /// The default is above the validated minimum of 250 calls.
    /// </summary>
    public const int DefaultMaximumCalls = 1_024;
    public const int DefaultMaximumPendingTransactions = 2_048;
    public const int DefaultSubscriptionCapacity = 4_096;
    public const int DefaultCleanupIntervalSeconds = 5;
    internal const int DefaultCorrelationWindowSeconds = 60;
    internal const int DefaultInitializationWaitMilliseconds = 2_000;

    /// <summary>True when CSTA was explicitly selected and wire capture is the audio source.</summary>
    public bool Enabled { get; internal set; }

    private string _positionIdentifier = AgentIdPositionIdentifier;
    public string PositionIdentifier
    {
        get => _positionIdentifier;
        // The value is trimmed, and null is stored as empty. The resolver later accepts only
        // agent_id or subscriber_number, ignoring case.
        init => _positionIdentifier = value?.Trim() ?? string.Empty;
    }

    /// <summary>Empty means all server addresses.</summary>
    public List<string> ServerIpAddresses { get; init; } = [];

    /// <summary>Empty means all client addresses.</summary>
    public List<string> ClientIpAddresses { get; init; } = [];

    /// <summary>Agent feed server addresses; empty means all addresses.</summary>
    public List<string> AgentFeedServerIpAddresses { get; init; } = [];

    /// <summary>Validated agent feed TCP port, or zero to allow any port.</summary>
    public int AgentFeedPort
    {
        get => _agentFeedPort;
        init => _agentFeedPort = value;
    }

    /// <summary>True when agent_id positions are read from a configured agent feed.</summary>
    internal bool UsesAgentFeed => PositionIdentifier.Equals(
        AgentIdPositionIdentifier,
        StringComparison.OrdinalIgnoreCase) &&
        (AgentFeedServerIpAddresses.Any(address => !string.IsNullOrWhiteSpace(address)) ||
            AgentFeedPort > 0);

    /// <summary>Validated single CSTA TCP port, or zero to allow any port.</summary>
    public int Port
    {
        get => _port;
        init => _port = value;
    }

    /// <summary>
    /// Zero means no port filter. The resolver calls this when Port is explicitly blank.
    /// </summary>
    internal void ClearPortFilter()
    {
        _port = 0;
    }

    internal void ClearAgentFeedPortFilter()
    {
        _agentFeedPort = 0;
    }

    /// <summary>
    /// Each limit starts at its default constant. The resolver checks the configured text against
    /// ranges, for example MaximumXmlDepth from 1 through 1024.
    /// </summary>
    public int MaximumRecordBytes { get; init; } = DefaultMaximumRecordBytes;
    public int MaximumBufferedBytesPerStream { get; init; } = DefaultMaximumBufferedBytesPerStream;
    public int MaximumXmlDepth { get; init; } = DefaultMaximumXmlDepth;
    public int StreamIdleTimeoutSeconds { get; init; } = DefaultStreamIdleTimeoutSeconds;
    public int CallStateTtlSeconds { get; init; } = DefaultCallStateTtlSeconds;
    public int CompletedCallStateTtlSeconds { get; init; } = DefaultCompletedCallStateTtlSeconds;
    public int PendingTransactionTtlSeconds { get; init; } = DefaultPendingTransactionTtlSeconds;
    public int MaximumCalls { get; init; } = DefaultMaximumCalls;
    public int MaximumPendingTransactions { get; init; } = DefaultMaximumPendingTransactions;
    public int SubscriptionCapacity { get; init; } = DefaultSubscriptionCapacity;
    public int CleanupIntervalSeconds { get; init; } = DefaultCleanupIntervalSeconds;
    internal int CorrelationWindowSeconds { get; init; } = DefaultCorrelationWindowSeconds;
    internal int InitializationWaitMilliseconds { get; init; } = DefaultInitializationWaitMilliseconds;
    /// <summary>
    /// Copies only the ten numeric limits listed. The filters, position settings,
    /// SubscriptionCapacity and the two internal timing values stay on this object.
    /// </summary>
    internal SolleVia.OpenScape.Csta.OpenScapeCstaProcessorOptions ToProcessorOptions() => new()
    {
        MaximumRecordBytes = MaximumRecordBytes,
        MaximumBufferedBytesPerStream = MaximumBufferedBytesPerStream,
        MaximumXmlDepth = MaximumXmlDepth,
        StreamIdleTimeoutSeconds = StreamIdleTimeoutSeconds,
        CallStateTtlSeconds = CallStateTtlSeconds,
        CompletedCallStateTtlSeconds = CompletedCallStateTtlSeconds,
        PendingTransactionTtlSeconds = PendingTransactionTtlSeconds,
        MaximumCalls = MaximumCalls,
        MaximumPendingTransactions = MaximumPendingTransactions,
        CleanupIntervalSeconds = CleanupIntervalSeconds,
    };
}
