/*
 * Checks that SingleThreadedSynchronizationContext.Await runs an async delegate to completion with
 * every continuation on the calling thread, and lets the delegate's exception out unwrapped.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Velbelor.Windows.Updater.Tests
{
    public class SingleThreadedSynchronizationContextTests
    {
        [Fact]
        public void ContinuationsRunOnTheCallingThread()
        {
            int callingThread = Thread.CurrentThread.ManagedThreadId;
            List<int> threads = new List<int>();

            SingleThreadedSynchronizationContext.Await(async () =>
            {
                await Task.Delay(20);
                threads.Add(Thread.CurrentThread.ManagedThreadId);
                // Task.Run moves the sleep to a pool thread; the continuation after it must still
                // come back to the calling thread.
                await Task.Run(() => Thread.Sleep(20));
                threads.Add(Thread.CurrentThread.ManagedThreadId);
            });

            Assert.Equal(new[] { callingThread, callingThread }, threads);
        }

        [Fact]
        public void TheTasksOwnExceptionComesOut()
        {
            // The exception thrown after the first await must surface as itself, not wrapped in an
            // AggregateException.
            Assert.Throws<TimeoutException>(() => SingleThreadedSynchronizationContext.Await(async () =>
            {
                await Task.Yield();
                throw new TimeoutException();
            }));
        }
    }
}
