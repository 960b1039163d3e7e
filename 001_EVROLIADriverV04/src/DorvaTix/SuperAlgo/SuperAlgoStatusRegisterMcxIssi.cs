/*
 * Programs, verifies and reads back the configuration registers of a serial flash device. It uses
 * one of two register sets, depending on whether the shared parameter object selects the Macronix
 * or the ISSI part. Run dispatches on the job operation held in that parameter object: Program
 * writes each register through the algorithm API and then calls the verify path with progVerify
 * set, Verify calls the same path with it cleared, and Read copies device values back into the
 * configurable properties. Those properties are shared state: the constructor seeds them from the
 * parameter defaults, users edit them, Read overwrites them, and Program and Verify compare
 * against them. Validate checks the configured bytes against the usable-bit masks in the parameter
 * object.
 */
using DataIO.Logger;
using ViperExceptions;
using AlgoApi;
using AlgoFoundation;
using DataIO.Viper.DriverInterface.Driver;
using System;
using System.Collections.ObjectModel;

namespace DorvaTix.SuperAlgo
{
    /// <summary>
    /// Driver step that exposes per-device register values as configurable properties and acts on
    /// them when the host calls Run. It holds no device handle of its own and does all bus traffic
    /// through the injected algorithm API.
    /// </summary>
    [Serializable]
    public class SuperAlgoStatusRegisterMcxIssi : DataIO.Viper.DriverInterface.Driver.IRun, DataIO.Viper.DriverInterface.Driver.IOperation
    {
        /// <summary>
        /// Algorithm API used for every register write, special read and byte-order reversal; set
        /// once in the constructor.
        /// </summary>
        private IAlgoApi _api;
        /// <summary>
        /// Shared per-DUT parameters: selected device, job operation, DUT id, default and mask
        /// arrays, and the cached current read and extended read register values. Indices 0 to 2 of
        /// the Macronix arrays and 0 to 3 of the ISSI arrays are used here.
        /// </summary>
        private SuperAlgoParameter _parms;

        #region IRun
        /// <summary>
        /// Tells the host that this step is optional, changes the device and need not run serially.
        /// </summary>
        public bool Optional => true;
        public string Name => "Device Register Setup";
        public bool ModifiesDevice => true;
        public bool RunSerial => false;
        #endregion IRun

        #region Configurables
        /// <summary>
        /// Set to true by the constructor; Run itself does not check this flag.
        /// </summary>
        public bool Enabled { get; set; }
        /////////// Macronix MX25
        [Configurable("Macronix - Status Register (Bit: 7-0)", Access = ConfigurationAccess.PersonalityRead,
            Description = "See Notes for more info... ", Presentation = ConfigurationPresentation.Hexadecimal)]
        public byte McxStatusReg { get; set; }

        /// <summary>
        /// Written together with McxStatusReg in one two-byte write, where it forms the low byte of
        /// the data word.
        /// </summary>
        [Configurable("Macronix - Configuration Register (Bit: 7-0)", Access = ConfigurationAccess.PersonalityRead,
            Description = "See Notes for more info... ", Presentation = ConfigurationPresentation.Hexadecimal)]
        public byte McxConfigReg { get; set; }

        /// <summary>
        /// Program sends the security command only when this value is exactly 2; Read and Verify
        /// treat it through Mcx25RegisterMask[2].
        /// </summary>
        [Configurable("Macronix - Lock down Security OTP (Bit: 2)", Access = ConfigurationAccess.PersonalityRead,
            Description = "See Notes for more info... ", Presentation = ConfigurationPresentation.Hexadecimal)]
        public byte McxSecurityReg { get; set; }

        /////////// ISSI
        [Configurable("ISSI - Status Register (Bit: 7-0)", Access = ConfigurationAccess.PersonalityRead,
            Description = "See Notes for more info... ", Presentation = ConfigurationPresentation.Hexadecimal)]
        public byte IssiStatusReg { get; set; }

        /// <summary>
        /// Gates both the write of IssiFunctionRegister during Program and its comparison during
        /// verification; it starts false.
        /// </summary>
        [Configurable("Function Register Settings - Enable:", Access = ConfigurationAccess.PersonalityRead,
            Description = "To enable or disable the Device Register Settings")]
        public bool EnabledFunctionRegister { get; set; }

        /// <summary>
        /// The DependentConfigurable attribute refers to the enable flag above by its label string,
        /// with Condition.EqualTo true. Validate also requires every bit set in
        /// Issi25RegisterDefault[1] to stay set here.
        /// </summary>
        [Configurable("ISSI - Function Register (Bit: 7-0)", Access = ConfigurationAccess.PersonalityRead,
            Description = "See Notes for more info... ", Presentation = ConfigurationPresentation.Hexadecimal)]
        [DependentConfigurable("Function Register Settings - Enable:", Condition.EqualTo, true)]
        public byte IssiFunctionRegister { get; set; }

        /// <summary>
        /// Gates the write and immediate readback of IssiReadRegister during Program, and its
        /// comparison in the Verify job.
        /// </summary>
        [Configurable("Read Register Settings - Enable:", Access = ConfigurationAccess.PersonalityRead,
            Description = "To enable or disable the Device Register Settings")]
        public bool EnabledReadRegister { get; set; }

        /// <summary>
        /// Checked against a masked device readback right after its write, and in the Verify job
        /// against _parms.CurrentReadRegisterValue rather than a fresh read.
        /// </summary>
        [Configurable("ISSI - Read Register (Bit: 7-0)", Access = ConfigurationAccess.PersonalityRead,
            Description = "See Notes for more info... ", Presentation = ConfigurationPresentation.Hexadecimal)]
        [DependentConfigurable("Read Register Settings - Enable:", Condition.EqualTo, true)]
        public byte IssiReadRegister { get; set; }

        /// <summary>
        /// Gates the write and immediate readback of IssiExtReadRegister, in the same way as the
        /// read-register flag.
        /// </summary>
        [Configurable("Extended Read Register Settings - Enable:", Access = ConfigurationAccess.PersonalityRead,
            Description = "To enable or disable the Device Register Settings")]
        public bool EnabledExtReadRegister { get; set; }

        /// <summary>
        /// Compared against _parms.CurrentExtReadRegisterValue in the Verify job; Read also takes
        /// its value from there.
        /// </summary>
        [Configurable("ISSI - Extended Read Register (Bit: 7-0)", Access = ConfigurationAccess.PersonalityRead,
            Description = "See Notes for more info... ", Presentation = ConfigurationPresentation.Hexadecimal)]
        [DependentConfigurable("Extended Read Register Settings - Enable:", Condition.EqualTo, true)]
        public byte IssiExtReadRegister { get; set; }

        /// <summary>
        /// Gates the four-byte auto boot write during Program and its read-back comparison in both
        /// Program and Verify.
        /// </summary>
        [Configurable("Auto Boot Extended Read Register Settings - Enable:", Access = ConfigurationAccess.PersonalityRead,
            Description = "To enable or disable the Device Register Settings")]
        public bool EnabledAutoBootRegister { get; set; }

        /// <summary>
        /// Full 32-bit value. The API byte-reverses it before writing, and the read paths rebuild
        /// it least significant byte first. Validate applies no mask check to it.
        /// </summary>
        [Configurable("ISSI - AutoBoot Register (Bit: 31-0)", Access = ConfigurationAccess.PersonalityRead,
            Description = "See Notes for more info... ", Presentation = ConfigurationPresentation.Serial)]
        [DependentConfigurable("Auto Boot Extended Read Register Settings - Enable:", Condition.EqualTo, true)]
        public uint AutoBootReg { get; set; }


        #endregion Configurables

        #region Constructors
        /// <summary>
        /// Seeds each register property from the parameter defaults, so Mcx25RegisterDefault needs
        /// at least three entries and Issi25RegisterDefault at least four, or indexing throws.
        /// Every optional ISSI register starts disabled, so a fresh instance programs only the
        /// Macronix status and configuration pair (plus security if its default is 2) or the ISSI
        /// status register.
        /// </summary>
        public SuperAlgoStatusRegisterMcxIssi(IAlgoApi api, SuperAlgoParameter parameter, byte initValue = 0)
        {
            _api = api;
            _parms = parameter;
            Enabled = true;

            /////////// Macronix MX25
            McxStatusReg = _parms.Mcx25RegisterDefault[0];
            McxConfigReg = _parms.Mcx25RegisterDefault[1];
            McxSecurityReg = _parms.Mcx25RegisterDefault[2];
            /////////// ISSI
            IssiStatusReg = _parms.Issi25RegisterDefault[0];
            IssiFunctionRegister = _parms.Issi25RegisterDefault[1];
            IssiReadRegister = _parms.Issi25RegisterDefault[2];
            IssiExtReadRegister = _parms.Issi25RegisterDefault[3];
            // AutoBootReg has no slot in the default arrays, so it starts at zero.
            AutoBootReg = 0;

            // These four flags start off, so the optional ISSI writes and checks run only once a
            // user enables them.
            EnabledFunctionRegister = false;
            EnabledReadRegister = false;
            EnabledExtReadRegister = false;
            EnabledAutoBootRegister = false;
        }
        #endregion Constructors


        #region Functions

        /// <summary>
        /// Entry point called by the host. Each branch reads _parms.SelectedDevice and
        /// _parms.JobOperation at call time, so both must be set before Run. Any write or verify
        /// failure surfaces as a ViperException, which stops the remaining steps of that run.
        /// </summary>
        public void Run()
        {
            // Job operations other than the four listed fall through the switch with no action and
            // no error.
            switch (_parms.JobOperation)
            {
                case JobOperation.Program:
                    {
                        // The device choice is checked in each branch; a value that is neither
                        // Macronix nor ISSI throws rather than being skipped.
                        if (_parms.SelectedDevice == SelectedDevice.Macronix)
                        {
                            // Logs the three Macronix bytes as two-digit hex before any bus
                            // traffic, so the log shows the intended values even if a write fails.
                            Logger.Info("   DUT{0} - Program Register  - Macronix MX25L: {1:X2}-{2:X2}-{3:X2}", _parms.DutId, McxStatusReg, McxConfigReg, McxSecurityReg);
                            // One write command covers both Macronix registers. The status-check
                            // fields name RDSR as the poll command and WREN as the write-enable
                            // command, with mask ~0x01u and expected value 0.
                            var tSqCmdPara = new SQspiCommandParameters("Write Registers",
                                                (uint)eAlgoMcxCmd.WRSR,             ////////// cmd
                                                1,                                  ////////// cmdBusMode
                                                1,                                  ////////// addrBusMode
                                                1,                                  ////////// dataBusMode
                                                2,                                  ////////// addressByteCnt
                                                0,                                  ////////// mode
                                                0,                                  ////////// dummyClocks
                                                (uint)eAlgoMcxCmd.RDSR,             ////////// statusCheckCmd
                                                (uint)eAlgoMcxCmd.WREN,             ////////// writeEnableCmd
                                                ~0x01u,                             ////////// statusCheckMask
                                                0,                                  ////////// statusCheckExp
                                                uint.MaxValue                       ////////// statusCheckError
                                                );
                            // Packs status into the high byte and configuration into the low byte
                            // of a two-byte word. Example: status 0x40 and config 0x07 give 0x40
                            // << 8 = 0x4000, plus 0x07 = 0x4007. Both are bytes, so the sum never
                            // exceeds 0xFFFF and no bits collide.
                            uint tData = (uint)(this.McxConfigReg + (this.McxStatusReg << 8));

                            // read/write status configuration register.
                            spiApiResponse tResponse = _api.WriteRegister(tSqCmdPara, tData, 2);
                            // A failed write throws PatgenFailure with the raw response value and
                            // text, before any further register is touched.
                            if (tResponse.Fail)
                            {
                                throw new ViperException(ErrorCodes.PatgenFailure, string.Format(" Failed to write Status Register - Status:0x{0:X8} - {1}  ",
                                 tResponse.ResponseValue, tResponse.ResponseString));
                            }

                            // Macronix: set security
                            if (this.McxSecurityReg == 2)
                            {
                                // Only a value of exactly 2 reaches this command; 0, 4 or any
                                // other value skips it.
                                tSqCmdPara = new SQspiCommandParameters("Write Security Register",
                                                (uint)eAlgoMcxCmd.WRGSR,            ////////// cmd
                                                1,                                  ////////// cmdBusMode
                                                1,                                  ////////// addrBusMode
                                                1,                                  ////////// dataBusMode
                                                0,                                  ////////// addressByteCnt
                                                0,                                  ////////// mode
                                                0,                                  ////////// dummyClocks
                                                (uint)eAlgoMcxCmd.RDSR,             ////////// statusCheckCmd
                                                (uint)eAlgoMcxCmd.WREN,             ////////// writeEnableCmd
                                                ~0x01u,                             ////////// statusCheckMask
                                                0,                                  ////////// statusCheckExp
                                                uint.MaxValue                       ////////// statusCheckError
                                                );

                                // Sends the command alone: data 0 with a byte count of 0, and the
                                // address byte count in the parameters is 0 as well.
                                tResponse = _api.WriteRegister(tSqCmdPara, 0, 0);
                                // A failure here throws after the status and configuration write
                                // has already succeeded, so those registers stay programmed.
                                if (tResponse.Fail)
                                {
                                    throw new ViperException(ErrorCodes.PatgenFailure, string.Format(" Failed to write Security Register - Status:0x{0:X8} - {1}  ",
                                    tResponse.ResponseValue, tResponse.ResponseString));
                                }
                            }
                        }
                        else if (_parms.SelectedDevice == SelectedDevice.Issi)
                        {
                            // Logs all four ISSI byte registers even when their enable flags are
                            // off; only the status register is written unconditionally.
                            Logger.Info("   DUT{0} - Program Register  - ISSI: {1:X2}-{2:X2}-{3:X2}-{4:X2} ", _parms.DutId, this.IssiStatusReg, this.IssiFunctionRegister, this.IssiReadRegister, this.IssiExtReadRegister);

                            // The status register write uses status-check mask ~0x03u, unlike the
                            // ~0x01u used by the other writes here.
                            var tSqCmdPara = new SQspiCommandParameters("Write Status Register",
                                                    (uint)eAlgoIssiCmd.WRSR,               ////////// cmd
                                                    1,                                  ////////// cmdBusMode
                                                    1,                                  ////////// addrBusMode
                                                    1,                                  ////////// dataBusMode
                                                    1,                                  ////////// addressByteCnt
                                                    0,                                  ////////// mode
                                                    0,                                  ////////// dummyClocks
                                                    (uint)eAlgoIssiCmd.RDSR,            ////////// statusCheckCmd
                                                    (uint)eAlgoIssiCmd.WREN,            ////////// writeEnableCmd
                                                    ~0x03u,                             ////////// statusCheckMask
                                                    0,                                  ////////// statusCheckExp
                                                    uint.MaxValue                       ////////// statusCheckError
                                                    );
                            // The status byte is always written, and written first, ahead of every
                            // optional register; a count of 1 sends one data byte.
                            spiApiResponse tResponse = _api.WriteRegister(tSqCmdPara, this.IssiStatusReg, 1);
                            if (tResponse.Fail)
                            {
                                throw new ViperException(ErrorCodes.PatgenFailure, string.Format(" Failed to write Status Register - Status:0x{0:X8} - {1}  ",
                                 tResponse.ResponseValue, tResponse.ResponseString));
                            }

                            // Each optional register below is written only if its flag is on, in
                            // the fixed order function, read, extended read, auto boot. An
                            // exception in one leaves the later ones unwritten.
                            if (this.EnabledFunctionRegister)
                            {
                                var tSqCmdParaF = new SQspiCommandParameters("Write FunctionReg Register",
                                                    (uint)eAlgoIssiCmd.WRFR,            ////////// cmd
                                                    1,                                  ////////// cmdBusMode
                                                    1,                                  ////////// addrBusMode
                                                    1,                                  ////////// dataBusMode
                                                    1,                                  ////////// addressByteCnt
                                                    0,                                  ////////// mode
                                                    0,                                  ////////// dummyClocks
                                                    (uint)eAlgoIssiCmd.RDSR,            ////////// statusCheckCmd
                                                    (uint)eAlgoIssiCmd.WREN,            ////////// writeEnableCmd
                                                    ~0x01u,                             ////////// statusCheckMask
                                                    0,                                  ////////// statusCheckExp
                                                    uint.MaxValue                       ////////// statusCheckError
                                                    );
                                spiApiResponse tResponseF = _api.WriteRegister(tSqCmdParaF, this.IssiFunctionRegister, 1);
                                if (tResponseF.Fail)
                                {
                                    throw new ViperException(ErrorCodes.PatgenFailure, string.Format(" Failed to write Function Register - Status:0x{0:X8} - {1}  ",
                                    tResponseF.ResponseValue, tResponseF.ResponseString));
                                }
                            }

                            if (this.EnabledReadRegister)
                            {
                                var tSqCmdParaR = new SQspiCommandParameters("Write Read Register",
                                                    (uint)eAlgoIssiCmd.WRRR,            ////////// cmd
                                                    1,                                  ////////// cmdBusMode
                                                    1,                                  ////////// addrBusMode
                                                    1,                                  ////////// dataBusMode
                                                    1,                                  ////////// addressByteCnt
                                                    0,                                  ////////// mode
                                                    0,                                  ////////// dummyClocks
                                                    (uint)eAlgoIssiCmd.RDSR,            ////////// statusCheckCmd
                                                    (uint)eAlgoIssiCmd.WREN,            ////////// writeEnableCmd
                                                    ~0x01u,                             ////////// statusCheckMask
                                                    0,                                  ////////// statusCheckExp
                                                    uint.MaxValue                       ////////// statusCheckError
                                                    );
                                spiApiResponse tResponseR = _api.WriteRegister(tSqCmdParaR, this.IssiReadRegister, 1);
                                if (tResponseR.Fail)
                                {
                                    throw new ViperException(ErrorCodes.PatgenFailure, string.Format(" Failed to write Read Register - Status:0x{0:X8} - {1}  ",
                                 tResponseR.ResponseValue, tResponseR.ResponseString));
                                }
                                // Reads back one byte with command 0x61 and masks it with
                                // Issi25RegisterMask[2] before comparing it to the configured
                                // value. Because Validate rejects configured bits outside that
                                // mask, a correct write compares equal, and masked-off bits that
                                // read differently are ignored.
                                byte tData = (byte)(_api.ReadSpecialData(0x61, 1).ResponseData[0] & _parms.Issi25RegisterMask[2]);
                                // A mismatch throws VerificationFailed. Because of this inline
                                // check, the later verify call with progVerify true skips the read
                                // register.
                                if (this.IssiReadRegister != tData)
                                {
                                    throw new ViperException(ErrorCodes.VerificationFailed, string.Format("Read Register - Bit:[7-0] - Expected:0x{0:X} - Actual:0x{1:X} ", this.IssiReadRegister, tData));
                                }
                            }

                            if (this.EnabledExtReadRegister)
                            {
                                var tSqCmdParaE = new SQspiCommandParameters("Write Extended Read Register",
                                                    (uint)eAlgoIssiCmd.WEAR,            ////////// cmd
                                                    1,                                  ////////// cmdBusMode
                                                    1,                                  ////////// addrBusMode
                                                    1,                                  ////////// dataBusMode
                                                    1,                                  ////////// addressByteCnt
                                                    0,                                  ////////// mode
                                                    0,                                  ////////// dummyClocks
                                                    (uint)eAlgoIssiCmd.RDSR,            ////////// statusCheckCmd
                                                    (uint)eAlgoIssiCmd.WREN,            ////////// writeEnableCmd
                                                    ~0x01u,                             ////////// statusCheckMask
                                                    0,                                  ////////// statusCheckExp
                                                    uint.MaxValue                       ////////// statusCheckError
                                                    );
                                spiApiResponse tResponseE = _api.WriteRegister(tSqCmdParaE, this.IssiExtReadRegister, 1);
                                if (tResponseE.Fail)
                                {
                                    throw new ViperException(ErrorCodes.PatgenFailure, string.Format(" Failed to write Extended Read Register - Status:0x{0:X8} - {1}  ",
                                 tResponseE.ResponseValue, tResponseE.ResponseString));
                                }
                                // Same pattern as the read register, using command 0x81 and
                                // Issi25RegisterMask[3] for the extended read register.
                                byte tDataE = (byte)(_api.ReadSpecialData(0x81, 1).ResponseData[0] & _parms.Issi25RegisterMask[3]);

                                if (this.IssiExtReadRegister != tDataE)
                                {
                                    throw new ViperException(ErrorCodes.VerificationFailed, string.Format("Extended Read Register - Bit:[7-0] - Expected:0x{0:X} - Actual:0x{1:X} ", this.IssiExtReadRegister, tDataE));
                                }

                            }

                            if (this.EnabledAutoBootRegister)
                            {
                                var tSqCmdParaAb = new SQspiCommandParameters("Write AutoBoot Register",
                                                    (uint)eAlgoIssiCmd.WRAB,            ////////// cmd
                                                    1,                                  ////////// cmdBusMode
                                                    1,                                  ////////// addrBusMode
                                                    1,                                  ////////// dataBusMode
                                                    1,                                  ////////// addressByteCnt
                                                    0,                                  ////////// mode
                                                    0,                                  ////////// dummyClocks
                                                    (uint)eAlgoIssiCmd.RDSR,            ////////// statusCheckCmd
                                                    (uint)eAlgoIssiCmd.WREN,            ////////// writeEnableCmd
                                                    ~0x01u,                             ////////// statusCheckMask
                                                    0,                                  ////////// statusCheckExp
                                                    uint.MaxValue                       ////////// statusCheckError
                                                    );

                                // ReverseEndian is applied before the four-byte write, while the
                                // read paths rebuild the value with ResponseData[0] as the least
                                // significant byte.
                                uint tData = _api.ReverseEndian(this.AutoBootReg);
                                spiApiResponse tResponseAb = _api.WriteRegister(tSqCmdParaAb, tData, 4);
                                if (tResponseAb.Fail)
                                {
                                    // The failure text carries the response value as eight hex
                                    // digits plus the response string.
                                    throw new ViperException(ErrorCodes.PatgenFailure, string.Format(" Failed to write AutoBoot Register - Status:0x{0:X8} - {1}  ",
                                 tResponseAb.ResponseValue, tResponseAb.ResponseString));
                                }
                            }
                        }
                        else
                        {
                            // With no recognised device, Program throws before any write and
                            // VerifyStatusRegister is not reached.
                            throw new ViperException(ErrorCodes.PatgenFailure, string.Format(" No device selected to write Register."));
                        }

                        // Runs after all writes for either device. Passing true makes the ISSI
                        // check skip the read and extended read registers already compared above,
                        // while status, function and auto boot are read back again.
                        this.VerifyStatusRegister(true);
                    }
                    break;

                case JobOperation.Verify:
                    {
                        // Passing false makes the ISSI check also compare the read and extended
                        // read registers, using the cached values in _parms rather than a device
                        // read.
                        this.VerifyStatusRegister(false);
                    }
                    break;

                // Read overwrites the configurable properties with what is reported, so a later
                // Verify or Program on the same instance uses these values.
                case JobOperation.Read:
                    {
                        if (_parms.SelectedDevice == SelectedDevice.Macronix)
                        {
                            Logger.Info("   DUT{0} - READ  Register  - Macronix ", _parms.DutId);
                            // Each one-byte read uses only ResponseData[0]; the logged string
                            // shows the whole buffer.
                            apiResponseDetails apiResponse = _api.ReadSpecialData((byte)eAlgoMcxCmd.RDSR, 1);
                            Logger.Info(_api.CreateStringFromBuffer("Read - Status Register: ", apiResponse.ResponseData));
                            // Stored unmasked, unlike the security value below.
                            McxStatusReg = apiResponse.ResponseData[0];

                            apiResponse = _api.ReadSpecialData((byte)eAlgoMcxCmd.RDCR, 1);
                            Logger.Info(_api.CreateStringFromBuffer("Read - Configuration Register: ", apiResponse.ResponseData));
                            McxConfigReg = apiResponse.ResponseData[0];

                            apiResponse = _api.ReadSpecialData((byte)eAlgoMcxCmd.RDSCUR, 1);
                            Logger.Info(_api.CreateStringFromBuffer("Read - Security Register: ", apiResponse.ResponseData));
                            // Only the security value is masked before storing, with
                            // Mcx25RegisterMask[2], which matches how the Macronix verify compares
                            // it.
                            McxSecurityReg = (byte)(apiResponse.ResponseData[0] & _parms.Mcx25RegisterMask[2]);
                        }
                        else if (_parms.SelectedDevice == SelectedDevice.Issi)
                        {
                            Logger.Info("   DUT{0} - READ  Register  - ISSI ", _parms.DutId);
                            apiResponseDetails apiResponseS = _api.ReadSpecialData((byte)eAlgoIssiCmd.RDSR, 1);
                            Logger.Info(_api.CreateStringFromBuffer("Read - Status Register: ", apiResponseS.ResponseData));
                            IssiStatusReg = apiResponseS.ResponseData[0];

                            apiResponseDetails apiResponseF = _api.ReadSpecialData((byte)eAlgoIssiCmd.RDFR, 1);
                            Logger.Info(_api.CreateStringFromBuffer("Read - Function Register: ", apiResponseF.ResponseData));
                            IssiFunctionRegister = apiResponseF.ResponseData[0];

                            // The read and extended read registers are not fetched from the device
                            // here; they come from the values cached in _parms.
                            IssiReadRegister = _parms.CurrentReadRegisterValue;
                            Logger.Info("Read - Read Register: {0:X2} ", IssiReadRegister);

                            IssiExtReadRegister = _parms.CurrentExtReadRegisterValue;
                            Logger.Info("Read - Extended Read Register: {0:X2} ", IssiExtReadRegister);

                            apiResponseDetails apiResponseA = _api.ReadSpecialData((byte)eAlgoIssiCmd.RDAB, 4);

                            // Assembles the four bytes least significant first. Example: bytes
                            // 0x12, 0x34, 0x56, 0x78 give 0x12 + 0x3400 + 0x560000 + 0x78000000 =
                            // 0x78563412.
                            AutoBootReg = ((uint)apiResponseA.ResponseData[0] + ((uint)apiResponseA.ResponseData[1] << 8) + ((uint)apiResponseA.ResponseData[2] << 16) + ((uint)apiResponseA.ResponseData[3] << 24));

                            Logger.Info(string.Format("Read - AutoBoot Register - Bit:[31-0]: 0x{0:X8} ", AutoBootReg));
                        }
                        else
                        {
                            // Read with no recognised device throws VerificationFailed.
                            throw new ViperException(ErrorCodes.VerificationFailed, string.Format(" No device selected to verify Register."));
                        }
                    }
                    break;

                // Erase is accepted with no device access.
                case JobOperation.Erase:
                    {
                        // do nothing, no erase on chip...
                    }
                    break;

            }

        }

        /// <summary>
        /// Routes to the device-specific check by _parms.SelectedDevice. progVerify is passed only
        /// to the ISSI check, because the Macronix check compares every register each time.
        /// </summary>
        private void VerifyStatusRegister(bool progVerify)
        {
            if (_parms.SelectedDevice == SelectedDevice.Macronix)
            {
                Logger.Info("   DUT{0} - Verify Register  - Macronix ", _parms.DutId);
                MacronixVerifyRegister();
            }
            else if (_parms.SelectedDevice == SelectedDevice.Issi)
            {
                Logger.Info("   DUT{0} - Verify Register  - ISSI ", _parms.DutId);
                IssiVerifyStatusRegister(progVerify);
            }
            else
            {
                // Reached with no recognised device only from the Verify job, since Program throws
                // before calling here.
                throw new ViperException(ErrorCodes.VerificationFailed, string.Format(" No device selected to verify Register."));
            }
        }

        /// <summary>
        /// Reads the status, configuration and security registers in that order and stops at the
        /// first mismatch with VerificationFailed.
        /// </summary>
        private void MacronixVerifyRegister()
        {
            apiResponseDetails apiResponse = _api.ReadSpecialData((byte)eAlgoMcxCmd.RDSR, 1);
            // Status and configuration are compared as full bytes with no mask, so every bit
            // reported must equal the configured value.
            if (this.McxStatusReg != apiResponse.ResponseData[0])
            {
                throw new ViperException(ErrorCodes.VerificationFailed, string.Format("Status Register - Bit:[7-0] - Expected:0x{0:X2} - Actual:0x{1:X2} ", this.McxStatusReg, apiResponse.ResponseData[0]));
            }

            apiResponse = _api.ReadSpecialData((byte)eAlgoMcxCmd.RDCR, 1);
            if (this.McxConfigReg != apiResponse.ResponseData[0])
            {
                throw new ViperException(ErrorCodes.VerificationFailed, string.Format("Configuration Register - Bit:[7-0] - Expected:0x{0:X2} - Actual:0x{1:X2} ", this.McxConfigReg, apiResponse.ResponseData[0]));
            }

            apiResponse = _api.ReadSpecialData((byte)eAlgoMcxCmd.RDSCUR, 1);
            // Security is compared only on the bits in Mcx25RegisterMask[2], on both sides.
            // Example with mask 0x04: configured 0x04 and a reading of 0x84 both mask to 0x04 and
            // pass.
            if ((this.McxSecurityReg & _parms.Mcx25RegisterMask[2]) != (apiResponse.ResponseData[0] & _parms.Mcx25RegisterMask[2]))
            {
                // The message prints the raw bytes, so bits outside the mask can appear in it even
                // though they did not cause the failure.
                throw new ViperException(ErrorCodes.VerificationFailed, string.Format("Security Register - Bit:[7-0] - Expected:0x{0:X} - Actual:0x{1:X} ", this.McxSecurityReg, apiResponse.ResponseData[0]));
            }
        }

        /// <summary>
        /// Compares the ISSI status register and then each enabled register in a fixed order,
        /// throwing on the first mismatch. With progVerify true, the read and extended read
        /// registers are skipped.
        /// </summary>
        private void IssiVerifyStatusRegister(bool progVerify)
        {
            // The device value is masked with Issi25RegisterMask[0] and compared with the unmasked
            // configured byte; this can match only because Validate keeps configured bits inside
            // the mask. Example with mask 0x3C: configured 0x1C and device 0x1D (masking to 0x1C)
            // pass.
            byte tData = (byte)(_api.ReadSpecialData((byte)eAlgoIssiCmd.RDSR, 1).ResponseData[0] & _parms.Issi25RegisterMask[0]);
            if (this.IssiStatusReg != tData)
            {
                throw new ViperException(ErrorCodes.VerificationFailed, string.Format("Status Register - Bit:[7-0] - Expected:0x{0:X} - Actual:0x{1:X} ", this.IssiStatusReg, tData));
            }

            //////////// Verify Function Register
            if (this.EnabledFunctionRegister)
            {
                // Same masked comparison for the function register, using Issi25RegisterMask[1].
                tData = (byte)(_api.ReadSpecialData((byte)eAlgoIssiCmd.RDFR, 1).ResponseData[0] & _parms.Issi25RegisterMask[1]);
                if (this.IssiFunctionRegister != tData)
                {
                    throw new ViperException(ErrorCodes.VerificationFailed, string.Format("Function Register - Bit:[7-0] - Expected:0x{0:X} - Actual:0x{1:X} ", this.IssiFunctionRegister, tData));
                }
            }

            //////////// Verify Read Register
            if (this.EnabledReadRegister && !progVerify)
            {
                // No bus read here: the configured value is compared with
                // _parms.CurrentReadRegisterValue masked by Issi25RegisterMask[2].
                tData = (byte)((_parms.CurrentReadRegisterValue) & _parms.Issi25RegisterMask[2]);
                if (this.IssiReadRegister != tData)
                {
                    throw new ViperException(ErrorCodes.VerificationFailed, string.Format("Read Register - Bit:[7-0] - Expected:0x{0:X} - Actual:0x{1:X} ", this.IssiReadRegister, tData));
                }
            }

            //////////// Verify Extended Read Register
            if (this.EnabledExtReadRegister && !progVerify)
            {
                // Same as the read register, using _parms.CurrentExtReadRegisterValue and
                // Issi25RegisterMask[3].
                tData = (byte)((_parms.CurrentExtReadRegisterValue) & _parms.Issi25RegisterMask[3]);
                if (this.IssiExtReadRegister != tData)
                {
                    throw new ViperException(ErrorCodes.VerificationFailed, string.Format("Ext Read Register - Bit:[7-0] - Expected:0x{0:X} - Actual:0x{1:X} ", this.IssiExtReadRegister, tData));
                }
            }

            //////////// Verify AutoBoot Register
            if (this.EnabledAutoBootRegister)
            {
                // The auto boot value is read back and compared on all 32 bits with no mask, so
                // any single bit difference fails.
                apiResponseDetails apiResponse = _api.ReadSpecialData((byte)eAlgoIssiCmd.RDAB, 4);
                uint tAutoBootReg = ((uint)apiResponse.ResponseData[0] + ((uint)apiResponse.ResponseData[1] << 8)
                    + ((uint)apiResponse.ResponseData[2] << 16) + ((uint)apiResponse.ResponseData[3] << 24));
                if (AutoBootReg != tAutoBootReg)
                {
                    throw new ViperException(ErrorCodes.VerificationFailed, string.Format("AutoBoot Register - Bit:[31-0] - Expected:0x{0:X8} - Actual:0x{1:X8} ", this.AutoBootReg, tAutoBootReg));
                }
            }
        }
        #endregion Functions

        #region Validation
        /// <summary>
        /// Runs every check without stopping, adding one error with code 200 for each failed rule.
        /// It returns true if any check added an error and false otherwise. The checks cover
        /// McxStatusReg and the ISSI status, function, read and extended read registers. They do
        /// not depend on SelectedDevice or on the enable flags.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            bool tFail = false;

            // OR-ing the value into the mask leaves the mask unchanged only when every set bit of
            // the value lies inside it. Example with mask 0x3C: value 0x1C gives 0x3C and passes,
            // while value 0x41 gives 0x7D and fails.
            if ((McxStatusReg | _parms.Mcx25RegisterMask[0]) != _parms.Mcx25RegisterMask[0])
            {
                errors.Add(new DriverValidationError(200, string.Format("Invalid value in MCX Status Register - Value:0x{0:X2} - Usable bit Mask:0x{1:X2} ",
                    McxStatusReg, _parms.Mcx25RegisterMask[0])));
                tFail = true;
            }

            if ((IssiStatusReg | _parms.Issi25RegisterMask[0]) != _parms.Issi25RegisterMask[0])
            {
                errors.Add(new DriverValidationError(200, string.Format("Invalid value in ISSI - Status Register - Value:0x{0:X2} - Usable bit Mask:0x{1:X2} ",
                    IssiStatusReg, _parms.Issi25RegisterMask[0])));
                tFail = true;
            }

            if ((IssiFunctionRegister | _parms.Issi25RegisterMask[1]) != _parms.Issi25RegisterMask[1])
            {
                errors.Add(new DriverValidationError(200, string.Format("Invalid value in ISSI - Function Register - Value:0x{0:X2} - Usable bit Mask:0x{1:X2} ",
                    IssiFunctionRegister, _parms.Issi25RegisterMask[1])));
                tFail = true;
            }

            // AND-ing the value with the default leaves the default unchanged only when every
            // default bit is also set in the value. A user may therefore add bits but not clear
            // ones set in Issi25RegisterDefault[1]. Example with default 0x02: value 0x06 gives
            // 0x02 and passes, while value 0x04 gives 0x00 and fails.
            if ((IssiFunctionRegister & _parms.Issi25RegisterDefault[1]) != _parms.Issi25RegisterDefault[1])
            {
                errors.Add(new DriverValidationError(200, string.Format("Invalid value in ISSI - Function Register - Value:0x{0:X2} - Already programmed bits:0x{1:X2} ",
                    IssiFunctionRegister, _parms.Issi25RegisterDefault[1])));
                tFail = true;
            }

            if ((IssiReadRegister | _parms.Issi25RegisterMask[2]) != _parms.Issi25RegisterMask[2])
            {
                errors.Add(new DriverValidationError(200, string.Format("Invalid value in ISSI - Read Register - Value:0x{0:X2} - Usable bit Mask:0x{1:X2} ",
                    IssiReadRegister, _parms.Issi25RegisterMask[2])));
                tFail = true;
            }

            if ((IssiExtReadRegister | _parms.Issi25RegisterMask[3]) != _parms.Issi25RegisterMask[3])
            {
                errors.Add(new DriverValidationError(200, string.Format("Invalid value in ISSI - Ext. Read Register - Value:0x{0:X2} - Usable bit Mask:0x{1:X2} ",
                    IssiExtReadRegister, _parms.Issi25RegisterMask[3])));
                tFail = true;
            }

            // True means at least one error was added to the collection.
            return tFail;
        }

        /// <summary>
        /// Always returns false and adds nothing to errors; being virtual, a subclass can supply
        /// its own test.
        /// </summary>
        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }
        #endregion Validation

        #region I/O
        /// <summary>
        /// Returns null regardless of input; this step exchanges no data buffers.
        /// </summary>
        public byte[] GetData(byte[] dat)
        {
            return null;
        }
        public byte[] PutData(byte[] dat)
        {
            return null;
        }

        /// <summary>
        /// Returns null regardless of the message.
        /// </summary>
        public string Get(string msg)
        {
            return null;
        }

        /// <summary>
        /// Returns null regardless of the command.
        /// </summary>
        public string Put(string cmd)
        {
            return null;

        }
        #endregion i/o

        /// <summary>
        /// A single logger shared by every instance of this class, used for the per-DUT progress
        /// lines.
        /// </summary>
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
    }
}
