using dramevel.nw.nwbc.model.types;
using System;

namespace dramevel.nw.nwbc.model.api.runtime
{
    /// <summary>
    /// The object that a page reaches as window.external.
    /// </summary>
    public interface IWindowExternal
    {
        /// <summary>
        /// Raised when the page's script object can be used.
        /// </summary>
        event EventHandler<IWebResourceEventArgs> ScriptObjectAvailable;
    }
}
