/*
 * Runs work on a Dispatcher with a wait limit or after a delay, tests strings for content, and
 * checks whether keyboard focus lies in a control's window tree via Win32 calls.
 */
using dramevel.nw.nwbc.util.win32;
using System;
using System.Windows.Forms;
using System.Windows.Threading;

namespace dramevel.nw.nwbc.browser.external
{
    public static class ExtensionMethods
    {
        public static T InvokeWithTimeout<T>(
            this Dispatcher dispatcher, 
            Func<T> action, 
            TimeSpan timeout,
            T defaultResult)
        {
            var operation = dispatcher.InvokeAsync(action, DispatcherPriority.Send);
            // Any status other than Completed, such as still pending after the timeout, yields the
            // default.
            if (operation.Wait(timeout) == DispatcherOperationStatus.Completed)
            {
                return operation.Result;
            }
            else
            {
                // Dequeues the operation if it hasn't started, so it won't run after the caller
                // has moved on.
                operation.Abort();
                return defaultResult;
            }
        }
        public static void BeginInvokeWithDelay(this Dispatcher dispatcher, Action action, int millisToDelay)
        {
            EventHandler onTickAction = (sender, args) =>
            {
                ((DispatcherTimer)sender).Stop();
                action();
            };
            new DispatcherTimer(TimeSpan.FromMilliseconds(millisToDelay),
                                DispatcherPriority.Normal, onTickAction, dispatcher).Start();
        }

        public static bool IsSet(this string s)
        {
            // Whitespace-only strings count as set.
            return s != null && s.Length > 0;
        }
        public static bool HasFocus(this Control control)
        {
            var focusWindow = Native.GetFocus();
            // Also true when focus is on a nested child window.
            return focusWindow == control.Handle || Native.IsChild(control.Handle, focusWindow);
        }
    }
}
