namespace SolleVia.Sipy.Core.TCP;

using System.Net;

/// <summary>
/// Represents a filtering specification for TCP application stream connections.
/// </summary>
/// <remarks>This class is used to define criteria for selecting TCP connections based on source and destination
/// IP addresses, ports, and direction. By default, reverse direction traffic is not included in matches. Use the static
/// methods to create common filter configurations, or set individual properties for custom filtering.</remarks>
public sealed class TcpApplicationStreamFilter
{
    /// <summary>
    /// Gets a value indicating whether connections in the reverse direction also match the filter.
    /// </summary>
    public bool IncludeReverseDirection { get; init; }

    /// <summary>
    /// Gets the IP address of the destination for outbound data packets.
    /// </summary>
    public IPAddress? DestinationAddress { get; init; }

    /// <summary>
    /// Gets the network port number of the destination endpoint for the connection.
    /// </summary>
    public ushort? DestinationPort { get; init; }

    /// <summary>
    /// Gets the IP address of the source endpoint for the application stream connection.
    /// </summary>
    public IPAddress? SourceAddress { get; init; }

    /// <summary>
    /// Gets the source port for the application stream, if specified.
    /// </summary>
    public ushort? SourcePort { get; init; }

    /// <summary>
    /// Creates a new instance of TcpApplicationStreamFilter that filters connections by the specified port number.
    /// </summary>
    /// <param name="port">The port number used to filter TCP application stream connections. Both source and destination ports will be
    /// matched against this value.</param>
    /// <returns>A TcpApplicationStreamFilter instance configured to match connections for the specified port, also enabling
    /// reverse direction matching.</returns>
    public static TcpApplicationStreamFilter ForPort(ushort port) => new()
    {
        SourcePort = port,
        IncludeReverseDirection = true
    };

    /// <summary>
    /// Creates a new instance of TcpApplicationStreamFilter that allows all TCP application stream connections.
    /// </summary>
    /// <returns>A TcpApplicationStreamFilter instance that permits all connections.</returns>
    public static TcpApplicationStreamFilter All() => new();

    /// <summary>
    /// Determines whether the specified TCP application stream connection matches the criteria defined in the current
    /// filter.
    /// </summary>
    /// <remarks>The filter supports matching connections in either direction if the filter is configured to
    /// include reverse directions. Matching checks fields such as source and destination addresses.</remarks>
    public bool Matches(TcpApplicationStreamConnection connection) =>
        MatchesDirection(
            connection.SourceAddress,
            connection.SourcePort,
            connection.DestinationAddress,
            connection.DestinationPort) ||
        (IncludeReverseDirection && MatchesDirection(
            connection.DestinationAddress,
            connection.DestinationPort,
            connection.SourceAddress,
            connection.SourcePort));

    internal bool Matches(
        IPAddress sourceAddress,
        ushort sourcePort,
        IPAddress destinationAddress,
        ushort destinationPort) =>
        MatchesDirection(sourceAddress, sourcePort, destinationAddress, destinationPort) ||
        (IncludeReverseDirection && MatchesDirection(destinationAddress, destinationPort, sourceAddress, sourcePort));

    /// <summary>
    /// Evaluates whether the specified source and destination endpoints match the filter's criteria for source and
    /// destination addresses and ports.
    /// </summary>
    /// <param name="sourceAddress">The IP address of the source endpoint to check against the filter.</param>
    /// <param name="sourcePort">The port number of the source endpoint to check against the filter.</param>
    /// <param name="destinationAddress">The IP address of the destination endpoint to check against the filter.</param>
    /// <param name="destinationPort">The port number of the destination endpoint to check against the filter.</param>
    /// <returns>true if the provided endpoints match all filter criteria; otherwise, false.</returns>
    private bool MatchesDirection(
        IPAddress sourceAddress,
        ushort sourcePort,
        IPAddress destinationAddress,
        ushort destinationPort) =>
        (SourceAddress is null || SourceAddress.Equals(sourceAddress)) &&
        (!SourcePort.HasValue || SourcePort.Value == sourcePort) &&
        (DestinationAddress is null || DestinationAddress.Equals(destinationAddress)) &&
        (!DestinationPort.HasValue || DestinationPort.Value == destinationPort);
}
