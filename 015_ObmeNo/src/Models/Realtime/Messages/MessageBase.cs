/*
 * Base for realtime messages: subclasses fix Type, and all of them carry a version, participant ID
 * and dialog ID.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace ObmeNo.Models.Realtime.Messages;

public abstract class MessageBase
{
    public abstract string Type { get; }
    public string Version { get; private set; } = "1.0";
    public required string ParticipantId { get; set; }
    public required string DialogId { get; set; }
}
