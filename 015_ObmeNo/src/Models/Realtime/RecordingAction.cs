/*
 * Lists three recording actions, whose implicit values are zero, one and two.
 */
namespace ObmeNo.Models.Realtime;

public enum RecordingAction
{
    RecordImmediately,
    BufferForLater,
    FlushBufferThenRecord,
}
