/*
 * Defines the driver for a 16 Mbit, 1.8 V serial NOR part that lists a Macronix and an ISSI
 * device. The constructor sets fixed identity, timing and pin values and derives DriverId from
 * them. Init must run before ConstructOperationQueue because it builds the shared StdParameters,
 * the CRC32 flash region, the indexed pre- and post-region operations and the erase step.
 * ConstructOperationQueue turns the flow type, the job enums and the enabled regions into an
 * ordered queue of DriverOperation items. Validate hands all operation sets to ValidateOperations.
 */
using System;
using AlgoApi;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.LumenX.Utilities;
using System.Xml.Serialization;
using ViperExceptions;
using DataIO.Logger;
using Newtonsoft.Json;

namespace DorvaTix.SuperAlgo
{
    /// <summary>
    /// A highly parameterized driver that supports standard overlapping
    /// features in SPI-NOR devices.
    /// V4
    /// </summary>
    public class SuperAlgoMcxIssi : SuperAlgo, IDriverOperationQueue
    {
        public SuperAlgoMcxIssi()
        {
            Name = "Super Algo Mcx Issi";
            DriverFeature = "Multi Chip Algo - Flash and Status Register";
            AlgoTypeVersion = 0x01;
            Version = 0x00;
            AlgoFlavor = 0x00;
            IoVoltage = VoltageLevel.Volts_18;
            Manufacturer = AlgoFoundation.ManufacturerList.Custom;
            Keywords = "Serial NOR Flash";
            DeviceId = 0x8D18;
            MemorySize = "16MBit";
            PartNamesString = "SPI_16MBit_18V_130102";
            DeviceMenuName = "SPI_16MBit_18V_130102";
            DevicePackage = "SO8";
            AdapterListString = "130102";
            NumUserPages = 0x2000;
            ClockSpeed = ClockFrequency.Mhz8;
            ChipId = new byte[] {0xC2, 0x25, 0x35, 0x9D, 0x70, 0x15};
            FootNotes = "Supported Devices:\r\nMacronix - MX25U1635FM1\r\nISSI  - IS25WP016D\r\n";

            // DriverId uses only DeviceId, Version, AlgoTypeVersion and AlgoFlavor as set above,
            // so changing any of those changes the id, while the other fields do not affect it.
            DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);

            InitTimeoutMs = 3000;
            BusyTimeoutMs = 500;


            // The status-register table is appended after the supported-device list that was
            // assigned earlier.
            FootNotes += "\r\nStatus Register:\r\n  Bit        Name                            Settings";
            FootNotes += "\r\n   7         Status Register Write Protect   0: Protection Disabled(Default), 1: Protection Enabled\r\n   6         Quad Enable                     0: Disabled, 1: Enabled\r\n  5-2        BP[3:0]                         See Protected Area table";


            PinResourceFilter = new[] { "EX1", "EX9", "EX10", "EX11", "EX12", "EX18" };

            AlgoVersioning = new AlgoFoundation.AlgoVersioning("spi_V04");
        }

        /// <summary>
        /// Stays null until Init runs, and then one instance is passed to every operation built
        /// there, so the JobOperation value that ConstructOperationQueue sets reaches all of them.
        /// </summary>
        private SuperAlgoParameter StdParameters
        {
            get;
            set;
        }

        public override void Init()
        {
            AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
            PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);
            // A cast with as gives null when FpgaApi is not an AlgoFpgaApiv04, and that null would
            // then be handed to every operation below.
            FpgaApiV04 = FpgaApi as AlgoFpgaApiv04;

            SQspiCommandParameters readCommand = new SQspiCommandParameters("Read", 0x03, 1, 1, 1, 3, 0, 0);
            SQspiCommandParameters programCommand = new SQspiCommandParameters("Page Programming", 0x02, 1, 1, 1, 3, 0, 0x00, 0x05, 0x06, 0xFC, 0x000, 0x00FF);
         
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
                StatusRegisterMask = 0xFC
            };

            var stdparamsDictionary = new Dictionary<string, string>();
            stdparamsDictionary.Add("MaxSubRangeSize", "4194304");
            // The sub-range limit is passed as a string entry in a dictionary, not as a number.
            FlashCrc32 = new StdOperations.FlashOperationCrc32("Flash", NumUserPages, stdparamsDictionary, FpgaApiV04, StdParameters, readCommand, programCommand);

            // The queue built later addresses this flash region as index 0 for blank checks,
            // program and verify.
            MemoryRegions.Add(FlashCrc32);

            PowerUp = new StdOperations.PowerUpOperation(FpgaApiV04, StdParameters);
            PowerDown = new StdOperations.PowerDownOperation(FpgaApiV04, StdParameters);

            // Order matters: ConstructOperationQueue uses index 0 as the ID check and index 1 as
            // the status-register clear.
            PreRegionOperations.Add(new SuperAlgoIdCheck(FpgaApiV04, StdParameters));
            PreRegionOperations.Add(new StdOperations.ClearStatusRegister(FpgaApiV04, StdParameters));
            
            // Runs as PostRegionOperations[0] at the end of every queue whenever it is enabled.
            PostRegionOperations.Add(new StdOperations.StatusRegister(FpgaApiV04, StdParameters));

            EraseOperation = new StdOperations.ChipErase(FpgaApiV04, StdParameters);
        }

        /// <summary>
        /// Collects info related to the device under test, implementing logic related directly to
        /// the device.
        /// </summary>
        public override string CollectDeviceInfo()
        {
            // Both info objects are created empty, wrapped with the value 1 and returned as JSON.
            var deviceInfo = new DeviceInfo();
            var algoInfo = new AlgoInfo();

            var structure = new DriverSubDevice<int, DeviceInfo, AlgoInfo>(1, deviceInfo, algoInfo);

            return JsonConvert.SerializeObject(structure);
        }

        public virtual Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions)
        {
            Queue<DriverOperation> driverOperations = new Queue<DriverOperation>();
            int opEnum = Convert.ToInt32(JobProcessEnum);

            //Programming/Security Flow
            if (type == ExecutionFlowType.Program)
            {
                // Only ProgrammingVerify selects Program. Every other value, VerifyOnly included,
                // sets Erase.
                StdParameters.JobOperation = ((opEnum == (int)JobProgVerifyProcess.ProgrammingVerify) ? JobOperation.Program : JobOperation.Erase);

                //Generic Logic that applies to both security and non-security related
                if (PreRegionOperations[0].Enabled)
                    driverOperations.Enqueue(new DriverOperation(DriverOperationType.RunOperation, PreRegionOperations[0]));

                //Status register clear is executed in program job only.
                if (opEnum == (int)JobProgVerifyProcess.ProgrammingVerify)
                    driverOperations.Enqueue(new DriverOperation(DriverOperationType.RunOperation, PreRegionOperations[1]));

                /* This function is used to jump to the BCE Erase or BCE Program, this is useful for things
                 * like security where the process memory does not match the order on the device.
                 */
                int bceProcessEnum = Convert.ToInt32(this.JobBceProcessEnum);

                // Mapping from the BCE setting to queued steps: SmartErase gives before-check,
                // erase and after-check. BlankCheckErase gives erase and after-check. Erase gives
                // only erase. BlankCheck gives only after-check. Any other value adds nothing.
                if (bceProcessEnum == (int)JobBceProcess.SmartErase)
                    driverOperations.Enqueue(new DriverOperation(DriverOperationType.BeforeCheckErase, null, new[] { 0 }));

                if (bceProcessEnum == (int)JobBceProcess.SmartErase || bceProcessEnum == (int)JobBceProcess.BlankCheckErase || bceProcessEnum == (int)JobBceProcess.Erase)
                    driverOperations.Enqueue(new DriverOperation(DriverOperationType.Erase, EraseOperation)); //Full Chip Erase
                if (bceProcessEnum == (int)JobBceProcess.SmartErase || bceProcessEnum == (int)JobBceProcess.BlankCheckErase || bceProcessEnum == (int)JobBceProcess.BlankCheck)
                    driverOperations.Enqueue(new DriverOperation(DriverOperationType.AfterCheckErase, null, new[] { 0 }));

                // Program and verify are queued only for region 0. A null list, or one without 0,
                // skips them even though erase steps were queued.
                if (enabledRegions != null && enabledRegions.Contains(0))
                {
                    // Values other than ProgrammingVerify and VerifyOnly queue no program or
                    // verify step.
                    switch (opEnum)
                    {
                        case (int)JobProgVerifyProcess.ProgrammingVerify:
                            driverOperations.Enqueue(new DriverOperation(DriverOperationType.Program, null, new[] { 0 }));
                            driverOperations.Enqueue(new DriverOperation(DriverOperationType.Verify, null, new[] { 0 }));
                            break;

                        case (int)JobProgVerifyProcess.VerifyOnly:
                            driverOperations.Enqueue(new DriverOperation(DriverOperationType.Verify, null, new[] { 0 }));
                            break;

                        default:
                            break;
                    }
                }
            }
            else if (type == ExecutionFlowType.Read)
            {
                // In the read flow the ID check is queued without checking its Enabled flag,
                // unlike the program flow.
                StdParameters.JobOperation = JobOperation.None;
                driverOperations.Enqueue(new DriverOperation(DriverOperationType.RunOperation, PreRegionOperations[0]));

                // The enabled regions are passed through unchanged as one Read step. A null or
                // empty list throws instead.
                if (enabledRegions != null && enabledRegions.Length > 0)
                    driverOperations.Enqueue(new DriverOperation(DriverOperationType.Read, null, enabledRegions));
                else
                    throw new ViperException(AlgoFoundation.ErrorCodes.UnknownError, "ConstructOperationQueue has been called without a region enabled.");
            }
            
            //Post Operation
            if (PostRegionOperations[0].Enabled)
                driverOperations.Enqueue(new DriverOperation(DriverOperationType.RunOperation, PostRegionOperations[0]));

            // For a flow type that is neither Program nor Read, the queue holds at most the
            // post-region step.
            return driverOperations;
        }

        /// <summary>
        /// Used to check that the device IDs are correct for the prescribed device.
        /// </summary>
        /// <param name="errors"></param>
        /// <returns>True if validation succeeded, false if errors were found.</returns>
        public override bool Validate(ref Collection<DriverValidationError> errors)
        {
            // The result and the collected errors come entirely from ValidateOperations across all
            // four operation sets.
            return ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2);
        }
    }
}
