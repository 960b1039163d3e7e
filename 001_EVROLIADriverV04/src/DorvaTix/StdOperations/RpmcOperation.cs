using ViperExceptions;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using System;
using AlgoApi;
using System.Security.Cryptography;
using System.Collections.ObjectModel;
using DataIO.Viper.DriverInterface.Driver.SpecialFeature;
using AlgoFoundation;

namespace DorvaTix.StdOperations
{
    /// <summary>
    /// This operation is to handle using the private RPMC key fields for writing root keys and updating HMAC
    /// The same command is also used for updating the HMAC key.
    /// </summary>
    public class RpmcOperation : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        protected StdSpiAlgorithmSettings _params;
        protected IAlgoFpgaV04 _api;
        protected BaseAlgo _ref;
        /// <summary>
        /// Each key's Handle is compared with this string. A slot that still holds it counts as
        /// unconfigured and is skipped, so neither the root key write nor the HMAC update is sent
        /// for it.
        /// </summary>
        private const string DefaultHandle = "00000000-0000-0000-0000-000000000000";


        /// <summary>
        /// Gets or sets the private RPMC key 1
        /// </summary>
        [SecurityConfigurable("RPMC Private Key 1", ConfigurationAccess.ReadWrite, "Private Key Data to Initialize RPMC", ConfigurationPresentation.DataDeviceSecurityForm)]
        public KeySpecialFeature PrivateRpmcKey1 { get; set; } = new KeySpecialFeature(DataIO.Viper.DriverInterface.Driver.SpecialFeature.SecurityDataUser.Initiator, true)
        {
            UseCaseTemplateKey = "AES_KEY_TEMPLATE",
        };
        /// <summary>
        /// Gets or sets the private RPMC key 2
        /// </summary>
        [SecurityConfigurable("RPMC Private Key 2", ConfigurationAccess.ReadWrite, "Private Key Data to Initialize RPMC", ConfigurationPresentation.DataDeviceSecurityForm)]
        public KeySpecialFeature PrivateRpmcKey2 { get; set; } = new KeySpecialFeature(DataIO.Viper.DriverInterface.Driver.SpecialFeature.SecurityDataUser.Initiator, true)
        {
            UseCaseTemplateKey = "AES_KEY_TEMPLATE",
        };
        /// <summary>
        /// Gets or sets the private RPMC key 3
        /// </summary>
        [SecurityConfigurable("RPMC Private Key 3", ConfigurationAccess.ReadWrite, "Private Key Data to Initialize RPMC", ConfigurationPresentation.DataDeviceSecurityForm)]
        public KeySpecialFeature PrivateRpmcKey3 { get; set; } = new KeySpecialFeature(DataIO.Viper.DriverInterface.Driver.SpecialFeature.SecurityDataUser.Initiator, true)
        {
            UseCaseTemplateKey = "AES_KEY_TEMPLATE",
        };
        /// <summary>
        /// Gets or sets the private RPMC key 4
        /// </summary>
        [SecurityConfigurable("RPMC Private Key 4", ConfigurationAccess.ReadWrite, "Private Key Data to Initialize RPMC", ConfigurationPresentation.DataDeviceSecurityForm)]
        public KeySpecialFeature PrivateRpmcKey4 { get; set; } = new KeySpecialFeature(DataIO.Viper.DriverInterface.Driver.SpecialFeature.SecurityDataUser.Initiator, true)
        {
            UseCaseTemplateKey = "AES_KEY_TEMPLATE",
        };

        /// <summary>
        /// Gets a value indicating whether Optional
        /// </summary>
        public bool Optional => false;

        /// <summary>
        /// Gets the Name
        /// </summary>
        public string Name => "RPMC Private Key Fields";

        /// <summary>
        /// Gets a value indicating whether ModifiesDevice
        /// </summary>
        public bool ModifiesDevice => false;

        /// <summary>
        /// Gets a value indicating whether RunSerial
        /// </summary>
        public bool RunSerial => false;

        /// <summary>
        /// Gets or sets a value indicating whether Enabled
        /// </summary>
        public bool Enabled { get; set; }


        public RpmcOperation(IAlgoFpgaV04 api, StdSpiAlgorithmSettings parameters, BaseAlgo algoRef)
        {
            _api = api;
            _params = parameters;
            _ref = algoRef;
            Enabled = true;
        }


        public void Run()
        {
            // Both command descriptors use opcode 0x9B. The two commands differ only in the
            // command type byte at the front of the payload: 0 for a root key write, 1 for an HMAC
            // update.
            SQspiCommandParameters rpmcWriteKeyCmd = new SQspiCommandParameters("Write Root Register Key", 0x9B, 1, 1, 1, 0, 0, 0);

            SQspiCommandParameters rpmcUpdateHmacCmd = new SQspiCommandParameters("Update HMAC Key", 0x9B, 1, 1, 1, 0, 0, 0);

            // This byte is never sent from here. It is part of every signed HMAC message, so it
            // must change together with the opcode in the descriptors above.
            byte opCode = 0x9B;

            //setting command type to 0 as we are going to be updating the Root Key
            // When command type is 0, counter address is basically used as the index into the device array where it's saved
            byte commandType = 0x00;

            //setting command type to 1 as we are going to be updating the Key HMAC
            byte commandTypeUpDateHmac = 0x01;

            //reserved field that is 0
            byte reserved = 0x00;

            // Drawn once per run, so every configured register gets the same four bytes of new
            // HMAC key data. updateCommandData reads indices 0 to 3, so the length must stay 4.
            byte[] newHmacKey = _ref.HsmCall.GetRandom(4);

            // Root keys are written only when this value is 4. For any other value only the HMAC
            // update is sent, and it is signed with the root key fetched below, which the device
            // must already hold.
            int jobValue = Convert.ToInt32(_ref.JobProcessEnum);

            // Registers are handled in order 1 to 4. The first failure throws, so later registers
            // are untouched and earlier ones stay written.
            if (!PrivateRpmcKey1.Handle.Equals(DefaultHandle))
            {
                byte[] rpmcPrivateKey1 = _ref.HsmCall.getDataObject(PrivateRpmcKey1.Handle);

                // The counter address is the zero-based register index, so key N uses address N-1
                // (key 1 is 0x00, key 4 is 0x03).
                byte[] rpmcCommandWriteKeyData1 = getCommandData(opCode, commandType, 0x00, reserved, rpmcPrivateKey1);

                spiApiResponse response;

                if (jobValue == 4)
                {
                    response = _api.WriteCmdFifoData(rpmcWriteKeyCmd, 0, rpmcCommandWriteKeyData1, false, false);

                    if (response.Fail)
                        throw new ViperException(ErrorCodes.I2cReadFailure, $"Write RPMC Root Key Register 1 Error - Value: {response.ResponseValue} Message: {response.ResponseString}");

                    rpmcRootKeyWrittenCorrectly(1);
                }

                // This comes after the root key write because the update is signed with a key
                // derived from that root key.
                byte[] rpmcUpdateHmacCmdData1 = updateCommandData(opCode, commandTypeUpDateHmac, 0x00, reserved, rpmcPrivateKey1, newHmacKey);
                response = _api.WriteCmdFifoData(rpmcUpdateHmacCmd, 0, rpmcUpdateHmacCmdData1, false, false);

                if (response.Fail)
                    throw new ViperException(ErrorCodes.I2cReadFailure, $"Update HMAC Register 1 Error - Value: {response.ResponseValue} Message: {response.ResponseString}");

                rpmcHmacUpdatedCorrectly(1);
            }

            if (!PrivateRpmcKey2.Handle.Equals(DefaultHandle))
            {
                byte[] rpmcPrivateKey2 = _ref.HsmCall.getDataObject(PrivateRpmcKey2.Handle);

                byte[] rpmcCommandWriteKeyData2 = getCommandData(opCode, commandType, 0x01, reserved, rpmcPrivateKey2);

                spiApiResponse response;

                if (jobValue == 4)
                {
                    response = _api.WriteCmdFifoData(rpmcWriteKeyCmd, 0, rpmcCommandWriteKeyData2, false, false);

                    if (response.Fail)
                        throw new ViperException(ErrorCodes.I2cReadFailure, $"Write RPMC Root Key Register 2 Error - Value: {response.ResponseValue} Message: {response.ResponseString}");

                    rpmcRootKeyWrittenCorrectly(2);
                }

                byte[] rpmcUpdateHmacCmdData2 = updateCommandData(opCode, commandTypeUpDateHmac, 0x01, reserved, rpmcPrivateKey2, newHmacKey);
                response = _api.WriteCmdFifoData(rpmcUpdateHmacCmd, 0, rpmcUpdateHmacCmdData2, false, false);

                if (response.Fail)
                    throw new ViperException(ErrorCodes.I2cReadFailure, $"Update HMAC Register 2 Error - Value: {response.ResponseValue} Message: {response.ResponseString}");

                rpmcHmacUpdatedCorrectly(2);
            }

            if (!PrivateRpmcKey3.Handle.Equals(DefaultHandle))
            {
                byte[] rpmcPrivateKey3 = _ref.HsmCall.getDataObject(PrivateRpmcKey3.Handle);

                byte[] rpmcCommandWriteKeyData3 = getCommandData(opCode, commandType, 0x02, reserved, rpmcPrivateKey3);

                spiApiResponse response;

                if (jobValue == 4)
                {
                    response = _api.WriteCmdFifoData(rpmcWriteKeyCmd, 0, rpmcCommandWriteKeyData3, false, false);

                    if (response.Fail)
                        throw new ViperException(ErrorCodes.I2cReadFailure, $"Write RPMC Root Key Register 3 Error - Value: {response.ResponseValue} Message: {response.ResponseString}");

                    rpmcRootKeyWrittenCorrectly(3);
                }

                byte[] rpmcUpdateHmacCmdData3 = updateCommandData(opCode, commandTypeUpDateHmac, 0x02, reserved, rpmcPrivateKey3, newHmacKey);
                response = _api.WriteCmdFifoData(rpmcUpdateHmacCmd, 0, rpmcUpdateHmacCmdData3, false, false);

                if (response.Fail)
                    throw new ViperException(ErrorCodes.I2cReadFailure, $"Update HMAC Register 3 Error - Value: {response.ResponseValue} Message: {response.ResponseString}");

                rpmcHmacUpdatedCorrectly(3);
            }

            if (!PrivateRpmcKey4.Handle.Equals(DefaultHandle))
            {
                byte[] rpmcPrivateKey4 = _ref.HsmCall.getDataObject(PrivateRpmcKey4.Handle);

                byte[] rpmcCommandWriteKeyData4 = getCommandData(opCode, commandType, 0x03, reserved, rpmcPrivateKey4);

                spiApiResponse response;

                if (jobValue == 4)
                {
                    response = _api.WriteCmdFifoData(rpmcWriteKeyCmd, 0, rpmcCommandWriteKeyData4, false, false);

                    if (response.Fail)
                        throw new ViperException(ErrorCodes.I2cReadFailure, $"Write RPMC Root Key Register 4 Error - Value: {response.ResponseValue} Message: {response.ResponseString}");

                    rpmcRootKeyWrittenCorrectly(4);
                }

                byte[] rpmcUpdateHmacCmdData4 = updateCommandData(opCode, commandTypeUpDateHmac, 0x03, reserved, rpmcPrivateKey4, newHmacKey);
                response = _api.WriteCmdFifoData(rpmcUpdateHmacCmd, 0, rpmcUpdateHmacCmdData4, false, false);

                if (response.Fail)
                    throw new ViperException(ErrorCodes.I2cReadFailure, $"Update HMAC Register 4 Error - Value: {response.ResponseValue} Message: {response.ResponseString}");

                rpmcHmacUpdatedCorrectly(4);
            }
        }

        /// <summary>
        /// Builds the root key write payload. For a 32-byte key the layout is [0] command type, [1]
        /// counter address, [2] reserved, [3..34] key, [35..62] signature bytes 4 to 31, which
        /// fills all 63 bytes. A longer key runs past the array and throws
        /// IndexOutOfRangeException. A shorter one leaves trailing zero bytes.
        /// </summary>
        private byte[] getCommandData(byte opCode, byte cmdType, byte counterAddress, byte reserved, byte[] key)
        {
            // Initialize the command data array
            byte[] rpmcCommandWriteKeyData = new byte[63];

            //Generate HMAC Signature using the root key - OpCode/ Command Type / Counter Address / Reserved
            byte[] hmacMessage = { opCode, cmdType, counterAddress, reserved };
            // The root key itself keys this signature over the 4-byte header. The opcode is signed
            // but not placed in the payload.
            byte[] HMAC_Signature_Root_Key = getHmacSha256(hmacMessage, key);

            //Populate the command data array
            rpmcCommandWriteKeyData[0] = cmdType;
            rpmcCommandWriteKeyData[1] = counterAddress;
            rpmcCommandWriteKeyData[2] = reserved;

            //copy the Root Key into the command data starting at the next slot of the command data array.
            int keyDataIndex = 3;
            foreach (byte keyValue in key)
            {
                rpmcCommandWriteKeyData[keyDataIndex++] = keyValue;
            }

            int i;

            // only copy the last 28 bytes of the Signature
            for (i = 4; i < HMAC_Signature_Root_Key.Length; ++i)
            {
                //copy the HMAC Signature into the command data starting at the next slot of the command data array.
                rpmcCommandWriteKeyData[keyDataIndex++] = HMAC_Signature_Root_Key[i];
            }

            return rpmcCommandWriteKeyData;
        }


        /// <summary>
        /// Builds the update HMAC command data from the corresponding Root Key and the new HMAC key data.
        /// </summary>
        /// <param name="rootKey">The corresponding Root Key.</param>
        /// <param name="keyData">Four bytes of new HMAC key data.</param>
        private byte[] updateCommandData(byte opCode, byte cmdType, byte counterAddress, byte reserved, byte[] rootKey, byte[] keyData)
        {
            byte[] rpmcCommandWriteKeyData = new byte[39];

            // Signing takes two steps. First, HMAC-SHA256 of the four key data bytes, keyed with
            // the root key, gives a derived key. That 32-byte result then keys the signature over
            // the 8-byte command message.
            byte[] HMAC_Signature_Root_Key = getHmacSha256(keyData, rootKey);

            //Generate the HMAC Signature of the command with the derived HMAC key
            byte[] hmacMessage = { opCode, cmdType, counterAddress, reserved, keyData[0], keyData[1], keyData[2], keyData[3] };
            byte[] HMAC_Signature = getHmacSha256(hmacMessage, HMAC_Signature_Root_Key);


            //Start to populate rpmcCommand object using the indexSize
            rpmcCommandWriteKeyData[0] = cmdType;
            rpmcCommandWriteKeyData[1] = counterAddress;
            rpmcCommandWriteKeyData[2] = reserved;

            //Copy the Key Data into commandValue
            for (int u = 0; u < keyData.Length; ++u)
            {
                rpmcCommandWriteKeyData[3 + u] = keyData[u];
            }

            //Copy the HMAC Signature into commandValue
            for (int v = 0; v < HMAC_Signature.Length; ++v)
            {
                rpmcCommandWriteKeyData[7 + v] = HMAC_Signature[v];
            }

            return rpmcCommandWriteKeyData;
        }

        /// <summary>
        /// HMACSHA256 accepts a key of any length, and the result is always 32 bytes. Both payload
        /// layouts depend on that size.
        /// </summary>
        private byte[] getHmacSha256(byte[] message, byte[] key)
        {
            using (var hmac = new HMACSHA256(key))
            {
                return hmac.ComputeHash(message);
            }
        }

        /// <summary>
        /// Reads back the response registers to see if the key was written successfully
        /// </summary>
        /// <param name="currentRegister"></param>
        /// <exception cref="ViperException"></exception>
        private void rpmcRootKeyWrittenCorrectly(int currentRegister)
        {
            // Polls the status register until it reads exactly 0x80, a known error pattern
            // appears, or 1000 reads pass. There is no delay between reads, so the limit counts
            // reads, not time.
            SQspiCommandParameters rpmcReadCommands = new SQspiCommandParameters("Read RPMC Status Register", 0x96, 1, 1, 1, 0, 0, 8);

            bool readStatus = true;
            int timeoutLimit = 0;
            int timeoutMax = 1000;

            // readStatus is never cleared, so the loop ends only by break, throw or the read
            // limit.
            while (readStatus && timeoutLimit < timeoutMax)
            {
                spiApiResponse response = _api.ReadDataFifo(rpmcReadCommands, 0, 1, 1, out byte[] readBytes);

                // A value with bit 0 set and bit 7 clear keeps polling without checking the error
                // bits.
                if ((readBytes[0] & 0x81) != 0x01)
                {
                    // Only the exact value 0x80 counts as success. Bit 7 with any other bit set
                    // matches none of the checks below, so polling continues.
                    if (readBytes[0] == 0x80)
                    {
                        break;
                    }

                    // The masks include bit 7, so an error bit is reported only while bit 7 is
                    // clear.
                    if ((readBytes[0] & 0x82) == 0x02)
                    {
                        throw new ViperException(ErrorCodes.I2cReadFailure, $"Error Writing RPMC Root Key Register {currentRegister} - Root Key Register Overwrite - This Root Key Register has already been programmed with a key");
                    }

                    if ((readBytes[0] & 0x84) == 0x04)
                    {
                        throw new ViperException(ErrorCodes.I2cReadFailure, $"Error Writing RPMC Root Key Register {currentRegister} - Signature mismatch / Counter Address out of range / CmdType is out of range / Incorrect payload size is received");
                    }
                }

                ++timeoutLimit;
            }

            // This is reached only when no read within the limit gave 0x80 or an error pattern. A
            // break leaves the count below the maximum.
            if (timeoutLimit >= timeoutMax)
            {
                {
                    throw new ViperException(ErrorCodes.I2cReadFailure, $"Error Writing RPMC Root Key Register {currentRegister} - Write Root Key Register timeout");
                }
            }
        }


        /// <summary>
        /// Reads back the response registers to see if the key was written successfully
        /// </summary>
        /// <param name="currentRegister">Register to check if HMAC key was written to</param>
        /// <exception cref="ViperException"></exception>
        private void rpmcHmacUpdatedCorrectly(int currentRegister)
        {
            // The polling rules are the same as the root key check. Here bits 1 and 2 map to
            // different failures and use InvalidParameterValue instead of I2cReadFailure, so
            // callers can tell an update failure from a write failure by error code.
            SQspiCommandParameters rpmcReadCommands = new SQspiCommandParameters("Read RPMC Status Register", 0x96, 1, 1, 1, 0, 0, 8);

            bool readStatus = true;
            int timeoutLimit = 0;
            int timeoutMax = 1000;

            while (readStatus && timeoutLimit < timeoutMax)
            {
                spiApiResponse response = _api.ReadDataFifo(rpmcReadCommands, 0, 1, 1, out byte[] readBytes);

                if ((readBytes[0] & 0x81) != 0x01)
                {
                    if (readBytes[0] == 0x80)
                    {
                        break;
                    }

                    if ((readBytes[0] & 0x82) == 0x02)
                    {
                        throw new ViperException(ErrorCodes.InvalidParameterValue, $"Error Updating RPMC HMAC Register {currentRegister} - Root Key Register Uninitialized - This Root Key Register has not been programmed with a key");
                    }

                    if ((readBytes[0] & 0x84) == 0x04)
                    {
                        throw new ViperException(ErrorCodes.InvalidParameterValue, $"Error Updating RPMC HMAC Register {currentRegister} - Signature Mismatch - Provided Root Key for Register is not what is stored in device");
                    }
                }

                ++timeoutLimit;
            }

            if (timeoutLimit >= timeoutMax)
            {
                {
                    throw new ViperException(ErrorCodes.InvalidParameterValue, $"Error Updating RPMC HMAC Register {currentRegister} - Update HMAC Register timeout");
                }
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
