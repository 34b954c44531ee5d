using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Keysight.Infiniium.Apps.UsbTypeCIaController.N7018A
{
    /// <summary>
    /// The older driver: it holds the device that N7018ADriver opens, the control lines' next and
    /// last write values, reads and writes them, and reads and writes the SPI flash.
    /// </summary>
    internal class CypressDriver
    {
        private readonly Action<string, bool, bool> mPostMessage;
        private int[] mNextWriteValues = new int[0];
        private int[] mLastWriteValues = new int[0];

        internal CypressDriver(Action<string, bool, bool> postMessage, bool isSimulated)
        {
            mPostMessage = postMessage;
            IsSimulated = isSimulated;
            OperationModelContainer = new OperationModelContainer();
            Current = this;
        }

        /// <summary>
        /// The driver made last; N7018ADriver opens the device for it and reads its line cache.
        /// </summary>
        internal static CypressDriver Current { get; private set; }

        /// <summary>
        /// True when the program drives its own simulated board.
        /// </summary>
        internal bool IsSimulated { get; private set; }

        /// <summary>
        /// Set and cleared by N7018ADriver; null while no board is connected.
        /// </summary>
        internal CypressDevice Device { get; set; }

        internal CypressDevice ConnectedDevice
        {
            get
            {
                if (Device == null)
                    throw new InvalidOperationException("No board is connected");
                return Device;
            }
        }

        internal OperationModelContainer OperationModelContainer { get; private set; }

        internal string LastExceptionMessage { get; private set; }

        /// <summary>
        /// Sizes the caches to the connected board's lines and fills both from the hardware.
        /// </summary>
        internal void Initialize()
        {
            mNextWriteValues = new int[N7018ADriver.ControlLines.Length];
            mLastWriteValues = new int[N7018ADriver.ControlLines.Length];
            ReadFromHardware();
        }

        /// <summary>
        /// Reads every line into both caches. Returns 0 on success.
        /// </summary>
        internal int ReadFromHardware()
        {
            try
            {
                for (int line = 0; line < mNextWriteValues.Length; ++line)
                {
                    mNextWriteValues[line] = ConnectedDevice.GetGpio(N7018ADriver.ControlLines[line].Gpio);
                    mLastWriteValues[line] = mNextWriteValues[line];
                }
            }
            catch (Exception exception)
            {
                LastExceptionMessage = exception.Message;
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// Sets every output line to its next value, then reads all lines back. Returns 0 on
        /// success.
        /// </summary>
        internal int WriteCacheToBoard()
        {
            try
            {
                for (int line = 0; line < mNextWriteValues.Length; ++line)
                {
                    if (N7018ADriver.ControlLines[line].IsOutput)
                        ConnectedDevice.SetGpio(N7018ADriver.ControlLines[line].Gpio, mNextWriteValues[line]);
                }
            }
            catch (Exception exception)
            {
                LastExceptionMessage = exception.Message;
                return 1;
            }
            return ReadFromHardware();
        }

        internal void CancelNextWrite()
        {
            mNextWriteValues = (int[])mLastWriteValues.Clone();
        }

        internal void ToggleNextWriteValue(int lineNumber)
        {
            mNextWriteValues[lineNumber] = mNextWriteValues[lineNumber] == 1 ? 0 : 1;
        }

        internal void ToggleNextGpioWriteValue(int gpioNum)
        {
            ToggleNextWriteValue(GetLineNumForGpioNum(gpioNum));
        }

        internal int GetNextGpioWriteValue(int gpioNum)
        {
            return mNextWriteValues[GetLineNumForGpioNum(gpioNum)];
        }

        /// <summary>
        /// Returns -1 when no line uses the GPIO.
        /// </summary>
        internal int GetLineNumForGpioNum(int gpioNum)
        {
            return Array.FindIndex(N7018ADriver.ControlLines, controlLine => controlLine.Gpio == gpioNum);
        }

        internal int[] GetNextWriteValues()
        {
            return (int[])mNextWriteValues.Clone();
        }

        internal int[] GetLastWriteValues()
        {
            return (int[])mLastWriteValues.Clone();
        }

        /// <summary>
        /// Flips the GPIO on the device as fast as it can, leaving the caches alone.
        /// </summary>
        internal void ToggleFastestRate(int gpio, int numOfTimes)
        {
            try
            {
                int value = ConnectedDevice.GetGpio(gpio);
                Stopwatch stopwatch = Stopwatch.StartNew();
                for (int i = 0; i < numOfTimes; ++i)
                {
                    value = value == 1 ? 0 : 1;
                    ConnectedDevice.SetGpio(gpio, value);
                }
                mPostMessage("Toggled GPIO " + gpio + " " + numOfTimes + " times in " + stopwatch.ElapsedMilliseconds + " ms", true, true);
            }
            catch (Exception exception)
            {
                mPostMessage("Could not toggle GPIO " + gpio + ": " + exception.Message, true, true);
            }
        }

        /// <summary>
        /// Copies the operation's values into the next write cache; -1 leaves a line as it is.
        /// </summary>
        internal void WriteSettingsToCache(OperationModel operationModel)
        {
            for (int line = 0; line < operationModel.Values.Length; ++line)
            {
                if (operationModel.Values[line] != -1)
                    mNextWriteValues[line] = operationModel.Values[line];
            }
        }

        /// <summary>
        /// Returns the first valid operation whose set values all match, else null.
        /// </summary>
        internal OperationModel GetCypressOperationModel(int[] values)
        {
            return OperationModelContainer.OperationModels.FirstOrDefault(model => model.IsValid(values.Length)
                && Enumerable.Range(0, values.Length).All(line => model.Values[line] == -1 || model.Values[line] == values[line]));
        }

        internal byte[] SpiRead(SpiReadFlashRequest request)
        {
            try
            {
                return ConnectedDevice.SpiFlashRead(request.Address, request.NumBytes, request.TimeoutMs);
            }
            catch (Exception exception)
            {
                mPostMessage("SPI read failed: " + exception.Message, true, true);
                return null;
            }
        }

        internal bool SpiRead(SpiReadFlashToFileRequest request)
        {
            byte[] bytes = SpiRead((SpiReadFlashRequest)request);
            if (bytes == null)
                return false;
            request.Stream.Write(bytes, 0, bytes.Length);
            return true;
        }

        internal bool SpiWrite(SpiWriteFlashRequest request)
        {
            try
            {
                ConnectedDevice.SpiFlashProgram(request.Address, request.Bytes, request.TimeoutMs);
                return true;
            }
            catch (Exception exception)
            {
                mPostMessage("SPI write failed: " + exception.Message, true, true);
                return false;
            }
        }

        internal class SpiReadFlashRequest
        {
            internal SpiReadFlashRequest(uint address, uint numBytes, uint timeoutMs)
            {
                Address = address;
                NumBytes = numBytes;
                TimeoutMs = timeoutMs;
            }

            internal uint Address { get; private set; }

            internal uint NumBytes { get; private set; }

            internal uint TimeoutMs { get; private set; }
        }

        internal class SpiReadFlashToFileRequest : SpiReadFlashRequest
        {
            internal SpiReadFlashToFileRequest(uint address, uint numBytes, Stream stream, uint timeoutMs)
                : base(address, numBytes, timeoutMs)
            {
                Stream = stream;
            }

            internal Stream Stream { get; private set; }
        }

        internal class SpiWriteFlashRequest
        {
            internal SpiWriteFlashRequest(uint address, byte[] bytes, uint timeoutMs)
            {
                Address = address;
                Bytes = bytes;
                TimeoutMs = timeoutMs;
            }

            internal uint Address { get; private set; }

            internal byte[] Bytes { get; private set; }

            internal uint TimeoutMs { get; private set; }
        }
    }
}
