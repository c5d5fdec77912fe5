using ObmeNo.Models.Realtime;
using Serilog;
using System.Net;

namespace ObmeNo.Connectors.RealtimeAudio;

/// <summary>
/// Helper class for detecting B2BUA scenarios and identifying the B2BUA participant
/// </summary>
public class B2BUADetector
{
    private readonly ILogger _logger;

    public B2BUADetector(ILogger logger)
    {
        _logger = logger.ForContext<B2BUADetector>();
    }

    /// <summary>
    /// Detects if a call scenario is B2BUA-like based on multiple indicators
    /// </summary>
    public bool IsB2BUAScenario(CallSession callSession)
    {
        // Primary indicator: explicit B2BUA participant
        var hasExplicitB2BUA = callSession.GetParticipants().Any(p => p.Role == "B2BUA");
        if (hasExplicitB2BUA)
        {
            _logger.Debug("CallId: {CallId} - B2BUA scenario detected by participant role", callSession.CallId);
            return true;
        }

        // Secondary indicator: multiple Call-IDs correlated as B2BUA
        var wasCorrelatedAsB2BUA = WasCorrelatedAsB2BUA(callSession);
        if (wasCorrelatedAsB2BUA)
        {
            _logger.Debug("CallId: {CallId} - B2BUA scenario detected by correlation pattern", callSession.CallId);
            return true;
        }

        // Tertiary indicator: dialog patterns suggesting B2BUA
        var hasB2BUADialogPattern = HasB2BUADialogPattern(callSession);
        if (hasB2BUADialogPattern)
        {
            _logger.Debug("CallId: {CallId} - B2BUA scenario detected by dialog pattern", callSession.CallId);
            return true;
        }

        // Quaternary indicator: network topology suggests B2BUA
        var hasB2BUANetworkTopology = HasB2BUANetworkTopology(callSession);
        if (hasB2BUANetworkTopology)
        {
            _logger.Debug("CallId: {CallId} - B2BUA scenario detected by network topology", callSession.CallId);
            return true;
        }

        _logger.Debug("CallId: {CallId} - No B2BUA scenario detected", callSession.CallId);
        return false;
    }

    /// <summary>
    /// Checks if the call was correlated as B2BUA based on Call-ID patterns
    /// </summary>
    private bool WasCorrelatedAsB2BUA(CallSession callSession)
    {
        var dialogs = callSession.GetDialogs();
        var uniqueCallIds = dialogs.Select(d => d.CallId).Distinct().ToList();

        // If we have multiple Call-IDs, it suggests B2BUA correlation
        if (uniqueCallIds.Count > 1)
        {
            _logger.Debug("CallId: {CallId} - Multiple Call-IDs detected: {CallIds}", 
                callSession.CallId, string.Join(", ", uniqueCallIds));
            return true;
        }

        return false;
    }

    /// <summary>
    /// Checks for B2BUA-like dialog patterns
    /// </summary>
    private bool HasB2BUADialogPattern(CallSession callSession)
    {
        var dialogs = callSession.GetDialogs();
        var participants = callSession.GetParticipants();

        // B2BUA typically has at least two dialogs and three participants
        if (dialogs.Count < 2 || participants.Count < 3)
        {
            return false;
        }

        // Check if any participant appears in two dialogs
        var participantDialogCount = new Dictionary<string, int>();
        
        // Each dialog adds one to both of its endpoints. For example, with dialogs A→B and B→C,
        // the counts are A=1, B=2, C=1, so B is the single middle participant.
        foreach (var dialog in dialogs)
        {
            participantDialogCount[dialog.FromParticipantId] = 
                participantDialogCount.GetValueOrDefault(dialog.FromParticipantId, 0) + 1;
            participantDialogCount[dialog.ToParticipantId] = 
                participantDialogCount.GetValueOrDefault(dialog.ToParticipantId, 0) + 1;
        }

        // If exactly one participant appears in two dialogs, it suggests B2BUA
        var multiDialogParticipants = participantDialogCount.Where(kvp => kvp.Value == 2).ToList();
        // The pattern requires exactly one participant counted twice. Zero such participants, or
        // two or more, gives no match.
        if (multiDialogParticipants.Count == 1)
        {
            var b2buaCandidate = multiDialogParticipants.First().Key;
            _logger.Debug("CallId: {CallId} - Potential B2BUA participant detected: {ParticipantId}", 
                callSession.CallId, b2buaCandidate);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Checks for B2BUA-like network topology
    /// </summary>
    private bool HasB2BUANetworkTopology(CallSession callSession)
    {
        var participants = callSession.GetParticipants();
        
        // Get all RTP source IPs
        var allRtpSourceIps = participants.SelectMany(p => p.RtpSources.Select(rs => rs.Ip)).ToHashSet();
        
        // If we have multiple different IP ranges, it might suggest B2BUA
        if (allRtpSourceIps.Count >= 2)
        {
            // Check if we have mixed public/private IPs (characteristic of B2BUA)
            var hasPublicIp = allRtpSourceIps.Any(ip => IsPublicIP(ip));
            var hasPrivateIp = allRtpSourceIps.Any(ip => IsPrivateIP(ip));
            
            // The indicator requires both a public and a private address among the RTP sources.
            if (hasPublicIp && hasPrivateIp)
            {
                _logger.Debug("CallId: {CallId} - Mixed network topology detected (public/private IPs)", 
                    callSession.CallId);
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Identifies the B2BUA participant using multiple strategies
    /// </summary>
    public B2BUAParticipantInfo? IdentifyB2BUAParticipant(CallSession callSession)
    {
        var participants = callSession.GetParticipants();
        var dialogs = callSession.GetDialogs();

        // Strategy 1: Explicit role assignment
        var explicitB2BUA = participants.FirstOrDefault(p => p.Role == "B2BUA");
        if (explicitB2BUA != null)
        {
            return new B2BUAParticipantInfo
            {
                ParticipantId = explicitB2BUA.Id,
                DetectionMethod = "ExplicitRole",
                Confidence = 1.0
            };
        }

        // Strategy 2: Dialog pattern analysis
        var participantDialogCount = new Dictionary<string, List<string>>();
        // This is the same endpoint counting as HasB2BUADialogPattern, but it keeps the dialog Ids
        // instead of just a count.
        foreach (var dialog in dialogs)
        {
            if (!participantDialogCount.ContainsKey(dialog.FromParticipantId))
                participantDialogCount[dialog.FromParticipantId] = new List<string>();
            if (!participantDialogCount.ContainsKey(dialog.ToParticipantId))
                participantDialogCount[dialog.ToParticipantId] = new List<string>();
                
            participantDialogCount[dialog.FromParticipantId].Add(dialog.Id);
            participantDialogCount[dialog.ToParticipantId].Add(dialog.Id);
        }

        var multiDialogParticipants = participantDialogCount.Where(kvp => kvp.Value.Count == 2).ToList();
        if (multiDialogParticipants.Count == 1)
        {
            var sbcParticipantId = multiDialogParticipants.First().Key;
            return new B2BUAParticipantInfo
            {
                ParticipantId = sbcParticipantId,
                DetectionMethod = "DialogPattern",
                Confidence = 0.9
            };
        }

        // Strategy 3: SIP URI pattern analysis
        var sbcBySipUri = participants.FirstOrDefault(p => 
            p.SIPUri.Contains("pbx") || 
            p.SIPUri.Contains("asterisk") || 
            p.SIPUri.Contains("freepbx") ||
            p.DisplayName?.Contains("PBX") == true);

        if (sbcBySipUri != null)
        {
            return new B2BUAParticipantInfo
            {
                ParticipantId = sbcBySipUri.Id,
                DetectionMethod = "SIPUriPattern",
                Confidence = 0.7
            };
        }

        // Null means no strategy matched.
        return null;
    }

    /// <summary>
    /// Checks if an IP address is public
    /// </summary>
    private bool IsPublicIP(string ip)
    {
        if (!IPAddress.TryParse(ip, out var address))
            return false;
        // An IPv4-mapped IPv6 address (::ffff:a.b.c.d) is checked by its IPv4 part.
        if (address.IsIPv4MappedToIPv6)
            address = address.MapToIPv4();

        // Only the first two bytes are inspected, as IPv4 octets.
        var bytes = address.GetAddressBytes();
        
        // Private IP ranges
        if (bytes[0] == 10) return false; // 10.0.0.0/8
        if (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31) return false; // 172.16.0.0/12
        if (bytes[0] == 192 && bytes[1] == 168) return false; // 192.168.0.0/16
        if (bytes[0] == 127) return false; // Loopback

        return true;
    }

    /// <summary>
    /// Checks if an IP address is private
    /// </summary>
    private bool IsPrivateIP(string ip)
    {
        // This is the complement of IsPublicIP, so any string IsPublicIP rejects, including text
        // that does not parse, counts as private here.
        return !IsPublicIP(ip);
    }
} 

/// <summary>
/// The participant identified as the B2BUA, with how it was found and how sure the detection is
/// </summary>
public class B2BUAParticipantInfo
{
    public string ParticipantId { get; set; } = string.Empty;
    public string DetectionMethod { get; set; } = string.Empty;
    public double Confidence { get; set; }
}
