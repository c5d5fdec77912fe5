/*
 * Turns a SIPREC call snapshot into metadata patches and wraps them in provider results for an
 * orchestrator. SipRecXmlMetadataProvider builds one participant patch for each participant with a
 * non-blank id. It copies the call's business metadata and adds the NENA call and incident
 * identifiers and the recorded media id. It marks the patch complete only when the snapshot's
 * metadata mode is Complete. UnavailableCallMetadataProvider returns a result with no patch. Both
 * providers reject a null context and honour cancellation before doing any work.
 */
using SolleVia.Sipy.Core.SipRec;
using SolleVia.Sipy.Core.SipRec.Contracts;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ObmeNo.Connectors.SIPY.Services;

/// <summary>
/// Participant metadata owned by the SIPREC XML provider.
/// </summary>
internal sealed record CallMetadataParticipantPatch(
    string SourceParticipantId,
    string? User,
    string? DisplayName,
    string? PAssertedIdentityUser,
    IReadOnlyDictionary<string, string> Metadata,
    string? CanonicalAddress = null);

/// <summary>
/// Business-call metadata owned by exactly one provider.
/// </summary>
internal sealed record CallMetadataPatch(
    bool IsComplete,
    IReadOnlyDictionary<string, string> BusinessMetadata,
    IReadOnlyDictionary<string, CallMetadataParticipantPatch> Participants)
{
    /// <summary>
    /// The comparers match the provider's own dictionaries: business keys ignore case, while
    /// participant ids are compared ordinally.
    /// </summary>
    public static CallMetadataPatch Empty(bool isComplete) => new(
        isComplete,
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase),
        new Dictionary<string, CallMetadataParticipantPatch>(StringComparer.Ordinal));
}

/// <summary>
/// Provider response. The orchestrator, not the provider, merges this into the ingestion contract.
/// </summary>
internal sealed record CallMetadataResult(
    string ProviderName,
    CallMetadataPatch? Patch,
    bool IsAvailable,
    string? Detail = null)
{
    /// <summary>
    /// An unavailable result carries no patch, so callers must check IsAvailable or null before
    /// reading Patch.
    /// </summary>
    public static CallMetadataResult Unavailable(string providerName, string detail)
        => new(providerName, null, false, detail);
}

/// <summary>
/// Structural context supplied to metadata providers.
/// </summary>
internal sealed record CallMetadataContext(
    SipRecCallSnapshot Snapshot,
    SipyCallContext StructuralContext);

/// <summary>
/// Owns SIPREC XML business and participant metadata only.
/// </summary>
internal sealed class SipRecXmlMetadataProvider : ICallMetadataProvider
{
    public const string ProviderName = "siprec_xml";
    internal const string AorMetadataKey = "siprec.aor";
    private const string DisplayNameMetadataKey = "siprec.display_name";
    private const string NenaCallIdMetadataKey = "siprec.nena_call_id";
    private const string NenaIncidentIdMetadataKey = "siprec.nena_incident_id";
    private const string RecordedMediaIdMetadataKey = "siprec.recorded_media_id";

    private readonly Serilog.ILogger? _logger;

    public SipRecXmlMetadataProvider(Serilog.ILogger? logger = null)
    {
        _logger = logger?.ForContext<SipRecXmlMetadataProvider>();
    }

    public string Name => ProviderName;

    public ValueTask<CallMetadataResult> ResolveAsync(
        CallMetadataContext context,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);
        cancellationToken.ThrowIfCancellationRequested();

        // Participants with blank ids are dropped. Two participants with the same id would make
        // ToDictionary throw an ArgumentException.
        var participants = context.Snapshot.Participants
            .Where(participant => !string.IsNullOrWhiteSpace(participant.ParticipantId))
            .ToDictionary(
                participant => participant.ParticipantId,
                MapParticipant,
                StringComparer.Ordinal);

        var businessMetadata = CopyMetadata(
            context.Snapshot.BusinessMetadata,
            sourceDescription: "call");
        // These keys are added after the copy, so a non-blank identifier replaces any same-named
        // XML entry, whatever its case. A blank identifier leaves the copied value in place.
        AddValue(businessMetadata, NenaCallIdMetadataKey, context.Snapshot.NenaIdentifiers?.CallId);
        AddValue(businessMetadata, NenaIncidentIdMetadataKey, context.Snapshot.NenaIdentifiers?.IncidentId);
        AddValue(businessMetadata, RecordedMediaIdMetadataKey, context.Snapshot.RecordedMediaId);

        var patch = new CallMetadataPatch(
            context.Snapshot.MetadataMode == SipRecMetadataMode.Complete,
            businessMetadata,
            participants);

        // All work is synchronous, so the finished result is wrapped without scheduling any
        // asynchronous work.
        return ValueTask.FromResult(new CallMetadataResult(Name, patch, IsAvailable: true));
    }

    private CallMetadataParticipantPatch MapParticipant(SipRecCallParticipant participant)
    {
        var extensions = CopyMetadata(
            participant.ExtensionMetadata,
            sourceDescription: $"participant {participant.ParticipantId}");
        // Because these are added after the extension copy, a non-blank NameId or DisplayName
        // overrides an extension entry with the same key.
        AddValue(extensions, AorMetadataKey, participant.NameId);
        AddValue(extensions, DisplayNameMetadataKey, participant.DisplayName);

        // Only keys ending in "#pai", ignoring case, are considered. They are scanned in ordinal
        // key order, and the first value that normalizes to a non-blank user wins. For keys
        // "b#pai" and "a#PAI", "a#PAI" is tried first. If none qualifies, the result is null.
        var paiAccount = extensions
            .Where(item => item.Key.EndsWith("#pai", StringComparison.OrdinalIgnoreCase))
            .OrderBy(item => item.Key, StringComparer.Ordinal)
            .Select(item => SipRecParticipantMapper.NormalizeUser(item.Value))
            .FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));

        // User is derived from NameId only for opaque participant ids and is null otherwise.
        // DisplayName falls back to NameId and becomes null when both are blank.
        return new CallMetadataParticipantPatch(
            participant.ParticipantId,
            User: SipRecXmlIdentity.IsOpaqueParticipantId(participant.ParticipantId)
                ? SipRecXmlIdentity.AorUser(participant.NameId)
                : null,
            DisplayName: EmptyToNull(participant.DisplayName) ?? EmptyToNull(participant.NameId),
            PAssertedIdentityUser: paiAccount,
            Metadata: extensions);
    }

    private Dictionary<string, string> CopyMetadata(
        IReadOnlyDictionary<string, string> source,
        string sourceDescription)
    {
        // The lookup ignores case, so keys that differ only in case collapse into one entry. With
        // the ordinal ordering, the later key's value wins. For "X-Id" then "x-id", the entry
        // keeps the key "X-Id" but holds the value of "x-id".
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (key, value) in source.OrderBy(item => item.Key, StringComparer.Ordinal))
        {
            // An entry with a blank key or a blank value is skipped and never reaches the patch. A
            // warning is logged only when a logger was supplied.
            if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(value))
            {
                _logger?.Warning(
                    "Ignoring malformed SIPREC XML metadata entry {MetadataKey} from {Source}",
                    key,
                    sourceDescription);
                continue;
            }

            // Preserve the structural parser's namespace-qualified key exactly; do not infer
            // an unqualified alias from a qualified extension name.
            result[key] = value;
        }

        return result;
    }

    /// <summary>
    /// This overwrites any existing value under the key, but a blank value never removes or
    /// replaces one.
    /// </summary>
    private static void AddValue(IDictionary<string, string> target, string key, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            target[key] = value;
        }
    }

    private static string? EmptyToNull(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value;
}

/// <summary>
/// Diagnosable placeholder for not-yet-implemented metadata ownership boundaries.
/// </summary>
internal sealed class UnavailableCallMetadataProvider : ICallMetadataProvider
{
    /// <summary>
    /// When this is null, ResolveAsync builds a default message from Name on each call.
    /// </summary>
    private readonly string? _detail;

    public UnavailableCallMetadataProvider(string name, string? detail = null)
    {
        _detail = detail;
        Name = name;
    }

    public string Name { get; }

    public ValueTask<CallMetadataResult> ResolveAsync(
        CallMetadataContext context,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);
        cancellationToken.ThrowIfCancellationRequested();
        // The context's contents are never read, so every call yields the same unavailable result
        // with no patch.
        return ValueTask.FromResult(CallMetadataResult.Unavailable(
            Name,
            _detail ?? $"The {Name} metadata provider is not implemented yet."));
    }
}
