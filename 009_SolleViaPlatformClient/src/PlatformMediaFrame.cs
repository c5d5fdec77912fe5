/*
 * Holds one received media payload with its participant, dialog, encoding, RTP sequence and
 * timestamp. The constructor rejects blank identifiers, trims them and copies the payload bytes,
 * so a frame does not change after it is built.
 */
namespace SolleVia.PlatformClient;

/// <summary>
/// One received RTP media payload delivered through a platform call media sub-stream.
/// </summary>
public sealed record PlatformMediaFrame
{
  private readonly string _participantId;
  private readonly string _dialogId;
  private readonly string _encoding;
  private readonly ushort _sequence;
  private readonly uint _timestamp;

  private readonly System.ReadOnlyMemory<byte> _payload;
  public PlatformMediaFrame(
      string participantId, string dialogId, string encoding, ushort sequence, uint timestamp, System.ReadOnlyMemory<byte> payload)
  {
    // Null, empty or whitespace-only values throw before any field is set; a value such as " dlg-7
    // " passes and is stored as "dlg-7".
    System.ArgumentException.ThrowIfNullOrWhiteSpace(participantId);
    System.ArgumentException.ThrowIfNullOrWhiteSpace(dialogId);
    System.ArgumentException.ThrowIfNullOrWhiteSpace(encoding);
    _participantId = participantId.Trim();
    _dialogId = dialogId.Trim();
    _encoding = encoding.Trim();
    _sequence = sequence;
    _timestamp = timestamp;
    // ToArray copies the bytes into a new array, so later writes to the caller's buffer do not
    // reach this frame.
    _payload = payload.ToArray();
  }

  public string ParticipantId => _participantId;
  public string DialogId => _dialogId;
  public string Encoding => _encoding;
  public ushort Sequence => _sequence;
  public uint Timestamp => _timestamp;
  public System.ReadOnlyMemory<byte> Payload => _payload;
}
