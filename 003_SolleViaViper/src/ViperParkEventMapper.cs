/*
 * Turns one decoded AMI block into a map result that holds an optional park event, an outcome and
 * a short reason code. Map first filters out blocks that are not UserEvent events, then picks a
 * mapper by the UserEvent name: Park, ParkTimeout, SharedLineMsg or Hangup, each compared
 * case-insensitively. Each mapper checks the headers it needs. It returns Malformed with no event
 * when a required header is absent, Ignored for messages it does not handle, Unsupported with an
 * event when a code value is unrecognised, and Decoded otherwise. Slots pass through
 * NormalizeSlot, and reasons come from ToReason.
 */
using System;
using System.Globalization;
using System.Net;

namespace SolleVia.Viper
{
    /// <summary>
    /// Converts decoded AMI user events into park events.
    /// </summary>
    internal static class ViperParkEventMapper
    {
        /// <summary>
        /// Compared case-insensitively in MapParkTimeout to choose HoldWarning or TimedOut.
        /// </summary>
        private const string HoldWarningStatus = "HoldWarningDelay";
        private const string TimeoutStatus = "Timeout";

        public static ViperParkMapResult Map(
            ViperAmiBlock block,
            IPAddress nodeAddress,
            DateTimeOffset captureTimestamp)
        {
            // A block not headed by Event is treated as a control message when headed by Response
            // or Action, and as partial with any other first header.
            if (!block.FirstHeader.Equals("Event", StringComparison.OrdinalIgnoreCase))
            {
                return block.FirstHeader.Equals("Response", StringComparison.OrdinalIgnoreCase)
                    || block.FirstHeader.Equals("Action", StringComparison.OrdinalIgnoreCase)
                        ? Ignored("control_block")
                        : Ignored("partial_block");
            }

            // A missing Event header also fails this comparison, so such a block is ignored as
            // other_event.
            if (!string.Equals(block["Event"], "UserEvent", StringComparison.OrdinalIgnoreCase))
            {
                return Ignored("other_event");
            }

            string? userEvent = block["UserEvent"];
            return string.Equals(userEvent, "Park", StringComparison.OrdinalIgnoreCase)
                ? MapPark(block, nodeAddress, captureTimestamp)
                : string.Equals(userEvent, "ParkTimeout", StringComparison.OrdinalIgnoreCase)
                    ? MapParkTimeout(block, nodeAddress, captureTimestamp)
                    : string.Equals(userEvent, "SharedLineMsg", StringComparison.OrdinalIgnoreCase)
                        ? MapSharedLine(block, nodeAddress, captureTimestamp)
                        : string.Equals(userEvent, "Hangup", StringComparison.OrdinalIgnoreCase)
                            ? MapHangup(block, nodeAddress, captureTimestamp)
                            : Ignored("other_user_event");
        }

        private static ViperParkMapResult MapPark(
            ViperAmiBlock block,
            IPAddress nodeAddress,
            DateTimeOffset captureTimestamp)
        {
            string? operation = block["Op"];
            // A missing Op gives null here and falls to Unknown, like any letter other than P, U
            // or A.
            ViperParkEventKind kind = operation?.ToUpperInvariant() switch
            {
                "P" => ViperParkEventKind.Parked,
                "U" => ViperParkEventKind.Unparked,
                "A" => ViperParkEventKind.Abandoned,
                _ => ViperParkEventKind.Unknown,
            };
            // The call ID is checked before the channel, so a block missing both reports the
            // missing call ID.
            string? uniqueCallId = block["UniqueCallId"];
            if (uniqueCallId == null)
            {
                return Malformed("park_missing_unique_call_id");
            }

            bool unparked = kind == ViperParkEventKind.Unparked;
            // For an unpark, the parked call is in ParkChannel and Channel is the party retrieving
            // it. For every other operation, Channel is the parked call and there is no retrieving
            // channel.
            string? trunkChannel = unparked ? block["ParkChannel"] : block["Channel"];
            // Unknown operations skip this check, so they are still returned as Unsupported with
            // whatever fields were present.
            if (trunkChannel == null && kind != ViperParkEventKind.Unknown)
            {
                return Malformed(unparked ? "park_missing_park_channel" : "park_missing_channel");
            }

            // Devices fills the argument place that MapParkTimeout fills from the Position header.
            var parkEvent = new ViperParkEvent(
                kind,
                uniqueCallId,
                trunkChannel,
                unparked ? block["Channel"] : null,
                NormalizeSlot(block["ParkDN"]),
                block["Devices"],
                block["TrunkUniqueCallId"],
                nodeAddress,
                captureTimestamp)
            {
                Operation = operation,
            };
            return kind == ViperParkEventKind.Unknown
                ? new ViperParkMapResult(parkEvent, ViperConsoleFeedOutcome.Unsupported, "park_unknown_operation")
                : new ViperParkMapResult(parkEvent, ViperConsoleFeedOutcome.Decoded, ToReason(kind));
        }

        private static ViperParkMapResult MapParkTimeout(
            ViperAmiBlock block,
            IPAddress nodeAddress,
            DateTimeOffset captureTimestamp)
        {
            string? uniqueCallId = block["UniqueCallId"];
            if (uniqueCallId == null)
            {
                return Malformed("park_timeout_missing_unique_call_id");
            }

            string? status = block["Status"];
            // Any other status, including a missing one, gives Unknown and an Unsupported result.
            // Neither kind requires a channel.
            ViperParkEventKind kind = string.Equals(status, HoldWarningStatus, StringComparison.OrdinalIgnoreCase)
                ? ViperParkEventKind.HoldWarning
                : string.Equals(status, TimeoutStatus, StringComparison.OrdinalIgnoreCase)
                    ? ViperParkEventKind.TimedOut
                    : ViperParkEventKind.Unknown;

            var parkEvent = new ViperParkEvent(kind, uniqueCallId, block["Channel"], null, NormalizeSlot(block["ParkDN"]), block["Position"], null, nodeAddress, captureTimestamp)
            {
                Status = status,
                RemainingTimeSeconds = int.TryParse(
                    block["RemainingTime"],
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out int remainingTime)
                        ? remainingTime
                        : null,
            };
            return kind == ViperParkEventKind.Unknown
                ? new ViperParkMapResult(parkEvent, ViperConsoleFeedOutcome.Unsupported, "park_timeout_unknown_status")
                : new ViperParkMapResult(parkEvent, ViperConsoleFeedOutcome.Decoded, ToReason(kind));
        }

        private static ViperParkMapResult MapSharedLine(
            ViperAmiBlock block,
            IPAddress nodeAddress,
            DateTimeOffset captureTimestamp)
        {
            string? operation = block["Op"];
            // Nullable here, unlike in MapPark, so unrecognised line operations are dropped as
            // Ignored rather than returned as Unsupported.
            ViperParkEventKind? kind = operation?.ToUpperInvariant() switch
            {
                "H" => ViperParkEventKind.LineHeld,
                "C" => ViperParkEventKind.LineConnected,
                _ => null,
            };
            if (kind == null)
            {
                return Ignored("other_line_message");
            }

            string? peerAddress = block["Devices"];
            // A connect message is kept only when DeviceDN names the device in Devices: with
            // Devices 1001, DeviceDN must be SIP/1001 in any case. Held messages skip this check.
            // Both ignore checks run before the required-header checks, so an ignored message that
            // also lacks a call ID is Ignored, not Malformed.
            if (kind == ViperParkEventKind.LineConnected
                && (peerAddress == null || !string.Equals(block["DeviceDN"], "SIP/" + peerAddress, StringComparison.OrdinalIgnoreCase)))
            {
                return Ignored("line_party_connected");
            }

            string? uniqueCallId = block["UniqueCallId"];
            if (uniqueCallId == null)
            {
                return Malformed("line_missing_unique_call_id");
            }

            string? initChannel = block["InitChannel"];
            if (initChannel == null)
            {
                return Malformed("line_missing_init_channel");
            }

            var parkEvent = new ViperParkEvent(
                kind.Value,
                uniqueCallId,
                initChannel,
                kind == ViperParkEventKind.LineConnected ? block["LocalChannel"] : null,
                null,
                peerAddress,
                null,
                nodeAddress,
                captureTimestamp)
            {
                Operation = operation,
            };
            return new ViperParkMapResult(parkEvent, ViperConsoleFeedOutcome.Decoded, ToReason(kind.Value));
        }

        private static ViperParkMapResult MapHangup(
            ViperAmiBlock block,
            IPAddress nodeAddress,
            DateTimeOffset captureTimestamp)
        {
            // Hangups read the call ID from x-UniqueCall_ID rather than UniqueCallId. Without it,
            // the hangup is Ignored, whereas the other mappers return Malformed for a missing call
            // ID.
            string? uniqueCallId = block["x-UniqueCall_ID"];
            if (uniqueCallId == null)
            {
                return Ignored("hangup_without_call");
            }

            string? channel = block["Channel"];
            if (channel == null)
            {
                return Malformed("hangup_missing_channel");
            }

            var parkEvent = new ViperParkEvent(
                ViperParkEventKind.ChannelHungUp,
                uniqueCallId,
                channel,
                null,
                null,
                null,
                null,
                nodeAddress,
                captureTimestamp);
            return new ViperParkMapResult(parkEvent, ViperConsoleFeedOutcome.Decoded, ToReason(parkEvent.Kind));
        }

        private static string? NormalizeSlot(string? parkDn)
        {
            // Strips a leading R or r when more characters follow: R701 becomes 701. A lone R, 701
            // and null pass through unchanged.
            return parkDn?.Length > 1 && char.ToUpperInvariant(parkDn[0]) == 'R'
                ? parkDn[1..]
                : parkDn;
        }

        private static string ToReason(ViperParkEventKind kind)
        {
            // Unknown and any unlisted kind map to "unknown"; the Unsupported paths pass their own
            // reasons instead.
            return kind switch
            {
                ViperParkEventKind.Parked => "parked",
                ViperParkEventKind.Unparked => "unparked",
                ViperParkEventKind.Abandoned => "abandoned",
                ViperParkEventKind.HoldWarning => "hold_warning",
                ViperParkEventKind.TimedOut => "park_timed_out",
                ViperParkEventKind.LineHeld => "line_held",
                ViperParkEventKind.LineConnected => "line_connected",
                ViperParkEventKind.ChannelHungUp => "channel_hung_up",
                _ => "unknown",
            };
        }

        /// <summary>
        /// Ignored and Malformed results never carry an event.
        /// </summary>
        private static ViperParkMapResult Ignored(string reason)
        {
            return new ViperParkMapResult(null, ViperConsoleFeedOutcome.Ignored, reason);
        }

        private static ViperParkMapResult Malformed(string reason)
        {
            return new ViperParkMapResult(null, ViperConsoleFeedOutcome.Malformed, reason);
        }
    }

    /// <summary>
    /// Event is null for Ignored and Malformed results and set for Decoded and Unsupported ones.
    /// </summary>
    internal sealed record ViperParkMapResult(
        ViperParkEvent? Event,
        ViperConsoleFeedOutcome Outcome,
        string Reason);
}
