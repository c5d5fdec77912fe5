namespace SolleVia.Acquisition;

/// <summary>Provenance of a packet timestamp.</summary>
public enum PacketTimestampOrigin
{
    /// <summary>
    /// Zero is the default, so an unset origin reads as CaptureFile.
    /// </summary>
    CaptureFile = 0,
    LiveDevice = 1,
}
