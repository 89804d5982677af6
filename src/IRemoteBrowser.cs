/*
 * Declares the COM-visible contract a host uses to drive a browser instance: navigation and
 * history, script execution and evaluation, document and state queries, focus traversal, zoom, DPI
 * and emulation settings, tracing, cache location and disposal. TabInto and TryLeavePage pair with
 * the OnTabOut and OnTryLeaveComplete callbacks in IRemoteBrowserEvents.
 */
using dramevel.nw.nwbc.model.types;
using System;
using System.Windows.Input;

namespace dramevel.nw.nwbc.browser.external
{
    /// <summary>
    /// Exposed as an IUnknown-only interface, so COM clients bind to each member by its vtable slot
    /// in declaration order; reordering, inserting or removing members breaks callers compiled
    /// against the existing layout.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(true)]
    [System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
    public interface IRemoteBrowser
    {
        IntPtr MainWindowHandle { get; }
        bool TabInto(TraversalRequest request);
        bool FocusRequested { get; set; }
        string NativeBrowserMonikerName { get; }
        bool IsAlive { get; }
        bool Busy { get; }
        bool CanGoBack { get; }
        string BrowserEngine { get; }
        string BrowserVersion { get; }
        string DocumentTitle { get; }
        double DpiScaleFactor { get; set; }
        bool EnableElementEvents { get; set; }
        /// <summary>
        /// FontSize and OpenerMonikerName are write-only, so callers can set them but can never
        /// read them back through this interface.
        /// </summary>
        FontSize FontSize { set; }
        bool IgnoreScriptErrors { get; set; }
        string LocationUrl { get; }
        int OpticalZoom { get; set; }
        string ReadyState { get; }
        string DocumentMonikerName { get; }
        SecurityEncryptionLevel SecurityLevel { get; }
        string DebugToolsType { get; }
        string OpenerMonikerName { set; }
        bool EnableEmulationModeInjection { get; set; }
        bool UseOriginalUserAgentForStandardmodes { get; set; }

        void Dispose();
        void ExecuteScript(string script);
        IJavascriptResponse EvaluateScript(string name, object[] parameters);
        string GetDocumentText();
        IJavascriptResponse InvokeJsObjectMethod(object jsObject, string methodName, object[] methodParams);
        void Navigate(string urlString);
        void Navigate(INavigateData navData);
        void Refresh(bool completely);
        void Back();
        void SetExternal(object windowExternal);
        void Stop();
        void TryLeavePage();
        void SetTraceLevel(int traceLevel, int httpInterceptorTraceLevel);
        string GetEmulationMode();
        void SetDefaultEmulationMode(string mode);
        void SetCacheLocation(string location);

    }
}
