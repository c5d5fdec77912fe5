/*
 * Immutable result records for CAD writes. The create, update, narrative and attachment responses
 * each carry the CAD incident id and a timestamp. CadWriteResponse pairs a status code with an
 * untyped body, and CadWriteError holds an error plus an optional message.
 */
using System;
using System.Collections.Generic;

namespace ObmeNo.Core.Connections;

public sealed record CadWriteResponse(int StatusCode, object? Body);
public sealed record CadCreateIncidentResponse(string CadIncidentId, string IncidentNumber, DateTimeOffset Timestamp);
public sealed record CadUpdateIncidentResponse(string CadIncidentId, IReadOnlyList<string> UpdatedFields, DateTimeOffset ContentTimestamp);
public sealed record CadNarrativeResponse(string CadIncidentId, DateTimeOffset Timestamp);
public sealed record CadAttachmentResponse(string CadIncidentId, string DocumentId, DateTimeOffset Timestamp);
public sealed record CadWriteError(string Error, string? Message = null);
