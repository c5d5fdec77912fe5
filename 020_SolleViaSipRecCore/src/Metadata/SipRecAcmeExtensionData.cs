namespace SolleVia.SipRec.Core.Metadata;

/// <summary>ACME SIPREC call metadata.</summary>
public sealed record SipRecAcmeExtensionData(string? UserAgent, bool? CallingParty, string? CallId, string? NenaCallId,
    string? NenaIncidentId, string? To, string? From, string? PAssertedIdentity) : SipRecCallExtensionData(UserAgent,
    CallingParty, CallId, NenaCallId, NenaIncidentId, To, From, PAssertedIdentity)
{
    /// <summary>Namespace URI for ACME SIPREC extension data.</summary>
    public const string NamespaceUri = "http://acmepacket.com/siprec/extensiondata";

    /// <inheritdoc />
    public override string Namespace => NamespaceUri;
}
