/*
 * Runs an async delegate to completion on the calling thread by installing a context whose Post
 * only queues callbacks, then draining that queue on this thread until the task finishes. Awaits
 * inside the delegate that capture the current context therefore resume here rather than on the
 * thread pool. The previous context is restored and the queue disposed even when the delegate
 * throws.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace Velbelor.Windows.Updater
{
    internal sealed class SingleThreadedSynchronizationContext : SynchronizationContext, IDisposable
    {
        private readonly BlockingCollection<(SendOrPostCallback, object)> _queue = new BlockingCollection<(SendOrPostCallback, object)>();

        public static void Await(Func<Task> taskInvoker)
        {
            var oldContext = SynchronizationContext.Current;
            var context = new SingleThreadedSynchronizationContext();

            try
            {
                SynchronizationContext.SetSynchronizationContext(context);

                var task = taskInvoker();

                // Runs when the task ends in any state, so TryTake returns false once the
                // remaining items are drained, which ends the pump loop below.
                task.ContinueWith(_ => context._queue.CompleteAdding());

                while (context._queue.TryTake(out var item, Timeout.Infinite))
                {
                    item.Item1(item.Item2);
                }

                // The task is already complete here; this rethrows its original exception instead
                // of wrapping it in an AggregateException.
                task.GetAwaiter().GetResult();
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(oldContext);
                context.Dispose();
            }
        }

        public override void Post(SendOrPostCallback callback, object state) => _queue.Add((callback, state));

        public void Dispose() => _queue?.Dispose();
    }
}
