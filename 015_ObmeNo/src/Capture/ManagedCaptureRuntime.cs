/*
 * Defines the records for a managed capture connection and the checks that decide whether a
 * fetched definition may replace a local binding and whether enrollment must run again. The policy
 * class turns endpoints into canonical HTTPS origins and compares definitions with a binding field
 * by field. It also derives a version floor from any stored state. The credential store keeps that
 * state, plus a separate enrollment-attempt hash, in per-id files encrypted with Windows DPAPI and
 * written atomically. The delivery credential gives out its token only to the connection it was
 * built for.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

using SolleVia.DataAgent.ConnectorContracts;


namespace ObmeNo.Capture;

public sealed record ManagedCaptureDefinition(
    Guid Id,
    Guid AgentId,
    long TenantId,
    Guid CaptureInstanceId,
    string Name,
    string Endpoint,
    string CertificateReference,
    bool Enabled,
    long Version,
    CaptureTranscriptionMapping[] Mappings);
public sealed record ManagedCaptureCredentials(
    ManagedCaptureDefinition Definition,
    string ConfigurationToken,
    string DeliveryToken);
public sealed record ManagedCaptureSnapshot(
    ManagedCaptureDefinition Definition,
    int LeaseSeconds);
internal sealed record ManagedCaptureState(
    ManagedCaptureCredentials Credentials,
    string EnrollmentHash,
    long EnrollmentRevision = 0,
    string? ConnectionsOrigin = null);
internal static class ManagedCapturePolicy
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading, and Disallow makes
    /// deserialization throw on any property the target type lacks.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };
    internal static string? CanonicalOrigin(string? value)
        => Uri.TryCreate(value, UriKind.Absolute, out var endpoint) &&
           endpoint.Scheme == Uri.UriSchemeHttps &&
           endpoint.AbsolutePath == "/" &&
           endpoint.UserInfo.Length == 0 &&
           endpoint.Query.Length == 0 &&
           endpoint.Fragment.Length == 0
                ? new UriBuilder(Uri.UriSchemeHttps, endpoint.IdnHost.ToLowerInvariant(), endpoint.IsDefaultPort ? -1 : endpoint.Port).Uri.AbsoluteUri
                : null;
    internal static bool ValidOrigin(string? value) => CanonicalOrigin(value) is not null;
    internal static bool SameOrigin(string? first, string? second)
    {
        var a = CanonicalOrigin(first);
        // Two nulls or two invalid origins never count as the same, because a must be non-null.
        return a is not null && a == CanonicalOrigin(second);
    }
    /// <summary>
    /// A definition is accepted only if all its ids match the binding and its version is positive
    /// and not below previousVersion. Both endpoints must be valid origins that compare equal. The
    /// certificate references must be equal, or both must pass the pairing check for this agent.
    /// The binding must not skip TLS validation or allow insecure loopback. Mappings must be
    /// non-null with at most 100 entries, since a null Length compares false.
    /// </summary>
    internal static bool Allows(
        ManagedCaptureBinding binding,
        ManagedCaptureDefinition definition,
        long previousVersion)
        => definition.Id == binding.ConnectionId &&
           definition.AgentId == binding.AgentId &&
           definition.TenantId == binding.TenantId &&
           definition.CaptureInstanceId == binding.CaptureInstanceId &&
           definition.Version >= previousVersion &&
           definition.Version > 0 &&
           ValidOrigin(definition.Endpoint) &&
           ValidOrigin(binding.LocalEndpoint.Endpoint) &&
           new Uri(definition.Endpoint) == new Uri(binding.LocalEndpoint.Endpoint) &&
           (definition.CertificateReference == binding.CertificateReference ||
               (SolleVia.Capture.Pairing.PairingProtocol.MatchesReference(
                    binding.CertificateReference, "dataagent", binding.AgentId) &&
                SolleVia.Capture.Pairing.PairingProtocol.MatchesReference(
                    definition.CertificateReference, "dataagent", binding.AgentId))) &&
           !binding.LocalEndpoint.SkipTlsValidation &&
           !binding.LocalEndpoint.AllowInsecureLoopback &&
           definition.Mappings?.Length <= 100;
    internal static bool SameEnrollmentContext(
        ManagedCaptureState? state,
        ManagedCaptureBinding binding,
        long enrollmentRevision,
        string? origin)
        => state is not null &&
           state.EnrollmentRevision == enrollmentRevision &&
           SameOrigin(state.ConnectionsOrigin, origin) &&
           Allows(binding, state.Credentials.Definition, 0);
    internal static bool NeedsEnrollment(
        ManagedCaptureState? state,
        ManagedCaptureBinding binding,
        long enrollmentRevision,
        string? origin)
        => !SameEnrollmentContext(state, binding, enrollmentRevision, origin) ||
           (!string.IsNullOrWhiteSpace(binding.EnrollmentCode) &&
            state!.EnrollmentHash != Hash(binding.EnrollmentCode));
    internal static long EnrollmentVersionFloor(
        ManagedCaptureState? state,
        ManagedCaptureBinding binding,
        long enrollmentRevision,
        string? origin)
        => SameEnrollmentContext(state, binding, enrollmentRevision, origin)
            ? state!.Credentials.Definition.Version
            : 0;
    internal static string Hash(string value)
        => Convert.ToHexString(System.Security.Cryptography.SHA256
            .HashData(System.Text.Encoding.UTF8.GetBytes(value)));
}
internal sealed class ManagedCaptureCredentialStore(string directory)
{
    /// <summary>
    /// State lives at "&lt;id&gt;.bin" and the attempt hash at "&lt;id&gt;.bin.attempt" in the same
    /// directory.
    /// </summary>
    private string PathFor(Guid id) => global::System.IO.Path.Combine(directory, id.ToString("D") + ".bin");
    public Task<ManagedCaptureState?> ReadAsync(
        Guid id,
        CancellationToken ct)
        => ReadProtectedAsync<ManagedCaptureState>(id, PathFor(id), ct);
    public Task<string?> ReadAttemptAsync(Guid id, CancellationToken ct)
        => ReadProtectedAsync<string>(id, PathFor(id) + ".attempt", ct);
    public Task WriteAttemptAsync(Guid id, string hash, CancellationToken ct)
        => WriteProtectedAsync(id, PathFor(id) + ".attempt", hash, ct);
    private static async Task<T?> ReadProtectedAsync<T>(
        Guid id,
        string path,
        CancellationToken ct)
        where T : class
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException(
                "Managed Capture credentials require Windows DPAPI.");
        // A missing file is reported as null, not as an error.
        if (!global::System.IO.File.Exists(path)) return null;
        var protectedBytes = await global::System.IO.File.ReadAllBytesAsync(path, ct).ConfigureAwait(false);
        // The connection id is used as DPAPI entropy, so a file copied under another id's name
        // will not unprotect. CurrentUser scope ties it to the Windows account.
        var clear = global::System.Security.Cryptography.ProtectedData.Unprotect(
            protectedBytes,
            id.ToByteArray(),
            global::System.Security.Cryptography.DataProtectionScope.CurrentUser);
        try
        {
            return global::System.Text.Json.JsonSerializer.Deserialize<T>(
                clear, ManagedCapturePolicy.Json);
        }
        finally { global::System.Security.Cryptography.CryptographicOperations.ZeroMemory(clear); }
    }
    public Task WriteAsync(
        Guid id,
        ManagedCaptureState state,
        CancellationToken ct)
        => WriteProtectedAsync(id, PathFor(id), state, ct);
    private async Task WriteProtectedAsync<T>(Guid id, string path, T state, CancellationToken ct)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException(
                "Managed Capture credentials require Windows DPAPI.");
        global::System.IO.Directory.CreateDirectory(directory);
        var clear = global::System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(
            state, ManagedCapturePolicy.Json);
        byte[] protectedBytes;
        try
        {
            protectedBytes = global::System.Security.Cryptography.ProtectedData.Protect(
                clear, id.ToByteArray(),
                global::System.Security.Cryptography.DataProtectionScope.CurrentUser);
        }
        finally
        {
            global::System.Security.Cryptography.CryptographicOperations.ZeroMemory(clear);
        }
        // A unique temporary name with CreateNew lets the final Move replace the target in one
        // step, so readers see either the old file or the complete new one.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await using (var stream = new global::System.IO.FileStream(
                temporary, global::System.IO.FileMode.CreateNew,
                global::System.IO.FileAccess.Write, global::System.IO.FileShare.None,
                4096, global::System.IO.FileOptions.WriteThrough))
            {
                await stream.WriteAsync(protectedBytes, ct).ConfigureAwait(false);
                // Durability is established before the rename.
                stream.Flush(flushToDisk: true);
            }
            global::System.IO.File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            // This runs only when the write or the move failed, and it removes the partial
            // temporary file.
            if (global::System.IO.File.Exists(temporary)) global::System.IO.File.Delete(temporary);
        }
    }
}

public sealed class ManagedCaptureDeliveryCredential
{
    private Guid connectionId;
    private string Token { get; }
    public ManagedCaptureDeliveryCredential(Guid connectionId, string token)
    {
        this.connectionId = connectionId;
        Token = token;
    }
    /// <summary>
    /// Returns the token only when this credential has a non-empty id and the request names that
    /// exact id. A null or different id gets null.
    /// </summary>
    public string? Resolve(Guid? requestedConnectionId)
        => connectionId != Guid.Empty && requestedConnectionId == connectionId
            ? Token
            : null;
}
