using SolleVia.SipRec.Core.SessionFlavors;
using System.Net;
using System.Security.Cryptography.X509Certificates;

namespace SolleVia.SipRec.Core.Server;

/// <summary>
/// Static configuration for an embeddable SIPREC listener.
/// </summary>
/// <param name="sipListenPort">TCP and UDP SIP listen port.</param>
/// <param name="rtpPortRangeStart">First local RTP port in the allocation range.</param>
/// <param name="rtpPortRangeEnd">Last local RTP port in the allocation range.</param>
/// <param name="advertisedAddress">IPv4 or IPv6 address placed in generated SDP.</param>
/// <param name="sourceFlavor">Expected SIPREC producer dialect.</param>
/// <param name="sessionTimeout">Maximum lifetime for a tracked dialog and its allocated ports.</param>
/// <param name="tlsListener">Optional independent mutual-TLS SIP listener.</param>
/// <param name="sessionCleanupInterval">Period between timeout cleanup passes.</param>
/// <param name="emitRawSignalingObservations">
/// Whether raw SIP signaling observations are emitted with source addresses, Call-IDs, local
/// dialog tags, and sanitized raw messages.
/// </param>
public sealed class SipRecServerOptions
{
    /// <summary>Default SIPREC dialog timeout.</summary>
    public static TimeSpan DefaultSessionTimeout { get; } = TimeSpan.FromMinutes(5);

    /// <summary>Default cleanup interval.</summary>
    public static TimeSpan DefaultSessionCleanupInterval { get; } = TimeSpan.FromMinutes(1);

    /// <summary>Minimum accepted cleanup interval.</summary>
    public static TimeSpan MinimumSessionCleanupInterval { get; } = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Defaults flavor auto-detection on; use the longer overload to turn it off.
    /// </summary>
    public SipRecServerOptions(
        int sipListenPort,
        int rtpPortRangeStart,
        int rtpPortRangeEnd,
        IPAddress advertisedAddress,
        SipRecSessionFlavor sourceFlavor = SipRecSessionFlavor.Generic,
        TimeSpan? sessionTimeout = null,
        SipRecTlsListenerOptions? tlsListener = null,
        TimeSpan? sessionCleanupInterval = null,
        bool emitRawSignalingObservations = false)
        : this(
            sipListenPort,
            rtpPortRangeStart,
            rtpPortRangeEnd,
            advertisedAddress,
            sourceFlavor,
            sessionTimeout,
            tlsListener,
            sessionCleanupInterval,
            emitRawSignalingObservations,
            autoDetectSourceFlavor: true)
    {
    }

    /// <summary>Initializes an options instance with optional explicit flavor detection.</summary>
    /// <param name="autoDetectSourceFlavor">
    /// Whether each inbound INVITE can select BroadWorks or Avaya before applying the configured
    /// fallback flavor; Generic preserves historical behavioral detection.
    /// </param>
    public SipRecServerOptions(
        int sipListenPort,
        int rtpPortRangeStart,
        int rtpPortRangeEnd,
        IPAddress advertisedAddress,
        SipRecSessionFlavor sourceFlavor,
        TimeSpan? sessionTimeout,
        SipRecTlsListenerOptions? tlsListener,
        TimeSpan? sessionCleanupInterval,
        bool emitRawSignalingObservations,
        bool autoDetectSourceFlavor)
    {
        // Every port must lie in 1..65535; zero is rejected, so an ephemeral port cannot be
        // requested.
        ValidatePort(sipListenPort, nameof(sipListenPort));
        ValidatePort(rtpPortRangeStart, nameof(rtpPortRangeStart));
        ValidatePort(rtpPortRangeEnd, nameof(rtpPortRangeEnd));

        // Start equal to end is allowed and gives a one-port range, since both bounds are
        // inclusive.
        if (rtpPortRangeStart > rtpPortRangeEnd)
        {
            throw new ArgumentException(
                "The RTP port-range start cannot be greater than its end.",
                nameof(rtpPortRangeStart));
        }

        // Guards against out-of-range casts such as (SipRecSessionFlavor)99.
        if (!Enum.IsDefined(sourceFlavor))
        {
            throw new ArgumentOutOfRangeException(nameof(sourceFlavor));
        }

        // A null timeout takes the five-minute default; zero or negative values are rejected, not
        // treated as "no timeout".
        TimeSpan timeout = sessionTimeout ?? DefaultSessionTimeout;
        if (timeout <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(
                nameof(sessionTimeout),
                "The SIPREC session timeout must be greater than zero.");
        }

        // Null takes the one-minute default; anything below one second is rejected, so an explicit
        // TimeSpan.Zero throws.
        TimeSpan cleanup = sessionCleanupInterval ?? DefaultSessionCleanupInterval;
        if (cleanup < MinimumSessionCleanupInterval)
        {
            throw new ArgumentOutOfRangeException(
                nameof(sessionCleanupInterval),
                $"The SIPREC session cleanup interval must be at least {MinimumSessionCleanupInterval.TotalSeconds} seconds.");
        }

        SipListenPort = sipListenPort;
        RtpPortRangeStart = rtpPortRangeStart;
        RtpPortRangeEnd = rtpPortRangeEnd;
        // The address is stored as given, without a null or address-family check.
        AdvertisedAddress = advertisedAddress;
        SourceFlavor = sourceFlavor;
        SessionTimeout = timeout;
        SessionCleanupInterval = cleanup;
        TlsListener = tlsListener;
        EmitRawSignalingObservations = emitRawSignalingObservations;
        AutoDetectSourceFlavor = autoDetectSourceFlavor;
    }

    /// <summary>Gets the TCP SIP listen port.</summary>
    public int SipListenPort { get; }

    /// <summary>Gets the inclusive RTP range start.</summary>
    public int RtpPortRangeStart { get; }

    /// <summary>Gets the inclusive RTP range end.</summary>
    public int RtpPortRangeEnd { get; }

    /// <summary>Gets the advertised IPv4 or IPv6 address.</summary>
    public IPAddress AdvertisedAddress { get; }

    /// <summary>Gets the configured SIPREC source flavor.</summary>
    public SipRecSessionFlavor SourceFlavor { get; }

    /// <summary>
    /// Gets whether per-dialog flavor detection can override <see cref="SourceFlavor" />.
    /// </summary>
    public bool AutoDetectSourceFlavor { get; }

    /// <summary>Gets the dialog timeout.</summary>
    public TimeSpan SessionTimeout { get; }

    /// <summary>Gets the cleanup pass interval.</summary>
    public TimeSpan SessionCleanupInterval { get; }

    /// <summary>Gets the optional independent mutual-TLS SIP listener.</summary>
    public SipRecTlsListenerOptions? TlsListener { get; }

    /// <summary>Gets whether raw SIP signaling observations include source addresses, Call-IDs,
    /// local dialog tags, and sanitized raw messages.</summary>
    public bool EmitRawSignalingObservations { get; }

    /// <summary>Gets or initializes offer-only, answer-only, or bidirectional SDP SRTP offers.</summary>
    public SipRecSrtpMode SrtpMode
    {
        get;
        // Validated in the init accessor because the constructors do not take this value; an
        // undefined enum value throws at object-initializer time.
        init
        {
            if (!Enum.IsDefined(value))
            {
                throw new ArgumentOutOfRangeException(nameof(value));
            }

            field = value;
        }
    }

    private static void ValidatePort(int port, string parameterName)
    {
        // Matches the 1..65535 rule also applied by SipRecTlsListenerOptions.
        if (port is <= 0 or > 65_535)
        {
            throw new ArgumentOutOfRangeException(parameterName, "Ports must be between 1 and 65535.");
        }
    }
}
