using System.Linq;
using System.Net;

namespace SolleVia.Sipy.Core.SipRec.Contracts;

/// <summary>
/// Supported deterministic routing discriminators for tenant agents.
/// </summary>
public sealed record SipRecTenantRouting
{
    /// <summary>
    /// Gets the sender IPv4 or IPv6 address.
    /// </summary>
    public string? SignalingSourceIpAddress { get; }

    /// <summary>
    /// Gets the sender UDP port.
    /// </summary>
    public ushort? SignalingSourcePort { get; }

    /// <summary>
    /// Gets the SIP Request-URI host.
    /// </summary>
    public string? RequestUriHost { get; }

    /// <summary>
    /// Gets an optional explicit tenant override.
    /// </summary>
    public string? TenantId { get; }

    /// <summary>
    /// Initializes a new instance of the <see cref="SipRecTenantRouting"/> class.
    /// </summary>
    /// <param name="signalingSourceIpAddress">The sender IPv4 or IPv6 address.</param>
    /// <param name="signalingSourcePort">The sender UDP port.</param>
    /// <param name="requestUriHost">The SIP Request-URI host.</param>
    /// <param name="tenantId">An optional explicit tenant identifier.</param>
    /// <exception cref="ArgumentException">
    /// No supported discriminator was supplied or an address was malformed.
    /// </exception>
    public SipRecTenantRouting(
        string? signalingSourceIpAddress,
        ushort? signalingSourcePort,
        string? requestUriHost,
        string? tenantId = null)
    {
        // The checks below test the normalized properties, not the raw arguments, so what
        // ContractGuard.Optional returns decides whether a value counts as supplied.
        SignalingSourceIpAddress = ContractGuard.Optional(signalingSourceIpAddress);
        SignalingSourcePort = signalingSourcePort;
        RequestUriHost = ContractGuard.Optional(requestUriHost);
        TenantId = ContractGuard.Optional(tenantId);

        // A TenantId or port alone is not enough. An IP address or Request-URI host is required
        // even when an explicit tenant override is given.
        if (SignalingSourceIpAddress is null && RequestUriHost is null)
        {
            throw new ArgumentException(
                "At least one tenant-routing attribute must be supplied: " +
                "signaling source IP or Request-URI host.");
        }

        if (SignalingSourceIpAddress is not null && !IPAddress.TryParse(SignalingSourceIpAddress, out _))
        {
            throw new ArgumentException(
                "The signaling source address must be a valid IPv4 or IPv6 address.",
                nameof(signalingSourceIpAddress));
        }

        // A port only means something with its address. For example, port 5060 without a source IP
        // is rejected.
        if (SignalingSourcePort.HasValue && SignalingSourceIpAddress is null)
        {
            throw new ArgumentException(
                "A signaling source port cannot be supplied without a signaling source IP address.",
                nameof(signalingSourcePort));
        }

        // A null port passes; only an explicit zero is rejected.
        if (SignalingSourcePort is 0)
            throw new ArgumentOutOfRangeException(nameof(signalingSourcePort), "The signaling source port must be greater than zero.");

        // A null host skips this check, because the null-conditional yields null, which is not
        // equal to true.
        if (RequestUriHost?.Any(char.IsWhiteSpace) == true)
            throw new ArgumentException("The Request-URI host cannot contain whitespace.", nameof(requestUriHost));
    }
}
