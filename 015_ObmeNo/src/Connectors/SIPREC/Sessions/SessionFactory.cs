using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using Microsoft.Extensions.Configuration;
using Serilog;
using SIPSorcery.SIP;

namespace ObmeNo.Connectors.SIPREC.Sessions;

public class SessionFactory
{
    private readonly ILogger _logger;
    /// <summary>
    /// Insertion order is kept, which the comment below relies on.
    /// </summary>
    private readonly OrderedDictionary<string, Type> _sessionTypes;

    public SessionFactory(ILogger logger)
    {
        // ForContext tags every session log entry with the SIPRECSession source context.
        _logger = logger.ForContext<SIPRECSession>() ??
            throw new ArgumentNullException(nameof(logger));
        _sessionTypes = new OrderedDictionary<string, Type>
        {
            // Put session types that are most conclusively detectable first, as the code
            // relies on the dictionary being enumerated in order.
            { NGASession.SessionTypeName, typeof(NGASession) },
            { TwilioSession.SessionTypeName, typeof(TwilioSession) },
            { GenericSession.SessionTypeName, typeof(GenericSession) }
        };
    }

    public bool IsKnownSessionType(string sessionType)
    {
        return _sessionTypes.ContainsKey(sessionType);
    }

    /// <summary>
    /// Must accept exactly the names registered in _sessionTypes; any other name throws
    /// ArgumentException.
    /// </summary>
    public SIPRECSession CreateSession(string sessionType)
    {
        SIPRECSession session;

        switch (sessionType)
        {
            case NGASession.SessionTypeName:
                session = new NGASession(sessionType, _logger);
                break;
            case TwilioSession.SessionTypeName:
                session = new TwilioSession(sessionType, _logger);
                break;
            case GenericSession.SessionTypeName:
                session = new GenericSession(sessionType, _logger);
                break;

            default:
                throw new ArgumentException($"Unknown session type {sessionType}");
        }

        return session;
    }

    /// <summary>
    /// Detection order here is what decides precedence, NGA before Twilio, with Generic when
    /// neither matches.
    /// </summary>
    public string DetectSession(string rawSIPREC)
    {
        var sessionType = GenericSession.SessionTypeName;

        // Check known session types that can be detected from the raw SIPREC data
        // The list is ordered, leaving Generic as a last resort

        if (NGASession.IsThisSessionType(rawSIPREC))
            return NGASession.SessionTypeName;

        if (TwilioSession.IsThisSessionType(rawSIPREC))
            return TwilioSession.SessionTypeName;

        return sessionType;
    }
}
