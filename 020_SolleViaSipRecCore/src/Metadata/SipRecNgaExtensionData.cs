namespace SolleVia.SipRec.Core.Metadata;

/// <summary>NGA SIPREC call metadata.</summary>
public sealed record SipRecNgaExtensionData(string? UserAgent, bool? CallingParty, string? CallId, string? NenaCallId,
    string? NenaIncidentId, string? To, string? From, string? PAssertedIdentity) : SipRecCallExtensionData(UserAgent,
    CallingParty, CallId, NenaCallId, NenaIncidentId, To, From, PAssertedIdentity)
{
    /// <summary>Namespace URI for NGA SIPREC extension data.</summary>
    public const string NamespaceUri = "http://nga911.com/siprec";

    /// <inheritdoc />
    public override string Namespace => NamespaceUri;

    /// <summary>True when the calling party flag is set.</summary>
    public bool IsCallingParty => CallingParty ?? false;
}
