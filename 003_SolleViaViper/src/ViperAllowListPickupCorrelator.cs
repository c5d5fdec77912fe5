/*
 * Reads SIP INVITE headers to build an allow-list call leg, which needs x-UniqueCall_ID plus
 * either x-op ("verb;channel") or x-remotechannel. The leg is built from the trunk channel and the
 * unique call ID joined by a NUL character. It is a pickup when the x-op verb is unpark or unhold,
 * or, without x-op, when x-parktimeout is "yes", both compared case-insensitively.
 */
using SolleVia.Sipy.Core.SIP;

namespace SolleVia.Viper;

public sealed class ViperAllowListPickupCorrelator : IAllowListPickupCorrelator
{
    private const string Operation = "x-op";
    private const string RemoteChannel = "x-remotechannel";
    private const string UniqueCallId = "x-UniqueCall_ID";
    private const string ParkTimeout = "x-parktimeout";

    public IReadOnlyList<string> HeaderNames { get; } =
    [
        Operation,
        RemoteChannel,
        UniqueCallId,
        ParkTimeout
    ];

    public AllowListCallLeg? Identify(IReadOnlyDictionary<string, string> inviteHeaders)
    {
        ArgumentNullException.ThrowIfNull(inviteHeaders);

        if (Value(inviteHeaders, UniqueCallId) is not { } uniqueCallId)
            return null;

        // When x-op is present it decides alone: a value without ';' or with an empty channel
        // yields null even if x-remotechannel is set.
        if (Value(inviteHeaders, Operation) is { } operationValue)
        {
            var separator = operationValue.IndexOf(';');
            if (separator < 0)
                return null;

            var verb = operationValue[..separator].Trim();
            if (operationValue[(separator + 1)..].Trim() is { Length: > 0 } trunkChannel)
                return Leg(trunkChannel, uniqueCallId, IsPickupVerb(verb));
        }
        else if (Value(inviteHeaders, RemoteChannel) is { } remoteChannel)
        {
            var isPickup = string.Equals(Value(inviteHeaders, ParkTimeout), "yes", StringComparison.OrdinalIgnoreCase);
            return Leg(remoteChannel, uniqueCallId, isPickup);
        }

        return null;
    }

    private static bool IsPickupVerb(string verb) =>
        verb.Equals("unpark", StringComparison.OrdinalIgnoreCase) ||
        verb.Equals("unhold", StringComparison.OrdinalIgnoreCase);

    private static AllowListCallLeg Leg(string trunkChannel, string uniqueCallId, bool isPickup) =>
        new(trunkChannel + '\0' + uniqueCallId, isPickup);

    /// <summary>
    /// Missing, empty or whitespace-only headers read as null; present values are trimmed.
    /// </summary>
    private static string? Value(IReadOnlyDictionary<string, string> headers, string name)
    {
        if (!headers.TryGetValue(name, out var value))
            return null;

        return NullIfEmpty(value.Trim());
    }

    private static string? NullIfEmpty(string value) => value.Length == 0 ? null : value;
}
