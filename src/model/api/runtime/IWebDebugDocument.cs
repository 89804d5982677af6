namespace dramevel.nw.nwbc.model.api.runtime
{
    /// <summary>
    /// The document that debug tools show.
    /// </summary>
    public interface IWebDebugDocument
    {
        /// <summary>
        /// Reports a script error of the page.
        /// </summary>
        void OnScriptError(string errorMessage);
    }
}
