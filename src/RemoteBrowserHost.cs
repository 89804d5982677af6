using dramevel.nw.nwbc.util.trace;
using dramevel.nw.nwbc.util.trace.ambit.Ambits;
using dramevel.nw.nwbc.util.win32;
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;

namespace dramevel.nw.nwbc.browser.external
{
    /// <summary>
    /// Implementation of the RemoteBrowserHost class, which owns the browser's window handle.
    /// </summary>
    public class RemoteBrowserHost : HwndHost, IKeyboardInputSink
    {
        #region Attributes

        /// <summary>
        /// Delegate for proccessing tab handling requests on the host side.
        /// </summary>
        /// <param name="request"></param>
        internal delegate bool TabHandlingRequestDelegate(TraversalRequest request);

        /**
         * Delegate for tab handling events
         */
        internal event TabHandlingRequestDelegate TabIn;

        /// <summary>
        /// Delegate for focus requests on host side.
        /// </summary>
        public delegate void FocusDelegate();

        /// <summary>
        /// Public event indicating the the RemoteBrowserHost receives/shares the focus. Can be passed over to the VC layer
        /// litle bit more nicely.
        /// </summary>
        public static event FocusDelegate InstanceFocused;

        /// <summary>
        /// The handle to the browsers window, which is reparented within this host.
        /// </summary>
        private IntPtr _browserMainWindowHandle;

        /// <summary>
        /// The window whose activation triggers a delayed focus restore on this host.
        /// </summary>
        private Window _parentWindow;

        /// <summary>
        /// Stores the parent window, which is borrowed from the WPF infrastructure.
        /// </summary>
        private IntPtr _parentWindowHandle;

        /// <summary>
        /// Back reference of the focused instance to avoid browsers spamm or cotennt popups (ads) to disturb the focus handling.
        /// </summary>
        private static RemoteBrowserHost _focusedInstance;

        #endregion

        /// <summary>
        /// The Focusable property has been set to false to avoid WPF takes care about.
        /// It will be handled by the client via SetFocus call internal event.
        /// </summary>
        internal event FocusDelegate SetFocus;

        /// <summary>
        /// Gets or sets the parentWindow reference.
        /// </summary>
        public Window ParentWindow
        {
            get
            {
                return this._parentWindow;
            }

            set
            {
                // The handler is moved only when the reference actually changes, so setting the
                // same window twice cannot subscribe it twice.
                if (!object.ReferenceEquals(value, this._parentWindow))
                {
                    if (this._parentWindow != null)
                    {
                        this._parentWindow.Activated -= new EventHandler(OnParentWindowActivated);
                    }

                    this._parentWindow = value;

                    if (this._parentWindow != null)
                    {
                        this._parentWindow.Activated += new EventHandler(OnParentWindowActivated);
                    }
                }
            }
        }

        /// <summary>
        /// Clears the focused instance, call this method when the Infoplug-In is unloaded.
        /// </summary>
        public static void ClearFocus()
        {
            // With no instance focused, the next focus received raises InstanceFocused again.
            FocusedInstance = null;
        }

        /// <summary>
        /// Gets or sets the globally focused instance of this object, which means that the currently running 
        /// browser instance is focused and all incoming focus events/calls are ignored.
        /// </summary>
        private static RemoteBrowserHost FocusedInstance
        {
            // Static, so only one host in the process holds the focus at any time.
            get { return _focusedInstance; }
            set
            {
                // Is it a fresh start or is a new context running
                if (value != null && _focusedInstance == null)
                {
                    // InstanceFocused is raised only on the change from no focused host to some
                    // focused host. Handing focus from one host to another does not raise it.
                    _focusedInstance = value;

                    InstanceFocused?.Invoke();
                }
                else
                {
                    _focusedInstance = value;
                }
            }
        }
        /// <summary>
        /// Gets or sets, wether the currently running instance has the global focus.
        /// </summary>
        public bool FocusWithinHost
        {
            get
            {
                return FocusedInstance == this;
            }

            set
            {
                if (value)
                {
                    FocusedInstance = this;
                }
                else
                {
                    // A host may clear the focus only if it is the owner, so a late focus-lost
                    // from one host cannot take the focus away from another.
                    if (FocusedInstance == this)
                    {
                        FocusedInstance = null;
                    }
                }
            }
        }

        /// <summary>
        /// Base ctr is used Window Generation via RT-API.
        /// </summary>
        /// <param name="browserMainWindowHandle"></param>
        public RemoteBrowserHost(IntPtr browserMainWindowHandle) : base()
        {
            this._browserMainWindowHandle = browserMainWindowHandle;
        }

        /// <summary>
        /// @See base.
        /// </summary>
        /// <param name="hwndParent"></param>
        /// <returns></returns>
        protected override System.Runtime.InteropServices.HandleRef BuildWindowCore(System.Runtime.InteropServices.HandleRef hwndParent)
        {
            // The foreign browser window is re-parented into the WPF parent and returned as this
            // host's own handle.
            Native.SetParent(this._browserMainWindowHandle, hwndParent.Handle);
            this._parentWindowHandle = hwndParent.Handle;

            // DestroyWindowCore is empty, so the browser window is never destroyed here; its own
            // process owns it.
            return new System.Runtime.InteropServices.HandleRef(this, this._browserMainWindowHandle);
        }

        /// <summary>
        /// @See base.
        /// </summary>
        /// <param name="hwnd"></param>
        protected override void DestroyWindowCore(System.Runtime.InteropServices.HandleRef hwnd)
        {
        }

        /// <summary>
        /// Listen for the WPF Window's boundarybox changes and set the native browser to the new dimension
        /// on the fly. Currently provides a relayouting control problem for the Firefox wrapper.
        /// </summary>
        /// <param name="rcBoundingBox">The new dimension of the portlet.</param>
        protected override void OnWindowPositionChanged(Rect rcBoundingBox)
        {
            // ASYNCWINDOWPOS keeps the resize from blocking on the other process's window;
            // NOZORDER and NOACTIVATE leave stacking order and activation unchanged.
            Native.SetWindowPos(
                Handle,
                IntPtr.Zero,
                (int)rcBoundingBox.X,
                (int)rcBoundingBox.Y,
                (int)rcBoundingBox.Width,
                (int)rcBoundingBox.Height,
                Native.SWP.NOACTIVATE | Native.SWP.NOZORDER |
                Native.SWP.ASYNCWINDOWPOS);
        }

        /// <summary>
        /// @See base
        /// Has no implementation as under the TI_WEBGUI_CONTROL we have no more access to the native key events. 
        /// So mnemonics of WPF controls needs to be reimplemented.
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="modifiers"></param>
        /// <returns></returns>
        bool IKeyboardInputSink.OnMnemonic(ref System.Windows.Interop.MSG msg, ModifierKeys modifiers)
        {
            // Returning false leaves mnemonics to other sinks.
            return false;
        }

        /// <summary>
        /// @See base
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        bool IKeyboardInputSink.TabInto(TraversalRequest request)
        {
            bool retVal = false;

            // With no TabIn subscriber, tabbing into the host is refused.
            if (TabIn != null) retVal = TabIn(request);

            return retVal;
        }

        /// <summary>
        /// @See base.
        /// </summary>
        /// <param name="sender">sender reference</param>
        /// <param name="args">winform args</param>
        private void OnParentWindowActivated(object sender, EventArgs args)
        {
            using (new Footprint())
            {
                // Restores focus 50 ms after activation, and only if this host held it. The delay
                // lets WPF activation focus handling run first.
                this.Dispatcher.BeginInvokeWithDelay(() =>
                {
                    if (FocusWithinHost)
                    {
                        Focus();
                    }
                }, 50);
            }
        }

        /// <summary>
        /// Fires the focus request to the client side.
        /// </summary>
        public void Focus()
        {
            Log<Browser>.Verbose("RemoteBrowserHost.Focus()");

            // Focusing is delegated entirely to SetFocus; with no subscriber this call does
            // nothing.
            if (SetFocus != null)
            {
                SetFocus();
            }
        }

        /// <summary>
        /// @See base.
        /// </summary>
        /// <param name="e">The dependency property change information.</param>
        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
        }

        protected override void Dispose(bool disposing)
        {
            // The base handles the HwndHost teardown first; the Activated handler is then removed
            // so the window no longer keeps this host alive.
            base.Dispose(disposing);

            if (this._parentWindow != null)
            {
                this._parentWindow.Activated -= new EventHandler(OnParentWindowActivated);
                this._parentWindow = null;
            }
        }

        /// <summary>
        /// Callback from native layer indicating focus event.
        /// </summary>
        internal void OnFocusReceived()
        {
            Log<Browser>.Verbose("RemoteBrowserHost.OnFocusReceived()");
            FocusWithinHost = true;
        }

        /// <summary>
        /// Callback from native layer indicating focus lost event.
        /// </summary>
        /// <param name="newOwner">The new focus owner window handle. If its IntPtr.Zero it indicates browser has lost focus everywere else.</param>
        internal void OnFocusLost(IntPtr newOwner)
        {
            Log<Browser>.Verbose("RemoteBrowserHost.OnFocusLost()");

            // A zero new owner means focus left for another application. The host keeps its focus
            // claim so that reactivating the parent restores focus to the browser.
            if (newOwner != IntPtr.Zero)
            {
                FocusWithinHost = false;
            }
        }

        protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
        {
            base.OnDpiChanged(oldDpi, newDpi);
        }
    }
}
