using dramevel.nw.nwbc.model.types;
using System;
using System.Collections.Generic;
using System.Net;

namespace dramevel.nw.nwbc.model.engine.api.browser
{
    /// <summary>
    /// A hosted browser control that can be reached from another process.
    /// </summary>
    public interface IRemotableWebBrowserCtrl
    {
        /// <summary>
        /// Moniker name of the native browser object, or null.
        /// </summary>
        string NativeBrowserMonikerName { get; }

        /// <summary>
        /// Moniker name of the current document, or null.
        /// </summary>
        string DocumentMonikerName { get; }

        /// <summary>
        /// The debug tools class for this control, or null.
        /// </summary>
        Type DebugToolsType { get; }

        bool UseOriginalUserAgentForStandardmodes { get; set; }

        /// <summary>
        /// Asks for the cookies of the url that the local store lacks; the handler returns the
        /// ones it added.
        /// </summary>
        event Func<string, List<Cookie>> SyncLocalCookies;

        /// <summary>
        /// Asks whether an existing frame takes over the navigation.
        /// </summary>
        event Func<INavigateData, bool> TryNavigateInExistingFrame;

        event Action<string> JavascriptError;
    }
}
