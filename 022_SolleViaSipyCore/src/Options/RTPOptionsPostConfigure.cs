/*
 * Fills in the derived RTP settings after binding. EnablePbxIngressOnlyRecording is always
 * overwritten with the B2BUA correlation Enabled flag, whatever the configuration said. When that
 * flag is on, PbxIpAddresses is parsed into a set of addresses. When it is off, or no address
 * parses, the shared empty set is used. A summary log line is written on both paths.
 */
using System.Net;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace SolleVia.Sipy.Core.Options;

public sealed class RTPOptionsPostConfigure : IPostConfigureOptions<RTPOptions>
{
    private readonly ILogger<RTPOptionsPostConfigure> _logger;
    /// <summary>
    /// Value is read during PostConfigure, so B2BUA correlation options must already be bindable
    /// when RTPOptions is first resolved.
    /// </summary>
    private readonly IOptions<B2BuaCorrelationOptions> _b2buaOptions;

    public RTPOptionsPostConfigure(
        ILogger<RTPOptionsPostConfigure> logger,
        IOptions<B2BuaCorrelationOptions> b2buaOptions)
    {
        _logger = logger;
        _b2buaOptions = b2buaOptions;
    }

    public void PostConfigure(string name, RTPOptions options)
    {
        // Single source of truth: B2BuaCorrelation.Enabled drives both B2BUA correlation
        // and PBX ingress-only RTP recording.
        options.EnablePbxIngressOnlyRecording = _b2buaOptions.Value.Enabled;

        // On the disabled path PbxIpAddresses is never parsed, so invalid entries there produce no
        // warnings.
        if (!options.EnablePbxIngressOnlyRecording)
        {
            options.ParsedPbxIngressAddresses = RTPOptions.EmptyPbxAddresses;
            _logger.LogInformation(
                "RTP options post-configured: MaxPackets={MaxPackets}, DynamicRebind={DynamicRebind}, " +
                "IngressOnly={IngressOnly}, PBX IPs (parsed)={PbxCount}",
                options.MaxPacketsInBuffer,
                options.EnableDynamicEndpointRebinding,
                options.EnablePbxIngressOnlyRecording,
                options.ParsedPbxIngressAddresses.Count);

            return;
        }

        // The HashSet collapses repeated addresses, so the logged count reflects distinct PBX IPs.
        HashSet<IPAddress> parsed = [];
        foreach (string candidate in options.PbxIpAddresses)
        {
            if (string.IsNullOrWhiteSpace(candidate))
            {
                continue;
            }

            string trimmed = candidate.Trim();
            if (IPAddress.TryParse(trimmed, out IPAddress? address))
            {
                parsed.Add(address);
            }
            else
            {
                _logger.LogWarning(
                    "Ignoring invalid PBX IP address '{address}' in RTP options.",
                    trimmed);
            }
        }

        // The ingress-only flag stays true even when no address parsed, and the parsed set is then
        // empty.
        if (parsed.Count == 0)
        {
            _logger.LogWarning(
                "PBX ingress-only recording enabled but no valid PBX IPs were configured.");
            options.ParsedPbxIngressAddresses = RTPOptions.EmptyPbxAddresses;
        }
        else
        {
            options.ParsedPbxIngressAddresses = parsed;
        }

        _logger.LogInformation(
            "RTP options post-configured: MaxPackets={MaxPackets}, DynamicRebind={DynamicRebind}, " +
            "IngressOnly={IngressOnly}, PBX IPs (parsed)={PbxCount}",
            options.MaxPacketsInBuffer,
            options.EnableDynamicEndpointRebinding,
            options.EnablePbxIngressOnlyRecording,
            options.ParsedPbxIngressAddresses.Count);
    }
}
