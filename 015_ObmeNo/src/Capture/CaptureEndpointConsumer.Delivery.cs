using System.IO;
using Grpc.Core;
using SolleVia.Capture.Delivery.Grpc;

namespace ObmeNo.Capture
{
    public sealed partial class CaptureEndpointConsumer
    {
        /// <summary>
        /// Delivers one admitted recording: radio recordings first pass the live-delivery checks,
        /// then the recording is streamed into a spool file (header, data, one trailer whose CRC-32C
        /// and length must match), handed to the sink, and its outcome resolved and acknowledged.
        /// A retryable outcome leaves the recording pending; the spool file never outlives the call.
        /// </summary>
        private async Task FetchAndDeliverAsync(CaptureDelivery.CaptureDeliveryClient client, RecordingMetadataProto meta, CancellationToken ct)
        {
            var recordingId = meta.RecordingId;
            var radio = IsRadio(meta);
            DateTimeOffset deadline = DateTimeOffset.MaxValue;
            if (radio)
            {
                await _liveDeliveryState.RememberMetadataAsync(meta, ct, _options.LiveDeliveryDeadlineSeconds).ConfigureAwait(false);
                var decision = await PrepareLiveDeliveryAsync(recordingId, meta, ct).ConfigureAwait(false);
                if (decision.Kind == LiveDeliveryAttemptDecisionKind.ResolveTerminal)
                {
                    await ResolveLiveDeliveryAsync(client, recordingId, decision.Disposition!, decision.Reason, ct).ConfigureAwait(false);
                    return;
                }
                if (decision.Kind == LiveDeliveryAttemptDecisionKind.Wait) return;
                deadline = decision.Deadline ?? deadline;
            }

            Directory.CreateDirectory(_options.SpoolDirectory);
            var spoolPath = Path.Combine(_options.SpoolDirectory, $"{Guid.NewGuid():N}.spool");
            try
            {
                RecordingMetadataProto metadata;
                bool undecryptable;
                long length;
                try
                {
                    (metadata, undecryptable, length) = await FetchToSpoolAsync(client, meta, spoolPath, ct).ConfigureAwait(false);
                }
                catch (RpcException ex) when (ex.StatusCode == StatusCode.NotFound)
                {
                    _logger.Information("Recording {RecordingId} is no longer pending at Capture", recordingId);
                    return;
                }
                catch (Exception ex) when (!ct.IsCancellationRequested && ex is RpcException or IOException or InvalidDataException)
                {
                    _health?.Failed();
                    _logger.Warning(ex, "Recording {RecordingId}: fetch from Capture failed; it remains pending", recordingId);
                    if (radio) await RegisterRetryAsync(recordingId, true, ct).ConfigureAwait(false);
                    return;
                }
                _health?.Fetched();

                string? profileId = null;
                if (radio)
                {
                    var check = await CheckHttpAttemptAsync(recordingId, deadline, ct).ConfigureAwait(false);
                    if (check.Kind == LiveDeliveryAttemptDecisionKind.ResolveTerminal)
                    {
                        await ResolveLiveDeliveryAsync(client, recordingId, check.Disposition!, check.Reason, ct).ConfigureAwait(false);
                        return;
                    }
                    if (check.Kind == LiveDeliveryAttemptDecisionKind.Wait) return;
                    var requested = _endpoint.TranscriptionRouting?.Resolve(_captureInstanceId,
                        metadata.Source?.Vendor, metadata.Source?.SourceId, metadata.Source?.ChannelId) ?? string.Empty;
                    var (selected, selectedProfile) = await SelectLiveRoutingAsync(recordingId, requested, ct).ConfigureAwait(false);
                    if (!selected)
                    {
                        await ResolveLiveDeliveryAsync(client, recordingId, "Rejected",
                            "delivery checkpoint is owned by another connector or connection", ct).ConfigureAwait(false);
                        return;
                    }
                    profileId = selectedProfile;
                }

                var envelope = new CaptureRecordingEnvelope(_captureInstanceId, recordingId, metadata, spoolPath, length,
                    undecryptable, _endpoint.ManagedConnectionId,
                    radio ? reserveCt => TryReserveHttpAttemptAsync(recordingId, deadline, reserveCt) : null,
                    profileId);
                CaptureDeliveryResult result;
                using (radio ? _radioDelivery?.TrackDelivery() : null)
                    result = await _sink.DeliverAsync(envelope, ct).ConfigureAwait(false);
                _health?.Delivery(result);
                _guide?.Observe(_endpoint.ManagedConnectionId, metadata, result);
                _logger.Information("Recording {RecordingId}: delivery {Outcome} ({Reason})", recordingId, result.Outcome, result.Reason);
                if (result.Outcome == CaptureDeliveryOutcome.Ignored) return;

                if (radio)
                {
                    var disposition = ToLiveTerminalDisposition(result.Outcome);
                    if (disposition is null)
                    {
                        await RegisterRetryAsync(recordingId, true, ct, result.RetryAfterUtc).ConfigureAwait(false);
                        return;
                    }
                    await SetTerminalAsync(recordingId, disposition, result.Reason, ct).ConfigureAwait(false);
                    await ResolveLiveDeliveryAsync(client, recordingId, disposition, result.Reason, ct).ConfigureAwait(false);
                }
                else if (result.Outcome == CaptureDeliveryOutcome.Retryable) return;

                var ack = await client.AckRecordingAsync(new AckRecordingRequest
                {
                    RecordingId = recordingId,
                    Uploaded = result.Outcome == CaptureDeliveryOutcome.Accepted,
                }, deadline: DateTime.UtcNow.AddSeconds(_options.LiveDeliveryResolveTimeoutSeconds), cancellationToken: ct).ConfigureAwait(false);
                _processed.TryAdd(WorkKey(meta), _timeProvider.GetUtcNow());
                _logger.Information("Recording {RecordingId}: acknowledged to Capture ({SyncStatus})", recordingId, ack.SyncStatus);
            }
            finally
            {
                if (File.Exists(spoolPath)) TryDeleteSpoolFile(spoolPath);
            }
        }

        /// <summary>
        /// Streams FetchRecording into the spool file. The header must come first, data only before
        /// the trailer, and exactly one trailer whose length and CRC-32C match the bytes written.
        /// </summary>
        private async Task<(RecordingMetadataProto Metadata, bool Undecryptable, long Length)> FetchToSpoolAsync(
            CaptureDelivery.CaptureDeliveryClient client, RecordingMetadataProto meta, string spoolPath, CancellationToken ct)
        {
            using var call = client.FetchRecording(new FetchRecordingRequest
            {
                RecordingId = meta.RecordingId,
                ConsumerId = LiveDeliveryConsumerId,
                ExpectedGeneration = meta.RedriveGeneration,
            }, cancellationToken: ct);
            await using var file = new FileStream(spoolPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, FileOptions.Asynchronous);
            CaptureStreamState? state = null;
            var metadata = meta;
            var undecryptable = false;
            var trailer = false;
            long length = 0;
            var crc = new Crc32C();
            while (await call.ResponseStream.MoveNext(ct).ConfigureAwait(false))
            {
                var chunk = call.ResponseStream.Current;
                switch (chunk.KindCase)
                {
                    case RecordingChunk.KindOneofCase.Header when state is null:
                        undecryptable = chunk.Header.Undecryptable;
                        state = new CaptureStreamState(undecryptable);
                        if (chunk.Header.Metadata is { } header)
                        {
                            if (header.RecordingId != meta.RecordingId)
                                throw new InvalidDataException("Capture sent a different recording.");
                            metadata = header;
                        }
                        break;
                    case RecordingChunk.KindOneofCase.Data when state?.Accept(RecordingChunk.KindOneofCase.Data, false) == true:
                        length += chunk.Data.Length;
                        if (length > _options.MaxRecordingBytes)
                            throw new InvalidDataException("Recording exceeds MaxRecordingBytes.");
                        crc.Append(chunk.Data.Span);
                        await file.WriteAsync(chunk.Data.Memory, ct).ConfigureAwait(false);
                        break;
                    case RecordingChunk.KindOneofCase.Trailer when state?.Accept(RecordingChunk.KindOneofCase.Trailer, chunk.Trailer.Undecryptable) == true:
                        if (chunk.Trailer.DeliveredLen != length || chunk.Trailer.DeliveredCrc32C != crc.Value)
                            throw new InvalidDataException("Recording length or checksum does not match its trailer.");
                        trailer = true;
                        break;
                    default:
                        throw new InvalidDataException("Capture recording stream is out of order.");
                }
            }
            if (!trailer) throw new InvalidDataException("Capture recording stream ended without a trailer.");
            await file.FlushAsync(ct).ConfigureAwait(false);
            return (metadata, undecryptable, length);
        }
    }
}
