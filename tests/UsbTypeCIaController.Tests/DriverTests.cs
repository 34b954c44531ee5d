/*
 * Runs the N7018A and Cypress drivers together against a board held in memory, with no hardware
 * attached. xUnit makes a new instance for every test, so each test gets new drivers built by the
 * constructor and an empty message list. Both drivers log into that one list, and failing calls
 * are checked through the last message logged. Tests reach the board in two ways: through the
 * drivers' methods, and directly through the CypressDriver's Device, which lets them confirm what
 * a driver call did to the GPIO levels.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using Keysight.Infiniium.Apps.UsbTypeCIaController;
using Keysight.Infiniium.Apps.UsbTypeCIaController.Models;
using Keysight.Infiniium.Apps.UsbTypeCIaController.N7018A;
using Xunit;

// The drivers share CypressDriver.Current, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UsbTypeCIaController.Tests
{
    /// <summary>
    /// Joins the drivers as MainModel does: one CypressDriver made with the simulation flag, then
    /// one N7018ADriver, Connect and Initialize.
    /// </summary>
    public class DriverTests
    {
        /// <summary>
        /// These are the two I2C addresses the simulated device keeps registers for; any other
        /// address, such as 0x50 below, is expected not to acknowledge.
        /// </summary>
        private const byte TiPartAddress = 0x38;
        private const byte FpgaAddress = 0x76;
        private const uint TimeoutMs = 1000;

        /// <summary>
        /// Holds every message from both drivers; the CypressDriver callback ignores its showInUi
        /// and newLine arguments.
        /// </summary>
        private readonly List<string> mMessages = new List<string>();
        private readonly CypressDriver mOldDriver;
        private readonly N7018ADriver mDriver;

        public DriverTests()
        {
            mOldDriver = new CypressDriver((message, showInUi, newLine) => mMessages.Add(message), true);
            // The N7018ADriver is given no reference to mOldDriver, yet the tests expect the two
            // to act on one board, which they do through the shared CypressDriver.Current.
            mDriver = new N7018ADriver(mMessages.Add);
            Assert.True(mDriver.Connect());
            mOldDriver.Initialize();
        }

        [Fact]
        public void ConnectGivesTheBoardsLinesUntilDisconnected()
        {
            // Indices 0 to 4 are outputs and index 5, "Status", is the only input; index 4 shows
            // as "GPIO 14", which is why toggling GPIO 14 later sets index 4.
            Assert.Equal(6, mDriver.NumControlLinesForConnectedBoard);
            Assert.Equal("GPIO 14", mDriver.ControlLineDisplayableIds[4]);
            Assert.Equal("Status", mDriver.ControlLineDisplayableNames[5]);
            Assert.Equal(new[] { true, true, true, true, true, false }, mDriver.IsPinOutput);

            mDriver.Disconnect();
            Assert.Equal(0, mDriver.NumControlLinesForConnectedBoard);
            Assert.Empty(mDriver.ControlLineDisplayableNames);
        }

        [Fact]
        public void ConnectWithoutSimulationOrLibraryFailsAndSaysWhy()
        {
            // Only building this driver with the simulation flag off matters; it is then
            // discarded, and the N7018ADriver made after it is expected to fail because the vendor
            // library cannot be loaded.
            new CypressDriver((message, showInUi, newLine) => mMessages.Add(message), false);
            var driver = new N7018ADriver(mMessages.Add);

            Assert.False(driver.Connect());
            Assert.Equal("No Cypress USB-Serial board found: the cyusbserial library could not be loaded", mMessages.Last());
        }

        [Fact]
        public void LinesAreToggledWrittenReadBackAndCancelled()
        {
            // Both toggles change only the pending values: index 0 directly, and GPIO 14 through
            // index 4, giving 1,0,0,0,1,0 while the last written values stay all zero.
            mOldDriver.ToggleNextWriteValue(0);
            mOldDriver.ToggleNextGpioWriteValue(14);
            Assert.Equal(new[] { 1, 0, 0, 0, 1, 0 }, mOldDriver.GetNextWriteValues());
            Assert.Equal(new[] { 0, 0, 0, 0, 0, 0 }, mOldDriver.GetLastWriteValues());
            Assert.Equal(1, mOldDriver.GetNextGpioWriteValue(14));

            // A return of 0 means success; afterwards GPIO 14 reads high on the device, and
            // ReadFromHardware makes the last written values equal to the ones that were pending.
            Assert.Equal(0, mOldDriver.WriteCacheToBoard());
            Assert.Equal(1, mOldDriver.Device.GetGpio(14));
            Assert.Equal(0, mOldDriver.ReadFromHardware());
            Assert.Equal(new[] { 1, 0, 0, 0, 1, 0 }, mOldDriver.GetLastWriteValues());

            mOldDriver.ToggleNextWriteValue(1);
            mOldDriver.CancelNextWrite();
            Assert.Equal(mOldDriver.GetLastWriteValues(), mOldDriver.GetNextWriteValues());

            mDriver.Disconnect();
            // With no board connected, the write returns nonzero and keeps the reason in
            // LastExceptionMessage instead of throwing.
            Assert.NotEqual(0, mOldDriver.WriteCacheToBoard());
            Assert.Equal("No board is connected", mOldDriver.LastExceptionMessage);
        }

        [Fact]
        public void OperationsAreWrittenToTheCacheAndIdentifiedAgain()
        {
            List<OperationModel> models = mOldDriver.OperationModelContainer.OperationModels;
            OperationModel lowCurrent = models.Single(model => model.ID == ControlLineOperation.LowCurrentMeasurement);
            OperationModel generalRead = models.Single(model => model.ID == ControlLineOperation.GeneralRead);
            // With every pending value at zero, no operation model matches, so the lookup returns
            // null.
            Assert.Null(mOldDriver.GetCypressOperationModel(mOldDriver.GetNextWriteValues()));

            mOldDriver.WriteSettingsToCache(lowCurrent);
            Assert.Equal(new[] { 1, 0, 1, 0, 1, 0 }, mOldDriver.GetNextWriteValues());
            Assert.Same(lowCurrent, mOldDriver.GetCypressOperationModel(mOldDriver.GetNextWriteValues()));

            mOldDriver.WriteSettingsToCache(generalRead);
            Assert.Equal(new[] { 0, 1, 1, 0, 1, 0 }, mOldDriver.GetNextWriteValues());
            Assert.Same(generalRead, mOldDriver.GetCypressOperationModel(mOldDriver.GetNextWriteValues()));
            Assert.True(generalRead.IsPartial);

            // A default OperationModel is expected to be invalid for the six lines of the
            // connected board.
            Assert.False(new OperationModel().IsValid(mDriver.NumControlLinesForConnectedBoard));
        }

        [Fact]
        public void ValidationRefusesAChangedInputLineAndNoBoard()
        {
            string message;
            Assert.True(mDriver.ValidateNextWriteCache(out message));

            mOldDriver.ToggleNextWriteValue(5);
            Assert.False(mDriver.ValidateNextWriteCache(out message));
            Assert.Contains("Status", message);

            mDriver.Disconnect();
            Assert.False(mDriver.ValidateNextWriteCache(out message));
            Assert.Equal("No board is connected", message);
        }

        [Fact]
        public void FastestToggleFlipsTheGpioAndReportsOne()
        {
            // Starting from level 0, three toggles of GPIO 2 leave it at 1, and the pending write
            // values stay untouched.
            mOldDriver.ToggleFastestRate(2, 3);
            Assert.Equal(1, mOldDriver.Device.GetGpio(2));
            Assert.StartsWith("Toggled GPIO 2 3 times", mMessages.Last());
            Assert.Equal(new[] { 0, 0, 0, 0, 0, 0 }, mOldDriver.GetNextWriteValues());

            // GPIO 40 lies outside the simulated board's GPIOs 0 to 18, so the logged message
            // names it.
            mOldDriver.ToggleFastestRate(40, 3);
            Assert.Contains("GPIO 40", mMessages.Last());
        }

        [Fact]
        public void I2cWritesAndReadsWithOneAndTwoAddressBytes()
        {
            Assert.True(mDriver.I2cWrite(TiPartAddress, 0x12, 1, new byte[] { 1, 2, 3 }, TimeoutMs));
            Assert.Equal(new byte[] { 1, 2, 3 }, mDriver.I2cRead(TiPartAddress, 0x12, 1, 3, TimeoutMs));

            // Register 0x0112, sent with two address bytes, is a different register from 0x12, so
            // 0x12 still holds the 1 from the first write.
            Assert.True(mDriver.I2cWrite(TiPartAddress, 0x0112, 2, new byte[] { 0xAA }, TimeoutMs));
            Assert.Equal(new byte[] { 0xAA }, mDriver.I2cRead(TiPartAddress, 0x0112, 2, 1, TimeoutMs));
            Assert.Equal(new byte[] { 1 }, mDriver.I2cRead(TiPartAddress, 0x12, 1, 1, TimeoutMs));

            // A device that does not acknowledge makes I2cRead return null and log its address.
            Assert.Null(mDriver.I2cRead(0x50, 0, 1, 1, TimeoutMs));
            Assert.Contains("0x50", mMessages.Last());
        }

        [Fact]
        public void SpiFlashIsWrittenReadAndReadToAStream()
        {
            Assert.True(mOldDriver.SpiWrite(new CypressDriver.SpiWriteFlashRequest(0x1000, new byte[] { 0x12, 0x34 }, TimeoutMs)));
            // The flash starts erased, so the byte after the two programmed ones still reads 0xFF.
            Assert.Equal(new byte[] { 0x12, 0x34, 0xFF }, mOldDriver.SpiRead(new CypressDriver.SpiReadFlashRequest(0x1000, 3, TimeoutMs)));

            using (var stream = new MemoryStream())
            {
                Assert.True(mOldDriver.SpiRead(new CypressDriver.SpiReadFlashToFileRequest(0x1000, 2, stream, TimeoutMs)));
                Assert.Equal(new byte[] { 0x12, 0x34 }, stream.ToArray());
            }

            // 0x3FFFFF is the last byte of the 4 MiB flash, and 0x3FFFFF + 2 = 0x400001 goes past
            // its end, so the read returns null and logs a failure.
            Assert.Null(mOldDriver.SpiRead(new CypressDriver.SpiReadFlashRequest(0x3FFFFF, 2, TimeoutMs)));
            Assert.StartsWith("SPI read failed", mMessages.Last());
        }

        [Fact]
        public void SpiReadToAFileThatCannotBeMadeRestoresTheSelectLine()
        {
            // MainModel's constructor also builds the WPF view model, which does not run here, so
            // the model is given the fixture's drivers and a log the way the constructor joins them.
            var model = (MainModel)FormatterServices.GetUninitializedObject(typeof(MainModel));
            // A temporary file serves as the log so the test can read back what the model wrote.
            string log = Path.GetTempFileName();
            typeof(MainModel).GetField("mLogFullPath", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(model, log);
            typeof(MainModel).GetField("mOldCypressDriver", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(model, mOldDriver);
            typeof(MainModel).GetField("mN7018ADriver", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(model, mDriver);
            try
            {
                // An empty path cannot be opened as a file, so the call must fail, GPIO 14 must be
                // back at 0, and the log must record the failure.
                Assert.False(model.ReadSpiFlashToFile("", 0, 2, TimeoutMs));
                Assert.Equal(0, mOldDriver.Device.GetGpio(14));
                Assert.Contains("Could not read SPI flash to file", File.ReadAllText(log));
            }
            finally
            {
                File.Delete(log);
            }
        }

        [Fact]
        public void UsbControllerAndFpgaAreProgrammedFromFiles()
        {
            string usbImage = Path.GetTempFileName();
            string fpgaImage = Path.GetTempFileName();
            try
            {
                File.WriteAllBytes(usbImage, new byte[] { 1, 2, 3 });
                File.WriteAllBytes(fpgaImage, new byte[] { 4, 5 });
                // Programming only clears bits, so a plain program over 0xF0 would read back 0xF0
                // & 1 = 0. Reading 1,2,3 back therefore shows that programming from a file erases
                // first.
                mOldDriver.SpiWrite(new CypressDriver.SpiWriteFlashRequest(0, new byte[] { 0xF0, 0xF0, 0xF0 }, TimeoutMs));

                Assert.True(mDriver.ProgramUsbControllerFromFile(usbImage, TimeoutMs));
                Assert.True(mDriver.ProgramFpgaFromFile(fpgaImage, TimeoutMs));
                Assert.Equal(new byte[] { 1, 2, 3 }, mOldDriver.SpiRead(new CypressDriver.SpiReadFlashRequest(0, 3, TimeoutMs)));
                // The FPGA image is expected at 0x200000, the middle of the flash, apart from the
                // USB controller image at 0.
                Assert.Equal(new byte[] { 4, 5 }, mOldDriver.SpiRead(new CypressDriver.SpiReadFlashRequest(0x200000, 2, TimeoutMs)));

                Assert.False(mDriver.ProgramFpgaFromFile(usbImage + ".missing", TimeoutMs));
                Assert.Contains(".missing", mMessages.Last());
            }
            finally
            {
                File.Delete(usbImage);
                File.Delete(fpgaImage);
            }
        }

        [Fact]
        public void AdcReadingsComeFromTheFpgaRegisters()
        {
            // Registers from 0x10 hold one 16-bit value per channel, high byte first: channel 0
            // gets 0x0FFF = 4095 and channel 1 gets 0x0800 = 2048.
            mDriver.I2cWrite(FpgaAddress, 0x10, 1, new byte[] { 0x0F, 0xFF, 0x08, 0x00 }, TimeoutMs);

            Assert.Equal(4095, mDriver.ReadRawAdcValue(N7018ADriver.AdcChannel.Vbus));
            Assert.Equal(2048, mDriver.ReadRawAdcValue((byte)1));
            // Conversion scales by a full count of 4095: Vbus at 4095 gives 25.0, and Cc1 at 2048
            // gives 3.3 × 2048 / 4095 ≈ 1.6505.
            Assert.Equal(25.0, mDriver.ReadConvertedAdcValue(N7018ADriver.AdcChannel.Vbus), 6);
            Assert.Equal(3.3 * 2048 / 4095, mDriver.ReadConvertedAdcValue(N7018ADriver.AdcChannel.Cc1), 6);

            // An unknown channel, or any channel once disconnected, throws AdcReadFailedException
            // instead of returning a value.
            Assert.Throws<N7018ADriver.AdcReadFailedException>(() => mDriver.ReadRawAdcValue((byte)7));
            mDriver.Disconnect();
            Assert.Throws<N7018ADriver.AdcReadFailedException>(() => mDriver.ReadRawAdcValue(N7018ADriver.AdcChannel.Cc2));
        }

        [Fact]
        public void AdcChannelNamesAreParsed()
        {
            Assert.Equal(N7018ADriver.AdcChannel.Cc2, MainModel.GetAdcChannelFromName("Cc2"));
            // "Cc3" names no channel, so parsing throws ArgumentException.
            Assert.Throws<ArgumentException>(() => MainModel.GetAdcChannelFromName("Cc3"));
        }

        [Fact]
        public void ArgsTellWhetherTheBoardIsSimulated()
        {
            // The flag is accepted in lower case.
            Assert.True(new Args(new[] { "-cypresssim" }).IsCypressSim);
            Assert.False(new Args(new string[0]).IsCypressSim);
        }
    }
}
