namespace Keysight.Infiniium.Apps.UsbTypeCIaController.N7018A
{
    /// <summary>
    /// The operations that set the board's control lines for a measurement.
    /// </summary>
    internal enum ControlLineOperation
    {
        LowCurrentMeasurement,
        GeneralRead,
    }
}
