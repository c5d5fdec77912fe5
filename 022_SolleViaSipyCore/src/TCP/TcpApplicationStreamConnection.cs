namespace SolleVia.Sipy.Core.TCP;

using System.Net;

/// <summary>
/// Represents the endpoints and generation of an application stream connection.
/// </summary>
public sealed record TcpApplicationStreamConnection(
    IPAddress SourceAddress,
    ushort SourcePort,
    IPAddress DestinationAddress,
    ushort DestinationPort,
    long Generation);
