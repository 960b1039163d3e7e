/*
 * Reads the device's one-byte ID and stops the job if the read fails, returns the wrong length or
 * differs from the expected ChipId in the shared settings. The command interface is reset first,
 * then the read command is chosen by page count and sent through ReadDataFifo.
 * ConstructOperationQueue queues this step first in both program and read flows, so a mismatch
 * ends the job before any other step touches the device.
 */
using System.Collections.ObjectModel;
using System.Linq;
using AlgoApi;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;
using AlgoFoundation;

namespace AlgoAltEpcs
{
        [System.Serializable]
        public class AlgoEpcsIdCheck : IRun
        {
            private IAlgoFpgaV04 _api;
            private AlgoEpcsAlgorithmSettings _parms;

            public bool Optional => true;

            public string Name => "ID Check";

            public bool ModifiesDevice => true;

            public bool RunSerial => false;

            public bool Enabled { get; set; }

            public AlgoEpcsIdCheck(IAlgoFpgaV04 api, AlgoEpcsAlgorithmSettings parms)
            {

                _api = api;
                _parms = parms;

                Enabled = true; // Always true
            }

            public void Run()
            {
                _api.ResetCommandInterface();

                //Read Device ID
                SQspiCommandParameters deviceIdRead = new SQspiCommandParameters("Read Device ID",
                    0xAB,   // Command: release from  deep power down - only because of low power clock speed
                    1,      // Command Width
                    0,      // data width - not for command
                    1,      // mode bit
                    0,      // address width
                    0,      // dummy width
                    24      // read data - 3 bytes - numbits
                );

                // Only a 65536-page device switches to the 0x9F command with a 16-bit read; the
                // 8192-page EPCS16 keeps the 0xAB command above.
                if(_parms.NumUserPages == 64 * 1024)
                {
                    deviceIdRead = new SQspiCommandParameters("Read Device ID",
                        0x9F,   // Command
                        1,      // Command Width
                        0,      // data width - not for command
                        1,      // mode bit
                        0,      // address width
                        0,      // dummy width
                        16      // read data numbits
                    );
                }

                byte[] id;
                // Exactly one byte is expected back; with the constructor's ChipId of 0x14, any
                // other single byte fails the comparison below.
                spiApiResponse resp = _api.ReadDataFifo(deviceIdRead, 0, 1, 1, out id);
                // The checks run in order (transport failure, then length, then value), so the
                // length check guards the id[0] read in the log line below.
                if (resp.Fail)
                {
                    throw new ViperException(ErrorCodes.InvalidAlgoInitialization, "Device ID Error !!! ");
                }
                else if(id.Length != 1)
                {
                    throw new ViperException(ErrorCodes.InvalidAlgoInitialization, $"Read Device ID Error - unexpected ID length from device - {id.Length} !!! ");
                }

                else if(!id.SequenceEqual(_parms.ChipId))
                {
                    throw new ViperException(ErrorCodes.InvalidAlgoInitialization, $"Device ID Error -  {_api.CreateStringFromBuffer("Expected: ", _parms.ChipId)} -  {_api.CreateStringFromBuffer("From Chip: ", id)} !!! ");
                }

                Logger.Info($"Device ID: {id[0]:X2}");

            }

            /// <summary>
            /// Always reports false; no validation is done for this step.
            /// </summary>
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
