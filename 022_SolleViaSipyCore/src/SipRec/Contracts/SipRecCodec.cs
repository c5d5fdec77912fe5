namespace SolleVia.Sipy.Core.SipRec.Contracts;

/// <summary>
/// Negotiated or observed RTP audio-codec metadata.
/// </summary>
public sealed record SipRecCodec
{
    /// <summary>
    /// Gets the RTP payload type.
    /// </summary>
    public byte PayloadType { get; }

    /// <summary>
    /// Gets the optional codec or encoding name.
    /// </summary>
    public string? Name { get; }

    /// <summary>
    /// Gets the optional RTP clock rate in hertz.
    /// </summary>
    public int? ClockRate { get; }

    /// <summary>
    /// Gets the optional channel count.
    /// </summary>
    public int? Channels { get; }

    /// <summary>
    /// Initializes a new instance of the <see cref="SipRecCodec"/> class.
    /// </summary>
    /// <param name="payloadType">The RTP payload type.</param>
    /// <param name="name">The optional codec or encoding name.</param>
    /// <param name="clockRate">The optional RTP clock rate.</param>
    /// <param name="channels">The optional channel count.</param>
    /// <exception cref="ArgumentOutOfRangeException">A numeric value was not positive.</exception>
    public SipRecCodec(byte payloadType, string? name = null, int? clockRate = null, int? channels = null)
    {
        // byte allows up to 255, but the RTP payload type field has seven bits, so 128–255 are
        // refused.
        if (payloadType > 127)
            throw new ArgumentOutOfRangeException(nameof(payloadType), "RTP payload type must be between 0 and 127.");
        // A null clock rate passes, because the pattern only matches a present value of zero or
        // below.
        if (clockRate is <= 0)
            throw new ArgumentOutOfRangeException(nameof(clockRate), "Codec clock rate must be greater than zero.");
        // Channels follow the same rule: null is allowed, and 0 or negative counts are rejected.
        if (channels is <= 0)
            throw new ArgumentOutOfRangeException(nameof(channels), "Codec channel count must be greater than zero.");

        PayloadType = payloadType;
        Name = ContractGuard.Optional(name);
        ClockRate = clockRate;
        Channels = channels;
    }
}
