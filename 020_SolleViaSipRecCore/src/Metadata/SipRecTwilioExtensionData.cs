namespace SolleVia.SipRec.Core.Metadata;

/// <summary>Twilio SIPREC call metadata.</summary>
public sealed record SipRecTwilioExtensionData(string? UserAgent, bool? CallingParty, string? CallId, string? NenaCallId,
    string? NenaIncidentId, string? To, string? From, string? PAssertedIdentity) : SipRecCallExtensionData(UserAgent,
    CallingParty, CallId, NenaCallId, NenaIncidentId, To, From, PAssertedIdentity)
{
    /// <summary>Namespace URI for Twilio SIPREC extension data.</summary>
    public const string NamespaceUri = "http://twilio.com/siprec";

    /// <inheritdoc />
    public override string Namespace => NamespaceUri;
}
