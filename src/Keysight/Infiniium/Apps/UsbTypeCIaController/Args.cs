using System;
using System.Linq;

namespace Keysight.Infiniium.Apps.UsbTypeCIaController
{
    /// <summary>
    /// The options given on the command line.
    /// </summary>
    internal class Args
    {
        private const string CypressSimOption = "-CypressSim";

        internal Args(string[] args)
        {
            // The option is matched in any case, so -cypresssim works too.
            IsCypressSim = args.Any(arg => string.Equals(arg, CypressSimOption, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// True when the program drives its own simulated board instead of a real one.
        /// </summary>
        internal bool IsCypressSim { get; private set; }
    }
}
