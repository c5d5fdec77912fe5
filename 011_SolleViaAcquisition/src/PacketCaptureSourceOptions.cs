namespace SolleVia.Acquisition;

/// <summary>Configuration for requesting live or file-replay packet capture.</summary>
/// <remarks>
/// <para><see cref="SourceId"/> is required. Live devices also require <see cref="Filter"/> unless <see cref="RequireFilter"/> is disabled.</para>
/// </remarks>
public sealed record PacketCaptureSourceOptions
{
    /// <summary>Default native capture buffer for live adapters.</summary>
    public const int DefaultKernelBufferSizeBytes = 16 * 1024 * 1024;

    /// <summary>Bytes requested from the native capture subsystem.</summary>
    public int KernelBufferSizeBytes { get; init; } = DefaultKernelBufferSizeBytes;

    /// <summary>Whether live adapters are opened in promiscuous mode.</summary>
    public bool PromiscuousMode { get; init; } = true;

    /// <summary>Millisecond read timeout for live devices.</summary>
    public int ReadTimeoutMilliseconds { get; init; } = 1000;

    /// <summary>Whether live capture asks the native capture driver for timestamps synchronized with the host clock.</summary>
    public bool RequestSynchronizedClock { get; init; } = true;


    /// <summary>Application-defined stable identity copied onto every packet.</summary>
    public string SourceId { get; init; } = "";

    /// <summary>Optional BPF expression pushed into native matching. Required for live devices by default.</summary>
    public string? Filter { get; init; }

    /// <summary>Whether <see cref="Filter"/> is also applied to saved-file replay. Defaults to true so both source kinds match.</summary>
    public bool ApplyFilterToFiles { get; init; } = true;

    /// <summary>Whether live capture rejects an absent or blank <see cref="Filter"/>.</summary>
    public bool RequireFilter { get; init; } = true;

    /// <summary>Optional lower bound for recorded timestamp gaps between replayed packets.
    /// Gaps greater than or equal to the threshold are skipped during replay.</summary>
    public TimeSpan? SkipReplayGapsAtLeast { get; init; }
}
