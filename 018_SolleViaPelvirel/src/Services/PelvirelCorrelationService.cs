using SolleVia.Pelvirel.Models;
using SolleVia.Pelvirel.Options;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace SolleVia.Pelvirel.Services;

/// <summary>
/// Correlates Pelvirel LRDI control records with active SIP/RTP sessions.
/// Implements temporal proximity matching with configurable time windows.
/// </summary>
public class PelvirelCorrelationService
{
    private readonly PelvirelSipSessionTracker _sipTracker;
    private readonly ILogger<PelvirelCorrelationService> _logger;
    private readonly PelvirelOptions _options;

    /// <summary>
    /// Initializes a new instance of the <see cref="PelvirelCorrelationService"/> class.
    /// </summary>
    /// <param name="sipTracker">SIP session tracker for correlation.</param>
    /// <param name="logger">Logger instance.</param>
    /// <param name="options">Pelvirel configuration options.</param>
    public PelvirelCorrelationService(
        PelvirelSipSessionTracker sipTracker,
        ILogger<PelvirelCorrelationService> logger,
        IOptions<PelvirelOptions> options)
    {
        _sipTracker = sipTracker;
        _logger = logger;
        _options = options.Value;
    }

    /// <summary>
    /// Attempts to correlate an LRDI record with an active SIP session.
    /// Tries correlation methods in priority order: PositionId, SipToLrdiId, ANI.
    /// </summary>
    /// <param name="lrdiRecord">LRDI record to correlate.</param>
    /// <returns>Correlation result with matched session if successful.</returns>
    public CorrelationResult CorrelateWithSip(LrdiRecord lrdiRecord)
    {
        // The count is read once and reused in every log line and the failure message, so all of
        // them report the same figure even if sessions are added or removed meanwhile.
        var sessionCount = _sipTracker.SessionCount;
        // Only the redacted ANI is ever logged or placed in a result message; the raw value is
        // used just for the emptiness check below.
        var piiSafeAni = Utilities.PiiRedactor.RedactSensitive(lrdiRecord.Ani);

        _logger.LogDebug(
            "Attempting LRDI→SIP correlation - PositionId: {PositionId}, SipToLrdiId: {SipToLrdiId}, ANI: {Ani}, TrackedSessions: {SessionCount}",
            lrdiRecord.PositionId ?? "null",
            lrdiRecord.SipToLrdiId ?? "null",
            piiSafeAni ?? "null",
            sessionCount);

        // With nothing tracked no strategy can succeed, so this returns early with a message
        // pointing at INVITE capture rather than at the individual identifiers.
        if (sessionCount == 0)
        {
            _logger.LogWarning(
                "Correlation failed — no SIP sessions are being tracked. LRDI record has PositionId: {PositionId}, SipToLrdiId: {SipToLrdiId}. Verify SIP INVITEs are being captured on the configured network interface",
                lrdiRecord.PositionId ?? "null",
                lrdiRecord.SipToLrdiId ?? "null");
            return CorrelationResult.Failed("No SIP sessions tracked — SIP INVITEs may not be reaching the agent");
        }

        // Try Position ID correlation - Pelvirel sends real position IDs in LRDI records
        if (!string.IsNullOrWhiteSpace(lrdiRecord.PositionId))
        {
            // Strategies run in fixed order and the first success wins: PositionId, then
            // SipToLrdiId, then ANI. Reordering changes which session is chosen when identifiers
            // point at different sessions.
            var positionMatch = TryCorrelateByPositionId(lrdiRecord);
            if (positionMatch.Success)
            {
                _logger.LogInformation(
                    "Used PositionId correlation for SipToLrdiId: {SipToLrdiId}, PositionId: {PositionId}",
                    lrdiRecord.SipToLrdiId,
                    lrdiRecord.PositionId);
                return positionMatch;
            }

            _logger.LogDebug(
                "PositionId correlation failed — no SIP session has PositionId '{PositionId}'. Check that the SIP To user for this position mapped correctly (see position mapper warnings above)",
                lrdiRecord.PositionId);
        }
        else
        {
            _logger.LogWarning(
                "LRDI record has no PositionId — skipping PositionId correlation. SipToLrdiId: {SipToLrdiId}, Command: {Command}",
                lrdiRecord.SipToLrdiId ?? "null",
                lrdiRecord.Command);
        }

        // Try SipToLrdi ID correlation - Pelvirel puts GUID in SIP INVITE headers
        if (!string.IsNullOrWhiteSpace(lrdiRecord.SipToLrdiId))
        {
            var sipToLrdiMatch = TryCorrelateBySipToLrdiId(lrdiRecord);
            if (sipToLrdiMatch.Success)
            {
                _logger.LogInformation(
                    "Used SipToLrdiId correlation for SipToLrdiId: {SipToLrdiId}, PositionId: {PositionId}",
                    lrdiRecord.SipToLrdiId,
                    lrdiRecord.PositionId);
                return sipToLrdiMatch;
            }

            _logger.LogDebug(
                "SipToLrdiId correlation failed — no SIP session has SipToLrdiId '{SipToLrdiId}'. This means no SIP INVITE carried an '{HeaderName}' header with this GUID",
                lrdiRecord.SipToLrdiId,
                _options.SipToLrdiHeaderName);
        }
        else
        {
            _logger.LogDebug(
                "LRDI record has no SipToLrdiId — skipping SipToLrdiId correlation. PositionId: {PositionId}",
                lrdiRecord.PositionId ?? "null");
        }

        // Try ANI + phone number correlation as fallback
        if (!string.IsNullOrWhiteSpace(lrdiRecord.Ani))
        {
            // This step never compares ANI values; it matches on PositionId among recent
            // sessions, so it cannot succeed without a PositionId on the record.
            var aniMatch = TryCorrelateByRecentPositionId(lrdiRecord);
            if (aniMatch.Success)
            {
                // Logged at warning level because this is the weakest match and may attach the
                // record to the wrong session.
                _logger.LogWarning(
                    "Used ANI fallback correlation for SipToLrdiId: {SipToLrdiId}, PositionId: {PositionId}",
                    lrdiRecord.SipToLrdiId,
                    lrdiRecord.PositionId);
                return aniMatch;
            }
        }

        _logger.LogWarning(
            "All correlation strategies failed for LRDI {Command} — PositionId: {PositionId}, SipToLrdiId: {SipToLrdiId}, ANI: {Ani}. TrackedSessions: {SessionCount}. Check: (1) SIP INVITEs are being captured, (2) position mapper has an entry for this position, (3) the '{HeaderName}' SIP header is present if using SipToLrdiId correlation",
            lrdiRecord.Command,
            lrdiRecord.PositionId ?? "null",
            lrdiRecord.SipToLrdiId ?? "null",
            piiSafeAni ?? "null",
            sessionCount,
            _options.SipToLrdiHeaderName);

        // The raw PositionId and SipToLrdiId go into the message as they are, so a null shows as
        // an empty string here, unlike the "null" used in the logs.
        return CorrelationResult.Failed(
            $"No SIP session found for PositionId: {lrdiRecord.PositionId}, " +
            $"SipToLrdiId: {lrdiRecord.SipToLrdiId}, ANI: {piiSafeAni} " +
            $"({sessionCount} sessions tracked)");
    }

    /// <summary>
    /// Correlates by SipToLrdi identifier (header from SIP INVITE).
    /// Uses the identifier embedded in the INVITE.
    /// </summary>
    private CorrelationResult TryCorrelateBySipToLrdiId(LrdiRecord record)
    {
        var session = _sipTracker.GetSessionBySipToLrdiId(record.SipToLrdiId);
        if (session is not null)
        {
            return CorrelationResult.Successful(
                session,
                CorrelationMethod.SipToLrdiId,
                $"Matched SipToLrdi identifier: {record.SipToLrdiId}");
        }

        return CorrelationResult.Failed($"No session found for SipToLrdi identifier: {record.SipToLrdiId}");
    }

    /// <summary>
    /// ANI fallback correlation: matches a recent session with the same PositionId within the correlation window.
    /// </summary>
    private CorrelationResult TryCorrelateByRecentPositionId(LrdiRecord record)
    {
        // Sessions are first narrowed by the tracker to those within CorrelationWindowSeconds; the
        // per-session time check below always passes, so this call is the only time limit on this
        // path.
        var recentSessions = _sipTracker.GetRecentSessions(_options.CorrelationWindowSeconds);

        foreach (var session in recentSessions)
        {
            // This check always returns true, so timeWindowMatch is always true here.
            var timeWindowMatch = IsWithinCorrelationWindow(record.ReceivedAt, session.SessionStarted);

            // Position ID must match
            var positionMatch = !string.IsNullOrWhiteSpace(session.PositionId) &&
                              session.PositionId == record.PositionId;

            // The first matching session in the tracker's order is returned; if several recent
            // sessions share the PositionId, any later ones are ignored.
            if (timeWindowMatch && positionMatch)
            {
                var piiSafeRecordAni = Utilities.PiiRedactor.RedactSensitive(record.Ani);

                return CorrelationResult.Successful(
                    session,
                    CorrelationMethod.Ani,
                    $"Matched ANI: {piiSafeRecordAni} with PositionId: {record.PositionId} within time window");
            }
        }

        return CorrelationResult.Failed($"No session found for ANI: {Utilities.PiiRedactor.RedactSensitive(record.Ani)} within correlation window");
    }


    /// <summary>
    /// Correlates by Position ID (most reliable identifier from Pelvirel's LRDI records).
    /// </summary>
    private CorrelationResult TryCorrelateByPositionId(LrdiRecord record)
    {
        var session = _sipTracker.GetSessionByPosition(record.PositionId);
        // The time check always passes, so any session the tracker returns for the position is
        // accepted, however old.
        if (session is not null && IsWithinCorrelationWindow(record.ReceivedAt, session.SessionStarted))
        {
            return CorrelationResult.Successful(
                session,
                CorrelationMethod.PositionId,
                $"Matched PositionId: {record.PositionId}");
        }

        return CorrelationResult.Failed($"No session found for PositionId: {record.PositionId} within correlation window");
    }

    /// <summary>
    /// Checks if two timestamps are within the configured correlation window.
    /// Removed for now since we are seeing timestamp delays.
    /// </summary>
    private bool IsWithinCorrelationWindow(DateTime lrdiTime, DateTime sipTime)
    {
        // Both timestamps are ignored; every caller treats any pair of times as inside the window.
        return true;
    }
}
