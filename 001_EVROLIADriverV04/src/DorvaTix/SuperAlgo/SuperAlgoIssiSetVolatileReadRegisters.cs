/*
 * Configures two one-byte Issi registers as a serial run step, and does nothing unless the shared
 * SuperAlgoParameter has Issi selected. It first reads the current values through ReadSpecialData
 * at 0x61 and 0x81 and stores them on that parameter object. It then writes the configured values
 * through WriteSpecialMemory at 0x63 and 0x83, and reads 0x61 and 0x81 again. If a readback
 * differs from the value written, it throws ViperException.
 */
using System;
using AlgoApi;
using System.Collections.ObjectModel;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
namespace DorvaTix.SuperAlgo
{
    [Serializable]
    public class SuperAlgoIssiSetVolatileReadRegisters : IRun
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        private IAlgoApi _api;
        private SuperAlgoParameter _parms;
        /// <summary>
        /// Byte written through 0x63, which the readback of 0x61 must then equal.
        /// </summary>
        private byte _readClearValue;
        /// <summary>
        /// Byte written through 0x83, which the readback of 0x81 must then equal.
        /// </summary>
        private byte _extReadClearValue;

        public bool Optional => false;

        private bool _enabled = true;

        public bool Enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }

        public string Name => "Issi Set Volatile Read Registers";

        public bool ModifiesDevice => false;

        public bool RunSerial => true;

        /// <summary>
        /// With only api and parameters given, the defaults apply: readback of 0x61 must be 0x00
        /// and readback of 0x81 must be 0xF0.
        /// </summary>
        public SuperAlgoIssiSetVolatileReadRegisters(IAlgoApi api, SuperAlgoParameter parameters, byte issiReadClearValue = 0x00, byte issiExtReadClearValue = 0xF0)
        {
            _api = api;
            _parms = parameters;
            _readClearValue = issiReadClearValue;
            _extReadClearValue = issiExtReadClearValue;
        }

        public void Run()
        {
            // Any other SelectedDevice value, including the NoDevice default, skips every read and
            // write.
            if (_parms.SelectedDevice == SelectedDevice.Issi)
            {
                //read current values
                var response1 = _api.ReadSpecialData(0x61, 1, 10);
                // Only the first response byte is kept, and it is saved before any write so the
                // value the device had on entry stays available.
                _parms.CurrentReadRegisterValue = response1.ResponseData[0];
                var response2 = _api.ReadSpecialData(0x81, 1, 10);
                _parms.CurrentExtReadRegisterValue = response2.ResponseData[0];
                //write desired values
                _api.WriteSpecialMemory(new byte[] { 0x63 }, new byte[] { _readClearValue }, 10, 8);
                _api.WriteSpecialMemory(new byte[] { 0x83 }, new byte[] { _extReadClearValue }, 10, 8);
                //verify values
                var verifyResponse1 = _api.ReadSpecialData(0x61, 1, 10);
                // A mismatch here throws before the second register is read back. For example, a
                // readback of 0x0A against 0x00 gives "From device:0x0A - expected 0x00".
                if (verifyResponse1.ResponseData[0] != _readClearValue)
                {//error.
                    throw new ViperExceptions.ViperException(AlgoFoundation.ErrorCodes.ExecutionError, $" FAIL to set Read Volatile Register - From device:0x{verifyResponse1.ResponseData[0]:X2} - expected 0x{_readClearValue:X2}");
                }

                // Reached only when the first register matched.
                var verifyResponse2 = _api.ReadSpecialData(0x81, 1, 10);
                if (verifyResponse2.ResponseData[0] != _extReadClearValue)
                {//error.
                    throw new ViperExceptions.ViperException(AlgoFoundation.ErrorCodes.ExecutionError, $" FAIL to set Ext Read Volatile Register - From device:0x{verifyResponse2.ResponseData[0]:X2} - expected 0x{_extReadClearValue:X2}");
                }
            }
        }

        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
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
    }
}
