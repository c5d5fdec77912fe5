using System.Text.Json.Serialization;

namespace ObmeNo.Capture;

/// <summary>A patch's decoded membership — a kind, number, and member list.</summary>
/// <param name="Kind">The patch kind identifier.</param>
/// <param name="Said">The originating system ID, when the kind reports one.</param>
/// <param name="Number">The patch number within its kind.</param>
/// <param name="Members">The member talkgroups, in wire order.</param>
internal sealed record RadioPatch(
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Kind,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Said,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Number,
    RadioPatchMember[] Members);

/// <summary>One member of a patch, with its own talkgroup and user.</summary>
/// <param name="Kind">The member kind identifier.</param>
/// <param name="TalkgroupId">The member's talkgroup ID.</param>
/// <param name="User">The member's user identity, when present.</param>
internal sealed record RadioPatchMember(
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Kind,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? TalkgroupId,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] RadioIdentity? User);
