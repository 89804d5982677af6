using dramevel.nw.nwbc.model.engine.api.browser;
using dramevel.nw.nwbc.util.win32;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms.Integration;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

namespace dramevel.nw.nwbc.browser.external
{
    /// <summary>
    /// The helper program that ExternalWebBrowserCtrl starts. It creates the hosted browser control
    /// in a child window, publishes a RemoteBrowser for it in the Running Object Table and writes the
    /// moniker name back on the caller's pipe, then runs the browser's dispatcher.
    /// Arguments: pipe client handle, caller process id, hosted control class name, user agent, UI
    /// timeout in seconds.
    /// </summary>
    public static class NwbcBrowserHost
    {
        private const int WS_CHILD = 0x40000000;
        private const int WS_VISIBLE = 0x10000000;
        private const int WS_CLIPCHILDREN = 0x02000000;

        /// <summary>
        /// Parent of a message-only window: the child window waits there until the client
        /// re-parents it.
        /// </summary>
        private static readonly IntPtr HWND_MESSAGE = new IntPtr(-3);

        private const int WM_KEYDOWN = 0x0100;
        private const int WM_SYSKEYDOWN = 0x0104;
        private const int WM_SYSKEYUP = 0x0105;

        /// <summary>
        /// How often the UI thread looks for a focus request and a change of focus.
        /// </summary>
        private static readonly TimeSpan FOCUS_POLL_INTERVAL = TimeSpan.FromMilliseconds(33);

        /// <summary>
        /// Pause of the UI watch between two probes.
        /// </summary>
        private const int UI_WATCH_PAUSE_MILLIS = 1000;

        [STAThread]
        public static void Main(string[] args)
        {
            RemoteBrowser remoteBrowser;
            IWebBrowserCtrl hostedWebBrowserCtrl;
            HwndSource hwndSource;
            Process caller;
            TimeSpan uiTimeout;

            using (AnonymousPipeClientStream pipe = new AnonymousPipeClientStream(PipeDirection.Out, args[0]))
            using (StreamWriter writer = new StreamWriter(pipe))
            {
                try
                {
                    caller = Process.GetProcessById(int.Parse(args[1]));
                    uiTimeout = TimeSpan.FromSeconds(int.Parse(args[4]));
                    hostedWebBrowserCtrl = (IWebBrowserCtrl)Activator.CreateInstance(Type.GetType(args[2], true), args[3]);
                    hwndSource = CreateHwndSource(hostedWebBrowserCtrl);
                    remoteBrowser = new RemoteBrowser(hostedWebBrowserCtrl, hwndSource);
                    // Registered from the multithreaded apartment, so that the client's calls and the
                    // sinks it hands to Advise do not pass through the UI thread's message queue.
                    writer.WriteLine(Task.Run(() => Native.GetMonikerNameForRemotableObject(remoteBrowser)).GetAwaiter().GetResult());
                }
                catch (Exception e)
                {
                    writer.WriteLine("Exception:" + e.Message);
                    return;
                }
            }

            Dispatcher dispatcher = hwndSource.Dispatcher;
            caller.EnableRaisingEvents = true;
            caller.Exited += (sender, eventArgs) => Environment.Exit(0);
            hwndSource.Disposed += (sender, eventArgs) => dispatcher.BeginInvokeShutdown(DispatcherPriority.Normal);

            StartUiWatch(dispatcher, remoteBrowser, uiTimeout);
            StartFocusHandling(dispatcher, remoteBrowser, hostedWebBrowserCtrl);
            StartKeyHandling(remoteBrowser);

            Dispatcher.Run();
        }

        /// <summary>
        /// A child window holding the hosted control: a WPF element as it is, a Windows Forms
        /// control inside a WindowsFormsHost.
        /// </summary>
        private static HwndSource CreateHwndSource(IWebBrowserCtrl hostedWebBrowserCtrl)
        {
            HwndSourceParameters parameters = new HwndSourceParameters("NwbcBrowserHost")
            {
                WindowStyle = WS_CHILD | WS_VISIBLE | WS_CLIPCHILDREN,
                ParentWindow = HWND_MESSAGE
            };
            HwndSource hwndSource = new HwndSource(parameters);

            if (hostedWebBrowserCtrl.Control is System.Windows.Forms.Control formsControl)
            {
                hwndSource.RootVisual = new WindowsFormsHost { Child = formsControl };
            }
            else
            {
                hwndSource.RootVisual = (Visual)hostedWebBrowserCtrl.Control;
            }
            return hwndSource;
        }

        /// <summary>
        /// Probes the UI thread off that thread. When it does not answer within the timeout, the
        /// client is told the UI is blocked; when it answers again, that it is unblocked.
        /// </summary>
        private static void StartUiWatch(Dispatcher dispatcher, RemoteBrowser remoteBrowser, TimeSpan uiTimeout)
        {
            Thread watch = new Thread(() =>
            {
                bool blocked = false;
                while (true)
                {
                    bool answered = dispatcher.InvokeWithTimeout(() => true, uiTimeout, false);
                    if (!answered && !blocked)
                    {
                        blocked = true;
                        remoteBrowser.FireUiBlocked();
                    }
                    else if (answered && blocked)
                    {
                        blocked = false;
                        remoteBrowser.FireUiUnblocked();
                    }
                    Thread.Sleep(UI_WATCH_PAUSE_MILLIS);
                }
            });
            watch.IsBackground = true;
            watch.Start();
        }

        /// <summary>
        /// On the UI thread: focuses the hosted control for a pending focus request of the client,
        /// and reports a change of focus of a hosted Windows Forms control.
        /// </summary>
        private static void StartFocusHandling(Dispatcher dispatcher, RemoteBrowser remoteBrowser, IWebBrowserCtrl hostedWebBrowserCtrl)
        {
            System.Windows.Forms.Control formsControl = hostedWebBrowserCtrl.Control as System.Windows.Forms.Control;
            bool hadFocus = false;

            DispatcherTimer focusTimer = new DispatcherTimer(FOCUS_POLL_INTERVAL, DispatcherPriority.Input, (sender, eventArgs) =>
            {
                if (remoteBrowser.FocusRequested)
                {
                    remoteBrowser.FocusRequested = false;
                    if (formsControl != null)
                    {
                        formsControl.Focus();
                    }
                    else
                    {
                        (hostedWebBrowserCtrl.Control as UIElement)?.Focus();
                    }
                }

                if (formsControl != null && formsControl.HasFocus() != hadFocus)
                {
                    hadFocus = !hadFocus;
                    if (hadFocus)
                    {
                        remoteBrowser.FireFocusReceived();
                    }
                    else
                    {
                        remoteBrowser.FireFocusLost(Native.GetFocus());
                    }
                }
            }, dispatcher);
            focusTimer.Start();
        }

        /// <summary>
        /// Reports key presses of the message loop that make a key gesture, and the key that opens
        /// a window's menu: F10, or Alt pressed and released alone.
        /// </summary>
        private static void StartKeyHandling(RemoteBrowser remoteBrowser)
        {
            bool altAlone = false;

            ComponentDispatcher.ThreadFilterMessage += (ref MSG msg, ref bool handled) =>
            {
                if (msg.message != WM_KEYDOWN && msg.message != WM_SYSKEYDOWN && msg.message != WM_SYSKEYUP)
                {
                    return;
                }
                Key key = KeyInterop.KeyFromVirtualKey(msg.wParam.ToInt32());
                bool isAlt = key == Key.LeftAlt || key == Key.RightAlt;

                if (msg.message == WM_SYSKEYUP)
                {
                    if (isAlt && altAlone)
                    {
                        remoteBrowser.FireMenuShortcut();
                    }
                    altAlone = false;
                    return;
                }

                altAlone = isAlt;
                if (key == Key.F10 && Keyboard.Modifiers == ModifierKeys.None)
                {
                    remoteBrowser.FireMenuShortcut();
                    return;
                }

                KeyGesture keyGesture;
                try
                {
                    keyGesture = new KeyGesture(key, Keyboard.Modifiers);
                }
                catch (NotSupportedException)
                {
                    // Keys such as a lone letter or a lone modifier make no gesture.
                    return;
                }
                remoteBrowser.FireInputGesture(keyGesture);
            };
        }
    }
}
