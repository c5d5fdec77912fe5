namespace SolleVia.Pelvirel.Models;

/// <summary>
/// RTP endpoint connection information captured from SIP signaling (SDP).
/// </summary>
/// <remarks>
/// This class represents RTP endpoint metadata extracted from SIP INVITE/200 OK responses.
/// It is distinct from the deprecated <c>RtpStreamInfo</c> enumeration type, which was
/// designed for stream-type identification (Register, Voice, etc.).
/// </remarks>
public class RtpEndpointInfo
{
    /// <summary>IPv4 or IPv6 address from SDP connection line (c=)</summary>
    public required string IpAddress { get; set; }

    /// <summary>UDP port from SDP media description (m=audio)</summary>
    public required ushort Port { get; set; }

    /// <summary>RTP SSRC (Synchronization Source) identifier - may be captured later from RTP stream</summary>
    public uint? Ssrc { get; set; }

    /// <summary>Codec name from SDP (optional, e.g., "G.711 PCMU" or "opus")</summary>
    public string? Codec { get; set; }

    public override string ToString() =>
        $"{IpAddress}:{Port}" +
        (Ssrc.HasValue ? $" (SSRC={Ssrc})" : "") +
        (!string.IsNullOrWhiteSpace(Codec) ? " (Codec=" + Codec + ")" : "");
}
