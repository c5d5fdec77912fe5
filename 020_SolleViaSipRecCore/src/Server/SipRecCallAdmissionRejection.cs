namespace SolleVia.SipRec.Core.Server;

/// <summary>
/// Identifies why a new SIPREC recording request should be rejected before accepting its media.
/// </summary>
public enum SipRecCallAdmissionRejection
{
    /// <summary>The request was malformed for SIPREC processing.</summary>
    BadRequest,

    /// <summary>The request was understandable but not allowed.</summary>
    Forbidden,

    /// <summary>The request referred to a call or resource that is not available to the application.</summary>
    NotFound,

    /// <summary>The server cannot currently accept the request.</summary>
    ServiceUnavailable
}
