/*
 * Writes each status register of the detected flash back to a default value and reads it back to
 * confirm it, throwing ViperException on any write failure or mismatch. Run picks the Macronix or
 * Winbond sequence from SelectedDevice in the shared SuperAlgoParameter, which SuperAlgoIdCheck
 * sets. The ID check must therefore run first on the same parameter object. Defaults and masks
 * come from that object as well.
 */
using System;
using System.Collections.ObjectModel;
using AlgoApi;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;
using AlgoFoundation;

namespace DorvaTix.SuperAlgo
{
    /// <summary>
    /// Optional and marked as modifying the device; Enabled starts true in the constructor.
    /// </summary>
    [Serializable]
    public class SuperAlgoClearStatusRegister : IRun, IOperation
    {
        // PRIVATE MEMBER VARIABLES
        private IAlgoApi _api;
        private SuperAlgoParameter _parms;

        // PUBLIC PROPERTIES
        public Boolean Optional { get { return true; } }
        public String Name { get { return "Clear Device Register"; } }
        public Boolean ModifiesDevice { get { return true; } }
        public Boolean RunSerial { get { return false; } }
        public Boolean Enabled { get; set; }

        // CONSTRUCTORS
        public SuperAlgoClearStatusRegister(IAlgoApi api, SuperAlgoParameter parms)
        {
            _api = api;
            _parms = parms;
            Enabled = true;
        }

        // LOGGER
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        // ENTRY POINT
        public void Run()
        {

            // Any other SelectedDevice value, including Issi or one never set, falls through to
            // the exception below.
            if (_parms.SelectedDevice == SelectedDevice.Macronix)
            {
                MacronixClearStatusRegister();
                return;
            }

            if (_parms.SelectedDevice == SelectedDevice.Winbond)
            {
                WinbondClearStatusRegister();
                return;
            }
            throw new ViperException(ErrorCodes.ApiParameter, string.Format(" No device selected to write Register."));
        }

        public void MacronixClearStatusRegister()
        {
            Logger.Info("   DUT{0} - MCX Clear Status Register  ", _parms.DutId);
            //Set Status Register
            var command = new SQspiCommandParameters("Write Status Register", 0x01, 1, 1, 1, 1, 0, 0, 5, 6, 0xFFFFFFFE, 0, 0xFFFFFFFF);

            // Writes one byte, the first Mcx25 default, using the descriptor built above.
            spiApiResponse writeStatusCmd = _api.WriteRegister(command, _parms.Mcx25RegisterDefault[0], 1);
            if (writeStatusCmd.Fail)
            {
                throw new ViperException(ErrorCodes.ApiParameter, string.Format(" Failed to write Status Register - Status: {0:X}  ", writeStatusCmd.ResponseValue));
            }

            //Verify Status Register 
            apiResponseDetails statusCmd = _api.ReadSpecialData(0x05, 1, 10); //Read Status Register
            // The read-back is compared unmasked, so every bit of the byte must equal the default.
            if (_parms.Mcx25RegisterDefault[0] != statusCmd.ResponseData[0])
            {
                throw new ViperException(ErrorCodes.ApiParameter, string.Format("Status Register - Bit:[7-0] - Expected:0x{0:X} - Actual:0x{1:X} ", _parms.Mcx25RegisterDefault[0], statusCmd.ResponseData[0]));
            }
        }

        public void WinbondClearStatusRegister()
        {
            Logger.Info("   DUT{0} - WIN Clear Status Register  ", _parms.DutId);

            //Set Status Register 1
            var command = new SQspiCommandParameters("Write Status Register 1", 0x01, 1, 1, 1, 1, 0, 0, 5, 6, 0xFFFFFFFE, 0, 0xFFFFFFFF);
            // Each of the three registers goes through the same write, fail check, read-back and
            // compare steps. A failure stops at that register, so later registers are left
            // unwritten.
            spiApiResponse writeStatusCmd = _api.WriteRegister(command, _parms.Win25RegisterDefault[0], 1);
            if (writeStatusCmd.Fail) throw new ViperException(ErrorCodes.ApiParameter, string.Format(" Failed to write Status Register 1 - Status: {0:X}  ", writeStatusCmd.ResponseValue));

            //Verify Status Register 1
            apiResponseDetails statusCmd = _api.ReadSpecialData(0x05, 1, 10); //Read Status Register 1
            // Masking with Win25RegisterMask[0] ignores the bits the mask clears. With mask 0xFC
            // and default 0x00, a read of 0x03 passes and 0x04 fails.
            if (_parms.Win25RegisterDefault[0] != (statusCmd.ResponseData[0] & _parms.Win25RegisterMask[0]))
                throw new ViperException(ErrorCodes.ApiParameter, string.Format("Status Register 1 - Bit:[7-0] - Expected:0x{0:X} - Actual:0x{1:X} ", _parms.Win25RegisterDefault[0], statusCmd.ResponseData[0]));

            //Set Status Register 2
            command = new SQspiCommandParameters("Write Status Register 2", 0x31, 1, 1, 1, 1, 0, 0, 5, 6, 0xFFFFFFFE, 0, 0xFFFFFFFF);
            writeStatusCmd = _api.WriteRegister(command, _parms.Win25RegisterDefault[1], 1);
            if (writeStatusCmd.Fail) throw new ViperException(ErrorCodes.ApiParameter, string.Format(" Failed to write Status Register 2 - Status: {0:X}  ", writeStatusCmd.ResponseValue));

            //Verify Status Register 2
            statusCmd = _api.ReadSpecialData(0x35, 1, 10); //Read Status Register 2
            // Two masks apply in turn, 0xC7 and then Win25RegisterMask[1], so with the 0x7A mask
            // only bits 0x42 are compared. A read of 0x02 stays 0x02 and fails against the 0x00
            // default, while 0x38 becomes 0x00 and passes.
            if (_parms.Win25RegisterDefault[1] != ((statusCmd.ResponseData[0] & 0xC7) & _parms.Win25RegisterMask[1]))
                throw new ViperException(ErrorCodes.ApiParameter, string.Format("Status Register 2 - Bit:[7-0] - Expected:0x{0:X} - Actual:0x{1:X} ", _parms.Win25RegisterDefault[1], statusCmd.ResponseData[0]));

            //Set Status Register 3
            command = new SQspiCommandParameters("Write Status Register 3", 0x11, 1, 1, 1, 1, 0, 0, 5, 6, 0xFFFFFFFE, 0, 0xFFFFFFFF);
            writeStatusCmd = _api.WriteRegister(command, _parms.Win25RegisterDefault[2], 1);
            if (writeStatusCmd.Fail) throw new ViperException(ErrorCodes.ApiParameter, string.Format(" Failed to write Status Register 3 - Status: {0:X}  ", writeStatusCmd.ResponseValue));

            //Verify Status Register 3
            statusCmd = _api.ReadSpecialData(0x15, 1, 10); //Read Status Register 3
            // With mask 0x64 and default 0x60, a read of 0xE0 masks to 0x60 and passes, while 0x64
            // fails.
            if (_parms.Win25RegisterDefault[2] != (statusCmd.ResponseData[0] & _parms.Win25RegisterMask[2]))
                throw new ViperException(ErrorCodes.ApiParameter, string.Format("Status Register 3 - Bit:[7-0] - Expected:0x{0:X} - Actual:0x{1:X} ", _parms.Win25RegisterDefault[2], statusCmd.ResponseData[0]));
        }

        #region --Other Stuff--

        /// <summary>
        /// The members from here on return only constants, false or null, and do not use the
        /// device.
        /// </summary>
        public Boolean Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual Boolean Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public Byte[] GetData(Byte[] dat)
        {
            return null;
        }

        public Byte[] PutData(Byte[] dat)
        {
            return null;
        }

        public String Get(String msg)
        {
            return null;
        }

        public String Put(String cmd)
        {
            return null;
        }

        #endregion
    }
}
