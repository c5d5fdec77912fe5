using System.Net.Http.Headers;
using System.Text.Json;
using Google.Protobuf;
using ObmeNo.Configuration;
using SolleVia.Capture.Delivery.Grpc;

namespace ObmeNo.Capture;

/// <summary>
/// Delivers radio recordings to Connections as one transmission each: a multipart POST to
/// {origin}/radio/capture/v1/transmissions with the recording's metadata (JSON) and its spooled
/// audio, authorized with the binding's delivery token. Other media go to the inner sink.
/// </summary>
public sealed class RadioTransmissionCloudSink(
    IHttpClientFactory clients,
    CaptureIngestionOptions options,
    ManagedCaptureDeliveryCredential credential,
    ICaptureCloudSink inner,
    ILogger logger,
    CaptureHealthEvidence? evidence = null) : ICaptureCloudSink
{
    public const string ClientName = "CaptureRadioTransmission";
    private static readonly JsonFormatter Formatter = new(JsonFormatter.Settings.Default.WithFormatDefaultValues(true));
    private readonly ILogger _logger = logger.ForContext<RadioTransmissionCloudSink>();

    /// <summary>
    /// Accepts an absolute HTTPS base URL, or HTTP on a loopback host when allowed, without
    /// credentials, query or fragment; the result is the transmission route of that origin.
    /// </summary>
    public static bool TryCreateTransmissionUri(string? connectionsBaseUrl, bool allowInsecureLoopback, out Uri? uri, int version = 1)
    {
        uri = null;
        if (!Uri.TryCreate(connectionsBaseUrl, UriKind.Absolute, out var parsed)
            || parsed.UserInfo.Length != 0 || parsed.Query.Length != 0 || parsed.Fragment.Length != 0
            || !(parsed.Scheme == Uri.UriSchemeHttps || parsed.Scheme == Uri.UriSchemeHttp && allowInsecureLoopback && parsed.IsLoopback))
            return false;
        uri = new Uri(new Uri(parsed.GetLeftPart(UriPartial.Authority) + "/"), $"radio/capture/v{version}/transmissions");
        return true;
    }

    public bool RequiresRecordingData(RecordingMetadataProto metadata) => IsRadio(metadata) || inner.RequiresRecordingData(metadata);

    /// <summary>Ready when the binding's delivery token resolves and the transmission route is valid.</summary>
    internal Task<bool> CheckReadinessAsync(Guid? connectionId, IReadOnlyList<LiveDeliveryState> states, CancellationToken ct)
        => Task.FromResult(!string.IsNullOrWhiteSpace(credential.Resolve(connectionId))
            && TryCreateTransmissionUri(options.ConnectionsBaseUrl, options.AllowInsecureConnectionsLoopback, out _)
            && states.All(state => state.ManagedConnectionId is null || state.ManagedConnectionId == connectionId));

    public async Task<CaptureDeliveryResult> DeliverAsync(CaptureRecordingEnvelope recording, CancellationToken cancellationToken)
    {
        if (!IsRadio(recording.Metadata)) return await inner.DeliverAsync(recording, cancellationToken).ConfigureAwait(false);
        if (recording.Undecryptable)
            return CaptureDeliveryResult.Failed("undecryptable") with { LocalFailureReason = CaptureLocalFailureReason.Undecryptable };
        var token = credential.Resolve(recording.ManagedConnectionId);
        if (string.IsNullOrWhiteSpace(token))
            return CaptureDeliveryResult.Retryable("key_unavailable") with { LocalFailureReason = CaptureLocalFailureReason.KeyUnavailable };
        var baseUrl = recording.FrozenConnectionsBaseUrl ?? options.ConnectionsBaseUrl;
        if (!TryCreateTransmissionUri(baseUrl, options.AllowInsecureConnectionsLoopback, out var uri))
            return CaptureDeliveryResult.Retryable("connections_address_invalid");
        // The attempt is reserved durably before any byte leaves, so a crash cannot exceed the budget.
        if (recording.TryReserveHttpAttemptAsync is { } reserve && !await reserve(cancellationToken).ConfigureAwait(false))
            return CaptureDeliveryResult.Retryable("attempt_unavailable");

        var profile = EncodedRadioTransport.ResolveQualifiedProfile(recording);
        var sequence = evidence?.HttpAttemptStarted() ?? 0;
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeout.CancelAfter(TimeSpan.FromSeconds(Math.Max(1, options.ConnectionsTimeoutSeconds)));
            await using var audio = new FileStream(recording.SpoolFilePath, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, FileOptions.Asynchronous);
            using var content = new MultipartFormDataContent();
            var metadata = new StringContent(JsonSerializer.Serialize(new
            {
                captureInstanceId = recording.CaptureInstanceId,
                recordingId = recording.RecordingId,
                managedConnectionId = recording.ManagedConnectionId,
                transcriptionProfileId = recording.TranscriptionProfileId,
                encodedRepresentation = profile?.RepresentationId,
                metadata = JsonDocument.Parse(Formatter.Format(recording.Metadata)).RootElement,
            }));
            metadata.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            content.Add(metadata, "metadata");
            var body = new StreamContent(audio);
            body.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            content.Add(body, "audio", recording.Metadata.Audio?.FileName is { Length: > 0 } name ? name : recording.RecordingId);
            using var request = new HttpRequestMessage(HttpMethod.Post, uri) { Content = content };
            request.Headers.TryAddWithoutValidation("X-GW-AUTHORIZATION", "Bearer " + token);
            using var client = clients.CreateClient(ClientName);
            client.Timeout = Timeout.InfiniteTimeSpan;
            using var response = await client.SendAsync(request, timeout.Token).ConfigureAwait(false);
            var result = EncodedRadioTransport.ClassifyResponse(response.StatusCode) with { HealthAttemptSequence = sequence };
            if (response.Headers.RetryAfter?.Delta is { } delay)
                result = result with { RetryAfterUtc = DateTimeOffset.UtcNow + delay };
            if (result.Outcome != CaptureDeliveryOutcome.Accepted)
                _logger.Warning("Radio recording {RecordingId}: Connections answered {Status}", recording.RecordingId, (int)response.StatusCode);
            return result;
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested && ex is HttpRequestException or OperationCanceledException or IOException)
        {
            _logger.Warning(ex, "Radio recording {RecordingId}: transmission failed; it will be retried", recording.RecordingId);
            return CaptureDeliveryResult.Retryable(ex.GetType().Name, true) with { HealthAttemptSequence = sequence };
        }
    }

    private static bool IsRadio(RecordingMetadataProto metadata)
        => string.Equals(metadata.MediaType, "Radio", StringComparison.OrdinalIgnoreCase);
}
