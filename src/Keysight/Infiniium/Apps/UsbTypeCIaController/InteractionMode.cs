using System.IO.Ports;
using System.Windows;

namespace Keysight.Infiniium.Apps.UsbTypeCIaController
{
    /// <summary>
    /// Selects the interaction mode that is used in this application.
    /// </summary>
    public enum InteractionMode
    {
        /// <summary>
        /// This mode allows the analysis library to perform operations that use a series of sockets for maximum performance.
        /// </summary>
        Operations = 0,

        /// <summary>
        /// This mode allows the analysis library to perform operatins that only use a single socket for communication with the instrument.
        /// </summary>
        Manual = 1,
    }
}
