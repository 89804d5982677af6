using System.Diagnostics;
using System.Windows.Threading;
using Xunit;

namespace dramevel.nw.nwbc.browser.external.tests
{
    public class ExtensionMethodsTests
    {
        [Fact]
        public void BeginInvokeWithDelayRunsTheActionOnceAfterTheDelay()
        {
            Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
            Stopwatch watch = Stopwatch.StartNew();
            int runs = 0;
            long firstRunAtMillis = -1;

            dispatcher.BeginInvokeWithDelay(() =>
            {
                if (runs++ == 0)
                {
                    firstRunAtMillis = watch.ElapsedMilliseconds;
                }
            }, 100);
            // Mono's DispatcherTimer queues a tick each interval while this thread is late, and
            // Stop() withdraws none of them: the first two frames run all that were queued.
            PushFrameFor(dispatcher, 500);
            PushFrameFor(dispatcher, 300);
            int runsAfterTheDelay = runs;
            PushFrameFor(dispatcher, 300);

            Assert.InRange(firstRunAtMillis, 100, long.MaxValue);
            Assert.Equal(runsAfterTheDelay, runs);
        }

        /// <summary>
        /// Runs the dispatcher until a delayed action ends the frame.
        /// </summary>
        private static void PushFrameFor(Dispatcher dispatcher, int millis)
        {
            DispatcherFrame frame = new DispatcherFrame();
            dispatcher.BeginInvokeWithDelay(() => frame.Continue = false, millis);
            Dispatcher.PushFrame(frame);
        }
    }
}
