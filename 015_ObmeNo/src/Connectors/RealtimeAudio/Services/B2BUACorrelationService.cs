using System;
using System.Collections.Concurrent;
using System.Linq;
using ObmeNo.Models.Realtime;
using Serilog;
using SIPSorcery.SIP;

namespace ObmeNo.Connectors.RealtimeAudio.Services
{
    /// <summary>
    /// Service responsible for B2BUA call correlation and multi-leg call handling.
    /// Handles the correlation of separate SIP call legs that represent the same logical call.
    /// </summary>
    public class B2BUACorrelationService
    {
        // B2BUA (Back-to-Back User Agent) specific correlation tracking for multi-leg calls
        // Maps PAssertedIdentity user part (normalized) to original CallId for PstnOutbound B2BUA correlation
        private readonly ConcurrentDictionary<string, string> _b2BUACorrelationKeys = new();
        
        // Track when B2BUA correlation keys were created for cleanup
        private readonly ConcurrentDictionary<string, DateTime> _b2BUACorrelationTimestamps = new();
        
        // B2BUA correlation time window
        private const int B2BUACorrelationWindowSeconds = 90;
        
        private readonly ILogger _logger;
        private readonly ConcurrentDictionary<string, CallSession> _sessions;

        /// <summary>
        /// The sessions dictionary is shared with the caller, so lookups here see sessions added or
        /// removed elsewhere without any copy.
        /// </summary>
        public B2BUACorrelationService(ILogger logger, ConcurrentDictionary<string, CallSession> sessions)
        {
            _logger = logger.ForContext<B2BUACorrelationService>();
            _sessions = sessions;
        }

        /// <summary>
        /// Attempts to correlate a new call leg with an existing session based on PAssertedIdentity
        /// </summary>
        /// <param name="b2BUALegInvite">The INVITE request for the new leg</param>
        /// <param name="existingCallSession">The existing session if correlation is found</param>
        /// <returns>True if correlation is successful, false otherwise</returns>
        public bool TryCorrelateB2BUALeg(SIPRequest b2BUALegInvite, out CallSession? existingCallSession)
        {
            existingCallSession = null;

            // Cleanup old correlations first
            CleanupOldB2BUACorrelations();

            // Only the first P-Asserted-Identity entry is used; any further identities on the
            // INVITE are ignored for correlation.
            var pai = b2BUALegInvite.Header.PassertedIdentity?.FirstOrDefault()?.URI;
            if (pai == null || string.IsNullOrEmpty(pai.User))
            {
                _logger.Debug("CallId: {CallId} - B2BUA leg INVITE has no PAI or PAI user part, cannot correlate.", 
                    b2BUALegInvite.Header.CallId);
                return false;
            }

            var paiUser = pai.User;
            // The new leg's key must be normalized the same way as at registration, or two legs of
            // one call would never match.
            var normalizedPaiUser = SIPUtils.NormalizePaiUserForCorrelation(paiUser);

            // A key maps to a single CallId, so a later registration for the same caller
            // overwrites an earlier one.
            if (_b2BUACorrelationKeys.TryGetValue(normalizedPaiUser, out var originalCallId))
            {
                if (_sessions.TryGetValue(originalCallId, out existingCallSession))
                {
                    _logger.Information("CallId: {NewLegCallId} - Correlated B2BUA leg to existing CallSession {OriginalSessionCallId} via PAI user: {PAIUser}",
                        b2BUALegInvite.Header.CallId, originalCallId, normalizedPaiUser);
                    return true;
                }
                else
                {
                    // Clean up stale B2BUA correlation entry
                    _logger.Warning("CallId: {NewLegCallId} - B2BUA correlation found PAI user {PAIUser} mapping to {OriginalSessionCallId}, but session no longer exists.",
                        b2BUALegInvite.Header.CallId, normalizedPaiUser, originalCallId);
                    // A key whose session is gone is dropped at once rather than left to age out,
                    // so it cannot match a later leg.
                    _b2BUACorrelationKeys.TryRemove(normalizedPaiUser, out _);
                    _b2BUACorrelationTimestamps.TryRemove(normalizedPaiUser, out _);
                }
            }

            _logger.Debug("CallId: {CallId} - No B2BUA correlation found for PAI user: {PAIUser}",
                b2BUALegInvite.Header.CallId, normalizedPaiUser);
            return false;
        }

        /// <summary>
        /// Registers a B2BUA correlation key for a new session
        /// </summary>
        /// <param name="firstLegSession">The session to register for correlation</param>
        public void RegisterB2BUACorrelationKey(CallSession firstLegSession)
        {
            // Register B2BUA correlation key for this session
            var mainDialog = firstLegSession.GetMainDialog();
            if (mainDialog == null)
            {
                _logger.Warning("CallId: {CallId} - Could not find main dialog.", firstLegSession.CallId);
                return;
            }

            var externalCaller = firstLegSession.GetParticipant(mainDialog.FromParticipantId);
            if (externalCaller == null)
            {
                _logger.Warning("CallId: {CallId} - Could not find external caller to register B2BUA correlation key.", firstLegSession.CallId);
                return;
            }

            // Prefer PAssertedIdentity for the correlation key, fallback to SIP URI if PAI is not available
            string pSourceUri = externalCaller.PAssertedIdentityUri ?? externalCaller.SIPUri;
            if (string.IsNullOrEmpty(pSourceUri))
            {
                _logger.Warning("CallId: {CallId} - External caller {ParticipantId} has no PAI or SIP URI to register for B2BUA correlation.", 
                    firstLegSession.CallId, externalCaller.Id);
                return;
            }

            // An unparsable URI throws here and is not caught in this method.
            var uri = SIPURI.ParseSIPURI(pSourceUri);
            if (string.IsNullOrEmpty(uri.User))
            {
                _logger.Warning("CallId: {CallId} - External caller's PAI/SIP URI {Uri} has no user part.", 
                    firstLegSession.CallId, pSourceUri);
                return;
            }
            
            // Normalize the PAI user for consistent correlation
            var normalizedPaiUser = SIPUtils.NormalizePaiUserForCorrelation(uri.User);
            
            // The key and its timestamp are written separately, so a reader between the two writes
            // can see a key with no timestamp yet.
            _b2BUACorrelationKeys[normalizedPaiUser] = firstLegSession.CallId;
            _b2BUACorrelationTimestamps[normalizedPaiUser] = DateTime.UtcNow;
            _logger.Information("CallId: {CallId} - Registered B2BUA correlation key '{CorrelationKey}' for session.", 
                firstLegSession.CallId, normalizedPaiUser);
        }

        /// <summary>
        /// Cleans up old B2BUA correlations that have exceeded the correlation window
        /// </summary>
        private void CleanupOldB2BUACorrelations()
        {
            // Despite the name this is the current time; an entry expires once it is more than 90
            // seconds old, for example one registered at 10:00:00 is removed by the first lookup
            // after 10:01:30.
            var cutoffTime = DateTime.UtcNow;
            // Expiry only runs when a new leg tries to correlate, so with no incoming legs stale
            // keys stay in the map.
            var expiredKeys = _b2BUACorrelationTimestamps
                .Where(kvp => (cutoffTime - kvp.Value).TotalSeconds > B2BUACorrelationWindowSeconds)
                .Select(kvp => kvp.Key)
                .ToList();

            foreach (var expiredKey in expiredKeys)
            {
                // The timestamp is removed only if the key was still present, so a timestamp whose
                // key is already gone stays behind.
                if (_b2BUACorrelationKeys.TryRemove(expiredKey, out _))
                {
                    _b2BUACorrelationTimestamps.TryRemove(expiredKey, out _);
                    _logger.Debug("Removed stale B2BUA correlation key: {Key}", expiredKey);
                }
            }
        }

        /// <summary>
        /// Gets the current count of active B2BUA correlations for monitoring
        /// </summary>
        public int GetActiveCorrelationCount() => _b2BUACorrelationKeys.Count;

        /// <summary>
        /// Clears all B2BUA correlations (used during shutdown/reset)
        /// </summary>
        public void ClearAllCorrelations()
        {
            _b2BUACorrelationKeys.Clear();
            _b2BUACorrelationTimestamps.Clear();
            _logger.Information("Cleared all B2BUA correlations");
        }
    }
}
