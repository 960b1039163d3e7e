using System;
using System.Threading;
using DataIO.Viper.DriverInterface.Driver;
using AlgoApi;
using System.Security.Cryptography;
using System.Collections.ObjectModel;
using DataIO.Logger;
using ViperExceptions;
using AlgoFoundation;

namespace DorvaTix.StdOperations
{
    /// <summary>
    /// Writes a root key to the RPMC device and then updates its HMAC key.
    /// </summary>
    [Serializable]
    public class RpmcSetup : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        bool _enabled = true;
        AlgoFpgaApiv04 _api;
        StdSpiAlgorithmSettings _parms;

        SQspiCommandParameters WriteKey;
        SQspiCommandParameters ReadStatus;

        #region \---- Public properties: ----\

        /// <summary>
        /// Gets a value indicating whether Optional
        /// </summary>
        public bool Optional { get { return false; } }

        /// <summary>
        /// Gets or sets a value indicating whether Enabled
        /// </summary>
        public bool Enabled { get { return _enabled; } set { _enabled = value; } }

        /// <summary>
        /// Gets the Name
        /// </summary>
        public string Name { get { return "RPMC Setup"; } }

        /// <summary>
        /// Gets a value indicating whether ModifiesDevice
        /// </summary>
        public bool ModifiesDevice { get { return false; } }

        /// <summary>
        /// Gets a value indicating whether RunSerial
        /// </summary>
        public bool RunSerial { get { return false; } }
        #endregion

        #region \---- Constructors: ----\

        /// <summary>
        /// The command descriptors are built once here and reused by Run and UpdateHmac.
        /// </summary>
        public RpmcSetup(AlgoFpgaApiv04 api, StdSpiAlgorithmSettings parameters)
        {
            _api = api;
            _parms = parameters;
            Enabled = true;

            //Writes the Root Key
            WriteKey = new SQspiCommandParameters("RPMC Write", 0x9B, 1, 1, 1, 1, 0, 0);
            //Reads the Status
            ReadStatus = new SQspiCommandParameters("RPMC Read Status", 0x96, 1, 1, 1, 1, 0, 0);

        }

        #endregion

        /// <summary>
        /// Called by the manager in the operation list.  If serial refers to pins and can
        /// cal anytime during the list operation.  If parallel, 
        /// refers to a completely withdependant device and therefore
        /// can run in its own thread. Use only for own device 
        /// setup purposes.  Set the pins object in BaseAlgo object before 
        /// calls to any pin control function e.g. if in SetPinsHigh, then
        /// Pins.EnDebugger = 1; before calling SetPins(Pins) 
        /// </summary>
        public void Run()
        {
            // The command interface is reset before the first status read. That 49-byte status is
            // only logged, not checked.
            _api.ResetCommandInterface();

            _api.ReadDataFifo(ReadStatus, 0, 1, 49, out byte[] rd);
            Logger.Info(_api.CreateStringFromBuffer("Status Data: ", rd));

            // This is the only zero, all other commands use what is return from the last command
            uint cmdAddress = 0;

            byte CommandType = 0x00;

            // Root key bytes 0x00 to 0x1F
            byte[] RootKey = new byte[32];
            // The root key is fixed at 0x00, 0x01, ... 0x1F and is not taken from configuration.
            for (byte i = 0; i < 32; ++i)
            {
                RootKey[i] = ((byte)(i + 0));
            }
            Logger.Info(_api.CreateStringFromBuffer(" Root Key: ", RootKey));

            // Byte 3 stays 0. With address and command type both 0 the signed message is {0x9B,
            // 0x00, 0x00, 0x00}, so the order of bytes 1 and 2 matters only if either becomes
            // nonzero.
            byte[] hmacMessageBytes = new byte[4];
            hmacMessageBytes[0] = 0x9B;
            hmacMessageBytes[1] = (byte)cmdAddress;
            hmacMessageBytes[2] = CommandType;
            Logger.Info(_api.CreateStringFromBuffer(" hmacMessage: ", hmacMessageBytes));

            Logger.Info(_api.CreateStringFromBuffer(" hmacKey: ", RootKey));
            byte[] response = CreateToken(hmacMessageBytes, RootKey);
            Logger.Info(_api.CreateStringFromBuffer("HMAC-SHA256 Signature: ", response));

            // upper portion of Device HMAC
            byte[] HMAC_Signature = new byte[28];
            // Keeps bytes 4 to 31 of the 32-byte signature.
            for (byte i = 0; i < 28; ++i)
            {
                HMAC_Signature[i] = response[4 + i];
            }

            // This is the HMAC buffer for write operation
            byte[] hmacBytes = new byte[62];
            // The 62 bytes are laid out as [0] command type, [1] left 0, [2..33] root key,
            // [34..61] the 28 signature bytes.
            hmacBytes[0] = CommandType;
            for (byte i = 0; i < 32; ++i)
            {
                hmacBytes[2 + i] = RootKey[i];
            }
            for (byte i = 0; i < 28; ++i)
            {
                hmacBytes[34 + i] = HMAC_Signature[i];
            }

            Logger.Info(_api.CreateStringFromBuffer("Writing Data - Set Key: ", hmacBytes));

            _api.WriteCmdFifoData(WriteKey, cmdAddress, hmacBytes, false, false);


            _api.ReadDataFifo(ReadStatus, cmdAddress, 1, 49, out rd);
            Logger.Info(_api.CreateStringFromBuffer("Status Data: ", rd));

            // Only 0x06 stops the run. 0x02 and 0x80 are logged, and any other status falls
            // through unlogged. In all these cases the HMAC update below still runs.
            if (rd[0] == 0x06)
            {
                throw new ViperException(ErrorCodes.I2cReadFailure, string.Format(" Failed to write the Root Key - Status:0x{0:X2} ", rd[0]));
            }
            else if(rd[0] == 0x02)
            {
                Logger.Info(_api.CreateStringFromBuffer(string.Format(" Root Key is already set - Status:0x{0:X2} ", rd[0]), rd));
            }
            else if (rd[0] == 0x80)
            {
                Logger.Info(_api.CreateStringFromBuffer(string.Format(" Passed to set new Root Key - Status:0x{0:X2} ", rd[0]), rd));
            }


            // Command type 1 selects the HMAC update, and counter address 0 pairs it with the root
            // key just written.
            UpdateHmac(RootKey, 0x01, 0x00);

        }

        /// <summary>
        /// Creates the hash for the write operation
        /// </summary>
        /// <param name="message"></param>
        /// <param name="keyByte"></param>
        /// <returns></returns>
        private byte[] CreateToken(byte[] message, byte[] keyByte)
        {
            using (var hmac = new HMACSHA256(keyByte))
            {
                return hmac.ComputeHash(message);
            }
        }

        /// <summary>
        /// Updates the HMAC after a successful write operation 
        /// </summary>
        /// <param name="rootKey"></param>
        /// <param name="commandType"></param>
        /// <param name="counterAddress"></param>
        private void UpdateHmac(byte[] rootKey, byte commandType, byte counterAddress)
        {
            // This is the HMAC buffer for write operation
            byte[] hmacBytes = new byte[38];
            // The 38 bytes are laid out as [0] counter address, [1] left 0, [2..5] new key data,
            // [6..37] the full 32-byte signature. Byte 0 here is the address, not the command type
            // as in the root key payload.
            hmacBytes[0] = counterAddress;

            // New HMAC key data
            byte[] newHmacKey = new byte[4] { 0x12, 0x34, 0x56, 0x78 };
            Logger.Info(_api.CreateStringFromBuffer(" hmacMessage1: ", newHmacKey));

            Logger.Info(_api.CreateStringFromBuffer(" hmacKey1: ", rootKey));
            // The derived key is HMAC-SHA256 of the four key data bytes, keyed with the root key.
            // Its 32 bytes then key the signature over the 8-byte command message.
            byte[] response1 = CreateToken(newHmacKey, rootKey);
            Logger.Info(_api.CreateStringFromBuffer("HMAC-SHA256 Signature1: ", response1));


            // Update HMAC command message signed with the derived HMAC key
            byte[] hmacMessageBytes = new byte[8]
            {
                0x9B,
                commandType,
                counterAddress,
                0,
                newHmacKey[0],
                newHmacKey[1],
                newHmacKey[2],
                newHmacKey[3]
            };
            Logger.Info(_api.CreateStringFromBuffer(" hmacMessage2: ", hmacMessageBytes));

            Logger.Info(_api.CreateStringFromBuffer(" hmacKey2: ", response1));
            byte[] response = CreateToken(hmacMessageBytes, response1);
            Logger.Info(_api.CreateStringFromBuffer("HMAC-SHA256 Signature2: ", response));

            for (byte i = 0; i < 4; ++i)
            {
                hmacBytes[2 + i] = newHmacKey[i];
            }

            for (byte i = 0; i < 32; ++i)
            {
                hmacBytes[6 + i] = response[i];
            }

            Logger.Info(_api.CreateStringFromBuffer("Writing Data - Update HMAC Register: ", hmacBytes));
            // commandType (1) is passed as the address argument here and in the status read below.
            _api.WriteCmdFifoData(WriteKey, commandType, hmacBytes, false, false);

            // This is the only wait before a single status read. There is no polling, so any
            // status other than 0x80 at that moment fails the setup.
            Thread.Sleep(100);

            _api.ReadDataFifo(ReadStatus, commandType, 1, 49, out byte[] rd);
            Logger.Info(_api.CreateStringFromBuffer("Status Data: ", rd));

            if (rd[0] != 0x80)
            {
                throw new ViperException(ErrorCodes.I2cReadFailure, string.Format(" Failed to set HMAC - Status:0x{0:X2} ", rd[0]));
            }
        }

        #region GetPut

        /// <summary>
        /// returns TRUE if the executable parameter set is non-corrupt
        /// </summary>
        /// <param name="errors"></param>
        /// <returns></returns>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>
        /// Default is not testable but can be overriden
        /// </summary>
        /// <returns>TRUE if testable</returns>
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
        #endregion
    }
}
