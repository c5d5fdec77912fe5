/*
 * Extracts per-media-stream details from an SDP body in one pass over its lines. Each m= line
 * opens a mutable stream builder, and the attribute and c= lines that follow fill in that builder
 * until the next m= line. The c= and direction lines seen before the first m= become session
 * defaults, copied into each stream when it is created. After the pass every builder is frozen
 * into an immutable record. Connection lines are reduced to an IP address by a shared helper that
 * is also public.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace SolleVia.SipRec.Core.Parsing;

public sealed record SipRecSdpMediaStream(
    string MediaType,
    int RemotePort,
    string Protocol,
    string Direction,
    string ConnectionInfo,
    IPAddress? ConnectionAddress,
    IReadOnlyList<int> PayloadTypes,
    IReadOnlyList<string> Codecs,
    string? Label,
    uint? Ssrc,
    IReadOnlyList<string> CryptoAttributes)
{
    /// <summary>
    /// This is a substring match, so "UDP/TLS/RTP/SAVPF" counts as secure here even though the SDES
    /// check below rejects it.
    /// </summary>
    public bool IsSecureProfile => Protocol.Contains("SAVP", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only the two exact profile names pass, compared without regard to case.
    /// </summary>
    public bool IsSdesCompatibleProfile =>
        string.Equals(Protocol, "RTP/SAVP", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(Protocol, "RTP/SAVPF", StringComparison.OrdinalIgnoreCase);
}

public static class SipRecSdpParser
{
    public static IReadOnlyList<SipRecSdpMediaStream> Parse(string sdp)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sdp);

        var streams = new List<MutableMediaStream>();
        MutableMediaStream? current = null;
        string? sessionConnectionInfo = null;
        string sessionDirection = "sendrecv";

        // Splitting on line feeds and trimming each line also strips a trailing carriage return,
        // so both CRLF and LF bodies are read.
        foreach (var rawLine in sdp.Split('\n'))
        {
            var line = rawLine.Trim();
            if (line.StartsWith("m=", StringComparison.Ordinal))
            {
                var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // An m= line needs media, port, protocol and at least one format token; a shorter
                // line adds no stream.
                if (parts.Length >= 4)
                {
                    // parts[0][2..] drops the "m=" prefix. For example, "m=audio 49170 RTP/AVP 0
                    // 8" gives media type "audio", port 49170, protocol "RTP/AVP" and the session
                    // defaults known so far.
                    current = new MutableMediaStream(parts[0][2..], ParseMediaPort(parts[1]), parts[2], sessionConnectionInfo, sessionDirection);
                    for (var index = 3; index < parts.Length; index++)
                    {
                        // Format tokens that are not integers are skipped, so the payload list can
                        // be shorter than the token list.
                        if (int.TryParse(parts[index], out var payloadType))
                        {
                            current.PayloadTypes.Add(payloadType);
                        }
                    }

                    streams.Add(current);
                }
                continue;
            }

            if (line.StartsWith("a=rtpmap:", StringComparison.Ordinal) && current is not null)
            {
                // Stores the text after the prefix, e.g. "0 PCMU/8000"; rtpmap lines before any m=
                // line are ignored.
                current.Codecs.Add(line[9..]);
                continue;
            }

            if (line.StartsWith("c=", StringComparison.Ordinal))
            {
                // Once a stream is open, every later c= line applies to the current stream and
                // never to the session default.
                if (current is not null)
                {
                    current.SetConnectionInfo(line);
                }
                else
                {
                    sessionConnectionInfo = line;
                }
                continue;
            }

            if (line.StartsWith("a=label:", StringComparison.Ordinal) && current is not null)
            {
                current.Label = line[8..];
                continue;
            }

            if (line.StartsWith("a=crypto:", StringComparison.Ordinal) && current is not null)
            {
                // Unlike label and rtpmap, the full line is kept, including the "a=crypto:"
                // prefix.
                current.CryptoAttributes.Add(line);
                continue;
            }

            // Only exact direction lines match. At session level they set the default for streams
            // created afterwards, which starts as sendrecv.
            if (line is "a=sendrecv" or "a=recvonly" or "a=sendonly" or "a=inactive")
            {
                if (current is not null)
                {
                    current.Direction = line[2..];
                }
                else
                {
                    sessionDirection = line[2..];
                }
                continue;
            }

            // Only the first parsable a=ssrc line per stream counts: "a=ssrc:12345 cname:x" yields
            // 12345, and later ssrc lines are ignored.
            if (line.StartsWith("a=ssrc:", StringComparison.Ordinal) &&
                current is not null &&
                current.Ssrc is null &&
                uint.TryParse(line[7..].Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault(), out var ssrc))
            {
                current.Ssrc = ssrc;
            }
        }

        return streams.Select(stream => stream.ToImmutable()).ToArray();
    }

    /// <summary>
    /// Drops any "/count" suffix, so "49170/2" gives 49170; a port that does not parse as an int
    /// becomes 0.
    /// </summary>
    private static int ParseMediaPort(string token)
    {
        var slashIndex = token.IndexOf('/');
        return int.TryParse(slashIndex >= 0 ? token[..slashIndex] : token, out var parsed) ? parsed : 0;
    }

    /// <summary>
    /// Returns false, with address set to IPAddress.None, for null, blank, short or unparsable
    /// lines.
    /// </summary>
    public static bool TryParseConnectionAddress(string? connectionLine, out IPAddress address)
    {
        address = IPAddress.None;
        if (string.IsNullOrWhiteSpace(connectionLine))
        {
            return false;
        }

        var parts = connectionLine.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var host = parts.Length >= 3 ? parts[^1] : null;
        var slashIndex = host?.IndexOf('/') ?? -1;
        if (slashIndex >= 0)
        {
            host = host![..slashIndex];
        }

        // A host name instead of a literal IP fails here, which leaves ConnectionAddress null
        // while the raw line is still kept.
        if (host is not null && IPAddress.TryParse(host, out var parsedAddress))
        {
            address = parsedAddress;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Collects one stream's values while its lines are read; only the output of ToImmutable leaves
    /// the parser.
    /// </summary>
    private sealed class MutableMediaStream
    {
        public MutableMediaStream(string mediaType, int remotePort, string protocol, string? connectionInfo, string direction)
        {
            MediaType = mediaType;
            RemotePort = remotePort;
            Protocol = protocol;
            Direction = direction;
            ConnectionInfo = connectionInfo ?? string.Empty;
            ConnectionAddress = TryParseConnectionAddress(connectionInfo, out var connectionAddress) ? connectionAddress : null;
            PayloadTypes = new List<int>();
            Codecs = new List<string>();
            CryptoAttributes = new List<string>();
            // Starts empty rather than null, so a stream without a=label reports an empty Label.
            Label = string.Empty;
        }

        public string MediaType { get; }

        public int RemotePort { get; }

        public string Protocol { get; }

        public string Direction { get; set; }

        public string ConnectionInfo { get; private set; }

        public IPAddress? ConnectionAddress { get; private set; }

        public List<int> PayloadTypes { get; }

        public List<string> Codecs { get; }

        public List<string> CryptoAttributes { get; }

        public string? Label { get; set; }

        public uint? Ssrc { get; set; }

        /// <summary>
        /// Keeps the raw line and its parsed address in step, and clears the address when the new
        /// line cannot be parsed.
        /// </summary>
        public void SetConnectionInfo(string value)
        {
            ConnectionInfo = value;
            ConnectionAddress = TryParseConnectionAddress(value, out var parsed) ? parsed : null;
        }

        /// <summary>
        /// Lists are copied to arrays, so the returned records do not share the builder's
        /// collections.
        /// </summary>
        public SipRecSdpMediaStream ToImmutable()
            => new(MediaType, RemotePort, Protocol, Direction, ConnectionInfo, ConnectionAddress, PayloadTypes.ToArray(), Codecs.ToArray(), Label, Ssrc, CryptoAttributes.ToArray());
    }
}
