/*
 * Holds the audio details and file name for one radio upload, with a retry count.
 */
namespace ObmeNo.Connectors.SIPY.Models;

public class RadioUploadMetadata
{
    public required ObmeNo.Models.AppConnect.AudioRecording.CFSAudioInfo CfsAudioInfo { get; set; }
    public required string Filename { get; set; }
    public int RetryCount { get; set; }
}
