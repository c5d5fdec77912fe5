namespace ObmeNo.Core.Connections;

/// <summary>
/// The outcome of a dispatched record read.
/// </summary>
/// <param name="Found">Whether the record was located.</param>
/// <param name="PayloadJson">The record's JSON document, present only when <see cref="Found"/>.</param>
/// <param name="Error">
/// A classification id when the read could not be performed (an unsupported kind, or a source
/// that failed) — distinct from <see cref="Found"/> being false, which is a genuine miss:
/// "could not be performed" and "looked, and was not there" are different answers.
/// </param>
public sealed record LocalRecordResponse(bool Found, string? PayloadJson = null, string? Error = null);
