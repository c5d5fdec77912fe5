using System.Net;

namespace SolleVia.Sipy.Core.Options;

public sealed class RTPOptions
{
    /// <summary>
    /// One shared empty instance is assigned wherever no PBX addresses are in effect.
    /// </summary>
    internal static readonly IReadOnlySet<IPAddress> EmptyPbxAddresses = new HashSet<IPAddress>();

    public int MaxPacketsInBuffer { get; init; } = 256;
    public bool EnableDynamicEndpointRebinding { get; init; } = false;

    /// <summary>
    /// When enabled, only RTP media flowing *into* one of the configured PBX IP addresses is captured.
    /// Outbound endpoint packets from those PBX IPs are ignored. Requires <see cref="PbxIpAddresses"/>.
    /// </summary>
    internal bool EnablePbxIngressOnlyRecording { get; set; }

    /// <summary>
    /// IP addresses of the PBX (or PBX cluster). Used with <see cref="EnablePbxIngressOnlyRecording"/>.
    /// Each entry must be a valid IPv4 or IPv6 address string.
    /// </summary>
    public List<string> PbxIpAddresses { get; init; } = [];

    /// <summary>
    /// This holds the parsed form of PbxIpAddresses. It is empty whenever ingress-only recording is
    /// off.
    /// </summary>
    internal IReadOnlySet<IPAddress> ParsedPbxIngressAddresses { get; set; } = EmptyPbxAddresses;
}
