namespace SolleVia.Sipy.Core.SipRec;

/// <summary>
/// Creates the stable synthetic dialog used for standard SIPREC sessions.
/// </summary>
public interface ISipRecDialogBuilder
{
    /// <summary>
    /// Builds a consistent fake SIP dialog for all packets that belong to one recording session.
    /// </summary>
    SipRecDialog BuildDialog(SipRecSession session, string offerSdp, string? answerSdp = null);
}
