/*
 * Erases the whole EPCS flash before programming. It chooses between one chip erase command and a
 * loop of sector erases, based on the page count in the shared settings. Each erase call is
 * followed by EndVerifyData with a 20000 ms limit, and a failed response raises a ViperException
 * carrying the response text and the address. Validation and test return false, and the data and
 * string members return null.
 */
using System.Collections.ObjectModel;
using AlgoApi;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;
using AlgoFoundation;

namespace AlgoAltEpcs
{
    [System.Serializable]
    public class AlgoEpcsErase : IRun
    {
        private IAlgoFpgaV04 _api;
        private AlgoEpcsAlgorithmSettings _parms;

        public bool Optional => false;
        public string Name => "Epcs Flash Erase";
        public bool ModifiesDevice => true;
        public bool RunSerial => false;

        public bool Enabled { get; set; }

        public AlgoEpcsErase(IAlgoFpgaV04 api, AlgoEpcsAlgorithmSettings parms)
        {
            _api = api;
            _parms = parms;
            Enabled = true;
        }

        /// <summary>
        /// Devices under 8192 pages get the 0xC7 chip erase with no address; devices with 8192
        /// pages or more are erased in sector batches.
        /// </summary>
        public void Run()
        {

            if (_parms.NumUserPages < 8192)
            {
                SQspiCommandParameters eraseDevice = new SQspiCommandParameters("Chip Erase",
                    0xc7,   // cmd, chip erase
                    1,      // cmd_width
                    1,      // DATA_WIDTH
                    1,       // CMD_DATA_MODE
                    // total cmd cycles = 8
                    0,       // address mode
                    0,       // write enable width
                    0,       // dummy cycles
                    0x05,       //status auto check
                    0x06,       //write enable 
                    0xFFFFFFFC,  // check mask
                    0, // delay
                    0xFFFFFFFF
                );

                _api.EraseDevice(eraseDevice, 1, 256, 0);
                spiApiResponse eraseDeviceResp = _api.EndVerifyData(20000);
                if (eraseDeviceResp.Fail)
                {
                    throw new ViperException(ErrorCodes.OperationFailed,
                    $" {eraseDeviceResp.ResponseString} at address 0x0000 ");
                }

            }
            else
            {
                uint sectorSize = 0;
                // 8192 and 32768 pages use 64 KiB sectors; any other count of 8192 or more uses
                // 256 KiB sectors.
                if(_parms.NumUserPages == 8192 || _parms.NumUserPages == 32768)
                {
                    sectorSize = 0x10000;
                }
                else
                {
                    sectorSize = 0x40000;
                }

                SQspiCommandParameters eraseDevice = new SQspiCommandParameters("Sector Erase Command",
                    0xD8,   // cmd
                    1,      // cmd_width
                    1,      // DATA_WIDTH
                    1,       // CMD_DATA_MODE
                    // total cmd cycles = 8
                    3,       // address mode 3-byte
                    0,       // write enable width
                    0,       // dummy cycles
                    0x05,       //status auto check
                    0x06,       //write enable 
                    0xFFFFFFFE,  // check only bit0
                    0, // delay
                    0xFFFFFFFF
                );

                // The sector count is total bytes over sector size, stepped in groups of 16. For
                // 8192 pages, 2,097,152 / 0x10000 gives 32 sectors, so the loop runs with sector 0
                // and sector 16, starting at addresses 0x0 and 0x100000.
                for (uint sector = 0; sector < (_parms.NumUserPages * 256 / sectorSize); sector += 16)
                {
                    uint eraseAddress = sector * sectorSize;
                    _api.EraseDevice(eraseDevice, 16, sectorSize, eraseAddress , sectorSize);
                    spiApiResponse eraseDeviceResp = _api.EndVerifyData(20000);
                    if (eraseDeviceResp.Fail)
                    {
                        // The message carries the failing start address and the raw status value
                        // in hex.
                        throw new ViperException(ErrorCodes.OperationFailed,
                        $"{eraseDeviceResp.ResponseString} at address 0x{eraseAddress:X} - status 0x{eraseDeviceResp.ResponseValue:X8}");
                    }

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

        public byte[] GetData(byte[] dat) => null;

        public byte[] PutData(byte[] dat) => null;

        public string Get(string msg) => null;

        public string Put(string cmd) => null;

        #region Logger

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        #endregion
    }
}
