/*
 * Converts the bound capture-filter string lists into parsed structures once options binding has
 * run. IP entries become a set of IPAddress, and port entries become inclusive (start, end)
 * ranges. Both are stored on the options instance. Blank entries are skipped, and invalid ones are
 * logged and skipped. A final log line reports whether any IP or port filter is configured.
 */
using System.Net;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace SolleVia.Sipy.Core.Options;

/// <summary>
/// Post configures <see cref="PacketCaptureFilterOptions"/> after binding so cached parsed structures are immediately available.
/// </summary>
public sealed class PacketCaptureFilterOptionsPostConfigure : IPostConfigureOptions<PacketCaptureFilterOptions>
{
    private readonly ILogger<PacketCaptureFilterOptionsPostConfigure> _logger;

    public PacketCaptureFilterOptionsPostConfigure(ILogger<PacketCaptureFilterOptionsPostConfigure> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Parsing happens before the HasIpFilters and HasPortFilters check, so the reported counts
    /// come from the newly parsed values.
    /// </summary>
    public void PostConfigure(string name, PacketCaptureFilterOptions options)
    {
        options.ParsedIpAddresses = ParseIpAddresses(options.IpAddresses);
        options.ParsedPortRanges = ParsePorts(options.Ports);

        if (!options.HasIpFilters && !options.HasPortFilters)
        {
            _logger.LogInformation("Packet capture filter disabled (no IPs or ports configured).");
            return;
        }

        _logger.LogInformation(
            "Packet capture filter configured with {IpCount} IP(s) and {PortCount} port/range entries.",
            options.ParsedIpAddresses.Count,
            options.ParsedPortRanges.Count);
    }

    private IReadOnlySet<IPAddress> ParseIpAddresses(IEnumerable<string> candidates)
    {
        HashSet<IPAddress> set = new();
        foreach (string candidate in candidates)
        {
            if (string.IsNullOrWhiteSpace(candidate))
            {
                continue;
            }

            if (IPAddress.TryParse(candidate.Trim(), out IPAddress? ip))
            {
                set.Add(ip);
            }
            else
            {
                _logger.LogWarning("Ignoring invalid IP address '{Address}' in packet capture filter options.", candidate);
            }
        }

        return set;
    }

    /// <summary>
    /// Examples: "5060" becomes (5060,5060); "8000-8010" becomes (8000,8010); "9000-8000" is
    /// swapped to (8000,9000). Overlapping ranges are kept as separate entries, and duplicate
    /// entries are not removed.
    /// </summary>
    private IReadOnlyList<(ushort start, ushort end)> ParsePorts(IEnumerable<string> candidates)
    {
        List<(ushort start, ushort end)> ranges = new();
        foreach (string candidate in candidates)
        {
            if (string.IsNullOrWhiteSpace(candidate))
            {
                continue;
            }

            string trimmed = candidate.Trim();
            int dashIndex = trimmed.IndexOf('-');
            if (dashIndex < 0)
            {
                if (TryParsePort(trimmed, out ushort singlePort))
                {
                    ranges.Add((singlePort, singlePort));
                }
                else
                {
                    _logger.LogWarning("Ignoring invalid port '{Port}' in packet capture filter options.", trimmed);
                }

                continue;
            }

            // The split is made at the first dash. "1-2-3" therefore leaves "2-3" as the end text
            // and is rejected, and "-5" leaves an empty start and is rejected.
            string rangeStartText = trimmed[..dashIndex];
            string rangeEndText = trimmed[(dashIndex + 1)..];

            if (!TryParsePort(rangeStartText, out ushort rangeStart) || !TryParsePort(rangeEndText, out ushort rangeEnd))
            {
                _logger.LogWarning("Ignoring invalid port range '{Range}' in packet capture filter options.", trimmed);
                continue;
            }

            if (rangeStart > rangeEnd)
            {
                (rangeStart, rangeEnd) = (rangeEnd, rangeStart);
            }

            ranges.Add((rangeStart, rangeEnd));
        }

        return ranges;
    }

    /// <summary>
    /// ushort.TryParse rejects negatives and values above 65535. Port 0 is rejected on top of that,
    /// so every stored range starts at 1 or higher.
    /// </summary>
    private static bool TryParsePort(string value, out ushort port)
    {
        if (!ushort.TryParse(value, out ushort parsed) || parsed == 0)
        {
            port = 0;
            return false;
        }

        port = parsed;
        return true;
    }
}
