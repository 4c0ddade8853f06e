// Stands in for the phone's UI thread: one thread that runs the posted work in order, and counts
// what is queued, running or awaited by an async void method, so that the shell can wait for it.
using System.Collections.Concurrent;
using System.Threading;

namespace System.Windows.Threading
{
    public sealed class DispatcherSynchronizationContext : SynchronizationContext
    {
        readonly BlockingCollection<(SendOrPostCallback Callback, object State)> queue = new BlockingCollection<(SendOrPostCallback, object)>();
        readonly object gate = new object();
        int pending;

        public DispatcherSynchronizationContext()
        {
            var thread = new Thread(Run) { IsBackground = true, Name = "UI" };
            thread.Start();
        }

        /// <summary>Gets an exception that the work on the UI thread has thrown.</summary>
        internal Action<Exception> Failed { get; set; }

        void Run()
        {
            SetSynchronizationContext(this);
            foreach (var work in queue.GetConsumingEnumerable())
            {
                try
                {
                    work.Callback(work.State);
                }
                catch (Exception e)
                {
                    Failed?.Invoke(e);
                }
                finally
                {
                    OperationCompleted();
                }
            }
        }

        public override void Post(SendOrPostCallback d, object state)
        {
            OperationStarted();
            queue.Add((d, state));
        }

        public override void Send(SendOrPostCallback d, object state)
        {
            using (var done = new ManualResetEventSlim())
            {
                Post(s => { try { d(s); } finally { done.Set(); } }, state);
                done.Wait();
            }
        }

        public override void OperationStarted()
        {
            lock (gate) pending++;
        }

        public override void OperationCompleted()
        {
            lock (gate)
            {
                if (--pending == 0)
                    Monitor.PulseAll(gate);
            }
        }

        /// <summary>Waits until nothing is queued or running and no async void method is pending.</summary>
        internal void WaitIdle()
        {
            lock (gate)
            {
                while (pending > 0)
                    Monitor.Wait(gate);
            }
        }
    }
}
