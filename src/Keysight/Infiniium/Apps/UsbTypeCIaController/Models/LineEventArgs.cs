using System;

namespace Keysight.Infiniium.Apps.UsbTypeCIaController.Models
{
    /// <summary>
    /// Tells which control line's pending value changed, or that all of them did.
    /// </summary>
    internal class LineEventArgs : EventArgs
    {
        internal bool AllLinesChanged { get; set; }

        internal int LineNum { get; set; }
    }
}
