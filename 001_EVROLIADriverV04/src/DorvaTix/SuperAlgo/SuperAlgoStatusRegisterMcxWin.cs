/*
 * Implements an optional register-setup step for serial flash covering two device families, chosen
 * by _parms.SelectedDevice. The Mcx family has status, configuration and security registers; the
 * Win family has status registers 1 to 3. Expected values start from the defaults in the shared
 * parameter object and are exposed as hexadecimal configurable properties. Run acts on
 * _parms.JobOperation: Program writes the stored values and reads them back, Verify only reads
 * back and compares, and Read copies the device registers into the properties. Each failure is
 * thrown as a ViperException, which ends the step at the first failing register.
 */
using AlgoApi;
using DataIO.Logger;
using System;
using System.ComponentModel;
using DataIO.Viper.DriverInterface.Driver;

namespace DorvaTix.SuperAlgo
{
    [Serializable]
    public class SuperAlgoStatusRegisterMcxWin : IRun, IOperation
    {
        /// <summary>
        /// Shared by all instances; records per-DUT progress and the raw register bytes read back.
        /// </summary>
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        private IAlgoApi _api;
        /// <summary>
        /// JobOperation, SelectedDevice and the masks are read on each Run call, so values set
        /// after construction take effect. The register defaults are read only in the constructor.
        /// </summary>
        private SuperAlgoParameter _parms;

        /// <summary>
        /// Mcx25RegisterDefault and Win25RegisterDefault must each hold at least three entries, or
        /// the indexing below throws.
        /// </summary>
        public SuperAlgoStatusRegisterMcxWin(IAlgoApi api, SuperAlgoParameter parameter, byte initValue = 0)
        {
            _api = api;
            _parms = parameter;

            // The step starts enabled; the public setter lets callers turn it off.
            Enabled = true;
            McxStatusReg = _parms.Mcx25RegisterDefault[0];
            McxConfigReg = _parms.Mcx25RegisterDefault[1];
            McxSecurityReg = _parms.Mcx25RegisterDefault[2];
            WinStatusReg1 = _parms.Win25RegisterDefault[0];
            WinStatusReg2 = _parms.Win25RegisterDefault[1];
            WinStatusReg3 = _parms.Win25RegisterDefault[2];

        }

        #region IRun Members ------------------------------------------
        /// <summary>
        /// These fixed flags mark the step as optional and device-modifying, and as not requiring
        /// serial execution.
        /// </summary>
        public bool Optional { get { return true; } }

        public string Name
        {
            get { return "Device Register Setup"; }
        }

        public bool ModifiesDevice
        {
            get { return true; }
        }

        public bool RunSerial
        {
            get { return false; }
        }

        public bool Enabled
        {
            get;
            set;
        }

        /// <summary>
        /// Each of these six properties is the value written on Program, the expected value on
        /// Verify, and the destination of the read on Read.
        /// </summary>
        [Configurable("Macronix - Status Register (Bit: 7-0)", ConfigurationAccess.ReadOnly, "See Notes for more info... ", ConfigurationPresentation.Hexadecimal)]
        public byte McxStatusReg { get; set; }

        [Configurable("Macronix - Configuration Register (Bit: 7-0)", ConfigurationAccess.ReadOnly, "See Notes for more info... ", ConfigurationPresentation.Hexadecimal)]
        public byte McxConfigReg { get; set; }

        [Configurable("Macronix - Lock down Security OTP (Bit: 2)", ConfigurationAccess.ReadOnly, "See Notes for more info... ", ConfigurationPresentation.Hexadecimal)]
        public byte McxSecurityReg { get; set; }

        [Configurable("Winbond - Status Register 1 (Bit: 7-0)", ConfigurationAccess.ReadOnly, "See Notes for more info... ", ConfigurationPresentation.Hexadecimal)]
        public byte WinStatusReg1 { get; set; }

        [Configurable("Winbond - Status Register 2 (Bit: 15-8)", ConfigurationAccess.ReadOnly, "See Notes for more info... ", ConfigurationPresentation.Hexadecimal)]
        public byte WinStatusReg2 { get; set; }

        [Configurable("Winbond - Status Register 3 (Bit: 23-16)", ConfigurationAccess.ReadOnly, "See Notes for more info... ", ConfigurationPresentation.Hexadecimal)]
        public byte WinStatusReg3 { get; set; }

        /// <summary>
        /// Dispatches on _parms.JobOperation; any value other than Program, Verify or Read does
        /// nothing.
        /// </summary>
        public void Run()
        {
            switch (_parms.JobOperation)
            {
                case JobOperation.Program:

                    if (_parms.SelectedDevice == SelectedDevice.Macronix)
                    {
                        // Logs the three Mcx values in the order status, configuration, security
                        // before anything is written.
                        Logger.Info("   DUT{0} - Program Register  - Macronix MX25L: {1:X2}-{2:X2}-{3:X2}", _parms.DutId, McxStatusReg, McxConfigReg, McxSecurityReg);

                        // Write StatusRegister + ConfigurationRegister 
                        // - WRSR command and 2 byte data 
                        // - Bit [7:0]: Status Register write protect
                        // - Bit [15:8]: Configuration Register
                        SQspiCommandParameters param = new SQspiCommandParameters("Write Registers", 0x01, 1, 1, 1, 2, 0, 0, 5, 6, 0xFFFFFFFE, 0, 0xFFFFFFFF);
                        // Packs both registers into one 16-bit value with the status byte high.
                        // For example, status 0x40 and configuration 0x08 give 0x4008, written
                        // with a data length of 2.
                        UInt32 data = (UInt32)McxConfigReg + (((UInt32)McxStatusReg) << 8);
                        spiApiResponse response = _api.WriteRegister(param, data, 2);

                        if (response.Fail)
                        {
                            throw new ViperExceptions.ViperException(AlgoFoundation.ErrorCodes.FailedSetVoltages, string.Format(" Failed to write Status Register - Status:0x{0:X8} - {1}  ", response.ResponseValue, response.ResponseString));
                        }

                        // The security register is written only when the stored value is exactly
                        // 0x02; any other value, such as 0x03, skips the write. This write sends
                        // the command with no data bytes.
                        if (McxSecurityReg == 0x02)
                        {
                            //Write Security Register with 1 byte command (0x2F)
                            param = new SQspiCommandParameters("Write Security Register", 0x2F, 1, 1, 1, 0, 0, 0, 5, 6, 0xFFFFFFFE, 0, 0xFFFFFFFF);
                            response = _api.WriteRegister(param, 0, 0);  // 1 Byte - LDSO bit (MSB) - Lock Down Security OTP

                            if (response.Fail)
                            {
                                throw new ViperExceptions.ViperException(AlgoFoundation.ErrorCodes.FailedSetVoltages, string.Format(" Failed to write Security Register - Status:0x{0:X8} - {1}  ", response.ResponseValue, response.ResponseString));
                            }
                        }
                    }
                    else if (_parms.SelectedDevice == SelectedDevice.Winbond)
                    {
                        Logger.Info("   DUT{0} - Program Register  - Winbond: {1:X2}-{2:X2}-{3:X2} ", _parms.DutId, WinStatusReg1, WinStatusReg2, WinStatusReg3);

                        // WRSR command, 3 byte data - Bit [7:0]: Status Register State1 
                        // including write protect, should be set to 02h
                        // Bit [15:8]: Status Register State 2  WriteProtectionBitEnable(WPB)
                        // Bit [23:16]: Status Register State 3  Drive Strength(DRV)
                        SQspiCommandParameters param = new SQspiCommandParameters("Write Status Register1", 0x01, 1, 1, 1, 1, 0, 0, 5, 6, 0xFFFFFFFC, 0, 0xFFFFFFFF);
                        // Each Win status register has its own one-byte write command, issued in
                        // the order 0x01, 0x31, 0x11. A failure throws before the later registers
                        // are written.
                        spiApiResponse response = _api.WriteRegister(param, WinStatusReg1, 1);
                        if (response.Fail)
                        {
                            throw new ViperExceptions.ViperException(AlgoFoundation.ErrorCodes.FailedSetVoltages, string.Format(" Failed to write Status Register 1 - Status:0x{0:X8} - {1}  ", response.ResponseValue, response.ResponseString));
                        }

                        param = new SQspiCommandParameters("Write Status Register2", 0x31, 1, 1, 1, 1, 0, 0, 5, 6, 0xFFFFFFFC, 0, 0xFFFFFFFF);
                        response = _api.WriteRegister(param, WinStatusReg2, 1);
                        if (response.Fail)
                        {
                            throw new ViperExceptions.ViperException(AlgoFoundation.ErrorCodes.FailedSetVoltages, string.Format(" Failed to write Status Register 2 - Status:0x{0:X8} - {1}  ", response.ResponseValue, response.ResponseString));
                        }

                        param = new SQspiCommandParameters("Write Status Register3", 0x11, 1, 1, 1, 1, 0, 0, 5, 6, 0xFFFFFFFC, 0, 0xFFFFFFFF);
                        response = _api.WriteRegister(param, WinStatusReg3, 1);
                        if (response.Fail)
                        {
                            throw new ViperExceptions.ViperException(AlgoFoundation.ErrorCodes.FailedSetVoltages, string.Format(" Failed to write Status Register 3 - Status:0x{0:X8} - {1}  ", response.ResponseValue, response.ResponseString));
                        }
                    }
                    else
                    {
                        // With neither family selected, Program throws before any write or
                        // read-back.
                        throw new ViperExceptions.ViperException(AlgoFoundation.ErrorCodes.FailedSetVoltages, string.Format(" No device selected to write Register."));
                    }

                    // Program always ends with a read-back, so a value the device did not keep is
                    // reported as a verify failure.
                    VerifyStatusRegister();
                    break;


                case JobOperation.Verify:

                    VerifyStatusRegister();
                    break;

                // Read stores what the device returns into the properties. Only the Mcx security
                // byte is masked, with Mcx25RegisterMask[2]; the other five bytes are kept as
                // read.
                case JobOperation.Read:

                    if (_parms.SelectedDevice == SelectedDevice.Macronix)
                    {
                        Logger.Info("   DUT{0} - READ  Register  - Macronix ", _parms.DutId);

                        // Read StatusRegister Command = 0x05 -> 1 Byte
                        apiResponseDetails readResponse;
                        // Each read asks for one byte, and the property takes ResponseData[0].
                        readResponse = _api.ReadSpecialData(0x05, 1, 10, 0);

                        Logger.Info(_api.CreateStringFromBuffer("Read - Status Register: ", readResponse.ResponseData));
                        McxStatusReg = readResponse.ResponseData[0];

                        // Read ConfigurationRegister Command = 0x15 -> 1 Byte
                        readResponse = _api.ReadSpecialData(0x15, 1, 10, 0);
                        Logger.Info(_api.CreateStringFromBuffer("Read - Configuration Register: ", readResponse.ResponseData));
                        McxConfigReg = readResponse.ResponseData[0];

                        // Read Security Register Command = 0x2B -> 1 Byte
                        readResponse = _api.ReadSpecialData(0x2B, 1, 10, 0);
                        Logger.Info(_api.CreateStringFromBuffer("Read - Security Register: ", readResponse.ResponseData));
                        McxSecurityReg = (byte)(readResponse.ResponseData[0] & _parms.Mcx25RegisterMask[2]);
                    }
                    else if (_parms.SelectedDevice == SelectedDevice.Winbond)
                    {

                        Logger.Info("   DUT{0} - READ  Register  - Winbond ", _parms.DutId);

                        // Read StatusRegister1 Command = 0x05 -> 1 Byte
                        apiResponseDetails readResponse;
                        // The Win branch reads its third status register with 0x15, the same
                        // command the Mcx branch uses for its configuration register.
                        readResponse = _api.ReadSpecialData(0x05, 1, 10, 0);

                        Logger.Info(_api.CreateStringFromBuffer("Read - Status Register1: ", readResponse.ResponseData));
                        WinStatusReg1 = readResponse.ResponseData[0];

                        // Read StatusRegister2 Command = 0x35 -> 1 Byte
                        readResponse = _api.ReadSpecialData(0x35, 1, 10, 0);
                        Logger.Info(_api.CreateStringFromBuffer("Read - Status Register2: ", readResponse.ResponseData));
                        WinStatusReg2 = readResponse.ResponseData[0];

                        // Read StatusRegister3 Command = 0x15 -> 1 Byte
                        readResponse = _api.ReadSpecialData(0x15, 1, 10, 0);
                        Logger.Info(_api.CreateStringFromBuffer("Read - Status Register3: ", readResponse.ResponseData));
                        WinStatusReg3 = readResponse.ResponseData[0];
                    }
                    else
                    {
                        // With neither family selected, Read throws without reading anything.
                        throw new ViperExceptions.ViperException(AlgoFoundation.ErrorCodes.FailedVerify, string.Format(" No device selected to verify Register."));
                    }

                    break;
            }
        }
        /// <summary>
        /// Routes to the read-back check for the selected family. Program calls this after writing,
        /// and Verify calls it alone.
        /// </summary>
        private void VerifyStatusRegister()
        {
            if (_parms.SelectedDevice == SelectedDevice.Macronix)
            {
                Logger.Info("   DUT{0} - Verify Register  - Macronix MX25L", _parms.DutId);
                MacronixVerifyRegister();
            }

            else if (_parms.SelectedDevice == SelectedDevice.Winbond)
            {
                Logger.Info("   DUT{0} - Verify Register  - Winbond ", _parms.DutId);
                WinbondVerifyStatusRegister();
            }
            else
            {
                throw new ViperExceptions.ViperException(AlgoFoundation.ErrorCodes.FailedVerify, string.Format(" No device selected to verify Register."));
            }
        }
        /// <summary>
        /// Reads status, configuration and security in that order and throws at the first mismatch.
        /// Status and configuration must match in all eight bits. Security is compared on both
        /// sides through Mcx25RegisterMask[2]: with mask 0x02, expected 0x02 and read 0x03 both
        /// become 0x02 and pass.
        /// </summary>
        private void MacronixVerifyRegister()
        {
            // Read StatusRegister Command = 0x05 -> 1 Byte
            apiResponseDetails readResponse;
            readResponse = _api.ReadSpecialData(0x05, 1, 10, 0);
            if (McxStatusReg != readResponse.ResponseData[0])
            {
                throw new ViperExceptions.ViperException(AlgoFoundation.ErrorCodes.FailedVerify, "Status Register - Bit:[7-0] - Expected:0x" + McxStatusReg.ToString("X2") + " - Actual:0x" + readResponse.ResponseData[0].ToString("X2") + " ");
            }

            // Read ConfigurationRegister Command = 0x15 -> 1 Byte
            readResponse = _api.ReadSpecialData(0x15, 1, 10, 0);
            if (McxConfigReg != readResponse.ResponseData[0])
            {
                throw new ViperExceptions.ViperException(AlgoFoundation.ErrorCodes.FailedVerify, "Configuration Register - Bit:[7-0] - Expected:0x" + McxConfigReg.ToString("X2") + " - Actual:0x" + readResponse.ResponseData[0].ToString("X2") + " ");
            }

            // Read Security Register Command = 0x2B -> 1 Byte
            readResponse = _api.ReadSpecialData(0x2B, 1, 10, 0);
            if ((McxSecurityReg & _parms.Mcx25RegisterMask[2]) != (readResponse.ResponseData[0] & _parms.Mcx25RegisterMask[2]))
            {
                throw new ViperExceptions.ViperException(AlgoFoundation.ErrorCodes.FailedVerify, "Security Register - Bit:[7-0] - Expected:0x" + McxSecurityReg.ToString("X") + " - Actual:0x" + readResponse.ResponseData[0].ToString("X") + " ");
            }
        }
        /// <summary>
        /// Masks each read byte with Win25RegisterMask[0], [1] or [2] but compares it against the
        /// stored value unmasked. A stored value therefore matches only when it has no bits outside
        /// its mask. For example, mask 0xFC and read 0x03 give 0x00, which passes for stored 0x00
        /// and fails for stored 0x03.
        /// </summary>
        private void WinbondVerifyStatusRegister()
        {
            // Read StatusRegister1 Command = 0x05 -> 1 Byte
            byte saveBits = 0;
            // Both locals hold only the masked byte of the current comparison and are reused
            // across the three registers.
            byte readbackBits = 0;

            apiResponseDetails readResponse;
            readResponse = _api.ReadSpecialData(0x05, 1, 10, 0);
            saveBits = (byte)(readResponse.ResponseData[0] & _parms.Win25RegisterMask[0]);
            if (WinStatusReg1 != saveBits)
            {
                throw new ViperExceptions.ViperException(AlgoFoundation.ErrorCodes.FailedVerify, "Status Register1 - Bit:[7-0] - Expected:0x" + WinStatusReg1.ToString("X") + " - Actual:0x" + saveBits.ToString("X") + " ");
            }

            // Read StatusRegister2 Command = 0x35 -> 1 Byte
            readResponse = _api.ReadSpecialData(0x35, 1, 10, 0);
            readbackBits = (byte)(readResponse.ResponseData[0] & _parms.Win25RegisterMask[1]);
            if (WinStatusReg2 != readbackBits)
            {
                throw new ViperExceptions.ViperException(AlgoFoundation.ErrorCodes.FailedVerify, "Status Register2 - Bit:[15-8] - Expected:0x" + WinStatusReg2.ToString("X") + " - Actual:0x" + readbackBits.ToString("X") + " ");
            }

            // Read StatusRegister3 Command = 0x15 -> 1 Byte
            readResponse = _api.ReadSpecialData(0x15, 1, 10, 0);
            saveBits = (byte)(readResponse.ResponseData[0] & _parms.Win25RegisterMask[2]);
            if (WinStatusReg3 != saveBits)
            {
                throw new ViperExceptions.ViperException(AlgoFoundation.ErrorCodes.FailedVerify, "Status Register3 - Bit:[23-16] - Expected:0x" + WinStatusReg3.ToString("X") + " - Actual:0x" + saveBits.ToString("X") + " ");
            }
        }
        public bool Validate(System.Collections.ObjectModel.Collection<DataIO.Viper.DriverInterface.Driver.DriverValidationError> errors)
        {
            return false;
        }

        public virtual bool Test(System.Collections.ObjectModel.Collection<DataIO.Viper.DriverInterface.Driver.DriverValidationError> errors)
        {
            return false;
        }

        public byte[] GetData(byte[] dat)
        {
            return null;
        }
        public byte[] PutData(byte[] dat)
        {
            return null;
        }
        public string Get(string msg)
        {
            return null;
        }
        public string Put(string cmd)
        {
            return null;
        }
        #endregion

    }
}
