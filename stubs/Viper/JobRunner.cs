// Stand-in for the programming system's job runner: loads an algorithm by its
// class name from the driver assemblies, hands it the simulated socket and runs
// its jobs the way the host does. Not project code.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Hashing;
using System.Linq;
using System.Reflection;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

namespace ViperHost;

public class JobRunner
{
    private static readonly string[] DriverAssemblies = { "EVROLIADriverV04", "AlgoEpcs" };
    private const int MaxMultiSliceBytes = 64 * 1024;

    private readonly string _algorithm;
    private byte[] _readData;

    public JobRunner(string algorithm, SimulatedSocket socket)
    {
        _algorithm = algorithm;
        Socket = socket;
    }

    public SimulatedSocket Socket { get; }

    /// <summary>The JobBceProcess choice of the program and verify jobs.</summary>
    public string Bce { get; set; } = "SmartErase";

    /// <summary>Sets the algorithm's settings after Init, as a job's personality does.</summary>
    public Action<IDriverV3> Configure { get; set; }

    /// <summary>The algorithm the last job ran.</summary>
    public IDriverV3 Driver { get; private set; }

    public TextWriter Out { get; set; } = Console.Out;

    /// <summary>The HSM the host subscribes to each algorithm's SentrixProcessData.</summary>
    public SimulatedHsm Hsm { get; } = new SimulatedHsm();

    public bool Program(byte[] image) => Run(ExecutionFlowType.Program, "ProgrammingVerify", Bce, image);

    public bool Verify(byte[] image) => Run(ExecutionFlowType.Program, "VerifyOnly", Bce, image);

    public bool Erase() => Run(ExecutionFlowType.Program, "ProgrammingVerify", "Erase", null);

    public bool BlankCheck() => Run(ExecutionFlowType.Program, "VerifyOnly", "BlankCheck", null);

    public bool Read(out byte[] image)
    {
        _readData = null;
        bool pass = Run(ExecutionFlowType.Read, "ProgrammingVerify", Bce, Array.Empty<byte>());
        image = _readData;
        return pass && image != null;
    }

    /// <summary>Passes when a device is in the socket.</summary>
    public bool EmptySocket()
    {
        bool empty = ((IDutDeviceInSocketTests)Create()).DoEmptySocketTest();
        Out.WriteLine($"Empty socket test: {(empty ? "socket empty" : "device in socket")}");
        return !empty;
    }

    public bool Continuity()
    {
        bool failed = ((IDutDeviceInSocketTests)Create()).DoContinuityTest();
        Out.WriteLine($"Continuity test: {(failed ? "pins fail" : "ok")}");
        return !failed;
    }

    public bool Info()
    {
        var driver = Create();
        Out.WriteLine($"Package: {driver.GetAlgorithmPackageFileName()}");
        Out.WriteLine($"Driver ID: 0x{driver.DriverId:X}");
        Out.WriteLine($"Parts: {string.Join(", ", driver.PartNames)}");
        Out.WriteLine($"Adapters: {string.Join(", ", driver.AdapterIds)}");
        Out.WriteLine($"Device info: {driver.CollectDeviceInfo()}");
        return true;
    }

    /// <summary>Creates the algorithm as the host does: InitDut with the socket, the HSM subscribed, Init.</summary>
    public IDriverV3 Create()
    {
        Type type = DriverAssemblies.SelectMany(name => Assembly.Load(name).GetTypes()).FirstOrDefault(t => t.Name == _algorithm)
            ?? throw new ArgumentException($"No algorithm class '{_algorithm}' in {string.Join(", ", DriverAssemblies)}");
        Driver = (IDriverV3)Activator.CreateInstance(type);
        ((IDutFpga)Driver).InitDut(Socket, Socket, Socket, Socket);
        Driver.SentrixProcessData += Hsm.Process;
        Driver.Init();
        Configure?.Invoke(Driver);
        return Driver;
    }

    // image: the data of region 0 (the rest of the region blank); null for a job without a region.
    private bool Run(ExecutionFlowType flow, string process, string bce, byte[] image)
    {
        var driver = Create();
        var errors = new Collection<DriverValidationError>();
        if (driver.Validate(ref errors))
        {
            errors.ToList().ForEach(e => Out.WriteLine($"Validate: {e.Message}"));
            return false;
        }

        var region = (MemoryRegionV3)driver.MemoryRegions[0];
        long size = region.NumberOfSlices * region.SliceSizeBytes;
        if (image?.Length > size)
        {
            Out.WriteLine($"The file ({image.Length} bytes) is larger than region {region.Name} ({size} bytes)");
            return false;
        }

        driver.JobProcessEnum = Choice(driver, nameof(driver.JobProcessEnum), process);
        driver.JobBceProcessEnum = Choice(driver, nameof(driver.JobBceProcessEnum), bce);
        var queue = ((IDriverOperationQueue)driver).ConstructOperationQueue(flow, image == null ? null : new[] { 0 });
        byte[] data = new byte[size];
        Array.Fill(data, (byte)0xFF);
        image?.CopyTo(data, 0);

        bool pass = true;
        bool skipErase = false;
        try
        {
            driver.PowerUp.Run();
            foreach (var operation in queue)
            {
                string name = operation.Operation?.Name ?? operation.Type.ToString();
                if (operation.Type == DriverOperationType.Erase && skipErase)
                {
                    Out.WriteLine($"{name}: skipped, the device is blank");
                    continue;
                }
                try
                {
                    skipErase = RunOperation(driver, operation, data);
                    Out.WriteLine($"{name}: ok");
                }
                catch (ViperException e)
                {
                    Out.WriteLine($"{name}: {e.Message}");
                    pass = false;
                    break;
                }
            }
        }
        finally
        {
            driver.PowerDown.Run();
        }

        Out.WriteLine($"Device info: {driver.CollectDeviceInfo()}");
        return pass;
    }

    // Runs one queued operation; true when it was a smart-erase check that found the device blank.
    private bool RunOperation(IDriverV3 driver, DriverOperation operation, byte[] data)
    {
        if (operation.Type is DriverOperationType.RunOperation or DriverOperationType.Erase)
        {
            ((IRun)operation.Operation).Run();
            return false;
        }

        foreach (var region in (operation.Regions ?? Array.Empty<int>()).Select(r => (MemoryRegionV3)driver.MemoryRegions[r]))
        {
            switch (operation.Type)
            {
                case DriverOperationType.BeforeCheckErase:
                    try
                    {
                        Consume((IConsumeData)region.BlankCheckOperation[0], region, Blank(region, data.Length));
                        return true;
                    }
                    catch (ViperException e)
                    {
                        Out.WriteLine($"Smart erase check: not blank, {e.Message}");
                    }
                    break;
                case DriverOperationType.AfterCheckErase:
                    Consume((IConsumeData)region.BlankCheckOperation[0], region, Blank(region, data.Length));
                    break;
                case DriverOperationType.Program:
                case DriverOperationType.Verify:
                    bool modifies = operation.Type == DriverOperationType.Program;
                    Consume(region.Operations.OfType<IConsumeData>().First(o => o.ModifiesDevice == modifies), region, data);
                    break;
                case DriverOperationType.Read:
                case DriverOperationType.Digest:
                    _readData = Produce(region.Operations.OfType<IProduceData>().First(), region);
                    if (operation.Type == DriverOperationType.Digest)
                        Out.WriteLine($"Digest {region.Name}: CRC-32 0x{Crc32.HashToUInt32(_readData):X8}");
                    break;
            }
        }
        return false;
    }

    private static byte[] Blank(MemoryRegionV3 region, int length)
    {
        byte[] repeat = ((IRepeatDataV3)region.BlankCheckOperation[0]).RepeatData;
        return Enumerable.Range(0, length).Select(i => repeat[i % repeat.Length]).ToArray();
    }

    // Each range of at most MaxSubRangeSize: BeginRange, the multi-slices, EndRange with the range CRC-32.
    private void Consume(IConsumeData operation, IMemoryRegion region, byte[] data)
    {
        foreach (var (start, count) in Ranges(region, data.Length))
        {
            operation.BeginRange(region, start);
            foreach (var slice in Slices(region, start, count, data))
            {
                operation.BeginWrite(slice);
                Socket.WriteToDuts(new[] { Socket.Id }, slice.Data, slice.Data.Length);
                operation.EndWrite(slice);
            }
            if (operation is IConsumeDataV3 v3)
                v3.EndRange(RangeCrc(region, start, count, data));
            else
                operation.EndRange();
        }
    }

    private byte[] Produce(IProduceData operation, IMemoryRegion region)
    {
        byte[] data = new byte[region.NumberOfSlices * region.SliceSizeBytes];
        foreach (var (start, count) in Ranges(region, data.Length))
        {
            operation.BeginRange(region, start);
            foreach (var slice in Slices(region, start, count, data))
            {
                operation.Read(slice);
                slice.Data.CopyTo(data, slice.SliceOffset * region.SliceSizeBytes);
            }
            if (operation is IProduceDataV3 v3)
                v3.EndRange(RangeCrc(region, start, count, data));
            else
                operation.EndRange();
        }
        return data;
    }

    private static int[] RangeCrc(IMemoryRegion region, long start, long count, byte[] data)
    {
        return new[] { (int)Crc32.HashToUInt32(data.AsSpan((int)(start * region.SliceSizeBytes), (int)(count * region.SliceSizeBytes))) };
    }

    private static IEnumerable<(long Start, long Count)> Ranges(IMemoryRegion region, long length)
    {
        long slices = length / region.SliceSizeBytes;
        long perRange = region.Features != null && region.Features.TryGetValue("MaxSubRangeSize", out string max)
            ? Math.Max(1, long.Parse(max) / region.SliceSizeBytes) : slices;
        for (long start = 0; start < slices; start += perRange)
        {
            yield return (start, Math.Min(perRange, slices - start));
        }
    }

    private static IEnumerable<MultiSlice> Slices(IMemoryRegion region, long start, long count, byte[] data)
    {
        long perSlice = Math.Max(1, MaxMultiSliceBytes / region.SliceSizeBytes);
        for (long offset = start; offset < start + count; offset += perSlice)
        {
            long n = Math.Min(perSlice, start + count - offset);
            yield return new MultiSlice(offset, n, data.Skip((int)(offset * region.SliceSizeBytes)).Take((int)(n * region.SliceSizeBytes)).ToArray());
        }
    }

    private static Enum Choice(IDriverV3 driver, string property, string name)
    {
        Type choices = driver.GetType().GetProperty(property).GetCustomAttribute<ProcessAttributes>().Choices;
        return (Enum)Enum.Parse(choices, name, ignoreCase: true);
    }

    private class MultiSlice : IMultiSlice
    {
        public MultiSlice(long sliceOffset, long numberOfSlices, byte[] data)
        {
            SliceOffset = sliceOffset;
            NumberOfSlices = numberOfSlices;
            Data = data;
        }

        public long SliceOffset { get; }
        public long NumberOfSlices { get; }
        public long Length => Data.Length;
        public byte[] Data { get; }
    }
}
