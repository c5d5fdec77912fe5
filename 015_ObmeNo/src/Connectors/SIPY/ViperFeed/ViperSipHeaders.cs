using System;
using System.Collections.Generic;

namespace ObmeNo.Connectors.SIPY.ViperFeed;

/// <summary>
/// The Viper SIP-header names captured per dialog, and their interpretation as a call leg.
/// Headers absent from a message resolve to empty.
/// </summary>
internal static class ViperSipHeaders
{
    /// <summary>
    /// Viper operation header; the operation name is the value's leading run, optionally followed by a
    /// parameter string after a semicolon.
    /// </summary>
    public const string Operation = "x-op";
    
    /// <summary>The trunk channel a position parked or unparked.</summary>
    public const string RemoteChannel = "x-remotechannel";
    
    /// <summary>The per-call unique identifier.</summary>
    public const string UniqueCallId = "x-UniqueCall_ID";
    
    /// <summary>Whether a parked call has timed out.</summary>
    public const string ParkTimeout = "x-parktimeout";
    
    /// <summary>The capture list forwarded on every dialog.</summary>
    public const string DefaultCaptureList = "x-op, x-remotechannel, x-UniqueCall_ID, x-parktimeout";
    
    /// <summary>The outbound-transfer marker in the dialed URI's user part (<c>*897</c> followed by the extension).</summary>
    public const string OutboundTransferPrefix = "*897";

    /// <summary>
    /// Classifies a dialog's captured headers as a Viper call leg, or returns
    /// <see cref="ViperLegHeaders.None"/> when they carry none.
    /// </summary>
    /// <param name="headers">The captured header map.</param>
    /// <param name="dialedUser">The dialed URI's user part — outbound transfers carry a <c>*897</c> prefix.</param>
    public static ViperLegHeaders Parse(IReadOnlyDictionary<string, string>? headers, string? dialedUser = null)
    {
        // With no headers there is nothing to classify.
        if (headers == null || headers.Count == 0)
        {
            return ViperLegHeaders.None;
        }
    
        var uniqueCallId = Value(headers, UniqueCallId);
    
        var operation = Value(headers, Operation);
        // The operation header takes precedence: when present, the remote-channel and park-timeout
        // headers are never read.
        if (operation != null)
        {
            var separator = operation.IndexOf(';');
            var name = (separator < 0 ? operation : operation[..separator]).Trim();
            // For "unpark; 1234" the name is "unpark" and the parameter "1234"; a trailing
            // semicolon with nothing after it gives no parameter.
            var parameter = separator < 0 ? null : NullIfEmpty(operation[(separator + 1)..].Trim());
    
            // Only the operation name is matched, case-insensitively; "unhold" toward a *897
            // dialed user is an outbound transfer and so counts as Other, not a line retrieval.
            var kind = name.ToLowerInvariant() switch
            {
                "unpark" => ViperLegKind.Unpark,
                "unhold" when !IsOutboundTransfer(dialedUser) => ViperLegKind.LineRetrieve,
                _ => ViperLegKind.Other
            };
    
            // An operation header without a parameter yields None rather than falling through to
            // the park checks, so a bare "unpark" never reads as a parked call.
            return parameter == null ? ViperLegHeaders.None : new ViperLegHeaders(kind, parameter, uniqueCallId, true);
        }
    
        var channel = Value(headers, RemoteChannel);
        if (channel == null)
        {
            return ViperLegHeaders.None;
        }
    
        // Any timeout value other than "yes" in any case, including a missing header, classifies
        // the leg as a plain park.
        var parkTimedOut = string.Equals(Value(headers, ParkTimeout), "yes", StringComparison.OrdinalIgnoreCase);
        return new ViperLegHeaders(parkTimedOut ? ViperLegKind.ParkTimeout : ViperLegKind.ParkService, channel,
            uniqueCallId, false);
    
        static bool IsOutboundTransfer(string? dialedUser) =>
            dialedUser != null && dialedUser.TrimStart().StartsWith(OutboundTransferPrefix, StringComparison.Ordinal);
    
        static string? Value(IReadOnlyDictionary<string, string> headers, string name) =>
            headers.TryGetValue(name, out var value) ? NullIfEmpty(value.Trim()) : null;
    
        static string? NullIfEmpty(string value) => value.Length == 0 ? null : value;
    }
    
    /// <summary>
    /// The headers this dialog relies on being captured.
    /// </summary>
    public static IReadOnlyList<string> Required { get; } =
    [
        Operation, RemoteChannel, UniqueCallId, ParkTimeout
    ];
}
