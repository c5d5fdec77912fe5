/*
 * Holds one guided capture run as an immutable value: the identifiers and tenant it belongs to,
 * its origin, enrollment revision, source and time window, plus optional fields recording what was
 * later observed.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

using Serilog;

namespace ObmeNo.Capture;

/// <summary>
/// A new run defaults to no recording or observation, outcome "waiting_for_traffic" and selection
/// mode "exact"; as a record, changes are made with `with` copies and equality compares every
/// member.
/// </summary>
internal sealed record GuidedRun(Guid RunId,
                                 Guid ConnectionId,
                                 Guid AgentId,
                                 long TenantId,
                                 Guid CaptureInstanceId,
                                 string ConnectionsOrigin,
                                 long EnrollmentRevision,
                                 GuidedSource Source,
                                 DateTimeOffset StartedAt,
                                 DateTimeOffset ExpiresAt,
                                 Guid? RecordingId = null,
                                 DateTimeOffset? ObservedAt = null,
                                 string LocalOutcome = "waiting_for_traffic",
                                 DateTimeOffset? LocalOutcomeAt = null,
                                 string SelectionMode = "exact",
                                 GuidedSource? ObservedSource = null);
