/*
 * Runs posted delegates one at a time, in order, on a single background thread named "cst-sdk"
 * that drains a BlockingCollection. InvokeAsync wraps a call so that its return value or thrown
 * exception completes the returned Task. Stop marks the queue complete, so Run's loop ends once
 * the queued jobs are done.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace SolleVia.DataAgent.Workers.CST.Core {
    // Owns the only thread that may touch the TriTech SDK. Callers post work
    // and await the result.
    internal sealed class SdkThread {
        private readonly Thread _thread;
        private readonly BlockingCollection<Action> _work = new BlockingCollection<Action>();

        public SdkThread() {
            _thread = new Thread(Run) { IsBackground = true, Name = "cst-sdk" };
            _thread.Start();
        }

        public Task<T> InvokeAsync<T>(Func<T> call) {
            // Continuations run asynchronously so that awaiting code does not resume inline on the
            // SDK thread and hold up the jobs queued behind it.
            TaskCompletionSource<T> completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            _work.Add(() => {
                try {
                    completion.SetResult(call());
                } catch (Exception ex) {
                    completion.SetException(ex);
                }
            });
            return completion.Task;
        }

        public bool Stop(TimeSpan timeout) {
            _work.CompleteAdding();
            // A job that calls Stop would otherwise join its own thread and wait forever, so it
            // gets true at once. From any other thread, false means the queued jobs did not finish
            // within the timeout.
            return Thread.CurrentThread == _thread || _thread.Join(timeout);
        }

        private void Run() {
            foreach (Action job in _work.GetConsumingEnumerable()) {
                job();
            }
        }
    }
}
