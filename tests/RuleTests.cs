/*
 * Checks algorithm rules on new algorithm objects without a socket: adapter list parsing, the
 * package file name and driver ID layout, register validation against usable bits, and Put's
 * replies.
 */
using System.Collections.ObjectModel;
using AlgoAltEpcs;
using DataIO.Viper.DriverInterface.Driver;
using DorvaTix.StdOperations;
using DorvaTix.SuperAlgo;
using DorvaTix.SuperAlgo.SuperAlgoMCXISSI;
using Xunit;

namespace Tests;

/// <summary>Rules of the algorithms that need no socket.</summary>
public class RuleTests
{
    [Fact]
    public void AdapterListKeepsOnlySixDigitEntries()
    {
        var algo = new AlgoEpcs();
        algo.Init();

        Assert.Equal(new uint[] { 130102, 330102 }, algo.AdapterIds);
        // From "12345,abcdef,130102" only 130102 is kept: the five-digit entry and the letters are
        // dropped.
        Assert.Equal(new uint[] { 130102 }, algo.CreateAdapterListFromAdapterString("12345,abcdef,130102"));
    }

    [Fact]
    public void PackageFileNameAndDriverIdFollowTheirLayout()
    {
        var algo = new SuperAlgo33McxIssi { DeviceMenuName = "SPI 16-MBIT/33V", DevicePackage = "SO 8" };

        // Spaces, '-' and '/' in the menu name and the package become underscores.
        Assert.Equal("L42534_V110_CUSTOM_SPI_16_MBIT_33V_SO_8.algpkg", algo.GetAlgorithmPackageFileName());
        Assert.Equal(0xA6_2601_0010_0000UL, algo.DriverId);
    }

    [Fact]
    public void StatusRegisterValidateRejectsBitsOutsideTheMask()
    {
        var algo = new SuperAlgoMcxIssi();
        algo.Init();
        var errors = new Collection<DriverValidationError>();
        // Validate returns false with the default settings. It returns true once it has added an
        // error, and Assert.Single below shows that the first call added none.
        Assert.False(algo.Validate(ref errors));

        ((StatusRegister)algo.PostRegionOperations[0]).StatusReg = 0x01;
        // 0x01 sets only bit 0, which lies outside the usable mask 0xFC.
        Assert.True(algo.Validate(ref errors));
        Assert.Contains("Usable bit Mask:0xFC", Assert.Single(errors).Message);
    }

    [Fact]
    public void McxIssiRegisterValidateRejectsBitsOutsideTheMask()
    {
        var algo = new SuperAlgo33McxIssi();
        algo.Init();
        var errors = new Collection<DriverValidationError>();
        Assert.False(algo.Validate(ref errors));

        ((SuperAlgoStatusRegisterMcxIssi)algo.PostRegionOperations[0]).McxStatusReg = 0x03;
        Assert.True(algo.Validate(ref errors));
        Assert.Contains("Invalid value in MCX Status Register - Value:0x03", Assert.Single(errors).Message);
    }

    [Fact]
    public void PutAnswersOnlyAlgoRead()
    {
        var algo = new AlgoEpcs();

        Assert.Equal("ok", algo.Put("algo_read"));
        Assert.Equal("unknown command", algo.Put("algo_write"));
    }
}
