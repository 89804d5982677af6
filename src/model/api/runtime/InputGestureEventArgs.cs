using System;
using System.Windows.Input;

namespace dramevel.nw.nwbc.model.api.runtime
{
    /// <summary>
    /// Event data of a pressed shortcut.
    /// </summary>
    public class InputGestureEventArgs : EventArgs
    {
        public InputGesture InputGesture { get; set; }
    }
}
