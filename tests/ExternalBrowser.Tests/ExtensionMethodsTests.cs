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
            DispatcherFrame frame = new DispatcherFrame();
            Stopwatch watch = Stopwatch.StartNew();
            int runs = 0;
            long runAtMillis = -1;

            dispatcher.BeginInvokeWithDelay(() => { runs++; runAtMillis = watch.ElapsedMilliseconds; }, 100);
            dispatcher.BeginInvokeWithDelay(() => frame.Continue = false, 500);
            Dispatcher.PushFrame(frame);

            Assert.Equal(1, runs);
            Assert.InRange(runAtMillis, 100, 500);
        }
    }
}
