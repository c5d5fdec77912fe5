using System.Net;

namespace ObmeNo.Core.Utils;

/// <summary>
/// Classifies addresses by their leading bytes; IsPublicIP and GetIPAddressTypeDescription check
/// the same ranges and must be kept in step.
/// </summary>
public static class NetworkUtils
{
    /// <summary>
    /// Checks if an IP address is a public IP address (globally routable, not private or reserved)
    /// </summary>
    /// <param name="ipAddress">The IP address to check</param>
    /// <returns>True if the IP address is public, false if it's private or reserved</returns>
    public static bool IsPublicIP(IPAddress ipAddress)
    {
        // Both families are read through GetAddressBytes, which gives 4 bytes for IPv4 and 16 for
        // IPv6, so only these two families can reach the byte checks.
        ArgumentNullException.ThrowIfNull(ipAddress);

        // Handle IPv6
        if (ipAddress.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
        {
            return IsPublicIPv6(ipAddress);
        }

        // Handle IPv4
        return IsPublicIPv4(ipAddress);
    }

    /// <summary>
    /// Checks if an IP address string is a public IP address
    /// </summary>
    /// <param name="ipAddressString">The IP address string to check</param>
    /// <returns>True if the IP address is public, false if it's private or reserved</returns>
    public static bool IsPublicIP(string ipAddressString)
    {
        // Blank or unparseable input counts as not public, so IsPrivateIP returns true for it.
        if (string.IsNullOrWhiteSpace(ipAddressString))
        {
            return false;
        }

        if (!IPAddress.TryParse(ipAddressString, out IPAddress? ipAddress))
        {
            return false; // Invalid IP address string
        }

        return IsPublicIP(ipAddress);
    }

    /// <summary>
    /// Checks if an IPv4 address is public (not private or reserved)
    /// </summary>
    private static bool IsPublicIPv4(IPAddress ipAddress)
    {
        byte[] bytes = ipAddress.GetAddressBytes();

        // Private IPv4 address ranges (RFC 1918) - these are NOT public
        // 10.0.0.0/8 (10.0.0.0 - 10.255.255.255)
        if (bytes[0] == 10)
        {
            return false;
        }

        // 172.16.0.0/12 (172.16.0.0 - 172.31.255.255)
        if (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31)
        {
            return false;
        }

        // 192.168.0.0/16 (192.168.0.0 - 192.168.255.255)
        if (bytes[0] == 192 && bytes[1] == 168)
        {
            return false;
        }

        // Loopback address range (127.0.0.0/8) - NOT public
        if (bytes[0] == 127)
        {
            return false;
        }

        // Link-local addresses (169.254.x.x) - NOT public
        if (bytes[0] == 169 && bytes[1] == 254)
        {
            return false;
        }

        // Multicast addresses (224.0.0.0 - 239.255.255.255) - NOT public
        if (bytes[0] >= 224 && bytes[0] <= 239)
        {
            return false;
        }

        // Reserved addresses (240.0.0.0 - 255.255.255.255) - NOT public
        if (bytes[0] >= 240)
        {
            return false;
        }

        // "This network" (0.0.0.0/8) - NOT public
        if (bytes[0] == 0)
        {
            return false;
        }

        // All other addresses are considered public
        return true;
    }

    /// <summary>
    /// Checks if an IPv6 address is public (not link-local, unique-local, or reserved)
    /// </summary>
    private static bool IsPublicIPv6(IPAddress ipAddress)
    {
        // IPv4-mapped IPv6 addresses (::ffff:a.b.c.d) are classified by their IPv4 part
        if (ipAddress.IsIPv4MappedToIPv6)
        {
            return IsPublicIPv4(ipAddress.MapToIPv4());
        }

        byte[] bytes = ipAddress.GetAddressBytes();

        // Loopback (::1) - NOT public
        if (ipAddress.Equals(IPAddress.IPv6Loopback))
        {
            return false;
        }

        // Link-local addresses (fe80::/10) - NOT public
        if (bytes[0] == 0xfe && (bytes[1] & 0xc0) == 0x80)
        {
            return false;
        }

        // Unique local addresses (fc00::/7) - NOT public
        if ((bytes[0] & 0xfe) == 0xfc)
        {
            return false;
        }

        // Multicast addresses (ff00::/8) - NOT public
        if (bytes[0] == 0xff)
        {
            return false;
        }

        // Unspecified address (::) - NOT public
        if (ipAddress.Equals(IPAddress.IPv6Any))
        {
            return false;
        }

        // Documentation addresses (2001:db8::/32) - NOT public for routing
        if (bytes[0] == 0x20 && bytes[1] == 0x01 && bytes[2] == 0x0d && bytes[3] == 0xb8)
        {
            return false;
        }

        // All other addresses are considered public
        return true;
    }

    /// <summary>
    /// Checks if an IP address is private (not globally routable)
    /// </summary>
    /// <param name="ipAddress">The IP address to check</param>
    /// <returns>True if the IP address is private, false if it's public</returns>
    public static bool IsPrivateIP(IPAddress ipAddress)
    {
        // This is the exact complement of IsPublicIP, so reserved, loopback and multicast
        // addresses also count as private.
        return !IsPublicIP(ipAddress);
    }

    /// <summary>
    /// Checks if an IP address string is private
    /// </summary>
    /// <param name="ipAddressString">The IP address string to check</param>
    /// <returns>True if the IP address is private, false if it's public</returns>
    public static bool IsPrivateIP(string ipAddressString)
    {
        // Null, blank and unparseable strings count as private here.
        return !IsPublicIP(ipAddressString);
    }

    /// <summary>
    /// Gets a description of the IP address type
    /// </summary>
    /// <param name="ipAddress">The IP address to analyze</param>
    /// <returns>A string describing the IP address type</returns>
    public static string GetIPAddressTypeDescription(IPAddress ipAddress)
    {
        ArgumentNullException.ThrowIfNull(ipAddress);

        // The checks run in the same order as in IsPublicIPv6, and the first match decides the
        // label.
        if (ipAddress.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
        {
            // IPv4-mapped IPv6 addresses (::ffff:a.b.c.d) are described by their IPv4 part
            if (ipAddress.IsIPv4MappedToIPv6)
            {
                return GetIPAddressTypeDescription(ipAddress.MapToIPv4());
            }

            // IPv6 type detection
            if (ipAddress.Equals(IPAddress.IPv6Loopback))
            {
                return "IPv6 Loopback";
            }

            if (ipAddress.Equals(IPAddress.IPv6Any))
            {
                return "IPv6 Unspecified";
            }

            byte[] ipv6Bytes = ipAddress.GetAddressBytes();

            if (ipv6Bytes[0] == 0xfe && (ipv6Bytes[1] & 0xc0) == 0x80)
            {
                return "IPv6 Link-Local";
            }

            if ((ipv6Bytes[0] & 0xfe) == 0xfc)
            {
                return "IPv6 Unique Local";
            }

            if (ipv6Bytes[0] == 0xff)
            {
                return "IPv6 Multicast";
            }

            if (ipv6Bytes[0] == 0x20 && ipv6Bytes[1] == 0x01 && ipv6Bytes[2] == 0x0d && ipv6Bytes[3] == 0xb8)
            {
                return "IPv6 Documentation";
            }

            return "IPv6 Public";
        }

        // IPv4 type detection
        byte[] bytes = ipAddress.GetAddressBytes();

        if (bytes[0] == 127)
        {
            return "IPv4 Loopback";
        }

        if (bytes[0] == 10)
        {
            return "IPv4 Private (10.0.0.0/8)";
        }

        if (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31)
        {
            return "IPv4 Private (172.16.0.0/12)";
        }

        if (bytes[0] == 192 && bytes[1] == 168)
        {
            return "IPv4 Private (192.168.0.0/16)";
        }

        if (bytes[0] == 169 && bytes[1] == 254)
        {
            return "IPv4 Link-Local";
        }

        if (bytes[0] >= 224 && bytes[0] <= 239)
        {
            return "IPv4 Multicast";
        }

        if (bytes[0] >= 240)
        {
            return "IPv4 Reserved";
        }

        if (bytes[0] == 0)
        {
            return "IPv4 This Network";
        }

        return "IPv4 Public";
    }

    /// <summary>
    /// Gets a description of the IP address type from a string
    /// </summary>
    /// <param name="ipAddressString">The IP address string to analyze</param>
    /// <returns>A string describing the IP address type</returns>
    public static string GetIPAddressTypeDescription(string ipAddressString)
    {
        if (string.IsNullOrWhiteSpace(ipAddressString))
        {
            return "Invalid IP Address";
        }

        if (!IPAddress.TryParse(ipAddressString, out IPAddress? ipAddress))
        {
            return "Invalid IP Address";
        }

        return GetIPAddressTypeDescription(ipAddress);
    }
}
