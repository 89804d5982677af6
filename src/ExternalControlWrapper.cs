using System.Runtime.InteropServices;

namespace dramevel.nw.nwbc.browser.external
{
    /// <summary>
    /// Control wrapper around an external browser, controlled via its name.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    public class ExternalControlWrapper : IControlWrapper
    {
        /// <summary>
        /// The name of the control.
        /// </summary>
        string _controlMonikerName;

        /// <summary>
        /// The control.
        /// </summary>
        public object Control
        {
            get
            {
                if (_controlMonikerName != null)
                {
                    // Each read binds the moniker again through COM, so callers get a fresh lookup
                    // rather than a cached object and pay the cost every time.
                    return Marshal.BindToMoniker(_controlMonikerName);
                }

                // Without a moniker name (parameterless constructor) there is nothing to bind, so
                // the control is null.
                return null;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ExternalControlWrapper"/> class.
        /// </summary>
        /// <param name="controlMonikerName">Name of the control moniker.</param>
        public ExternalControlWrapper(string controlMonikerName)
        {
            // The name is stored as given; it is not checked here, so a bad name fails only when
            // Control is read.
            _controlMonikerName = controlMonikerName;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ExternalControlWrapper"/> class.
        /// </summary>
        public ExternalControlWrapper()
        {
        }
    }
}
