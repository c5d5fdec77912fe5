/*
 * Outcome of one upload attempt; the factories fix the valid flag combinations: uploaded, skipped
 * as already uploaded (still a success), or failed with a message.
 */
namespace ObmeNo.Connectors.CAD.FlightVector;

public sealed record FlightVectorUploadResult(bool Success, bool AlreadyUploaded, string? Error)
{
    public static FlightVectorUploadResult Uploaded() => new(true, false, null);

    public static FlightVectorUploadResult SkippedAlreadyUploaded() => new(true, true, null);

    public static FlightVectorUploadResult Failed(string error) => new(false, false, error);
}
