/*
 * Describes one SPI NOR flash device and drives its setup. BaseAlgo holds the device description
 * and its settings, and StdSpiAlgorithmSettings is the parameter bag passed to the operations it
 * builds. The constructor fills the description with defaults and derives DriverId from them. Init
 * then turns the adapter and part-name strings into lists, copies the bus and timing settings into
 * a StdSpiAlgorithmSettings, registers the main flash region and builds the power-up and
 * power-down operations from FpgaApi. InitDut chooses an FPGA API by AlgoVersioning.FpgaId before
 * handing over to the base class, and ValidateOperations checks the four operation lists the
 * constructor creates empty.
 */
using AlgoApi;
using DorvaTix.StdOperations;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;
using System.ComponentModel;
using System;
using System.Xml.Serialization;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;

namespace DorvaTix
{
    /// <summary>
    /// The [XmlIgnore] members leave XML serialization of the driver. They hold runtime objects
    /// such as the FPGA API, the operation lists, the memory regions and the versioning objects,
    /// which the constructor, Init and InitDut create.
    /// </summary>
    [Serializable]
    public class BaseAlgo : FpgaApiFramework, IDriverV3
    {
        /// <summary>
        /// One logger is shared by every instance of this class; Put writes each received command
        /// to it.
        /// </summary>
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// Init assigns this field a new MemoryRegionV4 and also appends that region to
        /// MemoryRegions, so the field and the list entry refer to the same object.
        /// </summary>
        [MemoryRegion(" ")]
        public MemoryRegionV4 MainFlash;

        /// <summary>
        /// Only the spi_V04 branch of InitDut sets this, as a typed view of the same object stored
        /// in FpgaApi; in every other case it keeps its previous value, which starts as null.
        /// </summary>
        [XmlIgnore]
        public AlgoApi.AlgoFpgaApiv04 FpgaApiV04;

        /// <summary>
        /// The members have the values 0 and 1. IsSecurityProgrammingEnabled accepts only 2 to 5,
        /// so it returns false whenever JobProcessEnum holds a value of this type.
        /// </summary>
        public enum JobProgVerifyProcess
        {
            [Description("Programming and Verify")]
            ProgrammingVerify = 0,          // Smart Applic. 2021 02 16: Read Verify Required
            [Description("Verify Only")]
            VerifyOnly                      // Read verify only
        }

        /// <summary>
        /// The values are explicit so each selection keeps a fixed number from 0 to 4; the
        /// constructor selects SmartErase.
        /// </summary>
        public enum JobBceProcess
        {
            [Description("No BlankCheck or Erase enabled")]
            None = 0,
            [Description("Erase only")]
            Erase = 1,
            [Description("Blank Check only")]
            BlankCheck = 2,
            [Description("Erase and Blank Check")]
            BlankCheckErase = 3,
            [Description("Smart Erase")]
            SmartErase = 4
        }

        /// <summary>
        /// There is one member, None, which the constructor stores in JobSecureProcessEnum.
        /// </summary>
        public enum JobSecureProcess
        {
            [Description("No Secure Verify for this device")]
            None = 0
        }

        /// <summary>
        /// The assignments run in order, and DriverId is computed from DeviceId, Version,
        /// AlgoTypeVersion and AlgoFlavor, so those four must be set before that call.
        /// </summary>
        public BaseAlgo()
        {
            FamilyFlag = DriverFamilyFlag.STANDARD_PARALLEL_FLASH;

            // ValidateOperations reads Count on each list it receives, so these four lists start
            // empty rather than null. MemoryRanges is not created here and stays null until
            // something assigns it.
            PreRegionOperations = new List<IRun>();
            PreRegionOperationsSet2 = new List<IRun>();
            PostRegionOperations = new List<IRun>();
            PostRegionOperationsSet2 = new List<IRun>();
            MemoryRegions = new List<IMemoryRegion>();
            Name = "Basic SPI NOR Algo";
            Keywords = "Basic SPI NOR Algo";
            PartNamesString = "Basic SPI NOR Algo";
            AlgoTypeVersion = 0;
            Version = 0;
            AlgoFlavor = 99;
            DeviceId = 23456;
            MemorySize = "64-kbit";
            Manufacturer = new DataIO.Viper.DriverInterface.Driver.DeviceManufacturer(
               "Example Devices",  // manufacturer name default
               "EVROLIA",  // ManufacturerIdentifier
               0x70); // Windbond Jedec Identifier to get JEDEC icon in Application

            // Keywords was already assigned above; this later assignment is the value the
            // constructor leaves.
            Keywords = "Dummy Algo - Algo Version 3";
            
            DeviceMenuName = "SPI NOR DUMMY";
            DevicePackage = "SO16";
            AdapterListString = "120104";
            // 1024 * 16 gives 16384 pages of 256 bytes, 4,194,304 bytes in all; Init sizes the
            // MainFlash region from these two values.
            NumUserPages = 1024 * 16;
            PageSize = 256;
            DataWidth = DataBusWidth.Bit1;
            DataMode = DataXferMode.Sdr;
            // This one-byte array is the default chip ID. Init passes this same array reference
            // into the settings object, not a copy of it.
            ChipId = new byte[1];
            IoVoltage = VoltageLevel.Volts_33;
            SetOcLimit = false;
            VccLimit = 0;
            VioLimit = 0;

            // DriverId is computed once, here. Changing DeviceId, Version, AlgoTypeVersion or
            // AlgoFlavor later does not update it unless CalculateDriverId is called again.
            DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);
            DriverFeature = "Basic 20/Aug/18 V 0.1.0 ";
            
            // Init copies these timeouts into the settings object. EraseTimeoutMs is not set in
            // this constructor, so it stays 0 unless assigned later.
            InitTimeoutMs = 3000;
            BusyTimeoutMs = 500;
            ClockSpeed = ClockFrequency.Mhz8;
            Support4ByteAddressing = false;

            // define pins that can be filtered by Prototyping
            PinResourceFilter = new String[] { "EX1", "EX9", "EX10", "EX18" };

            // The three job properties are typed as Enum, so each one stores whichever enum value
            // it is given; the ProcessAttributes on two of them name the enum type to offer.
            JobProcessEnum = JobProgVerifyProcess.ProgrammingVerify;
            JobBceProcessEnum = JobBceProcess.SmartErase;
            JobSecureProcessEnum = JobSecureProcess.None;

            // InitDut compares AlgoVersioning.FpgaId with the strings spi_V02, spi_V03 and spi_V04
            // to decide whether it builds its own FPGA API.
            AlgoVersioning = new AlgoVersioning("spi_V02");
            AlgoPerformance = new AlgoPerformance();
            // HsmCall is given this driver instance, so it shares the driver's state rather than a
            // copy of it.
            HsmCall = new AlgoHsmCall(this);
        }

        /// <summary>
        /// Init builds its own local StdSpiAlgorithmSettings and does not store it in this
        /// property.
        /// </summary>
        public StdSpiAlgorithmSettings BaseParameters { get; set; }
        /// <summary>
        /// Init copies this flag into the settings handed to the power operations; the constructor
        /// sets it to false.
        /// </summary>
        public bool Support4ByteAddressing { get;set; }

        /// <summary>
        /// Init does not copy HasResetPin into its settings object, so the operations it builds see
        /// that object's default of false.
        /// </summary>
        public bool HasResetPin { get; set; }

                /// <summary>
        ///     Control the access OTP File Flags.
        ///     Indicate if the algo should support all protection OTP programming
        ///     Locked ALL, Constinuous , High Low etc etc
        /// </summary>
        [Configurable("OTP File Flags", ConfigurationAccess.PAR_READ_PAR_W)]
        public byte OtpDataFlags { get; set; }

        /// <summary>
        /// Init copies this mask into the settings object; it is not assigned in the constructor,
        /// so it defaults to 0.
        /// </summary>
        [Configurable(ConfigurationAccess.NONE)]
        public byte StatusRegisterMask { get; set; }
        [Configurable(ConfigurationAccess.NONE)]
        public byte BpBits { get; set; }

        [MemoryRegion("Flash")]
        public FlashOperation Flash { get; set; }

        [MemoryRegion("Flash ")]
        public FlashOperationCrc32 FlashCrc32 { get; set; }

        #region Init
        /// <summary>
        /// Init should run after all descriptive properties have their final values, because
        /// everything it builds copies them at that moment.
        /// </summary>
        public virtual void Init()
        {
            // An empty or null string yields an empty list in both cases, so AdapterIds and
            // PartNames are never null after Init.
            AdapterIds = CreateAdapterListFromAdapterString(this.AdapterListString);
            PartNames = CreatePartNamesListFromPartNamesString(this.PartNamesString);

            // Value-type settings are copied here and do not follow later property changes, while
            // ChipId is shared by reference. HasResetPin, SetOcLimit, VccLimit and VioLimit are
            // not copied and keep the settings defaults.
            var driverSettings = new StdSpiAlgorithmSettings()
            {
                DutId = this.DutId,
                PageSize = this.PageSize,
                NumUserPages = this.NumUserPages,
                ClockSpeed = this.ClockSpeed,
                DataWidth = this.DataWidth,
                DataMode = this.DataMode,
                IoVoltage = this.IoVoltage,
                InitTimeoutMs = this.InitTimeoutMs,
                BusyTimeoutMs = this.BusyTimeoutMs,
                EraseTimeoutMs = this.EraseTimeoutMs,
                ChipId = this.ChipId,
                BlankState = this.BlankState,
                StatusRegisterMask = this.StatusRegisterMask,
                Support4ByteAddressing = Support4ByteAddressing
            };

            // The region gets an empty dictionary; nothing is added to it here.
            var dataDictionary = new Dictionary<string, string>();

            // With the constructor defaults the region covers 16384 pages of 256 bytes, and it
            // uses BlankState, which the constructor leaves at 0.
            this.MainFlash = new MemoryRegionV4("MainFlash Data Area",
                   NumUserPages,
                   PageSize,
                   0,
                   BlankState,
                   PageSize,
                   false,
                   0,
                   dataDictionary
                   );
            // Each call to Init appends another region, so calling Init twice leaves two MainFlash
            // entries in MemoryRegions.
            MemoryRegions.Add(MainFlash);

            // create the power up operation to be used by later operations
            this.PowerUp = new PowerUpOperation(FpgaApi, driverSettings);

            // create the power down operation to be used by later operations
            this.PowerDown = new PowerDownOperation(FpgaApi, driverSettings);
        }
        #endregion

        #region InitSiteHardware
        /// <summary>
        /// The FPGA API must exist before base.InitDut runs, so it is chosen first and an unknown
        /// ID stops the call with a ViperException.
        /// </summary>
        public override void InitDut(IHardware dutHardware, IHardwareControl control,
            IDut dut, IDutData dutData)
        {
            // A new API is built only when none exists yet and the FpgaId is neither spi_V02 nor
            // spi_V03. In those cases, or when FpgaApi is already set, this block is skipped and
            // the base class runs with the existing FpgaApi.
            if ((FpgaApi == null) && (AlgoVersioning.FpgaId != "spi_V02")
                && (AlgoVersioning.FpgaId != "spi_V03"))
            {
                // spi_V04 is the only other ID handled; any other value, including null, takes the
                // else branch and throws.
                if (AlgoVersioning.FpgaId == "spi_V04")
                {
                    FpgaApi = new AlgoFpgaApiv04(dutHardware, control, dut, dutData);
                    if (FpgaApi == null)
                        throw new ViperException(AlgoFoundation.ErrorCodes.NullReference_InInitHwForDut,
                           "Failed to create FPGA API !!! ");
                    // The as cast yields null rather than throwing when FpgaApi is not an
                    // AlgoFpgaApiv04, and that null is reported by the check below.
                    FpgaApiV04 = FpgaApi as AlgoFpgaApiv04;
                    if (FpgaApiV04 == null)
                        throw new ViperException(AlgoFoundation.ErrorCodes.NullReference_InInitHwForDut,
                                                    "Failed to cast FpgaApi to FpgaApiV04 !!! ");

                }
                else
                    throw new ViperException(AlgoFoundation.ErrorCodes.NullReference_InInitHwForDut,
                                                    "unknown value for AlgoVersioning.FpgaId");
            }
            // Every path that does not throw ends here, whichever branch was taken above.
            base.InitDut(dutHardware, control, dut, dutData);
        }
        #endregion

        #region Validate
        /// <summary>
        /// This base version does no checking and always returns false; subclasses override it.
        /// </summary>
        public virtual bool Validate(ref Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>
        /// Returns true when any operation in the four lists reports a problem. Each list is walked
        /// in order pre, preSet2, post, postSet2, and every item writes into the same errors
        /// collection.
        /// </summary>
        public bool ValidateOperations(ref Collection<DriverValidationError> errors,
                            IList<IRun> pre, IList<IRun> preSet2, IList<IRun> post, IList<IRun> postSet2
                            )
        {
            // The loops do not stop at the first failure, so every operation gets the chance to
            // add its errors to the collection.
            var hasError = false;
            var count = pre.Count;
            for (int i = 0; i < count; i++)
            {
                // An item's Validate returning true is treated as an error here; for example, one
                // true among three items in pre makes the whole method return true.
                if (pre[i].Validate(errors))
                    hasError = true;
            }

            count = preSet2.Count;
            for (int i = 0; i < count; i++)
            {
                if (preSet2[i].Validate(errors))
                    hasError = true;
            }

            count = post.Count;
            for (int i = 0; i < count; i++)
            {
                if (post[i].Validate(errors))
                    hasError = true;
            }

            count = postSet2.Count;
            for (int i = 0; i < count; i++)
            {
                if (postSet2[i].Validate(errors))
                    hasError = true;
            }
            return hasError;
        }
        #endregion

        #region Test, not supported (custom algo customer specific)
        /// <summary>
        /// Test has no checks in this base class and returns false.
        /// </summary>
        public virtual bool Test(ref Collection<DriverValidationError> errors)
        {
            return false;
        }
        #endregion

        ////Settable and Gettable parameters
        /// *************************************************************************
        [Configurable("Device Foot Notes", ConfigurationAccess.N_READ_N_WRITE, "Support Information")]
        public string FootNotes { get; set; }

        /// **************************************************************************
        [Configurable("Example Devices DID ", ConfigurationAccess.N_READ_N_WRITE, "Unique Example Devices device ID")]
		public uint DeviceId { get ; set ; }

        /// **************************************************************************
        [Configurable("Unique ID for this Algo", ConfigurationAccess.N_READ_DUT_W, "ID based on DeviceID and Algo Version ")]
        public ulong DriverId { get; set; }

        /// **************************************************************************
        [Configurable("Adapter ID:", ConfigurationAccess.N_READ_PAR_W, "Initial Adapter ID - Set to zero will enforce the customer to pick an adapter")]
        public uint AdapterId { get; set; }

		/// **************************************************************************
		[Configurable(ConfigurationAccess.N_READ_PAR_W)]
        public uint AlgoTypeVersion { get; set; }

		/// **************************************************************************
		[Configurable("Version - Minor Algo Version", ConfigurationAccess.N_READ_PAR_W, "This is the middle version number")]
        public uint Version { get; set; }


        /// **************************************************************************
        [Configurable("Algo Version - Flavor Version",
                  ConfigurationAccess.DUT_READ_N_WRITE,
                  "Use this version for custom configuration of an existing generic support")]
        public uint AlgoFlavor { get; set; }

        /// **************************************************************************
        [Configurable("Algorithm Release Status",
                  ConfigurationAccess.N_READ_DUT_W,
                  "Algorithm Release status")]
        public DriverReleaseStatus ReleaseStatus { get; set; }

		/// **************************************************************************
		[Configurable("Algorithm Family Flag",
                  ConfigurationAccess.N_READ_PAR_W,
                  "Algorithm Family Flag")]
        public DriverFamilyFlag FamilyFlag { get; set; }

        /// **************************************************************************
        [Configurable("Device Manufacturer:", ConfigurationAccess.N_READ_N_WRITE, "Semiconductor Vendor",
          ConfigurationPresentation.ButtonListView)]
        public DeviceManufacturer Manufacturer { get; set; }

        /// **************************************************************************
        [Configurable(ConfigurationAccess.N_READ_N_WRITE)]
        public string DeviceMenuName { get; set; }

        /// **************************************************************************
        [XmlIgnore]
        public List<string> PartNames { get; set; }

        /// **************************************************************************
        [Configurable(ConfigurationAccess.N_READ_N_WRITE)]
        public string DevicePackage { get; set; }

        /// **************************************************************************
        [Configurable(ConfigurationAccess.N_READ_N_WRITE)]
        public string MemorySize { get; set; }

        /// **************************************************************************
        [Configurable(ConfigurationAccess.N_READ_PAR_W)]
        public string DriverFeature { get; set; }

        /// **************************************************************************
        /// <summary>
        /// expect higher byte first
        /// </summary>
        [Configurable("Device Chip ID - Byte Array ",
                      ConfigurationAccess.N_READ_N_WRITE,
                      "Defined by Algo in HEX",
                      ConfigurationPresentation.HexString
                      )]
        public byte[] ChipId { get; set; }
       
        /// **************************************************************************
        [Configurable(ConfigurationAccess.NONE)]
        public string Name { get; set; }

        /// **************************************************************************
        [Configurable(ConfigurationAccess.NONE)]
        public string Keywords { get; set; }

        /// **************************************************************************
        [Configurable(ConfigurationAccess.NONE)]
        public long PageSize { get; set; }

        /// **************************************************************************
        [Configurable(ConfigurationAccess.NONE)]
        public long NumUserPages { get; set; }

        /// **************************************************************************
        [Configurable(ConfigurationAccess.NONE)]
        public ClockFrequency ClockSpeed { get; set; }

        /// **************************************************************************
        [Configurable(ConfigurationAccess.NONE)]
        public DataBusWidth DataWidth { get; set; }

        /// **************************************************************************
        [Configurable(ConfigurationAccess.NONE)]
        public DataXferMode DataMode { get; set; }

        /// **************************************************************************
        [Configurable(ConfigurationAccess.NONE)]
        public VoltageLevel IoVoltage { get; set; }

        /// **************************************************************************
        [Configurable(ConfigurationAccess.NONE)]
        public long InitTimeoutMs { get; set; }
        /// **************************************************************************
        [Configurable(ConfigurationAccess.NONE)]
        public long BusyTimeoutMs { get; set; }
        /// **************************************************************************
        [Configurable(ConfigurationAccess.NONE)]
        public long EraseTimeoutMs { get; set; }

        /// **************************************************************************
        [Configurable(ConfigurationAccess.NONE)]
        public byte BlankState { get; set; }

        /// **************************************************************************
        [Configurable("Adapter List String:", ConfigurationAccess.N_READ_N_WRITE, "Create a comma separated string with all the available adapters")]
        public string AdapterListString { get; set; }
        /// **************************************************************************
        [Configurable("Part Names String:", ConfigurationAccess.N_READ_N_WRITE, "Create a comma separated string with all the available part names")]
        public string PartNamesString { get; set; }

        
        /// <summary>
        /// The constructor assigns this a new AlgoHsmCall built with this driver instance.
        /// </summary>
        public DorvaTix.StdOperations.AlgoHsmCall HsmCall { get; set; }

        /// <summary>
        /// SetOcLimit, VccLimit and VioLimit are set to false and 0 by the constructor. Init does
        /// not pass them into its settings object, which holds its own copies.
        /// </summary>
        public bool SetOcLimit { get; set; }

        public int VccLimit { get; set; }

        public int VioLimit { get; set; }

        [XmlIgnore]
        public bool IsInitialized { get; set; }

        [XmlIgnore]
        public IDriverVersioning AlgoVersioning { get; set; }

        [XmlIgnore]
        public IDriverPerformance AlgoPerformance { get; set; }

        /// <summary>
        ///   Whether to simulate the device programming state.
        /// The report results would be simulated.
        /// </summary>
        [Configurable(ConfigurationAccess.NONE)]
        public bool SimulateDevice { get; set; }

        /// <summary>
        /// Init assigns PowerUp and PowerDown; before Init runs they are null.
        /// </summary>
        [XmlIgnore]
        public IRun PowerUp { get; set; }

        [XmlIgnore]
        public IList<IRun> PreRegionOperations { get; set; }

        [XmlIgnore]
        public IList<IRun> PreRegionOperationsSet2 { get; set; }

        [XmlIgnore]
        public IRun EraseOperation { get; set; }

        [XmlIgnore]
        public IList<IMemoryRegion> MemoryRegions { get; set; }

        [XmlIgnore]
        public IList<MemoryRange> MemoryRanges { get; set; }

        [XmlIgnore]
        public IList<IRun> PostRegionOperations { get; set; }

        [XmlIgnore]
        public IList<IRun> PostRegionOperationsSet2 { get; set; }

        [XmlIgnore]
        public IRun PowerDown { get; set; }

        /// <summary>
        /// Init fills this from AdapterListString, so it reflects that string as it was when Init
        /// last ran.
        /// </summary>
        [XmlIgnore]
        public List<uint> AdapterIds { get; set; }


        #region Members
        /// <summary>
        /// GetData, PutData and Get throw NotSupportedException for any input.
        /// </summary>
        public byte[] GetData(byte[] dat)
        {
            throw new NotSupportedException();
        }

        public byte[] PutData(byte[] dat)
        {
            throw new NotSupportedException();
        }

        public string Get(string msg)
        {
            throw new NotSupportedException();
        }

        

        /// <summary>
        /// Splits on commas and keeps only entries of exactly six digit characters. For example,
        /// "120104,12010, 120104" gives one ID, 120104, because "12010" has five characters and "
        /// 120104" has seven. Null or empty input gives an empty list.
        /// </summary>
        public List<uint> CreateAdapterListFromAdapterString(string adapterListString)
        {
            string[] splitedAdapterListString = new string[] { };
            List<uint> adapterIdList = new List<uint>();

            if (!String.IsNullOrEmpty(adapterListString))
            {
                splitedAdapterListString = adapterListString.Split(',');
            }

            int count = splitedAdapterListString.Length;
            for (int i = 0; i < count; ++i)
            {
                // Entries are not trimmed, so spaces around a comma make that entry fail the
                // length or digit test and it is silently dropped.
                if ((splitedAdapterListString[i].Length == 6) && (splitedAdapterListString[i].All(char.IsDigit)))
                {
                    uint id = Convert.ToUInt32(splitedAdapterListString[i], 10);
                    adapterIdList.Add(id);
                }
            }
            return adapterIdList;
        }

        /// <summary>
        /// Splits on commas with no trimming or filtering: "A,,B" gives "A", "" and "B", and "A, B"
        /// keeps the leading space in " B". Null or empty input gives an empty list.
        /// </summary>
        public List<string> CreatePartNamesListFromPartNamesString(string partNamesString)
        {
            string[] splitedPartNamesString = new string[] { };
            List<string> partNamesList = new List<string>();

            if (!String.IsNullOrEmpty(partNamesString))
            {
                splitedPartNamesString = partNamesString.Split(',');
            }

            int count = splitedPartNamesString.Length;
            for (int i = 0; i < count; ++i)
            {
                partNamesList.Add(splitedPartNamesString[i]);
            }
            return partNamesList;
        }
        #endregion

        /// <summary>
        /// Logs every command. It returns "ok" for the two known commands and "unknown command" for
        /// anything else, including null.
        /// </summary>
        public string Put(string cmd)
        {
            Logger.Info("Dut {0}: AlgoEmmc --> Put(string cmd) is called with: '{1}'", DutId, cmd);
            string result = "unknown command";
            // The match is exact and case-sensitive, so "Algo_Read" or "algo_read " returns
            // "unknown command".
            if ((cmd == "algo_read") || (cmd == "algo_lfm"))
                result = "ok";

            return result;
        }

        #region Job Process
        [ProcessAttributes("BlankCheck/Erase Selection:",
                   "It will enable or disable the BlankCheck or Erase operation",
                   typeof(JobBceProcess))]

        public Enum JobBceProcessEnum { get; set; }

        public Enum JobSecureProcessEnum { get; set; }

        [ProcessAttributes("Job Process Selection:",
                  "It will define the job type",
                  typeof(JobProgVerifyProcess))]

        public Enum JobProcessEnum { get; set; }
        #endregion

        #region CollectDeviceInfo
        /// <summary>
        /// CollectDeviceInfo is not available in this base class and always throws
        /// NotSupportedException.
        /// </summary>
        public virtual string CollectDeviceInfo()
        {
            throw new NotSupportedException();
        }
        #endregion

        #region GetAlgorithmPackageFileName
        /// <summary>
        /// Builds L, DeviceId, V, the three version numbers, then the manufacturer identifier, menu
        /// name and package, joined by underscores. Hyphens, spaces and slashes then become
        /// underscores. With the constructor values the menu part "SPI NOR DUMMY" becomes
        /// "SPI_NOR_DUMMY" and the version part reads V0099.
        /// </summary>
        public string GetAlgorithmPackageFileName()
        {
            return string.Format("L{0}_V{1:d}{2:d}{3:d}_{4}_{5}_{6}.algpkg",
                DeviceId, AlgoTypeVersion, Version, AlgoFlavor, Manufacturer.ManufacturerIdentifier,
                    DeviceMenuName, DevicePackage).Replace("-", "_").Replace(" ", "_").Replace("/", "_");
        }
        #endregion

        /// <summary>
        /// Packs the values by multiplying them by 2^40, 2^32, 2^20 and 2^8 and adding the results.
        /// The constructor defaults, DeviceId 23456 (0x5BA0), version 0, type version 0 and flavour
        /// 99 (0x63), give 0x5BA00000006300, which is 25,790,144,741,139,200.
        /// </summary>
        public ulong CalculateDriverId(uint deviceId, uint version, uint algoTversion, uint algoFlavour)
        {
            return ((ulong)deviceId * 0x10000000000) + ((ulong)version * 0x100000000) + ((ulong)algoTversion * 0x100000) + ((ulong)algoFlavour * 0x100);
        }

        /// <summary>
        /// Returns true only for a job process with the numeric value 2, 3, 4 or 5. The members of
        /// JobProgVerifyProcess are 0 and 1, so they give false.
        /// </summary>
        public virtual bool IsSecurityProgrammingEnabled()
        {
            // Convert.ToInt32 on the boxed enum yields its underlying number, so the test depends
            // on the value, not on which enum type is stored.
            int driverProcessType = Convert.ToInt32(JobProcessEnum);
            if ((driverProcessType == 2) || (driverProcessType == 3) ||
                (driverProcessType == 4) || (driverProcessType == 5))
                return true;

            return false;
        }

        /// <summary>
        /// Sentrix interface
        /// Definition of the operation provide chip data for Sentrix
        /// The first argument defines the dut
        /// The second argument defines the Sentrix PlugInId
        /// The third argument defines the operation Attribute
        /// The forth argument defines the input data structure (byte array)
        /// The procedure needs to return the interpreted chip decrypted data as byte[]
        /// </summary>
        /// <returns>Chip data after decryption</returns>
        public event SentriXCallback SentrixProcessData;
        /// <summary>
        /// Invocation of the callback mechanism to setup during InitDut
        /// </summary>
        /// <param name="dutId">Dut Id</param>
        /// <param name="input">input data structure</param>
        /// <returns>Chip data after decryption</returns>
        public byte[] InvokeProvideChipData(int dutId, string pluginId, string operation, byte[] input)
        {
            // Returns null when no handler is subscribed, so callers must handle a null result.
            byte[] data = null;
            // The delegate is copied to a local before the null check, so an unsubscribe between
            // the check and the call cannot make the invoked reference null.
            SentriXCallback handler = SentrixProcessData;
            if (handler != null)
            {
                // With several subscribers, a multicast delegate returns the result of the last
                // handler invoked.
                data = handler(dutId, pluginId, operation, input);
            }
            else
            {
                // The missing-handler case is only written to the console; nothing is thrown.
                Console.WriteLine(" ----> No Call Back Method Found <---- ");
            }
            return data;
        }
    }

    /// <summary>
    /// A plain, serializable parameter bag. Init fills part of it from BaseAlgo, and the power
    /// operations receive it; the remaining fields keep the defaults set below.
    /// </summary>
    [Serializable]
    public class StdSpiAlgorithmSettings
    {
        public int CommandResponseClocks { get; set; }
        public int ClockDelay { get; set; }

        public long PageSize { get; set; }
        public long NumUserPages { get; set; }

        public ClockFrequency ClockSpeed { get; set; }
        public DataBusWidth DataWidth { get; set; }
        public DataXferMode DataMode { get; set; }
        public VoltageLevel IoVoltage { get; set; }

        public JobOperation JobOperation { get; set; }

        public bool HasResetPin { get; set; }
        public bool Support4ByteAddressing { get; set; }

        public long InitTimeoutMs { get; set; }
        public long BusyTimeoutMs { get; set; }
        public long EraseTimeoutMs { get; set; }
        public byte[] ChipId { get; set; }
        public byte BlankState { get; set; }
        public int DutId { get; set; }
        public byte[] UniqueId { get; set; }  // Byte array containing device cipher
        public int StatusRegisterCount { get; set; }
        public byte[] StatusRegisterBeforeProgramming { get; set; }
        public byte[] StatusRegisterAfterProgramming { get; set; }
        public long ProgrammedBytes { get; set; }
        public string Failures { get; set; }
        public long OtpPageSize { get; set; }
        public byte StatusRegisterMask { get; set; }
        public bool DoHighLowVerify { get; set; }
        public bool SetOcLimit { get; set; }
        public int VccLimit { get; set; }
        public int VioLimit { get; set; }

        public StdSpiAlgorithmSettings()
        {
            // 64 response clocks are used, above the 56-clock minimum for a 7-byte response noted
            // on this line.
            this.CommandResponseClocks = 64;// min 56 (7-bytes) Ref: ultra 4g special condition
            this.ClockDelay = 250; // off time in usecs x 10
            // 0 is JobOperation.None, since that enum numbers its members from 0.
            this.JobOperation = 0;
            this.PageSize = 0;
            this.NumUserPages = 0;

            this.ClockSpeed = ClockFrequency.Off;
            this.DataWidth = 0;
            this.DataMode = DataXferMode.Sdr;
            this.IoVoltage = 0;
            this.Support4ByteAddressing = false;
            this.HasResetPin = false;

            this.InitTimeoutMs = 0;
            this.BusyTimeoutMs = 0;
            this.EraseTimeoutMs = 0;
            // A four-byte default chip ID; Init replaces it with the driver's ChipId.
            this.ChipId = new byte[] { 0xDE,0xAD,0xC0,0xDE };
            // 0xFF is the default blank state, and DutId also defaults to 0xFF, which is 255,
            // until Init copies the driver's DutId.
            this.BlankState = 0xFF;
            this.DutId = 0xFF;
            this.UniqueId = null;
            this.StatusRegisterCount = 0;
            // Both status register snapshots start as three zero bytes.
            this.StatusRegisterBeforeProgramming = new byte[3];
            this.StatusRegisterAfterProgramming = new byte[3];
            this.ProgrammedBytes = 0;
            this.Failures = "None";
            this.OtpPageSize = 0;
            this.StatusRegisterMask = 0;
            this.DoHighLowVerify = false;
            this.SetOcLimit = false;
            this.VccLimit = 0;
            this.VioLimit = 0;
        }
    }

    /// <summary>
    /// The members are numbered implicitly from 0: None 0, Program 1, Verify 2, Read 3 and Erase 4.
    /// </summary>
    public enum JobOperation
    {
        None = 0,
        Program,
        Verify,
        Read,
        Erase
    }
}
