using System.Buffers.Binary;
using System.IO.Pipes;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CaptureService;

/// <summary>The local pairing pipe: one request and one reply per connection.</summary>
public static class LocalPairingPipe
{
    public static async Task ServeAsync(Guid instance, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await using var pipe = new NamedPipeServerStream("sollevia-capture-pairing", PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                await pipe.WaitForConnectionAsync(ct);
                var header = new byte[4];
                await pipe.ReadExactlyAsync(header, ct);
                var body = new byte[Math.Clamp(BinaryPrimitives.ReadInt32LittleEndian(header), 0, 64 * 1024)];
                await pipe.ReadExactlyAsync(body, ct);
                var operation = JsonNode.Parse(body)?["operation"]?.ToString();
                Console.WriteLine($"pairing pipe: {operation}");
                var reply = JsonSerializer.SerializeToUtf8Bytes(operation == "capabilities"
                    ? new { instanceId = instance, document = (object?)null, error = (string?)null, message = (string?)null }
                    : new { instanceId = instance, document = (object?)null, error = (string?)"pairing_unsupported", message = (string?)"The stand-in Capture service pairs nothing." });
                BinaryPrimitives.WriteInt32LittleEndian(header, reply.Length);
                await pipe.WriteAsync(header, ct);
                await pipe.WriteAsync(reply, ct);
                await pipe.FlushAsync(ct);
            }
            catch (OperationCanceledException) { }
            catch (Exception e) when (e is IOException or JsonException) { Console.WriteLine($"pairing pipe: {e.Message}"); }
        }
    }
}
