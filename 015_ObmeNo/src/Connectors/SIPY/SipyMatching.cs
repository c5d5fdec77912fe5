/*
 * Matching contracts: one tests a CNC id, the other accepts or rejects tenant routing for
 * in-process handling.
 */
using SolleVia.Sipy.Core.SipRec.Contracts;

namespace ObmeNo.Connectors.SIPY;

public interface ICncIdMatcher
{
    bool Matches(string cncId);
}

public interface IInProcessSourceMatcher
{
    InProcessMatchDecision EvaluateRouting(SipRecTenantRouting routing);
}

public enum InProcessMatchDecision
{
    Accept,
    Reject,
}
