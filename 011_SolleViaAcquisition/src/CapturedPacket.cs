namespace SolleVia.Acquisition;

/// <summary>Represents an immutable packet emitted by a capture source.</summary>
/// <remarks>
/// <para>
/// All packets contain their original wire bytes exposed immutably via <see cref="Bytes"/>.
/// The original <see cref="SharpPcap.RawCapture"/> is kept internally and is not exposed.
/// </para>
/// </remarks>
public sealed class CapturedPacket
{
    /// <summary>
    /// Held by reference and never copied here. Callers must not change the array after
    /// construction, because Bytes exposes it directly.
    /// </summary>
    private readonly byte[] _bytes;
    private readonly SharpPcap.RawCapture? _nativeCapture;

    internal CapturedPacket(byte[] bytes, int linkType, ulong seconds, decimal fractionalSeconds,
        uint? wireLength, string device, Guid session, long sequence, bool isFile,
        PacketTimestampPrecision precision, string sourceId, SharpPcap.RawCapture? nativeCapture = null)
    {
        _bytes = bytes;
        _nativeCapture = nativeCapture;
        LinkLayerType = linkType;
        TimestampSeconds = seconds;
        TimestampFractionalSeconds = fractionalSeconds;
        WireLength = wireLength;
        DeviceName = device;
        SourceId = sourceId;
        TimestampPrecision = precision;
        SessionId = session;
        Sequence = sequence;
        TimestampOrigin = isFile ? PacketTimestampOrigin.CaptureFile : PacketTimestampOrigin.LiveDevice;
        // Host clock at construction, independent of the capture timestamp fields.
        ReceivedAt = DateTimeOffset.UtcNow;
    }

    /// <summary>Gets the complete packet bytes.</summary>
    public ReadOnlyMemory<byte> Bytes => _bytes;

    /// <summary>
    /// Returns the stored native capture when it agrees with WireLength. Otherwise it builds a new
    /// one from this packet's own fields.
    /// </summary>
    internal SharpPcap.RawCapture ToNativeCapture()
    {
        // RawCapture takes an int length, so wire lengths above int.MaxValue become null instead
        // of wrapping negative.
        int? nativeWireLength = WireLength is > int.MaxValue ? null : (int?)WireLength;
        SharpPcap.RawCapture? native = _nativeCapture;
        // A null WireLength keeps the native capture as is. Only a differing length forces a copy,
        // which keeps the link type and timeval but uses these bytes.
        if (native != null)
            return nativeWireLength is { } w && native.PacketLength != w
                ? new SharpPcap.RawCapture(native.LinkLayerType, native.Timeval, _bytes, nativeWireLength)
                : native;

        // Unknown precision is scaled as nanoseconds. Example: 0.000123 s gives 123 µs or 123000
        // ns, and the decimal-to-ulong cast truncates any remainder.
        bool microseconds = TimestampPrecision == PacketTimestampPrecision.Microsecond;
        return new SharpPcap.RawCapture(
            (PacketDotNet.LinkLayers)(ushort)LinkLayerType,
            new SharpPcap.PosixTimeval(TimestampSeconds,
                (ulong)(TimestampFractionalSeconds * (microseconds ? 1_000_000m : 1_000_000_000m)),
                microseconds
                    ? SharpPcap.TimestampResolution.Microsecond
                    : SharpPcap.TimestampResolution.Nanosecond), _bytes, nativeWireLength);
    }

    /// <summary>Libpcap DLT link-layer type.</summary>
    public int LinkLayerType { get; }

    /// <summary>Whole seconds from the native timestamp.</summary>
    public ulong TimestampSeconds { get; }

    /// <summary>Fractional seconds in [0, 1).</summary>
    public decimal TimestampFractionalSeconds { get; }

    /// <summary>Fractional seconds expressed in whole microseconds.</summary>
    public ulong TimestampMicroseconds => (ulong)(TimestampFractionalSeconds * 1_000_000m);

    /// <summary>Resolution of the packet timestamp.</summary>
    public PacketTimestampPrecision TimestampPrecision { get; }
    /// <summary>Precision originally reported by the native capture; not currently known.</summary>
    public PacketTimestampPrecision OriginalTimestampPrecision => PacketTimestampPrecision.Unknown;
    /// <summary>Provenance of the timestamp.</summary>
    public PacketTimestampOrigin TimestampOrigin { get; }

    /// <summary>Instant the packet was created on the host. This is not its capture timestamp.</summary>
    public DateTimeOffset ReceivedAt { get; }

    /// <summary>Name of the device that captured the packet.</summary>
    public string DeviceName { get; }

    /// <summary>The stable application-defined identity of the capture attachment.</summary>
    public string SourceId { get; }

    /// <summary>Identifies the capture session that emitted this packet.</summary>
    public Guid SessionId { get; }

    /// <summary>Sequence number within the capture session.</summary>
    public long Sequence { get; }

    /// <summary>Captured byte count, independent of native wire length.</summary>
    public int CapturedLength => _bytes.Length;

    /// <summary>Original packet length on the wire, when supplied by the native capture.</summary>
    public uint? WireLength { get; }
}
