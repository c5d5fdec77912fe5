/*
 * Keeps the state of one SIPREC recording call and turns its INVITE into a list of RTP media
 * streams and optional recording metadata. Initialize parses the body, either multipart with SDP
 * and rs-metadata parts or bare SDP, and records call identifiers; TryUpdateFromReInvite later
 * appends any streams it does not already hold. SetupRtpChannels then opens one RTPChannel per
 * stream that has none yet, counts packets and forwards each one through OnRtpPacketReceived.
 * Close raises OnUnsubscribeEvents, closes every stream and hands back the local port pairs, and
 * Dispose runs Close only while the session is not yet closed. Subclasses adjust the flow through
 * the virtual DoSessionType hooks.
 */
using System.Net;
using System.Net.Sockets;
using PacketDotNet;
using Polly.Retry;
using SIPSorcery.Net;
using SIPSorcery.SIP;
using SIPSorcery.Sys;
using Serilog;

namespace ObmeNo.Connectors.SIPREC.Sessions;

public abstract class SIPRECSession : IDisposable
{
    public delegate (int RtpPort, int RtcpPort) PortPair(string callId);

    /// <summary>
    /// Set only by Close; Dispose reads it so that disposing an already closed session does not
    /// close the streams a second time.
    /// </summary>
    private bool _isClosed;
    /// <summary>
    /// Set only at the end of Initialize, and TryUpdateFromReInvite refuses to run while it is
    /// false.
    /// </summary>
    private bool _isInitialized;

    private LinkLayers DefaultLinkLayer = LinkLayers.Ethernet;

    protected SIPRECSession(string sessionType, ILogger logger)
    {
        // Starts empty so that SetupRtpChannels and Close can enumerate the streams before
        // Initialize runs; Initialize then replaces the whole list.
        RTPMediaStreams = [];
        SessionType = sessionType;
        _logger = logger;
    }

    public string CallId { get; set; }
    public SIPEndPoint FromEndPoint { get; set; }
    public DateTime StartTime { get; set; }
    public string LocalTag { get; set; }
    public string RemoteTag { get; set; }
    public bool IsConfirmed { get; set; }
    public int PacketCount { get; set; }
    public List<RTPMediaStream> RTPMediaStreams { get; set; }
    public SIPRECMetadata Metadata { get; set; }

    public event PortPair OnAllocatePortPair;

    // Common events
    public event Action<IPEndPoint, int, byte[], SIPRECSession, RTPMediaStream> OnRtpPacketReceived;

    public event Action<SIPResponse> OnSendSIPResponse;

    public event Action OnUnsubscribeEvents;

    /// <summary>
    /// Hook that runs first in Initialize; the base version does nothing and returns true.
    /// </summary>
    protected virtual bool DoSessionTypeInvitePreProcessing(SIPEndPoint localEndPoint, SIPEndPoint remoteEndPoint, SIPRequest sipRequest, IPAddress sipExternalIP)
    {
        return true;
    }

    /// <summary>
    /// Hook that runs after the session fields are filled, both on the first INVITE and on every
    /// accepted re-INVITE; the session itself is passed in as the last argument.
    /// </summary>
    protected virtual bool DoSessionTypeCallSpecificProcessing(SIPEndPoint localEndPoint, SIPEndPoint remoteEndPoint, SIPRequest sipRequest, IPAddress sipExternalIP, SIPRECSession session)
    {
        return true;
    }

    protected virtual void DoSessionTypeMediaStreamSpecificProcessing()
    {
        return;
    }
    /// <summary>
    /// The base version treats no stream as the call taker; TwilioSession overrides it to match
    /// streams whose label is "inbound", ignoring case.
    /// </summary>
    protected virtual bool DoSessionTypeCheckIsCalltaker(RTPMediaStream mediaStream)
    {
        return false;
    }

    public bool IsCalltaker(RTPMediaStream mediaStream)
    {
        return DoSessionTypeCheckIsCalltaker(mediaStream);
    }

    public bool Initialize(SIPEndPoint localEndPoint, SIPEndPoint remoteEndPoint, SIPRequest sipRequest, IPAddress sipExternalIP)
    {
        // See if session type wants to tweak things first
        var ret = DoSessionTypeInvitePreProcessing(localEndPoint, remoteEndPoint, sipRequest, sipExternalIP);

        // Parse the media streams from INVITE
        var mediaStreams = new List<RTPMediaStream>();
        SIPRECMetadata metadata = null;
        var isMultipartContent = false;

        // Check Content-Type and parse accordingly
        if (sipRequest.Body != null)
        {
            // The header is lowered so the "multipart" and "application/sdp" checks match any
            // casing; with any other type, or with no body, the session keeps no streams and no
            // metadata.
            var contentType = sipRequest.Header.ContentType?.ToLower();

            if (contentType?.Contains("multipart") == true ||
                contentType?.Contains("application/sdp") == true)
            {
                isMultipartContent = true;
                mediaStreams = ParseSIPRECContent(localEndPoint, remoteEndPoint, sipRequest, out metadata);
            }
        }


        // Store all the session info before returning the response
        CallId = sipRequest.Header.CallId;
        FromEndPoint = remoteEndPoint;
        StartTime = DateTime.UtcNow;
        // A To tag already on the request is reused, otherwise a fresh one is created for this
        // side of the dialog.
        LocalTag = sipRequest.Header.To.ToTag ?? CallProperties.CreateNewTag();
        RemoteTag = sipRequest.Header.From.FromTag;
        RTPMediaStreams = mediaStreams;
        Metadata = metadata;

        DoSessionTypeCallSpecificProcessing(localEndPoint, remoteEndPoint, sipRequest, sipExternalIP, this);
        // Assigns the flag and returns it, so Initialize always reports true once it gets this
        // far.
        return _isInitialized = true;
    }

    public bool TryUpdateFromReInvite(SIPEndPoint localEndPoint, SIPEndPoint remoteEndPoint, 
        SIPRequest sipRequest, IPAddress sipExternalIP)
    {
        // A re-INVITE can only extend a session whose first INVITE has already been processed.
        if (!_isInitialized)
        {
            return false;
        }

        // Parse new media streams from re-INVITE
        var mediaStreams = new List<RTPMediaStream>();
        SIPRECMetadata metadata = null;
        var isMultipartContent = false;

        // Check Content-Type and parse accordingly (reuse existing logic)
        if (sipRequest.Body != null)
        {
            var contentType = sipRequest.Header.ContentType?.ToLower();
            if (contentType?.Contains("multipart") == true ||
                contentType?.Contains("application/sdp") == true)
            {
                isMultipartContent = true;
                mediaStreams = ParseSIPRECContent(localEndPoint, remoteEndPoint, sipRequest, out metadata);
            }
        }

        // Update session with new information
        var isRefresh = true;

        // Streams are only ever added, never removed or changed; for example, an existing audio
        // stream on remote port 5000 with label "1" matches an identical offer and is skipped,
        // while the same offer on port 5002 is appended as a new stream.
        foreach (var newStream in mediaStreams)
        {
            var existingStream = RTPMediaStreams.Find(s =>
               s.MediaType == newStream.MediaType &&
               s.RemotePort == newStream.RemotePort &&
               s.Protocol == newStream.Protocol &&
               s.Direction == newStream.Direction &&
               s.Label == newStream.Label);

            if (existingStream == null)
            {
                isRefresh = false;
                RTPMediaStreams.Add(newStream);
                _logger.Information("New media stream added to session {callId}: {mediaType} on port {port}",
                    CallId, newStream.MediaType, newStream.RemotePort);
            }
        }


        // Update other session properties
        FromEndPoint = remoteEndPoint;
        // A re-INVITE without a metadata part leaves the earlier metadata in place.
        Metadata = metadata ?? Metadata; // Keep existing metadata if none in re-INVITE

        // Call session type specific processing for this specific path through the session creation
        DoSessionTypeCallSpecificProcessing(localEndPoint, remoteEndPoint, sipRequest, sipExternalIP, this);

        return true;
    }

    /// <summary>
    /// Returns the parsed streams and sets metadata only when an rs-metadata part parses; each
    /// stream whose label appears in that metadata is linked to its stream data.
    /// </summary>
    private List<RTPMediaStream> ParseSIPRECContent(SIPEndPoint localEndPoint, SIPEndPoint remoteEndPoint,
        SIPRequest sipRequest, out SIPRECMetadata metadata)
    {
        var mediaStreams = new List<RTPMediaStream>();
        metadata = null;

        var bodyContent = sipRequest.Body;
        var contentType = sipRequest.Header.ContentType;

        // For multipart SIPREC content
        if (contentType?.StartsWith("multipart/mixed") == true)
        {
            _logger.Debug("Multipart SDP content detected");

            // Parse multipart MIME content
            var boundary = GetBoundaryFromContentType(contentType);

            // Each part still carries its own MIME headers, so the content-type text checks below
            // look at those header lines; ParseSdp ignores any lines it does not recognise.
            var parts = bodyContent.Split(["--" + boundary], StringSplitOptions.RemoveEmptyEntries);

            foreach (var part in parts)
            {
                if (part.Contains("application/sdp"))
                {
                    // Extract and parse SDP
                    var sdp = ParseSdp(part);
                    mediaStreams.AddRange(sdp);

                    _logger.Debug("SIPREC SDP found {streamcount} streams.", sdp.Count);
                }
                else if (part.Contains("application/rs-metadata"))
                {
                    try
                    {
                        // If the part has no "<?xml", IndexOf gives -1 and Substring throws; the
                        // catch below logs this and metadata is not set from this part.
                        var xmlContent = part.Substring(part.IndexOf("<?xml"));
                        metadata = SIPRECMetadataParser.ParseSiprecMetadata(xmlContent);
                        _logger.Debug("SIPREC metadata with {streams} streams", metadata.StreamsByLabel.Count);

                    }
                    catch (Exception ex)
                    {
                        _logger.Warning("SIPREC unable to parse metadata {exception}", ex);
                    }
                }
            }
        }
        // For standard SDP content
        else if (bodyContent.Trim().StartsWith("v="))
        {
            _logger.Debug("Standard SDP content detected");
            var sdp = ParseSdp(bodyContent);
            mediaStreams.AddRange(sdp);
        }

        // Crosswire the metadata and the sdp
        if (metadata?.StreamsByLabel != null)
        {
            // Streams without a label, or whose label is missing from the metadata, are left
            // without StreamData.
            foreach (var stream in mediaStreams)
            {
                if (stream.Label != null && metadata.StreamsByLabel.TryGetValue(stream.Label, out var streamData))
                {
                    stream.StreamData = streamData;
                    _logger.Debug("SIPREC meta data matches {label} to {aor}", stream.Label,streamData.ReceivingParticipant.Aor);
                }
            }
        }

        return mediaStreams;
    }

    /// <summary>
    /// Example: `multipart/mixed; boundary="b1"; x=y` gives b1, and
    /// `multipart/mixed;boundary=b1;x=y` gives b1 as well; with no boundary parameter the result is
    /// null.
    /// </summary>
    private string GetBoundaryFromContentType(string contentType)
    {
        if (string.IsNullOrEmpty(contentType))
            return null;

        // Find boundary parameter in Content-Type header
        var boundaryIndex = contentType.IndexOf("boundary=", StringComparison.OrdinalIgnoreCase);
        if (boundaryIndex == -1)
            return null;

        // Extract boundary value (handle quotes if present)
        var boundaryStart = boundaryIndex + "boundary=".Length;
        var boundaryValue = contentType.Substring(boundaryStart);

        // Handle quoted boundaries
        if (boundaryValue.StartsWith("\""))
        {
            var endQuote = boundaryValue.IndexOf("\"", 1);
            if (endQuote > 0)
                return boundaryValue.Substring(1, endQuote - 1);
        }
        else
        {
            // Handle unquoted boundary - might have trailing parameters
            var endIndex = boundaryValue.IndexOf(';');
            if (endIndex > 0)
                boundaryValue = boundaryValue.Substring(0, endIndex);
        }

        return boundaryValue.Trim();
    }

    /// <summary>
    /// Reads the SDP one line at a time and keeps track of the most recent m= stream. Attribute
    /// lines only apply to that stream, so attributes that come before the first m= line are
    /// dropped. Splitting on '\n' and then trimming each line also copes with CRLF line endings.
    /// </summary>
    private List<RTPMediaStream> ParseSdp(string sdp)
    {
        var mediaStreams = new List<RTPMediaStream>();
        var lines = sdp.Split('\n');
        RTPMediaStream currentMediaStream = null;
        // Holds the last c= line seen. A session-level c= is copied onto every stream created
        // after it, and a c= inside a media section is copied onto that stream when the next m=
        // line starts or when parsing ends.
        string audioConnectionInfo = null;

        foreach (var rawLine in lines)
        {
            var line = rawLine.Trim();

            if (line.StartsWith("m="))
            {
                // Example: "m=audio 4000 RTP/AVP 0 8" gives media type audio, remote port 4000,
                // protocol RTP/AVP and payload types 0 and 8; a port that is not a number becomes
                // 0.
                var parts = line.Split(' ');
                if (parts.Length >= 4)
                {
                    if (currentMediaStream != null && !string.IsNullOrWhiteSpace(audioConnectionInfo))
                    {
                        currentMediaStream.ConnectionInfo = audioConnectionInfo;
                    }

                    var mediaType = parts[0].Substring(2);
                    currentMediaStream = new RTPMediaStream
                    {
                        MediaType = mediaType,
                        RemotePort = int.TryParse(parts[1], out var port) ? port : 0,
                        Protocol = parts[2]
                    };

                    if (!string.IsNullOrWhiteSpace(audioConnectionInfo))
                    {
                        currentMediaStream.ConnectionInfo = audioConnectionInfo;
                    }

                    // for now assume all remaining values are payload types
                    for (var i = 3; i < parts.Length; i++)
                    {
                        if (int.TryParse(parts[i], out var pt))
                        {
                            currentMediaStream.PayloadTypes.Add(pt);
                        }
                    }

                    mediaStreams.Add(currentMediaStream);
                    _logger.Information(
                        $"Parsed media: Type={currentMediaStream.MediaType}, RemotePort={currentMediaStream.RemotePort}, Protocol={currentMediaStream.Protocol}");
                }
            }
            else if (line.StartsWith("a=rtpmap:") && currentMediaStream != null)
            {
                // Keeps the rest of the line as written, for example "0 PCMU/8000".
                var codec = line.Substring(9); // Remove "a=rtpmap:"
                currentMediaStream.Codecs.Add(codec);
                _logger.Debug($"Codec: {line}");
            }
            else if (line.StartsWith("c="))
            {
                audioConnectionInfo = line;
                _logger.Debug($"Connection: {line}");
            }
            else if (line.StartsWith("a=label:"))
            {
                if (currentMediaStream != null)
                {
                    currentMediaStream.Label = line.Substring("a=label:".Length);
                }
            }
            else if (line.StartsWith("a=sendrecv") || line.StartsWith("a=recvonly") ||
                     line.StartsWith("a=sendonly") || line.StartsWith("a=inactive"))
            {
                if (currentMediaStream != null)
                {
                    // Stores the direction without the "a=" prefix, for example "sendonly".
                    currentMediaStream.Direction = line.Substring(2);
                }
            }
            else if (line.StartsWith("a=ssrc:") && currentMediaStream != null)
            {
                // Only capture the first SSRC if multiple are present
                if (!currentMediaStream.SSRC.HasValue)
                {
                    // Takes only the numeric id before the first space, for example 1234 from
                    // "a=ssrc:1234 cname:x".
                    var ssrcPart = line.Substring("a=ssrc:".Length).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).First();
                    if (uint.TryParse(ssrcPart, out var ssrc))
                    {
                        currentMediaStream.SSRC = ssrc;
                    }
                }
            }

            // Ignore other lines to keep the code clean.
        }

        // If the last currentMediaStream lacks connection info, use the last captured audio connection info
        if (currentMediaStream != null && !string.IsNullOrWhiteSpace(audioConnectionInfo))
        {
            currentMediaStream.ConnectionInfo = audioConnectionInfo;
        }

        return mediaStreams;
    }

    /// <summary>
    /// Only streams that have no channel yet are opened, so calling this again after a re-INVITE
    /// starts channels just for the newly added streams. Each channel listens on every interface at
    /// the stream's LocalRtpPort.
    /// </summary>
    public async Task SetupRtpChannels()
    {
        try
        {
            _logger.Debug($"Setting up RTP monitoring for session {CallId}");

            foreach (var mediaStream in RTPMediaStreams.Where(s => s.RtpChannel == null))
            {
                var localEndPoint = new IPEndPoint(IPAddress.Any, mediaStream.LocalRtpPort);

                // Create RTP channel with minimal configuration
                var rtpChannel = new RTPChannel(true, localEndPoint.Address, localEndPoint.Port);

                // Set up packet reception
                Action<int, IPEndPoint, byte[]> packetReceiver = (localPort, remoteEndPoint, buffer) =>
                {
                    // Both the session total and the per-stream count go up before the packet is
                    // passed on.
                    PacketCount++;
                    mediaStream.PacketCount++;
                    OnRtpPacketReceived?.Invoke(remoteEndPoint, localPort, buffer, this, mediaStream);
                };

                rtpChannel.OnRTPDataReceived += packetReceiver;
                // Keeps a way to detach this handler from the channel, stored on the stream
                // itself.
                mediaStream.UnSubscribePacketEvent += () => rtpChannel.OnRTPDataReceived -= packetReceiver;

                // Start the channel (no transmitter needed)
                rtpChannel.Start();

                mediaStream.RtpChannel = rtpChannel;

                _logger.Information(
                    $"RTP Channel monitoring started on port {mediaStream.LocalRtpPort} for {mediaStream.MediaType} stream in session {CallId}");
            }
        }
        catch (Exception ex)
        {
            // One failure ends the loop: streams set up before it keep their running channels, and
            // the streams after it stay without one.
            _logger.Warning($"Error setting up RTP channels: {ex}");
        }
    }


    /// <summary>
    /// Returns one (LocalRtpPort, LocalRtcpPort) pair per stream. This method does not check
    /// _isClosed, so calling it again repeats the unsubscribe and the per-stream closes.
    /// </summary>
    public List<Tuple<int, int>> Close(string reason)
    {
        try
        {
            // A failure here is only logged, so the streams are still closed afterwards.
            OnUnsubscribeEvents?.Invoke();
        }
        catch (Exception ex)
        {
            _logger.Warning("Error unsubscribing events: {Exception}", ex);
        }

        // Close RTP channels
        var ret = new List<Tuple<int,int>>();
        foreach (var mediaStream in RTPMediaStreams)
        {
            try
            {
                // The pair is recorded before the stream is closed, so it is still returned even
                // if that close throws.
                ret.Add(new Tuple<int, int>(mediaStream.LocalRtpPort, mediaStream.LocalRtcpPort));
                mediaStream.Close(reason);
            }
            catch (Exception ex)
            {
                _logger.Warning("Error closing RTP channel: {Exception}", ex);
            }
        }
        _isClosed = true;
        return ret;
    }

    /// <summary>
    /// Dispose does nothing more once Close has already run, whether Close was called directly or
    /// from an earlier Dispose.
    /// </summary>
    public void Dispose()
    {
        if (!_isClosed)
        {
            Close("Session disposed");
        }
    }

    protected string SessionType { get; }
    protected ILogger _logger { get; }
    public bool isClosed => _isClosed;
    public bool isInitialized => _isInitialized;
}
