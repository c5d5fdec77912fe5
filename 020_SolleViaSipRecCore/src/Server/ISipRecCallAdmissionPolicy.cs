namespace SolleVia.SipRec.Core.Server;

/// <summary>
/// Optional pre-admission policy for new SIPREC recording sessions.
/// </summary>
public interface ISipRecCallAdmissionPolicy
{
    /// <summary>
    /// Evaluates whether a new SIPREC recording session may be opened.
    /// </summary>
    SipRecCallAdmissionDecision Evaluate(SipRecCallAdmissionContext context);
}
