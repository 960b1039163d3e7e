/*
 * Describes a driver algorithm for a 16 Mbit, 3.3 V serial NOR flash in an SO8 adapter, and turns
 * a job request into an ordered queue of device operations. Its footnotes list two supported
 * devices. The constructor fills fixed metadata and timing. Init builds the StdParameters object
 * and each operation that receives it: flash region, power up and down, ID check, volatile
 * register setup, status clear, register check and erase. ConstructOperationQueue later picks
 * among those operations by list index and writes the job's JobOperation into StdParameters. Init
 * must run before ConstructOperationQueue or CollectDeviceInfo, since both dereference
 * StdParameters.
 */
using AlgoApi;
using DorvaTix.StdOperations;
using DataIO.Viper.DriverInterface.Driver;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using AlgoFoundation;
using ViperExceptions;

namespace DorvaTix.SuperAlgo.SuperAlgoMCXISSI
{
    public class SuperAlgo33McxIssi : SuperAlgo, IDriverOperationQueue
    {
        /// <summary>
        /// Built in Init and passed to every operation created there; it is null until Init has
        /// run.
        /// </summary>
        private SuperAlgoParameter StdParameters { get; set; }

        /// <summary>
        /// Reports false without touching the device.
        /// </summary>
        public override bool DoContinuityTest()
        {
            return false;
        }

        /// <summary>
        /// Powers the device, reads three bytes with command 0x9F, then powers down. The result is
        /// true when the read status is not Success, when the reply is not exactly three bytes, or
        /// when all three bytes are 0xFF. It is false only for a successful three-byte reply other
        /// than FF FF FF; for example, C2 23 15 gives false.
        /// </summary>
        public override bool DoEmptySocketTest()
        {
            bool retValue = false;

            PowerUp.Run();

            byte[] emptyBuffer = { 0xFF, 0xFF, 0xFF };

            apiResponseDetails response = FpgaApi.ReadSpecialData(0x9F, 3, 10, 0);

            if (response.Status != spiApiResponseStatus.Success)
                retValue = true;

            if (response.ResponseData.Length != 3)
                retValue = true;

            if (response.ResponseData.SequenceEqual(emptyBuffer))
                retValue = true;

            PowerDown.Run();

            return retValue;
        }

        /// <summary>
        /// DriverId is derived from DeviceId, Version, AlgoTypeVersion and AlgoFlavor, so it must
        /// stay after those assignments or it would be computed from unset values.
        /// </summary>
        public SuperAlgo33McxIssi()
        {
            Name = "Super Algo Mcx Issi";
            DriverFeature = "Multi Chip Algo - Flash and Status Register, Read Unique ID";

            AlgoTypeVersion = 1;
            Version = 1;
            AlgoFlavor = 0;
            IoVoltage = VoltageLevel.Volts_33;
            Manufacturer = ManufacturerList.Custom;
            Keywords = "Serial NOR Flash";
            //Placeholder device Id - Requires unique code to setup Label/Test for AlgoType and Version.
            DeviceId = 0xA626;

            MemorySize = "16MBit";

            PartNamesString = "SPI_16MBIT_33V_130102";
            DeviceMenuName = "SPI_16MBIT_33V_130102";
            DevicePackage = "SO8";
            AdapterListString = "130102";

            // This page count goes both to StdParameters and to the flash region built in Init.
            NumUserPages = 8192;

            ClockSpeed = ClockFrequency.Mhz12;

            // Define the device manufacture ID/Device ID/JEDEC, used to verify device 
            ChipId = new byte[] { 0xC2, 0x23, 0x15, 0x9D, 0x60, 0x15 };

            // FootNotes is built by concatenation; the += lines further down append the status
            // register table after this device list.
            FootNotes = "Supported Devices:\r\nMacronix - MX25V1635FM1\r\nISSI  - IS25LP016D\r\n";

            DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);

            // Startup delay from 0v to valid configuration registers
            //tDVCCR - Data Stable Before CCR Rising Edge 2X Manufacture datasheet.
            InitTimeoutMs = 3000; 

            // Programming Typical - 70us, StatusRegister Bit1:BusyProgram(WIP), need to wait until clear
            BusyTimeoutMs = 500;
            

            // FootNotes - Algo Info for User - StatusRegister
            FootNotes += "\r\nStatus Register:\r\n  Bit        Name                            Settings";
            FootNotes += "\r\n   7         Status Register Write Protect   0: Protection Disabled(Default), 1: Protection Enabled" +
                "\r\n   6         Quad Enable                     0: Disabled, 1: Enabled" +
                "\r\n  5-2        BP[3:0]                         See Protected Area table";

            PinResourceFilter = new[] { "EX1", "EX9", "EX10", "EX11", "EX12", "EX18" };

            AlgoVersioning = new AlgoVersioning("spi_V04");
        }

        /// <summary>
        /// The `as` cast leaves FpgaApiV04 null when FpgaApi is not an AlgoFpgaApiv04, and every
        /// operation created below receives that value. The adapter and part name lists are rebuilt
        /// from the strings set in the constructor.
        /// </summary>
        public override void Init()
        {
            AdapterIds = this.CreateAdapterListFromAdapterString(this.AdapterListString);
            PartNames = this.CreatePartNamesListFromPartNamesString(this.PartNamesString);

            FpgaApiV04 = FpgaApi as AlgoFpgaApiv04;
            //For Dual Read :  CMD = 3B BYTES = 3( 1 Byte for command,2 Byte for Address) rw = 1( Data Output)
            SQspiCommandParameters readCmdDual = new SQspiCommandParameters("Fast Read Dual", 0x3B, 1, 1, 2, 3, 0, 8);

            //For Quad Read :  CMD = 6B BYTES = 3( 1 Byte for command,2 Byte for Address) rw = 1( Data Output)
            SQspiCommandParameters readCmdQuad = new SQspiCommandParameters("Fast Read Quad", 0x6B, 1, 1, 4, 3, 0, 8);
            // The dual read, quad read and page program descriptors are used only by the flash
            // region created below.
            SQspiCommandParameters fastProg = new SQspiCommandParameters("Page Programming", 0x02, 1, 1, 1, 3, 0, 0, 5, 6, 0xFC, 0, 0xFF); //Program Page = 256 bytes
            Dictionary<string, string> parameters;

            // Register defaults and masks come in two sets: three bytes for the Mcx registers and
            // five for the Issi registers. The register operations created below receive them
            // through this object.
            StdParameters = new SuperAlgoParameter(this)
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
                
                Mcx25RegisterDefault = new byte[3],
                Mcx25RegisterMask = new byte[] { 0xFC, 0x08, 0x02 },
                
                Issi25RegisterDefault = new byte[] { 0x00, 0x01, 0x00, 0xE0, 0x00 },
                Issi25RegisterMask = new byte[] { 0xFC, 0xF1, 0xFF, 0xE0, 0xFF }
            };

            //4194304 = 4 MBytes
            parameters = new Dictionary<string, string>
            {
                { "MaxSubRangeSize", "4194304" }
            };

            // ConstructOperationQueue programs and verifies only region 0, and only when
            // enabledRegions contains 0.
            FlashCrc32 = new FlashOperationCrc32("Flash", NumUserPages, parameters, FpgaApiV04, StdParameters, readCmdDual, readCmdQuad, fastProg);
            MemoryRegions.Add(FlashCrc32);
            
            PowerUp = new PowerUpOperation(FpgaApiV04, StdParameters);

            // Power down Driver operation
            PowerDown = new PowerDownOperation(FpgaApiV04, StdParameters);

            // The order of these Add calls matters. ConstructOperationQueue runs
            // PreRegionOperations[0] (ID check) and [1] (volatile read registers) in every program
            // and read job, and [2] (status clear) only when programming. Inserting an operation
            // earlier would shift those indices.
            PreRegionOperations.Add(new SuperAlgoIdCheck(FpgaApiV04, StdParameters));
            // Set Volatile Read Register - read-only operations define parameters in the constructor
            // - Issi: Read Registers(0x3D): First command byte Bit Data(Write 0x00)
            // - Macronix: Select Command Register(0x4B)
            PreRegionOperations.Add(new SuperAlgoIssiSetVolatileReadRegisters(FpgaApiV04, StdParameters, 0x00, 0xF0));
            
            // - Clear Flag Status Register(0x50) (not supported by Macronix)
            PreRegionOperations.Add(new ClearStatusRegister(FpgaApiV04, StdParameters, 0x40));

            // - Read Status Register and verify Mask settings
            PostRegionOperations.Add(new SuperAlgoStatusRegisterMcxIssi(FpgaApiV04, StdParameters, 0));
            
            EraseOperation = new SuperAlgoErase(FpgaApiV04, StdParameters);
        }

        /// <summary>
        /// Serializes one sub-device with id 1 and a new AlgoInfo. Its status text is the unique ID
        /// rendered by CreateStringFromBuffer, or an empty string when UniqueId is null or empty.
        /// </summary>
        public override string CollectDeviceInfo()
        {
            var unique = "";

            if (StdParameters.UniqueId != null && StdParameters.UniqueId.Length > 0)
                unique = FpgaApi.CreateStringFromBuffer("", StdParameters.UniqueId);
          
            var deviceInfo = new Status<string>(unique);
            var algoInfo = new AlgoInfo();
            var payload = new DriverSubDevice<int, Status<string>, AlgoInfo>(1, deviceInfo, algoInfo);
            return JsonConvert.SerializeObject(payload);
        }

        /// <summary>
        /// Builds the job's operations in run order. A program job sets JobOperation to Program for
        /// ProgrammingVerify and to Verify otherwise; a read job sets it to Read. Any other flow
        /// type queues at most the register check and leaves JobOperation unchanged.
        /// </summary>
        public virtual Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions)
        {
            Queue<DriverOperation> queue = new Queue<DriverOperation>();

            int jobOperation = Convert.ToInt32(JobProcessEnum);
            if (type == ExecutionFlowType.Program)
            {
                StdParameters.JobOperation = (jobOperation == (int)JobProgVerifyProcess.ProgrammingVerify) ? JobOperation.Program : JobOperation.Verify;

                queue.Enqueue(new DriverOperation(DriverOperationType.RunOperation, PreRegionOperations[0], null));
                queue.Enqueue(new DriverOperation(DriverOperationType.RunOperation, PreRegionOperations[1], null));

                // Only a programming job clears the status register; a verify-only job skips it.
                if (jobOperation == (int)JobProgVerifyProcess.ProgrammingVerify)
                    queue.Enqueue(new DriverOperation(DriverOperationType.RunOperation, PreRegionOperations[2], null));

                // Erase steps by JobBceProcess: SmartErase queues blank check, erase and blank
                // check. BlankCheckErase queues erase then blank check, Erase queues only the
                // erase, and BlankCheck queues only the after-check. Any other value queues none.
                int jobBce = Convert.ToInt32(JobBceProcessEnum);
                if (jobBce == (int)JobBceProcess.SmartErase)
                    queue.Enqueue(new DriverOperation(DriverOperationType.BeforeCheckErase, null, new int[1]));

                if (jobBce == (int)JobBceProcess.SmartErase || jobBce == (int)JobBceProcess.BlankCheckErase || jobBce == (int)JobBceProcess.Erase)
                    queue.Enqueue(new DriverOperation(DriverOperationType.Erase, EraseOperation, null));

                if (jobBce == (int)JobBceProcess.SmartErase || jobBce == (int)JobBceProcess.BlankCheckErase || jobBce == (int)JobBceProcess.BlankCheck)
                    queue.Enqueue(new DriverOperation(DriverOperationType.AfterCheckErase, null, new int[1]));

                // new int[1] is the region list {0}. A verify-only job queues only Verify, and any
                // other process value queues neither program nor verify.
                if ((enabledRegions != null) && (enabledRegions.Contains(0)))
                {
                    switch (jobOperation)
                    {
                        // ProgramRead
                        case (int)JobProgVerifyProcess.ProgrammingVerify:
                            queue.Enqueue(new DriverOperation(DriverOperationType.Program, null, new int[1]));
                            queue.Enqueue(new DriverOperation(DriverOperationType.Verify, null, new int[1]));
                            break;

                        // VerifyRead
                        case (int)JobProgVerifyProcess.VerifyOnly:
                            queue.Enqueue(new DriverOperation(DriverOperationType.Verify, null, new int[1]));
                            break;
                    }
                }
            }
            else if (type == ExecutionFlowType.Read)
            {
                StdParameters.JobOperation = JobOperation.Read;

                queue.Enqueue(new DriverOperation(DriverOperationType.RunOperation, PreRegionOperations[0], null));
                queue.Enqueue(new DriverOperation(DriverOperationType.RunOperation, PreRegionOperations[1], null));

                // All requested regions go into one read operation; a null or empty list throws
                // instead of returning a queue.
                if ((enabledRegions != null) && (enabledRegions.Length > 0))
                    queue.Enqueue(new DriverOperation(DriverOperationType.Read, null, enabledRegions));

                else
                    throw new ViperException(ErrorCodes.DriverOperationError, "ConstructOperationQueue has been called without a region enabled.");
            }

            // When enabled, the register check is appended last in both the program and the read
            // flow.
            if (PostRegionOperations[0].Enabled)
                queue.Enqueue(new DriverOperation(DriverOperationType.RunOperation, PostRegionOperations[0], null));

            return queue;
        }

        /// <summary>
        /// Delegates to the shared check over both sets of pre-region and post-region operations.
        /// </summary>
        public override bool Validate(ref System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            return ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2);
        }
    }
}
