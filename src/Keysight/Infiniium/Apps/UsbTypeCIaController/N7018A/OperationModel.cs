namespace Keysight.Infiniium.Apps.UsbTypeCIaController.N7018A
{
    /// <summary>
    /// The control line values that one operation sets.
    /// </summary>
    internal class OperationModel
    {
        /// <summary>
        /// An empty operation: it has no values, so it is never valid.
        /// </summary>
        internal OperationModel()
            : this(ControlLineOperation.LowCurrentMeasurement, string.Empty, false)
        {
        }

        internal OperationModel(ControlLineOperation id, string displayableName, bool isPartial, params int[] values)
        {
            ID = id;
            DisplayableName = displayableName;
            IsPartial = isPartial;
            Values = values;
        }

        internal ControlLineOperation ID { get; private set; }

        internal string DisplayableName { get; private set; }

        /// <summary>
        /// A partial operation sets only some of the lines that matter and leaves the others to
        /// the user.
        /// </summary>
        internal bool IsPartial { get; private set; }

        /// <summary>
        /// One value per control line; -1 leaves that line as it is.
        /// </summary>
        internal int[] Values { get; private set; }

        internal bool IsValid(int numControlLines)
        {
            return numControlLines > 0 && Values.Length == numControlLines;
        }
    }
}
