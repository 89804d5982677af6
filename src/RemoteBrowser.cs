using dramevel.nw.nwbc.browser_com.implementation.cookies;
using dramevel.nw.nwbc.model.engine.api;
using dramevel.nw.nwbc.model.engine.api.browser;
using dramevel.nw.nwbc.model.helpers;
using dramevel.nw.nwbc.model.types;
using dramevel.nw.nwbc.util.cache;
using dramevel.nw.nwbc.util.cookiestore;
using dramevel.nw.nwbc.util.info;
using dramevel.nw.nwbc.util.trace;
using dramevel.nw.nwbc.util.trace.ambit.Ambits;
using dramevel.nw.nwbc.util.win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;

namespace dramevel.nw.nwbc.browser.external
{
    /// <summary>
    /// Implementation of IRemoteBrowser for remote WebBrowser control.
    /// The instance lifetime is controlled via the generation service from the client. It must not generate timeouts here.
    /// </summary>
    [ComVisible(true)]
    [ComSourceInterfaces(typeof(IRemoteBrowserEvents))]
    [ClassInterface(ClassInterfaceType.None)]
    public class RemoteBrowser : IRemoteBrowser, IKeyboardInputSite
    {
        /// <summary>
        /// Constants
        /// </summary>
        internal const string NOT_RESPONDING = "Not Responding";

        /// <summary>
        /// Upper bound for keyboard calls marshalled onto the browser dispatcher; TabInto gives up
        /// after one second and reports false.
        /// </summary>
        internal static readonly TimeSpan KEYHANDLING_TIMEOUT = TimeSpan.FromMilliseconds(1000.0);
        /// <summary>
        /// Upper bound of five seconds for property reads that go through the dispatcher.
        /// </summary>
        internal static readonly TimeSpan PROPERTY_ACCESS_TIMEOUT = TimeSpan.FromMilliseconds(5000.0);

        /// <summary>
        /// The top-level window (hold by the client).
        /// </summary>
        private IntPtr _hwndSourceHandle;

        /// <summary>
        /// Handle of the hosted browser control.
        /// </summary>
        private IntPtr _browserHandle;

        /// <summary>
        /// The hwnd source containing the browser ctl.
        /// </summary>
        HwndSource _hwndSource;

        /// <summary>
        /// The hosted IWebBrowserCtrl.
        /// </summary>
        IWebBrowserCtrl _hostedWebBrowserCtrl;

        /// <summary>
        /// The dispatcher to dispatch calls on the browser instance.
        /// </summary>
        Dispatcher _dispatcher = null;

        /// <summary>
        /// Moniker name of opener.
        /// </summary>
        string _openerMonikerName;


        /// <summary>
        /// The browser engine.
        /// </summary>
        string _browserEngine;

        /// <summary>
        /// The time a focus request was made.
        /// </summary>
        private DateTime? _focusRequestTime;

        /// <summary>
        /// Flag which signals if the browser client has an rendering freeze. Needed to avoid
        /// calls like ExecuteScript to avoid thread blocking. The flag is originally set on the side of the client via
        /// COM COM interface.
        /// </summary>
        private bool _uiBlocked;

        /// <summary>
        /// Guards _focusRequestTime, which the FocusRequested getter and setter may touch from
        /// different threads.
        /// </summary>
        private object _focusRequestTimeLock = new object();

        /// <summary>
        /// List of asynchronously running challenges for http basic authentication. This field is needed in
        /// order to suppress navigations to the generation page which are launched when such a challenge fails.
        /// </summary>
        private int _runningBasicAuthenticationChallenges;

        /// <summary>
        /// Lock object to guard <see cref="_runningBasicAuthenticationChallenges"/> against concurrent write access.
        /// </summary>
        private object _runningBasicAuthenticationChallengesLock = new object();

        #region Callback delegates

        /// <summary>
        /// Delegate for TabOut
        /// </summary>
        /// <param name="request">The request.</param>
        protected delegate bool TabHandlingRequestDelegate(TraversalRequest request);

        /// <summary>
        /// The TabHandlingRequest event
        /// </summary>
        protected event TabHandlingRequestDelegate OnTabOut;

        /// <summary>
        /// Delegate for InputGesture
        /// </summary>
        /// <param name="kg">The keygesture</param>
        protected delegate void KeyGestureDelegate(Key key, ModifierKeys modifiers);

        /// <summary>
        /// The KeyGesture Event
        /// </summary>
        protected event KeyGestureDelegate OnKeyGesture;

        /// <summary>
        /// Delegate for Focus Change
        /// </summary>
        /// <param name="hwnd">The focused window handle</param>
        protected delegate void FocusDelegate(int hwnd);

        /// <summary>
        /// The FocusLost event
        /// </summary>
        protected event FocusDelegate OnFocusLost;

        /// <summary>
        /// Delegate for FocusReceived event
        /// </summary>
        protected delegate void EmptyEventDelegate();

        /// <summary>
        /// The FocusReceived event
        /// </summary>
        protected event EmptyEventDelegate OnFocusReceived;

        /// <summary>
        /// The MenuShortcut event.
        /// </summary>
        protected event EmptyEventDelegate OnMenuShortcut;

        /// <summary>
        /// Delegate for event when the UI is blocked.
        /// </summary>
        protected event EmptyEventDelegate OnUiBlocked;

        /// <summary>
        /// Delegate for event when the UI is unblocked.
        /// </summary>
        protected event EmptyEventDelegate OnUiUnblocked;

        /// <summary>
        /// Event invoked when Visual Property FaviconUrl is changed.
        /// </summary>
        protected delegate void WebResourceEventDelegate(IWebResourceEventArgs args);
        protected event WebResourceEventDelegate OnFaviconUrlChanged;

        /// <summary>
        /// Delegate for navigation starting event.
        /// </summary>
        /// <param name="args">Navigation event args.</param>
        protected delegate void NavigationStartingEventDelegate(INavigationStartingEventArgs args);

        /// <summary>
        /// Event raised when the webbrowser ctrl starts navigation.
        /// </summary>
        protected event NavigationStartingEventDelegate OnNavigationStarting;

        /// <summary>
        /// Event raised when a navigation is completed.
        /// </summary>
        protected event WebResourceEventDelegate OnNavigationCompleted;

        /// <summary>
        /// Delegate for the event raised when the DocumentComplete event is fired.
        /// </summary>
        /// <param name="args">Event meta information.</param>
        protected delegate void DomContentLoadedEventDelegate(IDomContentLoadedEventArgs args);

        /// <summary>
        /// Event raised when the DocumentComplete event is fired.
        /// </summary>
        protected event DomContentLoadedEventDelegate OnDomContentLoaded;

        /// <summary>
        /// Delegate for the Closing event.
        /// </summary>
        /// <param name="args">Event meta information.</param>
        protected delegate void CancellableEventDelegate(ICancellableEventArgs args);

        /// <summary>
        /// Event raised when the webbrowser ctrl is going to be closed.
        /// </summary>
        protected event CancellableEventDelegate OnClosing;

        /// <summary>
        /// Delegate for the event fired when a navigation failed.
        /// </summary>
        /// <param name="args">The events arguments.</param>
        protected delegate void NavigationFailedEventDelegate(INavigationFailedEventArgs args);

        /// <summary>
        /// The event fired when a navigation failed.
        /// </summary>
        protected event NavigationFailedEventDelegate OnNavigationFailed;

        /// <summary>
        /// Delegate for the event fired when a new window is requested.
        /// </summary>
        /// <param name="args">The events arguments.</param>
        /// <param name="nativeBrowserMonikerName">The native browser moniker name.</param>        
        protected delegate void NewWindowRequestedEventDelegate(INewWindowRequestedEventArgs args, ref string nativeBrowserMonikerName);

        /// <summary>
        /// The event fired when a new window is requested.
        /// </summary>
        protected event NewWindowRequestedEventDelegate OnNewWindowRequested;

        /// <summary>
        /// The event fired when the script object is available to be used with the ExecuteScript method.
        /// </summary>
        protected event WebResourceEventDelegate OnScriptObjectAvailable;

        protected delegate void RefreshEventDelegate(IRefreshEventArgs args);
        
        /// <summary>
        /// Event which is fired when the user "presses" F5
        /// </summary>
        protected event RefreshEventDelegate OnUserRefresh;

        /// <summary>
        /// The event fired when the user "presses" CTRL+SHIFT+N
        /// </summary>
        protected event EmptyEventDelegate OnUserNewWindow;

        /// <summary>
        /// Delegate for file download event.
        /// </summary>
        /// <param name="args">File Download event args.</param>
        protected delegate void FileDownloadEventDelegate(IFileDownloadEventArgs args);

        /// <summary>
        /// The event fired when a file download is requested.
        /// </summary>
        protected event FileDownloadEventDelegate OnFileDownload;

        /// <summary>
        /// Delegate for the BasicAuthenticationRequested event.
        /// </summary>
        /// <param name="args">The event data of the event.</param>
        protected delegate void BasicAuthenticationRequestedEventDelegate(IBasicAuthenticationRequestedEventArgs args);

        /// <summary>
        /// The event fired when basic authentication is requested.
        /// </summary>
        protected event BasicAuthenticationRequestedEventDelegate OnBasicAuthenticationRequested;

        /// <summary>
        /// Event fired when the attribute identtified by propertyName changed on the model framework.
        /// </summary>
        /// <param name="propertyName">Name of the property that changed.</param>
        protected delegate void PropertyChangedEventDelegate(string propertyName);

        /// <summary>
        /// Event fired when the visual property identtified by propertyName changed on the model framework.
        /// </summary>
        protected event PropertyChangedEventDelegate OnPropertyChanged;

        /// <summary>
        /// Delegate for events reporting whether an operation succeeded.
        /// </summary>
        /// <param name="succeeded">true if the test has succeeded.</param>
        protected delegate void SucceededEventDelegate(bool succeeded);

        /// <summary>
        /// Event raised when the WebBrowser control has determined that we can leave the page.
        /// </summary>
        protected event SucceededEventDelegate OnTryLeaveComplete;

        /// <summary>
        /// Delegate for web resource related events, e.g. for the events for which 
        /// resource starts or finished.
        /// </summary>
        /// <param name="args">Event meta information.</param>
        protected delegate void ResourceEventDelegate(IResourceDownloadEventArgs args);

        /// <summary>
        /// Event which is fired when the resource starts getting downloaded.
        /// </summary>
        protected event ResourceEventDelegate OnResourceDownloadStarting;

        /// <summary>
        /// Event which is fired as soon as the resource gets downloaded.
        /// </summary>
        protected event ResourceEventDelegate OnResourceDownloaded;

        /// <summary>
        /// Delegate for the MissingCookiesRequested event.
        /// </summary>
        /// <param name="url">The url for which the cookies need to be exchanged.</param>
        /// <param name="presentCookies">Cookies present on in the local cookie store.</param>
        /// <returns>The cookies missing on the local cookie store.</returns>
        protected delegate List<Cookie> CookieExchangeEventDelegate(string url, List<Cookie> presentCookies);

        /// <summary>
        /// The MissingCookiesRequested event.
        /// </summary>
        protected event CookieExchangeEventDelegate OnMissingCookiesRequested;

        /// <summary>
        /// Delegate for the TryNavigateInExistingFrame event.
        /// </summary>
        /// <param name="navData">The incoming navigation data.</param>
        /// <returns>True navigation in existing frame will take effect. False navigationdata must be proccessed again as top-level navigation.</returns>
        protected delegate bool TryNavigateInExistingFrameEventDelegate(INavigateData navData);

        /// <summary>
        /// The TryNavigateInExistingFrame event.
        /// </summary>
        protected event TryNavigateInExistingFrameEventDelegate OnTryNavigateInExistingFrame;

        /// <summary>
        /// Delegate for JavascriptError event.
        /// </summary>
        /// <param name="errorMessage">The error message.</param>
        protected delegate void JavascriptErrorEventDelegate(string errorMessage);

        /// <summary>
        /// The JavascriptError event.
        /// </summary>
        protected event JavascriptErrorEventDelegate OnJavascriptError;

        #endregion

        #region Constructors / Initializer

        /// <summary>
        /// Constructor for Remoting.
        /// </summary>
        public RemoteBrowser()
        {
        }

        /// <summary>
        /// Constructor used for Async - Start
        /// </summary>
        /// <param name="hostedWebBrowserCtrl"></param>
        /// <param name="dispatcher"></param>
        public RemoteBrowser(IWebBrowserCtrl hostedWebBrowserCtrl, Dispatcher dispatcher)
        {
            // Used when no HwndSource exists, so no keyboard site is set and the remotable
            // handlers (cookie sync, frame navigation, script errors) are never registered.
            Initialize(hostedWebBrowserCtrl, dispatcher);
        }

        /// <summary>
        /// Constructor used for COM-based browser.
        /// </summary>
        public RemoteBrowser(IWebBrowserCtrl hostedWebBrowserCtrl, HwndSource hwndSource)
        {
            // A null source leaves the instance uninitialized: no dispatcher and no hosted
            // control, so most members would throw if called.
            _hwndSource = hwndSource;

            if (_hwndSource != null)
            {
                ((IKeyboardInputSink)hwndSource).KeyboardInputSite = this;
                // Cached so MainWindowHandle can be read without touching the source on another
                // thread.
                _hwndSourceHandle = _hwndSource.Handle;

                // Initialize must run before the remotable handlers are registered, because those
                // handlers read _hostedWebBrowserCtrl.
                Initialize(hostedWebBrowserCtrl, hwndSource.Dispatcher);

                // Only the COM-hosted path subscribes to cookie sync, frame navigation and script
                // error events.
                RegisterEventHandlersForRemotableWebBrowserCtrl();
            }
        }

        /// <summary>
        /// Initializes RemoteBrowser to operate on  specific instance of IWebBrowserCtrl.
        /// </summary>
        /// <param name="hostedWebBrowserCtrl">The WebBrowser control that should be encapsulated.</param>
        /// <param name="dispatcher">The dispatcher to use.</param>
        private void Initialize(IWebBrowserCtrl hostedWebBrowserCtrl, Dispatcher dispatcher)
        {
            _dispatcher = dispatcher;
            _hostedWebBrowserCtrl = hostedWebBrowserCtrl;
            // The suffix lets the client tell this out-of-process engine from an in-process one of
            // the same kind.
            _browserEngine = _hostedWebBrowserCtrl.BrowserEngine + " (external)";

            // Only Windows Forms controls expose a native handle; for any other control type the
            // handle stays IntPtr.Zero.
            _browserHandle = (_hostedWebBrowserCtrl.Control is System.Windows.Forms.Control) ? ((System.Windows.Forms.Control)_hostedWebBrowserCtrl.Control).Handle : IntPtr.Zero;
            RegisterEventHandlers();
        }

        #endregion

        #region Private Members

        /// <summary>
        /// Performs the eventregistration for the Browser control
        /// </summary>
        private void RegisterEventHandlers()
        {
            // Each challenge raises the counter for about 1.5 seconds after the event is raised.
            // Navigations to the generation page that a failed challenge triggers can then be
            // recognised while the counter is above zero.
            _hostedWebBrowserCtrl.BasicAuthenticationRequested += delegate (object sender, IBasicAuthenticationRequestedEventArgs args)
            {
                lock (_runningBasicAuthenticationChallengesLock)
                {
                    _runningBasicAuthenticationChallenges++;
                }

                OnBasicAuthenticationRequested?.Invoke(args);

                // The delay is not tied to how long the prompt stays open; the counter is always
                // lowered 1500 ms later, whatever the outcome.
                Task.Delay(1500).ContinueWith(delegate (Task previousTask)
                {
                    // The continuation runs on a thread-pool thread, so the decrement takes the
                    // same lock as the increment.
                    lock (_runningBasicAuthenticationChallengesLock)
                    {
                        _runningBasicAuthenticationChallenges--;
                    }
                });
            };


            _hostedWebBrowserCtrl.Closing += delegate (object sender, ICancellableEventArgs args)
            {
                OnClosing?.Invoke(args);
            };

            _hostedWebBrowserCtrl.DomContentLoaded += delegate (object sender, IDomContentLoadedEventArgs args)
            {
                OnDomContentLoaded?.Invoke(args);
            };

            _hostedWebBrowserCtrl.FaviconUrlChanged += delegate (object sender, IWebResourceEventArgs args)
            {
                OnFaviconUrlChanged?.Invoke(args);
            };

            _hostedWebBrowserCtrl.FileDownload += delegate (object sender, IFileDownloadEventArgs args)
            {
                OnFileDownload?.Invoke(args);
            };

            _hostedWebBrowserCtrl.NavigationCompleted += delegate (object sender, IWebResourceEventArgs args)
            {
                OnNavigationCompleted?.Invoke(args);
            };

            _hostedWebBrowserCtrl.NavigationFailed += delegate (object sender, INavigationFailedEventArgs args)
            {
                OnNavigationFailed?.Invoke(args);
            };

            _hostedWebBrowserCtrl.NavigationStarting += delegate (object sender, INavigationStartingEventArgs args)
            {
                OnNavigationStarting?.Invoke(args);
            };

            _hostedWebBrowserCtrl.NewWindowRequested += _hostedWebBrowserCtrl_NewWindowRequested;

            _hostedWebBrowserCtrl.ScriptObjectAvailable += delegate (object sender, IWebResourceEventArgs args)
            {
                OnScriptObjectAvailable?.Invoke(args);
            };

            _hostedWebBrowserCtrl.UserNewWindow += delegate (object sender, EventArgs args)
            {
                OnUserNewWindow?.Invoke();
            };

            _hostedWebBrowserCtrl.UserRefresh += delegate (object sender, IRefreshEventArgs args)
            {
                OnUserRefresh?.Invoke(args);
            };

            _hostedWebBrowserCtrl.PropertyChanged += delegate (object sender, PropertyChangedEventArgs args)
            {
                OnPropertyChanged?.Invoke(args.PropertyName);
            };

            _hostedWebBrowserCtrl.ResourceDownloadStarting += delegate (object sender, IResourceDownloadEventArgs args)
            {
                OnResourceDownloadStarting?.Invoke(args);
            };

            _hostedWebBrowserCtrl.ResourceDownloaded += delegate (object sender, IResourceDownloadEventArgs args)
            {
                OnResourceDownloaded?.Invoke(args);
            };
        }

        /// <summary>
        /// The client may supply the moniker of a native browser it created for the popup. An empty
        /// result leaves NewWebBrowserCtrl untouched, so the default handling applies.
        /// </summary>
        void _hostedWebBrowserCtrl_NewWindowRequested(object sender, INewWindowRequestedEventArgs args)
        {
            string nativeBrowserMonikerName = "";
            OnNewWindowRequested?.Invoke(args, ref nativeBrowserMonikerName);

            if (nativeBrowserMonikerName.IsSet())
            {
                args.NewWebBrowserCtrl = new ExternalControlWrapper(nativeBrowserMonikerName);
            }
        }

        private void RegisterEventHandlersForRemotableWebBrowserCtrl()
        {
            IRemotableWebBrowserCtrl remotableWebBrowserCtrl = _hostedWebBrowserCtrl as IRemotableWebBrowserCtrl;

            if (remotableWebBrowserCtrl != null)
            {
                // Returns only the cookies that were missing locally and have just been added, or
                // null if nobody handles the request.
                remotableWebBrowserCtrl.SyncLocalCookies += delegate (string url)
                {
                    return GetMissingCookiesFromCentralCookieStore(url);
                };

                remotableWebBrowserCtrl.TryNavigateInExistingFrame += delegate (INavigateData navData)
                {
                    // With no subscriber the answer is false, so the navigation is processed again
                    // as a top-level navigation.
                    return OnTryNavigateInExistingFrame != null ? OnTryNavigateInExistingFrame(navData) : false;
                };

                remotableWebBrowserCtrl.JavascriptError += delegate (string message)
                {
                    OnJavascriptError?.Invoke(message);
                };
            }
        }

        #endregion

        #region IRemoteBrowser implementation

        public IntPtr MainWindowHandle
        {
            get { return _hwndSourceHandle; }
        }

        public IKeyboardInputSink Sink
        {
            get { return _hwndSource; }
        }

        public bool Busy
        {
            get { return _hostedWebBrowserCtrl.Busy; }
        }

        public bool CanGoBack
        {
            get { return _hostedWebBrowserCtrl.CanGoBack; }
        }

        public string BrowserEngine
        {
            get { return _browserEngine; }
        }

        /// <summary>
        /// Reports the installed Internet Explorer version no matter which engine is hosted.
        /// </summary>
        public string BrowserVersion
        {
            get { return BasicSystemInformation.InstalledInternetExplorer; }
        }

        public string DocumentTitle
        {
            get { return _hostedWebBrowserCtrl.DocumentTitle; }
        }

        public bool EnableElementEvents
        {
            get { return _hostedWebBrowserCtrl.EnableElementEvents; }
            set
            {
                _hostedWebBrowserCtrl.EnableElementEvents = value;
            }
        }

        public FontSize FontSize
        {
            set
            {
                _hostedWebBrowserCtrl.FontSize = value;
            }
        }

        public bool IgnoreScriptErrors
        {
            get { return _hostedWebBrowserCtrl.IgnoreScriptErrors; }
            set
            {
                _hostedWebBrowserCtrl.IgnoreScriptErrors = value;
            }
        }

        public string LocationUrl
        {
            get { return _hostedWebBrowserCtrl.LocationUrl; }
        }

        public string OpenerMonikerName
        {
            set
            {
                if (_openerMonikerName != value)
                {
                    _openerMonikerName = value;
                    // A new opener wrapper is created only when the moniker actually changes; the
                    // previous wrapper is disposed, which releases its event connection.
                    (_hostedWebBrowserCtrl.Opener as ExternalWebBrowserCtrl)?.Dispose();
                    _hostedWebBrowserCtrl.Opener = new ExternalWebBrowserCtrl(_openerMonikerName, _dispatcher);
                }
            }
        }

        public int OpticalZoom
        {
            get { return _hostedWebBrowserCtrl.OpticalZoom; }
            set
            {
                _hostedWebBrowserCtrl.OpticalZoom = value;
            }
        }

        public double DpiScaleFactor
        {
            get
            {
                return _hostedWebBrowserCtrl.DpiScaleFactor;
            }
            set
            {
                _hostedWebBrowserCtrl.DpiScaleFactor = value;
            }
        }

        public String ReadyState
        {
            get { return _hostedWebBrowserCtrl.ReadyState.ToString(); }
        }

        public string NativeBrowserMonikerName
        {
            get
            {
                IRemotableWebBrowserCtrl remotableWebBrowserCtrl = _hostedWebBrowserCtrl as IRemotableWebBrowserCtrl;
                return remotableWebBrowserCtrl == null ? null : remotableWebBrowserCtrl.NativeBrowserMonikerName;
            }
        }

        public string DocumentMonikerName
        {
            get
            {
                IRemotableWebBrowserCtrl remotableWebBrowserCtrl = _hostedWebBrowserCtrl as IRemotableWebBrowserCtrl;
                return remotableWebBrowserCtrl == null ? null : remotableWebBrowserCtrl.DocumentMonikerName;
            }
        }

        public SecurityEncryptionLevel SecurityLevel
        {
            get { return _hostedWebBrowserCtrl.SecurityLevel; }
        }

        public string DebugToolsType
        {
            get
            {
                Type type = (_hostedWebBrowserCtrl as IRemotableWebBrowserCtrl)?.DebugToolsType;

                if (type != null)
                {
                    return $"{type.Assembly}|{type.FullName}";
                }

                return null;
            }
        }

        public bool FocusRequested
        {
            get
            {
                lock (_focusRequestTimeLock)
                {
                    // A request counts only once it is more than 33 ms old, about one frame at 30
                    // fps, so a request that was set and then quickly cleared never reads as
                    // pending.
                    return _focusRequestTime.HasValue ? DateTime.Now - _focusRequestTime > TimeSpan.FromMilliseconds(33) : false;
                }
            }

            set
            {
                lock (_focusRequestTimeLock)
                {
                    if (value)
                    {
                        _focusRequestTime = DateTime.Now;
                    }
                    else
                    {
                        _focusRequestTime = null;
                    }
                }
            }
        }

        /// <summary>
        /// Any call that returns proves the process is responding; if the process hangs, the call
        /// itself fails or blocks before reaching this.
        /// </summary>
        public bool IsAlive
        {
            get { return true; }
        }

        public bool EnableEmulationModeInjection
        {
            get
            {
                // Emulation injection is a setting on the process-wide interceptor and affects
                // every browser in this process, not just this instance.
                return HttpInterceptor.Instance.EmulationModeInjectionEnabled;
            }

            set
            {
                HttpInterceptor.Instance.EmulationModeInjectionEnabled = value;
            }
        }

        public bool UseOriginalUserAgentForStandardmodes
        {
            get
            {
                IRemotableWebBrowserCtrl remotableWebBrowserCtrl = _hostedWebBrowserCtrl as IRemotableWebBrowserCtrl;
                return remotableWebBrowserCtrl != null && remotableWebBrowserCtrl.UseOriginalUserAgentForStandardmodes;
            }

            set
            {
                IRemotableWebBrowserCtrl remotableWebBrowserCtrl = _hostedWebBrowserCtrl as IRemotableWebBrowserCtrl;

                if (remotableWebBrowserCtrl != null)
                {
                    remotableWebBrowserCtrl.UseOriginalUserAgentForStandardmodes = value;
                }
            }
        }

        #endregion

        #region IRemoteBrowser implementation

        public void SetTraceLevel(int traceLevel, int httpInterceptorTraceLevel)
        {
            // The integer comes across the COM boundary and is cast without a range check.
            TraceLevel remoteTraceLevel = (TraceLevel)traceLevel;

            // The global level is assigned only when it differs, so an unchanged value never
            // triggers the setter.
            if (remoteTraceLevel != LogInfrastructure.TraceLevel)
            {
                LogInfrastructure.TraceLevel = remoteTraceLevel;
            }

            Log.StartLogging();

            HttpInterceptor.Instance.TraceMode = httpInterceptorTraceLevel;
        }

        public void SetCacheLocation(string location)
        {
            // The interceptor is given the value read back from the factory, which may differ from
            // the location that was passed in.
            CacheManagerFactory.CacheLocation = location;

            HttpInterceptor.Instance.CacheLocation = CacheManagerFactory.CacheLocation;
        }

        public Boolean TabInto(TraversalRequest request)
        {
            // If the dispatcher does not answer within KEYHANDLING_TIMEOUT, false is returned,
            // meaning the tab was not accepted.
            return _dispatcher.InvokeWithTimeout(() => _hwndSource != null ? ((IKeyboardInputSink)_hwndSource).TabInto(request) : false, KEYHANDLING_TIMEOUT, false);
        }

        public void Unregister()
        {
        }

        public bool OnNoMoreTabStops(TraversalRequest request)
        {
            // Without a subscriber, focus is not moved out and the tab stays in the browser.
            return OnTabOut != null ? OnTabOut(request) : false;
        }

        public void FireInputGesture(KeyGesture kg)
        {
            OnKeyGesture?.Invoke(kg.Key, kg.Modifiers);
        }

        public void FireFocusLost(IntPtr newOwner)
        {
            // ToInt32 throws OverflowException on 64-bit if the handle value does not fit in 32
            // bits.
            OnFocusLost?.Invoke(newOwner.ToInt32());
        }

        public void FireFocusReceived()
        {
            OnFocusReceived?.Invoke();
        }

        public void FireMenuShortcut()
        {
            OnMenuShortcut?.Invoke();
        }

        public void FireUiBlocked()
        {
            // Set before the event is raised so Dispose sees the blocked state even if a handler
            // fails.
            _uiBlocked = true;
            OnUiBlocked?.Invoke();
        }

        public void FireUiUnblocked()
        {
            _uiBlocked = false;
            OnUiUnblocked?.Invoke();
        }

        public void Dispose()
        {
            if (_hwndSource != null)
            {
                // Turned off first so that the forced exit or teardown below does not produce an
                // error report.
                Native.DisableWindowsErrorReporting();

                if (_uiBlocked)
                {
                    // A frozen browser thread would never run the queued disposal, so the whole
                    // process is ended with exit code 2.
                    Environment.Exit(2);
                }

                // Disposal runs on the browser's own thread in order: opener, then control, then
                // source. Dispose returns without waiting for it to finish.
                _dispatcher.InvokeAsync(() =>
                {
                    _hostedWebBrowserCtrl.Opener?.Dispose();
                    _hostedWebBrowserCtrl.Dispose();
                    _hwndSource.Dispose();
                });
            }
        }

        /// <summary>
        /// Unlike navigation, script calls are not marshalled onto the dispatcher and run on the
        /// calling thread.
        /// </summary>
        public void ExecuteScript(String script)
        {
            _hostedWebBrowserCtrl.ExecuteScript(script);
        }

        public IJavascriptResponse EvaluateScript(string name, object[] parameters)
        {
            return _hostedWebBrowserCtrl.EvaluateScript(name, parameters);
        }

        public String GetDocumentText()
        {
            Task<String> getDocumentTextTask = _hostedWebBrowserCtrl.GetDocumentTextAsync();
            // Blocks the calling thread with no timeout until the document text arrives. A fault
            // is rethrown as AggregateException, so the null result is reached only if the task is
            // completed but the Wait did not throw.
            getDocumentTextTask.Wait();
            return getDocumentTextTask.IsCompleted ? getDocumentTextTask.Result : null;
        }

        public IJavascriptResponse InvokeJsObjectMethod(object jsObject, string methodName, object[] methodParams)
        {
            return _hostedWebBrowserCtrl.InvokeJsObjectMethod(jsObject, methodName, methodParams);
        }

        public void Navigate(String urlString)
        {
            // Queued asynchronously so that a COM caller is not blocked while the navigation
            // starts.
            _dispatcher.InvokeAsync(() =>
            {
                _hostedWebBrowserCtrl.Navigate(urlString);
            });
        }

        /// <summary>
        /// Navigates to specific url
        /// </summary>
        /// <param name="navData"><see cref="INavigateData"/> specifies the navigate properties.</param>
        public void Navigate(INavigateData navData)
        {
            _dispatcher.InvokeAsync(() =>
            {
                _hostedWebBrowserCtrl.Navigate(navData);
            });
        }

        public void Refresh(Boolean completely)
        {
            _dispatcher.InvokeAsync(() =>
            {
                _hostedWebBrowserCtrl.Refresh(completely);
            });
        }

        public void Back()
        {
            _dispatcher.InvokeAsync(() =>
            {
                _hostedWebBrowserCtrl.Back();
            });
        }

        public void SetExternal(Object windowExternal)
        {
            _hostedWebBrowserCtrl.SetExternal(windowExternal);
        }

        public void Stop()
        {
            _dispatcher.InvokeAsync(() =>
            {
                _hostedWebBrowserCtrl.Stop();
            });
        }

        public void TryLeavePage()
        {
            _dispatcher.InvokeAsync(() =>
            {
                // The outcome is reported later through OnTryLeaveComplete and not returned from
                // this call.
                _hostedWebBrowserCtrl.TryLeavePage((succeeded) =>
                {
                    OnTryLeaveComplete?.Invoke(succeeded);
                });
            });
        }

        public string GetEmulationMode()
        {
            return (_hostedWebBrowserCtrl as IEmulationModeHandler)?.GetEmulationMode();
        }

        public void SetDefaultEmulationMode(string mode)
        {
            (_hostedWebBrowserCtrl as IEmulationModeHandler)?.SetDefaultEmulationMode(mode);
        }

        /// <summary>
        /// True while at least one challenge is being counted.
        /// </summary>
        public bool IsRequestingBasicAuthenticationCredentials => _runningBasicAuthenticationChallenges > 0;

        #endregion

        #region Cookie Sync from native browser to local process store

        private List<Cookie> GetMissingCookiesFromCentralCookieStore(string url)
        {
            using (new Footprint<Browser>(null, ", Url=", url))
            {
                // Throws UriFormatException for a url that is not absolute; the exception reaches
                // the caller.
                Uri uri = new Uri(url);
                List<Cookie> presentCookies = CookieHandler.Instance.GetInternalCookieStore().GetCookiesForUrl(uri);

                List<Cookie> missingCookies = null;

                if (OnMissingCookiesRequested != null)
                {
                    missingCookies = OnMissingCookiesRequested(url, presentCookies);
                }

                Log<Browser>.Verbose($"Present Cookies: {presentCookies?.Count ?? 0}, Missing Cookies: {missingCookies?.Count ?? 0}");

                if (missingCookies != null)
                {
                    foreach (Cookie missingCookie in missingCookies)
                    {
                        // Cookies are added one by one for the same uri; a cookie the store
                        // rejects throws and stops the rest of the loop.
                        CookieHandler.Instance.GetInternalCookieStore().Add(uri, missingCookie, null, true);

                        Log.Verbose("Adding cookie to local CookieStore for Url=" + url + ", Name=" + missingCookie.Name + ", Path=" + missingCookie.Path);
                    }
                }

                // The cookies that were added are returned, or null when no handler answered.
                return missingCookies;
            }
        }


        #endregion
    }
}
