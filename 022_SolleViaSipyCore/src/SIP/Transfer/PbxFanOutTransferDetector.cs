using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using SolleVia.Sipy.Core.Options;
using Microsoft.Extensions.Logging;
using SIPSorcery.SIP;

namespace SolleVia.Sipy.Core.SIP.Transfer;

/// <summary>
/// Pure logic unit that correlates INVITE messages using a PBX fan-out
/// correlation header. When a PBX transfer creates a new dialog but passes
/// the original call's correlation value in a configured SIP header, a
/// TransferCandidate is created.
///
/// Confirmation and cancellation are driven externally by DialogStateMonitor
/// when dialog state events are received from the asynchronous dialog channel.
///
/// No I/O. No audio. Fully testable without a live SIP stack.
/// </summary>
public sealed class PbxFanOutTransferDetector : ITransferDetector
{
    private readonly ILogger _logger;
    private readonly HashSet<string> _headerLookup;
    private readonly ConcurrentDictionary<string, TrackedCall> _correlationIndex;
    private readonly ConcurrentDictionary<string, List<string>> _callIdToKeys;
    private readonly ConcurrentDictionary<string, TransferCandidate> _candidates;

    private readonly TransferOptions _options;

    public PbxFanOutTransferDetector(ILogger logger, TransferOptions options)
    {
        _logger = logger;
        _options = options;
        _headerLookup = new HashSet<string>(_options.CorrelationHeaders, StringComparer.OrdinalIgnoreCase);

        // Dictionary<string, TrackedCall> keyed by "HeaderName:Value"
        _correlationIndex = new ConcurrentDictionary<string, TrackedCall>(StringComparer.OrdinalIgnoreCase);

        // Dictionary<string, List<string>> mapping Call-ID to its resulting keys
        _callIdToKeys = new ConcurrentDictionary<string, List<string>>(StringComparer.Ordinal);

        // Pending unconfirmed transfers, keyed by new dialog Call-ID
        _candidates = new ConcurrentDictionary<string, TransferCandidate>(StringComparer.Ordinal);
    }

    /// <summary>
    /// Detects when a new INVITE matches an existing active call's correlation value.
    /// When a match is found, a TransferCandidate is created and returned (but not
    /// yet confirmed - the dialog must progress past Calling state per SipCaptureService).
    /// </summary>
    public TransferCandidate? Evaluate(SIPPacket packet)
    {
        // Only initial INVITEs start a new dialog, so in-dialog requests never create candidates.
        if (!packet.IsInitialInvite())
            return null;

        SIPRequest request = packet.Request!;
        string newDialogCallId = packet.CallId;
        if (string.IsNullOrWhiteSpace(newDialogCallId))
            return null;

        Dictionary<string, string> headerValues = ExtractCorrelationValues(request);
        if (headerValues.Count == 0)
            return null;

        foreach ((string headerName, string headerValue) in headerValues)
        {
            string key = $"{headerName}:{headerValue}";
            // An INVITE whose correlation value points back to its own Call-ID is the original
            // call, not a hand-over. Only the first matching header creates a candidate; the rest
            // are not checked.
            if (_correlationIndex.TryGetValue(key, out TrackedCall? trackedCall) &&
                !string.Equals(trackedCall.CallId, newDialogCallId, StringComparison.Ordinal))
            {
                // Determine the new target extension from the INVITE's To field
                var targetExtension = request.Header?.To?.ToURI?.UserWithoutParameters ?? string.Empty;
                // Determine the original extension from the INVITE's From field, falling back to indexed value
                var originExtension = request.Header?.From?.FromURI?.UserWithoutParameters;
                // Blank or whitespace From users fall back to the indexed extension. A missing To
                // gives an empty target rather than null.
                var fromExtension = !string.IsNullOrWhiteSpace(originExtension) ? originExtension : trackedCall.Extension;

                // Found a successful fan-out match! Create candidate record
                var candidate = new TransferCandidate(
                    CorrelationKey: key,
                    OriginalCallCaptureId: trackedCall.CaptureId,
                    OriginalExtension: fromExtension,
                    TargetExtension: targetExtension,
                    NewDialogCallId: newDialogCallId,
                    DetectedAt: packet.CaptureTimestamp);

                // Keyed by the new dialog's Call-ID, so a retransmitted INVITE finds the existing
                // candidate and gets it back unchanged. Its DetectedAt stays at the first
                // sighting, so retransmits never extend the timeout.
                if (!_candidates.TryAdd(newDialogCallId, candidate))
                {
                    _logger.LogDebug(
                        "[Transfer] Duplicate candidate ignored (retransmit?) for Call-ID: {CallId}",
                        newDialogCallId);
                    return _candidates[newDialogCallId]; // return existing
                }

                _logger.LogInformation(
                    "[Transfer] Candidate detected: {CorrelationKey} — original {OriginalExt} -> target {TargetExt} (new Call-ID: {NewCallId})",
                    key, fromExtension, targetExtension, newDialogCallId);

                return candidate;
            }
        }

        return null;
    }

    /// <summary>
    /// Confirms a transfer when a dialog progresses past Calling state.
    /// Called by DialogStateMonitor when it detects a confirmed dialog for
    /// a pending transfer candidate.
    /// </summary>
    /// <returns>TransferResult if a candidate was confirmed; null otherwise.</returns>
    public TransferResult? Confirm(SIPDialog dialog, string callId, DateTimeOffset packetTimestamp)
    {
        // Removal means only one of Confirm, Cancel or PurgeExpiredCandidates can act on a
        // candidate. An unknown, expired or already handled Call-ID yields null.
        if (!_candidates.TryRemove(callId, out TransferCandidate? candidate))
            return null;

        var result = new TransferResult(
            CorrelationKey: candidate.CorrelationKey,
            OriginalCallCaptureId: candidate.OriginalCallCaptureId,
            FromExtension: candidate.OriginalExtension,
            ToExtension: candidate.TargetExtension,
            NewDialogCallId: callId,
            CompletedAt: packetTimestamp);

        _logger.LogInformation(
            "[Transfer] Confirmed: {FromExt} → {ToExt} (correlation: {Key}, Call-ID: {CallId})",
            result.FromExtension, result.ToExtension, result.CorrelationKey, callId);

        return result;
    }

    /// <summary>
    /// Cancels a transfer candidate when its dialog terminates before reaching
    /// Calling state (e.g. if detection was a false positive).
    /// Called by DialogStateMonitor when a dialog is terminated.
    /// </summary>
    public void Cancel(SIPDialog dialog, string callId)
    {
        if (_candidates.TryRemove(callId, out TransferCandidate? candidate))
        {
            _logger.LogDebug(
                "[Transfer] Candidate cancelled: {TargetExt} (correlation: {Key}, Call-ID: {CallId})",
                candidate.TargetExtension, candidate.CorrelationKey, callId);
        }
    }

    /// <summary>
    /// Prunes pending candidates that have not been confirmed or cancelled within
    /// the configured timeout. Called by SipCaptureService during the cleanup cycle.
    /// Without this, failed / unconfirmed fan-out transfers would leave orphan
    /// candidates in the dictionary indefinitely.
    /// </summary>
    public void PurgeExpiredCandidates(DateTimeOffset now)
    {
        var timeout = TimeSpan.FromSeconds(_options.CandidateTimeoutSeconds);
        foreach ((string key, TransferCandidate candidate) in _candidates)
        {
            // The age test is strict: with a 30 s timeout, a candidate detected at t survives at
            // t+30 s and goes at t+31 s. TryRemove also fails when Confirm or Cancel took the
            // entry first, so only the call that removes it logs.
            if (now - candidate.DetectedAt > timeout && _candidates.TryRemove(key, out TransferCandidate? removed))
            {
                _logger.LogDebug(
                    "[Transfer] Candidate expired: {TargetExt} (correlation: {Key}, Call-ID: {CallId})",
                    candidate.TargetExtension, candidate.CorrelationKey, key);
            }
        }
    }

    /// <summary>
    /// Walk request.Header.UnknownHeaders looking for any of the configured
    /// correlation header names (case-insensitive). Returns a dictionary mapping
    /// matched header -> value.
    ///
    /// UnknownHeaders entries are full header text lines like "X-BCID: abc-123".
    /// </summary>
    private Dictionary<string, string> ExtractCorrelationValues(SIPRequest request)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        if (request.Header?.UnknownHeaders is not { } headers)
            return values;

        foreach (var headerLine in headers)
        {
            int colon = headerLine?.IndexOf(':') ?? -1;
            // Skips null lines, lines with no colon, and lines starting with a colon, which would
            // give an empty name.
            if (colon <= 0) continue;

            var name = headerLine!.Substring(0, colon).Trim();
            // Splitting at the first colon keeps colons inside the value: "X-BCID: a:b" yields
            // "a:b".
            var value = headerLine.Substring(colon + 1).Trim();
            if (value.Length == 0) continue;

            if (_headerLookup.Contains(name))
            {
                // Repeated headers, even in different case, collapse to one entry, and the last
                // line wins.
                values[name] = value;
            }
        }

        return values;
    }

    /// <summary>
    /// Records this call's correlation values so later initial INVITEs can match it. toExtension
    /// becomes the origin extension when the new INVITE's From user is blank.
    /// </summary>
    public void IndexCorrelationValues(SIPPacket packet, string captureId, string toExtension)
    {
        SIPRequest? request = packet.Request;
        if (request is null)
            return;

        string callId = packet.CallId;
        if (string.IsNullOrWhiteSpace(callId))
            return;

        Dictionary<string, string> headerValues = ExtractCorrelationValues(request);
        var newKeys = new List<string>(headerValues.Count);

        foreach ((string headerName, string headerValue) in headerValues)
        {
            string key = $"{headerName}:{headerValue}";
            // A later call carrying the same header value replaces the earlier entry. After that,
            // new INVITEs correlate to the newer call.
            _correlationIndex[key] = new TrackedCall(callId, captureId, toExtension);
            newKeys.Add(key);
        }

        if (newKeys.Count > 0)
        {
            // Replaces any key list stored earlier for this Call-ID. A call with no correlation
            // headers gets no entry.
            _callIdToKeys[callId] = newKeys;
        }
    }

    public void RemoveCorrelationValues(string callId)
    {
        // Removes every key indexed for this Call-ID that no later call has taken over. Unknown Call-IDs do nothing.
        if (_callIdToKeys.TryRemove(callId, out List<string>? keys))
        {
            foreach (var key in keys)
            {
                if (_correlationIndex.TryGetValue(key, out TrackedCall? tracked) &&
                    string.Equals(tracked.CallId, callId, StringComparison.Ordinal))
                {
                    _correlationIndex.TryRemove(new KeyValuePair<string, TrackedCall>(key, tracked));
                }
            }
        }
    }

    /// <summary>
    /// Value object tracking an active call's identity and extension.
    /// </summary>
    private sealed record TrackedCall(string CallId, string CaptureId, string Extension);
}
