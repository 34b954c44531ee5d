/*
 * Binds a WPF window to a MainModel that drives a board's control lines, I2C and SPI transfers,
 * file-based SPI and FPGA programming, and ADC readings. Bindable properties hold the user's
 * inputs, and each relay command reads them and forwards one call to the model. SetReferences must
 * run before any command or model-dependent setter, because mModel stays null until then. After
 * that call, model PropertyChanged and LineChanged events flow back through
 * UpdatePropertyFromModel and UpdateControlLineValueIndicators into this object's properties. Hex
 * inputs are filtered by a regex when set and converted to numbers only when a command runs.
 */
using GalaSoft.MvvmLight;
using Keysight.Infiniium.Apps.UsbTypeCIaController.Models;
using Keysight.Infiniium.Apps.UsbTypeCIaController.N7018A;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Collections.ObjectModel;
using System.Threading;
using System;
using System.Linq;
using System.Linq.Expressions;
using GalaSoft.MvvmLight.Command;

namespace Keysight.Infiniium.Apps.UsbTypeCIaController.ViewModels
{
    /// <summary>
    /// View model for the main window. Many setters cascade into other setters, and MvvmLight's Set
    /// returns false for an unchanged value, which is what stops those cascades.
    /// </summary>
    class MainViewModel : ViewModelBase
    {
        /// <summary>
        /// Marker name passed to UpdatePropertyFromModel to refresh every model-derived property in
        /// one pass.
        /// </summary>
        private const string AllProperties = "AllProperties";

        /// <summary>
        /// The partial caption is chosen in the IsWriteAllowed setter when the model reports that a
        /// partial operation is selected.
        /// </summary>
        private const string WriteButtonCaptionText = "Write settings to hardware";
        private const string WriteButtonPartialCaptionText = "Write partial settings to hardware";

        /// <summary>
        /// Each display name is paired with the device's address as bare hex text.
        /// I2cDeviceAddressByte parses that text in base 16, so "38" becomes 0x38, which is 56.
        /// </summary>
        private const string I2C_DISP_NAME_TI_PART = "TI part: 0x38";
        private const string I2C_ADDR_TI_PART = "38";
        private const string I2C_DISP_NAME_FPGA = "FPGA: 0x76";
        private const string I2C_ADDR_FPGA = "76";
        /// <summary>
        /// "Other" has no entry in either map, so choosing it leaves I2cDeviceAddress as it is. Any
        /// typed address missing from the maps selects it.
        /// </summary>
        private const string I2C_DISP_NAME_OTHER = "Other";

        private string mWriteButtonCaption = WriteButtonCaptionText;
        /// <summary>
        /// Manual controls start collapsed. Auto controls start Visible, because that is
        /// Visibility's default value, until IsManualMode changes.
        /// </summary>
        private Visibility mManualModeControlsVisibility = Visibility.Collapsed;
        private Visibility mAutoModeControlsVisibility;
        private ObservableCollection<string> mControlLineNames = new ObservableCollection<string>();
        private ObservableCollection<string> mControlLineIds = new ObservableCollection<string>();
        private bool mAutoScrollMessages;
        /// <summary>
        /// Seeded with 13 empty strings by the constructor. UpdateControlLineValueIndicators writes
        /// into a copy by pin index, so the model's line count must not exceed this length.
        /// </summary>
        private List<string> mValues = new List<string>();
        private bool mIsCacheDirty;
        private bool mIsConnected;
        private bool mIsManualMode;
        private Visibility mInternalModeControlVisibility;
        private string mMessages;
        private MainModel mModel;
        private bool mIsWriteAllowed;
        private ObservableCollection<bool> mIsPinOutput = new ObservableCollection<bool>();
        private bool mAreSelectedSettingsValid;
        private ControlLineOperation mSelectedOperation;

        /// <summary>
        /// Kept as text so the boxes can hold anything. FastestToggleClicked parses both values and
        /// does nothing unless both parse.
        /// </summary>
        private string mFastestToggleGpio = "0";
        private string mFastestToggleNumOfTimes = "1000";

        /// <summary>
        /// The I2C defaults target the first listed device, address 0, 4 bytes each way, with a
        /// timeout of 1000 passed straight to the model.
        /// </summary>
        private string mI2cDeviceAddress = I2C_ADDR_TI_PART;
        private uint mI2cTimeout = 1000;
        private string mI2cWriteAddress = "0";
        private uint mNumI2cWriteAddrChars = 2;
        private uint mI2cNumBytesToWrite = 4;
        private string mI2cReadAddress = "0";
        private uint mNumI2cReadAddrChars = 2;
        private uint mI2cNumBytesToRead = 4;
        private string mI2cReadBuffer;
        private bool mI2cSameReadWriteSettings;
        private string mI2cWriteBuffer;
        private bool mIsTwoByteI2cWriteAddr;
        private bool mIsTwoByteI2cReadAddr;
        private bool mIsI2cWriteValid;
        /// <summary>
        /// These two maps must stay exact inverses. SelectedI2cDevice and I2cDeviceAddress update
        /// each other through them, and the loop ends because Set returns false on the second,
        /// unchanged assignment.
        /// </summary>
        private Dictionary<string, string> i2cDeviceNameToAddress = new Dictionary<string, string>() { { I2C_DISP_NAME_TI_PART, I2C_ADDR_TI_PART }, { I2C_DISP_NAME_FPGA, I2C_ADDR_FPGA } };
        private Dictionary<string, string> i2cAddressToDeviceName = new Dictionary<string, string>() { { I2C_ADDR_TI_PART, I2C_DISP_NAME_TI_PART }, { I2C_ADDR_FPGA, I2C_DISP_NAME_FPGA } };

        private ObservableCollection<string> mAvailableI2cDeviceList = new ObservableCollection<string>() { I2C_DISP_NAME_TI_PART, I2C_DISP_NAME_FPGA, I2C_DISP_NAME_OTHER };
        private string mSelectedI2cDevice = I2C_DISP_NAME_TI_PART;

        private uint mSpiNumBytesToWrite = 4;
        private uint mSpiNumBytesToRead = 4;
        private string mSpiAddress = "0";
        private uint mSpiTimeout = 1000;
        private string mSpiReadBuffer;
        private string mSpiWriteBuffer;
        private bool mIsSpiWriteValid;
        /// <summary>
        /// Looked up once in the constructor. SignalColors uses it for every line that is not high.
        /// </summary>
        private readonly SolidColorBrush mAcclControlTextBrush;
        private ObservableCollection<string> mAdcChannelList;
        private string mSelectedAdcChannel;
        private byte mCustomAdcChannel;
        private uint mCustomAdcReadingRaw;
        private uint mAdcReadingRaw;
        private double mAdcReadingConverted;

        /// <summary>
        /// Accepts an optional 0x or 0X prefix followed by at least one hex digit, with nothing
        /// else. Setters also let an empty string through so a box can be cleared, but Convert then
        /// has no digits to parse when a command reads the value.
        /// </summary>
        static Regex hexNumberRegex = new Regex(@"^(0[xX])?[A-Fa-f0-9]+$");

        /// <summary>
        /// Must run on a WPF UI thread, since it creates a Window. Commands are wired here, but
        /// their handlers use mModel, so SetReferences is still required before any command runs.
        /// </summary>
        public MainViewModel()
        {
            AboutRelayCommand = new RelayCommand(AboutClicked);
            ConnectRelayCommand = new RelayCommand(ConnectClicked);
            LineButtonRelayCommand = new RelayCommand<string>(LineButtonClicked);
            CancelUnwrittenChangesRelayCommand = new RelayCommand(CancelUnwrittenChangesClicked);
            WriteDefaultsRelayCommand = new RelayCommand(WriteDefaultsClicked);
            WriteRelayCommand = new RelayCommand(WriteClicked);
            ValidateControlLineSettingsRelayCommand = new RelayCommand(ValidateControlLineSettingsClicked);
            FastestToggleRelayCommand = new RelayCommand(FastestToggleClicked);
            ReadPinValuesRelayCommand = new RelayCommand(ReadPinValuesClicked);
            ReadI2CDataRelayCommand = new RelayCommand(ReadI2CDataClicked);
            WriteI2CDataRelayCommand = new RelayCommand(WriteI2CDataClicked);
            WriteI2CFromFileRelayCommand = new RelayCommand(WriteI2CFromFileClicked);
            ReadSpiDataRelayCommand = new RelayCommand(ReadSpiDataClicked);
            WriteSpiDataRelayCommand = new RelayCommand(WriteSpiDataClicked);
            WriteSpiFromFileRelayCommand = new RelayCommand(WriteSpiFromFileClicked);
            ReadSpiToFileRelayCommand = new RelayCommand(ReadSpiToFileClicked);
            ProgFpgaFromFileRC = new RelayCommand(ProgFpgaFromFileClicked);
            ProgTiChipFromFileRC = new RelayCommand(ProgTiChipFromFileClicked);
            ReadCustomAdcChannelRC = new RelayCommand(ReadCustomAdcChannelClicked);
            ReadAdcChannelRC = new RelayCommand(ReadAdcChannelClicked);
            ReadAndConvertAdcChannelRC = new RelayCommand(ReadAndConvertAdcChannelClicked);

            // One empty slot per possible line. An empty value counts as not high in IsLineHigh
            // and SignalColors.
            for (int i = 0; i < 13; ++i)
            {
                mValues.Add(string.Empty);
            }

            // The ADC channel names come from a static model method, so they are available before
            // SetReferences. The first name becomes the default selection, and with no names the
            // selection stays null.
            mAdcChannelList = new ObservableCollection<string>(MainModel.GetAdcChannelNames());
            if (mAdcChannelList.Count > 0)
            {
                mSelectedAdcChannel = mAdcChannelList[0];
            }

            // A throwaway Window is created only to resolve the resource through application
            // resources. FindResource throws if the key is missing, so the app's resources must
            // define it.
            mAcclControlTextBrush = (SolidColorBrush) new Window().FindResource("AcclControlTextBrush");
        }

        public string WriteButtonCaption
        {
            get { return mWriteButtonCaption; }

            set { Set(() => WriteButtonCaption, ref mWriteButtonCaption, value); }
        }

        /// <summary>
        /// The list is replaced as a whole and never edited in place, so WPF sees each change as a
        /// new reference.
        /// </summary>
        public List<string> Values
        {
            get { return mValues; }

            set
            {
                Set(() => Values, ref mValues, value);
                // Skipped for null because the derived lists run LINQ over Values, which cannot
                // enumerate null. UpdateControlLineValueIndicators briefly assigns null for this
                // reason.
                if (value != null)
                {
                    UpdateGuiAfterValueChange();
                }
            }
        }

        /// <summary>
        /// Rebuilt on every get. A value of exactly "1" gives LimeGreen, while "0", "" or any other
        /// text gives the theme brush. For example, values ["1","0",""] give [LimeGreen, theme,
        /// theme].
        /// </summary>
        public List<Brush> SignalColors
        {
            get
            {
                IEnumerable<SolidColorBrush> signalColors =
                    from v in Values
                    select v == "1" ? Brushes.LimeGreen : mAcclControlTextBrush;

                return new List<Brush>(signalColors);
            }
        }

        /// <summary>
        /// Replaced with a new collection whenever the model reports a connection change.
        /// </summary>
        public ObservableCollection<string> ControlLineIds
        {
            get { return mControlLineIds; }

            set { Set(() => ControlLineIds, ref mControlLineIds, value); }
        }

        public ObservableCollection<string> ControlLineNames
        {
            get { return mControlLineNames; }

            set { Set(() => ControlLineNames, ref mControlLineNames, value); }
        }

        /// <summary>
        /// The private setter means only UpdatePropertyFromModel refreshes this, and only in manual
        /// mode.
        /// </summary>
        public ObservableCollection<bool> IsPinOutput 
        {
            get { return mIsPinOutput; }

            private set { Set(() => IsPinOutput, ref mIsPinOutput, value); }
        }

        public ObservableCollection<string> AvailableI2cDeviceList
        {
            get { return mAvailableI2cDeviceList; }

            private set { Set(() => AvailableI2cDeviceList, ref mAvailableI2cDeviceList, value); }
        }

        /// <summary>
        /// Choosing a mapped name pushes its address into I2cDeviceAddress. That setter calls
        /// UpdateSelectedI2cDeviceFromAddr, which assigns the same name again and stops, since Set
        /// returns false.
        /// </summary>
        public string SelectedI2cDevice
        {
            get { return mSelectedI2cDevice; }

            set 
            {
                if (Set(() => SelectedI2cDevice, ref mSelectedI2cDevice, value))
                {
                    if (i2cDeviceNameToAddress.ContainsKey(SelectedI2cDevice))
                    {
                        I2cDeviceAddress = i2cDeviceNameToAddress[SelectedI2cDevice];
                    }
                }
                
            }
        }

        /// <summary>
        /// Trace for "76": the map gives the FPGA name, and assigning it sets the address to "76"
        /// again, which is unchanged and ends the loop. Trace for "50": it is not mapped, so the
        /// selection becomes Other and the typed address is kept.
        /// </summary>
        private void UpdateSelectedI2cDeviceFromAddr(string newAddress)
        {
            if (i2cAddressToDeviceName.ContainsKey(newAddress))
            {
                SelectedI2cDevice = i2cAddressToDeviceName[newAddress];
                return;
            }

            SelectedI2cDevice = I2C_DISP_NAME_OTHER;
        }

        public ObservableCollection<string> AdcChannelList
        {
            get
            {
                return mAdcChannelList;
            }
        }

        /// <summary>
        /// Resolved to a driver channel through MainModel.GetAdcChannelFromName only when a read
        /// command runs.
        /// </summary>
        public string SelectedAdcChannel
        {
            get
            {
                return mSelectedAdcChannel;
            }

            set
            {
                Set(() => SelectedAdcChannel, ref mSelectedAdcChannel, value);
            }
        }

        /// <summary>
        /// A raw channel byte for reads that bypass the named list, passed as-is to
        /// ReadRawAdcValue.
        /// </summary>
        public byte CustomAdcChannel
        {
            get
            {
                return mCustomAdcChannel;
            }

            set
            {
                Set(() => CustomAdcChannel, ref mCustomAdcChannel, value);
            }
        }

        public uint CustomAdcReadingRaw
        {
            get
            {
                return mCustomAdcReadingRaw;
            }

            set
            {
                Set(() => CustomAdcReadingRaw, ref mCustomAdcReadingRaw, value);
            }
        }

        public uint AdcReadingRaw
        {
            get
            {
                return mAdcReadingRaw;
            }

            set
            {
                Set(() => AdcReadingRaw, ref mAdcReadingRaw, value);
            }
        }

        public double AdcReadingConverted
        {
            get
            {
                return mAdcReadingConverted;
            }

            set
            {
                Set(() => AdcReadingConverted, ref mAdcReadingConverted, value);
            }
        }

        /// <summary>
        /// Parallel to SignalColors and rebuilt on each get. Index k is true only when Values[k] is
        /// "1".
        /// </summary>
        public List<bool> IsLineHigh
        {
            get
            {
                IEnumerable<bool> isLineHigh =
                    from v in Values
                    select v == "1";

                return new List<bool>(isLineHigh);
            }
        }

        /// <summary>
        /// Mirrors the model's dirty flag, copied in UpdatePropertyFromModel.
        /// </summary>
        public bool IsCacheDirty
        {
            get { return mIsCacheDirty; }

            set
            {
                if (Set(() => IsCacheDirty, ref mIsCacheDirty, value))
                {
                    // Reads the model's own flags rather than this copy, and is recomputed only
                    // when the copy changes. Writing is allowed only in manual mode with unwritten
                    // changes and hardware write available.
                    IsWriteAllowed = IsManualMode && mModel.IsCacheDirty && mModel.HardwareWriteAvailable;
                }
            }
        }

        /// <summary>
        /// Always equal to IsWriteAllowed. The IsWriteAllowed setter raises this property's change
        /// whenever that flag flips.
        /// </summary>
        public bool IsCancelAllowed
        {
            get
            {
                return IsWriteAllowed;
            }
        }

        public bool IsWriteAllowed 
        {
            get
            {
                return mIsWriteAllowed;
            }

            set
            {
                if (Set(() => IsWriteAllowed, ref mIsWriteAllowed, value))
                {
                    // The caption is re-chosen only when write permission flips. A change in the
                    // model's partial-operation flag alone does not update it.
                    WriteButtonCaption = mModel.IsPartialOperationSelected ? WriteButtonPartialCaptionText : WriteButtonCaptionText;
                    RaisePropertyChanged(() => IsCancelAllowed);
                }
            }
        }

        public bool AreSelectedSettingsValid
        {
            get { return mAreSelectedSettingsValid; }

            set { Set(() => AreSelectedSettingsValid, ref mAreSelectedSettingsValid, value); }
        }

        /// <summary>
        /// The model is told the operation on every assignment, even when Set finds the value
        /// unchanged.
        /// </summary>
        public ControlLineOperation SelectedOperation
        {
            get { return mSelectedOperation; }

            set
            {
                Set(() => SelectedOperation, ref mSelectedOperation, value);
                mModel.SelectCypressConfiguration(value);
            }
        }

        public string FastestToggleGpio
        {
            get { return mFastestToggleGpio; }

            set { Set(() => FastestToggleGpio, ref mFastestToggleGpio, value); }
        }
        
        public string FastestToggleNumOfTimes
        {
            get { return mFastestToggleNumOfTimes; }

            set { Set(() => FastestToggleNumOfTimes, ref mFastestToggleNumOfTimes, value); }
        }

        /// <summary>
        /// Text that is neither empty nor hex is dropped silently, so the previous address stays. A
        /// real change updates the device selection to match.
        /// </summary>
        public string I2cDeviceAddress
        {
            get { return mI2cDeviceAddress; }

            set
            {
                if (value.Length == 0 || IsHexNumber(value))
                {
                    if (Set(() => I2cDeviceAddress, ref mI2cDeviceAddress, value))
                    {
                        UpdateSelectedI2cDeviceFromAddr(I2cDeviceAddress);
                    }
                }
            }
        }

        /// <summary>
        /// Parses the text in base 16, so "76" gives 118. An empty string or a value above FF
        /// throws from Convert, so the address must be valid by the time a command reads it.
        /// </summary>
        internal byte I2cDeviceAddressByte
        {
            get
            {
                return Convert.ToByte(I2cDeviceAddress, 16);
            }
        }

        /// <summary>
        /// Turning the option on copies the write address, byte count and address width to the read
        /// side once. After that, the write-side setters keep them mirrored. The inverse property
        /// is raised on every assignment.
        /// </summary>
        public bool I2cSameReadWriteSettings
        {
            get { return mI2cSameReadWriteSettings; }

            set
            {
                Set(() => I2cSameReadWriteSettings, ref mI2cSameReadWriteSettings, value);
                RaisePropertyChanged(() => I2cDifferentReadWriteSettings);

                if (I2cSameReadWriteSettings)
                {
                    I2cReadAddress = I2cWriteAddress;
                    I2cNumBytesToRead = I2cNumBytesToWrite;
                    IsTwoByteI2cReadAddr = IsTwoByteI2cWriteAddr;
                }
            }
        }

        public bool I2cDifferentReadWriteSettings
        {
            get { return !I2cSameReadWriteSettings; }
        }

        public uint I2cTimeout
        {
            get { return mI2cTimeout; }

            set { Set(() => I2cTimeout, ref mI2cTimeout, value); }
        }

        /// <summary>
        /// While read and write settings are shared, each real change is copied to I2cReadAddress,
        /// which applies the same hex filter.
        /// </summary>
        public string I2cWriteAddress
        {
            get { return mI2cWriteAddress; }

            set
            {
                if (value.Length == 0 || IsHexNumber(value))
                {
                    if (Set(() => I2cWriteAddress, ref mI2cWriteAddress, value))
                    {
                        if (I2cSameReadWriteSettings)
                        {
                            I2cReadAddress = I2cWriteAddress;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Converted in base 16 at command time, so "1A" gives 26. A "0x" prefix is accepted by
        /// Convert as well.
        /// </summary>
        internal uint I2cWriteAddressUint
        {
            get
            {
                return Convert.ToUInt32(I2cWriteAddress, 16);
            }
        }

        /// <summary>
        /// Besides mirroring to the read side, this recomputes the expected hex-digit count for the
        /// address box. Two bytes give 4 characters and one byte gives 2.
        /// </summary>
        public bool IsTwoByteI2cWriteAddr
        {
            get
            {
                return mIsTwoByteI2cWriteAddr;
            }

            set
            {
                Set(() => IsTwoByteI2cWriteAddr, ref mIsTwoByteI2cWriteAddr, value);

                if (I2cSameReadWriteSettings)
                {
                    IsTwoByteI2cReadAddr = IsTwoByteI2cWriteAddr;
                }

                NumI2cWriteAddrChars = NumI2cWriteAddrBytes * 2;
            }
        }

        /// <summary>
        /// The address width in bytes is passed to the model with the write address.
        /// </summary>
        public uint NumI2cWriteAddrBytes
        {
            get
            {
                if (!IsTwoByteI2cWriteAddr) return 1;
                return 2;
            }
        }

        public uint NumI2cWriteAddrChars
        {
            get { return mNumI2cWriteAddrChars; }

            set { Set(() => NumI2cWriteAddrChars, ref mNumI2cWriteAddrChars, value); }
        }

        /// <summary>
        /// Besides mirroring to the read count, this checks that the buffer holds enough hex
        /// digits, two per byte. For example, buffer "ABC" sets the count to 2, and 3 &gt;= 4
        /// fails, so the write is invalid. Buffer "ABCD" gives 4 &gt;= 4, so it is valid.
        /// </summary>
        public uint I2cNumBytesToWrite
        {
            get { return mI2cNumBytesToWrite; }

            set
            {
                Set(() => I2cNumBytesToWrite, ref mI2cNumBytesToWrite, value);
                if (I2cSameReadWriteSettings)
                {
                    I2cNumBytesToRead = I2cNumBytesToWrite;
                }

                // Until a buffer has been entered, the validity flag keeps its last value, which
                // is false at start.
                if (I2cWriteBuffer != null)
                {
                    IsI2cWriteValid = I2cWriteBuffer.Length >= I2cNumBytesToWrite * 2;
                }

            }
        }

        /// <summary>
        /// Unlike the write address, changes here are never copied back.
        /// </summary>
        public string I2cReadAddress
        {
            get { return mI2cReadAddress; }

            set
            {
                if (value.Length == 0 || IsHexNumber(value))
                {
                    Set(() => I2cReadAddress, ref mI2cReadAddress, value);
                }
            }
        }

        internal uint I2cReadAddressUint
        {
            get
            {
                return Convert.ToUInt32(I2cReadAddress, 16);
            }
        }

        /// <summary>
        /// This recomputes only the read-side digit count and has no mirroring.
        /// </summary>
        public bool IsTwoByteI2cReadAddr
        {
            get
            {
                return mIsTwoByteI2cReadAddr;
            }

            set
            {
                Set(() => IsTwoByteI2cReadAddr, ref mIsTwoByteI2cReadAddr, value);

                NumI2cReadAddrChars = NumI2cReadAddrBytes * 2;
            }
        }

        public uint NumI2cReadAddrBytes
        {
            get
            {
                if (!IsTwoByteI2cReadAddr) return 1;
                return 2;
            }
        }

        public uint NumI2cReadAddrChars
        {
            get { return mNumI2cReadAddrChars; }

            set { Set(() => NumI2cReadAddrChars, ref mNumI2cReadAddrChars, value); }
        }

        public uint I2cNumBytesToRead
        {
            get { return mI2cNumBytesToRead; }

            set { Set(() => I2cNumBytesToRead, ref mI2cNumBytesToRead, value); }
        }

        /// <summary>
        /// The text is stored in mSpiAddress and converted in base 16 by SpiAddrUint each time an
        /// SPI command runs.
        /// </summary>
        public string SpiAddrHex
        {
            get { return mSpiAddress; }

            set
            {
                if (value.Length == 0 || IsHexNumber(value))
                {
                    Set(() => SpiAddrHex, ref mSpiAddress, value);
                }
            }
        }

        internal uint SpiAddrUint
        {
            get
            {
                return Convert.ToUInt32(SpiAddrHex, 16);
            }
        }

        /// <summary>
        /// The same two-digits-per-byte rule as I2C. For example, a 5-character buffer gives
        /// ceil(5/2) = 3 bytes, and 5 &gt;= 6 is false.
        /// </summary>
        public uint SpiNumBytesToWrite
        {
            get { return mSpiNumBytesToWrite; }

            set
            {
                Set(() => SpiNumBytesToWrite, ref mSpiNumBytesToWrite, value);

                if (SpiWriteBuffer != null)
                {
                    IsSpiWriteValid = SpiWriteBuffer.Length >= SpiNumBytesToWrite * 2;
                }

            }
        }

        public uint SpiNumBytesToRead
        {
            get { return mSpiNumBytesToRead; }

            set { Set(() => SpiNumBytesToRead, ref mSpiNumBytesToRead, value); }
        }

        public uint SpiTimeout
        {
            get { return mSpiTimeout; }

            set { Set(() => SpiTimeout, ref mSpiTimeout, value); }
        }

        /// <summary>
        /// The early return keeps the model and this flag from feeding each other forever. A user
        /// change sets model.Mode, and if the model then reports Mode, UpdatePropertyFromModel
        /// assigns the same value here, Set returns false, and it stops.
        /// </summary>
        public bool IsManualMode
        {
            get { return mIsManualMode; }

            set 
            {
                bool changed = Set(() => IsManualMode, ref mIsManualMode, value);
                if (!changed)
                {
                    return;
                }
                mModel.Mode = IsManualMode ? InteractionMode.Manual : InteractionMode.Operations;
                // The two panels are toggled as opposites, so exactly one of them is visible after
                // any real change.
                AutoModeControlsVisibility = value ? Visibility.Collapsed : Visibility.Visible;
                ManualModeControlsVisibility = value ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        public Visibility ManualModeControlsVisibility
        {
            get { return mManualModeControlsVisibility; }

            set { Set(() => ManualModeControlsVisibility, ref mManualModeControlsVisibility, value); }
        }

        public Visibility AutoModeControlsVisibility
        {
            get { return mAutoModeControlsVisibility; }

            set { Set(() => AutoModeControlsVisibility, ref mAutoModeControlsVisibility, value); }
        }
        
        public string I2cReadBuffer
        {
            get { return mI2cReadBuffer; }

            set { Set(() => I2cReadBuffer, ref mI2cReadBuffer, value); }
        }

        /// <summary>
        /// A real change recalculates the byte count by rounding half the text length up. For
        /// example, "ABCDE" gives 3, and that assignment then checks validity. The length includes
        /// any "0x" prefix, so "0xAB" counts as 2 bytes.
        /// </summary>
        public string I2cWriteBuffer
        {
            get { return mI2cWriteBuffer; }

            set
            {
                if (value.Length == 0 || IsHexNumber(value))
                {
                    if (Set(() => I2cWriteBuffer, ref mI2cWriteBuffer, value))
                    {
                        I2cNumBytesToWrite = (uint)Math.Ceiling(I2cWriteBuffer.Length/2.0);
                    }
                }
            }
        }

        public bool IsI2cWriteValid
        {
            get
            {
                return mIsI2cWriteValid;
            }

            set
            {
                Set(() => IsI2cWriteValid, ref mIsI2cWriteValid, value);
            }
        }

        public string SpiReadBuffer
        {
            get { return mSpiReadBuffer; }

            set { Set(() => SpiReadBuffer, ref mSpiReadBuffer, value); }
        }

        /// <summary>
        /// Unlike I2C, the byte count is recomputed on every assignment attempt, not only on a real
        /// change.
        /// </summary>
        public string SpiWriteBuffer
        {
            get { return mSpiWriteBuffer; }

            set
            {
                if (value.Length == 0 || IsHexNumber(value))
                {
                    Set(() => SpiWriteBuffer, ref mSpiWriteBuffer, value);
                }

                // This runs even when the new text was rejected, so the count is recomputed from
                // the buffer that was kept, once there is one.
                if (SpiWriteBuffer != null)
                {
                    SpiNumBytesToWrite = (uint)Math.Ceiling(SpiWriteBuffer.Length / 2.0);
                }
            }
        }

        public bool IsSpiWriteValid
        {
            get
            {
                return mIsSpiWriteValid;
            }

            set
            {
                Set(() => IsSpiWriteValid, ref mIsSpiWriteValid, value);
            }
        }

        /// <summary>
        /// Toggling false then true makes AutoScrollMessages raise a change on every append, even
        /// though it ends as true each time. A view bound to it can therefore react to each new
        /// message.
        /// </summary>
        public string Messages
        {
            get { return mMessages; }

            set
            {
                Set(() => Messages, ref mMessages, value);
                AutoScrollMessages = false;
                AutoScrollMessages = true;
            }
        }

        public bool AutoScrollMessages
        {
            get { return mAutoScrollMessages; }

            set { Set(() => AutoScrollMessages, ref mAutoScrollMessages, value); }
        }

        public Visibility InternalModeControlVisibility
        {
            get { return mInternalModeControlVisibility; }

            set { Set(() => InternalModeControlVisibility, ref mInternalModeControlVisibility, value); }
        }

        public bool IsConnected
        {
            get { return mIsConnected; }

            set { Set(() => IsConnected, ref mIsConnected, value); }
        }

        /// <summary>
        /// Commands are created once in the constructor. The private setters keep the bindings
        /// pointing at the same instances.
        /// </summary>
        public RelayCommand AboutRelayCommand { get; private set; }

        public RelayCommand ConnectRelayCommand { get; private set; }

        public RelayCommand<string> LineButtonRelayCommand { get; private set; }

        public RelayCommand CancelUnwrittenChangesRelayCommand { get; private set; }

        public RelayCommand WriteDefaultsRelayCommand { get; private set; }

        public RelayCommand ValidateControlLineSettingsRelayCommand { get; private set; }

        public RelayCommand WriteRelayCommand { get; private set; }

        public RelayCommand FastestToggleRelayCommand { get; private set; }

        public RelayCommand ReadPinValuesRelayCommand { get; private set; }

        public RelayCommand ReadI2CDataRelayCommand { get; private set; }

        public RelayCommand WriteI2CDataRelayCommand { get; private set; }

        public RelayCommand WriteI2CFromFileRelayCommand { get; private set; }

        public RelayCommand ReadSpiDataRelayCommand { get; private set; }

        public RelayCommand WriteSpiDataRelayCommand { get; private set; }

        public RelayCommand WriteSpiFromFileRelayCommand { get; private set; }
        
        public RelayCommand ReadSpiToFileRelayCommand { get; private set; }

        public RelayCommand ProgFpgaFromFileRC { get; private set; }

        public RelayCommand ProgTiChipFromFileRC { get; private set; }

        public RelayCommand ReadCustomAdcChannelRC { get; private set; }
        public RelayCommand ReadAdcChannelRC { get; private set; }
        public RelayCommand ReadAndConvertAdcChannelRC { get; private set; }

        /// <summary>
        /// Must be called before the window is used, because almost every command and several
        /// setters call mModel. The three handlers subscribed here are how model changes reach the
        /// view.
        /// </summary>
        public void SetReferences(MainModel model)
        {
            mModel = model;
            mModel.NewMessage += ModelOnNewMessage;
            mModel.PropertyChanged += ModelOnPropertyChanged;
            mModel.LineChanged += ModelOnLineChanged;
            // Fills every line slot from the model's pending write values before the bulk property
            // refresh.
            UpdateControlLineValueIndicators(true, 0);
            UpdateGuiAfterValueChange();
            
            // Call this at the end
            UpdatePropertyFromModel(AllProperties);
        }

        private void ModelOnNewMessage(object sender, MessageEventArgs e)
        {
            // Each model message is appended, and a null starting value acts as empty in C# string
            // concatenation. The Messages setter then nudges auto-scroll.
            Messages += e.Message;
        }

        private void ModelOnPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            UpdatePropertyFromModel(e.PropertyName);
        }

        /// <summary>
        /// Each block is tested on its own, so AllProperties runs all five, and a single model
        /// property name runs at most one. Names are compared through GetPropertyName on an
        /// expression, so they follow renames of the model's properties.
        /// </summary>
        private void UpdatePropertyFromModel(string propertyName)
        {
            if (propertyName == AllProperties || propertyName == ObservableObject.GetPropertyName(() => mModel.IsStartupComplete))
            {
                // Startup completing, or a full refresh, clears write permission whatever the
                // dirty state is.
                IsWriteAllowed = false;
            }

            if (propertyName == AllProperties || propertyName == ObservableObject.GetPropertyName(() => mModel.IsConnected))
            {
                IsConnected = mModel.IsConnected;

                // New collections replace the old ones, so bound lists rebind instead of being
                // edited item by item.
                ControlLineIds = new ObservableCollection<string>(mModel.ControlLineDisplayableIds);
                ControlLineNames = new ObservableCollection<string>(mModel.ControlLineDisplayableNames);
            }

            if (propertyName == AllProperties || propertyName == ObservableObject.GetPropertyName(() => mModel.IsManualModeAllowed))
            {
                InternalModeControlVisibility = mModel.IsManualModeAllowed ? Visibility.Visible : Visibility.Collapsed;
            }

            if (propertyName == AllProperties || propertyName == ObservableObject.GetPropertyName(() => mModel.Mode))
            {
                // Assigning here re-enters the IsManualMode setter, which writes model.Mode back
                // only if the value actually changed.
                IsManualMode = mModel.Mode == InteractionMode.Manual;

                if (IsManualMode)
                {
                    // Pin directions are copied only when entering or refreshing in manual mode.
                    // In operations mode the previous collection stays as it was.
                    IsPinOutput = new ObservableCollection<bool>(mModel.IsPinOutput);
                }
            }

            if (propertyName == AllProperties || propertyName == ObservableObject.GetPropertyName(() => mModel.IsCacheDirty))
            {
                IsCacheDirty = mModel.IsCacheDirty;
            }
        }

        /// <summary>
        /// Forces the model into the GeneralRead configuration without changing SelectedOperation.
        /// </summary>
        private void SelectGeneralConfigurationFromRadios()
        {
            mModel.SelectCypressConfiguration(ControlLineOperation.GeneralRead);
        }

        private void ModelOnLineChanged(object sender, LineEventArgs e)
        {
            UpdateControlLineValueIndicators(e.AllLinesChanged, e.LineNum);
        }

        /// <summary>
        /// Copies mValues first, because assigning Values = null below also sets mValues to null.
        /// Only the changed indices are overwritten with the model's next write value as text. For
        /// example, allLinesChanged false with lineNum 3 updates index 3 alone.
        /// </summary>
        private void UpdateControlLineValueIndicators(bool allLinesChanged, int lineNum)
        {
            var values = new List<string>(mValues);

            int numPins = mModel.NumControlLinesForConnectedBoard;
            for (int k = 0; k < numPins; ++k)
            {
                if (allLinesChanged || k == lineNum)
                {
                    values[k] = mModel.GetNextWriteValue(k).ToString();
                }
            }

            // The null pass is skipped by the Values setter's derived-list refresh. The second
            // assignment then raises Values, IsLineHigh and SignalColors with the new list.
            Values = null;  // triggers update in Gui indicators
            Values = values;
            // Validity is re-read from the model after every line change, so the flag follows each
            // toggle.
            AreSelectedSettingsValid = mModel.AreSelectedSettingsValid;
        }

        private void AboutClicked()
        {
            mModel.About();
        }

        /// <summary>
        /// Connection runs on a new thread so the UI thread is not blocked. The handler returns
        /// before connecting has finished.
        /// </summary>
        private void ConnectClicked()
        {
            new Thread(DoConnect).Start();
        }

        private void DoConnect()
        {
            mModel.Connect(false);
        }

        private void CancelUnwrittenChangesClicked()
        {
            mModel.CancelChangesRequested();
            IsWriteAllowed = false;
        }

        /// <summary>
        /// Selecting the default configuration must come before the write request so that the
        /// defaults are what gets written. Permission is cleared whether or not the write succeeds.
        /// </summary>
        private void WriteDefaultsClicked()
        {
            mModel.SelectDefaultControlLineConfiguration();
            mModel.WriteRequested();
            IsWriteAllowed = false;
        }

        /// <summary>
        /// Write permission is cleared only when the model reports success, so a failed write
        /// leaves Write and Cancel enabled for a retry.
        /// </summary>
        private void WriteClicked()
        {
            var success = mModel.WriteRequested();
            if (success)
            {
                IsWriteAllowed = false;
                RaisePropertyChanged(() => IsCancelAllowed);
            }
        }

        private void ValidateControlLineSettingsClicked()
        {
            mModel.ValidateRequested();
        }

        /// <summary>
        /// The command parameter is the line number as text. int.Parse throws if it is not a valid
        /// integer.
        /// </summary>
        private void LineButtonClicked(string lineNum)
        {
            mModel.ToggleNextWriteValue(int.Parse(lineNum));
        }

        /// <summary>
        /// If either text fails to parse as an integer, the click does nothing and gives no
        /// message.
        /// </summary>
        private void FastestToggleClicked()
        {
            int pinNumberAsInt;
            bool parseGpioNumberSucceeded = int.TryParse(mFastestToggleGpio, out pinNumberAsInt);
            int numOfTimesAsInt;
            bool parseNumberOfTimesSucceeded = int.TryParse(mFastestToggleNumOfTimes, out numOfTimesAsInt);

            if (parseGpioNumberSucceeded && parseNumberOfTimesSucceeded)
            {
                mModel.ToggleFastestRate(pinNumberAsInt, numOfTimesAsInt);
            }
        }

        /// <summary>
        /// The indicators are refreshed even when the read fails. Write permission is cleared only
        /// on success.
        /// </summary>
        private void ReadPinValuesClicked()
        {
            var success = mModel.ReadRequested();
            UpdateControlLineValueIndicators(true, 0);
            if (success)
            {
                IsWriteAllowed = false;
                RaisePropertyChanged(() => IsCancelAllowed);
            }
        }

        /// <summary>
        /// The file's full text goes through the I2cWriteBuffer setter, so it must pass the hex
        /// filter to be accepted, and it then sets the byte count.
        /// </summary>
        private void WriteI2CFromFileClicked()
        {
            // Configure open file dialog box
            var dialog = new Microsoft.Win32.OpenFileDialog();

            // Show open file dialog box
            var result = dialog.ShowDialog();

            // Process open file dialog box results 
            if (result == true)
            {
                // Open document 
                I2cWriteBuffer = System.IO.File.ReadAllText(dialog.FileName);
            }
        }

        /// <summary>
        /// The read uses the read-side address, address width and count, not the write-side ones.
        /// The returned text replaces the read buffer.
        /// </summary>
        private void ReadI2CDataClicked()
        {
            WaitCursorExecuteAction(() => {
                I2cReadBuffer = mModel.ReadI2CData(I2cDeviceAddressByte, I2cReadAddressUint, NumI2cReadAddrBytes, I2cNumBytesToRead, I2cTimeout);
            });
        }

        /// <summary>
        /// The model receives the whole write buffer text. I2cNumBytesToWrite is not passed to this
        /// call.
        /// </summary>
        private void WriteI2CDataClicked()
        {
            WaitCursorExecuteAction(() => {
                mModel.WriteI2CData(I2cWriteBuffer, I2cDeviceAddressByte, I2cWriteAddressUint, NumI2cWriteAddrBytes, I2cTimeout);
            });
        }

        /// <summary>
        /// Only the file name is passed, so the model reads and writes the file's contents to flash
        /// at the SPI address.
        /// </summary>
        private void WriteSpiFromFileClicked()
        {
            // Configure open file dialog box
            Microsoft.Win32.OpenFileDialog dialog = new Microsoft.Win32.OpenFileDialog();

            // Show open file dialog box
            bool? result = dialog.ShowDialog();

            // Process open file dialog box results 
            if (result == true)
            {
                WaitCursorExecuteAction(() => {
                    mModel.ProgramSpiFlashFromFile(dialog.FileName, SpiAddrUint, SpiTimeout);
                });
            }
        }

        /// <summary>
        /// SPI reads reuse the same address and timeout fields as writes and file operations.
        /// </summary>
        private void ReadSpiDataClicked()
        {
            WaitCursorExecuteAction(() => {
                SpiReadBuffer = mModel.ReadSpiFlashData(SpiAddrUint, SpiNumBytesToRead, SpiTimeout);
            });
        }

        /// <summary>
        /// The user picks the destination, and the model reads SpiNumBytesToRead bytes from
        /// SpiAddrUint into that file.
        /// </summary>
        private void ReadSpiToFileClicked()
        {
            // Configure save file dialog box
            Microsoft.Win32.SaveFileDialog dialog = new Microsoft.Win32.SaveFileDialog();

            // Show save file dialog box
            bool? result = dialog.ShowDialog();

            // Process save file dialog box results 
            if (result == true)
            {
                WaitCursorExecuteAction(() => {
                    mModel.ReadSpiFlashToFile(dialog.FileName, SpiAddrUint, SpiNumBytesToRead, SpiTimeout);
                });
            }
        }

        /// <summary>
        /// As with I2C, the whole SPI buffer text is passed, and SpiNumBytesToWrite is not part of
        /// the call.
        /// </summary>
        private void WriteSpiDataClicked()
        {
            WaitCursorExecuteAction(() => {
                mModel.WriteSpiFlashData(SpiWriteBuffer, SpiAddrUint, SpiTimeout);
            });
        }

        /// <summary>
        /// This takes no address, only the file and timeout.
        /// </summary>
        private void ProgFpgaFromFileClicked()
        {
            // Configure open file dialog box
            Microsoft.Win32.OpenFileDialog dialog = new Microsoft.Win32.OpenFileDialog();

            // Show open file dialog box
            bool? result = dialog.ShowDialog();

            // Process open file dialog box results 
            if (result == true)
            {
                WaitCursorExecuteAction(() => {
                    mModel.ProgramSpiFpgaFromFile(dialog.FileName, SpiTimeout);
                });
            }
        }

        /// <summary>
        /// Calls the ProgramSpiFlashFromFile overload without an address, unlike the SPI flash file
        /// write, which passes SpiAddrUint.
        /// </summary>
        private void ProgTiChipFromFileClicked()
        {
            // Configure open file dialog box
            Microsoft.Win32.OpenFileDialog dialog = new Microsoft.Win32.OpenFileDialog();

            // Show open file dialog box
            bool? result = dialog.ShowDialog();

            // Process open file dialog box results 
            if (result == true)
            {
                WaitCursorExecuteAction(() => {
                    mModel.ProgramSpiFlashFromFile(dialog.FileName, SpiTimeout);
                });
            }
        }

        /// <summary>
        /// Runs synchronously on the UI thread without the wait cursor.
        /// </summary>
        private void ReadCustomAdcChannelClicked()
        {
            CustomAdcReadingRaw = mModel.ReadRawAdcValue(CustomAdcChannel);
        }

        /// <summary>
        /// The selected name is mapped back to a driver channel each time, so the list text must
        /// match names the model recognises.
        /// </summary>
        private void ReadAdcChannelClicked()
        {
            N7018ADriver.AdcChannel channel = MainModel.GetAdcChannelFromName(SelectedAdcChannel);
            AdcReadingRaw = mModel.ReadRawAdcValue(channel);
        }

        private void ReadAndConvertAdcChannelClicked()
        {
            N7018ADriver.AdcChannel channel = MainModel.GetAdcChannelFromName(SelectedAdcChannel);
            AdcReadingConverted = mModel.ReadConvertedAdcValue(channel);
        }

        /// <summary>
        /// Runs the action synchronously on the calling thread. The finally block restores the
        /// default cursor even when the action throws, and the exception still propagates to the
        /// caller.
        /// </summary>
        private void WaitCursorExecuteAction(Action action)
        {
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                action();
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Both derived lists are rebuilt from Values on get, so raising their names is what makes
        /// bound indicators refresh.
        /// </summary>
        private void UpdateGuiAfterValueChange()
        {
            RaisePropertyChanged(() => IsLineHigh);
            RaisePropertyChanged(() => SignalColors);
        }

        /// <summary>
        /// The model's startup work runs on a new thread, so this returns at once.
        /// </summary>
        public void ApplicationShown()
        {
            new Thread(mModel.ApplicationShown).Start();
        }

        /// <summary>
        /// The regex is tested against the whole string. Callers check for empty text separately,
        /// because the regex needs at least one digit.
        /// </summary>
        private bool IsHexNumber(string number)
        {
            return (hexNumberRegex.IsMatch(number));
        }

    }
}
