/*
 * Describes a 16-Mbit Altera EPCS serial flash driver and builds the ordered list of operations
 * that a programming or read job runs. The constructor fills in fixed device data. Init turns that
 * data into one shared settings object and hands it to every operation it creates.
 * ConstructOperationQueue then picks from those operations by job type and erase mode. Init must
 * run before the queue is built or device info is collected, because both read the settings object
 * and the pre-region list by index. CollectDeviceInfo reports counters kept in the shared settings
 * and clears them afterwards.
 */
using System;
using System.Collections.Generic;
using AlgoApi;
using DorvaTix;
using DorvaTix.StdOperations;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using Newtonsoft.Json;
using ViperExceptions;
using Enum = System.Enum;

// ReSharper disable once CheckNamespace
namespace AlgoAltEpcs
{
    public class AlgoEpcs : BaseAlgo, IDriverOperationQueue
    {
        /// <summary>
        /// Value given to the post-region status register operation in Init; the constructor sets
        /// it to 0x00.
        /// </summary>
        protected byte EpcsStatusRegisterDefault;
        /// <summary>
        /// Copied into the shared settings as StatusRegisterMask, and also selects the block
        /// protection footnote text below.
        /// </summary>
        protected byte EpcsStatusRegisterMask;

        public AlgoEpcs()
            : base()
        {
            Name = "Altera EPCS support";
            DriverFeature = "Standard Support";
            Keywords = "Serial Flash Memory";
            ReleaseStatus = DriverReleaseStatus.FlightApplicationTested;

            AlgoTypeVersion = 1;
            Version = 0;
            AlgoFlavor = 0;
            DeviceId = 0xFEE7;
            MemorySize = "16-Mbit";
            Manufacturer = ManufacturerList.Altera;
            DeviceMenuName = "EPCS16";
            PartNamesString = "EPCS16";
            DevicePackage = "SO8";
            AdapterListString = "130102,330102";
            ChipId = new byte[] { 0x14 };

            // 8192 pages of 256 bytes give 2,097,152 bytes, which matches the 16-Mbit size above;
            // the erase and ID-check operations branch on this count.
            NumUserPages = 8192;  // 8192 x 256
            EpcsStatusRegisterDefault = 0x00;

            EpcsStatusRegisterMask = 0x1C;

            // Must come after DeviceId, Version, AlgoTypeVersion and AlgoFlavor are assigned,
            // since the identifier is computed from their current values.
            DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);
            ClockSpeed = ClockFrequency.Mhz8;
            IoVoltage = VoltageLevel.Volts_33;
            InitTimeoutMs = 3000;
            BusyTimeoutMs = 500;

            PageSize = 256;


            FootNotes =  "Register definition: ";
            // Only a mask of 0x0C gives the two-bit text; any other mask, including the 0x1C set
            // above, gives the three-bit text for bits 4-2.
            if(EpcsStatusRegisterMask == 0x0C)
            {
                FootNotes += "\r\n" +
                    "Status Register 1: S7 - S0\r\n" +
                    "  Bit        Name                               Settings:    \r\n" +
                    "  3-2        Block Protection Bits[1:0]         See Protected Area table";
            }
            else
            {
                FootNotes += "\r\n" +
                    "Status Register 1: S7 - S0\r\n" +
                    "  Bit        Name                               Settings:    \r\n" +
                    "  4-2        Block Protection Bits[2:0]         See Protected Area table";
            }
            PinResourceFilter = new[] { "EX1&SKIP", "EX9", "EX10", "EX11&SKIP", "EX12&SKIP", "EX18&SKIP" };
            AlgoVersioning = new AlgoVersioning("spi_V04"); // to comply with firmware version comparison
        }

        public AlgoEpcsAlgorithmSettings Parameters { get; set; }

        /// <summary>
        /// Builds the adapter and part lists from the strings set in the constructor, then creates
        /// the shared settings and every operation from them. The order of PreRegionOperations
        /// matters: ConstructOperationQueue takes index 0 as the ID check and index 1 as the status
        /// register clear.
        /// </summary>
        public override void Init()
        {
            AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
            PartNames = CreatePartNamesListFromPartNamesString( PartNamesString);

            FpgaApiV04 = FpgaApi as AlgoFpgaApiv04;


            // Read command settings handed to the flash region together with the page program
            // settings below.
            SQspiCommandParameters fastReadParameters = new SQspiCommandParameters("Fast Read",
                0x0B,       //Fast Read command
                1,          //cmdWidth
                1,          //dataWidth
                1,          //cmdDataMode
                3,          //address mode 3-byte
                0,          //addressWidth
                8           // default dummy cycles for Fast Read is 8
                );

            SQspiCommandParameters writePage = new SQspiCommandParameters("Page Programming",
                0x02,       //cmd, page program
                1,          //cmdWidth
                1,          //dataWidth
                1,          //cmdDataMode
                3,          //address mode 3-byte
                0,          //AddressWidth
                0,          //Dummy cycles
                0x05,       // statusAutoCheck
                0x06,       //AutoWriteEnable
                0xfc,       //AutoCheckMask
                0,          // Retry delay value
                0xFF        // Default value for read
            );
            
            // Copies the current driver values into one settings object; every operation created
            // below is given this same object.
            Parameters = new AlgoEpcsAlgorithmSettings(this)
            {
                DutId = DutId,
                PageSize = PageSize,
                NumUserPages = NumUserPages,
                ClockSpeed = ClockSpeed,
                DataWidth = DataWidth,
                DataMode = DataMode,
                IoVoltage = IoVoltage,
                InitTimeoutMs = InitTimeoutMs,
                BusyTimeoutMs = BusyTimeoutMs,
                EraseTimeoutMs = EraseTimeoutMs,
                ChipId = ChipId,
                BlankState = BlankState,
                StatusRegisterMask = EpcsStatusRegisterMask
            };

            IDictionary<string, string> options = new Dictionary<string, string>();
            // 4194304 bytes is 4 MiB, twice the 2 MiB flash.
            options.Add("MaxSubRangeSize", "4194304");

            FlashCrc32 = new FlashOperationCrc32("Flash", NumUserPages, options, FpgaApiV04, Parameters, fastReadParameters, writePage);
            MemoryRegions.Add(FlashCrc32);

            // Other methods within this driver use this details
            PowerUp = new PowerUpOperation(FpgaApiV04, Parameters);
            PowerDown = new PowerDownOperation(FpgaApiV04, Parameters);
            PreRegionOperations.Add(new AlgoEpcsIdCheck(FpgaApiV04, Parameters));
            PreRegionOperations.Add(new ClearStatusRegister(FpgaApiV04, Parameters, 0x00));
            // Runs after the regions, with EpcsStatusRegisterDefault (0x00) as its value.
            PostRegionOperations.Add(new StatusRegister(FpgaApiV04, Parameters, EpcsStatusRegisterDefault));
            EraseOperation = new AlgoEpcsErase(FpgaApiV04, Parameters);
        }

        /// <summary>
        /// Formats the DUT id, the first chip id byte and the programmed byte count as hex, logs
        /// the JSON and returns it. ProgrammedBytes and Failures are reset afterwards, so each call
        /// reports only what happened since the previous call.
        /// </summary>
        public override string CollectDeviceInfo()
        {
            var dutId = $"{DutId:X2}";
            var chipId = $"{Parameters.ChipId[0]:X2}";
            var progBytes = $"{Parameters.ProgrammedBytes:X8}";

            var info = new
            {
                DutId = dutId.TrimEnd(' '),
                ChipId = chipId.TrimEnd(' '),
                ProgComplete = progBytes.TrimEnd(' '),
                DetectedFailures = Parameters.Failures.TrimEnd(' ')
            };
            var extra = new { };

            var json = JsonConvert.SerializeObject(new { Version = 1, DeviceInfo = info, Extra = extra });
            Logger.Info(json??"");

            Parameters.ProgrammedBytes = 0;
            Parameters.Failures = "None";
            return json;
        }

        /// <summary>
        /// Builds the steps for one job. For example, a Program flow with ProgrammingVerify and
        /// SmartErase and enabled regions queues ID check, status clear, BeforeCheckErase, Erase,
        /// Program, Digest, Verify, then the post-region operations. A flow type other than Program
        /// or Read gets only post-region operations.
        /// </summary>
        public virtual Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions)
        {
            Queue<DriverOperation> operations = new Queue<DriverOperation>();
            int job = Convert.ToInt32(JobProcessEnum);


            if (type == ExecutionFlowType.Program)
            {
                // Any job value other than ProgrammingVerify is treated as verify-only, which also
                // skips the status register clear below.
                Parameters.JobOperation = job == (int)JobProgVerifyProcess.ProgrammingVerify ? JobOperation.Program : JobOperation.Verify;
                operations.Enqueue(new DriverOperation(DriverOperationType.RunOperation, PreRegionOperations[0], null));
                if (Parameters.JobOperation == JobOperation.Program)
                {
                    operations.Enqueue(new DriverOperation(DriverOperationType.RunOperation, PreRegionOperations[1], null));
                }

                int bceProcess = Convert.ToInt32(JobBceProcessEnum);

                if (bceProcess == (int)JobBceProcess.SmartErase)
                { // BCE pre regional operations
                    operations.Enqueue(new DriverOperation(DriverOperationType.BeforeCheckErase, null, enabledRegions));
                }

                // Erase mode alone erases without programming, None programs without erasing, and
                // SmartErase and BlankCheckErase do both.
                if ((bceProcess == (int)JobBceProcess.SmartErase) ||
                    (bceProcess == (int)JobBceProcess.BlankCheckErase) ||
                    (bceProcess ==(int)JobBceProcess.Erase))
                { // Erase operation
                    operations.Enqueue(new DriverOperation(DriverOperationType.Erase, EraseOperation, null));
                }

                if ((bceProcess == (int)JobBceProcess.SmartErase) ||
                        (bceProcess == (int)JobBceProcess.BlankCheckErase) ||
                        (bceProcess == (int)JobBceProcess.None))
                { // Program operation
                    operations.Enqueue(new DriverOperation(DriverOperationType.Program, null, enabledRegions));
                }

                // Digest and Verify are queued only when at least one region is enabled; the
                // program step above is queued even when regions are null.
                if ((enabledRegions != null) && (enabledRegions.Length > 0))
                {
                    if (job == (int) JobProgVerifyProcess.ProgrammingVerify)
                    {
                        operations.Enqueue(new DriverOperation(DriverOperationType.Digest, null, enabledRegions));
                        operations.Enqueue(new DriverOperation(DriverOperationType.Verify, null, enabledRegions));
                    }
                    else if (job == (int)JobProgVerifyProcess.VerifyOnly)
                    {
                        operations.Enqueue(new DriverOperation(DriverOperationType.Verify, null, enabledRegions));
                    }


                }


            }
            else if (type == ExecutionFlowType.Read)
            {
                Parameters.JobOperation = JobOperation.None;
                operations.Enqueue(new DriverOperation(DriverOperationType.RunOperation, PreRegionOperations[0], null));
                //Read Test 
                if (enabledRegions != null && enabledRegions.Length > 0)
                {
                    operations.Enqueue(new DriverOperation(DriverOperationType.Read, null, enabledRegions));
                }
                else
                {
                    // A read with no regions throws after the ID check was already queued, so the
                    // partly built queue is never returned.
                    throw new ViperException(ErrorCodes.NullUnexpectedParm, "ConstructOperationQueue has been called without a region enabled.");
                }

            }


  
            foreach (var op in PostRegionOperations)
            {
                // In a read flow every post-region operation is queued, whether it is enabled or
                // not.
                if (op.Enabled || type == ExecutionFlowType.Read)
                    operations.Enqueue(new DriverOperation(DriverOperationType.RunOperation, op, null));
            }

            return operations;
        }

        /// <summary>
        /// Delegates to the base check over both pre-region and both post-region operation sets.
        /// </summary>
        public override bool Validate(ref System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            return ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2);
        }
    }
}
