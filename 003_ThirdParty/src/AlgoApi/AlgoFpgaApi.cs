#region Using_Directives

using System;
using System.Diagnostics;
using System.Threading;
using System.Text;

using DataIO.Viper.DriverInterface.Driver;

#endregion

namespace AlgoApi
{
    /// <summary>
    /// Algorithmic serial flash control creation, read/write access and interface.
    /// </summary>
    public class AlgoFpgaApi : IAlgoApi
    {

        #region Protected_Access

        /// <summary>
        /// Runtime Resgisters
        /// </summary>
        protected readonly IRegister _cmd_reg;
        protected readonly IRegister _address_in_reg;
        protected readonly IRegister _addrAndMode_WidthAndCntReg;
        protected readonly IRegister _mode_reg;
        protected readonly IRegister _clk_divisor;
        protected readonly IRegister _control_reg;
        protected readonly IRegister _dummyCntDataWidth;
        protected readonly IRegister _spi_page_count;
        protected readonly IRegister _spi_page_size;
        protected readonly IRegister _status_cmd;
        protected readonly IRegister _wren_cmd_reg;
        protected readonly IRegister _wren2_cmd_reg;
        protected readonly IRegister _verifyExpectedReg;
        protected readonly IRegister _verifyActualReg;
        protected readonly IRegister _verify_address;
        protected readonly IRegister _verifyStatusReg;
        protected readonly IRegister _manual_direction_reg;
        protected readonly IRegister _manual_data_reg;
        protected readonly IRegister _status_expected;
        protected readonly IRegister _status_finished_mask;
        protected readonly IRegister _status_error_mask;
        protected readonly IRegister _spi_read_bytes;
        protected readonly IRegister _timeout;
        protected readonly IRegister _data_read;

        protected readonly IDutData _dutData;
        protected readonly IHardwareControl _control;
        protected readonly IDut _dut;

        /// <summary>
        /// Current clk setting
        /// </summary>
        protected ClockFrequency _clock;

        /// <summary>
        /// Operation time measure support
        /// </summary>
        protected readonly Stopwatch _timer;

        /// <summary>
        /// Status check logic detects any data pattern as valid
        /// </summary>
        protected uint _addressInStatusCheck;

        /// <summary>
        /// Dual SPI Flash
        /// </summary>
        protected uint _chipSelect;

        /// <summary>
        /// Slow clocks can be generated on the EX8 pin with a normal 12_50 MHz clock setting
        /// </summary>
        protected uint _invertedClockOnEx8;

        /// <summary>
        /// Cycle between commands
        /// </summary>
        protected int _threadSleepcnt;

        /// <summary>
        /// Device Address to allow tracking in case of Verify failure
        /// </summary>
        protected long _currentDevAddress;

        #endregion

        #region FPGA_Offset_management
        protected const int _smAddressByte0 = 0;
        protected const int _smAddressByte1 = 8;
        protected const int _smAddressByte2 = 16;
        protected const int _smAddressByte3 = 24;

        protected const int _smFpgaBlankCheckEnable = 31;
        protected const int _smSkipStatusCheck = 30;
        protected const int _smDmaBypassEnable = 25;
        protected const int _smReadProvide4kBuffer = 24;
        protected const int _smStallCounterBits = 16;
        protected const int _smBlankCheckType = 14;
        protected const int _smAddressInvertedClockOnEx8 = 13;
        protected const int _smAddressInStatusCheckBit = 12;
        protected const int _smClockLlatencyBits = 8;
        protected const int _smVerifyResetBit = 7;
        protected const int _smVerifyEnableBit = 6;
        protected const int _smTransactionTypeCtrlBits = 4;
        protected const int _smCs1Cs2SelectBit = 3;
        protected const int _smResetBit = 2;
        protected const int _smWrtEnableCmdBit = 1;
        protected const int _smRdWrtBit = 0;
        #endregion

        #region Bit_Mask_Definition
        protected const int _BitCntOfOne = 1;
        protected const int _BitCntOfTwo = 2;
        protected const int _BitCntOfFour = 4;
        protected const int _BitCntOfSix = 6;
        protected const int _BitCntOfEight = 8;

        protected const uint BitSet = 1;
        protected const uint BitReset = 0;

        protected const uint StdPageOpMode = 0;
        protected const uint ManualWrtMode = 1;
        protected const uint ManualRdMode = 2;
        protected const uint ErasePageMode = 3;

        protected const uint ManualWriteMode = 0x11;
        protected const uint ManualReadMode = 0x20;

        protected const uint BitsSet0x1 = (BitSet << _BitCntOfOne) - BitSet;
        protected const uint BitsSet0x2 = 0x2;
        protected const uint BitsSet0x3 = 0x3;
        protected const uint BitsSet0x4 = 0x4;
        protected const uint BitsSet0x5 = 0x5;
        #endregion

        #region Public_Properties

        public DataBusWidth DataWidth { get; set; }

        public DataXferMode DataMode { get; set; }

        public int DmaTimeoutMs { get; set; }

        #endregion

        #region Init_Functions

        /// <summary>
        /// Default constructor to setup algorithmic serial flash control to their configurations .
        /// It instantiates FPGA.
        /// </summary>
        /// <param name="dutHardware">FPGA Runtime State Machine</param>
        /// <param name="control">FPGA API Control</param>
        /// <param name="dut">FPGA Support</param>
        /// <param name="data">DUT data buffer access</param>
        public AlgoFpgaApi(IHardware dutHardware, IHardwareControl control, IDut dut, IDutData data)
        {
            // The indices must match the layout listed in DumpFpgaRegister.
            _cmd_reg = dutHardware.GetRegister(0);
            _address_in_reg = dutHardware.GetRegister(1);
            _addrAndMode_WidthAndCntReg = dutHardware.GetRegister(2);
            _mode_reg = dutHardware.GetRegister(3);
            _clk_divisor = dutHardware.GetRegister(4);
            _control_reg = dutHardware.GetRegister(5);
            _dummyCntDataWidth = dutHardware.GetRegister(6);
            _spi_page_count = dutHardware.GetRegister(7);
            _spi_page_size = dutHardware.GetRegister(8);
            _status_cmd = dutHardware.GetRegister(9);
            _wren_cmd_reg = dutHardware.GetRegister(10);
            _wren2_cmd_reg = dutHardware.GetRegister(11);
            _verifyExpectedReg = dutHardware.GetRegister(12);
            _verifyActualReg = dutHardware.GetRegister(13);
            _verify_address = dutHardware.GetRegister(14);
            _verifyStatusReg = dutHardware.GetRegister(15);
            _manual_direction_reg = dutHardware.GetRegister(16);
            _manual_data_reg = dutHardware.GetRegister(17);
            _status_expected = dutHardware.GetRegister(18);
            _status_finished_mask = dutHardware.GetRegister(19);
            _status_error_mask = dutHardware.GetRegister(20);
            _spi_read_bytes = dutHardware.GetRegister(21);
            _timeout = dutHardware.GetRegister(22);
            _data_read = dutHardware.GetRegister(23);
            _dutData = data;
            _dut = dut;
            _control = control;

            DataWidth = DataBusWidth.Bit1;
            DataMode = DataXferMode.Sdr;
            // The setter writes hardware, so it must follow the register fetches above.
            ClockSpeed = ClockFrequency.Mhz6;

            DmaTimeoutMs = 1000;
            _threadSleepcnt = 1;
            _addressInStatusCheck = BitReset;
            _chipSelect = BitReset;
            _invertedClockOnEx8 = BitReset;
            _timer = new Stopwatch();

            // Runs last, after _chipSelect and the option fields are set, because it writes them
            // to the control register.
            ResetCommandInterface();
        }
        #endregion

        #region Basic_Transaction_Primitives_1-Bit_Command_Wdith

        /// <summary>
        /// Send command by writing to different registers in FPGA.
        /// </summary>
        /// <param name="statusValue">Status value from FPGA register.</param>
        /// <param name="command">Spi flash command code.</param>
        /// <param name="address">Address of spi flash memory.</param>
        /// <param name="addressByteCount">Number of address phase clocks.</param>
        /// <param name="delay">Operation delay time.</param>
        public bool SendCommand(out uint statusValue, byte command, uint address = 0, uint addressByteCount = 0, int delay = 0)
        {
            _spi_page_count.Write(BitReset);
            _spi_page_size.Write(BitReset);
            _spi_read_bytes.Write(BitReset);
            // This clears bits 0–5, selecting standard mode and read, while keeping the
            // chip-select bit.
            _control_reg.WriteBitMask(BitReset | _chipSelect, _smRdWrtBit, _BitCntOfSix);
            _address_in_reg.Write(address);
            // 0x0100_0100 sets address width 1 at bit 8 and mode width 1 at bit 24. The low bits
            // carry the address byte count.
            _addrAndMode_WidthAndCntReg.Write(0x0100_0100 | addressByteCount);
            // 0x101 means command and data width 1 with no dummy cycles.
            _dummyCntDataWidth.Write(0x101);
            _cmd_reg.Write(command);

            if (WaitForSmNotBusyStatus(10U, out statusValue))
            {
                Console.WriteLine($"  SendCommand() ERROR  0x{statusValue:X}");
                // Returns true on failure, matching WaitForSmNotBusyStatus. A nonzero delay is
                // skipped on failure.
                return true;
            }

            if (delay != 0)
                Thread.Sleep(delay);

            return false;
        }
        #endregion

        #region Basic_Transaction_Primitives_x-Bit_Command_Wdith

        public bool SendCommandFlexWidth(out uint statusValue, byte command, uint address, uint addressByteCount, DataBusWidth busWidth, int delay)
        {
            _spi_page_count.Write(BitReset);
            _spi_page_size.Write(BitReset);
            _spi_read_bytes.Write(BitReset);
            _control_reg.WriteBitMask(BitReset | _chipSelect, _smRdWrtBit, _BitCntOfSix);
            _address_in_reg.Write(address);


            uint temp = 0;
            // The low 4 bits of busWidth are used for the command, data and address phases. The
            // mode width stays fixed at 1.
            temp |= 0x0F00 & (((uint)busWidth) << 8);
            temp |= 0x000F & ((uint)busWidth);
            _dummyCntDataWidth.Write(temp);

            temp = 0x0100_0000 | addressByteCount;
            temp |= 0x0F00 & (((uint)busWidth) << 8);
            _addrAndMode_WidthAndCntReg.Write(temp);

            _cmd_reg.Write(command);
            if (WaitForSmNotBusyStatus(10U, out statusValue))
            {
                Console.WriteLine($"  SendCommand() ERROR  0x{statusValue:X}");
                return true;
            }

            if (delay != 0)
                Thread.Sleep(delay);

            return false;
        }
        #endregion

        #region Basic_Transaction_Primitives_Runtime_Status_check_Active

        /// <summary>
        /// Command active check logic
        /// </summary>
        public bool WaitForSmNotBusyStatus(uint initTimeoutMs, out uint statusValue)
        {
            // Returns true on timeout and false once the state machine is idle or flagged.
            // statusValue always holds the last status read.
            _timer.Restart();

            do
            {
                // Check if transaction has finished, if finished a done bit will be returned
                statusValue = _verifyStatusReg.Read();
                // The loop stops when the low 3 busy bits are all zero, or when bit 3 (state
                // machine timeout) or bit 4 (device error) is set. A flagged error is not a
                // timeout here; EndVerifyData tells them apart.
                if (((statusValue & 0x7) == BitReset) || ((statusValue & 0x18) != BitReset))
                {
                    break;
                }

                // Check for timeout - measuring ms that a status check is failing.
                if (_timer.ElapsedMilliseconds > initTimeoutMs)
                {
                    _timer.Stop();
                    return true;
                }

                // Short waits, such as the 10 ms used by SendCommand, poll without sleeping.
                // Longer ones yield _threadSleepcnt ms per poll, so they can overrun the limit by
                // up to one sleep.
                if (initTimeoutMs > 10)
                    Thread.Sleep(_threadSleepcnt);      //added for performance.

            } while (true);

            _timer.Stop();

            return false; //no error
        }
        #endregion

        #region Basic_Transaction_Primitives_Device_Erase

        /// <summary>
        /// Erase memory addresses.
        /// </summary>
        /// <param name="command">spi flash command code.</param>
        /// <param name="numberOfPages">Number of pages of memory to be erased.</param>
        /// <param name="pageLength">Page size in bytes of memory to be erased.</param>
        /// <param name="address">Start address of memory to be erased.</param>
        public spiApiResponse EraseDevice(SQspiCommandParameters command, uint numberOfPages, uint pageLength, uint address)
        {
            var result = new spiApiResponse
            {
                Fail = false
            };
            if (pageLength % 0x4 != 0)
            {
                result.Fail = true;
                result.ResponseString = $"AlgoFpgaApi only supports page lengths of modulo of 4 bytes";
                return result;
            }

            ResetCommandInterface();

            _status_cmd.Write(command.StatusCheckCmd);         // Runtime State Machine - Status cmd set for check
            _wren_cmd_reg.Write(command.WriteEnableCmd);          // Runtime State Machine - WREN cmd set for check
            _status_expected.Write(command.StatusCheckExp);        // Runtime State Machine - WrtEnable Status expected for check
            _status_finished_mask.Write(command.StatusCheckMask);      // Runtime State Machine - Busy Mask applied for check
            _status_error_mask.Write(command.StatusCheckError);       // Runtime State Machine - Error Mask applied for check

            // Dummy count is limited to 4 bits here, 0–15.
            uint temp = 0xF0000 & (command.Dummy << 16);
            temp |= 0xF00 & (command.CmdBusWidth << 8);
            temp |= 0x00F & (command.DataBusWidth);
            _dummyCntDataWidth.Write(temp);

            temp = 0x01000000 | command.AddressByteCount;
            temp |= 0xF00 & (command.AddrBusWidth << 8);
            _addrAndMode_WidthAndCntReg.Write(temp);

            _address_in_reg.Write(address);

            _spi_page_count.Write(numberOfPages);     // Erase full device - not currently - Memory command sent till all set
            _spi_page_size.Write(pageLength);      //
            _spi_read_bytes.Write(BitReset);      //

            _control_reg.WriteBitMask(0, _smVerifyEnableBit, _BitCntOfOne);
            _control_reg.WriteBitMask(BitSet, _smRdWrtBit, _BitCntOfOne);
            _control_reg.WriteBitMask(BitSet, _smWrtEnableCmdBit, _BitCntOfOne);
            // Transaction type 3, the same value as ErasePageMode.
            _control_reg.WriteBitMask(BitsSet0x3, _smTransactionTypeCtrlBits, _BitCntOfTwo);
            _cmd_reg.Write(command.Instruction);

            // This starts the erase without waiting. The caller must poll with EndVerifyData to
            // learn the outcome.
            return result;
        }
        #endregion

        #region Basic_Transaction_Primitives_WriteRegister

        /// <summary>
        /// Write value into register.
        /// </summary>
        /// <param name="value">Value to be written in register.</param>
        /// <param name="command">spi flash command code.</param>
        public spiApiResponse WriteRegister(SQspiCommandParameters command, uint value, uint byteCount)
        {
            ResetCommandInterface();
            _status_cmd.Write(command.StatusCheckCmd);         // Runtime State Machine - Status cmd set for check
            _wren_cmd_reg.Write(command.WriteEnableCmd);          // Runtime State Machine - WREN cmd set for check
            _status_expected.Write(command.StatusCheckExp);        // Runtime State Machine - WrtEnable Status expected for check
            _status_finished_mask.Write(command.StatusCheckMask);      // Runtime State Machine - Busy Mask applied for check
            _status_error_mask.Write(command.StatusCheckError);       // Runtime State Machine - Error Mask applied for check

            _dummyCntDataWidth.Write(0x0101);

            _addrAndMode_WidthAndCntReg.Write(0x0100_0100 | byteCount);

            // The register value is sent as the address phase, using byteCount address bytes.
            _address_in_reg.Write(value);

            _spi_page_count.Write(BitsSet0x1);     // Erase full device - not currently - Memory command sent till all set
            _spi_page_size.Write(BitReset);      //
            _spi_read_bytes.Write(BitReset);      //

            _control_reg.WriteBitMask(0, _smVerifyEnableBit, _BitCntOfOne);
            _control_reg.WriteBitMask(BitSet, _smRdWrtBit, _BitCntOfOne);
            _control_reg.WriteBitMask(BitSet, _smWrtEnableCmdBit, _BitCntOfOne);
            _control_reg.WriteBitMask(BitReset, _smTransactionTypeCtrlBits, _BitCntOfTwo);  //standard command
            _cmd_reg.Write(command.Instruction);

            // Waits up to 20000 ms for the write and its status polling to complete.
            return EndVerifyData(20000);
        }

        /// <summary>
        /// Write value into register.
        /// 
        /// 
        /// Bit - Reg 4-5
        /// ADDR0 - 31-0
        /// Mode  - 39-32 (NOTE: byteCount valid values 0/8/16/24)
        /// AddrCnt3 - 40-39
        /// AddrType4 - 44-41
        /// 
        /// ModetCnt6 - 47-45
        /// ModeChain7 - 48
        /// ModeType8 - 52-49
        /// 
        /// DUMMYcNT9 - 58-53
        /// CMDType10 - 62-59
        /// DATAType11 - 66-63
        /// WREN0 - 74-67
        /// WREN1 - 82-75
        /// 
        /// cmd 90-83
        /// 
        /// </summary>
        /// <param name="command"></param>
        /// <param name="value1">Value to be written in register.</param>
        /// <param name="value2">Value to be written in register.</param>
        /// <param name="byteCount">Number of bytes to be written in register.</param>
        public spiApiResponse WriteRegister(SQspiCommandParameters command, uint value1, uint value2, uint byteCount)
        {
            //byteCount valid values 1/2/3/4/5

            uint AddrCnt = byteCount;
            uint ModeCnt = 0;

            if (byteCount >= 4)
            {
                AddrCnt = _BitCntOfFour;
                // With 4 or more bytes, 4 go to the address phase and the rest to the mode phase.
                // The mode count is placed at bit 16, the mode count field. Example: byteCount 5
                // gives AddrCnt 4 and ModeCnt 0x1_0000.
                ModeCnt = byteCount - _BitCntOfFour;
                ModeCnt <<= _smStallCounterBits;
            }

            ResetCommandInterface();

            _status_cmd.Write(command.StatusCheckCmd);         // Runtime State Machine - Status cmd set for check
            _wren_cmd_reg.Write(command.WriteEnableCmd);          // Runtime State Machine - WREN cmd set for check
            _status_expected.Write(command.StatusCheckExp);        // Runtime State Machine - WrtEnable Status expected for check
            _status_finished_mask.Write(command.StatusCheckMask);      // Runtime State Machine - Busy Mask applied for check
            _status_error_mask.Write(command.StatusCheckError);       // Runtime State Machine - Error Mask applied for check

            // Dummy Count, Command Bus, Data Bus Width
            // dummyCnt9 - 58-53
            // CMDType10 - 62-59
            // DATAType11 - 66-63
            uint temp = 0xFFFF0000 & (command.Dummy << 16);
            temp |= 0xF00 & (command.CmdBusWidth << 8);
            temp |= 0x00F & (command.DataBusWidth);
            _dummyCntDataWidth.Write(temp);

            // Address and Mode count, and associated width
            // AddrCnt3 - 40-39
            // AddrType4 - 44-41
            // ModetCnt6 - 47-45
            // ModeType8 - 52-49
            temp = (AddrCnt | ModeCnt);
            temp |= 0xF00 & (command.AddrBusWidth << 8);
            // The mode phase uses the same bus width as the address phase.
            temp |= 0x0F00_0000 & (command.AddrBusWidth << 24);
            _addrAndMode_WidthAndCntReg.Write(temp);

            // Setup Address and Mode fields.
            _address_in_reg.Write(value1);
            // value2 supplies the mode bytes sent after the 4 address bytes of value1.
            _mode_reg.Write(value2);

            _spi_page_count.Write(BitsSet0x1);     // Erase full device - not currently - Memory command sent till all set
            _spi_page_size.Write(BitReset);      //
            _spi_read_bytes.Write(BitReset);      //

            _control_reg.WriteBitMask(0, _smVerifyEnableBit, _BitCntOfOne);
            _control_reg.WriteBitMask(BitSet, _smRdWrtBit, _BitCntOfOne);
            _control_reg.WriteBitMask(BitSet, _smWrtEnableCmdBit, _BitCntOfOne);
            _control_reg.WriteBitMask(BitReset, _smTransactionTypeCtrlBits, _BitCntOfTwo);  //standard command
            _cmd_reg.Write(command.Instruction);


            return EndVerifyData(20000);
        }
        #endregion

        #region Basic_Transaction_Primitives_Enhanced_Lower_Level_Functions

        /// <summary>
        /// Write data into memory address.
        /// </summary>
        /// <param name="command"></param>
        /// <param name="numberOfPages">Number of pages to be written.</param>
        /// <param name="pageLength">Size of memory page of spi flash.</param>
        /// <param name="sliceoffset">Start offset of memory in pages.</param>
        public spiApiResponse BeginWriteData(SQspiCommandParameters command, long numberOfPages, long pageLength, long sliceoffset)
        {
            var result = new spiApiResponse
            {
                Fail = false
            };
            // Kept so that EndVerifyData can report mismatch addresses in absolute bytes. Example:
            // pageLength 256 and sliceoffset 16 give 0x1000.
            _currentDevAddress = pageLength * sliceoffset;
            var address = (uint)(pageLength * sliceoffset);
            // Products above 32 bits are truncated by the uint casts. Example: 16 pages of 256
            // bytes give a length of 4096.
            var length = (uint)(pageLength * numberOfPages);



            // The length check comes before any register write, so a rejected call leaves the
            // hardware untouched.
            if (pageLength % 0x4 != 0)
            {
                result.Fail = true;
                result.ResponseString = $"AlgoFpgaApi only supports page lengths of modulo of 4 bytes";
                return result;
            }

            ResetCommandInterface();

            _status_cmd.Write(command.StatusCheckCmd);         // Runtime State Machine - Status cmd set for check
            _wren_cmd_reg.Write(command.WriteEnableCmd);          // Runtime State Machine - WREN cmd set for check
            _status_expected.Write(command.StatusCheckExp);        // Runtime State Machine - WrtEnable Status expected for check
            _status_finished_mask.Write(command.StatusCheckMask);      // Runtime State Machine - Busy Mask applied for check
            _status_error_mask.Write(command.StatusCheckError);       // Runtime State Machine - Error Mask applied for check

            // Dummy Count, Command Bus, Data Bus Width
            // dummyCnt9 - 58-53
            // CMDType10 - 62-59
            // DATAType11 - 66-63
            uint temp = 0xF0000 & (command.Dummy << 16);
            temp |= 0xF00 & (command.CmdBusWidth << 8);
            temp |= 0x00F & (command.DataBusWidth);
            _dummyCntDataWidth.Write(temp);

            // Address and Mode count, and associated width
            // AddrCnt3 - 40-39
            // AddrType4 - 44-41
            // ModetCnt6 - 47-45
            // ModeType8 - 52-49
            temp = 0x01000000 | command.AddressByteCount;
            temp |= 0xF00 & (command.AddrBusWidth << 8);
            _addrAndMode_WidthAndCntReg.Write(temp);

            _address_in_reg.Write(address);
            _spi_page_count.Write((uint)numberOfPages);       // Program Number of Pages per Cmd_issue
            _spi_page_size.Write((uint)pageLength);        //
            _spi_read_bytes.Write(length);       //Total Bytes to be written 

            _control_reg.WriteBitMask(0, _smVerifyEnableBit, _BitCntOfOne);
            _control_reg.WriteBitMask(BitSet, _smRdWrtBit, _BitCntOfOne);
            _control_reg.WriteBitMask(BitSet, _smWrtEnableCmdBit, _BitCntOfOne);
            _control_reg.WriteBitMask(BitReset, _smTransactionTypeCtrlBits, _BitCntOfTwo);  //standard command
            _cmd_reg.Write(command.Instruction);
            return result;
        }

        /// <summary>
        /// Read memory address for verification 
        /// </summary>
        /// <param name="command"></param>
        /// <param name="numberOfPages"></param>
        /// <param name="pageLength"></param>
        /// <param name="sliceSizeByte"></param>
        /// <param name="sliceoffset"></param>
        public spiApiResponse BeginVerifyData(SQspiCommandParameters command, long numberOfPages, long pageLength, long sliceSizeByte, long sliceoffset)
        {
            var result = new spiApiResponse
            {
                Fail = false
            };

            // The verify base uses sliceSizeByte rather than pageLength, so it must match the
            // slice layout the write used.
            _currentDevAddress = sliceSizeByte * sliceoffset;
            var address = (uint)(sliceSizeByte * sliceoffset);

            if (pageLength % 0x4 != 0)
            {
                result.Fail = true;
                result.ResponseString = $"AlgoFpgaApi only supports page lengths of modulo of 4 bytes";
                return result;
            }

            // No status commands are written here, so verify runs with the defaults restored by
            // this reset.
            ResetCommandInterface();

            uint temp = 0xFFFF0000 & (command.Dummy << 16);
            temp |= 0xF00 & (command.CmdBusWidth << 8);
            temp |= 0x00F & (command.DataBusWidth);
            _dummyCntDataWidth.Write(temp);

            // Address and Mode count, and associated width
            // AddrCnt3 - 40-39
            // AddrType4 - 44-41
            // ModetCnt6 - 47-45
            // ModeType8 - 52-49
            temp = command.AddressByteCount;
            temp |= 0xF00 & (command.AddrBusWidth << 8);
            // The mode byte count is 4 bits at bit 16. The mode width at bit 24 follows the
            // address width.
            temp |= 0x0F0000 & (command.ModeByteCount << 16);
            temp |= 0x0F00_0000 & (command.AddrBusWidth << 24);
            _addrAndMode_WidthAndCntReg.Write(temp);

            _mode_reg.Write(command.ModeValue);
            _address_in_reg.Write(address);
            _spi_page_count.Write((uint)numberOfPages);       // Verify Number of Pages per Cmd_issue
            _spi_page_size.Write((uint)pageLength);        //

            // Bit 0 is cleared for read; verify compares the incoming data in the state machine.
            _control_reg.WriteBitMask(0, _smRdWrtBit, _BitCntOfOne);
            _control_reg.WriteBitMask(BitSet, _smVerifyEnableBit, _BitCntOfOne);
            _control_reg.WriteBitMask(BitReset, _smTransactionTypeCtrlBits, _BitCntOfTwo);  //standard command
            // Like the other Begin* methods, this only starts the operation; EndVerifyData must
            // follow.
            _cmd_reg.Write(command.Instruction);

            return result;
        }

        /// <summary>
        /// NOTE - Stop case consideration for time >> 8s if data does not match(for testing)
        /// </summary>
        public spiApiResponse EndVerifyData(uint timeout)
        {
            var result = new spiApiResponse
            {
                Fail = false
            };

            bool ret = WaitForSmNotBusyStatus(timeout, out uint value);

            // The raw status is returned even on success, so callers can inspect it.
            result.ResponseValue = value;
            if (ret == true)
            {
                result.Fail = true;
                result.ResponseString = $"Time out ERROR (8s) - reduce the MAX sub-range size in the region definition";
            }
            else
            {
                // Bit 31 of the status marks a verify mismatch. Checks run in order of precedence:
                // host timeout, mismatch, device error (0x10), state machine timeout (0x8).
                if ((value & (BitSet << _smFpgaBlankCheckEnable)) == (BitSet << _smFpgaBlankCheckEnable))
                {
                    uint address = _verify_address.Read();
                    uint expected = _verifyExpectedReg.Read();
                    uint actual = _verifyActualReg.Read();
                    result.Fail = true;
                    // The verify address counts 32-bit words, so it is scaled by 4 and offset by
                    // the base set in BeginWriteData/BeginVerifyData. Example: word 0x10 with base
                    // 0x1000 gives bytes 0x1040 to 0x1043.
                    long value32AddressOffset = (2 * 2 * address) + _currentDevAddress;     //4 bytes 
                    result.ResponseString = $"ERROR at Byte address range: 0x{value32AddressOffset + 3:X} to 0x{value32AddressOffset:X}, Expected: 0x{expected:X8}, Actual: 0x{actual:X8} ";
                }
                else if ((value & 0x10) == 0x10)
                {
                    uint lastData = _data_read.Read();
                    result.Fail = true;
                    result.ResponseString = $"State machine detected Device ERROR Bit is set - last Data from Chip {lastData:X} ";
                }
                else if ((value & 0x8) == 0x8)
                {
                    uint lastData = _data_read.Read();
                    result.Fail = true;
                    result.ResponseString = $"State machine Timeout ERROR - last Data from Chip {lastData:X} ";
                }
            }
            return result;
        }

        /// <summary>
        /// Read data from memory and put it into a buffer to be sent to data pc.
        /// </summary>
        /// <param name="command">spi flash command code.</param>
        /// <param name="memorySliceOffSet">Start address of memory to be read from.</param>
        /// <param name="numberOfSlices">Number of pages to read at once.</param>
        /// <param name="pageSize">Size of page of memory to be read.</param>
        /// <param name="data">Buffer to save data.</param>
        public spiApiResponse ReadData(SQspiCommandParameters command, uint memorySliceOffSet, uint numberOfSlices, uint pageSize, byte[] data, uint timeout)
        {
            var result = new spiApiResponse
            {
                Fail = false
            };

            // Rejected before any hardware access, like the other page-length checks.
            if (pageSize % 0x4 != 0)
            {
                result.Fail = true;
                result.ResponseString = "Error in expected modulo of page size";
                return result;
            }

            ResetCommandInterface();

            uint temp = 0xFFFF0000 & (command.Dummy << 16);
            temp |= 0xF00 & (command.CmdBusWidth << 8);
            temp |= 0x00F & (command.DataBusWidth);
            _dummyCntDataWidth.Write(temp);

            // setup address and mode parameters
            temp = command.AddressByteCount;                // bytes
            temp |= 0xF00 & (command.AddrBusWidth << 8);    // bus width, 1, 2, 4
            temp |= 0x0F0000 & (command.ModeByteCount << 16);   // bytes
            temp |= 0x0F00_0000 & (command.AddrBusWidth << 24); // bus width, 1, 2, 4
            _addrAndMode_WidthAndCntReg.Write(temp);
            _mode_reg.Write(command.ModeValue);

            // setup total timeout value
            _timeout.Write(8000000);

            // setup offset
            _address_in_reg.Write(memorySliceOffSet * pageSize);
            _spi_page_size.Write(pageSize);         //
            // The start address is memorySliceOffSet × pageSize in bytes. Example: offset 4 with
            // 256-byte pages starts at 0x400.
            _spi_page_count.Write(numberOfSlices);      // Read 16 pages each Cmd_issue, 128 max for 4K page

            _spi_read_bytes.Write(BitReset);
            // Clearing bits 0–1 selects read with no write-enable command.
            _control_reg.WriteBitMask(0, _smRdWrtBit, _BitCntOfTwo);
            _control_reg.WriteBitMask(BitReset, _smTransactionTypeCtrlBits, _BitCntOfTwo);          // Treat as a standard command
            // ResetCommandInterface clears this bit, so it is set for every ReadData call.
            _control_reg.WriteBitMask(BitSet, _smReadProvide4kBuffer, _BitCntOfOne);      // 4k Buffer to Host across many reads

            // Lets the configuration settle before the command starts the transfer.
            Thread.Sleep(_threadSleepcnt);
            _cmd_reg.Write(command.Instruction);

            // Read data from DMA port into buffer
            _dutData.ReadFromDut(_dut.Id, data);

            return result;
        }

        /// <summary>
        /// Configure the DutData buffer with the data to be send to memory
        /// </summary>
        /// <param name="dataLength">Length of data that will be programmed into Memory</param>
        /// <param name="data">Buffer with data that will be programmed into Memory</param>
        public void SetTargetData(long dataLength, byte[] data)
        {
            _dutData.WriteToDuts(new int[] { _dut.Id }, data, (int)dataLength);
        }
        #endregion

        #region Basic_Transaction_Primitives_Special_Data_Command

        /// <summary>
        /// Read spi flash data which has low sampling rate.
        /// </summary>
        /// <param name="command">spi flash command.</param>
        /// <param name="dataLength">Length of data to be read.</param>
        /// <param name="timeout">Operation timeout value.</param>
        /// <param name="delay">Operation delay value.</param>
        public apiResponseDetails ReadSpecialData(byte command, uint dataLength, uint timeout, int delay = 0)
        {
            var response = new apiResponseDetails();
            response.Status = spiApiResponseStatus.Success;      // set to read
            response.ResponseData = new byte[dataLength];

            if (delay != 0)
                Thread.Sleep(delay);

            _spi_page_count.Write(BitsSet0x1);        // Software Reset
            _spi_page_size.Write(BitsSet0x1);
            _address_in_reg.Write(BitReset);
            _addrAndMode_WidthAndCntReg.Write(0x0100_0100);
            _dummyCntDataWidth.Write(0x101);

            // Chip select is driven by software for the whole manual sequence. EX2 is used when
            // the second flash is selected, otherwise EX1. It must be released on the same pin at
            // the end.
            ChipSelectPin(false, _chipSelect == 8 ? 2 : 1);
            // 0x11 sets the read/write bit and transaction type 1 (manual write). 0x20 below
            // selects type 2 (manual read). _chipSelect (0 or 8) keeps bit 3 on the selected
            // flash.
            _control_reg.WriteBitMask(ManualWriteMode | _chipSelect, _smRdWrtBit, _BitCntOfSix);       // Manual Write Mode
            _cmd_reg.Write(command);
            WaitForSmNotBusyStatus(timeout, out uint statusValue);

            _control_reg.WriteBitMask(ManualReadMode | _chipSelect, _smRdWrtBit, _BitCntOfSix);    // Manual Read Mode
            // Each pass reads 4 bytes. The last pass copies only the remainder, for example
            // dataLength 6 copies 4 then 2. A dataLength of 0 still sends the command but reads
            // nothing.
            for (uint i = 0; i < dataLength; i += 4)
            {
                _spi_page_size.Write(BitsSet0x4);
                // In manual read mode, each write to the command register starts a transfer of the
                // 4 bytes set as page size.
                _cmd_reg.Write(command);

                WaitForSmNotBusyStatus(timeout, out statusValue);

                uint temp = _data_read.Read();      // get data
                // The reverse and the MSB-first split together put the register's low byte first.
                // Example: 0x44332211 yields 11 22 33 44.
                byte[] data = ToArray(ReverseEndian(temp));
                Array.Copy(data, 0, response.ResponseData, i, (dataLength - i <= 4) ? dataLength - i : 4);

            }

            ChipSelectPin(true, _chipSelect == 8 ? 2 : 1);
            _control_reg.WriteBitMask(BitReset | _chipSelect, _smRdWrtBit, _BitCntOfSix);         // Internal Cmd_issue Mode 

            return response;
        }

        /// <summary>
        /// Read spi flash data which has low sampling rate.
        /// </summary>
        /// <param name="command">spi flash command.</param>
        /// <param name="dataLength">Length of data to be read.</param>
        /// <param name="timeout">Operation timeout value.</param>
        /// <param name="delay">Operation delay value.</param>
        public apiResponseDetails ReadSpecialData(SQspiCommandParameters command, uint dataLength, uint timeout, int delay)
        {
            var response = new apiResponseDetails();
            response.Status = spiApiResponseStatus.Success;      // set to read
            response.ResponseData = new byte[dataLength];

            if (delay != 0)
                Thread.Sleep(delay);

            _spi_page_count.Write(BitsSet0x1);        // Software Reset
            _spi_page_size.Write(BitsSet0x1);
            _address_in_reg.Write(BitReset);

            // setup dummy parameters
            uint temp = 0xF0000 & (command.Dummy << 16);
            temp |= 0xF00 & (command.CmdBusWidth << 8);
            temp |= 0x00F & (command.DataBusWidth);
            _dummyCntDataWidth.Write(temp);

            // Setup Address Parameters
            temp = 0x01000000 | command.AddressByteCount;
            temp |= 0xF00 & (command.AddrBusWidth << 8);
            _addrAndMode_WidthAndCntReg.Write(temp);

            ChipSelectPin(false, _chipSelect == 8 ? 2 : 1);
            _control_reg.WriteBitMask(ManualWriteMode | _chipSelect, _smRdWrtBit, _BitCntOfSix);       // Manual Write Mode
            _cmd_reg.Write(command.Instruction);
            WaitForSmNotBusyStatus(timeout, out uint statusValue);

            _control_reg.WriteBitMask(ManualReadMode | _chipSelect, _smRdWrtBit, _BitCntOfSix);    // Manual Read Mode
            for (uint i = 0; i < dataLength; i += 4)
            {
                _spi_page_size.Write(BitsSet0x4);
                _cmd_reg.Write(command.Instruction);

                WaitForSmNotBusyStatus(timeout, out statusValue);

                temp = _data_read.Read();      // get data
                byte[] data = ToArray(ReverseEndian(temp));
                Array.Copy(data, 0, response.ResponseData, i, (dataLength - i <= 4) ? dataLength - i : 4);

            }

            ChipSelectPin(true, _chipSelect == 8 ? 2 : 1);
            _control_reg.WriteBitMask(BitReset | _chipSelect, _smRdWrtBit, _BitCntOfSix);         // Internal Cmd_issue Mode 

            return response;
        }

        /// <summary>
        /// Read SD card memory using manual mode. Used when Algo FPGA is not setup to do quad or dual operation.
        /// </summary>
        /// <param name="command">command or commands to be sent before reading memory.</param>
        /// <param name="dataLength">Length of information to be read from card.</param>
        /// <param name="timeout">Time to wait for while attempting to read.</param>
        /// <param name="delay">Amount of time to wait before beginning to read.</param>
        public apiResponseDetails ReadSpecialMemory(byte[] command, uint dataLength, uint timeout, int delay, uint width)
        {
            var response = new apiResponseDetails();
            response.Status = spiApiResponseStatus.Success;
            response.ResponseData = new byte[dataLength];

            if (delay != 0)
                Thread.Sleep(delay);

            _spi_page_count.Write(BitsSet0x1);        // Software Reset
            _spi_page_size.Write(BitsSet0x1);
            _address_in_reg.Write(BitReset);

            // setup dummy parameters
            uint temp = 0;
            // The same width is used for command, data, address and mode phases. There are no
            // dummy cycles and no address bytes.
            temp |= 0xF00 & (width << 8);
            temp |= 0x00F & (width);
            _dummyCntDataWidth.Write(temp);

            // Setup Address Parameters
            temp = 0x0F000000 & (width << 24);
            temp |= 0xF00 & (width << 8);
            _addrAndMode_WidthAndCntReg.Write(temp);

            ChipSelectPin(false, _chipSelect == 8 ? 2 : 1);
            _control_reg.WriteBitMask(ManualWriteMode | _chipSelect, _smRdWrtBit, _BitCntOfSix);       // Manual Write Mode
            foreach (byte cmd in command)
            {
                _cmd_reg.Write(cmd);
                WaitForSmNotBusyStatus(timeout, out uint statusValue);
            }

            _control_reg.WriteBitMask(ManualReadMode | _chipSelect, _smRdWrtBit, _BitCntOfSix);    // Manual Read Mode
            for (uint i = 0; i < dataLength; i += 4)
            {
                _spi_page_size.Write(BitsSet0x4);
                // The command byte is sent first, then 0xFF is clocked for each 4-byte read.
                _cmd_reg.Write(0xFF);

                WaitForSmNotBusyStatus(timeout, out uint statusValue);

                temp = _data_read.Read();      // get data
                byte[] data = ToArray(ReverseEndian(temp));
                Array.Copy(data, 0, response.ResponseData, i, (dataLength - i <= 4) ? dataLength - i : 4);
            }

            ChipSelectPin(true, _chipSelect == 8 ? 2 : 1);
            _control_reg.WriteBitMask(BitReset | _chipSelect, _smRdWrtBit, _BitCntOfSix);         // Internal Cmd_issue Mode 

            return response;
        }

        /// <summary>
        /// Write flash using manual mode. Used when Algo FPGA is not setup to do quad or dual operation.
        /// </summary>
        /// <param name="command">command or commands to be sent before writing memory.</param>
        /// <param name="data">Information to be written to card.</param>
        /// <param name="timeout">Time to wait for memory write command to complete.</param>
        /// <param name="delay">Amount of time to wait after writing.</param>
        public spiApiResponse WriteSpecialMemory(byte[] command, byte[] data, uint timeout, int delay)
        {
            var result = new spiApiResponse
            {
                Fail = false
            };

            _spi_page_count.Write(BitsSet0x1);        // Software Reset
            _spi_page_size.Write(BitsSet0x1);
            _address_in_reg.Write(BitReset);
            _addrAndMode_WidthAndCntReg.Write(0x0100_0100);
            _dummyCntDataWidth.Write(0x101);

            ChipSelectPin(false, _chipSelect == 8 ? 2 : 1);
            _control_reg.WriteBitMask(ManualWriteMode | _chipSelect, _smRdWrtBit, _BitCntOfSix);       // Manual Write Mode

            foreach (byte cmd in command)
            {
                _cmd_reg.Write(cmd);
                WaitForSmNotBusyStatus(timeout, out uint statusValue);
            }

            // With null or empty data, only the command bytes are sent.
            if (data != null && data.Length != 0)
            {
                foreach (byte dat in data)
                {
                    // Each data byte is a separate manual transfer that is waited on, so long
                    // buffers are slow.
                    _cmd_reg.Write(dat);
                    WaitForSmNotBusyStatus(timeout, out uint statusValue);
                }
            }

            ChipSelectPin(true, _chipSelect == 8 ? 2 : 1);
            _control_reg.WriteBitMask(BitReset | _chipSelect, _smRdWrtBit, _BitCntOfSix);         // Internal Cmd_issue Mode 

            // The delay runs after chip select is released, giving the device time to finish.
            if (delay != 0)
                Thread.Sleep(delay);

            return result;
        }
        #endregion

        #region Basic_Transaction_Primitives_Pin_Interface_Control

        /// <summary>
        /// Setting pin state of FPGA.
        /// </summary>
        /// <param name="pinName">Pin name to set.</param>
        /// <param name="pinValue">Pin state to set.</param>
        public void SetPin(string pinName, bool pinValue)
        {
            var pin = _control.PinResources.Find(x => x.PinName == pinName);

            if (pin != null)
                pin.SetPin(_dut, _control, pinValue);
            else
                Console.WriteLine($"DUT{_dut.Id} - Pin does not exist - Value:{pinValue} can not be set.");
        }

        /// <summary>
        /// Read pin stae from FPGA.
        /// </summary>
        /// <param name="pinName">Pin name to read.</param>
        public bool ReadPin(string pinName)
        {
            var pin = _control.PinResources.Find(x => x.PinName == pinName);
            if (pin != null)
                return pin.ReadPin(_dut, _control);
            else
                Console.WriteLine($"DUT{_dut.Id} - Pin does not exist");

            // A missing pin also reads as false, the same as a low pin.
            return false;
        }

        /// <summary>
        /// Setting chip select pin of FPGA.
        /// </summary>
        /// <param name="value">Pin state to read.</param>
        /// <param name="CsPinCnt">Number of pins to write to</param>
        public void ChipSelectPin(bool value, int CsPinCnt)
        {

            IPinResource CS = _control.PinResources.Find(x => x.PinName == "EX1");
            if (CsPinCnt == 2)
                CS = _control.PinResources.Find(x => x.PinName == "EX2");

            // Assumes the pin exists; Find returns null otherwise.
            CS.SetPin(_dut, _control, value);
        }

        /// <summary>
        /// Setting reset pin of FPGA.
        /// </summary>
        /// <param name="value">Pin state to set.</param>
        public void ResetPin(bool value)
        {
            //Resets the Memories
            _control.PinResources.Find(x => x.PinName == "EX5").SetPin(_dut, _control, value);
        }

        /// <summary>
        /// Setting scope signal pin of FPGA.
        /// </summary>
        /// <param name="value">Pin state to set.</param>
        public void ScopeSignalPin(bool value)
        {
            //Non Sampling Signal for scope
            _control.PinResources.Find(x => x.PinName == "EX8").SetPin(_dut, _control, value);
        }
        #endregion

        #region Basic_Transaction_Primitives_Command_Interface_Resets

        /// <summary>
        /// Reset spi flash command interface.
        /// </summary>
        public void ResetCommandInterface()              //Clear pipeline etc...and other resets
        {
            // Clear SW Reset and FIFO Reset and goto memory default periphery
            _control_reg.WriteBitMask(BitReset | _chipSelect, _smRdWrtBit, _BitCntOfEight);
            // The 4 KB read buffer bit sits outside the low 8 bits, so it needs its own clear.
            _control_reg.WriteBitMask(BitReset, _smReadProvide4kBuffer, _BitCntOfOne);
            Thread.Sleep(_threadSleepcnt);

            _control_reg.WriteBitMask(BitSet, _smResetBit, _BitCntOfOne);
            _control_reg.WriteBitMask(BitSet, _smVerifyResetBit, _BitCntOfOne);
            // Holds both resets for 3 ms before releasing.
            Thread.Sleep(3);

            // Rewriting the low 8 bits releases the reset bits 2 and 7 that were set above,
            // keeping only the chip-select bit. Skipping this would leave the state machine held
            // in reset.
            _control_reg.WriteBitMask(BitReset | _chipSelect, _smRdWrtBit, _BitCntOfEight);
            // These two options live only in the fields and are reapplied on every reset. That is
            // why the Enable* methods store the flag and then call ResetCommandInterface.
            _control_reg.WriteBitMask(_addressInStatusCheck, _smAddressInStatusCheckBit, _BitCntOfOne);
            _control_reg.WriteBitMask(_invertedClockOnEx8, _smAddressInvertedClockOnEx8, _BitCntOfOne);
            Thread.Sleep(_threadSleepcnt);

            InitializeSmInterface();
        }

        /// <summary>
        /// Set the default command interface after chip select is enabled or disabled.
        /// </summary>
        /// <param name="value">Enable or disbaled chip select going to flash.</param>
        public void EnableChipSelect2(bool value)
        {
            // Stored as 8, the value of bit 3 (_smCs1Cs2SelectBit), because it is ORed into masks
            // written from bit 0.
            _chipSelect = (uint)(value ? 8 : 0);
            ResetCommandInterface();
        }

        /// <summary>
        /// Status check logic for command tracking.  Addressing into the status check, detects different data patterns and expands 
        /// the results to occur on a rotating address.  Most applications require only a single byte status response.
        /// </summary>
        /// <param name="value">Enable or disbaled status check logic</param>
        public void EnableAddressingInStatusCheck(bool value)
        {
            _addressInStatusCheck = (uint)(value ? 1 : 0);
            ResetCommandInterface();
        }

        /// <summary>
        /// Slow clocks can be generated on the EX8 pin with a normal 12_50 MHz clock setting.
        /// NOTE:  Ensures that it is inverted at the end of transfer, and waveform is at clock level of zero upon idle status.
        /// </summary>
        /// <param name="value">Enable or disbaled generation of req'd slow clock.</param>
        public void EnableInvertedClockOnEx8(bool value)
        {
            _invertedClockOnEx8 = (uint)(value ? 1 : 0);
            ResetCommandInterface();
        }

        /// <summary>
        /// Configure FPGA registers to use different write enable commands each time as needed by certain spi flashes.
        /// </summary>
        /// <param name="wren2Cnt">Number of commands to use as new write enable commands</param>
        /// <param name="wren20">Command to use as first write enable.</param>
        /// <param name="wren21">Command to use as second write enable.</param>
        /// <param name="wren22">Command to use as third write enable.</param>
        /// <param name="wren23">Command to use as fourth write enable.</param>
        public void EnableWren2(byte wren2Cnt = 0, byte wren20 = 0, byte wren21 = 0, byte wren22 = 0, byte wren23 = 0)
        {
            // The WREN2 count is kept in bits 16–23 of the clock divisor register. The ClockSpeed
            // setter writes that register with a plain Write, so set the clock before calling
            // this, or the count may be lost.
            _clk_divisor.WriteBitMask(wren2Cnt, _smStallCounterBits, _BitCntOfEight);
            _wren2_cmd_reg.WriteBitMask(wren20, _smAddressByte0, _BitCntOfEight);
            _wren2_cmd_reg.WriteBitMask(wren21, _smAddressByte1, _BitCntOfEight);
            _wren2_cmd_reg.WriteBitMask(wren22, _smAddressByte2, _BitCntOfEight);
            _wren2_cmd_reg.WriteBitMask(wren23, _smAddressByte3, _BitCntOfEight);
        }
        #endregion

        #region Basic_Transaction_Primitives_Clock_Power_Control


        /// <summary>
        /// Contorl clock frequency of FPGA.
        /// </summary>
        public ClockFrequency ClockSpeed
        {
            get { return _clock; }
            set
            {
                // Slower clocks get longer settle sleeps. Unknown values throw before any register
                // write.
                switch (value)
                {
                    case ClockFrequency.Off: { _clk_divisor.Write(0x4_11); _threadSleepcnt = 10; break; }
                    case ClockFrequency.Khz48: { _clk_divisor.Write(0x4_11); _threadSleepcnt = 10; break; }

                    case ClockFrequency.Mhz1: { _clk_divisor.Write(0x00_31); _threadSleepcnt = 5; break; }
                    case ClockFrequency.Mhz2: { _clk_divisor.Write(0x00_18); _threadSleepcnt = 5; break; }
                    case ClockFrequency.Mhz4: { _clk_divisor.Write(0x00_0C); _threadSleepcnt = 5; break; }
                    case ClockFrequency.Mhz6: { _clk_divisor.Write(0x00_0A); _threadSleepcnt = 5; break; }
                    case ClockFrequency.Mhz8: { _clk_divisor.Write(0x00_06); _threadSleepcnt = 1; break; }
                    case ClockFrequency.Mhz12: { _clk_divisor.Write(0x00_03); _threadSleepcnt = 1; break; }
                    case ClockFrequency.Mhz25: { _clk_divisor.Write(0x00_01); _threadSleepcnt = 1; break; }
                    case ClockFrequency.Mhz50: { _clk_divisor.Write(0x00_00); _threadSleepcnt = 1; break; }

                    default:
                        throw new ArgumentException("Unsupported Clock Speed");
                }

                // _control_reg must already be assigned, which the constructor guarantees by
                // fetching registers first.
                SetupCtrlLatencyValue(value);
                Thread.Sleep(_threadSleepcnt);
                // _clock is updated only after the hardware writes succeed.
                _clock = value;
            }
        }

        /// <summary>
        /// Enable internal VCC supply to DUT. Used to power up FPGA for instance.
        /// </summary>
        /// <param name="vccVoltage">Voltage value to set on VCC.</param>
        public void VccPowerUp(float vccVoltage)
        {
            _control.VccPowerUp(_dut, vccVoltage);
        }

        /// <summary>
        /// Enable internal VIO supply to DUT. Used to power up FPGA for instance.
        /// </summary>
        /// <param name="vioVoltage">Voltage value to set on VIO.</param>
        public void VioPowerUp(float vioVoltage)
        {
            _control.VioPowerUp(_dut, vioVoltage);
        }

        /// <summary>
        /// Disable internal VCC supply to DUT. Used to power down FPGA for instance.
        /// </summary>
        public void VccPowerDown()
        {
            _control.VccPowerDown(_dut);
        }

        /// <summary>
        /// Disable internal VIO supply to DUT. Used to power down FPGA for instance.
        /// </summary>
        public void VioPowerDown()
        {
            _control.VioPowerDown(_dut);
        }

        /// <summary>
        /// Set limits of Overcurrent protection of VCC and VIO internal supplies.
        /// </summary>
        /// <param name="mAVccLimit">Limit value for VCC in mA.</param>
        /// <param name="mAVioLimit">Limit value for VIO in mA.</param>
        public void SetOcLevel(int mAVccLimit, int mAVioLimit)
        {
            _control.SetOCLimits(mAVccLimit, mAVioLimit);
        }

        /// <summary>
        /// Create string to output data to in FPGA.
        /// </summary>
        /// <param name="startText">Text to use to start string.</param>
        /// <param name="buffer">Bytes to be put into string.</param>
        public string CreateStringFromBuffer(string startText, byte[] buffer)
        {
            var displayString = new StringBuilder();

            displayString.Append(startText);

            // A null buffer returns startText alone. Each byte adds two hex digits and a space.
            if (buffer != null)
            {
                foreach (byte value in buffer)
                {
                    displayString.Append($"{value:X2} ");
                }
            }

            return displayString.ToString();
        }
        #endregion

        #region Private_Basic_Functions

        #region Private_Configuration_access

        /// <summary>
        /// Program FPGA latency register to match with flash latency needs.
        /// </summary>
        /// <param name="clkFreq">clk frequency configuration value.</param>
        private void SetupCtrlLatencyValue(ClockFrequency clkFreq)
        {
            // Latency is 2 at 50 MHz, 1 at 25 MHz and 0 otherwise.
            var temp = (clkFreq == ClockFrequency.Mhz50) ? BitsSet0x2 : (clkFreq == ClockFrequency.Mhz25) ? BitsSet0x1 : BitReset;
            // These 8 bits from bit 8 also cover bit 12 (address-in-status-check) and bit 13
            // (inverted clock on EX8), so a clock change clears both until the next
            // ResetCommandInterface restores them from their fields.
            _control_reg.WriteBitMask(temp, _smClockLlatencyBits, _BitCntOfEight);         // Clock Latency programmed 
            _control_reg.WriteBitMask(BitsSet0x4, _smStallCounterBits, _BitCntOfEight);  // Stall Counter Value programmed
            Thread.Sleep(_threadSleepcnt);
        }
        #endregion

        #region Private_Runtime_State_Machine_Setup

        /// <summary>
        /// Program qspi registers to default values.
        /// </summary>
        private void InitializeSmInterface()
        {
            _address_in_reg.Write(BitReset);
            _addrAndMode_WidthAndCntReg.Write(0x0100_0100);
            _mode_reg.Write(BitReset);
            _dummyCntDataWidth.Write(0x101);
            // These are defaults only; erase and write calls overwrite them after their reset.
            _status_cmd.Write(command: 0x05);
            _wren_cmd_reg.Write(command: 0x06);
            _status_expected.Write(BitReset);    // Software Reset
            _status_finished_mask.Write(0xFFFF_FFFE);
            _status_error_mask.Write(0xFFFF_FF9F);
            _timeout.Write(8000000);
            Thread.Sleep(_threadSleepcnt);
        }
        #endregion

        #region Private_Waveform_Synchronization

        /// <summary>
        /// Creates multiple falling edges with fixed time delays between each edge.
        /// </summary>
        /// <param name="cnt">Determines how many falling edges should be created with the current setup of 4/2</param>
        private void applyScopeSignal(int cnt)
        {
            // With a count of 0 the pin is simply driven high. Otherwise each pass gives one
            // falling edge followed by a low period of 9472 µs.
            if (cnt == 0)
            {
                ScopeSignalPin(true);
            }
            else
            {
                for (var i = 0; i < cnt; i++)
                {
                    ScopeSignalPin(false);
                    DelayUs(9472);
                    ScopeSignalPin(true);
                }
            }
        }
        #endregion

        #region Private_High_Level_Utility_Functions

        /// <summary>
        /// Reverse endian of data to put a 32bit value in the right endian form.
        /// </summary>
        /// <param name="val">Value to reverse endian.</param>
        public uint ReverseEndian(uint val)
        {
            // Example: 0x11223344 becomes 0x44332211.
            return ((val & 0xFF) << 24) |
                   ((val & 0xFF00) << 8) |
                   ((val & 0xFF0000) >> 8) |
                   ((val & 0xFF000000) >> 24);
        }

        /// <summary>
        /// Reverse endian of data to put a 16bit value in the right endian form.
        /// </summary>
        /// <param name="val">Value to reverse endian.</param>
        public ushort ReverseWordEndian(ushort val)
        {
            // Example: 0x1234 becomes 0x3412.
            return ((ushort)(((val & 0xFF) << 8) |
                    ((val & 0xFF00) >> 8)));
        }

        /// <summary>
        /// Convert 32bit value to an array of 8bit values.
        /// </summary>
        /// <param name="val">Value to convert.</param>
        private static byte[] ToArray(uint val)
        {
            // Most significant byte first. Example: 0x11223344 gives 11 22 33 44.
            return new byte[] {
                (byte)((val >> 24) & 0xFF),
                (byte)((val >> 16) & 0xFF),
                (byte)((val >> 8) & 0xFF),
                (byte)(val & 0xFF)
            };
        }

        /// <summary>
        /// Custom delay up to 4.29s.
        /// </summary>
        /// <param name="val">Microseconds to wait.</param>
        private static void DelayUs(uint val)
        {
            //reverse endian
            uint temp = ((val & 0xFF) << 24) |
                   ((val & 0xFF00) << 8) |
                   ((val & 0xFF0000) >> 8) |
                   ((val & 0xFF000000) >> 24);


            // The loop runs 225 iterations per microsecond. Example: 9472 µs gives 2,131,200
            // iterations.
            for (long i = 0; i < 225L * val; i++)
            {
                if ((val & 0x00000001) == 0x00000001)
                {

                    temp = temp >> 2;               //225 loops per us
                }
                else
                {
                    temp = temp + 1;
                }
            }
        }
        #endregion

        #region Private_Debug_Functions

        private void DumpFpgaRegister()
        {
            // The labels follow the register indices used in the constructor.
            Console.WriteLine($" Reg(0): _cmd_reg - Value:{_cmd_reg.Read():X8} ");
            Console.WriteLine($" Reg(1): _address_in_reg - Value:{_address_in_reg.Read():X8} ");
            Console.WriteLine($" Reg(2): _addrAndMode_WidthAndCntReg - Value:{_addrAndMode_WidthAndCntReg.Read():X8} ");
            Console.WriteLine($" Reg(3): _mode_reg - Value:{_mode_reg.Read():X8} ");
            Console.WriteLine($" Reg(4): _clk_divisor - Value:{_clk_divisor.Read():X8} ");
            Console.WriteLine($" Reg(5): _control_reg - Value:{_control_reg.Read():X8} ");
            Console.WriteLine($" Reg(6): _dummyCntDataWidth - Value:{_dummyCntDataWidth.Read():X8} ");
            Console.WriteLine($" Reg(7): _spi_page_count - Value:{_spi_page_count.Read():X8} ");
            Console.WriteLine($" Reg(8): _spi_page_size - Value:{_spi_page_size.Read():X8} ");
            Console.WriteLine($" Reg(9): _status_cmd - Value:{_status_cmd.Read():X8} ");
            Console.WriteLine($" Reg(10):_wren_cmd_reg - Value:{_wren_cmd_reg.Read():X8} ");
            Console.WriteLine($" Reg(11): Wren2 / openReg - Value:{_wren2_cmd_reg.Read():X8} ");
            Console.WriteLine($" Reg(12):_verifyExpectedReg - Value:{_verifyExpectedReg.Read():X8} ");
            Console.WriteLine($" Reg(13):_verifyActualReg - Value:{_verifyActualReg.Read():X8} ");
            Console.WriteLine($" Reg(14):_verify_address - Value:{_verify_address.Read():X8} ");
            Console.WriteLine($" Reg(15):_verifyStatusReg - Value:{_verifyStatusReg.Read():X8} ");
            Console.WriteLine($" Reg(16):_manual_direction_reg - Value:{_manual_direction_reg.Read():X8} ");
            Console.WriteLine($" Reg(17):_manual_data_reg - Value:{_manual_data_reg.Read():X8} ");
            Console.WriteLine($" Reg(18):_status_expected - Value:{_status_expected.Read():X8} ");
            Console.WriteLine($" Reg(19):_status_finished_mask - Value:{_status_finished_mask.Read():X8} ");
            Console.WriteLine($" Reg(20):_status_error_mask - Value:{_status_error_mask.Read():X8} ");
            Console.WriteLine($" Reg(21):_spi_read_bytes - Value:{_spi_read_bytes.Read():X8} ");
            Console.WriteLine($" Reg(22):_timeout - Value:{_timeout.Read():X8} ");
            Console.WriteLine($" Reg(23):_data_read - Value:{_data_read.Read():X8} ");
        }
        #endregion

        #endregion
    }
}
