using SolleVia.Persist;
using SolleVia.Sipy.Core.SIP;
using SolleVia.Sipy.Core.RTP;
using SolleVia.Pelvirel.Events;
using ObmeNo.Connectors.SIPY.Services;
using ObmeNo.Connectors.PELVIREL.Models;
using ObmeNo.Models.Realtime.Messages;
using Serilog;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;

namespace ObmeNo.Connectors.PELVIREL.Services;

/// <summary>
/// Routes RTP packets from Pelvirel to the correct Position based on MaxCT and direction
/// Converts RTP packets to realtime RTPMessage format
/// Handles codec information and statistics tracking
/// </summary>
public class PelvirelRtpRouter : IDisposable
{
  private readonly ILogger _logger;
  private readonly ConcurrentDictionary<string, RtpStats> _stats;
  private readonly Dictionary<int, string> _codecMap;
  private bool _disposed;
  private PelvirelWebSocketManager _webSocketManager;
  private IAudioBufferSink? _audioBufferSink;
  private LastMediaClock _lastMedia;
  internal DateTimeOffset? LastMediaAt => _lastMedia.Read();

  /// <summary>
  /// Initializes a new instance of the <see cref="PelvirelRtpRouter"/> class
  /// </summary>
  public PelvirelRtpRouter(ILogger logger, PelvirelWebSocketManager webSocketManager, IAudioBufferSink? audioBufferSink = null)
  {
    this._webSocketManager = webSocketManager;
    this._audioBufferSink = audioBufferSink;
    _logger = logger.ForContext<PelvirelRtpRouter>();
    _stats = new ConcurrentDictionary<string, RtpStats>();
    _codecMap = new Dictionary<int, string>
    {
      { 0, "G711U" },    // PCMU
      { 8, "G711A" },    // PCMA
      { 9, "G722" },     // G.722
      { 18, "G729" },    // G.729
      { 101, "telephone-event" }  // DTMF
    };
  }

  /// <summary>
  /// Routes an RTP packet to the appropriate Position
  /// </summary>
  public void RouteRtpPacket(PelvirelLrdiSession session, string maxCtGuid, RTPPacket rtpPacket, RtpDirection direction)
  {
    if (_disposed || rtpPacket == null)
      return;

    // Stamped before any filtering, so DTMF and unmapped packets still count as recent media.
    _lastMedia.Stamp();
    try
    {
      // Update statistics
      UpdateStats(maxCtGuid, direction, rtpPacket);

      // Skip DTMF/telephone-event packets
      if (rtpPacket.Packet.Header.PayloadType == 101)
      {
        return;
      }

      // Determine which position to route to based on direction
      // To = Caller audio (to the call taker) → Route to CallerPosition
      // From = CallTaker audio → Route to CallTakerPosition
      var position = direction == RtpDirection.To
          ? session.CallerPosition
          : session.CallTakerPosition;

      if (position == null)
      {
        // Only log warning on first packet to avoid spam
        var statsKey = $"{maxCtGuid}:{direction}";
        // PacketCount is already incremented above, so 1 means this is the stream's first packet
        // and the warning is logged once.
        if (_stats.TryGetValue(statsKey, out var stats) && stats.PacketCount == 1)
        {
          _logger.Warning("No position mapped for {MaxCtGuid} direction {Direction} - skipping RTP routing",
              maxCtGuid, direction);
        }
        return;
      }

      // Convert RTP packet to RTPMessage
      var codecName = GetCodecName(rtpPacket.Packet.Header.PayloadType);
      var participantId = GenerateParticipantId(session, direction);
      var dialogId = GenerateDialogId(maxCtGuid, direction);

      var rtpMessage = new RTPMessage
      {
        ParticipantId = participantId,
        DialogId = dialogId,
        Encoding = codecName,
        Sequence = rtpPacket.Packet.Header.SequenceNumber,
        Timestamp = rtpPacket.Packet.Header.Timestamp,
        Data = rtpPacket.Packet.Payload
      };

      // Real-time delivery is authoritative and must remain inline. The
      // provider owns the recovery-buffer copy; its bounded writer path must
      // never delay or replace the live packet that SipyMax forwards.
      try
      {
        _webSocketManager.SendRtpPacket(session, rtpMessage);
      }
      finally
      {
        // In finally so the recovery copy is attempted even when the live send throws; that
        // exception still reaches the outer catch.
        PersistFrameBestEffort(session, maxCtGuid, rtpPacket, direction, codecName);
      }

      // Log periodic statistics
      if (rtpPacket.Packet.Header.SequenceNumber % 10 == 0) // Every 10th packet
      {
        _logger.Debug("Routed RTP packet: MaxCtGuid={MaxCtGuid}, Direction={Direction}, Position={Position}, Seq={Seq}, Size={Size}",
            maxCtGuid, direction, position.Name, rtpPacket.Packet.Header.SequenceNumber,
            rtpPacket.Packet.Payload.Length);
      }

    }
    catch (Exception ex)
    {
      _logger.Error(ex, "Error routing RTP packet for {MaxCtGuid}", maxCtGuid);
    }
  }

  private void PersistFrameBestEffort(
    PelvirelLrdiSession session, string maxCtGuid, RTPPacket rtpPacket,
    RtpDirection direction, string codecName)
  {
    if (_audioBufferSink is null) return;
    try
    {
      _audioBufferSink.WriteFrame(maxCtGuid, new(
        direction == RtpDirection.From
          ? BufferedParticipantRole.CallTaker
          : BufferedParticipantRole.Caller,
        codecName,
        rtpPacket.Packet.Header.SequenceNumber,
        rtpPacket.Packet.Header.Timestamp,
        rtpPacket.Packet.Payload));
      // The codec is recorded once per session, after the first frame that was written without
      // error.
      if (!session.BufferCodecSet)
      {
        session.BufferCodecSet = true;
        _audioBufferSink.SetCodec(maxCtGuid, codecName);
      }
    }
    catch (Exception ex)
    {
      _logger.Error(ex,
        "Unable to persist RTP in the Pelvirel telephony recovery buffer for {MaxCtGuid}", maxCtGuid);
    }
  }

  /// <summary>
  /// Generates a participant ID for the session
  /// </summary>
  private static string GenerateParticipantId(PelvirelLrdiSession session, RtpDirection direction)
    => ResolveParticipantId(session.MaxCtGuid, direction == RtpDirection.To
      ? ParticipantRole.Caller
      : ParticipantRole.CallTaker);

  /// <summary>
  /// Uses the same participant identity shape as the SIPY path.
  /// </summary>
  private static string ResolveParticipantId(string callId, ParticipantRole role)
    => "sip:" + callId + ":" + role.ToString().ToLowerInvariant();

  /// <summary>
  /// Generates a dialog ID for the specific direction
  /// </summary>
  private static string GenerateDialogId(string maxCtGuid, RtpDirection direction)
    => $"{maxCtGuid}-{direction.ToString().ToLower()}";

  /// <summary>
  /// Gets codec name from payload type
  /// </summary>
  private string GetCodecName(int payloadType)
  {
    if (_codecMap.TryGetValue(payloadType, out var codecName))
      return codecName;

    // Dynamic payload types (96-127)
    if (payloadType >= 96 && payloadType <= 127)
      return $"dynamic-{payloadType}";

    return $"unknown-{payloadType}";
  }

  /// <summary>
  /// Updates RTP statistics for monitoring
  /// </summary>
  private void UpdateStats(string maxCtGuid, RtpDirection direction, RTPPacket packet)
  {
    var statsKey = $"{maxCtGuid}:{direction}";
    var stats = _stats.GetOrAdd(statsKey, _ => new RtpStats());

    Interlocked.Increment(ref stats.PacketCount);
    Interlocked.Add(ref stats.ByteCount, packet.Packet.Payload.Length);
    stats.LastPacketTime = DateTime.UtcNow;

    // Check for packet loss
    var currentSeq = packet.Packet.Header.SequenceNumber;
    // A stream whose last sequence was 0 skips the gap check, so loss across a wrap to 0 is not
    // counted.
    if (stats.LastSequenceNumber > 0)
    {
      var expectedSeq = (ushort)(stats.LastSequenceNumber + 1);
      if (currentSeq != expectedSeq)
      {
        // The signed 16-bit difference handles wrap: last 65535, current 1 gives expected 0 and a
        // loss of 1. A late or repeated packet lies behind the expected one: it counts no loss and
        // leaves the last sequence, so the next in-order packet is not counted lost.
        var lost = (short)(currentSeq - expectedSeq);
        if (lost < 0)
          return;
        Interlocked.Add(ref stats.PacketsLost, lost);
      }
    }

    stats.LastSequenceNumber = currentSeq;
  }

  /// <summary>
  /// Gets RTP statistics for a call
  /// </summary>
  public RtpStats? GetStats(string maxCtGuid, RtpDirection direction)
  {
    var statsKey = $"{maxCtGuid}:{direction}";
    return _stats.TryGetValue(statsKey, out var stats) ? stats : null;
  }

  /// <summary>
  /// Clears statistics for a call
  /// </summary>
  public void ClearStats(string maxCtGuid)
  {
    // The ':' suffix stops one guid's prefix from clearing another guid's stats.
    var keys = _stats.Keys.Where(k => k.StartsWith(maxCtGuid + ":")).ToList();
    foreach (var key in keys)
    {
      _stats.TryRemove(key, out _);
    }
  }

  /// <summary>
  /// Disposes the RTP router
  /// </summary>
  public void Dispose()
  {
    if (_disposed) return;

    _logger.Debug("Disposing PelvirelRtpRouter with {Count} tracked streams", _stats.Count);

    _stats.Clear();
    _disposed = true;
  }
}

/// <summary>
/// RTP statistics for a media stream
/// </summary>
public class RtpStats
{
  public long PacketCount;
  public long ByteCount;
  public long PacketsLost;
  public DateTime LastPacketTime;
  public ushort LastSequenceNumber;
  private readonly DateTime _startTime = DateTime.UtcNow;

  public double GetLossRate()
  {
    // Loss is a share of expected packets: 90 received and 10 lost gives 10 / 100 = 10%.
    return PacketCount == 0 ? 0.0 : (double)PacketsLost / (PacketCount + PacketsLost) * 100.0;
  }

  public double GetBitrate()
  {
    // Elapsed is measured from when these stats were created, at the first packet, so this is the
    // stream's average rate.
    var elapsed = (DateTime.UtcNow - _startTime).TotalSeconds;
    return elapsed > 0 && PacketCount > 0 ? (ByteCount * 8.0) / elapsed : 0.0;
  }
}
