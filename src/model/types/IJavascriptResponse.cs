namespace dramevel.nw.nwbc.model.types
{
    /// <summary>
    /// Outcome of a script call.
    /// </summary>
    public interface IJavascriptResponse
    {
        /// <summary>
        /// True when the script ran.
        /// </summary>
        bool Success { get; }

        /// <summary>
        /// The script's result, or the error text when it failed.
        /// </summary>
        string Result { get; }
    }
}
