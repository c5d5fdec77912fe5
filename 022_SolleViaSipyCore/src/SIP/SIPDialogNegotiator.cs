/*
 * Tracks the SDP offer/answer state of one dialog as its SIP requests and responses are fed
 * through HandleRequest and HandleResponse. Each request records its sender's role under its
 * method and CSeq, so that the matching response can be attributed to the other participant. SDP
 * bodies are passed to the dialog as offers or answers, and at most one pending offer is held at a
 * time. An INVITE offer answered in a provisional response is kept in a ProvisionalInviteExchange,
 * which snapshots both participants' telephone-event negotiation so that a rejected final response
 * can restore it; nested PRACK or UPDATE exchanges can replace or supersede that candidate. The
 * fields change without locking, so messages must be handled one at a time, in order.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using SIPSorcery.SIP;

namespace SolleVia.Sipy.Core.SIP;

/// <summary>
/// Handles request/response origin matching and offer/answer lifecycle on a <see cref="SIPDialog"/>.
/// </summary>
internal sealed class SIPDialogNegotiator
{
    private readonly SIPDialog _dialog;
    private readonly ILogger _logger;

    // Using tuples for key: (SIPMethodsEnum method, uint cseq)
    private readonly Dictionary<(SIPMethodsEnum, uint), SIPDialog.ParticipantRole> _requestOrigins = new();

    // Offer/Answer lifecycle matching state
    private SIPDialog.ParticipantRole? _pendingOfferer;
    /// <summary>
    /// Method and CSeq of the transaction that the pending offer belongs to, compared against the
    /// CSeq of later responses and ACK/PRACK requests.
    /// </summary>
    private SIPMethodsEnum _pendingOfferMethod;
    private uint _pendingOfferCSeq;
    /// <summary>
    /// Request means the answer is expected in a response with the same method and CSeq. Response
    /// means the answer is expected in an ACK or PRACK.
    /// </summary>
    private OfferSource _pendingOfferSource;
    /// <summary>
    /// TryHandleAnswerFromAckOrPrack accepts an answer only when this is AckOrPrack.
    /// Response-offers on methods other than INVITE get None, so an ACK or PRACK cannot answer
    /// them.
    /// </summary>
    private ExpectedAnswerKind _expectedAnswer;
    /// <summary>
    /// Offer SDP kept so that telephone-event payload mappings can be computed once the answer
    /// arrives.
    /// </summary>
    private string? _pendingOfferBody;
    /// <summary>
    /// True when a response-offer came in a provisional INVITE response carrying RSeq &gt;= 0. Its
    /// answer must then arrive in a PRACK whose RAck matches that RSeq and the INVITE CSeq.
    /// </summary>
    private bool _pendingOfferBelongsToProvisionalInvite;
    /// <summary>
    /// RSeq of that provisional response; null unless the flag above is set.
    /// </summary>
    private int? _pendingProvisionalResponseRSeq;
    /// <summary>
    /// Final INVITE outcome seen while the provisional response-offer was still unanswered. It is
    /// copied into the exchange when the PRACK answer arrives.
    /// </summary>
    private ProvisionalInviteFinalOutcome _pendingProvisionalInviteFinalOutcome;
    /// <summary>
    /// Answer SDP from a provisional response to a non-INVITE request-offer, applied as the
    /// accepted answer if the final 2xx arrives without SDP.
    /// </summary>
    private string? _pendingProvisionalAnswerBody;
    /// <summary>
    /// The single retained INVITE exchange. It is dropped by TryFinalizeProvisionalInviteExchange
    /// once its final outcome is known.
    /// </summary>
    private ProvisionalInviteExchange? _provisionalInviteExchange;

    internal SIPDialogNegotiator(SIPDialog dialog, ILogger logger)
    {
        _dialog = dialog;
        _logger = logger;
    }

    /// <summary>
    /// Records the request's origin, then classifies its SDP as an offer, an answer, or something
    /// to ignore. ACK and PRACK are treated as possible answers; every other method with SDP
    /// becomes a new pending request-offer.
    /// </summary>
    internal void HandleRequest(SIPRequest request)
    {
        // Both participants are needed to attribute roles; until they exist, nothing is tracked.
        if (_dialog.From == null || _dialog.To == null)
            return;

        if (!TryResolveParticipantForRequest(request, out var participant, out var role))
        {
            _logger.LogDebug("[CallId: {id}] Unable to resolve participant for {method} request; skipping SDP handling.", _dialog.CallId, request.Method);
            return;
        }

        var header = request.Header;
        if (header == null)
            return;

        var method = request.Method;
        // The CSeq is cast to uint so it forms the same key type as responses use in
        // TryResolveParticipantForResponse.
        var cseqNumber = (uint)header.CSeq;

        // Track this request so its response can compute the responder role.
        // ACK is never responded to, so it is not tracked.
        if (method != SIPMethodsEnum.ACK)
        {
            var key = (method, cseqNumber);
            // A retransmission with the same method and CSeq simply overwrites the entry with the
            // same role.
            _requestOrigins[key] = role;
        }

        if (!HasSdp(request))
        {
            // An ACK/PRACK without SDP that matches the pending response-offer ends that offer.
            var terminatesForWant = method == SIPMethodsEnum.ACK || method == SIPMethodsEnum.PRACK;
            // Example: a 183 with RSeq 1 offered SDP for INVITE CSeq 101. A PRACK without SDP
            // carrying RAck "1 101 INVITE" ends that offer unanswered.
            if (terminatesForWant &&
                _pendingOfferer.HasValue &&
                _pendingOfferSource == OfferSource.Response &&
                IsExpectedResponseOfferAnswer(request))
            {
                _logger.LogDebug("[CallId: {id}] Received {method} without SDP while awaiting answer; clearing pending offer.",
                    _dialog.CallId, method);
                ClearPendingOffer();
            }
            return;
        }

        var body = request.Body;
        if (string.IsNullOrWhiteSpace(body))
            return;

        // ACK and PRACK first try to answer a pending response-offer; other outcomes depend on
        // what is pending.
        var isAckOrPrack = method == SIPMethodsEnum.ACK || method == SIPMethodsEnum.PRACK;

        if (isAckOrPrack)
        {
            if (!TryHandleAnswerFromAckOrPrack(participant, role, request, body))
            {
                // ACK/PRACK carried SDP that did not answer the pending response-offer.
                if (_pendingOfferer.HasValue && _pendingOfferSource == OfferSource.Response)
                {
                    _logger.LogDebug(
                        "[CallId: {id}] Ignoring unexpected {method} SDP while awaiting the matching response-offer answer.",
                        _dialog.CallId, method);
                }
                else if (method == SIPMethodsEnum.PRACK &&
                         _provisionalInviteExchange is { } preInviteExchange &&
                         HasMatchingRack(request, preInviteExchange.ReliableResponseRSeq, preInviteExchange.CSeq))
                {
                    // RFC 3262 rollback/restart: a matching PRACK supersedes the original INVITE offer.
                    _dialog.ApplySdp(participant, role, body, false, null);
                    // The PRACK offer is recorded as a request-offer on PRACK, so its own response
                    // answers it. The retained INVITE exchange is kept and later receives this
                    // nested candidate.
                    RecordPendingOffer(role, method, cseqNumber, OfferSource.Request, ExpectedAnswerKind.Response, body);
                }
                else if (method == SIPMethodsEnum.PRACK && _provisionalInviteExchange != null)
                {
                    // An exchange is retained but the RAck points elsewhere, so the body is
                    // neither applied nor recorded.
                    _logger.LogDebug(
                        "[CallId: {id}] Ignoring PRACK SDP whose RAck does not match the retained provisional INVITE response.",
                        _dialog.CallId);
                }
                else
                {
                    // Fallback for an ACK or PRACK with SDP and nothing matching: the body is
                    // applied as an answer, and any pending request-offer is dropped.
                    _logger.LogDebug("[CallId: {id}] Treating {method} SDP as answer without matching pending offer.", _dialog.CallId, method);
                    _dialog.ApplySdp(participant, role, body, isAnswer: true);
                    ClearPendingOffer();
                }
            }
        }
        else
        {
            // Any other request carrying SDP is a new offer.
            _dialog.ApplySdp(participant, role, body, isAnswer: false);
            RecordPendingOffer(role, method, cseqNumber, OfferSource.Request, ExpectedAnswerKind.Response, body);
        }
    }

    /// <summary>
    /// Attributes the response to a participant, lets the retained INVITE exchange consume its own
    /// responses, and then pairs any SDP with the pending request-offer or records it as a new
    /// response-offer.
    /// </summary>
    internal void HandleResponse(SIPResponse response)
    {
        if (_dialog.From == null || _dialog.To == null)
            return;

        if (!TryResolveParticipantForResponse(response, out var participant, out var role))
        {
            _logger.LogDebug("[CallId: {id}] Unable to resolve participant for response {code} to {method}; skipping SDP handling.", _dialog.CallId, response.StatusCode, response.Header?.CSeqMethod);
            return;
        }

        var method = response.Header?.CSeqMethod ?? SIPMethodsEnum.NONE;
        var cseqNumber = (uint)(response.Header?.CSeq ?? 0);

        // Runs before the generic logic, so responses to the retained INVITE CSeq never reach the
        // pending-offer checks below.
        if (TryHandleProvisionalInviteResponse(response, participant, role, method, cseqNumber))
            return;

        // A final INVITE response to an unanswered provisional response-offer only records its
        // outcome. The offer stays pending for the PRACK answer.
        if (TryRecordPendingProvisionalInviteFinalOutcome(response, method, cseqNumber))
            return;

        // Without SDP, only a final response (>= 200) matching the pending request-offer changes
        // state. Provisional responses leave it pending.
        if (!HasSdp(response))
        {
            // A final response without SDP ends the pending request offer it belongs to.
            if (_pendingOfferer.HasValue &&
                _pendingOfferSource == OfferSource.Request &&
                _pendingOfferMethod == method &&
                _pendingOfferCSeq == cseqNumber &&
                response.StatusCode >= 200)
            {
                // A rejected nested PRACK offer leaves the whole INVITE pending; only the
                // INVITE's final outcome may clear the provisional mapping candidates.
                var nestedPrackFinalMayAdvance = IsPendingNestedPrackOffer(method, cseqNumber);
                // A 2xx without SDP confirms an answer seen earlier in a provisional response, so
                // that body's telephone-event mappings are applied.
                if (response.StatusCode < 300 &&
                    !string.IsNullOrWhiteSpace(_pendingProvisionalAnswerBody))
                {
                    ApplyAcceptedTelephoneEventMappings(_pendingProvisionalAnswerBody);
                }

                ClearPendingOffer();
                if (nestedPrackFinalMayAdvance)
                    TryFinalizeProvisionalInviteExchange();
            }
            return;
        }

        var body = response.Body;
        if (string.IsNullOrWhiteSpace(body))
            return;

        if (participant == null)
        {
            _logger.LogWarning("Could not resolve participant for SDP application");
            return;
        }

        // A final response >= 300 rejects the offer. Its SDP is ignored, and the offer is cleared.
        if (_pendingOfferer.HasValue &&
            _pendingOfferSource == OfferSource.Request &&
            _pendingOfferMethod == method &&
            _pendingOfferCSeq == cseqNumber &&
            response.StatusCode >= 300)
        {
            var nestedPrackFinalMayAdvance = IsPendingNestedPrackOffer(method, cseqNumber);
            _logger.LogDebug(
                "[CallId: {id}] Ignoring SDP on rejected {method} offer response {code}.",
                _dialog.CallId,
                method,
                response.StatusCode);
            ClearPendingOffer();
            if (nestedPrackFinalMayAdvance)
                TryFinalizeProvisionalInviteExchange();
            return;
        }

        // The answer must come from the participant opposite the offerer. A response from the
        // offerer's own side falls through and is treated as a new offer.
        if (_pendingOfferer.HasValue &&
            _pendingOfferSource == OfferSource.Request &&
            _pendingOfferMethod == method &&
            _pendingOfferCSeq == cseqNumber &&
            _pendingOfferer.Value != role)
        {
            _dialog.ApplySdp(participant, role, body, isAnswer: true, response: response);

            if (response.StatusCode < 200)
            {
                // A provisional answer to an INVITE offer is kept as a candidate that the final
                // response may confirm or replace; other methods keep the offer pending until
                // their final response.
                if (_pendingOfferMethod == SIPMethodsEnum.INVITE)
                {
                    // RSeq is kept only when the header value is >= 0, so a 183 without RSeq
                    // stores null. Later PRACKs are then matched against this value.
                    _provisionalInviteExchange = CreateProvisionalInviteExchange(
                        _pendingOfferCSeq,
                        _pendingOfferer.Value,
                        _pendingOfferBody!,
                        body,
                        finalResponseCanReplaceAnswer: true,
                        response.Header?.RSeq is >= 0 ? response.Header.RSeq : null);
                    PublishProvisionalCandidate(_provisionalInviteExchange);
                    // The exchange now holds the offer and answer, so the pending offer is
                    // released; later INVITE responses reach the exchange through
                    // TryHandleProvisionalInviteResponse.
                    ClearPendingOffer();
                }
                else
                {
                    // Remembered for the case where the final 2xx for this method carries no SDP.
                    _pendingProvisionalAnswerBody = body;
                }
                return;
            }

            // Computed before clearing, because ClearPendingOffer erases the state this check
            // reads.
            var nestedPrackFinalMayAdvance = IsPendingNestedPrackOffer(method, cseqNumber);
            ApplyAcceptedTelephoneEventMappings(body);
            ClearPendingOffer();
            if (nestedPrackFinalMayAdvance)
                TryFinalizeProvisionalInviteExchange();
            return;
        }

        // Otherwise the response SDP is a new offer awaiting its answer.
        _dialog.ApplySdp(participant, role, body, isAnswer: false, response: response);

        // Only an INVITE response-offer can be answered by ACK or PRACK. A response-offer on any
        // other method gets None and cannot be answered by ACK or PRACK.
        var expectedAnswer = method == SIPMethodsEnum.INVITE ? ExpectedAnswerKind.AckOrPrack : ExpectedAnswerKind.None;
        RecordPendingOffer(role, method, cseqNumber, OfferSource.Response, expectedAnswer, body,
            belongsToProvisionalInvite: method == SIPMethodsEnum.INVITE && response.StatusCode < 200 && response.Header?.RSeq is >= 0,
            provisionalResponseRSeq: response.Header?.RSeq is >= 0 ? response.Header.RSeq : null);
    }

    private static bool HasSdp(SIPRequest request) => HasSdp(request.Header?.ContentType, request.Body);
    private static bool HasSdp(SIPResponse response) => HasSdp(response.Header?.ContentType, response.Body);

    /// <summary>
    /// Requires both a non-blank body and a content type that begins with application/sdp, ignoring
    /// case and outer whitespace. For example, " Application/SDP; charset=utf-8" matches.
    /// </summary>
    private static bool HasSdp(string? contentType, string? body)
    {
        if (string.IsNullOrWhiteSpace(body))
            return false;

        if (string.IsNullOrWhiteSpace(contentType))
            return false;

        // Accept "application/sdp" with optional parameters.
        return contentType.Trim().StartsWith("application/sdp", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Checks the request's From URI against the dialog's From participant and then its To
    /// participant, before trying the request's To URI in the same order. The first match wins.
    /// Returns false when nothing matches, leaving participant null.
    /// </summary>
    private bool TryResolveParticipantForRequest(SIPRequest request, out SIPParticipant? participant, out SIPDialog.ParticipantRole role)
    {
        participant = null;
        role = SIPDialog.ParticipantRole.From;

        // Match the request's From URI against the dialog participants first.
        var fromUri = request.Header?.From?.FromURI;
        if (_dialog.From != null && _dialog.From.MatchesUri(fromUri))
        {
            participant = _dialog.From;
            role = SIPDialog.ParticipantRole.From;
            return true;
        }

        if (_dialog.To != null && _dialog.To.MatchesUri(fromUri))
        {
            participant = _dialog.To;
            role = SIPDialog.ParticipantRole.To;
            return true;
        }

        // Fall back to the request's To URI.
        var toUri = request.Header?.To?.ToURI;
        if (_dialog.From != null && _dialog.From.MatchesUri(toUri))
        {
            participant = _dialog.From;
            role = SIPDialog.ParticipantRole.From;
            return true;
        }

        if (_dialog.To != null && _dialog.To.MatchesUri(toUri))
        {
            participant = _dialog.To;
            role = SIPDialog.ParticipantRole.To;
            return true;
        }

        return false;
    }

    /// <summary>
    /// The responder is taken to be the opposite of the role recorded for the request with the same
    /// method and CSeq. Without such a record, the response's To URI is matched first and its From
    /// URI second.
    /// </summary>
    private bool TryResolveParticipantForResponse(SIPResponse response, out SIPParticipant? participant, out SIPDialog.ParticipantRole role)
    {
        participant = null;
        role = SIPDialog.ParticipantRole.From;

        // Prefer the origin of the matching request: the responder is the other participant.
        // To/From header URIs remain the fallback when the original request was not observed.
        var method = response.Header?.CSeqMethod ?? SIPMethodsEnum.NONE;
        var cseqNumber = (uint)(response.Header?.CSeq ?? 0);
        if (method != SIPMethodsEnum.NONE &&
            _requestOrigins.TryGetValue((method, cseqNumber), out var requestRole))
        {
            role = OppositeRole(requestRole);
            participant = role == SIPDialog.ParticipantRole.From ? _dialog.From : _dialog.To;
            if (participant == null)
                return false;

            // The entry is removed only on a final response, so provisional responses (1xx) and
            // the final one all resolve through it.
            if (response.StatusCode >= 200)
                _requestOrigins.Remove((method, cseqNumber));

            return true;
        }

        var toUri = response.Header?.To?.ToURI;
        if (_dialog.To != null && _dialog.To.MatchesUri(toUri))
        {
            participant = _dialog.To;
            role = SIPDialog.ParticipantRole.To;
            return true;
        }

        if (_dialog.From != null && _dialog.From.MatchesUri(toUri))
        {
            participant = _dialog.From;
            role = SIPDialog.ParticipantRole.From;
            return true;
        }

        var fromUri = response.Header?.From?.FromURI;
        if (_dialog.To != null && _dialog.To.MatchesUri(fromUri))
        {
            participant = _dialog.To;
            role = SIPDialog.ParticipantRole.To;
            return true;
        }

        if (_dialog.From != null && _dialog.From.MatchesUri(fromUri))
        {
            participant = _dialog.From;
            role = SIPDialog.ParticipantRole.From;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Overwrites any pending offer outright; the earlier one is only logged at trace level. The
    /// stored provisional answer and the final outcome are reset because they belonged to the
    /// replaced offer.
    /// </summary>
    private void RecordPendingOffer(SIPDialog.ParticipantRole offerer, SIPMethodsEnum method, uint cseq, OfferSource source, ExpectedAnswerKind expectedAnswer, string offerBody, bool belongsToProvisionalInvite = false, int? provisionalResponseRSeq = null)
    {
        if (_pendingOfferer.HasValue)
        {
            _logger.LogTrace("[CallId: {id}] Replacing pending offer {prevMethod}/{prevCseq} ({prevSource}) with {method}/{cseq} from {offerer}.",
                _dialog.CallId, _pendingOfferMethod, _pendingOfferCSeq, _pendingOfferSource, method, cseq, offerer);
        }

        _pendingOfferer = offerer;
        _pendingOfferMethod = method;
        _pendingOfferCSeq = cseq;
        _pendingOfferSource = source;
        _expectedAnswer = expectedAnswer;
        _pendingOfferBody = offerBody;
        _pendingOfferBelongsToProvisionalInvite = belongsToProvisionalInvite;
        // An RSeq is meaningful only for a provisional INVITE response-offer, so any other offer
        // stores null.
        _pendingProvisionalResponseRSeq = belongsToProvisionalInvite ? provisionalResponseRSeq : null;
        _pendingProvisionalAnswerBody = null;
        _pendingProvisionalInviteFinalOutcome = ProvisionalInviteFinalOutcome.Pending;
    }

    /// <summary>
    /// Resets every pending-offer field to its idle value. It does not touch
    /// _provisionalInviteExchange, which has its own lifetime.
    /// </summary>
    private void ClearPendingOffer()
    {
        _pendingOfferer = null;
        _pendingOfferMethod = SIPMethodsEnum.NONE;
        _pendingOfferCSeq = 0;
        _pendingOfferSource = OfferSource.Request;
        _expectedAnswer = ExpectedAnswerKind.None;
        _pendingOfferBody = null;
        _pendingOfferBelongsToProvisionalInvite = false;
        _pendingProvisionalResponseRSeq = null;
        _pendingProvisionalAnswerBody = null;
        _pendingProvisionalInviteFinalOutcome = ProvisionalInviteFinalOutcome.Pending;
    }

    /// <summary>
    /// Attempts to interpret SDP carried in ACK or PRACK as the answer to our pending response-offer,
    /// and if matched, applies it. Returns true when an answer was applied, false when no
    /// pending offer matched and the caller should fall back to its own handling.
    /// </summary>
    private bool TryHandleAnswerFromAckOrPrack(SIPParticipant? participant, SIPDialog.ParticipantRole role, SIPRequest request, string body)
    {
        // Only a response-offer can be answered by an ACK or PRACK. Request-offers are answered by
        // responses.
        if (!_pendingOfferer.HasValue || _pendingOfferSource != OfferSource.Response)
            return false;

        // Answer must come from the other UA, for our pending response offer, consistent with what we're waiting for.
        if (_pendingOfferer.Value == role ||
            _expectedAnswer != ExpectedAnswerKind.AckOrPrack ||
            !IsExpectedResponseOfferAnswer(request))
        {
            return false;
        }

        // Applied before computing the mappings. The offer body stored earlier is still present
        // because ClearPendingOffer runs only afterwards.
        _dialog.ApplySdp(participant, role, body, isAnswer: true);

        // Now that the answer has been joined to the offer (and both ends have explicit codec sets),
        // resolve their RFC 2833/4733 payload types so telephone-event events are attributed correctly.
        ApplyAcceptedTelephoneEventMappings(body);

        ClearPendingOffer();
        return true;
    }

    /// <summary>
    /// Publishes telephone-event mappings for the pending offer and the given answer. There are
    /// three cases: a provisional INVITE response-offer answered by PRACK builds a new exchange; a
    /// nested PRACK offer updates the retained exchange; any other offer applies the mappings
    /// directly.
    /// </summary>
    private void ApplyAcceptedTelephoneEventMappings(string answerBody)
    {
        if (string.IsNullOrWhiteSpace(_pendingOfferBody) || _pendingOfferer is not { } offerer)
            return;

        // finalResponseCanReplaceAnswer is false here because the PRACK already fixed the answer.
        // A recorded Rejected outcome skips publishing, and any known outcome finalizes at once.
        if (_pendingOfferBelongsToProvisionalInvite)
        {
            var outcome = _pendingProvisionalInviteFinalOutcome;
            _provisionalInviteExchange = CreateProvisionalInviteExchange(
                _pendingOfferCSeq,
                offerer,
                _pendingOfferBody,
                answerBody,
                finalResponseCanReplaceAnswer: false,
                _pendingProvisionalResponseRSeq);
            _provisionalInviteExchange.FinalOutcome = outcome;
            if (outcome != ProvisionalInviteFinalOutcome.Rejected)
                PublishProvisionalCandidate(_provisionalInviteExchange);

            if (outcome != ProvisionalInviteFinalOutcome.Pending)
                TryFinalizeProvisionalInviteExchange();
            return;
        }

        // Only the candidate changes here. Whether it stays published or is rolled back is decided
        // when the final INVITE outcome finalizes the exchange.
        if (_pendingOfferMethod == SIPMethodsEnum.PRACK && _provisionalInviteExchange is { } exchange)
        {
            // The nested PRACK exchange supersedes the retained provisional INVITE candidates
            // (RFC 3262 section 5): the eventual final INVITE response publishes/rolls back based
            // on the latest nested candidate.
            exchange.CandidateOfferer = offerer;
            exchange.CandidateOfferBody = _pendingOfferBody;
            exchange.CandidateAnswerBody = answerBody;
            exchange.HasNestedExchange = true;

            if (exchange.FinalOutcome != ProvisionalInviteFinalOutcome.Rejected && !exchange.Superseded)
                PublishProvisionalCandidate(exchange);
            return;
        }

        // The offer and answer come from a plain transaction with no retained INVITE candidate to
        // defer to.
        _dialog.ApplyNegotiatedTelephoneEventPayloadTypes(_pendingOfferBody, answerBody, offerer);

        // A later UPDATE exchange supersedes the original provisional INVITE mapping and cancels
        // its final-outcome rollback.
        if (_pendingOfferMethod == SIPMethodsEnum.UPDATE && _provisionalInviteExchange is { } supersededExchange)
        {
            // Marking the exchange superseded stops finalization from republishing or rolling
            // back. Finalization drops the exchange only if its final outcome is already known.
            supersededExchange.Superseded = true;
            TryFinalizeProvisionalInviteExchange();
        }
    }

    /// <summary>
    /// Handles every response whose CSeq matches the retained INVITE exchange and returns true so
    /// the caller stops. A provisional response may replace the candidate answer; a final response
    /// records Accepted or Rejected.
    /// </summary>
    private bool TryHandleProvisionalInviteResponse(
        SIPResponse response,
        SIPParticipant? participant,
        SIPDialog.ParticipantRole role,
        SIPMethodsEnum method,
        uint cseqNumber)
    {
        if (_provisionalInviteExchange is not { } exchange || method != SIPMethodsEnum.INVITE || exchange.CSeq != cseqNumber)
            return false;

        if (response.StatusCode < 200)
        {
            // Replacement is allowed only for an exchange that began from a provisional answer to
            // a request-offer, and only while no nested PRACK or UPDATE has taken over.
            if (HasSdp(response) && participant != null && exchange.FinalResponseCanReplaceAnswer && !exchange.HasNestedExchange && !exchange.Superseded)
            {
                var rseq = response.Header?.RSeq is >= 0 ? response.Header.RSeq : (int?)null;

                _dialog.ApplySdp(participant, role, response.Body, isAnswer: true, response: response);
                exchange.CandidateAnswerBody = response.Body;
                exchange.ReliableResponseRSeq = rseq;
                PublishProvisionalCandidate(exchange);
            }
            return true;
        }

        // A 2xx applies any SDP it carries as the answer. It updates the published candidate only
        // under the same replacement conditions as above.
        if (response.StatusCode < 300)
        {
            if (HasSdp(response) && participant != null)
            {
                _dialog.ApplySdp(participant, role, response.Body, isAnswer: true, response: response);
                if (exchange.FinalResponseCanReplaceAnswer && !exchange.HasNestedExchange && !exchange.Superseded)
                {
                    exchange.CandidateAnswerBody = response.Body;
                    PublishProvisionalCandidate(exchange);
                }
            }
            exchange.FinalOutcome = ProvisionalInviteFinalOutcome.Accepted;
        }
        else
        {
            // A rejection restores the negotiation captured when the exchange was created, unless
            // a later UPDATE superseded it.
            exchange.FinalOutcome = ProvisionalInviteFinalOutcome.Rejected;
            if (!exchange.Superseded)
                RestorePreInviteMappings(exchange);
        }

        // A nested PRACK offer still waiting for its answer keeps the exchange alive. Its final
        // response calls TryFinalizeProvisionalInviteExchange later.
        if (!HasPendingNestedPrackOffer())
            TryFinalizeProvisionalInviteExchange();
        return true;
    }

    /// <summary>
    /// Returns true, consuming the response, only for a final response to the INVITE whose
    /// provisional response-offer is still pending. For example, a 200 for CSeq 101 after an
    /// unanswered 183 with RSeq records Accepted.
    /// </summary>
    private bool TryRecordPendingProvisionalInviteFinalOutcome(SIPResponse response, SIPMethodsEnum method, uint cseqNumber)
    {
        if (response.StatusCode < 200 ||
            method != SIPMethodsEnum.INVITE ||
            !_pendingOfferer.HasValue ||
            _pendingOfferSource != OfferSource.Response ||
            !_pendingOfferBelongsToProvisionalInvite ||
            _pendingOfferMethod != SIPMethodsEnum.INVITE ||
            _pendingOfferCSeq != cseqNumber)
        {
            return false;
        }

        _pendingProvisionalInviteFinalOutcome = response.StatusCode < 300
            ? ProvisionalInviteFinalOutcome.Accepted
            : ProvisionalInviteFinalOutcome.Rejected;
        return true;
    }

    /// <summary>
    /// A response-offer from a final INVITE response is answered only by an ACK with the same CSeq.
    /// One from a reliable provisional response is answered only by a PRACK with a matching RAck.
    /// </summary>
    private bool IsExpectedResponseOfferAnswer(SIPRequest request)
    {
        var header = request.Header;
        if (header == null)
            return false;

        if (!_pendingOfferBelongsToProvisionalInvite)
            return request.Method == SIPMethodsEnum.ACK && header.CSeq == (int)_pendingOfferCSeq;

        return HasMatchingRack(request, _pendingProvisionalResponseRSeq, _pendingOfferCSeq);
    }

    /// <summary>
    /// Example: RSeq 1 and INVITE CSeq 101 match only a PRACK whose RAck is "1 101 INVITE". A null
    /// RSeq never matches.
    /// </summary>
    private static bool HasMatchingRack(SIPRequest request, int? rseq, uint inviteCSeq)
    {
        var header = request.Header;
        return request.Method == SIPMethodsEnum.PRACK &&
                header != null &&
                rseq.HasValue &&
                header.RAckRSeq == rseq.Value &&
                header.RAckCSeq >= 0 &&
                header.RAckCSeq == (int)inviteCSeq &&
                header.RAckCSeqMethod == SIPMethodsEnum.INVITE;
    }

    /// <summary>
    /// True while a PRACK request-offer awaits its answer, meaning the retained INVITE exchange
    /// must wait for that nested transaction.
    /// </summary>
    private bool HasPendingNestedPrackOffer()
    {
        return _pendingOfferer.HasValue &&
               _pendingOfferSource == OfferSource.Request &&
               _pendingOfferMethod == SIPMethodsEnum.PRACK;
    }

    /// <summary>
    /// Narrows the check above to the response being processed, matched by method and CSeq.
    /// </summary>
    private bool IsPendingNestedPrackOffer(SIPMethodsEnum method, uint cseq)
    {
        return HasPendingNestedPrackOffer() &&
               method == SIPMethodsEnum.PRACK &&
               _pendingOfferCSeq == cseq;
    }

    /// <summary>
    /// Does nothing while the final outcome is Pending. Otherwise it republishes the candidate on
    /// Accepted or rolls back on Rejected (skipping both when superseded) and then drops the
    /// exchange.
    /// </summary>
    private void TryFinalizeProvisionalInviteExchange()
    {
        if (_provisionalInviteExchange is not { } exchange ||
            exchange.FinalOutcome == ProvisionalInviteFinalOutcome.Pending)
        {
            return;
        }

        if (exchange.FinalOutcome == ProvisionalInviteFinalOutcome.Accepted && !exchange.Superseded)
            PublishProvisionalCandidate(exchange);
        else if (exchange.FinalOutcome == ProvisionalInviteFinalOutcome.Rejected && !exchange.Superseded)
            RestorePreInviteMappings(exchange);

        _provisionalInviteExchange = null;
    }

    /// <summary>
    /// Snapshots both participants' current telephone-event negotiation, so that a later rejection
    /// can restore the state from before this exchange.
    /// </summary>
    private ProvisionalInviteExchange CreateProvisionalInviteExchange(
        uint cseq,
        SIPDialog.ParticipantRole offerer,
        string offerBody,
        string? answerBody,
        bool finalResponseCanReplaceAnswer,
        int? reliableResponseRSeq)
    {
        return new ProvisionalInviteExchange(
            cseq,
            offerer,
            offerBody,
            answerBody,
            finalResponseCanReplaceAnswer,
            reliableResponseRSeq,
            _dialog.From.TelephoneEventNegotiation,
            _dialog.To.TelephoneEventNegotiation);
    }

    /// <summary>
    /// Sends the exchange's current offer, answer and offerer to the dialog. Nested PRACK answers
    /// and replaced provisional answers change which candidate is published.
    /// </summary>
    private void PublishProvisionalCandidate(ProvisionalInviteExchange exchange)
    {
        _dialog.ApplyNegotiatedTelephoneEventPayloadTypes(
            exchange.CandidateOfferBody,
            exchange.CandidateAnswerBody,
            exchange.CandidateOfferer);
    }

    /// <summary>
    /// RollbackApplied makes this idempotent, because both a rejected final response and
    /// finalization can request the restore.
    /// </summary>
    private void RestorePreInviteMappings(ProvisionalInviteExchange exchange)
    {
        if (exchange.RollbackApplied)
            return;

        _dialog.From?.SetTelephoneEventNegotiation(exchange.PreviousFromNegotiation);
        _dialog.To?.SetTelephoneEventNegotiation(exchange.PreviousToNegotiation);
        exchange.RollbackApplied = true;
    }

    private static SIPDialog.ParticipantRole OppositeRole(SIPDialog.ParticipantRole role)
        => role == SIPDialog.ParticipantRole.From ? SIPDialog.ParticipantRole.To : SIPDialog.ParticipantRole.From;

    /// <summary>
    /// Candidate offer/answer for one INVITE CSeq whose answer arrived in a provisional response,
    /// together with the negotiation snapshot used for rollback.
    /// </summary>
    private sealed class ProvisionalInviteExchange
    {
        public ProvisionalInviteExchange(
            uint cSeq,
            SIPDialog.ParticipantRole offerer,
            string offerBody,
            string? answerBody,
            bool finalResponseCanReplaceAnswer,
            int? reliableResponseRSeq,
            SolleVia.Sipy.Core.RTP.RtpTelephoneEventNegotiation previousFromNegotiation,
            SolleVia.Sipy.Core.RTP.RtpTelephoneEventNegotiation previousToNegotiation)
        {
            CSeq = cSeq;
            CandidateOfferer = offerer;
            CandidateOfferBody = offerBody;
            CandidateAnswerBody = answerBody;
            FinalResponseCanReplaceAnswer = finalResponseCanReplaceAnswer;
            ReliableResponseRSeq = reliableResponseRSeq;
            PreviousFromNegotiation = previousFromNegotiation;
            PreviousToNegotiation = previousToNegotiation;
        }

        public uint CSeq { get; }
        public SIPDialog.ParticipantRole CandidateOfferer { get; set; }
        public string CandidateOfferBody { get; set; }
        public string? CandidateAnswerBody { get; set; }
        public bool FinalResponseCanReplaceAnswer { get; }
        public int? ReliableResponseRSeq { get; set; }
        /// <summary>
        /// Set once a nested PRACK answer has replaced the candidate. After that, later INVITE
        /// responses may not replace the answer.
        /// </summary>
        public bool HasNestedExchange { get; set; }
        /// <summary>
        /// Set by a later UPDATE exchange. It suppresses both republishing and rollback at
        /// finalization.
        /// </summary>
        public bool Superseded { get; set; }
        public ProvisionalInviteFinalOutcome FinalOutcome { get; set; }
        public SolleVia.Sipy.Core.RTP.RtpTelephoneEventNegotiation PreviousFromNegotiation { get; }
        public SolleVia.Sipy.Core.RTP.RtpTelephoneEventNegotiation PreviousToNegotiation { get; }
        public bool RollbackApplied { get; set; }
    }

    /// <summary>
    /// What kind of message may answer the pending offer.
    /// </summary>
    private enum ExpectedAnswerKind
    {
        None,
        Response,
        AckOrPrack
    }

    /// <summary>
    /// Whether the pending offer arrived in a request or in a response.
    /// </summary>
    private enum OfferSource
    {
        Request,
        Response
    }

    /// <summary>
    /// Final INVITE outcome as known so far. Pending means no final response has been seen.
    /// </summary>
    private enum ProvisionalInviteFinalOutcome
    {
        Pending,
        Accepted,
        Rejected
    }
}
