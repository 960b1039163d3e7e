/*
 * Runs the algorithms' jobs (program, read, verify, erase, blank check, continuity, empty-socket
 * check) through JobRunner on a SimulatedSocket that holds the named flash part or is empty. Each
 * test checks the job results, the simulated chip's registers and the log text. Runner gives every
 * runner the test's one writer, so the log of an earlier job stays visible to later assertions
 * unless it is cleared. Configure is set before a job to change the driver's settings, and
 * ConsoleOutput catches what goes to the console instead.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using AlgoApi;
using DorvaTix;
using DorvaTix.StdOperations;
using DorvaTix.SuperAlgo;
using ViperExceptions;
using ViperHost;
using Xunit;

namespace Tests;

/// <summary>The algorithms' jobs through the host runner on the simulated socket.</summary>
public class JobTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so only the runners of one test share this
    /// writer. It is also passed as the assertion message, so a failure shows the log.
    /// </summary>
    private readonly StringWriter _output = new StringWriter();

    private JobRunner Runner(string algorithm, string part)
    {
        return new JobRunner(algorithm, new SimulatedSocket(part)) { Out = _output };
    }

    /// <summary>
    /// Seeding Random with the length gives the same bytes for the same length on every run. The
    /// default 70,000 bytes are 273 full 256-byte pages plus 112 bytes.
    /// </summary>
    private static byte[] Image(int length = 70_000)
    {
        var image = new byte[length];
        new Random(length).NextBytes(image);
        return image;
    }

    /// <summary>
    /// The read returns the whole region. Its start must equal the image, and every byte after the
    /// image must be 0xFF.
    /// </summary>
    private static void AssertReadsBack(JobRunner runner, byte[] image)
    {
        Assert.True(runner.Read(out byte[] back));
        Assert.Equal(image, back.Take(image.Length));
        Assert.All(back.Skip(image.Length), b => Assert.Equal(0xFF, b));
    }

    private static readonly object ConsoleLock = new object();

    /// <summary>What the run writes to the console, where the algorithms log; one capture at a time.</summary>
    internal static string ConsoleOutput(Action run)
    {
        // Console.Out is shared by the whole process, so the lock stops two captures from swapping
        // it at once. The finally block restores the previous writer even when run throws, and the
        // exception then leaves without a return.
        lock (ConsoleLock)
        {
            var console = new StringWriter();
            var previous = Console.Out;
            Console.SetOut(console);
            try
            {
                run();
            }
            finally
            {
                Console.SetOut(previous);
            }
            return console.ToString();
        }
    }

    [Theory]
    [InlineData("SuperAlgo", "MX25V1645F")]
    [InlineData("SuperAlgo", "W25Q16JV")]
    [InlineData("SuperAlgoMcxIssi", "MX25U1635F")]
    [InlineData("SuperAlgoMcxIssi", "IS25WP016D")]
    [InlineData("SuperAlgo33McxIssi", "MX25V1645F")]
    [InlineData("SuperAlgo33McxIssi", "IS25LP016D")]
    [InlineData("AlgoEpcs", "EPCS16")]
    public void ProgramThenReadGivesTheFileBack(string algorithm, string part)
    {
        var runner = Runner(algorithm, part);
        byte[] image = Image();

        Assert.True(runner.Program(image), _output.ToString());
        AssertReadsBack(runner, image);
        // JsonDocument.Parse throws on malformed text, so this line asserts that the device info
        // is valid JSON.
        JsonDocument.Parse(runner.Driver.CollectDeviceInfo());
    }

    [Fact]
    public void VerifyOnlyNamesTheByteAddressOfAChangedByte()
    {
        var runner = Runner("SuperAlgo", "W25Q16JV");
        byte[] image = Image();
        Assert.True(runner.Program(image));

        runner.Bce = "None";
        Assert.True(runner.Verify(image), _output.ToString());
        // Inverting byte 0x105 changes word 65, which holds bytes 0x104 to 0x107, so the log names
        // that range, highest address first.
        image[0x105] ^= 0xFF;
        Assert.False(runner.Verify(image));
        Assert.Contains("Verify: Flash Verify ERROR at Byte address range: 0x107 to 0x104", _output.ToString());
    }

    [Fact]
    public void SmartEraseErasesOnlyAProgrammedDeviceAndNoEraseFailsVerify()
    {
        var runner = Runner("SuperAlgo", "MX25V1645F");
        byte[] image = Image();

        Assert.True(runner.Program(image));
        Assert.Contains("skipped, the device is blank", _output.ToString());
        // Clearing the log leaves only the second run's lines for the checks below.
        _output.GetStringBuilder().Clear();

        // The inverse differs from the programmed image in every bit, so the device is not blank
        // before this run.
        byte[] inverse = image.Select(b => (byte)~b).ToArray();
        Assert.True(runner.Program(inverse), _output.ToString());
        Assert.Contains("Smart erase check: not blank", _output.ToString());
        Assert.DoesNotContain("skipped", _output.ToString());

        // With Bce set to "None", programming the original image over its inverse must fail, and
        // the log must name word 0, bytes 0x0 to 0x3.
        runner.Bce = "None";
        Assert.False(runner.Program(image));
        Assert.Contains("Verify: Flash Verify ERROR at Byte address range: 0x3 to 0x0", _output.ToString());
    }

    [Fact]
    public void EraseLeavesTheDeviceBlank()
    {
        var runner = Runner("SuperAlgoMcxIssi", "IS25WP016D");
        Assert.True(runner.Program(Image()));
        // The random image is not all 0xFF, so the blank check fails until the erase.
        Assert.False(runner.BlankCheck());

        Assert.True(runner.Erase());
        Assert.True(runner.BlankCheck(), _output.ToString());
    }

    [Fact]
    public void StatusRegisterAndMacronixSecurityLockAreSetVerifiedAndReadBack()
    {
        var runner = Runner("SuperAlgoMcxIssi", "MX25U1635F");
        // Configure runs on the driver before the job. The value it puts in the first post-region
        // operation must then appear in the simulated flash's register entry 0x05.
        runner.Configure = driver => ((StatusRegister)((BaseAlgo)driver).PostRegionOperations[0]).StatusReg = 0x1C;
        Assert.True(runner.Program(Image()), _output.ToString());
        Assert.Equal(0x1C, runner.Socket.Flash.Registers[0x05][0]);

        runner = Runner("SuperAlgo", "MX25V1645F");
        runner.Configure = driver => ((SuperAlgoStatusRegisterMcxWin)((BaseAlgo)driver).PostRegionOperations[0]).McxSecurityReg = 2;
        Assert.True(runner.Program(Image()), _output.ToString());
        Assert.Equal(0x02, runner.Socket.Flash.Registers[0x2B][0]);

        // With Configure cleared, the read alone must leave McxSecurityReg at 2.
        runner.Configure = null;
        Assert.True(runner.Read(out _));
        Assert.Equal(2, ((SuperAlgoStatusRegisterMcxWin)((BaseAlgo)runner.Driver).PostRegionOperations[0]).McxSecurityReg);
    }

    [Fact]
    public void IssiRegistersAreSetVerifiedAndReadBack()
    {
        var runner = Runner("SuperAlgo33McxIssi", "IS25LP016D");
        runner.Configure = driver =>
        {
            var registers = (SuperAlgoStatusRegisterMcxIssi)((BaseAlgo)driver).PostRegionOperations[0];
            registers.EnabledFunctionRegister = registers.EnabledReadRegister = registers.EnabledExtReadRegister = registers.EnabledAutoBootRegister = true;
            (registers.IssiFunctionRegister, registers.IssiReadRegister, registers.IssiExtReadRegister, registers.AutoBootReg) = (0x11, 0x5A, 0x60, 0x1234_5678);
        };
        Assert.True(runner.Program(Image()), _output.ToString());
        // AutoBootReg 0x1234_5678 is stored least significant byte first.
        Assert.Equal(new byte[] { 0x78, 0x56, 0x34, 0x12 }, runner.Socket.Flash.Registers[0x14]);

        runner.Configure = null;
        Assert.True(runner.Read(out _));
        var read = (SuperAlgoStatusRegisterMcxIssi)((BaseAlgo)runner.Driver).PostRegionOperations[0];
        Assert.Equal((0x11, 0x5A, 0x60, 0x1234_5678u), (read.IssiFunctionRegister, read.IssiReadRegister, read.IssiExtReadRegister, read.AutoBootReg));
    }

    [Fact]
    public void AWrongPartFailsAtIdCheckAndAnEmptySocketIsReported()
    {
        Assert.False(Runner("SuperAlgo", "IS25WP016D").Program(Image()));
        Assert.Contains("ID Check: Device ID Error -  Expected Ids: C2 23 15 EF 70 15  -  From Chip: 9D 70 15", _output.ToString());

        Assert.False(Runner("SuperAlgo", "empty").EmptySocket());
        Assert.True(Runner("SuperAlgo", "W25Q16JV").EmptySocket());
        Assert.False(Runner("AlgoEpcs", "empty").EmptySocket());
        // The empty socket fails every pin it is asked about. This pin report is caught from the
        // console, not from the runner's writer.
        Assert.Contains("Continuity FAIL, on following pins:\n    DUT 1:EX9 - D0\n    DUT 1:EX10 - D1",
            ConsoleOutput(() => Assert.False(Runner("AlgoEpcs", "empty").Continuity())));
        Assert.True(Runner("AlgoEpcs", "EPCS16").Continuity());

        var socket = new SimulatedSocket("EPCS16");
        // With EX9 gone from the socket's pins, continuity throws a ViperException that names the
        // pin, instead of returning false.
        socket.PinResources.RemoveAll(pin => pin.PinName == "EX9");
        Assert.Contains("Pin 'EX9' not found", Assert.Throws<ViperException>(() => new JobRunner("AlgoEpcs", socket).Continuity()).Message);
    }

    [Fact]
    public void AFileLargerThanTheRegionIsRefused()
    {
        // One byte more than SimulatedFlash.Size must be refused, with a log line naming region
        // Flash.
        Assert.False(Runner("SuperAlgo", "W25Q16JV").Program(new byte[SimulatedFlash.Size + 1]));
        Assert.Contains("is larger than region Flash", _output.ToString());
    }

    [Fact]
    public void FlashOperationRegionProgramsVerifiesReadsAndBlankChecks()
    {
        var runner = Runner("SuperAlgo", "W25Q16JV");
        // Builds a FlashOperation region named "Flash" from the "Read" and "Page Programming"
        // command sets with 256-byte pages. Both algo.Flash and MemoryRegions[0] are pointed at it
        // so that the job uses this object.
        runner.Configure = driver =>
        {
            var algo = (BaseAlgo)driver;
            algo.Flash = new FlashOperation("Flash", 8192, null, algo.FpgaApi, new StdSpiAlgorithmSettings { PageSize = 256 },
                new SQspiCommandParameters("Read", 0x03, 1, 1, 1, 3, 0, 0),
                new SQspiCommandParameters("Page Programming", 0x02, 1, 1, 1, 3, 0, 0, 5, 6, 0xFC, 0, 0xFF));
            algo.MemoryRegions[0] = algo.Flash;
        };
        byte[] image = Image();

        Assert.True(runner.Program(image), _output.ToString());
        AssertReadsBack(runner, image);
        Assert.True(runner.Erase());
        Assert.True(runner.BlankCheck(), _output.ToString());
    }
}
