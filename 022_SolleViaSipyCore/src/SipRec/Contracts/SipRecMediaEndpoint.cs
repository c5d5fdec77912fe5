using System.Net;

namespace SolleVia.Sipy.Core.SipRec.Contracts;

/// <summary>
/// Network endpoint and intended payload direction for SIPREC media.
/// </summary>
public sealed record SipRecMediaEndpoint
{
    /// <summary>
    /// Gets the IPv4 or IPv6 address.
    /// </summary>
    public string IpAddress { get; }

    /// <summary>
    /// Gets the UDP port.
    /// </summary>
    public ushort Port { get; }

    /// <summary>
    /// Gets the media direction associated with this endpoint.
    /// </summary>
    public SipRecMediaDirection Direction { get; }

    /// <summary>
    /// Initializes a new instance of the <see cref="SipRecMediaEndpoint"/> class.
    /// </summary>
    /// <param name="ipAddress">The IPv4 or IPv6 address.</param>
    /// <param name="port">The UDP port.</param>
    /// <param name="direction">The media direction.</param>
    /// <exception cref="ArgumentException">The address was malformed.</exception>
    /// <exception cref="ArgumentOutOfRangeException">The port was zero.</exception>
    public SipRecMediaEndpoint(
        string ipAddress,
        ushort port,
        SipRecMediaDirection direction = SipRecMediaDirection.Unknown)
    {
        IpAddress = ContractGuard.Required(ipAddress, nameof(ipAddress));
        // The stored value is parsed, so the address is validated in the form it is kept. TryParse
        // accepts both IPv4 and IPv6 text.
        if (!IPAddress.TryParse(IpAddress, out _))
        {
            throw new ArgumentException(
                "The media endpoint address must be a valid IPv4 or IPv6 address.",
                nameof(ipAddress));
        }

        // ushort already limits the port to 0–65535, so only zero needs rejecting.
        if (port == 0)
            throw new ArgumentOutOfRangeException(nameof(port), "The media endpoint port must be greater than zero.");
        // The default Unknown is a declared member and always passes. Cast integers outside the
        // enum are rejected.
        if (!Enum.IsDefined(direction))
            throw new ArgumentOutOfRangeException(nameof(direction));

        Port = port;
        Direction = direction;
    }
}
