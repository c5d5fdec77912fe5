/*
 * Marks the process running or cleanly stopped, and reports the previous shutdown.
 */
namespace ObmeNo.Core;
public interface IShutdownStateStore
{
    ShutdownCheck GetPreviousShutdownState();
    void MarkRunning();
    void MarkCleanShutdown();
}
