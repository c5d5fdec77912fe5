using SolleVia.Sipy.Core.SipRec.Contracts;

namespace ObmeNo.Connectors.SIPY.Services
{
    /// <summary>
    /// Payload for a participant-position change observed by a wire-owned call session.
    /// </summary>
    /// <param name="Session">
    /// The tracked call session whose SIPREC participant set changed. This is never null.
    /// </param>
    /// <param name="PositionId">
    /// The changed SIPREC participant position when the direct notification supplied one; null for a
    /// wire-owned call-change notification that applies to the whole tracked call.
    /// </param>
    /// <remarks>
    /// This internal payload carries the accepted-session CaptureId for owned stream hooks. It never
    /// adopts an unaccepted passive stream, and delivery is live-only with no replay of missed changes
    /// or reliability guarantee beyond the existing unowned-stream handling.
    /// </remarks>
    internal sealed record WireCallPositionChangedEventArgs(
        SipyCallSession Session,
        long? PositionId)
    {
        /// <summary>
        /// Gets the accepted wire capture identifier copied from <see cref="Session"/>.
        /// </summary>
        public string CaptureId => Session.CaptureId;

        /// <summary>
        /// Gets or sets whether the ordered participant repair for this one-shot change has already
        /// been claimed by ownership initiation.
        /// </summary>
        internal bool InitiationHandled { get; set; }
    }
}
