using System.Buffers.Binary;
using System.IO.Pipes;
using System.Text.Json;
using SolleVia.Capture.Pairing;

namespace ObmeNo.Capture;

public sealed record LocalPairingRequest(int Version, string Operation, Guid InstanceId, PairingDocument? Document, Guid? OperationId);

/// <summary>What the local Capture service answers: its installation and, after "pair", its pairing document.</summary>
public sealed record LocalPairingResponse(Guid InstanceId, PairingDocument? Document, string? Error = null, string? Message = null);

/// <summary>
/// Talks to the Capture service installed on this computer over its local pairing pipe: one
/// request and one reply per connection, each a 4-byte little-endian length and UTF-8 JSON.
/// Operations: capabilities (discover), pair, complete.
/// </summary>
public static class LocalPairingPipe
{
    public const string PipeName = "sollevia-capture-pairing";
    private const int MaximumMessageBytes = 64 * 1024;

    public static async Task<LocalPairingResponse> Send(LocalPairingRequest request, CancellationToken ct)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(15));
        try
        {
            await using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            await pipe.ConnectAsync(timeout.Token).ConfigureAwait(false);
            var body = JsonSerializer.SerializeToUtf8Bytes(request, PairingProtocol.Json);
            var header = new byte[4];
            BinaryPrimitives.WriteInt32LittleEndian(header, body.Length);
            await pipe.WriteAsync(header, timeout.Token).ConfigureAwait(false);
            await pipe.WriteAsync(body, timeout.Token).ConfigureAwait(false);
            await pipe.FlushAsync(timeout.Token).ConfigureAwait(false);
            await pipe.ReadExactlyAsync(header, timeout.Token).ConfigureAwait(false);
            var length = BinaryPrimitives.ReadInt32LittleEndian(header);
            if (length is <= 0 or > MaximumMessageBytes)
                throw new PairingException("local_capture_invalid", "The local Capture service sent an invalid reply.");
            var reply = new byte[length];
            await pipe.ReadExactlyAsync(reply, timeout.Token).ConfigureAwait(false);
            var response = JsonSerializer.Deserialize<LocalPairingResponse>(reply, PairingProtocol.Json)
                ?? throw new PairingException("local_capture_invalid", "The local Capture service sent an invalid reply.");
            if (response.Error is not null)
                throw new PairingException(response.Error, response.Message ?? "The local Capture service refused the request.");
            return response;
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or UnauthorizedAccessException or JsonException
            || ex is OperationCanceledException && !ct.IsCancellationRequested)
        {
            throw new PairingException("local_capture_unavailable", "Capture is not installed or not running on this computer.");
        }
    }
}
