using dramevel.nw.nwbc.browser.external;

namespace dramevel.nw.nwbc.model.types
{
    /// <summary>
    /// Event data of a window that a page asks to open.
    /// </summary>
    public interface INewWindowRequestedEventArgs
    {
        /// <summary>
        /// The control to show the new window in; a handler sets it.
        /// </summary>
        IControlWrapper NewWebBrowserCtrl { get; set; }
    }
}
