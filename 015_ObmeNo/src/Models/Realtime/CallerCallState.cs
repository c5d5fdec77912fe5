/*
 * Enumerates caller call states, pinning explicit integer values zero through three.
 */
namespace ObmeNo.Models.Realtime;

public enum CallerCallState
{
    PreAnswer = 0,
    Answered = 1,
    Rejected = 2,
    Timeout = 3
}
