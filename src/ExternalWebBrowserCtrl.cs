/*
 * Hosts a web browser that runs in a separate NwbcBrowserHost.exe process and exposes it to this
 * process as an IWebBrowserCtrl. The host is started with an anonymous pipe on which it writes
 * back a COM moniker name, which is then bound to an IRemoteBrowser; a spare host is started in
 * the background so the next instance with the same settings can reuse it. Callbacks from the
 * remote arrive through a COM connection point and are forwarded as .NET events, most of them
 * posted to the UI dispatcher. Static state ties the instances together: a 500 ms liveness timer,
 * a table of named target frames, the current focus holder and an ordered chain of cookie-store
 * updates that cookie lookups wait on.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Threading;
using dramevel.nw.nwbc.browser_com.implementation.cookies;
using dramevel.nw.nwbc.model.api.runtime;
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
using Microsoft.Win32.SafeHandles;
using mshtml;

namespace dramevel.nw.nwbc.browser.external
{
    /// <summary>
    /// Property reads and method calls go through the RemoteBrowser getter, which yields null once
    /// the remote process is unreachable, so each member falls back to a neutral value or does
    /// nothing instead of throwing.
    /// </summary>
    public class ExternalWebBrowserCtrl : IWebBrowserCtrl, IControlWrapper, INotifyPropertyChanged, ISearchUiHandler, IRemoteBrowserEvents, IRemoteInputGestureTransmitter, IEmulationModeHandler
    {
        /// <summary>
        /// Describes a started host process: the moniker to bind to plus the three start
        /// parameters, which GetExternalBrowser compares to decide whether a pre-started spare can
        /// be reused.
        /// </summary>
        internal class RemoteBrowserData
        {
            internal readonly string Moniker;
            internal readonly string HostedBrowserCtrlClassName;
            internal readonly string UserAgent;
            internal readonly int UiTimeout;

            internal RemoteBrowserData(string moniker, string hostedBrowserCtrlClassName, string userAgent, int uiTimeout)
            {
                this.Moniker = moniker;
                this.HostedBrowserCtrlClassName = hostedBrowserCtrlClassName;
                this.UserAgent = userAgent;
                this.UiTimeout = uiTimeout;
            }
        }

        /// <summary>
        /// Maps a target frame name to the instance registered under it by
        /// OnTryNavigateInExistingFrame; an entry is removed by Dispose only when it still points
        /// at the disposing instance.
        /// </summary>
        private static Dictionary<string, ExternalWebBrowserCtrl> _namedInstances = new Dictionary<string, ExternalWebBrowserCtrl>();

        /// <summary>
        /// Serialises the focus hand-over in _remoteBrowserHost_SetFocus so that the remote of at
        /// most one instance ends up with FocusRequested set.
        /// </summary>
        private static object _lastFocusRequesterLock = new object();

        /// <summary>
        /// Instances watched by the liveness timer and updated by
        /// UpdateTraceLevelForRunningInstances; the list itself is used as the lock object.
        /// </summary>
        private static List<ExternalWebBrowserCtrl> _observedInstances = new List<ExternalWebBrowserCtrl>();

        /// <summary>
        /// Tail of the chain of cookie-store updates built by OnResourceDownloaded; it starts as an
        /// already finished task so the first continuation runs at once.
        /// </summary>
        private static Task _latestCookieStoreUpdate = Task.Run(() => { });

        /// <summary>
        /// Guards the read and replacement of <see cref="_latestCookieStoreUpdate"/>.
        /// </summary>
        private static object _latestCookieStoreUpdateLock = new object();

        /// <summary>
        /// Raw COM reference; read it through the RemoteBrowser property, which clears it when the
        /// remote no longer answers.
        /// </summary>
        private IRemoteBrowser _remoteBrowser;

        /// <summary>
        /// Window-side host of the remote main window; it is created only by the first constructor,
        /// so it stays null for instances built for an opener.
        /// </summary>
        private RemoteBrowserHost _remoteBrowserHost;

        /// <summary>
        /// Dispatcher used for every handler that must run on the UI thread; taken from the host,
        /// or passed in by the opener constructor.
        /// </summary>
        private Dispatcher _ui;

        /// <summary>
        /// Moniker name of the remote browser object; other instances pass it to their remote as
        /// OpenerMonikerName.
        /// </summary>
        private string _remoteBrowserMonikerName;

        /// <summary>
        /// Connection point of the remote for IRemoteBrowserEvents; used with the cookie below to
        /// unadvise in StopEventSink.
        /// </summary>
        private IConnectionPoint connectionPoint;

        /// <summary>
        /// Advise cookie returned by the connection point, not an HTTP cookie; -1 means no sink was
        /// registered, so StopEventSink skips the unadvise.
        /// </summary>
        private int cookie = -1;


        /// <summary>
        /// The control that opened this one; see the Opener property for how it is handed to the
        /// remote.
        /// </summary>
        private IWebBrowserCtrl _opener;
        /// <summary>
        /// Local RemoteBrowser wrapper around a non-external opener, whose moniker is given to the
        /// remote; the field keeps the wrapper referenced by this instance.
        /// </summary>
        private RemoteBrowser _internalOpenerStub;

        private string _targetFrameName;
        private object _activeX;
        private IWebDebugTools _debugTools;

        /// <summary>
        /// Set at the end of Dispose; the liveness timer, trace updates and the crash path of the
        /// RemoteBrowser getter check it.
        /// </summary>
        private bool _disposed = false;
        /// <summary>
        /// Set by DisposeRemoteInstance so that the resulting failure of the next remote call is
        /// not logged as a crash.
        /// </summary>
        private bool _disposedWhileblocked = false;
        /// <summary>
        /// Instance whose remote currently holds FocusRequested; shared by all instances and
        /// changed under _lastFocusRequesterLock.
        /// </summary>
        private static ExternalWebBrowserCtrl _lastFocusRequester = null;

        /// <summary>
        /// Spare host started in the background for the next construction; it is consumed or
        /// discarded by GetExternalBrowser.
        /// </summary>
        private static RemoteBrowserData _cachedExternalBrowser;
        /// <summary>
        /// Background task that starts the spare; GetExternalBrowser waits for it before reading
        /// _cachedExternalBrowser.
        /// </summary>
        private static Task _latestBrowserCreatorTask;

        /// <summary>
        /// Single timer shared by all instances, created on the dispatcher of the first instance
        /// that starts a pulse check.
        /// </summary>
        private static DispatcherTimer _pulseCheck;

        /// <summary>
        /// Starts or reuses a host process, binds to its remote browser, configures it, wraps its
        /// main window in a RemoteBrowserHost and subscribes to its events. If no host answers or
        /// the bind yields null, the instance stays disconnected and every member uses its
        /// fallback.
        /// </summary>
        public ExternalWebBrowserCtrl(string hostedBrowserCtrlClassName, string userAgent, int uiTimeout = 10, bool useOriginalUserAgentForStandardmodes = false)
        {
            using (new Footprint<Browser>())
            {
                // With a debugger attached the UI timeout becomes 3600 seconds instead of
                // uiTimeout, so a process paused at a breakpoint is not treated as blocked; this
                // value is also part of the cache key for the spare host.
                RemoteBrowserData remoteBrowserData = GetExternalBrowser(hostedBrowserCtrlClassName, userAgent, Debugger.IsAttached ? 3600 : uiTimeout);
                if (remoteBrowserData != null)
                {
                    _remoteBrowserMonikerName = remoteBrowserData.Moniker;
                    // Binds to the COM object that the host registered under the moniker name it
                    // wrote to the pipe.
                    _remoteBrowser = (IRemoteBrowser)Marshal.BindToMoniker(_remoteBrowserMonikerName);
                    if (_remoteBrowser == null)
                    {
                        Log<Browser>.Error($"Could not bind to RemoteBrowser Moniker: {_remoteBrowserMonikerName}");
                        return;
                    }
                    RemoteBrowser.SetTraceLevel((int)LogInfrastructure.TraceLevel, HttpInterceptor.Instance.TraceMode);
                    RemoteBrowser.EnableEmulationModeInjection = HttpInterceptor.Instance.EmulationModeInjectionEnabled;
                    RemoteBrowser.SetCacheLocation(CacheManagerFactory.CacheLocation);
                    RemoteBrowser.UseOriginalUserAgentForStandardmodes = useOriginalUserAgentForStandardmodes;
                    // The host needs the remote's main window handle, so it is created only after
                    // the remote is configured; the handlers then route tab and focus requests
                    // back into the remote.
                    _remoteBrowserHost = new RemoteBrowserHost(RemoteBrowser.MainWindowHandle);
                    _remoteBrowserHost.TabIn += _remoteBrowserHost_TabIn;
                    _remoteBrowserHost.SetFocus += _remoteBrowserHost_SetFocus;
                    // All UI-thread work of this instance, including the shared timer if this is
                    // the first instance, runs on the host's dispatcher.
                    _ui = _remoteBrowserHost.Dispatcher;

                    // The event sink is registered before the pulse check starts, so callbacks
                    // from the remote are received as soon as the instance is observed.
                    StartEventSink();
                    StartPulseCheck();
                }
            }
        }

        /// <summary>
        /// Binds to a remote browser that already exists, given by its moniker, and uses the
        /// caller's dispatcher. No host window, pulse check or remote configuration is set up, and
        /// Dispose does not dispose this remote because it has no host.
        /// </summary>
        public ExternalWebBrowserCtrl(string remoteBrowserMonikerName, Dispatcher dispatcher)
        {
            using (new Footprint<Browser>(null, " for Opener"))
            {
                _remoteBrowserMonikerName = remoteBrowserMonikerName;
                _remoteBrowser = (IRemoteBrowser)Marshal.BindToMoniker(_remoteBrowserMonikerName);
                // Reading RemoteBrowser here probes the fresh reference, so a moniker that binds
                // to a dead object leaves the instance without an event sink.
                if (RemoteBrowser != null)
                {
                    _ui = dispatcher;
                    StartEventSink();
                }
            }
        }

        /// <summary>
        /// Moves keyboard focus from the host window into the remote page; returns false when the
        /// remote is gone, so the traversal continues elsewhere.
        /// </summary>
        private bool _remoteBrowserHost_TabIn(TraversalRequest request)
        {
            return RemoteBrowser?.TabInto(request) ?? false;
        }

        /// <summary>
        /// Hands the focus request to this instance: the flag is cleared on the previous holder's
        /// remote and set on this one. If this remote is gone the holder becomes null, so no remote
        /// keeps a stale request.
        /// </summary>
        private void _remoteBrowserHost_SetFocus()
        {
            lock(_lastFocusRequesterLock)
            {
                if (_lastFocusRequester?.RemoteBrowser != null)
                {
                    _lastFocusRequester.RemoteBrowser.FocusRequested = false;
                }
                if (RemoteBrowser != null)
                {
                    RemoteBrowser.FocusRequested = true;
                    _lastFocusRequester = this;
                }
                else
                {
                    _lastFocusRequester = null;
                }
            }
        }

        /// <summary>
        /// Returns the data of a running host for the given settings. It first waits for the
        /// previous background start, reuses the spare only if class name, user agent and timeout
        /// all match, and otherwise disposes the spare's remote. Either way the cache is cleared, a
        /// host is started synchronously if nothing was reused, and a new spare is started in the
        /// background for the next call. Example: two constructions with the same settings; the
        /// second takes the spare started after the first and triggers another spare.
        /// </summary>
        private static RemoteBrowserData GetExternalBrowser(string hostedBrowserCtrlClassName, string userAgent, int uiTimeout)
        {
            using (new Footprint<Browser>())
            {
                RemoteBrowserData externalBrowser = null;
                // Null only before the first construction, so the first instance always starts its
                // host synchronously.
                if (_latestBrowserCreatorTask != null)
                {
                    _latestBrowserCreatorTask.Wait();
                    if (_cachedExternalBrowser != null)
                    {
                        // All three values must match because they were passed to the host on its
                        // command line; a spare started with another user agent cannot be
                        // reconfigured.
                        if (_cachedExternalBrowser.HostedBrowserCtrlClassName == hostedBrowserCtrlClassName && _cachedExternalBrowser.UserAgent == userAgent && _cachedExternalBrowser.UiTimeout == uiTimeout)
                        {
                            externalBrowser = _cachedExternalBrowser;
                        }
                        else
                        {
                            // A mismatched spare is bound and disposed so that its host does not
                            // keep running unused.
                            IRemoteBrowser outdatedRunningCachedBrowser = (IRemoteBrowser)Marshal.BindToMoniker(_cachedExternalBrowser.Moniker);
                            if (outdatedRunningCachedBrowser == null)
                            {
                                Log<Browser>.Warn($"Could not bind to outdated cached RemoteBrowser Moniker: {_cachedExternalBrowser.Moniker}");
                            }
                            outdatedRunningCachedBrowser?.Dispose();
                        }
                        // Cleared in both branches so that a spare is handed out at most once.
                        _cachedExternalBrowser = null;
                    }
                }
                if (externalBrowser == null)
                {
                    // Runs when there was no spare, the spare did not match, or its background
                    // start returned null.
                    externalBrowser = StartExternalBrowser(hostedBrowserCtrlClassName, userAgent, uiTimeout);
                }
                // Starts the next spare on the thread pool. A failed start leaves the cache empty,
                // and the next call then starts its host synchronously.
                _latestBrowserCreatorTask = Task.Run(() =>
                {
                    RemoteBrowserData newCachedBrowser = StartExternalBrowser(hostedBrowserCtrlClassName, userAgent, uiTimeout);
                    if (newCachedBrowser != null)
                    {
                        _cachedExternalBrowser = newCachedBrowser;
                    }
                });
                return externalBrowser;
            }
        }

        /// <summary>
        /// Escapes a value for a double-quoted command-line argument following the Windows
        /// argument-parsing rules; null becomes an empty string. Example: a"b becomes a\"b, x\"y
        /// becomes x\\\"y, and C:\dir\ becomes C:\dir\\ so the closing quote added by the caller is
        /// not escaped.
        /// </summary>
        private static string EscapeArgument(string value)
        {
            if (value == null)
            {
                return "";
            }
            // Each quote gets a preceding backslash, and any backslashes directly before it are
            // doubled so they stay literal.
            string escaped = Regex.Replace(value, @"(\\*)""", @"$1$1\""");
            // Trailing backslashes are doubled because they are followed by the closing quote that
            // StartExternalBrowser appends.
            return Regex.Replace(escaped, @"(\\+)$", @"$1$1");
        }

        /// <summary>
        /// Starts NwbcBrowserHost.exe and reads one line from an anonymous pipe: either the moniker
        /// name of its remote browser or a line beginning with "Exception:". Returns the data for a
        /// moniker, or null when the host wrote an exception, nothing or the read failed.
        /// </summary>
        private static RemoteBrowserData StartExternalBrowser(string hostedBrowserCtrlClassName, string userAgent, int uiTimeout)
        {
            using (new Footprint<Browser>())
            {
                string remoteBrowserMonikerName = null;
                // Inheritable so that the child process can open the client end of the pipe from
                // the handle passed on its command line.
                using (AnonymousPipeServerStream serverStream = new AnonymousPipeServerStream(PipeDirection.In, HandleInheritability.Inheritable))
                {
                    Process hostProcess = new Process();
                    hostProcess.StartInfo.FileName = "NwbcBrowserHost.exe";
                    // Arguments in order: pipe client handle, this process id, then class name,
                    // user agent and UI timeout, each quoted. Example: handle 1234, process 5678,
                    // timeout 10 gives 1234 5678 "class" "agent" "10".
                    hostProcess.StartInfo.Arguments = serverStream.GetClientHandleAsString() + " " + Process.GetCurrentProcess().Id + " \"" + EscapeArgument(hostedBrowserCtrlClassName) + "\" \"" + EscapeArgument(userAgent) + "\" \"" + uiTimeout + "\"";
                    hostProcess.StartInfo.UseShellExecute = false;

                    hostProcess.Start();
                    // Only releases the Process object; the started host keeps running.
                    hostProcess.Dispose();

                    // Closes this process's copy of the client handle so that the read below sees
                    // end of stream when the host closes its end, rather than blocking forever.
                    serverStream.DisposeLocalCopyOfClientHandle();

                    try
                    {
                        using (StreamReader streamReader = new StreamReader(serverStream))
                        {
                            // Blocks until the host writes its first line or closes the pipe; a
                            // closed pipe without data yields null.
                            remoteBrowserMonikerName = streamReader.ReadLine();
                        }
                    }
                    catch (IOException e)
                    {
                        Log.Error("Pipe read error: " + e.Message);
                    }
                }
                if (remoteBrowserMonikerName.IsSet())
                {
                    // The host reports startup failures on the same pipe, prefixed with
                    // "Exception:"; the remainder is logged and null is returned.
                    if (remoteBrowserMonikerName.StartsWith("Exception:"))
                    {
                        Log<Browser>.Error("Error in NwbcBrowserHost.exe at startup: " + remoteBrowserMonikerName.Substring("Exception:".Length));
                    }
                    else
                    {
                        return new RemoteBrowserData(remoteBrowserMonikerName, hostedBrowserCtrlClassName, userAgent, uiTimeout);
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Subscribes this object to the remote's IRemoteBrowserEvents connection point; the remote
        /// then calls the On… methods below. Must run before StopEventSink so that the stored
        /// cookie is valid.
        /// </summary>
        private void StartEventSink()
        {
            using (new Footprint<Browser>())
            {
                if (RemoteBrowser != null)
                {
                    IConnectionPointContainer cpc = (IConnectionPointContainer)RemoteBrowser;
                    Guid riid = typeof(IRemoteBrowserEvents).GUID;
                    cpc.FindConnectionPoint(ref riid, out connectionPoint);
                    // Stores the advise cookie that StopEventSink needs to unsubscribe.
                    connectionPoint.Advise(this, out cookie);
                }
            }
        }

        /// <summary>
        /// Unsubscribes the event sink; failures are ignored because the remote process may already
        /// be gone.
        /// </summary>
        private void StopEventSink()
        {
            using (new Footprint<Browser>())
            {
                try
                {
                    if (cookie != -1)
                    {
                        connectionPoint.Unadvise(cookie);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Creates the shared liveness timer once, on the dispatcher of the calling instance, then
        /// adds this instance to the observed list.
        /// </summary>
        private void StartPulseCheck()
        {
            if (_pulseCheck == null)
            {
                // Every 500 ms at background priority each undisposed instance is asked whether
                // its remote is alive. An instance is removed only when IsAlive answers false; if
                // the call throws, the getter raises InstanceCrashed and the null result keeps the
                // instance in the list.
                _pulseCheck = new DispatcherTimer(TimeSpan.FromMilliseconds(500), DispatcherPriority.Background, (sender, evArgs) =>
                {
                    lock (_observedInstances)
                    {
                        // Walks backwards so that RemoveAt does not shift entries that are still
                        // to be checked.
                        for (int i = _observedInstances.Count - 1; i >= 0; --i)
                        {
                            if (!_observedInstances[i]._disposed)
                            {
                                if (_observedInstances[i].RemoteBrowser?.IsAlive == false)
                                {
                                    // RemoteInstance has been crashed, remove it from list!
                                    _observedInstances.RemoveAt(i);
                                }
                            }
                        }
                    }
                }, _ui);
                _pulseCheck.Start();
            }
            // Observation starts only after a host exists, which is why the opener constructor
            // never adds its instance here.
            lock (_observedInstances)
            {
                _observedInstances.Add(this);
            }
        }

        /// <summary>
        /// Pushes the current trace level and trace mode to the remote of each observed, undisposed
        /// instance, so a level change also reaches hosts already running.
        /// </summary>
        public static void UpdateTraceLevelForRunningInstances()
        {
            lock (_observedInstances)
            {
                for (int i = _observedInstances.Count - 1; i >= 0; --i)
                {
                    if (!_observedInstances[i]._disposed)
                    {
                        _observedInstances[i].RemoteBrowser?.SetTraceLevel((int)LogInfrastructure.TraceLevel, HttpInterceptor.Instance.TraceMode);
                    }
                }
            }
        }
        #region Properties

        /// <summary>
        /// Returns the remote browser, or null once it is found unreachable. Each read makes a
        /// cheap IsAlive call to detect a dead remote; the first failure clears the reference, and
        /// unless the instance was disposed it posts InstanceCrashed to the UI thread. Later reads
        /// return null without raising the event again.
        /// </summary>
        public IRemoteBrowser RemoteBrowser
        {
            get
            {
                try
                {
                    // The result is discarded; the call only shows whether the COM reference still
                    // reaches a live process.
                    _ = _remoteBrowser?.IsAlive;
                }
                catch (Exception e)
                {
                    // Cleared before raising the event so that handlers reading RemoteBrowser see
                    // null rather than probing the dead object again.
                    _remoteBrowser = null;
                    if (!_disposed)
                    {
                        if (!_disposedWhileblocked)
                        {
                            Log<Browser>.LogException(e, "Try to access remote browser instance which has probably crashed.");
                        }
                        // Posted asynchronously because this getter can run on any thread,
                        // including inside COM callbacks.
                        _ui.BeginInvoke((MethodInvoker)(() => InstanceCrashed?.Invoke(this, new EventArgs())));
                    }
                    else
                    {
                        Log<Browser>.Verbose("Try to access remote browser instance which was already disposed. Stacktrace:\n" + e.StackTrace);
                    }
                }
                return _remoteBrowser;
            }
        }

        internal string RemoteBrowserMonikerName
        {
            get { return _remoteBrowserMonikerName; }
        }

        public string BrowserEngine
        {
            // Each of the read-through properties below returns a fixed fallback when the remote
            // is gone.
            get { return RemoteBrowser?.BrowserEngine ?? "External (Disconnected)"; }
        }

        public string BrowserVersion
        {
            // When disconnected, the version of the installed Internet Explorer is reported
            // instead.
            get { return RemoteBrowser?.BrowserVersion ?? BasicSystemInformation.InstalledInternetExplorer; }
        }

        public bool CanGoBack
        {
            get { return RemoteBrowser?.CanGoBack ?? false; }
        }


        public bool Busy
        {
            get { return RemoteBrowser?.Busy ?? false; }
        }

        /// <summary>
        /// Stored only; nothing in this class reads it.
        /// </summary>
        public object Canvas { get; set; }

        /// <summary>
        /// The host window is what the caller places in its layout; it is null for instances built
        /// for an opener.
        /// </summary>
        public object Control
        {
            get { return _remoteBrowserHost; }
        }

        /// <summary>
        /// Creates the debug tools lazily from the remote's DebugToolsType, a string of the form
        /// assembly|type. Creation is attempted again on a later read as long as it has not
        /// produced an instance.
        /// </summary>
        public IWebDebugTools DebugTools
        {
            get
            {
                if (_debugTools == null)
                {
                    using (new Footprint<Browser>("Create DebugTools."))
                    {
                        // A null type string or one without exactly one separator leaves the debug
                        // tools null.
                        if (RemoteBrowser?.DebugToolsType?.Split('|') is string[] debugToolsTypeParts
                            && debugToolsTypeParts.Length == 2)
                        {
                            // Since the assembly may not be loaded yet, we have to load it first
                            Assembly debugToolsIE = Assembly.Load(debugToolsTypeParts[0]);

                            // Now we can get the type
                            Type debugToolsIEType = debugToolsIE?.GetType(debugToolsTypeParts[1]);
                            if (debugToolsIEType != null)
                            {
                                // The type must have a constructor taking this control; the
                                // instance is kept only if it implements IWebDebugTools.
                                _debugTools = Activator.CreateInstance(debugToolsIEType, this) as IWebDebugTools;
                            }
                            // The new tools are bound to the current document right away; later
                            // documents are bound by External_ScriptObjectAvailable after a
                            // refresh and by OnDomContentLoaded.
                            if (_debugTools != null)
                            {
                                _debugTools.NativeDocument = Document;
                                _debugTools.InvalidateDocument();
                            }
                        }
                    }
                }
                return _debugTools;
            }
        }

        public bool DisplayDeveloperTools { get; set; }

        public string DocumentTitle
        {
            get { return RemoteBrowser?.DocumentTitle ?? ""; }
        }

        public bool EnableElementEvents
        {
            get { return RemoteBrowser?.EnableElementEvents ?? false; }
            set
            {
                if (RemoteBrowser != null)
                {
                    RemoteBrowser.EnableElementEvents = value;
                }
            }
        }

        public bool IgnoreScriptErrors
        {
            get { return RemoteBrowser?.IgnoreScriptErrors ?? false; }
            set
            {
                if (RemoteBrowser != null)
                {
                    RemoteBrowser.IgnoreScriptErrors = value;
                }
            }
        }

        private IHTMLDocument _document;
        private string _currentdocumentMonikerName;
        /// <summary>
        /// Returns the remote's current HTML document. It binds a new document only when the remote
        /// reports a different moniker name, so repeated reads on one page reuse the bound object;
        /// an empty or missing name gives null.
        /// </summary>
        internal IHTMLDocument Document
        {
            get
            {
                string docMonikerName = RemoteBrowser?.DocumentMonikerName;

                // A disconnected remote gives a null name, which also counts as a change and
                // clears the document.
                if (docMonikerName != _currentdocumentMonikerName)
                {
                    _currentdocumentMonikerName = docMonikerName;
                    // The document is reached through its own moniker, separate from the remote
                    // browser object.
                    if (docMonikerName.IsSet())
                    {
                        _document = Marshal.BindToMoniker(docMonikerName) as IHTMLDocument;
                    }
                    else
                    {
                        _document = null;
                    }
                }
                return _document;
            }
        }

        public object JavascriptObject
        {
            get { return Document?.Script; }
        }

        public string LocationUrl
        {
            get { return RemoteBrowser?.LocationUrl ?? ""; }
        }

        /// <summary>
        /// Passes the opener to the remote as a moniker name. Another external control already has
        /// one; any other control is wrapped in a local RemoteBrowser stub whose moniker is
        /// published. Setting the same value again does nothing, and setting null only clears the
        /// local field.
        /// </summary>
        public IWebBrowserCtrl Opener
        {
            get { return _opener; }
            set
            {
                if (value != _opener)
                {
                    _opener = value;
                    if (_opener != null)
                    {
                        ExternalWebBrowserCtrl externalOpener = _opener as ExternalWebBrowserCtrl;
                        // An external control without a moniker name is treated like an in-process
                        // opener and goes through the stub.
                        if (externalOpener != null && externalOpener.RemoteBrowserMonikerName.IsSet())
                        { // it is another external browser
                            if (RemoteBrowser != null)
                            {
                                RemoteBrowser.OpenerMonikerName = externalOpener.RemoteBrowserMonikerName;
                            }
                        }
                        else
                        {
                            // The stub is built with this instance's dispatcher, so the opener is
                            // called back on this UI thread.
                            _internalOpenerStub = new RemoteBrowser(_opener, _ui);
                            if (RemoteBrowser != null)
                            {
                                RemoteBrowser.OpenerMonikerName = Native.GetMonikerNameForRemotableObject(_internalOpenerStub);
                            }
                        }
                    }
                }
            }
        }

        public int OpticalZoom
        {
            get { return RemoteBrowser?.OpticalZoom ?? 100; }
            set
            {
                Log<Browser>.Verbose("ExternalWebBrowserCtrl: Set Optical Zoom to " + value);
                if (RemoteBrowser != null)
                {
                    RemoteBrowser.OpticalZoom = value;
                }
            }
        }

        /// <summary>
        /// The remote reports the state as an enum member name, which is parsed back into
        /// WebBrowserReadyState; Enum.Parse throws on a name the enum does not have.
        /// </summary>
        public WebBrowserReadyState ReadyState
        {
            get
            {
                string readyState = RemoteBrowser?.ReadyState;
                if (!readyState.IsSet())
                {
                    return WebBrowserReadyState.Uninitialized;
                }
                else
                {
                    // Example: the string Complete becomes WebBrowserReadyState.Complete.
                    return (WebBrowserReadyState)Enum.Parse(typeof(WebBrowserReadyState), readyState);
                }
            }
        }

        public SecurityEncryptionLevel SecurityLevel
        {
            // The disconnected fallback is SSLMixed.
            get { return RemoteBrowser?.SecurityLevel ?? SecurityEncryptionLevel.SSLMixed; }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Binds to the native browser object once and keeps it until Dispose clears it, even if
        /// the remote later goes away.
        /// </summary>
        public object ActiveX
        {
            get
            {
                if (_activeX == null)
                {
                    if (RemoteBrowser?.NativeBrowserMonikerName != null)
                    {
                        Log<Browser>.Verbose("ExternalWebBrowserCtrl: Bind to ActiveX");
                        _activeX = Marshal.BindToMoniker(RemoteBrowser.NativeBrowserMonikerName);
                    }
                }
                return _activeX;
            }
        }

        public FontSize FontSize
        {
            set
            {
                if (RemoteBrowser != null)
                {
                    RemoteBrowser.FontSize = value;
                }
            }
        }

        /// <summary>
        /// Tears down in a fixed order: the event sink is removed first so that no callback arrives
        /// during teardown, then focus and leave-page state, the host and the remote, the
        /// window.external subscription, the frame-name registration and the liveness entry.
        /// _disposed is set last.
        /// </summary>
        public void Dispose()
        {
            using (new Footprint<Browser>())
            {
                // Called even when no sink was registered; the -1 cookie check makes it do
                // nothing.
                StopEventSink();
                if (_remoteBrowserHost != null)
                {
                    _remoteBrowserHost.TabIn -= _remoteBrowserHost_TabIn;
                    _remoteBrowserHost.SetFocus -= _remoteBrowserHost_SetFocus;
                    if (_lastFocusRequester == this)
                    {
                        _lastFocusRequester = null;
                    }
                    // Clearing the callback makes any OnTryLeaveComplete still queued on the
                    // dispatcher do nothing.
                    _tryLeavePagecompletedCallback = null;
                    _remoteBrowserHost.Dispose();
                    _remoteBrowserHost = null;
                    // Remote, document and native object are released only inside this block,
                    // which runs only for instances that own a host.
                    RemoteBrowser?.Dispose();
                    _remoteBrowser = null;
                    _document = null;
                    _activeX = null;
                }
                UnsubscribeEventhandlerFromWindowExternal();
                // The name is removed only if it still maps to this instance, so another instance
                // registered under the same name keeps its entry.
                lock (_namedInstances)
                {
                    if (_targetFrameName != null && _namedInstances.ContainsKey(_targetFrameName) && _namedInstances[_targetFrameName] == this)
                    {
                        _namedInstances.Remove(_targetFrameName);
                    }
                }
                lock (_observedInstances)
                {
                    _observedInstances.Remove(this);
                }
                _disposed = true;
            }
        }

        /// <summary>
        /// Kills the remote while it blocks the UI; exceptions are swallowed because the remote may
        /// not answer. The reference is not cleared, so the next RemoteBrowser read hits the dead
        /// object and raises InstanceCrashed without logging it.
        /// </summary>
        public void DisposeRemoteInstance()
        {
            Log<Browser>.Verbose("Disposing UI-blocking instance of external browser.");
            try
            {
                // Set before the dispose call so that the flag is already in place if another
                // thread reads RemoteBrowser meanwhile.
                _disposedWhileblocked = true;
                _remoteBrowser?.Dispose();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the remote's result, or a failed JavascriptResponse when the remote is gone, so
        /// callers never get null.
        /// </summary>
        public IJavascriptResponse EvaluateScript(string name, object[] parameters)
        {
            Log<Browser>.Verbose("ExternalWebBrowserCtrl: Call of EvaluateScript()");
            IJavascriptResponse response = RemoteBrowser?.EvaluateScript(name, parameters);
            if (response == null)
            {
                response = new JavascriptResponse(false, "Remote browser instance destroyed.");
            }
            return response;
        }

        /// <summary>
        /// Runs the same call as EvaluateScript on a thread pool thread; the remote call itself
        /// stays synchronous there.
        /// </summary>
        public Task<IJavascriptResponse> EvaluateScriptAsync(string name, object[] parameters)
        {
            Log<Browser>.Verbose("ExternalWebBrowserCtrl: Call of EvaluateScriptAsync()");
            return Task.Run(() => {
                IJavascriptResponse response = RemoteBrowser?.EvaluateScript(name, parameters);
                if (response == null)
                {
                    response = new JavascriptResponse(false, "Remote browser instance destroyed.");
                }
                return response;
            });
        }

        public void ExecuteScript(string script)
        {
            Log<Browser>.Verbose("ExternalWebBrowserCtrl: Call of ExecuteScript()");
            RemoteBrowser?.ExecuteScript(script);
        }

        /// <summary>
        /// Reads the text synchronously on the calling thread and only wraps the result in a task.
        /// Any exception gives an empty string instead of a faulted task.
        /// </summary>
        public Task<string> GetDocumentTextAsync()
        {
            Log<Browser>.Verbose("ExternalWebBrowserCtrl: Call of GetDocumentTextAsync()");
            string documentText = "";
            try
            {
                documentText = RemoteBrowser?.GetDocumentText() ?? "";
            }
            catch (Exception)
            {
                // Do nothing.
            }
            // The task returns a value that is already computed, so awaiting it does not wait for
            // the remote.
            return Task.Run(() => { return documentText; });
        }

        public IJavascriptResponse InvokeJsObjectMethod(object jsObject, string methodName, object[] methodParams)
        {
            Log<Browser>.Verbose("ExternalWebBrowserCtrl: Call of InvokeJsObjectMethod()");
            IJavascriptResponse response = this.RemoteBrowser?.InvokeJsObjectMethod(jsObject, methodName, methodParams);
            if (response == null)
            {
                response = new JavascriptResponse(false, "Remote browser instance destroyed.");
            }
            return response;
        }

        public void Navigate(INavigateData navData)
        {
            Log<Browser>.Verbose("ExternalWebBrowserCtrl: Call of Navigate()");
            RemoteBrowser?.Navigate(navData);
        }

        public void Navigate(string urlString)
        {
            Log<Browser>.Verbose("ExternalWebBrowserCtrl: Call of Navigate()");
            RemoteBrowser?.Navigate(urlString);
        }

        /// <summary>
        /// Set by Refresh and cleared by External_ScriptObjectAvailable, so that the first new
        /// script object after a refresh rebinds the debug tools.
        /// </summary>
        private bool _refreshing = false;

        public void Refresh(bool completely)
        {
            Log<Browser>.Verbose("ExternalWebBrowserCtrl: Call of Refresh()");
            // Set before the call so that it is in place before the reloaded page raises its
            // script-object event.
            _refreshing = true;
            RemoteBrowser?.Refresh(completely);
        }

        public void Back()
        {
            Log<Browser>.Verbose("ExternalWebBrowserCtrl: Call of Back()");
            RemoteBrowser?.Back();
        }

        /// <summary>
        /// The IWindowExternal currently subscribed to, kept so that it can be unsubscribed on
        /// replacement and in Dispose.
        /// </summary>
        private IWindowExternal _lastSetWindowExternal = null;
        public void SetExternal(object windowExternal)
        {
            Log<Browser>.Verbose("ExternalWebBrowserCtrl: Call of SetExternal()");
            RemoteBrowser?.SetExternal(windowExternal);
            IWindowExternal newWindowExternal = windowExternal as IWindowExternal;
            // The old subscription is removed before the new one is added, so at most one
            // window.external raises External_ScriptObjectAvailable; objects that are not
            // IWindowExternal are passed to the remote but not subscribed.
            UnsubscribeEventhandlerFromWindowExternal();
            if (newWindowExternal != null)
            {
                newWindowExternal.ScriptObjectAvailable += External_ScriptObjectAvailable;
                _lastSetWindowExternal = newWindowExternal;
            }
        }

        private void UnsubscribeEventhandlerFromWindowExternal()
        {
            if (_lastSetWindowExternal != null)
            {
                _lastSetWindowExternal.ScriptObjectAvailable -= External_ScriptObjectAvailable;
                _lastSetWindowExternal = null;
            }
        }

        /// <summary>
        /// Script run on every new script object. It defines EPCM_ExtProcessWrapper, whose methods
        /// forward to window.external.epcm, and replaces the global EPCM with it only when EPCM
        /// exists and has the same string form as window.external.epcm. In the two subscribe
        /// methods, arguments equal to the page's window object are replaced with undefined before
        /// forwarding.
        /// </summary>
        const string InjectEpcmExtProcessWrapperScript =
            "function EPCM_ExtProcessWrapper () {\n" +
            "var epcm = window.external.epcm\n" +
            "this.epcm  = epcm;\n" +
            "this.dsm = epcm.dsm;\n" +
            "this.OTHER = epcm.OTHER;\n" +
            "this.MSIE = epcm.MSIE;\n" +
            "this.NETSCAPE = epcm.NETSCAPE;\n" +
            "this.MOZILLA = epcm.MOZILLA;\n" +
            "this.OPERA = epcm.OPERA\n" +
            "this.NOKIA = epcm.NOKIA;\n" +
            "this.UP = epcm.UP;\n" +
            "this.ERICSSON = epcm.ERICSSON;\n" +
            "this.MSPIE = epcm.MSPIE\n" +
            "this.PALM = epcm.PALM\n" +
            "}\n" +
            "EPCM_ExtProcessWrapper.prototype.getNwbcFeatureBits = function() { return this.epcm.getNwbcFeatureBits();}\n" +
            "EPCM_ExtProcessWrapper.prototype.getVersion = function() { return this.epcm.getVersion();}\n" +
            "EPCM_ExtProcessWrapper.prototype.getLevel = function() { return this.epcm.getLevel();}\n" +
            "EPCM_ExtProcessWrapper.prototype.getUAType = function() { return this.epcm.getUAType();}\n" +
            "EPCM_ExtProcessWrapper.prototype.getUAVersion = function() { return this.epcm.getUAVersion();}\n" +
            "EPCM_ExtProcessWrapper.prototype.getUAPlatform = function() { return this.epcm.getUAPlatform();}\n" +
            "EPCM_ExtProcessWrapper.prototype.getInstanceId = function() { return this.epcm.getInstanceId();}\n" +
            "EPCM_ExtProcessWrapper.prototype.getUniqueWindowId = function() { return this.epcm.getUniqueWindowId();}\n" +
            "EPCM_ExtProcessWrapper.prototype.relaxDocumentDomain = function() { this.epcm.relaxDocumentDomain();}\n" +
            "EPCM_ExtProcessWrapper.prototype.getGlobalHistory = function() { return this.epcm.getGlobalHistory();}\n" +
            "EPCM_ExtProcessWrapper.prototype.raiseEvent = function(nameSpace,  name,  parameters,  sourceId,  bReturnResult,  pReturnResult) { this.epcm.raiseEvent(nameSpace,  name,  parameters,  sourceId,  bReturnResult,  pReturnResult);}\n" +
            "EPCM_ExtProcessWrapper.prototype.RaiseHistoricalEvent = function(nameSpace,  name) { this.epcm.RaiseHistoricalEvent(nameSpace,  name);}\n" +
            "EPCM_ExtProcessWrapper.prototype.raiseEventLocal = function(nameSpace, name, parameters, sourceId, pReturnResult) { this.epcm.raiseEventLocal(nameSpace, name, parameters, sourceId, pReturnResult);}\n" +
            "EPCM_ExtProcessWrapper.prototype.unsubscribeEvent = function(nameSpace, name, eventListenerId) { this.epcm.unsubscribeEvent(nameSpace, name, eventListenerId);}\n" +
            "EPCM_ExtProcessWrapper.prototype.raiseOpenerEvent = function(nameSpace, name, parameters, sourceId) { this.epcm.raiseOpenerEvent(nameSpace, name, parameters, sourceId);}\n" +
            "EPCM_ExtProcessWrapper.prototype.receiveEvent = function(nameSpace,  name,  parameters) { this.epcm.receiveEvent(nameSpace,  name,  parameters);}\n" +
            "EPCM_ExtProcessWrapper.prototype.receiveOpenerEvent = function(nameSpace,  name,  parameters, sourceId) { this.epcm.receiveOpenerEvent(nameSpace,  name,  parameters, sourceId);}\n" +
            "EPCM_ExtProcessWrapper.prototype.receiveOriginalOpenerEvent = function(nameSpace,  name,  parameters, sourceId) { this.epcm.receiveOriginalOpenerEvent(nameSpace,  name,  parameters, sourceId);}\n" +
            "EPCM_ExtProcessWrapper.prototype.storeClientData = function(nameSpace,  name,  value) { this.epcm.storeClientData(nameSpace,  name,  value);}\n" +
            "EPCM_ExtProcessWrapper.prototype.loadClientData = function(nameSpace,  name) { return this.epcm.loadClientData(nameSpace,  name);}\n" +
            "EPCM_ExtProcessWrapper.prototype.deleteClientData = function(nameSpace,  name) { this.epcm.deleteClientData(nameSpace,  name);}\n" +
            "EPCM_ExtProcessWrapper.prototype.setDirty = function(dirty) { this.epcm.setDirty(dirty);}\n" +
            "EPCM_ExtProcessWrapper.prototype.getDirty = function() { return this.epcm.getDirty();}\n" +
            "EPCM_ExtProcessWrapper.prototype.getLocalDirty = function() { return this.epcm.getLocalDirty();}\n" +
            "EPCM_ExtProcessWrapper.prototype.getGlobalDirty = function() { return this.epcm.getGlobalDirty();}\n" +
            "EPCM_ExtProcessWrapper.prototype.isWorkProtectDirtyInquiry = function() { return this.epcm.isWorkProtectDirtyInquiry();}\n" +
            "EPCM_ExtProcessWrapper.prototype.doNavigate = function(target, mode, winFeatures, winName, history, targetTitle, context, postBodyObj) { return this.epcm.doNavigate(target, mode, winFeatures, winName, history, targetTitle, context, postBodyObj);}\n" +
            "EPCM_ExtProcessWrapper.prototype.doRelativeNavigate = function(basenodename, levelsUp, pnameslist, mode, winFeat, winName, history, addParams, targetTitle, context, postBodyObj) { return this.epcm.doRelativeNavigate(basenodename, levelsUp, pnameslist, mode, winFeat, winName, history, addParams, targetTitle, context, postBodyObj);}\n" +
            "EPCM_ExtProcessWrapper.prototype.doObjBasedNavigate = function(systemAlias, Name, obnParms, methodName, postBodyObj, resolvingMode) { return this.epcm.doObjBasedNavigate(systemAlias, Name, obnParms, methodName, postBodyObj, resolvingMode);}\n" +
            "EPCM_ExtProcessWrapper.prototype.init = function(url) { this.epcm.init(url);}\n" +
            "EPCM_ExtProcessWrapper.prototype.processSession = function(sessInfo, frameRef) { this.epcm.processSession(sessInfo, frameRef);}\n" +
            "EPCM_ExtProcessWrapper.prototype.notifyMonitor = function(sessInfo) { this.epcm.notifyMonitor(sessInfo);}\n" +
            "EPCM_ExtProcessWrapper.prototype.registerSession = function(sessInfo) { this.epcm.registerSession(sessInfo);}\n" +
            "EPCM_ExtProcessWrapper.prototype.removeSessionByGUSID = function(gusid) { this.epcm.removeSessionByGUSID(gusid);}\n" +
            "EPCM_ExtProcessWrapper.prototype.terminateByGUSID = function(gusid) { this.epcm.terminateByGUSID(gusid);}\n" +
            "EPCM_ExtProcessWrapper.prototype.terminateAll = function() { this.epcm.terminateAll();}\n" +
            "EPCM_ExtProcessWrapper.prototype.getAllToArray = function() { return this.epcm.getAllToArray();}\n" +
            "EPCM_ExtProcessWrapper.prototype.getSize = function() { return this.epcm.getSize();}\n" +
            "EPCM_ExtProcessWrapper.prototype.getSAPTop = function() { return this.epcm.getSAPTop();}\n" +
            "EPCM_ExtProcessWrapper.prototype.registerFullKey = function(key, tstamp) { this.epcm.registerFullKey(key, tstamp);}\n" +
            "EPCM_ExtProcessWrapper.prototype.registerSessionKey = function(key) { this.epcm.registerSessionKey(key);}\n" +
            "EPCM_ExtProcessWrapper.prototype.registerAttrKey = function(key) {  this.epcm.registerAttrKey(key);}\n" +
            "EPCM_ExtProcessWrapper.prototype.nwbcSetPopupSize = function(width, height) { this.epcm.nwbcSetPopupSize(width, height);}\n" +
            "EPCM_ExtProcessWrapper.prototype.subscribeEvent = function(nameSpace, name, parA, parB, parC) {\n" +
            " if(parA == window) parA = undefined;\n" +
            " if(parB == window) parB = undefined;\n" +
            " if(parC == window) parC = undefined;\n" +
            " return this.epcm.subscribeEvent(nameSpace, name, parA, parB, parC);\n" +
            "}\n" +
            "EPCM_ExtProcessWrapper.prototype.subscribeEventReliable = function(nameSpace, name, parA, parB, parC) {\n" +
            " if(parA == window) parA = undefined;\n" +
            " if(parB == window) parB = undefined;\n" +
            " if(parC == window) parC = undefined;\n" +
            " return this.epcm.subscribeEventReliable(nameSpace, name, parA, parB, parC);\n" +
            "}\n" +
            "if(typeof EPCM != 'undefined' && typeof window.external.epcm != 'undefined' && EPCM.toString() == window.external.epcm.toString()) EPCM = new EPCM_ExtProcessWrapper()";

        /// <summary>
        /// Called by the subscribed window.external when a page's script object is ready. Raises
        /// ScriptObjectAvailable, injects the wrapper script and, after a refresh, rebinds existing
        /// debug tools to the new document on the UI thread.
        /// </summary>
        private void External_ScriptObjectAvailable(object sender, IWebResourceEventArgs args)
        {
            ScriptObjectAvailable?.Invoke(this, args);
            // The script is injected into each new page, since a navigation or refresh replaces
            // the previous page's scripts.
            ExecuteScript(InjectEpcmExtProcessWrapperScript);
            // Only a refresh sets this flag, so ordinary navigations skip the rebinding here and
            // leave it to OnDomContentLoaded.
            if (_refreshing)
            {
                if (_debugTools != null)
                {
                    _ui.BeginInvoke((MethodInvoker)(() =>
                    {
                        _debugTools.NativeDocument = Document;
                        _debugTools.InvalidateDocument();
                    }));
                }
                _refreshing = false;
            }
        }

        public void Stop()
        {
            Log<Browser>.Verbose("ExternalWebBrowserCtrl: Call of Stop()");
            RemoteBrowser?.Stop();
        }

        private Action<bool> _tryLeavePagecompletedCallback;
        /// <summary>
        /// Asks the remote whether the page may be left; the answer arrives later through
        /// OnTryLeaveComplete. Without a remote the callback runs at once with true. Only one
        /// callback is kept, so a second call before the answer replaces the first.
        /// </summary>
        public void TryLeavePage(Action<bool> completedCallback)
        {
            Log<Browser>.Verbose("ExternalWebBrowserCtrl: Call of TryLeavePage()");
            // This read also probes the remote, so a crash detected here answers true immediately.
            if (RemoteBrowser == null)
            {
                completedCallback(true);
                return;
            }
            // Stored before the request so that an answer arriving quickly finds the callback.
            _tryLeavePagecompletedCallback = completedCallback;
            RemoteBrowser?.TryLeavePage();
        }

        private List<KeyGesture> _registeredShortCuts = null;
        /// <summary>
        /// Keeps a copy of the gestures that OnKeyGesture compares against, so later changes to the
        /// caller's list have no effect here.
        /// </summary>
        public void SetRegisteredShortCuts(List<KeyGesture> shortcutsGestures)
        {
            // Each call replaces the previous set instead of adding to it.
            _registeredShortCuts = new List<KeyGesture>();
            _registeredShortCuts.AddRange(shortcutsGestures);
        }

        #endregion

        #region EventHandling

        public event EventHandler<IBasicAuthenticationRequestedEventArgs> BasicAuthenticationRequested;

        public event EventHandler<ICancellableEventArgs> Closing;

        public event EventHandler<IDomContentLoadedEventArgs> DomContentLoaded;

        public event EventHandler<IWebResourceEventArgs> FaviconUrlChanged;

        public event EventHandler<IFileDownloadEventArgs> FileDownload;

        public event EventHandler<EventArgs> InstanceCrashed;

        public event EventHandler<IWebResourceEventArgs> NavigationCompleted;

        public event EventHandler<INavigationFailedEventArgs> NavigationFailed;

        public event EventHandler<INavigationStartingEventArgs> NavigationStarting;

        public event EventHandler<INewWindowRequestedEventArgs> NewWindowRequested;

        public event PropertyChangedEventHandler PropertyChanged;

        public event EventHandler<IWebResourceEventArgs> ScriptObjectAvailable;

        public event EventHandler<EventArgs> UserNewWindow;

        public event EventHandler<IRefreshEventArgs> UserRefresh;

        public event EventHandler<InputGestureEventArgs> RemoteInputGesture;

        public event EventHandler<EventArgs> UiBlocked;

        public event EventHandler<EventArgs> UiUnblocked;

        public event EventHandler<EventArgs> MenuShortcut;

        public event EventHandler<IResourceDownloadEventArgs> ResourceDownloadStarting;

        public event EventHandler<IResourceDownloadEventArgs> ResourceDownloaded;

        public event EventHandler<ITabOutEventArgs> UserTabOut;

        /// <summary>
        /// Called by the remote when focus tabs out of the page. It blocks on the UI thread to move
        /// focus from the host and returns false if the host is gone.
        /// </summary>
        public bool OnTabOut(TraversalRequest request)
        {
            return _ui.Invoke(() => _remoteBrowserHost?.MoveFocus(request) ?? false);
        }

        /// <summary>
        /// Called by the remote for a key combination; each registered gesture with the same key
        /// and modifiers posts one RemoteInputGesture to the UI thread. Example: Ctrl+F registered
        /// twice gives two events.
        /// </summary>
        public void OnKeyGesture(Key key, ModifierKeys modifiers)
        {
            KeyGesture current = new KeyGesture(key, modifiers);
            foreach (KeyGesture registeredGesture in _registeredShortCuts)
            {
                // Both key and modifiers must match exactly; Ctrl+Shift+F does not match a
                // registered Ctrl+F.
                if (registeredGesture.Modifiers == current.Modifiers && current.Key == registeredGesture.Key)
                {
                    _ui.BeginInvoke((MethodInvoker)(() =>
                    {
                        var args = new InputGestureEventArgs();
                        args.InputGesture = new KeyGesture(key, modifiers);
                        RemoteInputGesture?.Invoke(this, args);
                    }));
                }
            }
        }

        public void OnFaviconUrlChanged(IWebResourceEventArgs args)
        {
            FaviconUrlChanged?.Invoke(this, args);
        }

        public void OnNavigationStarting(INavigationStartingEventArgs args)
        {
            NavigationStarting?.Invoke(this, args);
        }

        public void OnNavigationCompleted(IWebResourceEventArgs args)
        {
            NavigationCompleted?.Invoke(this, args);
        }

        /// <summary>
        /// Raised on a thread pool thread rather than the UI thread, and only when a handler
        /// exists; the debug tools are then rebound to the new document from that same thread.
        /// </summary>
        public void OnDomContentLoaded(IDomContentLoadedEventArgs args)
        {
            if (DomContentLoaded != null)
            {
                // Decoupled from the remote's callback thread, so the remote is not held while
                // handlers run.
                Task.Run(() =>
                {
                    DomContentLoaded?.Invoke(this, args);
                    if (_debugTools != null)
                    {
                        _debugTools.NativeDocument = Document;
                        _debugTools.InvalidateDocument();
                    }
                });
            }
        }

        public void OnClosing(ICancellableEventArgs args)
        {
            Closing?.Invoke(this, args);
        }

        public void OnNavigationFailed(INavigationFailedEventArgs args)
        {
            if (NavigationFailed != null)
            {
                _ui.BeginInvoke((MethodInvoker)(() =>
                    {
                        NavigationFailed?.Invoke(this, args);
                    }));
            }
        }

        /// <summary>
        /// Called when the page wants a new window. Handlers run synchronously on the UI thread so
        /// that they can supply args.NewWebBrowserCtrl before the remote continues. If they supply
        /// an external control, its native browser moniker is returned through the ref parameter
        /// and the control is cleared from args; any other control stays in args.
        /// </summary>
        public void OnNewWindowRequested(INewWindowRequestedEventArgs args, ref string nativeBrowserMonikerName)
        {
            if (NewWindowRequested != null)
            {
                // Invoke rather than BeginInvoke: the result below needs the handler to have
                // finished.
                _ui.Invoke(() =>
                {
                    NewWindowRequested?.Invoke(this, args);
                });
                // An external control has its own remote, so only the moniker of its native
                // browser is returned to the caller.
                if (args.NewWebBrowserCtrl is ExternalWebBrowserCtrl)
                {
                    nativeBrowserMonikerName = ((ExternalWebBrowserCtrl)args.NewWebBrowserCtrl).RemoteBrowser?.NativeBrowserMonikerName;
                    args.NewWebBrowserCtrl = null;
                }
            }
        }

        public void OnScriptObjectAvailable(IWebResourceEventArgs args)
        {
            ScriptObjectAvailable?.Invoke(this, args);
        }

        public void OnUserRefresh(IRefreshEventArgs args)
        {
            if (UserRefresh != null)
            {
                _ui.BeginInvoke((MethodInvoker)(() =>
                {
                    UserRefresh?.Invoke(this, args);
                }));
            }
        }

        public void OnUserNewWindow()
        {
            if (UserNewWindow != null)
            {
                _ui.BeginInvoke((MethodInvoker)(() =>
               {
                   UserNewWindow?.Invoke(this, new EventArgs());
               }));
            }
        }

        public void OnFileDownload(IFileDownloadEventArgs args)
        {
            FileDownload?.Invoke(this, args);
        }

        public void OnBasicAuthenticationRequested(IBasicAuthenticationRequestedEventArgs args)
        {
            BasicAuthenticationRequested?.Invoke(this, args);
        }

        /// <summary>
        /// Posted to the UI thread because bindings expect PropertyChanged there; the null check
        /// avoids posting when nobody listens.
        /// </summary>
        public void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                _ui.BeginInvoke((MethodInvoker)(() =>
              {
                  PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
              }));
            }
        }

        /// <summary>
        /// Delivers the remote's answer to the TryLeavePage callback on the UI thread.
        /// </summary>
        public void OnTryLeaveComplete(bool succeeded)
        {
            if (_tryLeavePagecompletedCallback != null)
            {
                _ui.BeginInvoke((MethodInvoker)(() =>
                {
                    // Checked again inside the posted call because Dispose may clear the callback
                    // after posting and before it runs.
                    if (_tryLeavePagecompletedCallback != null)
                    {
                        _tryLeavePagecompletedCallback(succeeded);
                    }
                }));
            }
        }

        /// <summary>
        /// Chains each response onto the previous cookie update, so that responses update the
        /// internal cookie store in the order they arrived, then raises ResourceDownloaded. The
        /// lock makes reading and replacing the chain tail one step; continuations run even if an
        /// earlier one threw.
        /// </summary>
        public void OnResourceDownloaded(IResourceDownloadEventArgs args)
        {
            lock (_latestCookieStoreUpdateLock)
            {
                // The handler runs on a thread pool thread after the store update, not on the UI
                // thread.
                _latestCookieStoreUpdate = _latestCookieStoreUpdate.ContinueWith((previousTask) =>
                {
                    CookieHandler.Instance.OnExternalResponse(CookieHandler.Instance.GetInternalCookieStore().ID, args.Url, args.Headers);
                    ResourceDownloaded?.Invoke(this, args);
                });
            }
        }

        public void OnResourceDownloadStarting(IResourceDownloadEventArgs args)
        {
            ResourceDownloadStarting?.Invoke(this, args);
        }

        /// <summary>
        /// Returns the cookies from the internal store that the remote lacks or holds in changed
        /// form for the URL, compared with presentCookies.
        /// </summary>
        public List<Cookie> OnMissingCookiesRequested(string url, List<Cookie> presentCookies)
        {
            using (new Footprint<Browser>(null, ", Url=", url, " ,Present Cookies: " + (presentCookies?.Count ?? 0)))
            {
                // Waits for all queued response updates first, so cookies set by earlier responses
                // are already in the store.
                _latestCookieStoreUpdate.Wait();
                return CookieHandler.Instance.GetInternalCookieStore().GetMissingOrChangedCookiesForUrl(new Uri(url), presentCookies);
            }
        }

        /// <summary>
        /// Routes a navigation with a target frame name to the instance already registered under
        /// that name. Returns false when there is no name, or when the name is new, in which case
        /// this instance registers itself and navigates normally. Otherwise the existing instance
        /// is stopped and navigated, this instance reports NavigationFailed pointing at it, and
        /// true is returned.
        /// </summary>
        public bool OnTryNavigateInExistingFrame(INavigateData navData)
        {
            if (!navData.TargetFrameName.IsSet())
            {
                return false;
            }
            bool registered = false;
            ExternalWebBrowserCtrl existingFrame;
            lock (_namedInstances)
            {
                // Lookup and registration happen under one lock, so two instances cannot both
                // claim the same name.
                if (!_namedInstances.TryGetValue(navData.TargetFrameName, out existingFrame))
                {
                    _targetFrameName = navData.TargetFrameName;
                    _namedInstances.Add(_targetFrameName, this);
                    registered = true;
                }
            }
            // The caller navigates in this instance because it just became the frame with this
            // name.
            if (registered)
            {
                return false;
            }
            // Stopped first so that its current load does not continue alongside the new
            // navigation.
            existingFrame.Stop();
            existingFrame.Navigate(navData);
            // The failure event carries the existing frame, so handlers of this instance can tell
            // where the page was opened.
            if (NavigationFailed != null)
            {
                _ui.BeginInvoke((MethodInvoker)(() =>
                {
                    NavigationFailed?.Invoke(this, new NavigationFailedEventArgs(navData.Url, true, existingFrame));
                }));
            }
            return true;
        }

        /// <summary>
        /// The remote sends the new focus owner as an integer window handle, converted to IntPtr
        /// for the host on the UI thread.
        /// </summary>
        public void OnFocusLost(int newOwner)
        {
            _ui.BeginInvoke((MethodInvoker)(() =>
           {
               // The host may be disposed by the time the posted call runs, so it is accessed
               // null-conditionally.
               _remoteBrowserHost?.OnFocusLost(new IntPtr(newOwner));
           }));
        }

        public void OnFocusReceived()
        {
            _ui.BeginInvoke((MethodInvoker)(() =>
           {
               _remoteBrowserHost?.OnFocusReceived();
           }));
        }

        public void OnMenuShortcut()
        {
            _ui.BeginInvoke((MethodInvoker)(() =>
           {
               MenuShortcut?.Invoke(this, new EventArgs());
           }));
        }

        /// <summary>
        /// Forwards a page script error to the debug tools on the UI thread if they were created;
        /// otherwise it is only logged as a warning.
        /// </summary>
        public void OnJavascriptError(string errorMessage)
        {
            if (_debugTools != null)
            {
                _ui.BeginInvoke((MethodInvoker)(() =>
                {
                    DebugTools?.Document?.OnScriptError(errorMessage);
                }));
            }
            else
            {
                Log<Browser>.Warn("JavaScriptError: " + errorMessage);
            }
        }

        /// <summary>
        /// Raised synchronously on the thread of the remote's callback; handlers may call
        /// DisposeRemoteInstance to end a blocking remote.
        /// </summary>
        public void OnUiBlocked()
        {
            UiBlocked?.Invoke(this, new EventArgs());
        }

        public void OnUiUnblocked()
        {
            UiUnblocked?.Invoke(this, new EventArgs());
        }

        public double DpiScaleFactor
        {
            get
            {
                return RemoteBrowser?.DpiScaleFactor ?? 1.0;
            }

            set
            {
                Log<Browser>.Verbose("ExternalWebBrowserCtrl: Set Dpi Scale Factor to " + value);
                if (RemoteBrowser != null)
                {
                    RemoteBrowser.DpiScaleFactor = value;
                }
            }
        }

        #endregion

        /// <summary>
        /// Search is not provided for the external browser: no search bar and no search features.
        /// </summary>
        public bool DisplaySearchBar
        {
            get
            {
                return false;
            }
        }

        public List<SearchFeatures> SearchFeatures
        {
            get
            {
                return null;
            }
        }

        /// <summary>
        /// Find and StopFinding do nothing, and MatchCountChanged and SelectionChanged are never
        /// raised in this class.
        /// </summary>
        public void Find(string searchText, List<MatchOptions> matchOptions, bool forward)
        {
        }

        public void StopFinding()
        {
        }

        /// <summary>
        /// Declared for ISearchUiHandler; nothing here raises them.
        /// </summary>
        public event EventHandler<ISearchMatchCountEventArgs> MatchCountChanged;
        public event EventHandler<ISearchSelectionChangedEventArgs> SelectionChanged;


        /// <summary>
        /// Returns the remote's emulation mode, or null when the remote is gone; setting the
        /// default mode is ignored in that case.
        /// </summary>
        public String GetEmulationMode()
        {
            return RemoteBrowser?.GetEmulationMode();
        }

        public void SetDefaultEmulationMode(String mode)
        {
            RemoteBrowser?.SetDefaultEmulationMode(mode);
        }
    }
}
