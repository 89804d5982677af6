using dramevel.nw.nwbc.model.engine.api.browser;

namespace dramevel.nw.nwbc.model.types
{
    /// <summary>
    /// Event data of a failed navigation.
    /// </summary>
    public interface INavigationFailedEventArgs
    {
        string Url { get; }

        /// <summary>
        /// True when the navigation went to an existing frame instead.
        /// </summary>
        bool NavigatedInExistingFrame { get; }

        /// <summary>
        /// The control of that existing frame, or null.
        /// </summary>
        IWebBrowserCtrl ExistingFrame { get; }
    }
}
