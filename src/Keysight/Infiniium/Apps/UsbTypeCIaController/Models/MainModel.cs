/*
 * Sits between the view model and two drivers: the Cypress driver holds the cache of next-write
 * control line values, the operation models and SPI access, while the N7018A driver connects,
 * validates the cache and handles I2C, ADC and programming. Toggling a line or selecting an
 * operation model changes the cache, marks it dirty and raises LineChanged; a successful read or
 * write clears the flag. All messages pass through PostMessage, which appends to a rotated log
 * file and may raise NewMessage for the UI. The constructor prepares the log and drivers;
 * ApplicationShown then makes the first Connect.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using GalaSoft.MvvmLight;
using Keysight.Infiniium.Apps.UsbTypeCIaController.N7018A;
using Keysight.Infiniium.Apps.UsbTypeCIaController.ViewModels;

namespace Keysight.Infiniium.Apps.UsbTypeCIaController.Models
{
    internal class MainModel : ObservableObject
    {
        /// <summary>
        /// Shown whenever ReadFromHardware or WriteToHardware ends in failure, right after
        /// IsConnected is cleared.
        /// </summary>
        private const string PleaseRestartTheApplication = "Please restart the application.";
        /// <summary>
        /// GPIO whose next-write value is driven to 1 around a SPI flash read to file and restored
        /// afterwards.
        /// </summary>
        private const int SPI_SEL_GPIO_NUM = 14;
        private readonly CypressDriver mOldCypressDriver;
        private readonly N7018ADriver mN7018ADriver;
        private readonly bool mIsManualModeAllowed;
        private readonly string mLogFullPath;
        /// <summary>
        /// Backing field for IsCacheDirty: true while the cache holds values not yet written to or
        /// refreshed from the board.
        /// </summary>
        private bool mIsCacheDirty;
        private bool mIsConnected;
        private bool mIsStartupComplete;
        private bool mManualConnectionEnabled;
        private InteractionMode mMode;
        /// <summary>
        /// Operation model matching the cache, or the one last selected; the checks before each use
        /// allow it to be null or invalid for the connected board's line count.
        /// </summary>
        private OperationModel mSelectedCypressOperationModel;

        internal event EventHandler<LineEventArgs> LineChanged;

        internal event EventHandler<MessageEventArgs> NewMessage;

        internal MainModel(string[] args)
        {
            // Logs live in a shared folder under CommonApplicationData, so every user of the
            // machine writes to the same files.
            string folderPath = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData),
                @"Keysight\Infiniium\Apps\USB C-Connector\Type C Interconnect Assembly Controller\");

            Directory.CreateDirectory(folderPath);
            mLogFullPath = Path.Combine(folderPath, "log.txt");
            // Rotation must come first: ShiftFiles moves the previous log.txt to log2.txt, then
            // File.Create makes an empty log.txt and Close releases its handle so later appends
            // can open it.
            ShiftFiles(folderPath);
            File.Create(mLogFullPath).Close();

            var argsObject = new Args(args);
            mIsManualModeAllowed = true;


            // The Cypress driver gets PostMessage directly and passes showInUi itself, while
            // N7018A messages always reach the UI through DisplayDriverMessage.
            mOldCypressDriver = new CypressDriver(PostMessage, argsObject.IsCypressSim);
            mN7018ADriver = new N7018ADriver(DisplayDriverMessage);

            mSelectedCypressOperationModel = new OperationModel();

            var vml = new ViewModelLocator();
            vml.Main.SetReferences(this);
        }

        internal static IEnumerable<string> GetAdcChannelNames()
        {
            return Enum.GetNames(typeof(N7018ADriver.AdcChannel));
        }

        /// <summary>
        /// Reverse of GetAdcChannelNames; TryParse is called without ignoring case, so a name that
        /// doesn't parse throws ArgumentException.
        /// </summary>
        internal static N7018ADriver.AdcChannel GetAdcChannelFromName(string name)
        {
            N7018ADriver.AdcChannel channel;
            if (Enum.TryParse(name, out channel) == false)
                throw new ArgumentException("Tried to get AdcChannel enum for unrecognized name, conversion cannot be performed");
            return channel;
        }

        /// <summary>
        /// In Manual mode every assignment, even one that leaves the value unchanged, re-identifies
        /// the operation model from the next-write values; PropertyChanged fires only on an actual
        /// change.
        /// </summary>
        internal bool IsCacheDirty
        {
            get { return mIsCacheDirty; }
            set
            {
                Set(() => IsCacheDirty, ref mIsCacheDirty, value);
                if (Mode == InteractionMode.Manual)
                {
                    IdentifyNextWriteConfiguration();
                }
            }
        }

        internal InteractionMode Mode
        {
            get { return mMode; }
            set { Set(() => Mode, ref mMode, value); }
        }

        internal bool ManualConnectionEnabled
        {
            get { return mManualConnectionEnabled; }
            set { Set(() => ManualConnectionEnabled, ref mManualConnectionEnabled, value); }
        }

        internal bool IsConnected
        {
            get { return mIsConnected; }
            set { Set(() => IsConnected, ref mIsConnected, value); }
        }

        internal bool IsStartupComplete
        {
            get { return mIsStartupComplete; }
            set { Set(() => IsStartupComplete, ref mIsStartupComplete, value); }
        }

        internal bool IsManualModeAllowed
        {
            get { return mIsManualModeAllowed; }
        }

        internal bool HardwareWriteAvailable
        {
            get { return true; }
        }

        internal int NumControlLinesForConnectedBoard
        { get {return mN7018ADriver.NumControlLinesForConnectedBoard; } }


        public List<string> ControlLineDisplayableNames
        {
            get { return mN7018ADriver.ControlLineDisplayableNames; }

        }

        public List<string> ControlLineDisplayableIds
        {
            get { return mN7018ADriver.ControlLineDisplayableIds; }

        }

        public List<bool> IsPinOutput
        {
            get { return mN7018ADriver.IsPinOutput; }

        }

        /// <summary>
        /// Re-validates the pending cache with the N7018A driver on every get and drops the error
        /// text; ValidateRequested reports the same check with its message.
        /// </summary>
        public bool AreSelectedSettingsValid
        {
            get
            {
                string errorMessage;
                return mN7018ADriver.ValidateNextWriteCache(out errorMessage);
            }
        }

        /// <summary>
        /// With newLine false no timestamp is added, so each line is prefixed with a newline by
        /// hand.
        /// </summary>
        internal void About()
        {
            PostMessage(Environment.NewLine + "N7015A/N7016A Type C Interconnect Assembly Controller", true, false);
            PostMessage(Environment.NewLine + "Version " + Assembly.GetExecutingAssembly().GetName().Version, true, false);
            PostMessage(Environment.NewLine + "© Keysight Technologies, Inc. 2016", true, false);
        }

        /// <summary>
        /// Drops any open connection first, so this also serves as a reconnect; the Cypress driver
        /// is initialized only after the N7018A connection succeeds.
        /// </summary>
        internal bool Connect(bool reconnectingAfterWriteFailure)
        {
            if (IsConnected)
            {
                mN7018ADriver.Disconnect();
                IsConnected = false;
            }

            bool success = mN7018ADriver.Connect();
            if (success)
            {
                mOldCypressDriver.Initialize();
            }

            // Manual connection stays enabled exactly when the attempt failed, so the user can
            // retry.
            ManualConnectionEnabled = (success == false);

            if (success)
            {
                IsConnected = true;
                // On a first connect the default configuration is selected, all lines refreshed,
                // and the selection replaced by the model matching the last written values; the
                // dirty flag is cleared last because selecting the default sets it. A reconnect
                // after a write failure skips this and keeps the pending cache.
                if (reconnectingAfterWriteFailure == false)
                {
                    SelectDefaultControlLineConfiguration();
                    IsStartupComplete = true;
                    FireLineChanged(true, 0);
                    IdentifyLastWriteConfiguration();
                    Report("Ready");
                    IsCacheDirty = false;
                }
            }
            else
            {
                // The advice depends on context: after a write failure a restart is needed, a
                // simulated device points to the command line, and otherwise a retry is offered.
                if (reconnectingAfterWriteFailure)
                {
                    Report("Please check your connections and restart the application");
                }
                else if (mN7018ADriver.IsSimulatedDevice)
                {
                    Report("Please exit the application and check the command line options");
                }
                else
                {
                    Report("Please check your connections");
                    Report("You may retry using the 'Reconnect' button below, or exit the application");
                }
            }

            return success;
        }

        /// <summary>
        /// Always returns true; the message is reported only when a connection was open.
        /// </summary>
        internal bool Disconnect()
        {
            bool returnGreenToCloseApp = true;

            if (IsConnected)
            {
                Report("Disconnecting...");
                mN7018ADriver.Disconnect();
                IsConnected = false;
            }

            return returnGreenToCloseApp;
        }


        /// <summary>
        /// Toggles one pending line value and tells listeners only that line changed; in Manual
        /// mode, setting the dirty flag also re-identifies the operation model.
        /// </summary>
        internal void ToggleNextWriteValue(int lineNumber)
        {
            mOldCypressDriver.ToggleNextWriteValue(lineNumber);
            IsCacheDirty = true;
            FireLineChanged(false, lineNumber);
        }

        internal void ToggleNextGpioWriteValue(int gpioNum)
        {
            mOldCypressDriver.ToggleNextGpioWriteValue(gpioNum);
            IsCacheDirty = true;
            FireLineChanged(false, mOldCypressDriver.GetLineNumForGpioNum(gpioNum));
        }

        /// <summary>
        /// Reads the pending values, not the board; a lineNumber outside the returned array throws
        /// IndexOutOfRangeException.
        /// </summary>
        internal int GetNextWriteValue(int lineNumber)
        {
            int[] values = mOldCypressDriver.GetNextWriteValues();
            return values[lineNumber];
        }

        internal void ToggleFastestRate(int gpio, int numOfTimes)
        {
            mOldCypressDriver.ToggleFastestRate(gpio, numOfTimes);
        }


        internal void SelectDefaultControlLineConfiguration()
        {
            SelectCypressConfiguration(ControlLineOperation.LowCurrentMeasurement);
        }

        /// <summary>
        /// Does nothing if the requested configuration is already selected and valid for the board,
        /// so a second LowCurrentMeasurement request reports nothing. An unknown configuration, or
        /// one invalid for the board's line count, is reported and leaves selection and cache
        /// unchanged; otherwise the settings go into the cache only, marked dirty.
        /// </summary>
        internal void SelectCypressConfiguration(ControlLineOperation config)
        {
            if (
                (mSelectedCypressOperationModel != null)
                &&
                (mSelectedCypressOperationModel.IsValid(mN7018ADriver.NumControlLinesForConnectedBoard))
                &&
                (mSelectedCypressOperationModel.ID == config))
            {
                return;
            }

            OperationModel model = mOldCypressDriver.OperationModelContainer.OperationModels.Find(candidate => candidate.ID == config);
            if (model == null || !model.IsValid(mN7018ADriver.NumControlLinesForConnectedBoard))
            {
                Report("Internal error: Tried to select unknown GPIO configuration (" + config + ")");
                return;
            }

            mSelectedCypressOperationModel = model;
            UpdateCacheFromOperationModel(model);
            IsCacheDirty = true;
            Report("Selected Cypress config: " + model.DisplayableName);
        }

        internal bool IsPartialOperationSelected
        {
            get { return (mSelectedCypressOperationModel != null && mSelectedCypressOperationModel.IsValid(mN7018ADriver.NumControlLinesForConnectedBoard) && mSelectedCypressOperationModel.IsPartial); }
        }

        /// <summary>
        /// Discards pending changes in the Cypress driver, re-identifies the model from the
        /// next-write values, refreshes every line, then clears the dirty flag.
        /// </summary>
        internal void CancelChangesRequested()
        {
            mOldCypressDriver.CancelNextWrite();
            IdentifyNextWriteConfiguration();
            FireLineChanged(true, 0);
            IsCacheDirty = false;
        }

        internal bool ReadRequested()
        {
            return ReadFromHardware();
        }

        internal bool WriteRequested()
        {
            return WriteToHardware();
        }

        internal void ValidateRequested()
        {
            string errorMessage;
            bool isValid = mN7018ADriver.ValidateNextWriteCache(out errorMessage);
            if (isValid)
            {
                Report("Settings are allowed.");
            }
            else
            {
                Report("Rejected settings: " + errorMessage);
            }
        }

        /// <summary>
        /// The handler is copied to a local so a listener removed between the null check and the
        /// call can't cause a NullReferenceException; LineNum is 0 when all lines changed.
        /// </summary>
        private void FireLineChanged(bool allLinesChanged, int lineNumber)
        {
            EventHandler<LineEventArgs> handler = LineChanged;
            if (handler != null)
            {
                var eventArgs = new LineEventArgs();
                eventArgs.AllLinesChanged = allLinesChanged;
                eventArgs.LineNum = lineNumber;
                handler(null, eventArgs);
            }
        }

        /// <summary>
        /// A failure after the retry marks the model disconnected rather than reconnecting.
        /// </summary>
        private bool ReadFromHardware()
        {
            bool success = ReadFromHardwareImp(true);
            if (success == false)
            {
                IsConnected = false;
                Report(PleaseRestartTheApplication);
            }
            return success;
        }

        /// <summary>
        /// Retries once, and a result of 0 means success: results 5 then 0 report reading twice and
        /// succeed, while two nonzero results return false.
        /// </summary>
        private bool ReadFromHardwareImp(bool onFailAttemptRecovery)
        {
            Report("Reading from hardware.");
            int readResult = mOldCypressDriver.ReadFromHardware();
            if (readResult == 0)
            {
                IsCacheDirty = false;
                Report("Read successful.");
                return true;
            }

            if (onFailAttemptRecovery == false)
            {
                return false;
            }

            return ReadFromHardwareImp(false);
        }



        private bool WriteToHardware()
        {
            bool success = WriteToHardwareImp(true);
            if (success == false)
            {
                IsConnected = false;
                Report(PleaseRestartTheApplication);
            }
            return success;
        }

        /// <summary>
        /// A result of 0 means the cache reached the board, so the dirty flag is cleared.
        /// </summary>
        private bool WriteToHardwareImp(bool onFailAttemptRecovery)
        {
            Report("Writing to hardware");
            int writeResult = mOldCypressDriver.WriteCacheToBoard();
            if (writeResult == 0)
            {
                IsCacheDirty = false;
                Report("Write successful");
                return true;
            }

            // With recovery turned off, the failure is reported as possibly leaving the hardware
            // registers unchanged.
            if (onFailAttemptRecovery == false)
            {
                Report("Hardware register values may not be updated");
                return false;
            }

            // On a failure with recovery enabled, the Cypress driver's last exception message is
            // reported and false is returned.
            if (writeResult != 0)
            {
                Report(mOldCypressDriver.LastExceptionMessage);
                return false;
            }

            Report("Write failed; re-establishing connection and retrying...");

            bool disconnected = Disconnect();
            if (disconnected == false)
            {
                Report("Hardware register values may not be updated");
                return false;
            }

            bool connected = Connect(true);
            if (connected == false)
            {
                Report("Hardware register values may not be updated");
                return false;
            }

            return WriteToHardwareImp(false);
        }

        private void IdentifyNextWriteConfiguration()
        {
            mSelectedCypressOperationModel = mOldCypressDriver.GetCypressOperationModel(mOldCypressDriver.GetNextWriteValues());
        }

        private void IdentifyLastWriteConfiguration()
        {
            mSelectedCypressOperationModel = mOldCypressDriver.GetCypressOperationModel(mOldCypressDriver.GetLastWriteValues());
        }

        /// <summary>
        /// Every line may change, so listeners are told to refresh all of them.
        /// </summary>
        private void UpdateCacheFromOperationModel(OperationModel operationModel)
        {
            mOldCypressDriver.WriteSettingsToCache(operationModel);
            FireLineChanged(true, 0);
        }


        /// <summary>
        /// Returns the bytes as hexadecimal text, two digits per byte, so 0x0A and 0xFF become
        /// 0AFF; a null result from the driver yields an empty string with no further message.
        /// </summary>
        internal string ReadI2CData(byte deviceAddress, uint readAddress, uint numAddressBytes, uint numBytesToRead, uint timeoutMs)
        {
            Report("Reading from I2C");
            byte[] bytes = mN7018ADriver.I2cRead(deviceAddress, readAddress, numAddressBytes, numBytesToRead, timeoutMs);
            if (bytes != null)
            {
                Report("I2C read successful");
                var converter = new System.Runtime.Remoting.Metadata.W3cXsd2001.SoapHexBinary(bytes);
                return converter.ToString();
            }
            return "";
        }

        internal bool WriteI2CData(string hexData, byte deviceAddress, uint writeAddress, uint numAddressBytes, uint timeoutMs)
        {
            Report("Writing to I2C");
            // SoapHexBinary.Parse throws on text that isn't valid hex, before anything is sent to
            // the device.
            byte[] bytes = System.Runtime.Remoting.Metadata.W3cXsd2001.SoapHexBinary.Parse(hexData).Value;
            bool result = mN7018ADriver.I2cWrite(deviceAddress, writeAddress, numAddressBytes, bytes, timeoutMs);
            if (result)
            {
                Report("I2C write successful");
            }
            return result;
        }

        internal string ReadSpiFlashData(uint readAddress, uint numBytesToRead, uint timeoutMs)
        {
            Report("Reading from SPI Flash");
            CypressDriver.SpiReadFlashRequest request = new CypressDriver.SpiReadFlashRequest(readAddress, numBytesToRead,
                timeoutMs);
            byte[] bytes = mOldCypressDriver.SpiRead(request);
            if (bytes != null)
            {
                Report("SPI read successful");
                var converter = new System.Runtime.Remoting.Metadata.W3cXsd2001.SoapHexBinary(bytes);
                return converter.ToString();
            }
            return "";
        }

        internal bool WriteSpiFlashData(string hexData, uint writeAddress, uint timeoutMs)
        {
            Report("Writing to SPI Flash");
            byte[] bytes = System.Runtime.Remoting.Metadata.W3cXsd2001.SoapHexBinary.Parse(hexData).Value;
            CypressDriver.SpiWriteFlashRequest request = new CypressDriver.SpiWriteFlashRequest(writeAddress, bytes, timeoutMs);
            bool result = mOldCypressDriver.SpiWrite(request);
            if (result)
            {
                Report("SPI write successful");
            }
            return result;
        }

        internal bool ProgramSpiFlashFromFile(string filePath, uint writeAddress, uint timeoutMs)
        {
            bool result = mN7018ADriver.ProgramUsbControllerFromFile(filePath, timeoutMs);
            if (result)
            {
                Report("SPI flash programmed");
            }
            else
            {
                Report("Failed to program SPI flash");
            }
            return result;
        }

        internal bool ProgramSpiFlashFromFile(string filePath, uint timeoutMs)
        {
            return ProgramSpiFlashFromFile(filePath, 0, timeoutMs);
        }

        internal bool ProgramSpiFpgaFromFile(string filePath, uint timeoutMs)
        {
            bool result = mN7018ADriver.ProgramFpgaFromFile(filePath, timeoutMs);
            if (result)
            {
                Report("FPGA programmed");
            }
            else
            {
                Report("Failed to program FPGA");
            }
            return result;
        }

        /// <summary>
        /// Read the board so current line states are kept, drive the select GPIO to 1 and write it,
        /// read the flash into a new file, then toggle the GPIO back if it was 0 and write again. A
        /// GPIO already at 1 is left alone both times.
        /// </summary>
        internal bool ReadSpiFlashToFile(string filePath, uint readAddress, uint numBytesToRead, uint timeoutMs)
        {
            bool result = false;
            // read before changing gpios to preserve any changes made
            ReadFromHardware();
            int oldGpioVal = mOldCypressDriver.GetNextGpioWriteValue(SPI_SEL_GPIO_NUM);
            if (oldGpioVal != 1)
            {
                ToggleNextGpioWriteValue(SPI_SEL_GPIO_NUM);
            }

            //write gpio 
            WriteToHardware();

            Report("Reading SPI Flash to file");
            try
            {
                // FileMode.CreateNew refuses an existing file with an IOException, which the catch
                // below reports.
                using (FileStream fs = new FileStream(filePath, FileMode.CreateNew))
                {
                    CypressDriver.SpiReadFlashToFileRequest request =
                   new CypressDriver.SpiReadFlashToFileRequest(readAddress, numBytesToRead, fs, timeoutMs);
                    result = mOldCypressDriver.SpiRead(request);
                    if (result)
                    {
                        Report("SPI read to file successful");
                    }
                }
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException
                || exception is ArgumentException || exception is NotSupportedException)
            {
                // The file exists, can't be made there, or can't be written: the cause is shown,
                // and the select line is still restored below.
                Report("Could not read SPI flash to file (" + exception.Message + "), cancelling read. File path: " + filePath);
            }
            //restore gpio settings 
            if (oldGpioVal == 0)
            {
                ToggleNextGpioWriteValue(SPI_SEL_GPIO_NUM);
            }
            WriteToHardware();
            return result;
        }

        /// <summary>
        /// Each ADC read shows an AdcReadFailedException from the driver as a message and returns
        /// 0; other exceptions propagate.
        /// </summary>
        public UInt16 ReadRawAdcValue(byte adcChannelNumber)
        {
            UInt16 value = 0;
            try
            {
                value = mN7018ADriver.ReadRawAdcValue(adcChannelNumber);

            }
            catch (N7018ADriver.AdcReadFailedException exception)
            {
                PostMessage(exception.Message, true);

            }
            return value;
        }

        public UInt16 ReadRawAdcValue(N7018ADriver.AdcChannel channel)
        {
            UInt16 value = 0;
            try
            {
                value = mN7018ADriver.ReadRawAdcValue(channel);

            }
            catch (N7018ADriver.AdcReadFailedException exception)
            {
                PostMessage(exception.Message, true);

            }
            return value;
        }

        public double ReadConvertedAdcValue(N7018ADriver.AdcChannel channel)
        {
            double value = 0;
            try
            {
                value = mN7018ADriver.ReadConvertedAdcValue(channel);

            }
            catch (N7018ADriver.AdcReadFailedException exception)
            {
                PostMessage(exception.Message, true);

            }
            return value;
        }
        private void DisplayDriverMessage(string message)
        {
            PostMessage(message, true);
        }

        /// <summary>
        /// Every message is appended to the log with trailing periods trimmed, so "Ready." is
        /// logged as "Ready". With newLine true both texts start on a new line, and the UI text
        /// also gets a yyyy-MM-dd hh:mm:ss tt timestamp on a 12-hour clock.
        /// </summary>
        private void PostMessage(string message, bool showInUi, bool newLine = true)
        {
            string fileMessage = (newLine ? Environment.NewLine : string.Empty) + message.TrimEnd('.');
            File.AppendAllText(mLogFullPath, fileMessage);
            if (showInUi)
            {
                EventHandler<MessageEventArgs> handler = NewMessage;
                if (handler != null)
                {
                    var eventArgs = new MessageEventArgs();
                    eventArgs.Message = (newLine ? Environment.NewLine + DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss tt  ") : string.Empty)
                        + message;
                    handler(null, eventArgs);

                }
            }
        }

        /// <summary>
        /// Log-only: NewMessage is not raised.
        /// </summary>
        internal void WriteToLog(string message)
        {
            PostMessage(message, false);
        }

        private void Report(string message)
        {
            PostMessage(message, true);
        }

        /// <summary>
        /// Banner lines go out without timestamps, then the first connection is attempted as a
        /// fresh start.
        /// </summary>
        internal void ApplicationShown()
        {
            PostMessage("Keysight Infiniium USB Type C Interconnect Assembly Controller" + Environment.NewLine, true, false);
            PostMessage("Sets Cypress CYUSBS236 USB DVK Board control line levels", true, false);
            Connect(false);
        }

        /// <summary>
        /// Keeps up to nine earlier logs: log9.txt is deleted, then files move up one number from
        /// log8 down to log.txt, which becomes log2.txt. Going from high to low leaves each target
        /// name free, as File.Move fails if the destination exists.
        /// </summary>
        private static void ShiftFiles(string path)
        {
            if (path == null)
                return;

            string filePath9 = Path.Combine(path, "log9.txt");
            File.Delete(filePath9);

            for (int i = 8; i >= 1; i--)
            {
                string filePath = Path.Combine(path, "log" + ((i > 1) ? i.ToString() : string.Empty) + ".txt");
                if (File.Exists(filePath))
                {
                    string filePathNext = Path.Combine(path, "log" + (i + 1) + ".txt");
                    File.Move(filePath, filePathNext);
                }
            }
        }
    }
}
