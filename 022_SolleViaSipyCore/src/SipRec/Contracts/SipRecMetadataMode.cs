namespace SolleVia.Sipy.Core.SipRec.Contracts;

/// <summary>
/// Indicates whether an update carries complete or partial metadata.
/// </summary>
public enum SipRecMetadataMode
{
    /// <summary>
    /// The update contains a partial metadata snapshot.
    /// </summary>
    Partial,

    /// <summary>
    /// The update contains a complete metadata snapshot.
    /// </summary>
    Complete,
}
