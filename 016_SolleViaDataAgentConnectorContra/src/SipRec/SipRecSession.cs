/*
 * Holds validated value types that describe a SIP recording session's routing and media:
 * tenant-routing attributes, a media endpoint and a codec. Each constructor checks its inputs and
 * throws ArgumentException or ArgumentOutOfRangeException, so no invalid instance can exist. The
 * routing and endpoint types accept only address text that IPAddress.TryParse can parse as IPv4 or
 * IPv6. Optional numeric values stay null when not given, and null passes the range checks.
 */
using System;
using System.Linq;
using System.Net;

namespace SolleVia.DataAgent.ConnectorContracts.SipRec
{
    public sealed record SipRecTenantRouting
    {
        public SipRecTenantRouting(
            string? signalingSourceIpAddress,
            ushort? signalingSourcePort,
            string? requestUriHost,
            string? tenantId = null)
        {
            SignalingSourceIpAddress = SipRecContractGuard.Optional(signalingSourceIpAddress);
            SignalingSourcePort = signalingSourcePort;
            RequestUriHost = SipRecContractGuard.Optional(requestUriHost);
            TenantId = SipRecContractGuard.Optional(tenantId);
            // These checks read the guarded values stored above rather than the raw arguments.
            // Routing needs an address or a host, so a host alone passes, while all three null
            // throws.
            if (SignalingSourceIpAddress is null && RequestUriHost is null)
                throw new ArgumentException("At least one tenant-routing attribute must be supplied.");
            if (SignalingSourceIpAddress is not null && !IPAddress.TryParse(SignalingSourceIpAddress, out _))
                throw new ArgumentException("The signaling source address is invalid.", nameof(signalingSourceIpAddress));
            // A port has meaning only with an address, so (null, 5060, "host") throws here.
            if (SignalingSourcePort is not null && SignalingSourceIpAddress is null)
                throw new ArgumentException("A signaling source port requires an address.", nameof(signalingSourcePort));
            // In a lifted comparison a null port is unequal to 0, so only an explicit 0 is
            // rejected.
            if (SignalingSourcePort == 0) throw new ArgumentOutOfRangeException(nameof(signalingSourcePort));
            // For a missing host the null-conditional Any gives null, and == true treats that as
            // no whitespace.
            if (RequestUriHost?.Any(char.IsWhiteSpace) == true)
                throw new ArgumentException("The Request-URI host cannot contain whitespace.", nameof(requestUriHost));
        }

        public string? SignalingSourceIpAddress { get; }
        public ushort? SignalingSourcePort { get; }
        public string? RequestUriHost { get; }
        public string? TenantId { get; }
    }

    public sealed record SipRecMediaEndpoint
    {
        public SipRecMediaEndpoint(string ipAddress, ushort port, SipRecMediaDirection direction = SipRecMediaDirection.Unknown)
        {
            IpAddress = SipRecContractGuard.Required(ipAddress, nameof(ipAddress));
            if (!IPAddress.TryParse(IpAddress, out _)) throw new ArgumentException("The media endpoint address is invalid.", nameof(ipAddress));
            // Port 0 is refused, and the ushort type already limits the rest to 1–65535.
            if (port == 0) throw new ArgumentOutOfRangeException(nameof(port));
            if (!Enum.IsDefined(direction)) throw new ArgumentOutOfRangeException(nameof(direction));
            Port = port;
            Direction = direction;
        }

        public string IpAddress { get; }
        public ushort Port { get; }
        public SipRecMediaDirection Direction { get; }
    }

    public sealed record SipRecCodec
    {
        public SipRecCodec(byte payloadType, string? name = null, int? clockRate = null, int? channels = null)
        {
            if (payloadType > 127) throw new ArgumentOutOfRangeException(nameof(payloadType));
            // The "is <= 0" pattern never matches null, so an unset clock rate or channel count
            // passes, while 0 or a negative value throws.
            if (clockRate is <= 0) throw new ArgumentOutOfRangeException(nameof(clockRate));
            if (channels is <= 0) throw new ArgumentOutOfRangeException(nameof(channels));
            PayloadType = payloadType;
            Name = SipRecContractGuard.Optional(name);
            ClockRate = clockRate;
            Channels = channels;
        }

        public byte PayloadType { get; }
        public string? Name { get; }
        public int? ClockRate { get; }
        public int? Channels { get; }
    }
}
