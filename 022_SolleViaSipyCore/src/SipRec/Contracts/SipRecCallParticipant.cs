namespace SolleVia.Sipy.Core.SipRec.Contracts;

/// <summary>
/// A normalized participant from SIPREC recording-session metadata.
/// </summary>
public sealed record SipRecCallParticipant
{
    /// <summary>
    /// Gets the SIPREC participant identifier.
    /// </summary>
    public string ParticipantId { get; }

    /// <summary>
    /// Gets the communications role of the participant.
    /// </summary>
    public SipRecParticipantRole Role { get; }

    /// <summary>
    /// Gets the optional SIPREC NameID value.
    /// </summary>
    public string? NameId { get; }

    /// <summary>
    /// Gets the optional display name from SDES data.
    /// </summary>
    public string? DisplayName { get; }

    /// <summary>
    /// Gets extension fields needed for identity correlation and auditing.
    /// </summary>
    public IReadOnlyDictionary<string, string> ExtensionMetadata { get; }

    /// <summary>
    /// Initializes a new instance of the <see cref="SipRecCallParticipant"/> class.
    /// </summary>
    /// <param name="participantId">The SIPREC participant identifier.</param>
    /// <param name="role">The communications role of the participant.</param>
    /// <param name="nameId">The optional SIPREC NameID value.</param>
    /// <param name="displayName">The optional display name.</param>
    /// <param name="extensionMetadata">Optional identity-correlation fields.</param>
    public SipRecCallParticipant(
        string participantId,
        SipRecParticipantRole role,
        string? nameId = null,
        string? displayName = null,
        IReadOnlyDictionary<string, string>? extensionMetadata = null)
    {
        // Only the participant identifier is mandatory; NameId, DisplayName and metadata may be
        // absent.
        ParticipantId = ContractGuard.Required(participantId, nameof(participantId));
        // Rejects cast integers that are not declared participant roles.
        if (!Enum.IsDefined(role))
            throw new ArgumentOutOfRangeException(nameof(role));

        Role = role;
        NameId = ContractGuard.Optional(nameId);
        DisplayName = ContractGuard.Optional(displayName);
        // The property exposes only a read-only view. Its contents are whatever CopyDictionary
        // returns, and a null argument is passed to it unchanged.
        ExtensionMetadata = ContractGuard.CopyDictionary(extensionMetadata, nameof(extensionMetadata));
    }
}
