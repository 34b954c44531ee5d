using System;

namespace Keysight.Infiniium.Apps.UsbTypeCIaController.Models
{
    /// <summary>
    /// Carries a message for the user.
    /// </summary>
    internal class MessageEventArgs : EventArgs
    {
        internal string Message { get; set; }
    }
}
