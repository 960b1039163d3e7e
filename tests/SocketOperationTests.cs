/*
 * Run standard SPI, SuperAlgo and EPCS operations through AlgoFpgaApiv04 on a SimulatedSocket.
 * Each result is checked directly in the socket's state: supply voltages, overcurrent limits, ID
 * bytes, unique IDs, page data, registers and erased memory. PoweredApi passes the same socket as
 * all four constructor arguments and powers Vcc to 3.3 V, so later commands get answers. Tests
 * that check the power-up sequence itself build the API without it.
 */
using System;
using System.Linq;
using AlgoAltEpcs;
using AlgoApi;
using AlgoFoundation;
using DataIO.Viper.DriverInterface.Driver;
using DorvaTix;
using DorvaTix.StdOperations;
using DorvaTix.SuperAlgo;
using ViperExceptions;
using ViperHost;
using Xunit;

namespace Tests;

/// <summary>The project's operations through AlgoFpgaApiv04 on the simulated socket.</summary>
public class SocketOperationTests
{
    private static AlgoFpgaApiv04 PoweredApi(SimulatedSocket socket)
    {
        var api = new AlgoFpgaApiv04(socket, socket, socket, socket);
        // Without power the simulated chip answers reads with FF bytes, as the power-down half of
        // the next test shows.
        api.VccPowerUp(3.3F);
        return api;
    }

    [Fact]
    public void PowerUpPutsTheIoVoltageOnAndPowerDownTurnsItOff()
    {
        var socket = new SimulatedSocket("W25Q16JV");
        var api = new AlgoFpgaApiv04(socket, socket, socket, socket);
        // With SetOcLimit set, power-up applies VccLimit and VioLimit as overcurrent limits in mA,
        // checked below as (100, 50).
        var settings = new StdSpiAlgorithmSettings { IoVoltage = VoltageLevel.Volts_18, SetOcLimit = true, VccLimit = 100, VioLimit = 50 };

        new PowerUpOperation(api, settings).Run();
        Assert.Equal((1.8F, 1.8F), (socket.Vcc, socket.Vio));
        Assert.Equal((100, 50), socket.OcLimitsMa);
        // The JEDEC Read ID command 0x9F returns EF 70 15 while powered. After power-down the same
        // read gets FF FF FF.
        Assert.Equal(new byte[] { 0xEF, 0x70, 0x15 }, api.ReadSpecialData(0x9F, 3, 10).ResponseData);

        new PowerDownOperation(api, settings).Run();
        Assert.Equal((0F, 0F), (socket.Vcc, socket.Vio));
        Assert.Equal(new byte[] { 0xFF, 0xFF, 0xFF }, api.ReadSpecialData(0x9F, 3, 10).ResponseData);
    }

    [Fact]
    public void SupplyMarginsFollowTheIoVoltage()
    {
        var socket = new SimulatedSocket("W25Q16JV");
        var api = new AlgoFpgaApiv04(socket, socket, socket, socket);
        // Each tuple is (I/O level, high, low, nominal). The 3.3 V level steps through 3.6, 3.0
        // and 3.3; the 1.8 V level through 1.9, 1.7 and 1.8. Vcc and Vio always move together.
        foreach (var (level, high, low, nominal) in new[] { (VoltageLevel.Volts_33, 3.6F, 3.0F, 3.3F), (VoltageLevel.Volts_18, 1.9F, 1.7F, 1.8F) })
        {
            var settings = new StdSpiAlgorithmSettings { IoVoltage = level };
            new SetSupplyHigh(api, settings).Run();
            Assert.Equal((high, high), (socket.Vcc, socket.Vio));
            new SetSupplyLow(api, settings).Run();
            Assert.Equal((low, low), (socket.Vcc, socket.Vio));
            new SetSupplyNominal(api, settings).Run();
            Assert.Equal((nominal, nominal), (socket.Vcc, socket.Vio));
        }
    }

    /// <summary>
    /// A null error means the check must pass. Otherwise it must throw IdCheckFailed with that
    /// text: the Macronix part reports C2 23 15, and the "empty" socket reads FF FF FF.
    /// </summary>
    [Theory]
    [InlineData("W25Q16JV", null)]
    [InlineData("MX25V1645F", "Device ID Error -  Expected: EF 70 15  -  From Chip: C2 23 15")]
    [InlineData("empty", "From Chip: FF FF FF")]
    public void IdCheckPassesOnlyOnTheExpectedPart(string part, string error)
    {
        var api = PoweredApi(new SimulatedSocket(part));
        var check = new IdCheckOperation(api, new StdSpiAlgorithmSettings { ChipId = new byte[] { 0xEF, 0x70, 0x15 } });

        if (error == null)
        {
            check.Run();
            return;
        }
        var exception = Assert.Throws<ViperException>(check.Run);
        Assert.Equal(ErrorCodes.IdCheckFailed, exception.Code);
        Assert.Contains(error, exception.Message);
    }

    [Theory]
    [InlineData("MX25V1645F", SelectedDevice.Macronix, true)]
    [InlineData("W25Q16JV", SelectedDevice.Winbond, false)]
    [InlineData("IS25WP016D", SelectedDevice.Issi, true)]
    public void SuperAlgoIdCheckSelectsTheMakerAndReadsTheUniqueId(string part, SelectedDevice device, bool readsUniqueId)
    {
        var socket = new SimulatedSocket(part);
        // ChipId holds three 3-byte IDs back to back: C2 23 15, EF 70 15 and 9D 70 15. The check
        // selects the maker whose ID matches. Only the Macronix and ISSI rows expect the unique ID
        // to be read; for Winbond it stays null.
        var parameters = new SuperAlgoParameter(null) { ChipId = new byte[] { 0xC2, 0x23, 0x15, 0xEF, 0x70, 0x15, 0x9D, 0x70, 0x15 } };

        new SuperAlgoIdCheck(PoweredApi(socket), parameters).Run();

        Assert.Equal(device, parameters.SelectedDevice);
        Assert.Equal(readsUniqueId ? socket.Flash.UniqueId : null, parameters.UniqueId);
    }

    [Fact]
    public void SuperAlgoIdCheckRejectsAPartNotInItsList()
    {
        var parameters = new SuperAlgoParameter(null) { ChipId = new byte[] { 0xC2, 0x23, 0x15 } };
        var check = new SuperAlgoIdCheck(PoweredApi(new SimulatedSocket("IS25LP016D")), parameters);

        // IS25LP016D reports 9D 60 15, which is not in the single-entry list, so the check throws
        // and SelectedDevice stays NoDevice.
        Assert.Contains("From Chip: 9D 60 15", Assert.Throws<ViperException>(check.Run).Message);
        Assert.Equal(SelectedDevice.NoDevice, parameters.SelectedDevice);
    }

    [Fact]
    public void ReadUniqueIdFillsTheSettings()
    {
        var socket = new SimulatedSocket("W25Q16JV");
        var settings = new StdSpiAlgorithmSettings();

        new ReadUniqueId(PoweredApi(socket), settings).Run();

        Assert.Equal(socket.Flash.UniqueId, settings.UniqueId);
    }

    [Fact]
    public void EpcsIdCheckReadsTheSiliconId()
    {
        // Each tuple is (part, FaultStatus, expected error), and a null error means success. A
        // non-EPCS part reads back FF, and FaultStatus 0x8 on an EPCS16 makes the same check fail.
        foreach (var (part, fault, error) in new[] { ("EPCS16", 0u, null), ("W25Q16JV", 0u, "From Chip: FF"), ("EPCS16", 0x8u, "Device ID Error !!!") })
        {
            var socket = new SimulatedSocket(part);
            var algo = new AlgoEpcs();
            // The socket is handed in four roles before Init and PowerUp; the first pre-region
            // operation is the one under test.
            algo.InitDut(socket, socket, socket, socket);
            algo.Init();
            algo.PowerUp.Run();
            socket.FaultStatus = fault;

            if (error == null)
                algo.PreRegionOperations[0].Run();
            else
                Assert.Contains(error, Assert.Throws<ViperException>(algo.PreRegionOperations[0].Run).Message);
        }
    }

    [Fact]
    public void FifoReadReturnsEveryPage()
    {
        var socket = new SimulatedSocket("W25Q16JV");
        var api = PoweredApi(socket);
        // Seed 3 fills the first two 256-byte pages with fixed data, so the FIFO read can be
        // compared byte for byte.
        new Random(3).NextBytes(socket.Flash.Memory.AsSpan(0, 2 * 256));

        // Reading 2 pages of 256 bytes from address 0 must not report Fail, and must return
        // exactly those 512 bytes.
        Assert.False(api.ReadDataFifo(new SQspiCommandParameters("Read", 0x03, 1, 1, 1, 3, 0, 0), 0, 2, 256, out byte[] data).Fail);
        Assert.Equal(socket.Flash.Memory.Take(2 * 256), data);
    }

    [Fact]
    public void ReadDataRefusesAPageSizeNotAMultipleOfFourWithoutReading()
    {
        var socket = new SimulatedSocket("W25Q16JV");
        var api = PoweredApi(socket);
        new Random(3).NextBytes(socket.Flash.Memory.AsSpan(0, 12));
        var read = new SQspiCommandParameters("Read", 0x03, 1, 1, 1, 3, 0, 0);
        byte[] data = new byte[12];

        // Page size 6 is not a multiple of four. Both the class overload and the IAlgoApi overload
        // must report Fail, and the all-zero buffer proves nothing was read.
        Assert.True(api.ReadData(read, 0, 2, 6, 6, data, 500).Fail);
        Assert.True(((IAlgoApi)api).ReadData(read, 0, 2, 6, data, 500).Fail);
        Assert.All(data, b => Assert.Equal(0, b));
    }

    [Fact]
    public void StatusRegisterWritesVerifiesAndReads()
    {
        var socket = new SimulatedSocket("EPCS16");
        var api = PoweredApi(socket);
        var settings = new StdSpiAlgorithmSettings { JobOperation = JobOperation.Program, StatusRegisterMask = 0x1C };
        // In a Program job this writes 0x40 into the simulated register 0x05.
        new ClearStatusRegister(api, settings, 0x40).Run();
        Assert.Equal(0x40, socket.Flash.Registers[0x05][0]);

        // StatusRegister's behaviour depends on JobOperation. Program writes StatusReg to the
        // chip. Verify compares, so after the chip value changes to 0x0C it throws
        // ConfigurationMisMatch reporting Expected:0x1C and Actual:0xC. Read copies the chip value
        // back into StatusReg.
        var register = new StatusRegister(api, settings) { StatusReg = 0x1C };
        register.Run();
        Assert.Equal(0x1C, socket.Flash.Registers[0x05][0]);

        settings.JobOperation = JobOperation.Verify;
        register.Run();
        socket.Flash.Registers[0x05][0] = 0x0C;
        var exception = Assert.Throws<ViperException>(register.Run);
        Assert.Equal(ErrorCodes.ConfigurationMisMatch, exception.Code);
        Assert.Contains("Expected:0x1C - Actual:0xC", exception.Message);

        settings.JobOperation = JobOperation.Read;
        register.Run();
        Assert.Equal(0x0C, register.StatusReg);
    }

    [Fact]
    public void IssiVolatileReadRegistersAreSavedSetAndVerified()
    {
        var socket = new SimulatedSocket("IS25WP016D");
        // The preset values in registers 0x61 and 0x81 are what the operation must save in the
        // parameters before writing the new 0x00 and 0xF0.
        socket.Flash.Registers[0x61][0] = 0x12;
        socket.Flash.Registers[0x81][0] = 0x34;
        var parameters = new SuperAlgoParameter(null) { SelectedDevice = SelectedDevice.Issi };

        new SuperAlgoIssiSetVolatileReadRegisters(PoweredApi(socket), parameters, 0x00, 0xF0).Run();

        Assert.Equal((0x12, 0x34), (parameters.CurrentReadRegisterValue, parameters.CurrentExtReadRegisterValue));
        Assert.Equal((0x00, 0xF0), (socket.Flash.Registers[0x61][0], socket.Flash.Registers[0x81][0]));
    }

    [Fact]
    public void EraseOperationsLeaveAProgrammedChipBlank()
    {
        // Each erase path gets a fresh Macronix socket with its first byte, the byte at 1 MB and
        // its last byte zeroed. After the erase, every byte must be 0xFF.
        foreach (string algorithm in new[] { "ChipErase", "SuperAlgoErase", "AlgoEpcsErase" })
        {
            var socket = new SimulatedSocket("MX25V1645F");
            var api = PoweredApi(socket);
            foreach (int address in new[] { 0, 0x10_0000, SimulatedFlash.Size - 1 })
            {
                socket.Flash.Memory[address] = 0x00;
            }

            (algorithm switch
            {
                "ChipErase" => (IRun)new ChipErase(api, new StdSpiAlgorithmSettings { JobOperation = JobOperation.Program }),
                "SuperAlgoErase" => new SuperAlgoErase(api, new SuperAlgoParameter(null) { NumUserPages = 8192 }),
                _ => new AlgoEpcsErase(api, new AlgoEpcsAlgorithmSettings(null) { NumUserPages = 8192 }),
            }).Run();

            Assert.True(socket.Flash.Memory.All(b => b == 0xFF), algorithm);
        }

        // A 64K-page part has 256 KB sectors: its 16 MB take 64 sector erases.
        var epcs128 = new SimulatedSocket("EPCS16");
        // 64 * 1024 gives 65536 user pages. BlockErases counts the sector erases the simulated
        // flash received.
        new AlgoEpcsErase(PoweredApi(epcs128), new AlgoEpcsAlgorithmSettings(null) { NumUserPages = 64 * 1024 }).Run();
        Assert.Equal(64, epcs128.Flash.BlockErases);
    }
}
