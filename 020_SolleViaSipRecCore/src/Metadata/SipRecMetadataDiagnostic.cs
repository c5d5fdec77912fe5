namespace SolleVia.SipRec.Core.Metadata;

using System;

/// <summary>
/// Describes XML recording metadata that was present or extensible but could not be parsed into
/// a modeled SIPREC object.
/// </summary>
public sealed record SipRecMetadataDiagnostic(
    string Message,
    string NamespaceUri,
    string RawSipRecMessage,
    Exception? Exception = null);
