/*
 * Runs one configurable step that writes, checks or reads a single status-register byte on the
 * device, chosen by the job operation in the settings. The constructor stores the start value
 * twice: once in StatusReg, which can then be configured, and once as a fixed reference. Validate
 * checks the configured byte against the settings mask and against that reference. In Program, the
 * write is always followed by a read-back check. A Read stores the byte it got into StatusReg, so
 * a later Verify on the same instance compares against that read value.
 */
using System;
using System.Collections.ObjectModel;
using AlgoApi;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

namespace DorvaTix.StdOperations
{
    [Serializable]
    public class StatusRegister : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        /// <summary>
        /// The construction-time value of StatusReg; Validate requires every bit set here to stay
        /// set.
        /// </summary>
        private byte _defaultValue;
        private IAlgoApi _api;
        private StdSpiAlgorithmSettings _parms;

        #region Properties

        public bool Optional => true;

        public string Name => "Device Register Setup";

        public bool ModifiesDevice => true;

        public bool RunSerial => false;
        public bool Enabled { get; set; }


        [Configurable(
        "Status Register (Bit: 7-0)", // Name
        ConfigurationAccess.Execute, // Configuration Access Level
        "See Notes for more info... ", // Comment
        ConfigurationPresentation.Message)] // Presentation Mode)]
        public Byte StatusReg { get; set; }

        #endregion Properties


        public StatusRegister(IAlgoFpgaV04 api, StdSpiAlgorithmSettings parameter, Byte initValue = 0)
        {
            _api = api;
            _parms = parameter;
            Enabled = true;

            // save these to verify that these bits have not been altered (after using this register)
            this.StatusReg = initValue;
            _defaultValue = initValue;
        } // end Constructor



        public void Run()
        {

            // Any JobOperation other than Program, Verify or Read falls through the switch and
            // does nothing.
            switch (_parms.JobOperation)
            {
                case JobOperation.Program:
                    spiApiResponse response;

                    var qspiCmdParams = new SQspiCommandParameters("Write Status Register",
                        /*inst*/           1, /*inst_size*/      1, 1, /*inst_width*/  1,
                        /*addr*/           1, /*addr_size*/      0, 0, /*addr_width*/  5, /*dummy size*/ 6,
                        /*write_clr*/ 0xFFFFFFFEU,/*write_set*/     0,/*burst_read*/ 0xFFFFFFFFU               /* DataReg */);// Addr Reg

                    // StatusReg is written as configured. The bit checks happen in Validate, not
                    // here.
                    response = _api.WriteRegister(qspiCmdParams, StatusReg, 1);

                    // If the write fails, the read-back is skipped and the step stops with a
                    // QspiConfiguration error.
                    if (response.Fail)
                    {
                        throw new ViperException(ErrorCodes.QspiConfiguration, $" Failed to write Status Register - Status:0x{response.ResponseValue:X8} - {response.ResponseString}  ");
                    }

                    // Verify that the Status Register has been written as expected.
                    VerifyStatusRegister();
                    break;

                case JobOperation.Verify:

                    // Verify that the Status Register is set as expected
                    VerifyStatusRegister();

                    break;

                case JobOperation.Read:

                    var apiResponse = _api.ReadSpecialData(5, 1, 10, 0);
                    Logger.Info(_api.CreateStringFromBuffer("Read - Status Register: ", apiResponse.ResponseData));
                    // Only the first byte of the response is kept, which replaces the configured
                    // value.
                    StatusReg = apiResponse.ResponseData[0];

                    break;

            } // end switch
        } // eof Run()

        private void VerifyStatusRegister()
        {
            // Uses the same read call as the Read case, so Verify and Read see the device the same
            // way.
            var response = _api.ReadSpecialData(5, 1, 10, 0);


            // This is an exact match of all eight bits, not a masked compare, so any bit outside
            // the configured value causes a mismatch.
            if (StatusReg != response.ResponseData[0])
            {

                throw new ViperException(ErrorCodes.ConfigurationMisMatch,
                    $"Status Register - Bit:[7-0] - Expected:0x{StatusReg:X} - Actual:0x{response.ResponseData[0]:X} ");
            }

            return;
        } // eof VerifyStatusRegister()



        /// <param name="errors"></param>
        /// <returns></returns>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            bool containsErrors = false;

            // The check fails when StatusReg has a bit outside the mask. Example: mask 0x3C, value
            // 0x41, 0x41|0x3C=0x7D≠0x3C, so an error is added.
            if ((StatusReg | _parms.StatusRegisterMask) != _parms.StatusRegisterMask)
            {
                errors.Add(new DriverValidationError((int)ErrorCodes.StatusRegisterConfigurationError,
                    $"Invalid value in Status Register - Value:0x{StatusReg:X2} - Usable bit Mask:0x{_parms.StatusRegisterMask:X2} "));
                containsErrors = true;
            }

            // The check fails when a bit from the start value is cleared. Example: start 0x40,
            // value 0x3C, 0x3C&0x40=0x00≠0x40, so an error is added.
            if ((StatusReg & _defaultValue) != _defaultValue)
            {
                errors.Add(new DriverValidationError((int)ErrorCodes.StatusRegisterConfigurationError,
                    $"Invalid value in Status Register - Value:0x{StatusReg:X2} - Already programmed bits:0x{_defaultValue:X2} "));
                containsErrors = true;
            }

            // Returns true when at least one error was added. Both checks can add an entry in one
            // call.
            return containsErrors;

        } // eof Validate(Collection<DriverValidationError> errors)

        /// <param name="errors"></param>
        /// <returns></returns>
        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            // Always returns false and adds nothing to errors.
            return false;
        }

        public byte[] GetData(byte[] dat)
        {
            // Returns null whatever input is passed in; the same holds for PutData, Get and Put
            // below.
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



    } // eof public class StatusRegister
} // eof namespace DorvaTix.StdOperations
