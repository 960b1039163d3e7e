/*
 * Runs flash operations on one SPI device through AlgoFpgaApiv04 or IAlgoApi: program, verify,
 * blank check and read over page-sized slices, plus ID check, unique ID read, power up and power
 * down as single Run steps. The data operations are driven as BeginRange, then BeginWrite and
 * EndWrite (or Read) for each multi-slice, then EndRange. Program and verify load the device CRC
 * with 0 at BeginRange and compare the CRC result register with the first expected CRC at
 * EndRange(int[]). Each constructor receives a StdSpiAlgorithmSettings. PageSize sets the slice
 * size, JobOperation chooses the verify command, and verify and unique ID write their results back
 * into Failures, ProgrammedBytes and UniqueId.
 */
using System;
using System.Linq;
using System.Collections.ObjectModel;

using DataIO.Viper.DriverInterface.Driver;
using AlgoFoundation;
using AlgoApi;
using DataIO.Logger;
using ViperExceptions;

namespace DorvaTix.StdOperations
{
    #region Flash Write
    /// <summary>
    /// Program operation that writes page-sized slices with a caller-supplied command and checks
    /// the device CRC for the whole range. Its initialized flag ties BeginRange to EndRange(int[]),
    /// and every failure path turns the socket CRC engine off before throwing.
    /// </summary>
    [Serializable]
    public class FlashWriteOperationCrc32 : IConsumeDataV3
    {
        private StdSpiAlgorithmSettings _parms;
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        private AlgoFpgaApiv04 _api;
        /// <summary>
        /// True from BeginRange until EndRange(int[]) or a failed BeginWrite or EndWrite. It blocks
        /// a second BeginRange and an EndRange that has no BeginRange before it. BeginWrite and
        /// EndWrite do not check it.
        /// </summary>
        private bool initialized;
        private readonly AlgoApi.SQspiCommandParameters _writeCommand;
        private readonly string _regionName;

        public string Name
        {
            get { return "Program"; }
        }

        public bool Optional
        {
            get { return true; }
        }

        public bool Enabled
        {
            get;
            set;
        }

        public bool ModifiesDevice
        {
            get { return true; }
        }

        /// <summary>
        /// One page per slice. PageSize is also passed as both size arguments of BeginWriteData, so
        /// the slice size and the page size must stay equal.
        /// </summary>
        public long SliceSize
        {
            get { return _parms.PageSize; }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="api">Device Api to use.</param>
        /// <param name="parameters">Operation parameters</param>
        /// <param name="writeCommand">Special write command to be used in place of standard program command</param>
        /// <param name="regionName">Name of Memory region</param>
        public FlashWriteOperationCrc32(AlgoFpgaApiv04 api, StdSpiAlgorithmSettings parameters, AlgoApi.SQspiCommandParameters writeCommand, string regionName)
        {
            _parms = parameters;
            _api = api;
            _writeCommand = writeCommand;
            _regionName = regionName;
            Enabled = true;
            initialized = false;
        }

        /// <summary>
        /// Start a write range and set up the device CRC for the expected data.
        /// </summary>
        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            // A second BeginRange without a closing EndRange(int[]) throws here and leaves the CRC
            // mode as it was.
            if (initialized)
            {
                throw new ViperException(ErrorCodes.Failure, " WRITE: BeginRange has already been called ");
            }

            initialized = true;

           // Loads 0x00 into the device CRC and selects CrcOnWrite. The result register that
           // EndRange reads is therefore checked against the data written after this call.
           _api.SetCrcLoadValue(0x00u, DutCrcMode.CrcOnWrite);
        }

        /// <summary>
        /// Begin the write process by setting up and issuing the write command.
        /// </summary>
        /// <param name="slice">The data slice to be written</param>
        public void BeginWrite(IMultiSlice slice)
        {
            // Issue program command
            spiApiResponse resp = this._api.BeginWriteData(_writeCommand, slice.NumberOfSlices, _parms.PageSize, slice.SliceOffset, _parms.PageSize);

            // On a failed program command the CRC engine is disabled and the flag is cleared
            // before throwing. A new BeginRange can then start cleanly, and a later
            // EndRange(int[]) for this range throws the missing-BeginRange error.
            if (resp.Fail)
            {
                _api.SetCrcLoadValue(0x00u, DutCrcMode.DisableSocketCrcEngine);
                initialized = false;
                throw new ViperException(ErrorCodes.InvalidSettings, string.Format("{0} Program: {1} - {2}", _regionName, slice.SliceOffset, resp.ResponseString));
            }
        }

        /// <summary>
        /// End the write process. Wait for the device to complete the write command.
        /// </summary>
        /// <param name="slice">The slice offset for the starting of the slice being written</param>
        public void EndWrite(IMultiSlice slice)
        {
            // Waits for the program command begun in BeginWrite to finish. A failure is reported
            // with the status value formatted as eight hex digits, after the same CRC shutdown and
            // flag reset used in BeginWrite.
            spiApiResponse resp = _api.EndVerifyData(9000);
            if (resp.Fail)
            {
                _api.SetCrcLoadValue(0x00u, DutCrcMode.DisableSocketCrcEngine);
                initialized = false;
                throw new ViperException(ErrorCodes.InvalidSettings, string.Format("{0} Program {1} - Status:0x{2:X8}", _regionName, resp.ResponseString, resp.ResponseValue));
            }
        }

        /// <summary>
        /// Only the CRC overload is supported. Calling this form always throws
        /// NotSupportedException, so callers must use EndRange(int[]).
        /// </summary>
        public void EndRange()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// End the write range and compare the CRC32 from the device with the expected value.
        /// </summary>
        public void EndRange(int[] rangeCrc)
        {
            // Raised when no BeginRange ran, or when a failed BeginWrite or EndWrite already
            // cleared the flag.
            if (!initialized)
            {
                throw new ViperException(ErrorCodes.Failure, " WRITE: EndRange call without BeginRange called previously ");
            }

            // The flag is cleared before the register is read, so a CRC mismatch below still
            // leaves the object ready for a new BeginRange.
            initialized = false;

            long crc32 = _api.GetCrcResultRegisterValue();
            // The engine is disabled right after the result is captured, so it is off on the
            // mismatch, match and no-expected-value paths alike.
            _api.SetCrcLoadValue(0x00u, DutCrcMode.DisableSocketCrcEngine);
            // Only the first element is used and any extra entries are ignored. An empty array
            // skips the comparison and only logs the chip value.
            if (rangeCrc.Length > 0)
            {
                long expectedCrc32 = rangeCrc[0];
                // Sign extension of the int is undone by the mask. For example, rangeCrc[0] = -1
                // becomes long -1, and masking gives 0xFFFFFFFF, which matches a register value of
                // 4294967295.
                expectedCrc32 &= 0xFFFFFFFF;
                if (expectedCrc32 != crc32)
                {
                    throw new ViperException(ErrorCodes.InvalidSettings, string.Format("DUT{0} - Write EndRange -CRC32 ERROR: Expected CRC32 value = 0x{1:X8}, CRC32 value from chip: 0x{2:X8}", _parms.DutId, expectedCrc32, crc32));
                }
            }
            else
            {
                Logger.Info("DUT{0} - EndRange: Write to Chip No Expected CRC32 value, CRC32 value from chip: 0x{1:X8}", _parms.DutId, crc32);
            }
        }

        /// <summary>
        /// Validate, Test, Get and Put in this class do no work: they return false or null and add
        /// nothing to errors.
        /// </summary>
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
    #endregion

    #region Flash Verify
    /// <summary>
    /// Verify operation. It compares device contents slice by slice using one of two verify
    /// commands, counts verified bytes into ProgrammedBytes, and checks the CRC computed on read
    /// back for the whole range. It uses the same initialized-flag protocol as the program
    /// operation.
    /// </summary>
    [Serializable]
    public class FlashVerifyOperationCrc32 : IConsumeDataV3
    {
        private StdSpiAlgorithmSettings _parms;
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        private AlgoFpgaApiv04 _api;
        /// <summary>
        /// Set by BeginRange and cleared by EndRange(int[]) or by any failed BeginWrite or
        /// EndWrite. It enforces that ranges are opened and closed in pairs.
        /// </summary>
        private bool initialized;
        private readonly AlgoApi.SQspiCommandParameters _verifyOnlyCommand;
        private readonly AlgoApi.SQspiCommandParameters _progVerifyCommand;
        private readonly string _regionName;

        public bool Optional
        {
            get { return true; }
        }

        public bool Enabled
        {
            get;
            set;
        }

        public string Name
        {
            get { return "Verify"; }
        }

        public bool ModifiesDevice
        {
            get { return false; }
        }

        public long SliceSize
        {
            get { return _parms.PageSize; }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="api">Device Api to use.</param>
        /// <param name="parameters">Operation parameters</param>
        /// <param name="verifyOnlyCommand">Special verify command used to perform a verify operation</param>
        /// <param name="progVerifyCommand">Special verify command used to perform a program and then verify operation</param>
        /// <param name="regionName">Name of Memory region</param>
        public FlashVerifyOperationCrc32(AlgoFpgaApiv04 api, StdSpiAlgorithmSettings parameters,
            AlgoApi.SQspiCommandParameters verifyOnlyCommand, AlgoApi.SQspiCommandParameters progVerifyCommand, string regionName)
        {
            _parms = parameters;
            _api = api;
            _verifyOnlyCommand = verifyOnlyCommand;
            _progVerifyCommand = progVerifyCommand;
            _regionName = regionName;
            Enabled = true;
            initialized = false;
        }

        /// <summary>
        /// Start a verify range and set up the device CRC for the data read back.
        /// </summary>
        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            if (initialized)
            {
                throw new ViperException(ErrorCodes.Failure, " VERIFY: BeginRange has already been called ");
            }

            initialized = true;

            // Same as the program operation, except that CrcOnRead is selected, so the result read
            // at EndRange reflects the verified data.
            _api.SetCrcLoadValue(0x00u, DutCrcMode.CrcOnRead);
        }

        /// <summary>
        /// Begin the verify process by setting up and issuing the verify command.
        /// </summary>
        /// <param name="slice">The data slice to be verified</param>
        public void BeginWrite(IMultiSlice slice)
        {
            spiApiResponse resp;
            // During a Program job the program-then-verify command is used; any other JobOperation
            // uses the verify-only command. SliceSize equals PageSize, so three of the size
            // arguments carry the same value.
            if (_parms.JobOperation == JobOperation.Program)
            {
                resp = _api.BeginVerifyData(_progVerifyCommand, slice.NumberOfSlices,
                                               _parms.PageSize, SliceSize, slice.SliceOffset, _parms.PageSize);
            }
            else
            {
                resp = _api.BeginVerifyData(_verifyOnlyCommand, slice.NumberOfSlices,
                                               _parms.PageSize, SliceSize, slice.SliceOffset, _parms.PageSize);
            }

            // A failed start of the verify command disables the CRC engine, clears the flag and
            // throws VerifyFailed with the slice offset.
            if (resp.Fail)
            {
                _api.SetCrcLoadValue(0x00u, DutCrcMode.DisableSocketCrcEngine);
                initialized = false;
                throw new ViperException(ErrorCodes.VerifyFailed, string.Format("{0} Verify: {1} - {2}", _regionName, slice.SliceOffset, resp.ResponseString));
            }
        }

        /// <summary>
        /// End the verify process. Wait for the device to complete the verify command.
        /// </summary>
        /// <param name="slice">The slice offset for the starting of the slice being verified</param>
        public void EndWrite(IMultiSlice slice)
        {

            // On failure the response text is stored in Failures first. Then any hex offsets found
            // in error fields are added to ProgrammedBytes, and only after that does it throw.
            spiApiResponse resp = _api.EndVerifyData(9000);
            if (resp.Fail)
            {
                _parms.Failures = string.Format("{0} Verify {1}", _regionName, resp.ResponseString);
                // Parsing chain: split on commas, keep pieces containing ERROR, split those on
                // colons, keep parts containing 0x, take the last space-separated token, split on
                // x and parse the last piece as hex. For example, "ERROR at: addr 0x1200" yields
                // the token 0x1200 and the value 4608.
                string[] vals = resp.ResponseString.Split(',');
                for (int i = 0; i < vals.Length; i++)
                {
                    if (vals[i].IndexOf("ERROR") >= 0)
                    {
                        string[] vals1 = vals[i].Split(':');
                        for (int j = 0; j < vals1.Length; j++)
                        {
                            if (vals1[j].IndexOf("0x") >= 0)
                            {
                                string[] val2 = vals1[j].Split(' ');
                                string[] val3 = val2[val2.Length-1].Split('x');
                                // A token after the x that is not valid hexadecimal makes
                                // uint.Parse throw FormatException, which escapes instead of the
                                // ViperException below.
                                uint byteOffset = uint.Parse(val3[val3.Length-1], System.Globalization.NumberStyles.HexNumber);
                                // Adds the failing offset minus the slice start in bytes. For
                                // example, offset 4608 with SliceOffset 2 and PageSize 256 adds
                                // 4608 - 512 = 4096.
                                _parms.ProgrammedBytes += (byteOffset - (slice.SliceOffset * _parms.PageSize));
                            }
                        }
                    }
                }
                // The CRC engine is switched off and the flag cleared, so the range must be
                // reopened with BeginRange.
                _api.SetCrcLoadValue(0x00u, DutCrcMode.DisableSocketCrcEngine);
                initialized = false;
                throw new ViperException(ErrorCodes.VerifyFailed, string.Format("{0} Verify {1}", _regionName, resp.ResponseString));
            }
            else
            {
                // A successful slice adds its full Length. ProgrammedBytes therefore keeps growing
                // over all slices and ranges, and this class never resets it.
                _parms.ProgrammedBytes += slice.Length;
            }
        }

        public void EndRange()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Same check as the program operation: the flag is cleared and the engine disabled before
        /// comparing the masked first CRC entry. An empty array only logs, and a mismatch throws
        /// InvalidSettings.
        /// </summary>
        public void EndRange(int[] rangeCrc)
        {
            if (!initialized)
            {
                throw new ViperException(ErrorCodes.Failure, " VERIFY: EndRange call without BeginRange called previously ");
            }

            initialized = false;

            long crc32 = _api.GetCrcResultRegisterValue();

           _api.SetCrcLoadValue(0x00u, DutCrcMode.DisableSocketCrcEngine);

            if (rangeCrc.Length > 0)
            {
                long expectedCrc32 = rangeCrc[0];
                expectedCrc32 &= 0xFFFFFFFF;
                if (expectedCrc32 != crc32)
                {
                    throw new ViperException(ErrorCodes.InvalidSettings, string.Format("DUT{0} - VERIFY EndRange -CRC32 ERROR: Expected CRC32 value = 0x{1:X8}, CRC32 value from chip: 0x{2:X8}", _parms.DutId, expectedCrc32, crc32));
                }
            }
            else
            {
                Logger.Info("DUT{0} - VERIFY EndRange: Write to Chip No Expected CRC32 value, CRC32 value from chip: 0x{1:X8}", _parms.DutId, crc32);
            }
        }

        /// <summary>
        /// These members return false or null and leave errors untouched.
        /// </summary>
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
    #endregion

    #region Flash BlankCheck
    /// <summary>
    /// Blank check operation. It drives the same verify commands as the verify operation while
    /// offering a one-page buffer of 0xFF as repeated source data. It keeps no range state and does
    /// no CRC work.
    /// </summary>
    [Serializable]
    public class FlashBlankCheckOperationCrc32 : IRepeatDataV3
    {
        private StdSpiAlgorithmSettings _parms;
        private AlgoFpgaApiv04 _api;
        /// <summary>
        /// One page of 0xFF bytes, filled once in the constructor and exposed as RepeatData.
        /// </summary>
        private byte[] buffer;
        private readonly AlgoApi.SQspiCommandParameters _verifyOnlyCommand;
        private readonly AlgoApi.SQspiCommandParameters _progVerifyCommand;
        private readonly string _regionName;

        public bool Optional
        {
            get { return true; }
        }

        public bool Enabled
        {
            get;
            set;
        }

        /// <summary>
        /// Reports the same Name, "Verify", as the verify operation.
        /// </summary>
        public string Name
        {
            get { return "Verify"; }
        }

        public bool ModifiesDevice
        {
            get { return false; }
        }

        public long SliceSize
        {
            get { return _parms.PageSize; }
        }

        /// <summary>
        /// Total number of bytes to blank check
        /// </summary>
        public long RepeatLength
        {
            // Always one page. The setter ignores its value, so RepeatLength cannot be changed
            // from outside.
            get { return _parms.PageSize; }
            set { }
        }

        /// <summary>
        /// Blank check buffer that should only contain blank check data values.
        /// Blank Check data values are 0xFF values.
        /// </summary>
        public byte[] RepeatData
        {
            // Returns the internal buffer itself. The setter ignores its value, so the contents
            // stay as the constructor filled them unless a caller changes the returned array.
            get { return buffer; }
            set { }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="api">Device Api to use.</param>
        /// <param name="parameters">Operation parameters</param>
        /// <param name="verifyOnlyCommand">Special verify command used to perform a verify operation</param>
        /// <param name="progVerifyCommand">Special verify command used to perform a program and then verify operation</param>
        /// <param name="regionName">Memory Region Name</param>
        public FlashBlankCheckOperationCrc32(AlgoFpgaApiv04 api, StdSpiAlgorithmSettings parameters,
                                              AlgoApi.SQspiCommandParameters verifyOnlyCommand, 
                                              AlgoApi.SQspiCommandParameters progVerifyCommand,
                                             string regionName)
        {
            _parms = parameters;
            _api = api;
            _verifyOnlyCommand = verifyOnlyCommand;
            _progVerifyCommand = progVerifyCommand;
            _regionName = regionName;
            Enabled = true;
            // The buffer length is PageSize, and the fill loop casts PageSize to int for its
            // bound. A PageSize of 0 gives an empty buffer.
            buffer = new byte[_parms.PageSize];
            // Blank Check data is always 0xFF so fill buffer with 0xFF
            for (int i = 0; i < (int)_parms.PageSize; i++)
            {
                buffer[i] = 0xFF;
            }
        }

        /// <summary>
        /// Nothing to initialize for this operation
        /// </summary>
        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
        }

        /// <summary>
        /// Begin the verify process by setting up and issuing the verify command.
        /// </summary>
        /// <param name="slice">The data slice to be verified</param>
        public void BeginWrite(IMultiSlice slice)
        {
            spiApiResponse resp;
            // Command choice matches the verify operation: the program-then-verify command during
            // a Program job, otherwise the verify-only command.
            if (_parms.JobOperation == JobOperation.Program)
            {
                resp = _api.BeginVerifyData(_progVerifyCommand, slice.NumberOfSlices,
                                               _parms.PageSize, SliceSize, slice.SliceOffset, _parms.PageSize);
            }
            else
            {
                resp = _api.BeginVerifyData(_verifyOnlyCommand, slice.NumberOfSlices,
                                               _parms.PageSize, SliceSize, slice.SliceOffset, _parms.PageSize);
            }

            // No CRC engine or flag to reset here. A failed start only throws BlankCheckFailed.
            if (resp.Fail)
            {
                throw new ViperException(ErrorCodes.BlankCheckFailed, string.Format("{0} BlankCheck: {1} - {2}", _regionName, slice.SliceOffset, resp.ResponseString));
            }
        }

        /// <summary>
        /// End the verify process. Wait for the device to complete the verify command.
        /// </summary>
        /// <param name="slice">The slice offset for the starting of the slice being verified</param>
        public void EndWrite(IMultiSlice slice)
        {

            // Unlike verify, a failure here neither records Failures nor updates ProgrammedBytes
            // before throwing.
            spiApiResponse resp = _api.EndVerifyData(9000);
            if (resp.Fail)
            {
                throw new ViperException(ErrorCodes.BlankCheckFailed, string.Format("{0} Blank Check {1}", _regionName, resp.ResponseString));
            }
        }

        /// <summary>
        /// Both EndRange overloads do nothing, so the parameterless form does not throw here,
        /// unlike in the other data operations.
        /// </summary>
        public void EndRange()
        {
        }

        public void EndRange(int[] rangeCrcs)
        {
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
    #endregion

    #region Flash Read
    /// <summary>
    /// Read operation. It copies device contents into each supplied slice buffer using the slice
    /// size of the region given to BeginRange. There is no CRC check, and EndRange(int[]) does
    /// nothing.
    /// </summary>
    [Serializable]
    internal class FlashReadOperationCrc32 : IProduceDataV3
    {
        private AlgoFpgaApiv04 _api;
        private StdSpiAlgorithmSettings _parms;
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        /// <summary>
        /// Set only by BeginRange. Read dereferences it, so BeginRange must run before the first
        /// Read.
        /// </summary>
        private IMemoryRegion _currentRegion;
        /// <summary>
        /// Byte address of the range start, used only in the BeginRange log line.
        /// </summary>
        private uint _startOffset;
        private long _pageSize;
        private readonly AlgoApi.SQspiCommandParameters _readCommand;
        private readonly string _regionName;

        public FlashReadOperationCrc32(AlgoFpgaApiv04 api, StdSpiAlgorithmSettings parameters, AlgoApi.SQspiCommandParameters readCommand, string regionName)
        {
            _api = api;
            _parms = parameters;
            _readCommand = readCommand;
            _regionName = regionName;
            _pageSize = parameters.PageSize;
            Enabled = true;
        }

        /// <summary>
        /// Read the slice data from the target DUT into the data slice.
        /// </summary>
        /// <param name="dataSlice"></param>
        public void Read(IMultiSlice dataSlice)
        {
            // Fills dataSlice.Data in place. The region's SliceSizeBytes is passed for both size
            // arguments, not _pageSize, and the wait is bounded by BusyTimeoutMs from the
            // settings.
            _api.ReadData(_readCommand, (uint)dataSlice.SliceOffset, (uint)dataSlice.NumberOfSlices,
                    (uint)_currentRegion.SliceSizeBytes, (uint)_currentRegion.SliceSizeBytes, dataSlice.Data, (uint)_parms.BusyTimeoutMs);

        }

        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            _currentRegion = region;
            // Slice index times page size, truncated to uint. For example, startSliceIndex 3 with
            // a 256-byte page gives 768, logged as 0x300.
            _startOffset = (uint)(startSliceIndex * _pageSize);
            Logger.Info("  ****   {0} Read - BeginRange**** : DUT{1} Read @ 0x{2:X} - Page Size: 0x{3:X} ",_regionName, _parms.DutId, _startOffset, _pageSize);
        }

        public void EndRange()
        {
            // Only the CRC overload is usable. This form always throws NotSupportedException.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Accepts and ignores any CRC values, so a read range is never CRC-checked.
        /// </summary>
        public void EndRange(int[] rangeCrc)
        {
        }

        /// <summary>
        /// The setter changes _pageSize, which affects SliceSize and the offset computed by the
        /// next BeginRange. It does not change the size ReadData uses, because that comes from the
        /// region.
        /// </summary>
        public long SliceSize
        {
            get { return _pageSize; }
            set { _pageSize = value; }
        }

        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public bool Optional
        {
            get { return true; }
        }

        public bool Enabled
        {
            get;
            set;
        }

        public string Name
        {
            get { return "Read"; }
        }

        public bool ModifiesDevice
        {
            get { return false; }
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
    #endregion

    #region ID_Check
    /// <summary>
    /// ID check. It resets the command interface, reads as many ID bytes as the expected ChipId
    /// holds, and throws IdCheckFailed unless status, length and every byte match. It is marked to
    /// run serially and cannot be made optional.
    /// </summary>
    [Serializable]
    public class IdCheckOperation : IRun
    {
        private IAlgoApi _api;
        private StdSpiAlgorithmSettings _parms;

        public bool Optional
        {
            get { return false; }
        }

        private bool _enabled = true;
        public bool Enabled
        {
            get
            {
                return this._enabled;
            }
            set
            {
                this._enabled = value;
            }
        }

        public string Name
        {
            get { return "ID Check"; }
        }

        public bool ModifiesDevice
        {
            get { return false; }
        }

        public bool RunSerial
        {
            get { return true; }
        }

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="api">Device Api to use.</param>
        /// <param name="parameters">Operation parameters</param>
        public IdCheckOperation(IAlgoApi api, StdSpiAlgorithmSettings parameters)
        {
            _api = api;
            _parms = parameters;
        }

        /// <summary>
        /// Verifies the device ID by reading the device and comparing with what's expected.
        /// </summary>
        public void Run()
        {
            // The command interface is reset before any ID command is sent.
            _api.ResetCommandInterface();

            /// Output ID register will return a value or 0xFF.  It will not be all 0x00.
            /// If all we get back is 0x00, that is a device ID failure or the operator has no device in the socket. 
            uint sz = (uint)_parms.ChipId.Length;
            // An empty expected ID fails before the device is touched, since it would give a
            // zero-length read and nothing to compare.
            if (sz == 0)
            {
                throw new ViperException(ErrorCodes.IdCheckFailed, "Device ID Error -  ChipId buffer is empty ");
            }
            // The read length comes from the expected ID, so a 3-byte ChipId requests exactly 3
            // bytes.
            apiResponseDetails resp = _api.ReadSpecialData(0x9F, sz, 10, 0);
            // Logged before the status check, so the raw response is recorded even when the read
            // fails.
            Logger.Info(_api.CreateStringFromBuffer("ID String: ", resp.ResponseData));
            if (resp.Status != spiApiResponseStatus.Success)
            {
                throw new ViperException(ErrorCodes.IdCheckFailed, "Device ID Error !!! ");
            }

            // A short or long reply is rejected before the byte comparison, and the actual length
            // is included in the message.
            if (resp.ResponseData.Length != sz)
            {
                throw new ViperException(ErrorCodes.IdCheckFailed, $"Device ID Error - unexpected ID length from device - {resp.ResponseData.Length} !!! ");
            }

            //Compare expected ID code read from the device...
            if (!resp.ResponseData.SequenceEqual(_parms.ChipId))
            {
                // SequenceEqual compares in order, so bytes that are present but in a different
                // order still fail. The message shows both the expected and the received buffers.
                throw new ViperException(ErrorCodes.IdCheckFailed, $"Device ID Error -  {_api.CreateStringFromBuffer("Expected: ", _parms.ChipId)} -  {_api.CreateStringFromBuffer("From Chip: ", resp.ResponseData)} !!! ");
            }
        }

        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public byte[] GetData(byte[] dat)
        {
            return null;
        }

        public byte[] PutData(byte[] dat)
        {
            return null;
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
    #endregion ID_Check

    #region Power Down
    /// <summary>
    /// Power down step. It resets the command interface and then removes Vcc and then Vio. It does
    /// not run serially.
    /// </summary>
    [Serializable]
    public class PowerDownOperation : IRun
    {
        private readonly IAlgoApi _api;
        public bool DeviceProgrammingSuccessful { get; set; }  
        public bool Optional
        {
            get { return false; }
        }

        private bool _enabled = true;
        public bool Enabled
        {
            get
            {
                return this._enabled;
            }
            set
            {
                this._enabled = value;
            }
        }

        public string Name
        {
            get { return "Power Down"; }
        }

        public bool ModifiesDevice
        {
            get { return false; }
        }

        public bool RunSerial
        {
            get { return false; }
        }

        /// <summary>
        /// The settings argument is accepted but not stored, so power down does not depend on any
        /// setting.
        /// </summary>
        public PowerDownOperation(IAlgoApi api, StdSpiAlgorithmSettings parameters)
        {
            _api = api;
        }

        /// <summary>
        /// Reset Command interface at this time.
        /// </summary>
        public void Run()
        {
            // The interface is reset while the supplies are still up, then Vcc is removed before
            // Vio.
            _api.ResetCommandInterface();
            _api.VccPowerDown();
            _api.VioPowerDown();
        }

        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public byte[] GetData(byte[] dat)
        {
            return null;
        }

        public byte[] PutData(byte[] dat)
        {
            return null;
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
    #endregion Power Down

    #region Device_PowerUp
    /// <summary>
    /// Power up step. It derives equal Vcc and Vio levels from IoVoltage, then in Run sets the
    /// optional current limits, enables the pins, raises both supplies, resets the interface and
    /// sets the clock.
    /// </summary>
    [Serializable]
    public class PowerUpOperation : IRun
    {
        private IAlgoApi _api;
        private StdSpiAlgorithmSettings _parms;

        /// <summary>
        /// Filled by the constructor and publicly settable, so a caller can override either voltage
        /// between construction and Run.
        /// </summary>
        public float VccVoltage { get;set;}
        public float VioVoltage { get;set;}

        public bool Optional
        {
            get { return false; }
        }

        private bool _enabled = true;
        public bool Enabled
        {
            get
            {
                return this._enabled;
            }
            set
            {
                this._enabled = value;
            }
        }

        public string Name
        {
            get { return "Power Up"; }
        }

        public bool ModifiesDevice
        {
            get { return false; }
        }

        public bool RunSerial
        {
            get { return true; }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="api">Device Api to use.</param>
        /// <param name="parameters">Operation parameters</param>
        public PowerUpOperation(IAlgoApi api, StdSpiAlgorithmSettings parameters)
        {
            _api = api;
            _parms = parameters;

            // Both supplies get the same level from IoVoltage. For example, Volts_18 sets Vcc and
            // Vio to 1.8. A value not listed leaves both at their default of 0.
            switch(_parms.IoVoltage)
            {
                case VoltageLevel.Volts_12:
                    {
                        VccVoltage = VioVoltage = 1.2F;
                        break;
                    }
                case VoltageLevel.Volts_18:
                    {
                        VccVoltage = VioVoltage = 1.8F;
                        break;
                    }
                case VoltageLevel.Volts_25:
                    {
                        VccVoltage = VioVoltage = 2.5F;
                        break;
                    }
                case VoltageLevel.Volts_33:
                    {
                        VccVoltage = VioVoltage = 3.3F;
                        break;
                    }
            }
        }

        public void Run()
        {
            // Over-current limits are applied first, before any pin or supply is switched on.
            if(_parms.SetOcLimit)
            {
                _api.SetOcLevel(_parms.VccLimit, _parms.VioLimit);
            }

            // turn on level shifters
            _api.SetPin(@"EX1", true);     // On-Board Power Supply enable
            // The pin writes run before VccPowerUp and VioPowerUp, so every listed pin is already
            // set when the supplies come up.
            _api.SetPin(@"EX9", true);
            _api.SetPin(@"EX11", true);
            _api.SetPin(@"EX12", true);
            _api.SetPin(@"EX18", true);    // The EX18 controls the FPGA to s processor level shifter on the V3 Monterey board

            // Setup the proper Vcc
            _api.VccPowerUp(VccVoltage);
            // Vio comes up after Vcc. The 5 ms sleep that follows holds off the interface reset
            // until both supplies have been raised.
            _api.VioPowerUp(VioVoltage);
            System.Threading.Thread.Sleep(5);

            // Reset Command interface at this time.
            _api.ResetCommandInterface();

            // Set the clock speed for the operation
            _api.ClockSpeed = _parms.ClockSpeed;

            // The clock speed is set after the interface reset. The reset pin EX17 is driven last,
            // and only for parts that have one.
            if (_parms.HasResetPin)
            {
                _api.SetPin(@"EX17", true);
            }
        }

        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public byte[] GetData(byte[] dat)
        {
            return null;
        }

        public byte[] PutData(byte[] dat)
        {
            return null;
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
    #endregion Device_Power

    #region Read_Unique_Id
    /// <summary>
    /// Reads a 16-byte unique ID with a fixed command sequence and stores a copy in UniqueId. A
    /// failed status or wrong length throws IdCheckFailed.
    /// </summary>
    [Serializable]
    public class ReadUniqueId : IRun
    {
        private IAlgoApi _api;
        private StdSpiAlgorithmSettings _parms;

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        public bool Optional
        {
            get { return true; }
        }

        public string Name
        {
            get { return "Read Unique ID"; }
        }

        public bool ModifiesDevice {
            get { return true; }
        }

        public bool RunSerial
        {
            get { return false; }
        }

        /// <summary>
        /// Set to true by the constructor.
        /// </summary>
        public bool Enabled
        {
            get;
            set;
        }

        public ReadUniqueId(IAlgoApi api, StdSpiAlgorithmSettings parms)
        {
            _api = api;
            _parms = parms;
            Enabled = true;
        }

        public void Run()
        {
            // The command bytes are sent exactly as listed, with the read length of 16 passed
            // alongside them.
            byte[] commandDetails = { 0x4B, 0x00, 0x00, 0x00, 0xFF };
            apiResponseDetails resp = _api.ReadSpecialMemory(commandDetails, 16, 4, 8, 0x01);
            // Logged before the status check, so a failed read still leaves its response in the
            // log.
            Logger.Info(_api.CreateStringFromBuffer("Unique ID from device: ", resp.ResponseData));
            if (resp.Status != spiApiResponseStatus.Success) 
            {
                throw new ViperException(ErrorCodes.IdCheckFailed, "Read Unique ID Error !!! ");
            }

            // Any length other than 16 is rejected, so the copy below always has exactly 16 source
            // bytes.
            if (resp.ResponseData.Length != 16)
            {
                throw new ViperException(ErrorCodes.IdCheckFailed, $"Read Unique ID Error - unexpected ID length from device - {resp.ResponseData.Length} !!! ");
            }
            // A new array is allocated on each run, so UniqueId does not share storage with the
            // response buffer.
            _parms.UniqueId = new byte[16];
            System.Array.Copy(resp.ResponseData, 0, _parms.UniqueId, 0, 16);
        }

        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public byte[] GetData(byte[] dat)
        {
            return null;
        }

        public byte[] PutData(byte[] dat)
        {
            return null;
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
    #endregion Read_Unique_Id
}
