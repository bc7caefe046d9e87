/*
 * Drives the activity engine end to end. CountingDispatcher throws once, in cycle 1, and records
 * that cycle through HandleActivityException. The test starts the engine, waits for that failure
 * and for later runs, then stops the engine and checks that no run follows.
 */
using System;
using System.Linq;
using System.Threading;
using VALRELIO.Services.AccessGate.Common.ActivityEngine;
using Xunit;

namespace VALRELIO.Services.AccessGate.Common.Tests
{
    /// <summary>
    /// Listed in ServiceEngine.Test.Config: fails once, in its second cycle.
    /// </summary>
    public class CountingDispatcher : AbstractActivityDispatcher
    {
        public readonly ManualResetEventSlim Failed = new ManualResetEventSlim();
        public int FailedCycle = -1;

        public CountingDispatcher(ActivitySubscriberConfig subscriberConfig) : base(subscriberConfig)
        {
        }

        protected override void HandleActivity(string dispatcherName, int cycleIndex)
        {
            // FailedCycle is -1 until the exception handler records a cycle, so this throws at
            // most once, even if index 1 comes round again.
            if (cycleIndex == 1 && FailedCycle < 0)
                throw new InvalidOperationException("cycle " + cycleIndex);
        }

        protected override void HandleActivityException(string dispatcherName, int cycleIndex, Exception ex)
        {
            // The cycle is stored before Failed is signalled, so the test reads the right value as
            // soon as Wait returns.
            FailedCycle = cycleIndex;
            Failed.Set();
        }
    }

    public class ActivityEngineTests
    {
        [Fact]
        public void EnabledDispatchersCycleAndStop()
        {
            var dispatcher = Assert.IsType<CountingDispatcher>(ServiceEngineManager.Instance.ActivityDispatchers.Single());
            Assert.Equal("Counting", dispatcher.Name);

            ActivityDispatcherManager.Instance.StartUp();
            try
            {
                Assert.True(dispatcher.Failed.Wait(5000));
                Assert.Equal(1, dispatcher.FailedCycle);
                // A RunCount of at least 3 shows the engine kept cycling after the failing cycle
                // instead of giving the dispatcher up.
                Assert.True(TestEnvironment.WaitFor(() => dispatcher.RunCount >= 3, 5000));
            }
            finally
            {
                ActivityDispatcherManager.Instance.Stop();
            }
            // The pause lets a cycle that was already running when Stop returned finish before the
            // count is taken. A count that still grows over the next 500 ms would mean cycles
            // carry on after Stop.
            Thread.Sleep(300);
            var count = dispatcher.RunCount;
            Thread.Sleep(500);
            Assert.Equal(count, dispatcher.RunCount);
        }
    }
}
