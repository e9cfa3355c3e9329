using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace Foundation.Common.Threading
{
    public static class TaskServices
    {
        private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(100);

        /// <summary>
        /// Checks the condition until it holds or the timeout has passed.
        /// </summary>
        /// <returns><c>true</c> as soon as the condition holds; <c>false</c> when the time runs out first.</returns>
        public static async Task<bool> WaitUntil(Func<bool> condition, TimeSpan timeout)
        {
            Stopwatch stopwatch = Stopwatch.StartNew();
            while (!condition())
            {
                if (stopwatch.Elapsed >= timeout)
                {
                    return false;
                }

                await Task.Delay(PollInterval).ConfigureAwait(false);
            }

            return true;
        }
    }
}
