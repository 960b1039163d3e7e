/*
 * Defines a serial NOR flash driver that describes its part in the constructor, builds its
 * operation objects in Init, and turns a job request into an ordered queue of driver operations.
 * Init creates one SuperAlgoParameter and hands that same instance to every operation. Values one
 * step writes into it are therefore seen by later steps, such as the device selection and unique
 * ID set by the ID check. JobOperation, set while the queue is built, is likewise seen when the
 * queue runs. Init must run before ConstructOperationQueue or DoEmptySocketTest, since those use
 * the operation lists and the PowerUp and PowerDown objects it creates.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using AlgoApi;
using DorvaTix.StdOperations;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

using Newtonsoft.Json;


namespace DorvaTix.SuperAlgo
{
    
    /// <summary>
    /// PreRegionOperations and PostRegionOperations are read by position in
    /// ConstructOperationQueue, so the order in which Init adds to them is part of how the queue is
    /// built.
    /// </summary>
    public class SuperAlgo : BaseAlgo, IDriverOperationQueue
    {

        /// <summary>
        /// Shared parameter block created in Init and null until Init has run.
        /// </summary>
        private SuperAlgoParameter StdParameters { get; set; }
    
    /// <summary>
    /// Returns a constant false without touching the device.
    /// </summary>
    public override Boolean DoContinuityTest()
    {
        //********************************** Continuity Test ********************************** 
      
        return false;
    }


    public override Boolean DoEmptySocketTest()
    {
        //********************************** Empty Socket Test **********************************

        bool smErrorFlag = false;
        // Three bytes of 0xFF, the reply this test compares against as the empty-socket pattern.
        byte[] chipIdFromEmptySocket = new byte[3] { 0xFF, 0xFF, 0xFF };

        PowerUp.Run();

        // Reads three ID bytes with the same 0x9F request that SuperAlgoIdCheck uses.
        AlgoApi.apiResponseDetails idFromDevice = FpgaApi.ReadSpecialData(0x9F, 3, 10);

        // The result is true when any of the three checks trips: a failed read, a reply not
        // exactly three bytes long, or a reply equal to all 0xFF. A successful read of C2 23 15
        // leaves it false.
        if (idFromDevice.Status != spiApiResponseStatus.Success)
        {
            smErrorFlag = true;
        }

        if (idFromDevice.ResponseData.Length != 3)
        {
            smErrorFlag = true;
        }

        if (idFromDevice.ResponseData.SequenceEqual(chipIdFromEmptySocket))
        {
            smErrorFlag = true;
        }

        // Power is dropped before the flag is returned, so the device is not left powered after
        // this test.
        PowerDown.Run();
        return smErrorFlag;
    }

    /// <summary>
    /// Only fills description fields; no device access happens here.
    /// </summary>
    public SuperAlgo()
    {
        //General Attributes
        Name = "Super Algo";
        DriverFeature = "Multi Chip Algo";
        AlgoTypeVersion = 1;
        Version = 2;
        AlgoFlavor = 0;
        IoVoltage = VoltageLevel.Volts_33;
        Manufacturer = ManufacturerList.Custom;
        Keywords = "Serial NOR Flash";

        //Device Specific Attributes
        DeviceId = 0x68DF;
        MemorySize = "16MBit";
        PartNamesString = "SPI_16MBit_130102";
        DeviceMenuName = "SPI_16MBit_130102";
        DevicePackage = "SO8";
        AdapterListString = "130102";
        // SuperAlgoErase divides this by 256, giving 32 sector units that it erases in two calls
        // of 16.
        NumUserPages = 8192; // 16Mb
        ClockSpeed = ClockFrequency.Mhz25;
        // Two 3-byte IDs packed back to back; SuperAlgoIdCheck requires the length to be a
        // non-zero multiple of 3 and tries each 3-byte slice in turn.
        ChipId = new byte[6] { 0xC2, 0x23, 0x15, 0xEF, 0x70, 0x15 }; //Includes MX25V1645FM1 and W25Q16JVSN-M
        // FootNotes is appended with +=, here and in the register tables below, so any text it
        // already holds stays in front.
        FootNotes += "Supported Devices:\r\n" +
                     "Macronix - MX25V1645FM1\r\n" +
                     "Winbond  - W25Q16JVSN-M\r\n";

        //Driver Unique ID
        DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);

        //Flash Timing Attributes
        InitTimeoutMs = 3000;
        BusyTimeoutMs = 500;

        FootNotes += @"
            *** Macronix Device:
Status Register:
  Bit        Name                            Settings";
        FootNotes += @"
   7         Status Register Write Protect   0: Protection Disabled(Default), 1: Protection Enabled
   6         Quad Enable                       0: Disabled, 1: Enabled
  5-2        BP[3:0]                         See Protected Area table

Configuration Register:
  Bit        Name                            Settings:    
   3         TB (top/bottom select)          0: Top area protected(default), 1: Bottom area protected

Security Register:
  Bit        Name                            Settings:    
   1         LDSO (lock down security OTP)   0: not lock down(default), 1: lock down
";

        FootNotes += @"
            *** Winbond device:
Status Register 1: S7 - S0
  Bit        Name                            Settings:    
   7         Status Register Protect         0: Disabled(Default), 1: Enabled
   6         Sector Protect                  0: 64k Sectors, 1: 4k Sectors
   5         Tob/Bottom Protection           0: TOP, 1: BOTTOM
  4-2        Block Protection Bits[2:0]      See Protected Area table

Status Register 2: S15 - S8
  Bit        Name                            Settings:    
   15        Suspend Status - read only 
   14        Complement Protect              0: non-reversed, 1: reversed 
 13-11       Security Register Lock Bits 3-1 0: Unlocked, 1: Locked (OTP)
   9         Quad Enable                     0: Disabled, 1: Enabled
   8         Status Register Lock - volatile          

Status Register 3: S23 - S16
  Bit        Name                            Settings:    
   23        Hold/Reset (if implemented)     0: Hold, 1: Reset 
 22-21       Output Drive Strength 1-0       00:100%, 01:75%, 10:50%, 11:25%(Default)
   18        Write Protect Selection         0: CMP-SEC-TB-BP[2:0], 1: Individual Block Lock";

        // Pin Resource Entries
        PinResourceFilter = new string[] { "EX1&SKIP", "EX9", "EX10", "EX11", "EX12", "EX18&SKIP" };
        AlgoVersioning = new AlgoVersioning("spi_V04");
    }

    //********************************** Algo Executive **********************************  

    public override void Init()
    {
        AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
        PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);
        // The as cast yields null when FpgaApi is not an AlgoFpgaApiv04, and that value is then
        // passed to every operation built below.
        FpgaApiV04 = FpgaApi as AlgoFpgaApiv04;
        // Read and page-program command descriptors that are used only by the flash region
        // operation created below.
        var command = new SQspiCommandParameters("Read", 0x03, 1, 1, 1, 3, 0, 0);
        var Prgcmd = new SQspiCommandParameters("Page Programming", 0x02, 1, 1, 1, 3, 0, 0, 5, 6, 0xFC, 0, 0xFF);

        // The Win25 defaults and masks are read by SuperAlgoClearStatusRegister, which ANDs each
        // register read with its mask before comparing it with the default. For example, a
        // third-register read of 0xE0 masks with 0x64 to 0x60 and matches the 0x60 default.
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
            StatusRegisterMask = 0xFC,
            Mcx25RegisterDefault = new byte[3] { 0x00, 0x00, 0x00 },
            Mcx25RegisterMask = new byte[3] { 0xFC, 0x08, 0x02 },
            Win25RegisterDefault = new byte[3] { 0x00, 0x00, 0x60 },
            Win25RegisterMask = new byte[3] { 0xFC, 0x7A, 0x64 },
        };

        //Flash Sequence steps
        var attributes = new Dictionary<string, string>();
        // Sub-range limit of 4 * 1024 * 1024 = 4194304, stored as a string like every attribute
        // value.
        attributes.Add("MaxSubRangeSize", (4 * 1024 * 1024).ToString());
        FlashCrc32 = new FlashOperationCrc32("Flash", NumUserPages, attributes, FpgaApiV04, StdParameters, command, Prgcmd);

		// The flash region is the only entry in MemoryRegions, which is why the queue steps
		// address region index 0.
		MemoryRegions.Add(FlashCrc32);
		PowerUp = new PowerUpOperation(FpgaApiV04, StdParameters);
        PowerDown = new PowerDownOperation(FpgaApiV04, StdParameters);
        // Order matters: ConstructOperationQueue takes index 0 as the ID check and index 1 as the
        // register clear. The clear depends on the device selection the ID check stores in
        // StdParameters.
        PreRegionOperations.Add(new SuperAlgoIdCheck(FpgaApiV04, StdParameters));
        PreRegionOperations.Add(new SuperAlgoClearStatusRegister(FpgaApiV04, StdParameters));

        // Index 0 of PostRegionOperations, appended to the end of every queue while enabled.
        PostRegionOperations.Add(new SuperAlgoStatusRegisterMcxWin(FpgaApiV04, StdParameters));

        EraseOperation = new SuperAlgoErase(FpgaApiV04, StdParameters);
    }


    /// <summary>
    /// Returns a fixed JSON shape with no device data:
    /// {"numobjects":1,"DevicInfo":{},"EnableControl":{}}.
    /// </summary>
    public override string CollectDeviceInfo()
    {
        var DevicInfo = new { };
        var EnableControl = new { };

        int numobjects = 1;

        var saObject = new { numobjects, DevicInfo, EnableControl };

        return JsonConvert.SerializeObject(saObject);
    }


    /// <summary>
    /// Builds the queue in run order. A Program flow with SmartErase, ProgrammingVerify and
    /// enabledRegions containing 0 yields: ID check (if enabled), register clear, BeforeCheckErase,
    /// Erase, AfterCheckErase, Program, Verify, then the post-region operation if enabled. A type
    /// that is neither Program nor Read gets only the post-region step, if enabled.
    /// </summary>
    public virtual Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions)
    {
        var driverOperationObjs = new Queue<DriverOperation>();

        int operationEnum = Convert.ToInt32(JobProcessEnum);

        if (type == ExecutionFlowType.Program)
        {
            // Any job process value other than ProgrammingVerify maps to Verify.
            StdParameters.JobOperation = (operationEnum == (int)JobProgVerifyProcess.ProgrammingVerify) ? JobOperation.Program : JobOperation.Verify;

            if (PreRegionOperations[0].Enabled)
            {
                Console.WriteLine($" ********** Programming/Verify: Add Operation to the Queue: {PreRegionOperations[0].Name} ");
                driverOperationObjs.Enqueue(new DriverOperation(DriverOperationType.RunOperation, PreRegionOperations[0]));
            }

            // The register clear is queued for ProgrammingVerify whatever its Enabled flag says,
            // and never for verify-only jobs, so a verify-only job leaves the registers as found.
            if (operationEnum == (int)JobProgVerifyProcess.ProgrammingVerify)
            {
                Console.WriteLine($" ********** Programming/Verify: Add Operation to the Queue: {PreRegionOperations[1].Name} ");
                driverOperationObjs.Enqueue(new DriverOperation(DriverOperationType.RunOperation, PreRegionOperations[1]));
            }

            // Add Erase and Blank Check Operations
            var enumObj = Convert.ToInt32(JobBceProcessEnum);

            Console.WriteLine($" ----> B C E - Value: {enumObj} ");

            // Only SmartErase adds a blank check before the erase. The two conditions below let
            // one BCE value queue several steps: BlankCheckErase gives Erase then AfterCheckErase,
            // and BlankCheck gives AfterCheckErase alone.
            if (enumObj == (int)JobBceProcess.SmartErase)
            {       
                Console.WriteLine($"     ****** Add SMART ERASE - BLANK CHECK - Operation to the Queue: " +
                    $"{FlashCrc32.BlankCheckOperation[0].Name}");
                driverOperationObjs.Enqueue(new DriverOperation(DriverOperationType.BeforeCheckErase, null, new int[] { 0 }));
            }

            if ((enumObj == (int)JobBceProcess.SmartErase) || (enumObj == (int)JobBceProcess.BlankCheckErase) || (enumObj == (int)JobBceProcess.Erase))
            {
                Console.WriteLine($"     ****** Add ERASE Operation to the Queue: {EraseOperation.Name} ");
                driverOperationObjs.Enqueue(new DriverOperation(DriverOperationType.Erase, EraseOperation));
            }

            if ((enumObj == (int)JobBceProcess.SmartErase) || (enumObj == (int)JobBceProcess.BlankCheckErase) || (enumObj == (int)JobBceProcess.BlankCheck))
            {
                Console.WriteLine($"     ****** Add BLANK CHECK Operation to the Queue: " +
                    $"{FlashCrc32.BlankCheckOperation[0].Name} ");
                driverOperationObjs.Enqueue(new DriverOperation(DriverOperationType.AfterCheckErase, null, new int[] { 0 }));
            }

            // Add Programming and Verify Operations
            if ((enabledRegions != null) && (enabledRegions.Contains(0)))
            {
                if (operationEnum == (int)JobProgVerifyProcess.ProgrammingVerify)
                {
                    Console.WriteLine(" -->> Add Programming & Verify to the Queue");
                    driverOperationObjs.Enqueue(new DriverOperation(DriverOperationType.Program, null, new int[] { 0 }));
                    driverOperationObjs.Enqueue(new DriverOperation(DriverOperationType.Verify, null, new int[] { 0 }));
                }

                if (operationEnum == (int)JobProgVerifyProcess.VerifyOnly)
                {
                    Console.WriteLine(" -->> Add Verify only to the Queue");
                    driverOperationObjs.Enqueue(new DriverOperation(DriverOperationType.Verify, null, new int[] { 0 }));
                }
            }

        }

        if (type == ExecutionFlowType.Read)
        {
            StdParameters.JobOperation = JobOperation.Read;
            // In the Read flow the ID check is queued without looking at its Enabled flag.
            Console.WriteLine($"  READ Operation: Add Operation to the Queue: {PreRegionOperations[0].Name} ");
            driverOperationObjs.Enqueue(new DriverOperation(DriverOperationType.RunOperation, PreRegionOperations[0]));

            // A null or empty region list throws instead of producing a queue with nothing to
            // read.
            if ((enabledRegions != null) && (enabledRegions.Length > 0))
            {
                driverOperationObjs.Enqueue(new DriverOperation(DriverOperationType.Read, null, enabledRegions));
            }
            else //Throw an error
            {
                throw new ViperException(ErrorCodes.InvalidParameter,
                    "ConstructOperationQueue has been called without a region enabled.");
            }
        }

        if (PostRegionOperations[0].Enabled)
        {
            Console.WriteLine($" ********** Add Operation to the Queue: {PostRegionOperations[0].Name} ");
            driverOperationObjs.Enqueue(new DriverOperation(DriverOperationType.RunOperation, PostRegionOperations[0]));
        }
        return driverOperationObjs;
    }

    public override Boolean Validate(ref Collection<DriverValidationError> errors)
    {
        // Passes all four operation lists to the base helper; errors collect in the passed
        // collection.
        return ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2);
    }
    }

}
