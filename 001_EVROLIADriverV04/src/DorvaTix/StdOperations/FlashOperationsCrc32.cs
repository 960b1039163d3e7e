/*
 * Defines a flash region that registers the CRC32 variants of the program, read, verify and
 * blank-check operations, using the concrete AlgoFpgaApiv04 type. The two constructors mirror
 * FlashOperation. With only a read command, that command serves read, verify and blank check. With
 * a separate progVerifyCommand, that command is also handed to verify and blank check.
 */
using AlgoFoundation;
using AlgoApi;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;
using System.Collections.Generic;

namespace DorvaTix.StdOperations;

public class FlashOperationCrc32 : MemoryRegionV4
{
    public FlashOperationCrc32(string name, long numUserPages, IDictionary<string, string> regionFeature, AlgoFpgaApiv04 api, StdSpiAlgorithmSettings parameters, SQspiCommandParameters readCommand, SQspiCommandParameters writeCommand)
        : base(name, numUserPages, parameters.PageSize, 0, 0xFF, parameters.PageSize, false, 0, regionFeature)
    {
        Operations.Add(new FlashWriteOperationCrc32(api, parameters, writeCommand, name));
        Operations.Add(new FlashReadOperationCrc32(api, parameters, readCommand, name));
        Operations.Add(new FlashVerifyOperationCrc32(api, parameters, readCommand, readCommand, name));
        // In this form the blank check gets readCommand for both of its command arguments, just as
        // verify does.
        BlankCheckOperation.Add(new FlashBlankCheckOperationCrc32(api, parameters, readCommand, readCommand, name));
    }

    public FlashOperationCrc32(string name, long numUserPages, IDictionary<string, string> regionFeature, AlgoFpgaApiv04 api, StdSpiAlgorithmSettings parameters, SQspiCommandParameters readCommand, SQspiCommandParameters progVerifyCommand, SQspiCommandParameters writeCommand)
    : base(name, numUserPages, parameters.PageSize, 0, 0xFF, parameters.PageSize, false, 0, regionFeature)
    {
        Operations.Add(new FlashWriteOperationCrc32(api, parameters, writeCommand, name));
        Operations.Add(new FlashReadOperationCrc32(api, parameters, readCommand, name));
        Operations.Add(new FlashVerifyOperationCrc32(api, parameters, readCommand, progVerifyCommand, name));
        // Here the blank check gets readCommand and progVerifyCommand in the same order as the
        // verify operation.
        BlankCheckOperation.Add(new FlashBlankCheckOperationCrc32(api, parameters, readCommand, progVerifyCommand, name));
    }
}
