namespace SolleVia.Acquisition;

/// <summary>Resolution of a packet timestamp.</summary>
public enum PacketTimestampPrecision
{
    /// <summary>
    /// Zero is the default. OriginalTimestampPrecision always reports this value.
    /// </summary>
    Unknown = 0,
    Microsecond = 1,
    Nanosecond = 2,
}
