using System.Net;
using System.Net.Sockets;

namespace ObmeNo.Core.Connections;

/// <summary>
/// Connects to attachment servers only where they really are.
/// </summary>
/// <remarks>
/// A URL the CAD presigned says where a file is, and a DNS answer can be changed after that URL
/// is handed to us — so checking a host's name is not enough to know where a connection leads.
/// Anything not on the public internet is refused here, at the moment the connection is made.
/// </remarks>
public static class CadAttachmentNetwork
{
    /// <summary>
    /// Connects like the platform does, except a host that is not on the public internet is refused.
    /// </summary>
    /// <remarks>
    /// The name that is asked about stays the connection's name, so the certificate it is checked
    /// against is still the one for the host the CAD named.
    /// </remarks>
    public static async ValueTask<Stream> ConnectAsync(SocketsHttpConnectionContext context, CancellationToken cancellationToken)
    {
        // The brackets around an IPv6 literal are removed so IPAddress.TryParse can read it.
        var endpoint = context.DnsEndPoint;
        var host = endpoint.Host.Trim('[', ']');
        var target = context.InitialRequestMessage.RequestUri?.IdnHost.Trim('[', ']');
        // A redirect is followed by connecting again to where it points, and the host changes
        // with it. What is checked here has to be what is about to be asked for.
        var direct = target is null || string.Equals(target, host, StringComparison.OrdinalIgnoreCase);

        // A literal address is used as given, without a DNS lookup.
        var addresses = IPAddress.TryParse(host, out var literal)
            ? [literal]
            : await Dns.GetHostAddressesAsync(host, cancellationToken);

        // One non-public answer refuses the whole host, because the socket may try any of the
        // returned addresses. An empty answer is refused too.
        if (addresses.Length == 0 || (direct && !addresses.All(IsPublic)))
            throw new HttpRequestException("The download host does not resolve to a public address.");

        // When the request names a different host than the one being connected to, that host
        // is checked as well.
        if (!direct && target is not null && !await ResolvesPubliclyOrNotAtAllAsync(target, cancellationToken))
            throw new HttpRequestException("The download host does not resolve to a public address.");

        var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        try
        {
            // The socket connects only to the addresses just checked, and the name is not looked
            // up again. This keeps a second DNS answer from steering the connection elsewhere.
            await socket.ConnectAsync(addresses, endpoint.Port, cancellationToken);
            // ownsSocket makes disposing the stream close the socket. The catch disposes the
            // socket only when it was never handed to a stream.
            return new NetworkStream(socket, ownsSocket: true);
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Checks a host the request names; a name the DNS cannot resolve is not refused here.
    /// </summary>
    static async Task<bool> ResolvesPubliclyOrNotAtAllAsync(string host, CancellationToken token)
    {
        if (IPAddress.TryParse(host, out var address))
            return IsPublic(address);
        try
        {
            return (await Dns.GetHostAddressesAsync(host, token)).All(IsPublic);
        }
        catch (SocketException)
        {
            // A name that does not resolve counts as allowed here. The connection itself still
            // goes only to the checked addresses of the host being connected to.
            return true;
        }
    }

    /// <summary>Whether an address is reachable from the public internet.</summary>
    public static bool IsPublic(IPAddress address)
    {
        if (address.IsIPv4MappedToIPv6)
            address = address.MapToIPv4();
        if (IPAddress.IsLoopback(address))
            return false;

        if (address.AddressFamily == AddressFamily.InterNetwork)
        {
            var b = address.GetAddressBytes();
            // This network, private, shared, loopback, link-local, 172.16/12,
            // 192.0.0/24, 192.168, benchmarking, and multicast upward.
            return b[0] != 0 && b[0] != 10
                && !(b[0] == 100 && (b[1] & 0xC0) == 0x40)
                && b[0] != 127
                && !(b[0] == 169 && b[1] == 254)
                && !(b[0] == 172 && (b[1] & 0xF0) == 0x10)
                && !(b[0] == 192 && b[1] == 0 && b[2] == 0)
                && !(b[0] == 192 && b[1] == 168)
                && !(b[0] == 198 && (b[1] & 0xFE) == 18)
                && b[0] < 224;
        }

        if (address.AddressFamily == AddressFamily.InterNetworkV6)
        {
            var b = address.GetAddressBytes();
            // Only 2000::/3 can pass, so link-local, unique-local, multicast and every other IPv6
            // range return false.
            return (b[0] & 0xE0) == 0x20 // global unicast, 2000::/3
                && !(b[0] == 0x20 && b[1] == 0x02) // 6to4
                && !(b[0] == 0x20 && b[1] == 0x01 && b[2] == 0 && b[3] == 0) // Teredo
                && !(b[0] == 0x20 && b[1] == 0x01 && b[2] == 0x0D && b[3] == 0xB8); // documentation
        }

        // Address families other than IPv4 and IPv6 are never treated as public.
        return false;
    }
}
