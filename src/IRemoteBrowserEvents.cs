/*
 * Declares the callbacks a browser raises toward its host: focus and keyboard traffic, UI
 * blocking, the navigation lifecycle, new windows, downloads, authentication, property changes and
 * script errors. Because the interface is IDispatch-based, each call is routed by its DispId
 * rather than by declaration order, so the numbers are the binding contract and the listed order
 * can differ from them. A few callbacks hand data back: OnTabOut returns a bool,
 * OnNewWindowRequested can write back a moniker name, and OnMissingCookiesRequested returns
 * cookies.
 */
using dramevel.nw.nwbc.model.types;
using System;
using System.Collections.Generic;
using System.Net;
using System.Windows.Input;

namespace dramevel.nw.nwbc.browser.external
{
    /// <summary>
    /// DispIds here are not sequential in source order (26 sits before 16, and 25 before 23), so a
    /// new member needs an unused number, and an existing number must not change or late-bound
    /// callers reach the wrong method.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(true)]
    [System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIDispatch)]
    public interface IRemoteBrowserEvents
    {
        [System.Runtime.InteropServices.DispId(1)]
        bool OnTabOut(TraversalRequest request);

        [System.Runtime.InteropServices.DispId(18)]
        void OnKeyGesture(Key key, ModifierKeys modifiers);

        [System.Runtime.InteropServices.DispId(20)]
        void OnFocusLost(int newOwnerHwnd);

        [System.Runtime.InteropServices.DispId(21)]
        void OnFocusReceived();

        [System.Runtime.InteropServices.DispId(25)]
        void OnMenuShortcut();

        [System.Runtime.InteropServices.DispId(23)]
        void OnUiBlocked();

        [System.Runtime.InteropServices.DispId(24)]
        void OnUiUnblocked();

        [System.Runtime.InteropServices.DispId(2)]
        void OnFaviconUrlChanged(IWebResourceEventArgs args);

        [System.Runtime.InteropServices.DispId(3)]
        void OnNavigationStarting(INavigationStartingEventArgs args);

        [System.Runtime.InteropServices.DispId(4)]
        void OnNavigationCompleted(IWebResourceEventArgs args);

        [System.Runtime.InteropServices.DispId(5)]
        void OnDomContentLoaded(IDomContentLoadedEventArgs args);

        [System.Runtime.InteropServices.DispId(6)]
        void OnClosing(ICancellableEventArgs args);

        [System.Runtime.InteropServices.DispId(7)]
        void OnNavigationFailed(INavigationFailedEventArgs args);

        /// <summary>
        /// The ref parameter lets the handler replace the moniker name, and the new value is passed
        /// back to the caller.
        /// </summary>
        [System.Runtime.InteropServices.DispId(8)]
        void OnNewWindowRequested(INewWindowRequestedEventArgs args, ref string nativeBrowserMonikerName);

        [System.Runtime.InteropServices.DispId(9)]
        void OnScriptObjectAvailable(IWebResourceEventArgs args);

        [System.Runtime.InteropServices.DispId(10)]
        void OnUserRefresh(IRefreshEventArgs args);

        [System.Runtime.InteropServices.DispId(11)]
        void OnUserNewWindow();

        [System.Runtime.InteropServices.DispId(12)]
        void OnFileDownload(IFileDownloadEventArgs args);

        [System.Runtime.InteropServices.DispId(13)]
        void OnBasicAuthenticationRequested(IBasicAuthenticationRequestedEventArgs args);

        [System.Runtime.InteropServices.DispId(14)]
        void OnPropertyChanged(string propertyName);

        [System.Runtime.InteropServices.DispId(15)]
        void OnTryLeaveComplete(bool succeeded);

        [System.Runtime.InteropServices.DispId(26)]
        void OnResourceDownloadStarting(IResourceDownloadEventArgs args);

        [System.Runtime.InteropServices.DispId(16)]
        void OnResourceDownloaded(IResourceDownloadEventArgs args);

        /// <summary>
        /// Receives the URL and the cookies already present, and returns a cookie list to the
        /// caller.
        /// </summary>
        [System.Runtime.InteropServices.DispId(17)]
        List<Cookie> OnMissingCookiesRequested(string url, List<Cookie> presentCookies);

        [System.Runtime.InteropServices.DispId(19)]
        bool OnTryNavigateInExistingFrame(INavigateData navData);

        [System.Runtime.InteropServices.DispId(22)]
        void OnJavascriptError(String errorMessage);
    }
}
