using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using System;
using System.Threading;
using AlgoApi;
using System.Collections.ObjectModel;

namespace DorvaTix.StdOperations
{
    /// <summary>
    /// Sets the supply voltages to the high verify level for chip VCC and VIO
    /// </summary>
    [Serializable]
    public class SetSupplyHigh : IRun, IOperation
    {
        /// <summary>
        /// Applies the high verify supply level. It is 0.1 V to 0.3 V above the SetSupplyNominal
        /// level for the same IoVoltage. RunSerial is true and ModifiesDevice is false.
        /// </summary>
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        IAlgoApi _api;
        StdSpiAlgorithmSettings _parms;
        bool _enabled = true;

        /// <summary>
        /// Gets or sets the VccVoltage
        /// </summary>
        public float VccVoltage
        {
            get;
            set;
        }

        public float VioVoltage
        {
            get;
            set;
        }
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
        public string Name { get { return "Power Up - High Verify"; } }

        /// <summary>
        /// Gets a value indicating whether ModifiesDevice
        /// </summary>
        public bool ModifiesDevice { get { return false; } }

        /// <summary>
        /// Gets a value indicating whether RunSerial
        /// </summary>
        public bool RunSerial { get { return true; } }

        #endregion

        #region \---- Constructors: ----\

        public SetSupplyHigh(IAlgoApi api, StdSpiAlgorithmSettings parameters)
        {
            _api = api;
            _parms = parameters;
            // IoVoltage values without a case here, such as Volts_12, leave both voltages at 0F,
            // and Run then passes 0 to both power-up calls.
            switch (_parms.IoVoltage)
            {
                case VoltageLevel.Volts_18:
                    {
                        // VCC and VIO always get the same value. For example, Volts_18 has a
                        // nominal level of 1.8 V, so high verify is 1.8 + 0.1 = 1.9 V.
                        VccVoltage = 1.9F;
                        VioVoltage = 1.9F;
                        break;
                    }
                case VoltageLevel.Volts_25:
                    {
                        VccVoltage = 2.7F;
                        VioVoltage = 2.7F;
                        break;
                    }
                case VoltageLevel.Volts_33:
                    {
                        VccVoltage = 3.6F;
                        VioVoltage = 3.6F;
                        break;
                    }
            }
        }

        #endregion
        /// <summary>
        /// Called by the manager in the operation list.  If serial refers to pins and can
        /// cal anytime during the list operation.  If parallel, 
        /// refers to a completely dependent device and therefore
        /// can run in its own thread. Use only for own device 
        /// setup purposes.  Set the pins object in BaseAlgo object before 
        /// calls to any pin control function e.g. if in SetPinsHigh, then
        /// Pins.EnDebugger = 1; before calling SetPins(Pins) 
        /// </summary>
        public void Run()
        {
            // VCC is raised before VIO, the same order PowerUpOperation uses.
            _api.VccPowerUp(VccVoltage);
            _api.VioPowerUp(VioVoltage);

            // Only VCC is logged because VIO always holds the same value. The "F" format uses the
            // culture's default number of decimals, so 1.9F usually logs as "1.90".
            Logger.Info(" ---> Set High VCC = {0}V <--- ", VccVoltage.ToString("F"));

            // A fixed 5 ms pause after both supplies change, matching PowerUpOperation, before the
            // next operation in the list runs.
            Thread.Sleep(5);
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

        /// <summary>
        /// GetData, PutData, Get and Put carry no data for this operation and always return null.
        /// </summary>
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
