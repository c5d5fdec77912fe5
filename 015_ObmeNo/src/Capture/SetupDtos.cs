/*
 * Defines the data shapes the setup endpoints exchange: one binding with its delivery limits, and
 * the revisioned collection of bindings.
 */
using ObmeNo.Configuration;
using System.Text.Json;

namespace ObmeNo.Capture;

/// <summary>
/// One managed binding as exposed over the setup surface.
/// </summary>
public sealed record CaptureSetupBinding(
    ManagedCaptureBinding Binding,
    string ConnectionsBaseUrl,
    bool Enabled,
    int RequestTimeoutSeconds,
    int DeliveryDeadlineSeconds,
    int MaxAttempts,
    string? AttemptedEnrollmentHash = null,
    long CertificateRevision = 0,
    long EnrollmentRevision = 0,
    System.Collections.Generic.Dictionary<string, int>? Advanced = null);

/// <summary>
/// Pairs a revision number with the current bindings and a separate Removed list of ids.
/// </summary>
public sealed record CaptureSetupBindings(
    long Revision,
    CaptureSetupBinding[] Bindings,
    Guid[] Removed);
