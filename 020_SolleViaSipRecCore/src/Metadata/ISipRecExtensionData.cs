namespace SolleVia.SipRec.Core.Metadata;

/// <summary>
/// Base interface for supported SIPREC XML namespace extension records.
/// </summary>
public interface ISipRecExtensionData
{
    /// <summary>
    /// Gets the XML namespace URI associated with the extension record.
    /// </summary>
    string Namespace { get; }
}
