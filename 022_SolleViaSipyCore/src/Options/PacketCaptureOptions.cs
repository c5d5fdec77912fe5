using System.Net;

namespace SolleVia.Sipy.Core.Options;

/// <summary>
/// IP and port filters for captured packets. The parsed sets are filled by
/// <see cref="PacketCaptureFilterOptionsPostConfigure"/> after binding.
/// </summary>
public sealed class PacketCaptureFilterOptions
{
    public List<string> IpAddresses { get; set; } = [];

    /// <summary>Single ports ("5060") or inclusive ranges ("10000-20000").</summary>
    public List<string> Ports { get; set; } = [];

    public IReadOnlySet<IPAddress> ParsedIpAddresses { get; set; } = new HashSet<IPAddress>();

    public IReadOnlyList<(ushort start, ushort end)> ParsedPortRanges { get; set; } = [];

    public bool HasIpFilters => ParsedIpAddresses.Count > 0;

    public bool HasPortFilters => ParsedPortRanges.Count > 0;

    public bool HasAnyFilters => HasIpFilters || HasPortFilters;
}

public sealed class PacketCaptureDeviceOptions
{
    /// <summary>Kernel capture buffer size; 0 keeps the driver default.</summary>
    public int KernelBufferSizeBytes { get; set; }
}

/// <summary>
/// Groups B2BUA legs of one call into one capture when they share a correlation header value
/// within the window.
/// </summary>
public sealed class B2BuaCorrelationOptions
{
    public bool Enabled { get; set; }

    public int CorrelationWindowMilliseconds { get; set; } = 500;

    public List<string> Headers { get; set; } = [];

    public string? CustomHeader { get; set; }

    public bool CustomHeaderOnly { get; set; }

    public int MinPhoneNumberLength { get; set; } = 7;
}

public sealed class CaptureFileSystemOptions
{
    public string BaseDirectory { get; set; } = Path.Combine(Path.GetTempPath(), "sipy-captures");
}
