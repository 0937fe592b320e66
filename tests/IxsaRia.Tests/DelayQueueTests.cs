/*
 * Checks two timing helpers: a CustomTimer started again right after Cancel, and a DelayQueue that
 * handles its first item at once and each later one a delay after the one before.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using MivaZo.Helpers;
using Xunit;

namespace IxsaRia.Tests
{
    public class DelayQueueTests
    {
        private class Item : EventArgs { public int N; }

        [Fact]
        public void ATimerStartedAgainRightAfterACancelStillRunsItsCallback()
        {
            int runs = 0;
            // Counted with Interlocked because the callback runs off the test thread.
            var timer = new IxsaTec.Helpers.CustomTimer(200, () => Interlocked.Increment(ref runs));
            timer.Start();
            timer.Cancel();
            timer.Start();
            Assert.True(SpinWait.SpinUntil(() => runs == 1, 3000));
        }

        [Fact]
        public void FirstItemRunsAtOnceAndTheRestInOrderEachADelayLater()
        {
            var queue = new DelayQueue<Item>(100);
            var done = new List<(int N, long Ms)>();
            var watch = Stopwatch.StartNew();
            queue.ProcessItem += (s, e) => { lock (done) done.Add((((Item)e).N, watch.ElapsedMilliseconds)); };

            for (int n = 1; n <= 3; n++)
            {
                queue.Enqueue(new Item { N = n });
            }
            // Only one item is handled when the three Enqueue calls return, so the first ran
            // during Enqueue while the other two waited.
            Assert.Single(done);
            Assert.True(SpinWait.SpinUntil(() => { lock (done) return done.Count == 3; }, 3000));

            Assert.Equal(new[] { 1, 2, 3 }, done.ConvertAll(d => d.N));
            // A timer tick can come late under load, never early: item n waits n - 1 delays at least.
            Assert.True(done[1].Ms - done[0].Ms >= 90 && done[2].Ms - done[0].Ms >= 190, string.Join(",", done));
        }
    }
}
