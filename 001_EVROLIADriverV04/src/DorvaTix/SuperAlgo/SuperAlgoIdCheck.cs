/*
 * Reads the three-byte ID from the device and matches it against the 3-byte entries packed in
 * ChipId. It records in the shared SuperAlgoParameter which device family answered, and for the
 * Macronix and Issi branches also reads a 16-byte unique ID into that object.
 * SuperAlgoClearStatusRegister later reads the stored selection, so this operation has to run
 * first. Every failure path throws ViperException with OperationFailed.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using AlgoApi;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;
using AlgoFoundation;

namespace DorvaTix.SuperAlgo
{
    /// <summary>
    /// Not optional, does not modify the device, and is flagged to run serially.
    /// </summary>
    [Serializable]
    public class SuperAlgoIdCheck : IRun, IOperation
    {
        // PRIVATE MEMBER VARIABLES
        private IAlgoApi _api;
        private SuperAlgoParameter _parms;

        // PUBLIC PROPERTIES
        public Boolean Optional { get { return false; } }
        private Boolean _enabled = true;
        public Boolean Enabled { get { return _enabled; } set { _enabled = value; } }
        public String Name { get { return "ID Check"; } }
        public Boolean ModifiesDevice { get { return false; } }
        public Boolean RunSerial { get { return true; } }

        // LOGGER
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        public SuperAlgoIdCheck(IAlgoApi api, SuperAlgoParameter parameters)
        {
            _api = api;
            _parms = parameters;
        }

        // ENTRY POINT
        public void Run()
        {
            // The interface is reset even when the ChipId checks below then throw.
            _api.ResetCommandInterface();
            //Master List of Chip's IDs
            var idLength = (UInt32)(_parms.ChipId.Length);
            // ChipId must be non-empty and a multiple of 3 long; a 6-byte list gives two
            // candidates, while a 4-byte list throws below.
            if (idLength == 0)
            {
                throw new ViperException(ErrorCodes.OperationFailed, String.Format("Device ID Error -  ChipId buffer is empty "));
            }

            if (idLength % 3 != 0)
            {
                throw new ViperException(ErrorCodes.OperationFailed, String.Format("Device ID Error -  Invalid length of ChipId buffer "));
            }

            //Read ID from device
            apiResponseDetails idFromDevice = _api.ReadSpecialData(0x9F, 3, 10);
            // The reply is logged before its status is checked.
            Logger.Info(_api.CreateStringFromBuffer("ID String: ", idFromDevice.ResponseData));


            if (idFromDevice.Status != spiApiResponseStatus.Success)
            {
                throw new ViperException(ErrorCodes.OperationFailed, String.Format("Device ID Error !!! "));
            }

            if (idFromDevice.ResponseData.Length != 3)
            {
                throw new ViperException(ErrorCodes.OperationFailed, String.Format("Device ID Error - unexpected ID length from device - {0} !!! ", idFromDevice.ResponseData.Length));
            }

            //Compare device's ID to the Master List
            var chipId = new byte[3] { 0x00, 0x00, 0x00 };
            bool idMatch = false;
            // Every entry is compared with no early exit, so a list holding the same ID twice runs
            // the matching branch, including any unique-ID read, twice.
            for (int i = 0, stop = (int)(idLength / 3); i < stop; ++i)
            {

                int index = i * 3;
                Array.Copy(_parms.ChipId, index, chipId, 0, 3);
                if (idFromDevice.ResponseData.SequenceEqual(chipId))
                {
                    idMatch = true;
                    // The first ID byte selects the branch. A match whose first byte is none of
                    // the three still sets idMatch but leaves SelectedDevice unchanged.
                    if (chipId[0] == 0xC2) // Macronix
                    {
                        _parms.SelectedDevice = SelectedDevice.Macronix;
                        ReadMcxUniqueId();
                    }
                    else if (chipId[0] == 0xEF) // Winbond
                    {
                        _parms.SelectedDevice = SelectedDevice.Winbond;
                    }
                    else if (chipId[0] == 0x9D) // ISSI
                    {
                        _parms.SelectedDevice = SelectedDevice.Issi;
                        ReadIssiUniqueId();
                    }
                }
            }
            // The error lists every expected ID and the bytes read, both formatted by
            // CreateStringFromBuffer.
            if (!idMatch)
            {
                throw new ViperException(ErrorCodes.OperationFailed, String.Format("Device ID Error -  {0} -  {1} !!! ", _api.CreateStringFromBuffer("Expected Ids: ", _parms.ChipId), _api.CreateStringFromBuffer("From Chip: ", idFromDevice.ResponseData)));
            }
        }

        /// <summary>
        /// Sends the five-byte request and requires exactly 16 bytes back.
        /// </summary>
        public void ReadIssiUniqueId()
        {
            var uniqueIdCmd = new byte[5] { 0x4B, 0x00, 0x00, 0x00, 0xFF };
            UInt32 numIdBytes = 16;
            apiResponseDetails idFromDevice = _api.ReadSpecialMemory(uniqueIdCmd, numIdBytes, 4, 8, 1);
            Logger.Info(_api.CreateStringFromBuffer("ISSI Unique ID from device: ", idFromDevice.ResponseData));

            if (idFromDevice.Status != spiApiResponseStatus.Success)
            {
                throw new ViperException(ErrorCodes.OperationFailed, String.Format("Read Unique ID Error !!! "));
            }

            if (idFromDevice.ResponseData.Length != numIdBytes)
            {
                throw new ViperException(ErrorCodes.OperationFailed, String.Format("Read Unique ID Error - unexpected ID length from device - {0} !!! ", idFromDevice.ResponseData.Length));
            }

            // A new array is allocated and filled, so UniqueId is replaced only after both checks
            // pass.
            _parms.UniqueId = new byte[numIdBytes];
            Array.Copy(idFromDevice.ResponseData, 0, _parms.UniqueId, 0, numIdBytes);
        }

        /// <summary>
        /// Same steps as ReadIssiUniqueId with a different five-byte request.
        /// </summary>
        public void ReadMcxUniqueId()
        {
            var uniqueIdCmd = new byte[5] { 0x5A, 0x00, 0x01, 0xE0, 0xFF };
            UInt32 numIdBytes = 16;
            apiResponseDetails idFromDevice = _api.ReadSpecialMemory(uniqueIdCmd, numIdBytes, 4, 8, 1);
            Logger.Info(_api.CreateStringFromBuffer("MCX Unique ID from device: ", idFromDevice.ResponseData));

            if (idFromDevice.Status != spiApiResponseStatus.Success)
            {
                throw new ViperException(ErrorCodes.OperationFailed, String.Format("Read Unique ID Error !!! "));
            }

            if (idFromDevice.ResponseData.Length != numIdBytes)
            {
                throw new ViperException(ErrorCodes.OperationFailed, String.Format("Read Unique ID Error - unexpected ID length from device - {0} !!! ", idFromDevice.ResponseData.Length));
            }

            _parms.UniqueId = new byte[numIdBytes];
            Array.Copy(idFromDevice.ResponseData, 0, _parms.UniqueId, 0, numIdBytes);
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
