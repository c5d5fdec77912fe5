/*
 * Turns a recording session plus its offer and optional answer SDP into a pair of serialized SIP
 * messages: an INVITE and a matching 200 OK. BuildDialog counts the audio m-lines in the SDP to
 * choose between mono and multi-stream output. It then strips direction attributes from both SDPs.
 * In multi-stream mode it cuts each SDP down to one audio section. The INVITE and 200 OK share the
 * Call-ID, Via branch and From tag, so the two messages describe the same transaction. The class
 * is stateless apart from the optional logger and the participant mapper, so BuildDialog can be
 * called repeatedly with no setup order.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Text;

namespace SolleVia.Sipy.Core.SipRec;

/// <summary>
/// Builds synthetic SIPREC dialog artifacts based on observed RTP activity.
/// </summary>
public sealed class SipRecDialogBuilder : ISipRecDialogBuilder
{
    private const string DefaultDomain = "siprec.local";
    /// <summary>
    /// Matched against each whole SDP line after trimming, ignoring case, so "a=sendrecv" and lines
    /// carrying extra text after the attribute are kept.
    /// </summary>
    private static readonly HashSet<string> SdpAttributesToRemove = new(StringComparer.OrdinalIgnoreCase)
    {
        "a=sendonly",
        "a=recvonly",
        "a=inactive"
    };
    private readonly ILogger<SipRecDialogBuilder>? _logger;
    private readonly ISipRecParticipantMapper _participantMapper;

    /// <summary>
    /// Initializes a new instance of the <see cref="SipRecDialogBuilder"/> class.
    /// </summary>
    /// <param name="logger">Optional logger instance.</param>
    /// <param name="participantMapper">Participant metadata mapper.</param>
    public SipRecDialogBuilder(ILogger<SipRecDialogBuilder>? logger = null, ISipRecParticipantMapper? participantMapper = null)
    {
        _logger = logger;
        // A default mapper is created when none is injected, so _participantMapper is never null
        // after construction.
        _participantMapper = participantMapper ?? new SipRecParticipantMapper();
    }

    /// <summary>
    /// Builds the SIPREC dialog artifacts for the provided session.
    /// </summary>
    /// <param name="session">Session to build for.</param>
    /// <param name="offerSdp">Original SDP describing the call (offer).</param>
    /// <param name="answerSdp">Optional negotiated SDP (answer). When omitted the offer is reused.</param>
    /// <returns>A <see cref="SipRecDialog"/> containing serialized messages.</returns>
    public SipRecDialog BuildDialog(SipRecSession session, string offerSdp, string? answerSdp = null)
    {
        // A null offer becomes an empty string after a warning. Both counts are then 0,
        // isMonoStream is false, and every SDP-derived value is empty.
        offerSdp ??= LogWarningAndReturnEmpty("Unable to build SIPREC dialog because offer SDP is missing.");

        var (offerMLines, offerPortCount) = CountAudioMLines(offerSdp);
        // Without an answer the offer's port count is reused, matching the later reuse of the
        // offer SDP as the answer body.
        var answerPortCount = answerSdp is null ? offerPortCount : CountAudioMLines(answerSdp).PortCount;
        // A null or negative session count falls back to the answer's count of audio m-lines with
        // a nonzero port. For example, a count of -1 with an answer holding ports 49170 and 0
        // gives 1.
        var activeAudioStreams = session.ActiveAudioStreamCount is >= 0 ? session.ActiveAudioStreamCount.Value : answerPortCount;

        // Exactly one audio m-line means mono. Zero or two or more audio m-lines take the split
        // path below.
        var isMonoStream = offerMLines == 1;
        var callId = string.IsNullOrWhiteSpace(session.CallId)
            ? $"{Guid.NewGuid():N}@{DefaultDomain}"
            : session.CallId!;
        // RFC 3261: branch IDs must start with magic cookie "z9hG4bK"
        var branchId = $"z9hG4bK-{Guid.NewGuid():N}";
        // The "N" format gives 32 hex digits with no dashes. Each call produces fresh From and To
        // tags.
        var fromTag = Guid.NewGuid().ToString("N");
        var toTag = Guid.NewGuid().ToString("N");

        var participants = _participantMapper.MapParticipants(session);
        var fromDisplay = participants.FromDisplay;
        var toDisplay = participants.ToDisplay;
        var fromUri = BuildUri(participants.FromUser);
        var toUri = BuildUri(participants.ToUser);

        var normalizedOffer = NormalizeSdp(offerSdp);
        var normalizedAnswer = NormalizeSdp(answerSdp ?? offerSdp);

        string inviteSdp, okSdp;
        if (!isMonoStream)
        {
            // The INVITE carries the first audio section of the offer and the OK carries the
            // second audio section of the answer. If that section does not exist, the helper
            // returns the SDP whole.
            inviteSdp = ExtractSingleAudioMLineSdp(normalizedOffer, audioIndex: 0);
            okSdp = ExtractSingleAudioMLineSdp(normalizedAnswer, audioIndex: 1);
        }
        else
        {
            inviteSdp = normalizedOffer;
            okSdp = normalizedAnswer;
        }

        var invite = BuildInviteMessage(callId, branchId, fromTag, fromDisplay, fromUri, toDisplay, toUri, inviteSdp);
        // toTag only appears in the response, since a To tag belongs to the answering side of the
        // dialog.
        var ok = BuildOkResponse(callId, branchId, fromTag, toTag, fromDisplay, fromUri, toDisplay, toUri, okSdp, isMonoStream);
        
        return new SipRecDialog(callId, invite, ok)
        {
            ActiveAudioStreamCount = activeAudioStreams
        };
    }

    private static string BuildInviteMessage(
        string callId,
        string branchId,
        string fromTag,
        string fromDisplay,
        string fromUri,
        string toDisplay,
        string toUri,
        string sdp)
    {
        var builder = new StringBuilder();
        builder.Append("INVITE ").Append(toUri).Append(" SIP/2.0\r\n");
        builder.Append("Via: SIP/2.0/UDP ").Append(DefaultDomain).Append(";branch=").Append(branchId).Append("\r\n");
        builder.Append("Max-Forwards: 70\r\n");
        builder.Append("From: \"").Append(fromDisplay).Append("\" <").Append(fromUri).Append(">;tag=").Append(fromTag).Append("\r\n");
        builder.Append("To: \"").Append(toDisplay).Append("\" <").Append(toUri).Append(">\r\n");
        builder.Append("Call-ID: ").Append(callId).Append("\r\n");
        builder.Append("CSeq: 1 INVITE\r\n");
        builder.Append("Contact: <").Append(fromUri).Append(">\r\n");
        builder.Append("Content-Type: application/sdp\r\n");
        // Content-Length counts UTF-8 bytes, not chars, so a display name or SDP holding "é" adds
        // 2 rather than 1.
        builder.Append("Content-Length: ").Append(Encoding.UTF8.GetByteCount(sdp)).Append("\r\n\r\n");
        builder.Append(sdp);
        return builder.ToString();
    }

    private static string BuildOkResponse(
        string callId,
        string branchId,
        string fromTag,
        string toTag,
        string fromDisplay,
        string fromUri,
        string toDisplay,
        string toUri,
        string sdp,
        bool isMonoStream)
    {
        var builder = new StringBuilder();
        builder.Append("SIP/2.0 200 OK\r\n");
        builder.Append("Via: SIP/2.0/UDP ").Append(DefaultDomain).Append(";branch=").Append(branchId).Append("\r\n");
        builder.Append("From: \"").Append(fromDisplay).Append("\" <").Append(fromUri).Append(">;tag=").Append(fromTag).Append("\r\n");
        builder.Append("To: \"").Append(toDisplay).Append("\" <").Append(toUri).Append(">;tag=").Append(toTag).Append("\r\n");
        builder.Append("Call-ID: ").Append(callId).Append("\r\n");
        builder.Append("CSeq: 1 INVITE\r\n");
        builder.Append("Contact: <").Append(toUri).Append(">\r\n");

        // A mono dialog's OK carries no SDP and no Content-Type header; only multi-stream
        // responses echo a body.
        if (!isMonoStream)
        {
            builder.Append("Content-Type: application/sdp\r\n");
            builder.Append("Content-Length: ").Append(Encoding.UTF8.GetByteCount(sdp)).Append("\r\n\r\n");
            builder.Append(sdp);
        }
        else
        {
            builder.Append("Content-Length: 0\r\n\r\n");
        }
        
        return builder.ToString();
    }

    private static string NormalizeSdp(string sdp)
    {
        if (string.IsNullOrEmpty(sdp))
        {
            return string.Empty;
        }

        // Both CRLF and bare LF are accepted, and the output is rejoined with CRLF. A trailing
        // line break yields an empty last element, which keeps the result ending in CRLF.
        var lines = sdp.Split(["\r\n", "\n"], StringSplitOptions.None);
        var builder = new StringBuilder(sdp.Length);
        var first = true;
        foreach (var line in lines)
        {
            if (SdpAttributesToRemove.Contains(line.Trim()))
            {
                continue;
            }

            if (!first)
            {
                builder.Append("\r\n");
            }

            builder.Append(line);
            first = false;
        }

        return builder.ToString();
    }

    /// <summary>
    /// Returns how many lines begin with the exact token "m=audio" and, separately, how many of
    /// those carry a port that parses as a positive integer. For "m=audio 0 RTP/AVP 0" the line is
    /// counted but the port is not.
    /// </summary>
    private static (int MLines, int PortCount) CountAudioMLines(string sdp)
    {
        if (string.IsNullOrEmpty(sdp))
        {
            return (0, 0);
        }

        var mLines = 0;
        var ports = 0;
        var lines = sdp.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries);
        foreach (var line in lines)
        {
            var tokens = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length == 0 || !string.Equals(tokens[0], "m=audio", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            mLines++;
            if (tokens.Length >= 2)
            {
                var portToken = tokens[1];
                var slash = portToken.IndexOf('/');
                if (slash >= 0)
                {
                    // A port with a count suffix such as "49170/2" is reduced to "49170" before
                    // parsing.
                    portToken = portToken.Substring(0, slash);
                }

                if (int.TryParse(portToken, out var portNumber) && portNumber > 0)
                {
                    ports++;
                }
            }
        }

        return (mLines, ports);
    }

    /// <summary>
    /// Everything before the first "m=" line is kept as the session header. Each "m=" line then
    /// opens a new section that collects the lines after it. Only the audio section at the
    /// zero-based audioIndex is appended after the header; non-audio sections are skipped and do
    /// not advance the index.
    /// </summary>
    internal static string ExtractSingleAudioMLineSdp(string sdp, int audioIndex)
    {
        if (string.IsNullOrEmpty(sdp))
        {
            return sdp;
        }

        var lines = sdp.Split(["\r\n", "\n"], StringSplitOptions.None);
        var header = new List<string>();
        var mediaSections = new List<List<string>>();
        List<string>? current = null;

        foreach (var line in lines)
        {
            if (line.StartsWith("m=", StringComparison.OrdinalIgnoreCase))
            {
                current = [line];
                mediaSections.Add(current);
                continue;
            }

            if (current is not null)
            {
                current.Add(line);
            }
            else
            {
                header.Add(line);
            }
        }

        var currentAudioIndex = 0;
        List<string>? selectedSection = null;
        foreach (var section in mediaSections)
        {
            if (section.Count > 0 && section[0].StartsWith("m=audio", StringComparison.OrdinalIgnoreCase))
            {
                if (currentAudioIndex == audioIndex)
                {
                    selectedSection = section;
                    break;
                }

                currentAudioIndex++;
            }
        }

        if (selectedSection is null)
        {
            // An empty input or a missing requested section returns the input unchanged rather
            // than an SDP with no media.
            return sdp;
        }

        var builder = new StringBuilder(sdp.Length);

        var first = true;
        foreach (var h in header)
        {
            if (!first) builder.Append("\r\n");
            builder.Append(h);
            first = false;
        }

        foreach (var s in selectedSection)
        {
            if (!first) builder.Append("\r\n");
            builder.Append(s);
            first = false;
        }

        return builder.ToString();
    }

    private static string BuildUri(string? value)
    {
        // When the participant mapper's normalization yields null, the user part becomes "user",
        // so a URI is always produced.
        var user = SipRecParticipantMapper.NormalizeUser(value) ?? "user";
        return "sip:" + user + "@siprec.local";
    }

    private string LogWarningAndReturnEmpty(string message)
    {
        _logger?.LogWarning(message);
        return string.Empty;
    }
}
