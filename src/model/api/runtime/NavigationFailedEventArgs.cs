/*
 * Holds a failed navigation's URL and, when it happened in an existing frame, that frame's browser
 * control, as read-only data for event handlers.
 */
using dramevel.nw.nwbc.model.engine.api.browser;
using dramevel.nw.nwbc.model.types;
using System;

namespace dramevel.nw.nwbc.model.api.runtime
{
    /// <summary>
    /// Event data of a failed navigation.
    /// </summary>
    public class NavigationFailedEventArgs : EventArgs, INavigationFailedEventArgs
    {
        public string Url { get; }

        public bool NavigatedInExistingFrame { get; }

        public IWebBrowserCtrl ExistingFrame { get; }

        /// <summary>
        /// Values are stored as given, with no check that existingFrame is set when
        /// navigatedInExistingFrame is true.
        /// </summary>
        public NavigationFailedEventArgs(string url, bool navigatedInExistingFrame, IWebBrowserCtrl existingFrame)
        {
            Url = url;
            NavigatedInExistingFrame = navigatedInExistingFrame;
            ExistingFrame = existingFrame;
        }
    }
}
