namespace dramevel.nw.nwbc.model.api.runtime
{
    /// <summary>
    /// Debug tools of a browser; an implementation has a constructor that takes the browser control.
    /// </summary>
    public interface IWebDebugTools
    {
        /// <summary>
        /// The browser's native document.
        /// </summary>
        object NativeDocument { set; }

        IWebDebugDocument Document { get; }

        /// <summary>
        /// Makes the tools read the native document again.
        /// </summary>
        void InvalidateDocument();
    }
}
