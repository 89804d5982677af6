/*
 * Holds a script call's result as a success flag and result text, both set once in the constructor
 * and read-only afterwards.
 */
using dramevel.nw.nwbc.model.types;

namespace dramevel.nw.nwbc.model.api.runtime
{
    /// <summary>
    /// Outcome of a script call.
    /// </summary>
    public class JavascriptResponse : IJavascriptResponse
    {
        public bool Success { get; }

        /// <summary>
        /// Result is stored exactly as passed, including null.
        /// </summary>
        public string Result { get; }

        public JavascriptResponse(bool success, string result)
        {
            Success = success;
            Result = result;
        }
    }
}
