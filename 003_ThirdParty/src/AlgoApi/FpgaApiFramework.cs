/*
 * Gives an algorithm per-DUT access to the FPGA command API, socket control and continuity checks.
 * InitDut must run first: it creates an AlgoFpgaApi unless FpgaApi is already set, and stores the
 * control and DUT that the socket tests use. DoContinuityTest builds the pin list, optionally
 * narrowed by PinResourceFilter, runs the continuity check and prints failing pins with labels
 * from GetRealPinName. FpgaBitStream supplies the FPGA bit file from an embedded resource.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;
using System.Text;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Viper.DriverInterface;
using DataIO.LumenX.Utilities;
using AlgoFoundation;
using ViperExceptions;


namespace AlgoApi
{
    //This class provides DutData and DutHardware to desinated algorithm(s) 
    //for device specfic Socket, Pin and FPGA Support
    [LxSerializable]
    [Serializable()]
    public class FpgaApiFramework : MarshalByRefObject, IDutFpga, IDutDeviceInSocketTests
    {
        //These are for test implementation...
        protected IHardwareControl Control;
        protected IDut Dut;
        public int DutId { get; set; }
        /// <summary>
        /// Each get opens a new stream on the embedded resource, which the caller must dispose;
        /// GetManifestResourceStream returns null when the assembly has no resource of that name.
        /// </summary>
        public Stream FpgaBitStream
        {
            get
            {
                return Assembly.GetExecutingAssembly().GetManifestResourceStream("qSpiApi.system.bit");
            }
        }
        public string[] PinResourceFilter
        {
            get;
            protected set;
        }

        public IAlgoApi FpgaApi { get; set; }

        public IHardwareControl ConstructHardwareControl(IHardware controlHardware)
        {
            return null;
        }

        public virtual void InitDut(
           IHardware dutHardware,
           IHardwareControl control,
           IDut dut, IDutData dutData
           )
        {
            Console.WriteLine(" Setting up DUT registers for DUT# {0} ", dut.Id);

            // Assigned only when null, so an IAlgoApi set beforehand, such as an AlgoFpgaApiv04,
            // is kept.
            if (FpgaApi == null) { FpgaApi = new AlgoFpgaApi(dutHardware, control, dut, dutData); }

            DutId = dut.Id;
            Control = control;
            Dut = dut;
        }

        /// <summary>
        /// Returns true when continuity fails and false when every checked pin passes, and throws
        /// ViperException for a filter entry that names no pin. Control and Dut come from InitDut,
        /// so it must be called first.
        /// </summary>
        public virtual bool DoContinuityTest()
        {
            List<IPinResource> resource;
            List<IPinResource> failList;

            // A null or empty filter checks every pin resource.
            if (PinResourceFilter == null || PinResourceFilter.Length == 0)
            {
                resource = Control.PinResources;
            }
            else
            {
                resource = new List<IPinResource>();

                foreach (string pinName in PinResourceFilter)
                {
                    // An entry such as "EX3&SKIP" is skipped with a message; any second part
                    // containing SKIP counts, and any other second part throws. An entry without
                    // '&' must match a pin name exactly, and listing it twice adds it twice.
                    string[] splitStr = pinName.Split(new char[] { '&' });

                    if (splitStr.Length > 1)
                    {
                        if (splitStr[1].Contains("SKIP"))
                        {
                            Console.WriteLine("   Skip pin: '{0}' for continuity test ", splitStr[0]);
                        }
                        else
                        {
                            throw new ViperException(ErrorCodes.ERROR_OUT_OF_BOUNDS, String.Format("Pin '{0}' not found", pinName));
                        }
                    }
                    else if (Control.PinResources.Any(x => x.PinName == splitStr[0]))
                    {
                        resource.Add(Control.PinResources.Find(x => x.PinName == splitStr[0])); 
                    }
                    else
                    {
                        throw new ViperException(ErrorCodes.ERROR_OUT_OF_BOUNDS, String.Format("Pin '{0}' not found", pinName));
                    }
                } 
            }

            failList = Control.DutContinuityCheck(Dut, resource);

            // On failure the DUT display is set to Fail and one line per failing pin is printed,
            // e.g. "DUT 2:EX9 - D0".
            if (failList.Count != 0)
            {
                StringBuilder stringBuilderConti = new StringBuilder();

                Control.SetDutDisplay(Dut, DutState.Fail);
                stringBuilderConti.AppendLine(String.Format("DUT {0} Continuity FAIL, on following pins:", Dut.Id));
                foreach (IPinResource pin in failList)
                {
                    stringBuilderConti.AppendLine(String.Format("    DUT {0}:{1}", Dut.Id, GetRealPinName(pin.PinName)));
                }
                Console.Write(stringBuilderConti.ToString());
                return true;
            }
            return false;
        }

        /// <summary>
        /// Reports whether the socket is empty, as decided by the Control set in InitDut.
        /// </summary>
        public virtual bool DoEmptySocketTest()
        {
            return Control.IsDutEmpty(Dut);
        }


        /// <summary>
        /// Adds a signal label to known EX pin names, e.g. EX18 becomes "EX18 - CLK"; any other
        /// name is returned unchanged.
        /// </summary>
        private string GetRealPinName(string inPin)
        {
            string outPin = inPin;

            switch (inPin)
            {
                case "EX1":
                    outPin = "EX1 - CS1";
                    break;

                case "EX2":
                    outPin = "EX2 - CS2";
                    break;

                case "EX9":
                    outPin = "EX9 - D0";
                    break;

                case "EX10":
                    outPin = "EX10 - D1";
                    break;

                case "EX11":
                    outPin = "EX11 - D2";
                    break;

                case "EX12":
                    outPin = "EX12 - D3";
                    break;

                case "EX13":
                    outPin = "EX13 - D4";
                    break;

                case "EX14":
                    outPin = "EX14 - D5";
                    break;

                case "EX15":
                    outPin = "EX15 - D6";
                    break;

                case "EX16":
                    outPin = "EX16 - D7";
                    break;

                case "EX17":
                    outPin = "EX17 - RST";
                    break;

                case "EX18":
                    outPin = "EX18 - CLK";
                    break;
            }
            return outPin;
        }
    }
}
