using System;
using System.Collections.Generic;
using System.Windows.Input;

namespace dramevel.nw.nwbc.model.api.runtime
{
    /// <summary>
    /// A browser in another process that reports the registered shortcuts that the user presses there.
    /// </summary>
    public interface IRemoteInputGestureTransmitter
    {
        /// <summary>
        /// Sets the shortcuts that are reported.
        /// </summary>
        void SetRegisteredShortCuts(List<KeyGesture> shortcutsGestures);

        /// <summary>
        /// Raised when the user presses a registered shortcut.
        /// </summary>
        event EventHandler<InputGestureEventArgs> RemoteInputGesture;
    }
}
