using System.Collections.Generic;

namespace Keysight.Infiniium.Apps.UsbTypeCIaController.N7018A
{
    /// <summary>
    /// The operations the board offers, with a value for each of its control lines.
    /// </summary>
    internal class OperationModelContainer
    {
        internal OperationModelContainer()
        {
            OperationModels = new List<OperationModel>
            {
                new OperationModel(ControlLineOperation.LowCurrentMeasurement, "Low current measurement", false, 1, 0, 1, 0, 1, -1),
                new OperationModel(ControlLineOperation.GeneralRead, "General read", true, 0, 1, -1, -1, -1, -1),
            };
        }

        internal List<OperationModel> OperationModels { get; private set; }
    }
}
