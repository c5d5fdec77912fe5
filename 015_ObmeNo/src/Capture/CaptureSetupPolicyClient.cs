/*
 * Fetches, checks and caches a per-connection setup-sources policy from a remote endpoint, and
 * answers local questions about which audio inputs are allowed or unavailable. ReadAsync bumps a
 * per-connection generation before its HTTP call, so a slower concurrent read that has been
 * overtaken returns the newer cached result instead of storing its own. Responses are
 * size-bounded, deserialized and checked by Valid against the credential definition, and each
 * failure becomes a policy state that expires at once. AllowsObserved consults the cached entries,
 * while RegisterLocal stores health evidence that LocalInputs and LocalUnavailable read back. One
 * lock guards all three dictionaries.
 */
using System.Net;
using System.Text.Json;

namespace ObmeNo.Capture;

public sealed class CaptureSetupPolicyClient(IHttpClientFactory clients, TimeProvider clock)
{
    /// <summary>
    /// A limit of 512 KiB that ReadBoundedAsync applies both to a declared Content-Length and to
    /// the bytes actually read.
    /// </summary>
    public const int MaximumResponseBytes = 512 * 1024;
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly object gate = new();
    /// <summary>
    /// The key holds connection id, definition version, enrollment revision, canonical origin and
    /// token hash, in that order. The value keeps the definition the policy was validated against,
    /// because Allows needs it.
    /// </summary>
    private readonly Dictionary<(Guid, long, long, string, string), (CaptureSetupPolicy Policy, ManagedCaptureDefinition Definition)> cache = [];
    /// <summary>
    /// A per-connection counter that each uncached read increments. After the request it is
    /// compared again to detect a newer read that started in the meantime.
    /// </summary>
    private readonly Dictionary<Guid, long> generations = [];
    /// <summary>
    /// Holds the latest evidence per connection, replaced on each RegisterLocal call.
    /// </summary>
    private readonly Dictionary<Guid, (long Enrollment, string Origin, CaptureHealthEvidence Evidence)> local = [];
    internal void RegisterLocal(Guid id, long enrollment, string origin, CaptureHealthEvidence evidence)
    {
        lock (gate) local[id] = (enrollment, origin, evidence);
    }
    /// <summary>
    /// Returns null when nothing is registered, or when the enrollment revision or origin differs
    /// from the binding. This means evidence from an earlier enrollment or another server is
    /// ignored.
    /// </summary>
    private CaptureHealthEvidence? LocalEvidence(CaptureSetupBinding binding)
    {
        lock (gate)
            return local.TryGetValue(binding.Binding.ConnectionId, out var current) &&
                current.Enrollment == binding.EnrollmentRevision &&
                ManagedCapturePolicy.SameOrigin(current.Origin, binding.ConnectionsBaseUrl)
                ? current.Evidence
                : null;
    }
    internal GuidedSource[] LocalInputs(CaptureSetupBinding binding)
    {
        var evidence = LocalEvidence(binding);
        // Keeps audio_input entries with non-null source and channel ids observed within the last
        // five minutes and not in the future. For example, at 12:00 an entry observed at 11:54 is
        // dropped and one observed at 11:56 is kept.
        return evidence is null ? [] : [.. evidence.Snapshot(Guid.Empty, 0).Sources
            .Where(source => source.EvidenceScope == "audio_input" && source.SourceId is not null && source.ChannelId is not null &&
                source.ObservedAt is { } observed && observed <= clock.GetUtcNow() && observed >= clock.GetUtcNow().AddMinutes(-5))
            .Select(source => new GuidedSource(source.Vendor, source.SourceId!, source.ChannelId!))];
    }
    internal bool LocalUnavailable(CaptureSetupBinding binding, GuidedSource? input)
    {
        var snapshot = LocalEvidence(binding)?.Snapshot(Guid.Empty, 0);
        // True when the whole link reports unavailable, or when the given input matches a faulted
        // audio_input entry by vendor, source and channel. The == true turns a null snapshot into
        // false.
        return snapshot?.LinkState == "unavailable" || input is not null && snapshot?.Sources.Any(source => source.EvidenceScope == "audio_input" &&
            source.Vendor == input.Vendor && source.SourceId == input.SourceId && source.ChannelId == input.ChannelId && source.State == "faulted") == true;
    }
    /// <summary>
    /// Vendor must be 1 to 256 characters and not whitespace only. SourceId and ChannelId may be
    /// empty but not null, and must be at most 256 characters. None of them may contain control
    /// characters.
    /// </summary>
    internal static bool ValidSource(GuidedSource source)
        => source is { Vendor.Length: > 0 and <= 256, SourceId.Length: <= 256, ChannelId.Length: <= 256 } &&
            !string.IsNullOrWhiteSpace(source.Vendor) &&
            !source.Vendor.Any(char.IsControl) && !source.SourceId.Any(char.IsControl) && !source.ChannelId.Any(char.IsControl);
    internal static bool Valid(CaptureSetupSources? value, ManagedCaptureDefinition definition)
    {
        // Flattens both lists, skipping a null one. A null list still fails the later Length
        // patterns.
        var sources = new[] { value?.ConfiguredInputs, value?.ObservedInputs }
            .OfType<GuidedSource[]>()
            .SelectMany(values => values)
            .ToArray();
        // Requires schema 1, identity fields equal to the definition, a known source mode, and
        // AnyInputObservationAvailable true exactly when the mode is all_supported. It also caps
        // inputs at 100 combined (60 configured plus 41 observed fails) and allows no repeats
        // across both lists.
        return value?.SchemaVersion == 1 &&
            value.ConnectionId == definition.Id && value.TenantId == definition.TenantId &&
            value.AgentId == definition.AgentId && value.CaptureInstanceId == definition.CaptureInstanceId &&
            value.ParentVersion == definition.Version &&
            value.MetadataRevision is null or >= 0 &&
            value.SourceMode is "legacy" or "all_supported" or "configured" &&
            value.AnyInputObservationAvailable == (value.SourceMode == "all_supported") &&
            value.ConfiguredInputs is { Length: <= 100 } &&
            value.ObservedInputs is { Length: <= 100 } &&
            value.ConfiguredInputs.Length + value.ObservedInputs.Length <= 100 &&
            sources.All(ValidSource) &&
            sources.Distinct().Count() == sources.Length;
    }
    /// <summary>
    /// Compares only connection id, enrollment revision and origin from the key; version and token
    /// hash are ignored. Any matching cached entry whose policy allows the source at the current
    /// time is enough.
    /// </summary>
    internal bool AllowsObserved(CaptureSetupBinding binding, GuidedSource source)
    {
        lock (gate) return cache.Any(pair => pair.Key.Item1 == binding.Binding.ConnectionId &&
            pair.Key.Item3 == binding.EnrollmentRevision &&
            ManagedCapturePolicy.SameOrigin(pair.Key.Item4, binding.ConnectionsBaseUrl) &&
            pair.Value.Policy.Allows(source, pair.Value.Definition, clock.GetUtcNow()));
    }

    internal async Task<CaptureSetupPolicy> ReadAsync(string origin, ManagedCaptureState state, DateTimeOffset leaseUntil, CancellationToken ct, bool refresh = false)
    {
        // Hashing the token keeps it out of the key, while a changed token still misses the cache.
        var key = (state.Credentials.Definition.Id, state.Credentials.Definition.Version, state.EnrollmentRevision,
            ManagedCapturePolicy.CanonicalOrigin(origin), ManagedCapturePolicy.Hash(state.Credentials.ConfigurationToken));
        var now = clock.GetUtcNow();
        long generation;
        lock (gate)
        {
            // A cache hit needs both the policy expiry and the lease in the future. The returned
            // copy's expiry is clamped to the earlier one; for example, a policy expiring at 12:10
            // with a lease until 12:05 returns 12:05.
            if (!refresh && cache.TryGetValue(key, out var current) && current.Policy.ExpiresAt > now && leaseUntil > now)
                return current.Policy with { ExpiresAt = current.Policy.ExpiresAt < leaseUntil ? current.Policy.ExpiresAt : leaseUntil };
            // Bumped inside the lock before the request. Entries for the same connection under any
            // other key are also dropped, so AllowsObserved cannot match a stale version,
            // enrollment, origin or token.
            generation = generations.GetValueOrDefault(key.Id) + 1;
            generations[key.Id] = generation;
            foreach (var prior in cache.Keys.Where(prior => prior.Item1 == key.Id && prior != key).ToArray())
                cache.Remove(prior);
        }
        var retryable = false;
        CaptureSetupPolicy policy;
        try
        {
            // Ends the request after 10 seconds or on caller cancellation, whichever comes first.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(10));
            using var client = clients.CreateClient("CaptureRadioTransmission");
            using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(new Uri(origin), "/radio/capture/v1/setup/sources"));
            request.Headers.Add("X-GW-AUTHORIZATION", "Bearer " + state.Credentials.ConfigurationToken);
            // Reading headers only lets the body be streamed through ReadBoundedAsync rather than
            // buffered whole.
            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false);
            var expiry = leaseUntil;
            // A 404 means legacy, kept until the lease ends. A 401 or 403 becomes
            // authorization_expired, expiring now.
            if (response.StatusCode == HttpStatusCode.NotFound) policy = new CaptureSetupPolicy("legacy", null, expiry);
            else if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden) policy = new CaptureSetupPolicy("authorization_expired", null, now);
            else if (!response.IsSuccessStatusCode)
            {
                // Only 409, 429 and 5xx count as retryable, which lets a still-valid prior policy
                // be carried forward below.
                retryable = response.StatusCode is HttpStatusCode.Conflict or HttpStatusCode.TooManyRequests or >= HttpStatusCode.InternalServerError;
                policy = new CaptureSetupPolicy("policy_unavailable", null, now);
            }
            else
            {
                var bytes = await ReadBoundedAsync(response.Content, timeout.Token).ConfigureAwait(false);
                var sources = JsonSerializer.Deserialize<CaptureSetupSources>(bytes, Json);
                policy = Valid(sources, state.Credentials.Definition)
                    ? new CaptureSetupPolicy("available", sources, expiry)
                    : new CaptureSetupPolicy("policy_unavailable", null, now);
            }
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            // Caller cancellation is not caught and propagates. The internal timeout is caught and
            // retryable, alongside HTTP and IO errors, while oversize bodies and JSON errors are
            // not retryable.
            retryable = ex is not InvalidDataException && ex is HttpRequestException or IOException or OperationCanceledException;
            policy = new CaptureSetupPolicy("policy_unavailable", null, now);
        }
        lock (gate)
        {
            // If another read has started since, this result is discarded. It returns that read's
            // stored entry, or policy_unavailable expiring now if none has been stored yet.
            if (generations.GetValueOrDefault(key.Id) != generation)
                return cache.TryGetValue(key, out var replacement) ? replacement.Policy : new CaptureSetupPolicy("policy_unavailable", null, now);
            // On a retryable failure, an unexpired prior entry whose original state was available
            // or legacy is reissued as policy_unavailable. ValidatedState remembers that original
            // state, and expiry is clamped to the lease.
            if (retryable && cache.TryGetValue(key, out var prior) &&
                prior.Policy.ExpiresAt > clock.GetUtcNow() && (prior.Policy.ValidatedState ?? prior.Policy.State) is "available" or "legacy")
            {
                policy = prior.Policy with { State = "policy_unavailable", ValidatedState = prior.Policy.ValidatedState ?? prior.Policy.State,
                    ExpiresAt = prior.Policy.ExpiresAt < leaseUntil ? prior.Policy.ExpiresAt : leaseUntil };
            }
            // Expiry here is judged against the time taken before the request. If 100 or more
            // entries remain, all are cleared before the new one is stored.
            foreach (var pair in cache.Where(pair => pair.Value.Policy.ExpiresAt <= now).Select(pair => pair.Key).ToArray()) cache.Remove(pair);
            if (cache.Count >= 100) cache.Clear();
            cache[key] = (policy, state.Credentials.Definition);
            return policy;
        }
    }

    /// <summary>
    /// The buffer is one byte larger than the limit, so an oversize body is detected without
    /// reading all of it. For example, 524288 bytes pass and 524289 throw.
    /// </summary>
    private static async Task<byte[]> ReadBoundedAsync(HttpContent content, CancellationToken ct)
    {
        if (content.Headers.ContentLength > MaximumResponseBytes)
            throw new InvalidDataException("Setup policy exceeds its size limit.");
        await using var stream = await content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        var buffer = new byte[MaximumResponseBytes + 1];
        var length = 0;
        while (length < buffer.Length)
        {
            var read = await stream.ReadAsync(buffer.AsMemory(length), ct).ConfigureAwait(false);
            if (read == 0)
                break;
            length += read;
        }
        if (length > MaximumResponseBytes)
            throw new InvalidDataException("Setup policy exceeds its size limit.");
        // Copies only the filled part of the buffer.
        return buffer[..length];
    }
}
