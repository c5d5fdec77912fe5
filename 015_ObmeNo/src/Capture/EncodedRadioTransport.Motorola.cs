using SolleVia.Persist.Recording;

namespace ObmeNo.Capture;

internal static partial class EncodedRadioTransport
{
    /// <summary>
    /// A Motorola recording qualifies for encoded delivery when it is clear radio audio in the
    /// Motorola PDU codec, its provenance names one of the three Motorola representations without
    /// contradiction, and its spool holds exactly the announced number of non-empty frames.
    /// </summary>
    private static EncodedRadioProfile? ResolveMotorolaProfile(CaptureRecordingEnvelope recording)
    {
        var metadata = recording.Metadata;
        if (recording.Undecryptable || !IsRadio(metadata) || metadata.Audio?.IsRawAudio != false
            || metadata.Audio.Codec != MotorolaCodec
            || (BooleanExtension(metadata.Extensions, "encrypted") ?? false)
            || metadata.Extensions.ContainsKey("encrypted") && BooleanExtension(metadata.Extensions, "encrypted") is null)
        {
            return null;
        }
        var profile = new[] { MotorolaSingle, MotorolaTriple, MotorolaPhase2 }
            .SingleOrDefault(candidate => metadata.Extensions.ContainsKey("representationId")
                && ProvenanceMatches(metadata.Extensions, "representationId", candidate.RepresentationId));
        if (profile is null || !ProvenanceMatches(metadata.Extensions, "sourceCodec", profile.SourceCodec)
            || !ProvenanceMatches(metadata.Extensions, "sourceRadioMode", profile.SourceRadioMode)
            || !ProvenanceMatches(metadata.Extensions, "deliveredCodec", profile.DeliveredCodec))
        {
            return null;
        }
        try
        {
            using var spool = new FileStream(recording.SpoolFilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            var header = RecordingFrameFormat.ValidateHeader(spool);
            if (header.Codec != profile.DeliveredCodec || header.FrameDurationMs != metadata.Audio.FrameDurationMs)
            {
                return null;
            }
            var observed = 0;
            foreach (var frame in RecordingFrameFormat.ReadFrames(spool))
            {
                if (++observed > MaximumFrames || frame.Sequence is < 0 or > 65535 || frame.Payload.IsEmpty)
                {
                    return null;
                }
            }
            return observed > 0 && observed == metadata.Audio.FrameCount ? profile : null;
        }
        catch (Exception exception) when (exception is InvalidDataException or ArgumentException or OverflowException)
        {
            return null;
        }
    }
}
