/*
 * Connects to the board and offers its fixed control-line table, I2C access, ADC readings and SPI
 * flash programming, all on top of the device held by CypressDriver.Current. Connect opens either
 * the simulated device or a real one and stores it there; Disconnect clears it and closes it.
 * Every hardware call reaches the device through ConnectedDevice, which throws while nothing is
 * connected. Hardware errors are caught and shown through the message callback as a null or false
 * result, except for ADC reads, which throw AdcReadFailedException. A CypressDriver must be
 * constructed first, since the members that use the board or count its lines read
 * CypressDriver.Current.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Keysight.Infiniium.Apps.UsbTypeCIaController.N7018A
{
    /// <summary>
    /// The newer driver: it connects to the board, knows its control lines, validates the next
    /// write, and handles I2C, the ADC and programming the SPI flash. The device it opens is held
    /// by CypressDriver.Current.
    /// </summary>
    internal class N7018ADriver
    {
        /// <summary>
        /// The board's control lines, in line order.
        /// </summary>
        internal static readonly ControlLine[] ControlLines =
        {
            new ControlLine("GPIO 0", "Control line 1", 0, true),
            new ControlLine("GPIO 1", "Control line 2", 1, true),
            new ControlLine("GPIO 2", "Control line 3", 2, true),
            new ControlLine("GPIO 3", "Control line 4", 3, true),
            new ControlLine("GPIO 14", "SPI flash select", 14, true),
            new ControlLine("GPIO 15", "Status", 15, false),
        };

        /// <summary>
        /// This is the I2C address at which ReadRawAdcValue reaches the ADC registers.
        /// </summary>
        private const byte FpgaI2cAddress = 0x76;
        /// <summary>
        /// ProgramFpgaFromFile places its image at this flash address. It is a multiple of the
        /// 4096-byte sector, so the erase leaves the sector below untouched.
        /// </summary>
        private const uint FpgaImageAddress = 0x200000;
        private const uint AdcFirstRegister = 0x10;
        private const uint AdcTimeoutMs = 1000;
        /// <summary>
        /// This is the largest 12-bit reading, which maps to full scale.
        /// </summary>
        private const double AdcMaxRawValue = 4095;
        private const double VbusFullScaleVolts = 25;
        private const double CcFullScaleVolts = 3.3;

        /// <summary>
        /// Receives every error and status message this class produces.
        /// </summary>
        private readonly Action<string> mDisplayMessage;

        internal N7018ADriver(Action<string> displayMessage)
        {
            mDisplayMessage = displayMessage;
        }

        /// <summary>
        /// The values are the channel numbers, which select each channel's register.
        /// </summary>
        internal enum AdcChannel
        {
            Vbus = 0,
            Cc1 = 1,
            Cc2 = 2,
        }

        internal int NumControlLinesForConnectedBoard
        {
            // This is zero while no device is set, so the line lists below come out empty.
            get { return CypressDriver.Current.Device != null ? ControlLines.Length : 0; }
        }

        internal List<string> ControlLineDisplayableNames
        {
            get { return ConnectedBoardLines.Select(controlLine => controlLine.Name).ToList(); }
        }

        internal List<string> ControlLineDisplayableIds
        {
            get { return ConnectedBoardLines.Select(controlLine => controlLine.Id).ToList(); }
        }

        internal List<bool> IsPinOutput
        {
            get { return ConnectedBoardLines.Select(controlLine => controlLine.IsOutput).ToList(); }
        }

        /// <summary>
        /// The kind of device that Connect opens: the simulated board when -CypressSim was given.
        /// </summary>
        internal bool IsSimulatedDevice
        {
            get { return CypressDriver.Current.IsSimulated; }
        }

        /// <summary>
        /// Yields all lines while a board is connected and none otherwise.
        /// </summary>
        private IEnumerable<ControlLine> ConnectedBoardLines
        {
            get { return ControlLines.Take(NumControlLinesForConnectedBoard); }
        }

        internal bool Connect()
        {
            string error = null;
            // The simulated device needs no native library, so error stays null on that path.
            CypressDevice device = IsSimulatedDevice ? new SimulatedCypressDevice() : CypressDevice.Open(out error);
            if (device == null)
            {
                mDisplayMessage("No Cypress USB-Serial board found: " + error);
                return false;
            }

            // The device is stored on the shared driver; CypressDriver.Initialize then sizes and
            // fills the line caches from it.
            CypressDriver.Current.Device = device;
            mDisplayMessage(IsSimulatedDevice ? "Connected to the simulated board" : "Connected to the board");
            return true;
        }

        internal void Disconnect()
        {
            CypressDevice device = CypressDriver.Current.Device;
            // The device is cleared before Close, so the driver reads as disconnected even if
            // Close throws.
            CypressDriver.Current.Device = null;
            if (device != null)
                device.Close();
        }

        /// <summary>
        /// Input lines are only read, so their next values must stay as last read.
        /// </summary>
        internal bool ValidateNextWriteCache(out string errorMessage)
        {
            if (CypressDriver.Current.Device == null)
            {
                errorMessage = "No board is connected";
                return false;
            }

            // Both arrays are copies of the caches, which CypressDriver.Initialize sizes to the
            // table; before that, both are empty, the loop never runs and the check passes.
            int[] nextValues = CypressDriver.Current.GetNextWriteValues();
            int[] lastValues = CypressDriver.Current.GetLastWriteValues();
            for (int line = 0; line < nextValues.Length; ++line)
            {
                // For example, if the Status line at index 5 reads 0 but its next value was
                // toggled to 1, validation fails with that line's name.
                if (ControlLines[line].IsOutput == false && nextValues[line] != lastValues[line])
                {
                    errorMessage = ControlLines[line].Name + " is an input line and cannot be set";
                    return false;
                }
            }

            // Success gives an empty message, not null.
            errorMessage = string.Empty;
            return true;
        }

        internal byte[] I2cRead(byte deviceAddress, uint address, uint numAddressBytes, uint numBytes, uint timeoutMs)
        {
            try
            {
                // ConnectedDevice throws while nothing is connected, so that case also ends as a
                // message and a null result.
                return CypressDriver.Current.ConnectedDevice.I2cRead(deviceAddress, address, numAddressBytes, numBytes, timeoutMs);
            }
            catch (Exception exception)
            {
                mDisplayMessage("I2C read failed: " + exception.Message);
                return null;
            }
        }

        internal bool I2cWrite(byte deviceAddress, uint address, uint numAddressBytes, byte[] bytes, uint timeoutMs)
        {
            try
            {
                CypressDriver.Current.ConnectedDevice.I2cWrite(deviceAddress, address, numAddressBytes, bytes, timeoutMs);
                return true;
            }
            catch (Exception exception)
            {
                mDisplayMessage("I2C write failed: " + exception.Message);
                return false;
            }
        }

        internal bool ProgramUsbControllerFromFile(string filePath, uint timeoutMs)
        {
            // The USB controller's image starts at flash address 0.
            return ProgramSpiFlashFromFile(filePath, 0, timeoutMs);
        }

        internal bool ProgramFpgaFromFile(string filePath, uint timeoutMs)
        {
            return ProgramSpiFlashFromFile(filePath, FpgaImageAddress, timeoutMs);
        }

        /// <summary>
        /// Erases and programs the file's bytes at the address, then reads them back to compare.
        /// </summary>
        private bool ProgramSpiFlashFromFile(string filePath, uint address, uint timeoutMs)
        {
            try
            {
                // The file is read whole, and a file error is caught below like a device error.
                byte[] image = File.ReadAllBytes(filePath);
                CypressDevice device = CypressDriver.Current.ConnectedDevice;
                // Flash programming only clears bits, so the sectors are erased first; because
                // erase covers whole sectors, bytes past the image in its last sector are erased
                // too.
                device.SpiFlashErase(address, (uint)image.Length, timeoutMs);
                device.SpiFlashProgram(address, image, timeoutMs);
                // The flash is read back and compared byte for byte, and any mismatch counts as
                // failure.
                if (device.SpiFlashRead(address, (uint)image.Length, timeoutMs).SequenceEqual(image))
                    return true;
                mDisplayMessage("The SPI flash does not hold what was programmed from " + filePath);
            }
            catch (Exception exception)
            {
                mDisplayMessage("Programming from " + filePath + " failed: " + exception.Message);
            }
            return false;
        }

        internal UInt16 ReadRawAdcValue(byte adcChannelNumber)
        {
            // The cast accepts any byte; the overload below rejects numbers outside the three
            // channels.
            return ReadRawAdcValue((AdcChannel)adcChannelNumber);
        }

        /// <summary>
        /// The FPGA holds each channel's 12-bit reading, high byte first, at register 0x10 plus
        /// twice the channel number.
        /// </summary>
        internal UInt16 ReadRawAdcValue(AdcChannel channel)
        {
            if (Enum.IsDefined(typeof(AdcChannel), channel) == false)
                throw new AdcReadFailedException("There is no ADC channel " + (int)channel);

            // For example, Cc2 reads register 0x10 + 2 * 2 = 0x14, using a 1-byte register address
            // and taking 2 bytes.
            byte[] bytes = I2cRead(FpgaI2cAddress, AdcFirstRegister + 2 * (uint)channel, 1, 2, AdcTimeoutMs);
            if (bytes == null)
                throw new AdcReadFailedException("Reading ADC channel " + channel + " failed");
            // Bytes 0x1A and 0xBC give 0x1ABC, which is masked to 0x0ABC = 2748, so the top 4 bits
            // are dropped.
            return (UInt16)(((bytes[0] << 8) | bytes[1]) & 0x0FFF);
        }

        /// <summary>
        /// Volts: Vbus reads up to 25 V, the CC lines up to 3.3 V.
        /// </summary>
        internal double ReadConvertedAdcValue(AdcChannel channel)
        {
            // Any channel other than Vbus is scaled to the CC full scale.
            double fullScaleVolts = channel == AdcChannel.Vbus ? VbusFullScaleVolts : CcFullScaleVolts;
            // For example, a raw 2048 on Vbus gives 2048 / 4095 * 25 ≈ 12.50 V; an undefined
            // channel or a failed read throws from ReadRawAdcValue.
            return ReadRawAdcValue(channel) / AdcMaxRawValue * fullScaleVolts;
        }

        /// <summary>
        /// Only the ADC reads raise this, in place of the null result that I2cRead gives.
        /// </summary>
        internal class AdcReadFailedException : Exception
        {
            internal AdcReadFailedException(string message)
                : base(message)
            {
            }
        }

        /// <summary>
        /// Id and Name are for display, Gpio is the device pin that GetGpio and SetGpio take, and
        /// IsOutput says whether CypressDriver writes the line.
        /// </summary>
        internal class ControlLine
        {
            internal ControlLine(string id, string name, int gpio, bool isOutput)
            {
                Id = id;
                Name = name;
                Gpio = gpio;
                IsOutput = isOutput;
            }

            internal string Id { get; private set; }

            internal string Name { get; private set; }

            internal int Gpio { get; private set; }

            internal bool IsOutput { get; private set; }
        }
    }
}
