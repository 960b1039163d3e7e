/*
 * Erases the flash with 64K block erase commands over a range sized from NumUserPages, waiting for
 * each command to finish before issuing the next. A failed completion throws ViperException
 * carrying that block's address.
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
    /// Not optional and modifies the device; Enabled defaults to true.
    /// </summary>
    [Serializable]
    public class SuperAlgoErase : IRun, IOperation
    {
        private AlgoFpgaApiv04 _api;
        private SuperAlgoParameter _parms;

        private Boolean _enabled = true;
        public Boolean Optional { get { return false; } }
        public Boolean Enabled { get { return _enabled; } set { _enabled = value; } }
        public String Name { get { return "Device Initialization, Read Device Configuration Information"; } }
        public Boolean ModifiesDevice { get { return true; } }
        public Boolean RunSerial { get { return false; } }

        // LOGGER
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        public SuperAlgoErase(AlgoFpgaApiv04 api, SuperAlgoParameter parms)
        {
            _parms = parms;
            _api = api;
        }

        public void Run()
        {
            //block erase
            var EraseCmd = new SQspiCommandParameters("Block Erase Command - 64K", 0xD8, 1, 1, 1, 3, 0, 0, 5, 6, 0xFFFFFFFE, 0, 0xFFFFFFFF);
            // Loop units are groups of 256 user pages, each addressed as one 0x10000-byte sector.
            // BlockSize is how many units one EraseDevice call covers.
            uint BlockSize = 16;              // 64k sectors per erase
            uint SectorSize = 0x10000;        // 64K sector size	

            // Small parts erase in one call: 2048 pages gives 8 units, so BlockSize is 8 and there
            // is a single pass at address 0. Below 256 pages, both BlockSize and the loop bound
            // are 0 and nothing is erased.
            if (_parms.NumUserPages <= 2048)
            {
                BlockSize = (UInt32)(_parms.NumUserPages / 256);
            }

            // With 8192 pages the bound is 32, so passes run at units 0 and 16, which are
            // addresses 0x0 and 0x100000.
            for (UInt32 sectorCnt = 0; sectorCnt < _parms.NumUserPages / 256; sectorCnt += BlockSize)
            {
                var address = sectorCnt * SectorSize;   // 64k sector size to match with Command used
                _api.EraseDevice(EraseCmd, BlockSize, SectorSize, address, 65536);

                //Should wait 50~400ms until this finishes erasing.
                var endVerifyData = _api.EndVerifyData(20000); //0x4E20
                // Each pass waits for completion before the next starts, so erases never overlap.
                if (endVerifyData.Fail)
                {
                    throw new ViperException(ErrorCodes.EraseFailed, string.Format(" {0} at address 0x{1:X} ", endVerifyData.ResponseString, address));
                }
            }
        }

        #region --Other Stuff--

        /// <summary>
        /// These members return only constants, false or null.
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
