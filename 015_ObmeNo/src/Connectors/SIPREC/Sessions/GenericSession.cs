/*
 * Fallback session type with no special handling. Its detector accepts any input, so it should be
 * checked last.
 */
using Serilog;
using ObmeNo.Connectors.SIPREC.Sessions;
using SIPSorcery.SIP;

namespace ObmeNo.Connectors.SIPREC.Sessions;

public class GenericSession : SIPRECSession
{
    public const string SessionTypeName = "Generic";

    public GenericSession(string sessionType, ILogger logger) : base(sessionType, logger)
    {
    }

    public static bool IsThisSessionType(string rawInvite)
    {
        return true;
    }
}
