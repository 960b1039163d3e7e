/*
 * Defines a flash memory region and the page-based program, read, verify and blank-check steps it
 * runs over SPI. FlashOperation registers one of each operation with the base region, sized by the
 * PageSize from the settings. Program, verify and blank check share a pattern: BeginWrite starts a
 * transfer for a batch of page slices at the slice offset, and EndWrite waits on EndVerifyData and
 * throws on failure. So each BeginWrite must be followed by its EndWrite. Read depends on
 * BeginRange having stored the current region, whose slice size Read then uses.
 */
using AlgoFoundation;
using AlgoApi;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Logger;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using ViperExceptions;

namespace DorvaTix.StdOperations;

public class FlashOperation : MemoryRegionV4
{
    /// <summary>
    /// Three-command form: readCommand serves read, blank check and verify, and verify uses it for
    /// both program jobs and verify-only jobs.
    /// </summary>
    public FlashOperation(string name, long numUserPages, IDictionary<string, string> regionFeature, IAlgoApi api, StdSpiAlgorithmSettings parameters, SQspiCommandParameters readCommand, SQspiCommandParameters writeCommand)
        : base(name, numUserPages, parameters.PageSize, 0, 0xFF, parameters.PageSize, false, 0, regionFeature)
    {
        Operations.Add(new FlashWriteOperation(api, parameters, writeCommand, name));
        Operations.Add(new FlashReadOperation(api, parameters, readCommand, name));
        Operations.Add(new FlashVerifyOperation(api, parameters, readCommand, readCommand, name));
        BlankCheckOperation.Add(new FlashBlankCheckOperation(api, parameters, readCommand, name));
    }

    /// <summary>
    /// Four-command form: progVerifyCommand is the verify command during program jobs and also the
    /// blank-check command, while readCommand stays for plain reads and verify-only jobs.
    /// </summary>
    public FlashOperation(string name, long numUserPages, IDictionary<string, string> regionFeature, IAlgoApi api, StdSpiAlgorithmSettings parameters, SQspiCommandParameters readCommand, SQspiCommandParameters progVerifyCommand, SQspiCommandParameters writeCommand)
    : base(name, numUserPages, parameters.PageSize, 0, 0xFF, parameters.PageSize, false, 0, regionFeature)
    {
        Operations.Add(new FlashWriteOperation(api, parameters, writeCommand, name));
        Operations.Add(new FlashReadOperation(api, parameters, readCommand, name));
        Operations.Add(new FlashVerifyOperation(api, parameters, readCommand, progVerifyCommand, name));
        BlankCheckOperation.Add(new FlashBlankCheckOperation(api, parameters, progVerifyCommand, name));
    }
}

/// <summary>
/// Programs the device in slices of PageSize bytes; each BeginWrite/EndWrite pair handles one
/// multi-slice batch.
/// </summary>
[Serializable]
public class FlashWriteOperation : IConsumeData, ISliceOperation
{
    private StdSpiAlgorithmSettings _parms;
    private IAlgoApi _api;

    private readonly SQspiCommandParameters _writeCommand;

    private readonly string _regionName;

    /// <summary>
    /// Needed for ViPER Logger- see DAIO Logger
    /// </summary>
    protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

    public string Name => "Program";
    public bool Optional => true;
    public bool Enabled { get; set; }
    public bool ModifiesDevice => true;
    public long SliceSize => _parms.PageSize;

    public FlashWriteOperation(IAlgoApi api, StdSpiAlgorithmSettings parameters, SQspiCommandParameters writeCommand,string regionName)
    {
        _parms = parameters;
        _api = api;

        _writeCommand = writeCommand;
        _regionName = regionName;
        Enabled = true;
    }

    public void BeginRange(IMemoryRegion region, long startSliceIndex)
    {
        // no action
    }

    public void BeginWrite(IMultiSlice slice)
    {
        // Starts programming NumberOfSlices pages at SliceOffset; with a PageSize of 256, a batch
        // of 4 slices spans 1024 bytes from that offset.
        spiApiResponse programResponse = _api.BeginWriteData(_writeCommand, slice.NumberOfSlices, _parms.PageSize, slice.SliceOffset);
        if (programResponse.Fail)
            throw new ViperException(ErrorCodes.AlgoError, $"{_regionName} Program: {slice.SliceOffset} - {programResponse.ResponseString}");
    }

    public void EndWrite(IMultiSlice slice)
    {
        // Completion status of the batch is collected here with a 9000 timeout argument; on
        // failure the status value goes into the message as eight hex digits.
        spiApiResponse progVerifyResponse = _api.EndVerifyData(9000);
        if (progVerifyResponse.Fail)
            throw new ViperException(ErrorCodes.AlgoError, $"{_regionName} Program {progVerifyResponse.ResponseString} - Status:0x{progVerifyResponse.ResponseValue:X8}");
    }

    public void EndRange()
    {
        // no action
    }

    public bool Validate(Collection<DriverValidationError> errors)
    {
        return false;
    }

    public virtual bool Test(Collection<DriverValidationError> errors)
    {
        return false;
    }
    public string Get(string msg)
    {
        return null;
    }

    public string Put(string cmd)
    {
        return null;
    }
}

/// <summary>
/// Checks device contents against the expected data per batch, picking its command by job type.
/// </summary>
[Serializable]
public class FlashVerifyOperation : IConsumeData, ISliceOperation
{
    private StdSpiAlgorithmSettings _parms;
    private IAlgoApi _api;

    private readonly SQspiCommandParameters _verifyOnlyCommand;
    private readonly SQspiCommandParameters _progVerifyCommand;
    private readonly string _regionName;

    public bool Optional =>  true;
    public bool Enabled { get; set; }
    public string Name => "Verify";
    public bool ModifiesDevice => false;
    public long SliceSize => _parms.PageSize;

    public FlashVerifyOperation(IAlgoApi api, StdSpiAlgorithmSettings parameters, SQspiCommandParameters verifyOnlyCommand, SQspiCommandParameters progVerifyCommand,string regionName)
    {
        _parms = parameters;
        _api = api;

        _verifyOnlyCommand = verifyOnlyCommand;
        _progVerifyCommand = progVerifyCommand;
        _regionName = regionName;
        Enabled = true;
    }

    public void BeginRange(IMemoryRegion region, long startSliceIndex)
    {
        // no action
    }

    public void BeginWrite(IMultiSlice slice)
    {
        spiApiResponse verifyResponse;
        // Only a Program job uses the program-verify command; every other job type, such as a
        // verify-only run, uses the verify-only command.
        if (_parms.JobOperation == JobOperation.Program)
        {
            // SliceSize returns _parms.PageSize, so both size arguments carry the same value.
            verifyResponse = _api.BeginVerifyData(_progVerifyCommand, slice.NumberOfSlices, _parms.PageSize, SliceSize, slice.SliceOffset);
        }
        else
        {
            verifyResponse = _api.BeginVerifyData(_verifyOnlyCommand, slice.NumberOfSlices, _parms.PageSize, SliceSize, slice.SliceOffset);
        }
        // Failures use AlgoVerifyError, which keeps verify mismatches apart from program errors.
        if (verifyResponse.Fail)
            throw new ViperException(ErrorCodes.AlgoVerifyError, $"{_regionName} Verify: {slice.SliceOffset} - {verifyResponse.ResponseString}");
    }

    public void EndWrite(IMultiSlice slice)
    {
        spiApiResponse verifyResponse = _api.EndVerifyData(9000);
        if (verifyResponse.Fail)
            throw new ViperException(ErrorCodes.AlgoVerifyError, $"{_regionName} Verify {verifyResponse.ResponseString}");
    }

    public void EndRange()
    {
        // no action
    }

    public bool Validate(Collection<DriverValidationError> errors)
    {
        return false;
    }

    public virtual bool Test(Collection<DriverValidationError> errors)
    {
        return false;
    }

    public string Get(string msg)
    {
        return null;
    }

    public string Put(string cmd)
    {
        return null;
    }


}

/// <summary>
/// Checks that pages are blank by verifying them against a repeated page of 0xFF bytes.
/// </summary>
[Serializable]
public class FlashBlankCheckOperation : IRepeatDataV3
{
    private StdSpiAlgorithmSettings _parms;
    private IAlgoApi _api;

    private readonly SQspiCommandParameters _readCommand;
    private readonly string _regionName;
    private byte[] buffer;

    public bool Optional => true;
    public bool Enabled { get; set; }
    public string Name => "Verify";
    public bool ModifiesDevice => false;
    public long SliceSize => _parms.PageSize;
    /// <summary>
    /// Both setters ignore their value, so the repeat pattern is always one page taken from buffer.
    /// </summary>
    public long RepeatLength { get => _parms.PageSize; set { } }
    public byte[] RepeatData { get => buffer; set { } }

    public FlashBlankCheckOperation(IAlgoApi api, StdSpiAlgorithmSettings parameters, SQspiCommandParameters readCommand, string regionName)
    {
        _parms = parameters;
        _api = api;

        _readCommand = readCommand;
        _regionName = regionName;
        Enabled = true;
        // The buffer is sized from PageSize once, in the constructor, and never reassigned, so its
        // length stays at the page size seen at construction.
        buffer = new byte[_parms.PageSize];
        for (int i = 0; i < _parms.PageSize; i++)
        {
            buffer[i] = 0xFF;
        }
    }

    public void BeginRange(IMemoryRegion region, long startSliceIndex)
    {
        // no action
    }

    /// <summary>
    /// Uses the same begin/end verify calls as FlashVerifyOperation but raises BlankCheckFail, so a
    /// non-blank page is reported apart from a verify mismatch.
    /// </summary>
    public void BeginWrite(IMultiSlice slice)
    {
        spiApiResponse verifyResponse = _api.BeginVerifyData(_readCommand, slice.NumberOfSlices, _parms.PageSize, SliceSize, slice.SliceOffset);
        if (verifyResponse.Fail)
            throw new ViperException(ErrorCodes.BlankCheckFail, $"{_regionName} BlankCheck: {slice.SliceOffset} - {verifyResponse.ResponseString}");
    }

    public void EndWrite(IMultiSlice slice)
    {
        spiApiResponse verifyResponse = _api.EndVerifyData(9000);
        if (verifyResponse.Fail)
            throw new ViperException(ErrorCodes.BlankCheckFail, $"{_regionName} Blank Check {verifyResponse.ResponseString}");
    }

    public void EndRange()
    {
        // no action
    }

    /// <summary>
    /// This overload takes per-range CRCs and ignores them, like the parameterless EndRange.
    /// </summary>
    public void EndRange(int[] rangeCrcs)
    {
       // no op
    }

    public bool Validate(Collection<DriverValidationError> errors)
    {
        return false;
    }

    public virtual bool Test(Collection<DriverValidationError> errors)
    {
        return false;
    }

    public string Get(string msg)
    {
        return null;
    }

    public string Put(string cmd)
    {
        return null;
    }
}

/// <summary>
/// Reads pages into the caller's slice buffer and, unlike the other operations here, has a settable
/// SliceSize.
/// </summary>
[Serializable]
internal class FlashReadOperation : IProduceData
{
    private IAlgoApi _api;
    private StdSpiAlgorithmSettings _parms;
    /// <summary>
    /// Set by BeginRange and read by Read for the slice size in bytes, so BeginRange must run
    /// before Read.
    /// </summary>
    private IMemoryRegion _currentRegion;

    private readonly SQspiCommandParameters _readCommand;
    private readonly string _regionName;

    /// <summary>
    /// Needed for ViPER Logger- see DAIO Logger
    /// </summary>
    protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

    private uint _startOffset;
    private long _pageSize;

    public FlashReadOperation(IAlgoApi api, StdSpiAlgorithmSettings parameters, SQspiCommandParameters readCommand, string regionName)
    {
        _api = api;
        _parms = parameters;

        _readCommand = readCommand;
        _regionName = regionName;

        _pageSize = parameters.PageSize;
        Enabled = true;
    }

    public void Read(IMultiSlice dataSlice)
    {
        Logger.Info($"   DUT{_parms.DutId}  ****   {_regionName} Read **** - Length:0x{dataSlice.Length:X}, NumOfSlice:0x{dataSlice.NumberOfSlices:X}, SliceOffset:{dataSlice.SliceOffset:X} ");
        // The offset, slice count and slice size are cast to uint for the API. Data lands in
        // dataSlice.Data, the wait uses the settings' BusyTimeoutMs, and the slice size comes from
        // the region, not from _pageSize.
        _api.ReadData(_readCommand, (uint)dataSlice.SliceOffset, (uint)dataSlice.NumberOfSlices, (uint)_currentRegion.SliceSizeBytes, dataSlice.Data, (uint)_parms.BusyTimeoutMs);
    }

    public void BeginRange(IMemoryRegion region, long startSliceIndex)
    {
        _currentRegion = region;
        // Byte offset of the range start: startSliceIndex 3 with a 0x100-byte page gives 0x300.
        _startOffset = (uint)(startSliceIndex * _pageSize);
        Logger.Info($"  ****   {_regionName} Read - BeginRange**** : DUT{_parms.DutId} Read @ 0x{_startOffset:X} - Page Size: 0x{_pageSize:X} ");
    }

    public void EndRange()
    {
        // no action
    }

    /// <summary>
    /// Setting SliceSize changes _pageSize, which feeds the BeginRange offset, but Read still takes
    /// its slice size from the current region.
    /// </summary>
    public long SliceSize { get { return _pageSize; } set { _pageSize = value; } }

    public bool Validate(Collection<DriverValidationError> errors)
    {
        return false;
    }

    public bool Optional => true;

    public bool Enabled { get; set; }

    public string Name => "Read";

    public bool ModifiesDevice => false;

    public virtual bool Test(Collection<DriverValidationError> errors)
    {
        return false;
    }

    public string Get(string msg)
    {
        return null;
    }

    public string Put(string cmd)
    {
        return null;
    }
}
