/*
 * Drives an FPGA state machine that runs SPI-style commands on a socket device, using the base
 * class's registers plus seven more at indices 24 to 30 for FIFO, CRC and page-size-increment
 * data. Each operation resets the command interface and packs SQspiCommandParameters fields into a
 * dummy/data-width word and an address/mode word. It then writes the address, page count and size,
 * sets control bits, and writes the instruction last. Erase, write and verify return right after
 * starting. ReadData then calls IDutData.ReadFromDut, while the FIFO write, FIFO read and blank
 * check call EndVerifyData and return its response. SetCrcLoadValue and GetCrcResultRegisterValue
 * load and read the socket CRC engine.
 */
using System;
using DataIO.Viper.DriverInterface.Driver;
using System.Threading;

namespace AlgoApi
{
    /// <summary>
    /// This class derives from AlgoFpgaApi. The new features of this class includes 
    /// page size increment support, register updates.
    /// </summary>
    public class AlgoFpgaApiv04 : AlgoFpgaApi, IAlgoFpgaV04
    {
        //Registers bit file addresses begin at 24 for this class.
        protected readonly IRegister _writeFifo;
        protected readonly IRegister _readFifo;
        protected readonly IRegister _fifoTranferSize;
        protected readonly IRegister _fifoStatus;
        protected readonly IRegister _crcLoadValueReg;
        protected readonly IRegister _crcResultReg;
        protected readonly IRegister _pageSizeIncrement;

        /// <summary>
        /// Runs the base constructor first, then takes the seven extra registers by index 24
        /// through 30 in field order; the fields are readonly, so they are assigned only here and
        /// cannot change afterwards.
        /// </summary>
        public AlgoFpgaApiv04(
           IHardware dutHardware,
           IHardwareControl control,
           IDut dut,
           IDutData data
           ) :
            base(dutHardware, control, dut, data)
        {
            Console.WriteLine(" --> Init AlgoFpgaApiv04 <--- ");
            _writeFifo = dutHardware.GetRegister(24);
            _readFifo = dutHardware.GetRegister(25);
            _fifoTranferSize = dutHardware.GetRegister(26);
            _fifoStatus = dutHardware.GetRegister(27);
            _crcLoadValueReg = dutHardware.GetRegister(28);
            _crcResultReg = dutHardware.GetRegister(29);
            _pageSizeIncrement = dutHardware.GetRegister(30);
        }

        /// <summary>
        /// Sets up an erase of numberOfPages pages of pageLength bytes from address, with the
        /// write-enable and status-check registers filled first, and returns as soon as the
        /// instruction is written; this method does not call EndVerifyData.
        /// </summary>
        public spiApiResponse EraseDevice(
           SQspiCommandParameters command, 
           uint numberOfPages, 
           uint pageLength, 
           uint address, 
           uint pageSizeInc
           )
        {
            spiApiResponse r = new spiApiResponse();
            r.Fail = false;

            // The check runs before ResetCommandInterface, so a rejected call leaves every
            // register untouched; 256 passes, 258 fails with remainder 2.
            if((pageLength % 4) != 0)
            {
                r.Fail = true;
                r.ResponseString = string.Format("AlgoFpgaApi only supports page lengths of modulo of 4 bytes");
                return r;
            }

            // Every operation in this class resets the command interface before writing any
            // parameter register.
            ResetCommandInterface();

            //WREN CHECK
            _status_cmd.Write(command.StatusCheckCmd);
            _wren_cmd_reg.Write(command.WriteEnableCmd);
            _status_expected.Write(command.StatusCheckExp);
            _status_finished_mask.Write(command.StatusCheckMask);
            _status_error_mask.Write(command.StatusCheckError);

            // Dummy count goes in bits 16-19, command bus width in bits 8-11 and data bus width in
            // bits 0-3; only 4 bits of Dummy survive here, so 20 dummy clocks become 4. Example:
            // Dummy 8, CmdBusWidth 1, DataBusWidth 4 gives 0x00080104.
            uint cmdDataWidth = (command.Dummy & 0x0F) << 16;
            cmdDataWidth |= (command.CmdBusWidth & 0x0F) << 8;
            cmdDataWidth |= command.DataBusWidth & 0x0F;
            _dummyCntDataWidth.Write(cmdDataWidth);

            // Address byte count in the low bits, AddrBusWidth in bits 8-11, ModeByteCount in bits
            // 16-19 and AddrBusWidth again in bits 24-27; 3 address bytes on width 4 with no mode
            // bytes gives 0x04000403.
            uint cmdWidth = command.AddressByteCount;
            cmdWidth |= (command.AddrBusWidth & 0x0F) << 8;
            cmdWidth |= (command.ModeByteCount & 0x0F) << 16;
            cmdWidth |= (command.AddrBusWidth & 0x0F) << 24;
            _addrAndMode_WidthAndCntReg.Write(cmdWidth);

            _mode_reg.Write(command.ModeValue);
            _address_in_reg.Write(address);
            _spi_page_count.Write(numberOfPages);
            _spi_page_size.Write(pageLength);
            _pageSizeIncrement.Write(pageSizeInc);
            _spi_read_bytes.Write(0); //not applicable so set zero

            // Clears verify, sets the read/write and write-enable-command bits and puts 3 in the
            // two-bit transaction type field; the write, verify and read paths put 0 there
            // instead.
            _control_reg.WriteBitMask(BitReset, _smVerifyEnableBit, _BitCntOfOne);
            _control_reg.WriteBitMask(BitSet, _smRdWrtBit, _BitCntOfOne);
            _control_reg.WriteBitMask(BitSet, _smWrtEnableCmdBit, _BitCntOfOne);
            _control_reg.WriteBitMask(BitsSet0x3, _smTransactionTypeCtrlBits, _BitCntOfTwo); // Erase=1, no address; Two wires for data.

            // Each operation writes the instruction register last, after every parameter and
            // control bit; new register writes belong above this line.
            _cmd_reg.Write(command.Instruction);

            return r;
        }

        /// <summary>
        /// Sets up programming of numberOfPages pages of pageLength bytes starting at byte
        /// pageLength * sliceOffset, and returns without waiting. Example: pageLength 256,
        /// sliceOffset 4, numberOfPages 16 gives address 1024 and 4096 bytes to program. The long
        /// values are cast to uint, so products of 4 GiB or more wrap.
        /// </summary>
        public spiApiResponse BeginWriteData(
           SQspiCommandParameters command, 
           long numberOfPages, 
           long pageLength, 
           long sliceOffset, 
           long pageSizeInc
           )
        {
            spiApiResponse r = new spiApiResponse();
            r.Fail = false;

            // _currentDevAddress keeps the full long product and is set before the page-length
            // check, so it changes even when the call is rejected.
            _currentDevAddress = pageLength * sliceOffset;
            uint address = (uint)(pageLength * sliceOffset);
            uint bytesToProgram = (uint)(pageLength * numberOfPages);

            if ((pageLength % 4) != 0)
            {
                r.Fail = true;
                r.ResponseString = string.Format("AlgoFpgaApi only supports page lengths of modulo of 4 bytes");
                return r;
            }

            ResetCommandInterface();

            //WREN CHECK
            _status_cmd.Write(command.StatusCheckCmd);
            _wren_cmd_reg.Write(command.WriteEnableCmd);
            _status_expected.Write(command.StatusCheckExp);
            _status_finished_mask.Write(command.StatusCheckMask);
            _status_error_mask.Write(command.StatusCheckError);

            uint commandAndData = (command.Dummy & 0x0F) << 16;
            commandAndData |= (command.CmdBusWidth & 0x0F) << 8;
            commandAndData |= (command.DataBusWidth & 0x0F);
            _dummyCntDataWidth.Write(commandAndData);

            // Bit 24 is set to 1 instead of carrying a bus width, and no mode bytes are included:
            // 3 address bytes on width 4 give 0x01000403.
            uint commandAndAdress = 1 << 24;
            commandAndAdress |= command.AddressByteCount;
            commandAndAdress |= (command.AddrBusWidth & 0x0F) << 8;
            _addrAndMode_WidthAndCntReg.Write(commandAndAdress);

            _address_in_reg.Write(address);
            _spi_page_count.Write((uint)numberOfPages);

            _spi_page_size.Write((uint)pageLength);
            // The total byte count, pageLength * numberOfPages, is written here, where erase
            // writes 0.
            _spi_read_bytes.Write(bytesToProgram); // write only.
            _pageSizeIncrement.Write((uint)pageSizeInc);

            _control_reg.WriteBitMask(BitReset, _smVerifyEnableBit, _BitCntOfOne);
            _control_reg.WriteBitMask(BitSet, _smRdWrtBit, _BitCntOfOne);
            _control_reg.WriteBitMask(BitSet, _smWrtEnableCmdBit, _BitCntOfOne);
            _control_reg.WriteBitMask(BitReset, _smTransactionTypeCtrlBits, _BitCntOfTwo); // Write / Read = 0 , Two wires for data.

            _cmd_reg.Write(command.Instruction);

            return r;
        }

        /// <summary>
        /// Sets up a verify pass over numberOfPages pages of pageLength bytes and returns without
        /// waiting. The start address is sliceSizeByte * sliceOffset, so slices of 65536 bytes at
        /// offset 2 start at byte 131072; bytesToVerify is pageLength * numberOfPages, both cast to
        /// uint.
        /// </summary>
        public spiApiResponse BeginVerifyData(
           SQspiCommandParameters command, 
           long numberOfPages, 
           long pageLength, 
           long sliceSizeByte, 
           long sliceOffset, 
           long pageSizeInc
           )
        {
            spiApiResponse r = new spiApiResponse();
            r.Fail = false;

            _currentDevAddress = sliceSizeByte * sliceOffset;
            uint address = (uint)(sliceSizeByte * sliceOffset);
            uint bytesToVerify = (uint)(pageLength * numberOfPages);

            if ((pageLength % 4) != 0)
            {
                r.Fail = true;
                r.ResponseString = string.Format("AlgoFpgaApi only supports page lengths of modulo of 4 bytes");
                return r;
            }

            ResetCommandInterface();

            //.... _status_cmd NOT USED   FOR READS.

            uint commandAndData = (command.Dummy & 0x0FFFF) << 16;
            commandAndData |= (command.CmdBusWidth & 0x0F) << 8;
            commandAndData |= (command.DataBusWidth & 0x0F);
            _dummyCntDataWidth.Write(commandAndData);

            // Same layout as erase, including the mode byte count; the mode value itself goes to
            // the mode register next.
            uint commandAndAdress = command.AddressByteCount;
            commandAndAdress |= (command.AddrBusWidth & 0x0F) << 8;
            commandAndAdress |= (command.ModeByteCount & 0x0F) << 16;
            commandAndAdress |= (command.AddrBusWidth & 0x0F) << 24;
            _addrAndMode_WidthAndCntReg.Write(commandAndAdress);

            _mode_reg.Write(command.ModeValue);

            _address_in_reg.Write(address);
            _spi_page_count.Write((uint)numberOfPages);

            _spi_page_size.Write((uint)pageLength);
            _spi_read_bytes.Write(bytesToVerify);
            _pageSizeIncrement.Write((uint)pageSizeInc);

            // This path clears the read/write bit and enables verify but does not touch the
            // write-enable-command bit.
            _control_reg.WriteBitMask(BitReset, _smRdWrtBit, _BitCntOfOne); //Disable Wait Write Successfull.
            _control_reg.WriteBitMask(BitSet, _smVerifyEnableBit, _BitCntOfOne);
            _control_reg.WriteBitMask(BitReset, _smTransactionTypeCtrlBits, _BitCntOfTwo); // Write / Read = 0 , Two wires for data.

            _cmd_reg.Write(command.Instruction);

            return r;
        }


        /// <summary>
        /// Sets up a read of numberOfSlices pages of pageSize bytes starting at byte
        /// memorySliceOffSet * pageSize, writes the instruction, then has _dutData.ReadFromDut fill
        /// the caller's buffer. Example: offset 3 and pageSize 256 start at byte 768; the uint
        /// product wraps past 4 GiB.
        /// </summary>
        public spiApiResponse ReadData(
           SQspiCommandParameters command, 
           uint memorySliceOffSet, 
           uint numberOfSlices, 
           uint pageSize, 
           uint pageSizeInc, 
           byte[] data, 
           uint timeout
           )
        {
            spiApiResponse r = new spiApiResponse();
            r.Fail = false;

            if((pageSize % 4) != 0)
            {
                r.Fail = true;
                r.ResponseString = ("Error in expected modulo of page size");
                return r;
            }


            ResetCommandInterface();

            uint commandAndData = (command.Dummy & 0x0FFFF) << 16;
            commandAndData |= (command.CmdBusWidth & 0x0F) << 8;
            commandAndData |= (command.DataBusWidth & 0x0F);
            _dummyCntDataWidth.Write(commandAndData);

            // Here the address byte count is masked to 4 bits, so it cannot spill into the
            // bus-width field at bit 8.
            uint commandAndAdress = command.AddressByteCount & 0x0F;
            commandAndAdress |= (command.AddrBusWidth & 0x0F) << 8;
            commandAndAdress |= (command.ModeByteCount & 0x0F) << 16;
            commandAndAdress |= (command.AddrBusWidth & 0x0F) << 24;
            _addrAndMode_WidthAndCntReg.Write(commandAndAdress);

            _mode_reg.Write(command.ModeValue);

            _timeout.Write(9000000); //For 777 Mb 9000ms is good.  Use 2 GB timeout.

            _address_in_reg.Write(memorySliceOffSet * pageSize);
            _spi_page_size.Write(pageSize);
            _spi_page_count.Write(numberOfSlices);
            _pageSizeIncrement.Write(pageSizeInc);

            _spi_read_bytes.Write(0); //not applicable so set zero

            // Clears two bits starting at the read/write bit and the transaction type field, then
            // sets _smReadProvide4kBuffer.
            _control_reg.WriteBitMask(BitReset, _smRdWrtBit, _BitCntOfTwo);
            _control_reg.WriteBitMask(BitReset, _smTransactionTypeCtrlBits, _BitCntOfTwo);
            _control_reg.WriteBitMask(BitSet, _smReadProvide4kBuffer, _BitCntOfOne);

            // The pause of _threadSleepcnt sits between the control setup and the instruction
            // write, and ReadFromDut is called only after the instruction.
            Thread.Sleep(_threadSleepcnt);
            _cmd_reg.Write(command.Instruction);

            // The returned r holds nothing from ReadFromDut; it is Fail only for a page size that
            // is not a multiple of 4.
            _dutData.ReadFromDut(_dut.Id, data);

            return r;
        }


        /// <summary>
        /// Loads data into the write FIFO register and sets it up as one page of data.Length bytes
        /// at address, with the DMA bypass bit set, then calls EndVerifyData(20000) and returns its
        /// response. doWren chooses whether the write-enable command bit is set and doCheck whether
        /// the status check is skipped. There is no multiple-of-4 check; an empty array writes no
        /// FIFO words and a page size of 0, and a null array throws at data.Length.
        /// </summary>
        public spiApiResponse WriteCmdFifoData(
           SQspiCommandParameters command, 
           uint address, 
           byte[] data, 
           bool doWren, 
           bool doCheck
           )
        {
            ResetCommandInterface();
   
            uint tempValue;
            uint dataCopyIndex = 0;

            // Packs bytes four at a time, little-endian: each new byte enters at bits 24-31 while
            // earlier ones shift down 8, so 0x11, 0x22, 0x33, 0x44 become 0x44332211. A short last
            // group stays in the high bytes: 0x55, 0x66 become 0x66550000, and ReadDataFifo shifts
            // a short final word back down the same way.
            while (dataCopyIndex < data.Length)
            {
                tempValue = 0;
                for (uint byteCount = 0; (byteCount < 4) && (dataCopyIndex < data.Length); byteCount++)
                {
                    tempValue = tempValue >> 8;
                    tempValue += (uint)(data[dataCopyIndex++]) << 24;
                }
                _writeFifo.Write(tempValue);
            }

            _wren_cmd_reg.Write(command.WriteEnableCmd);
            _status_cmd.Write(command.StatusCheckCmd);
            _status_expected.Write(command.StatusCheckExp);
            _status_finished_mask.Write(command.StatusCheckMask);
            _status_error_mask.Write(command.StatusCheckError);

            uint cmdDataWidth = ((command.Dummy & 0x0FFFF) << 16);
            cmdDataWidth |= ((command.CmdBusWidth & 0x0F) << 8);
            cmdDataWidth |= (command.DataBusWidth & 0x0F);
            _dummyCntDataWidth.Write(cmdDataWidth);

            // Bit 24 is forced to 1 and bits 8-11 are taken from CmdBusWidth; no mode bytes are
            // set up.
            uint cmdWidth = 1 << 24;
            cmdWidth |= command.AddressByteCount;
            cmdWidth |= ((command.CmdBusWidth & 0x0F) << 8);

            _addrAndMode_WidthAndCntReg.Write(cmdWidth);

            _address_in_reg.Write(address);
            _spi_page_count.Write(1);
            _spi_page_size.Write((uint)data.Length);
            
            // The skip-status bit is the inverse of doCheck, so doCheck false writes 1.
            _control_reg.WriteBitMask((uint)(doCheck ? 0 : 1), _smSkipStatusCheck, _BitCntOfOne);

            _control_reg.WriteBitMask(BitReset, _smVerifyEnableBit, _BitCntOfOne);
            _control_reg.WriteBitMask(BitSet, _smRdWrtBit, _BitCntOfOne);
            _control_reg.WriteBitMask((uint)(doWren ? 1 : 0), _smWrtEnableCmdBit, _BitCntOfOne);
            _control_reg.WriteBitMask(BitReset, _smTransactionTypeCtrlBits, _BitCntOfTwo);

            _control_reg.WriteBitMask(BitSet, _smDmaBypassEnable, _BitCntOfOne);

            _cmd_reg.Write(command.Instruction);

            spiApiResponse r = EndVerifyData(20000);

            // The skip-status and DMA bypass bits are cleared whatever EndVerifyData returned, so
            // operations that follow start with both off.
            _control_reg.WriteBitMask(BitReset, _smSkipStatusCheck, _BitCntOfOne);
            _control_reg.WriteBitMask(BitReset, _smDmaBypassEnable, _BitCntOfOne);

            return r;
        }

        /// <summary>
        /// Reads numberOfPages * pageSize bytes from address through the read FIFO register after
        /// calling EndVerifyData(8000), and returns them in dataBytes. dataBytes is assigned on
        /// every path: on failure it is a zero-filled array of the requested size and the failure
        /// is printed. There is no multiple-of-4 check; other lengths end with a short final word.
        /// </summary>
        public spiApiResponse ReadDataFifo(
           SQspiCommandParameters command, 
           uint address, 
           uint numberOfPages, 
           uint pageSize, 
           out byte[] dataBytes
           )
        {
            spiApiResponse r = new spiApiResponse();
            r.Fail = false;

            // A page count or page size of 0 gives an empty array, so no FIFO words are read
            // below.
            byte[] temp = new byte[numberOfPages * pageSize];
            ResetCommandInterface();

            uint commandAndData = (command.Dummy & 0x0FFFF) << 16;
            commandAndData |= (command.CmdBusWidth & 0x0F) << 8; //Single, Quad, Octal
            commandAndData |= (command.DataBusWidth & 0x0F); //Single, Quad, Octal
            _dummyCntDataWidth.Write(commandAndData);

            uint cmdWidth = (1 << 24);  //Always
            cmdWidth |= command.AddressByteCount;
            cmdWidth |= ((command.CmdBusWidth & 0x0F) << 8);
            _addrAndMode_WidthAndCntReg.Write(cmdWidth);

            _timeout.Write(8000000);

            _address_in_reg.Write(address);
            _spi_page_size.Write(pageSize);
            _spi_page_count.Write(numberOfPages);
            // Register 26 gets the total byte count, e.g. 4 pages of 256 bytes give 1024.
            _fifoTranferSize.Write(pageSize * numberOfPages);

            _control_reg.WriteBitMask(BitReset, _smRdWrtBit, _BitCntOfTwo);
            _control_reg.WriteBitMask(BitReset, _smTransactionTypeCtrlBits, _BitCntOfTwo);
            _control_reg.WriteBitMask(BitSet, _smDmaBypassEnable, _BitCntOfOne); //Algo Read

            Thread.Sleep(_threadSleepcnt);
            _cmd_reg.Write(command.Instruction);

            r = EndVerifyData(8000);

            if (r.Fail)
            {
                Console.WriteLine("   DUT{0} - Failed FIFO READ - {1}", _dut, r.ResponseString);
            }
            else
            {
                uint tempSnap = _readFifo.Read();
                uint dataIndex = 0;

                // Unpacks each FIFO word low byte first. When 1, 2 or 3 bytes remain, the word is
                // first shifted right by 24, 16 or 8, taking a short final word from its top
                // bytes: with 2 left, 0x66550000 becomes 0x6655 and yields 0x55 then 0x66. With
                // four or more left all four bytes are used, so 0x44332211 gives 0x11, 0x22, 0x33,
                // 0x44.
                while (dataIndex < temp.Length)
                {
                    tempSnap = _readFifo.Read();
                    if (temp.Length - dataIndex == 1) { tempSnap = tempSnap >> 24; }
                    if (temp.Length - dataIndex == 2) { tempSnap = tempSnap >> 16; }
                    if (temp.Length - dataIndex == 3) { tempSnap = tempSnap >> 8; }

                    // The dataIndex check stops a short final word from writing past the end of
                    // the array.
                    for (uint byteCount = 0; byteCount < 4; byteCount++)
                    {
                        if (dataIndex < temp.Length)
                        {
                            if (byteCount == 0) { temp[dataIndex++] = (byte)(tempSnap & 0xFF); }
                            if (byteCount == 1) { temp[dataIndex++] = (byte)((tempSnap >> 8) & 0xFF); }
                            if (byteCount == 2) { temp[dataIndex++] = (byte)((tempSnap >> 16) & 0xFF); }
                            if (byteCount == 3) { temp[dataIndex++] = (byte)((tempSnap >> 24) & 0xFF); }
                        }
                    }
                }
            }

            // Runs on both the failure and success paths, after the FIFO has been drained on
            // success.
            _control_reg.WriteBitMask(BitReset, _smDmaBypassEnable, _BitCntOfOne); //Clear. Set by at the beginning of next operation.
            dataBytes = temp;
            return r;
        }

        /// <summary>
        /// Runs a blank check over numberOfPages pages of pageLength bytes starting at byte
        /// address, calls EndVerifyData(9000) and returns that response. The address is used as
        /// given, not multiplied by a page or slice size, and _currentDevAddress is set even when
        /// the page-length check rejects the call.
        /// </summary>
        public spiApiResponse BlankCheckDevice(
           SQspiCommandParameters command, 
           long numberOfPages, 
           long pageLength, 
           long address
           )
        {
            spiApiResponse r = new spiApiResponse();
            r.Fail = false;

            _currentDevAddress = address;

            if ((pageLength % 4) != 0)
            {
                r.Fail = true;
                r.ResponseString = string.Format("AlgoFpgaApi only supports page lengths of modulo of 4 bytes");
                return r;
            }

            ResetCommandInterface();

            uint commandAndData = (command.Dummy & 0x0FFFF) << 16;
            commandAndData |= (command.CmdBusWidth & 0x0F) << 8;
            commandAndData |= (command.DataBusWidth & 0x0F);
            _dummyCntDataWidth.Write(commandAndData);

            uint commandAndAdress = (1 << 24);
            commandAndAdress |= command.AddressByteCount;
            commandAndAdress |= (command.AddrBusWidth & 0x0F) << 8;
            _addrAndMode_WidthAndCntReg.Write(commandAndAdress);

            _address_in_reg.Write((uint)address);
            _spi_page_count.Write((uint)numberOfPages);

            _spi_page_size.Write((uint)pageLength);

            _control_reg.WriteBitMask(BitReset, _smRdWrtBit, _BitCntOfOne); //Disable Wait Write Successfull.
            _control_reg.WriteBitMask(BitSet, _smVerifyEnableBit, _BitCntOfOne);
            _control_reg.WriteBitMask(BitReset, _smTransactionTypeCtrlBits, _BitCntOfTwo); // Write / Read = 0 , Two wires for data.

            // Blank-check enable and type are both set, but after EndVerifyData only the enable
            // bit is cleared, so the type bit stays set for later operations.
            _control_reg.WriteBitMask(BitSet, _smFpgaBlankCheckEnable, _BitCntOfOne); // Blank  Check = 1
            _control_reg.WriteBitMask(BitSet, _smBlankCheckType, _BitCntOfOne);

            _cmd_reg.Write(command.Instruction);

            spiApiResponse res = EndVerifyData(9000);
            _control_reg.WriteBitMask(BitReset, _smFpgaBlankCheckEnable, _BitCntOfOne); // Blank  Check = 0

            return res;
        }

        /// <summary>
        /// Writes value to the CRC load register, pulses control bit 26 high then low, writes a
        /// code into the 3-bit field starting at bit 27, and returns the control register read
        /// back. The codes are not the enum values: CrcOnRead (1) writes 2, CrcOnWrite (2) writes
        /// 1, and the buffer modes write 6 and 5, so a plain cast would not work. An undefined mode
        /// hits default and leaves the field as it was.
        /// </summary>
        public uint SetCrcLoadValue(uint value, DutCrcMode mode)
        {
            _crcLoadValueReg.Write(value);
            _control_reg.WriteBitMask(1, 26, 1);
            _control_reg.WriteBitMask(0, 26, 1);
            switch (mode)
            {
                case DutCrcMode.DisableSocketCrcEngine:
                    _control_reg.WriteBitMask(0, 27, 3);
                    break;
                case DutCrcMode.CrcOnRead:
                    _control_reg.WriteBitMask(2, 27, 3);
                    break;
                case DutCrcMode.CrcOnWrite:
                    _control_reg.WriteBitMask(1, 27, 3);
                    break;
                case DutCrcMode.CrcOnReadBufferMode:
                    _control_reg.WriteBitMask(6, 27, 3);
                    break;
                case DutCrcMode.CrcOnWriteBufferMode:
                    _control_reg.WriteBitMask(5, 27, 3);
                    break;
                default:
                    break;
            }
            return _control_reg.Read();
        }

        /// <summary>
        /// Returns register 29 read back and widened to long.
        /// </summary>
        public long GetCrcResultRegisterValue()
        {
            return _crcResultReg.Read();
        }

        //For testing on Hardware
        private void DumpFpgaRegister(string operation)
        {
            Console.WriteLine(" Operation:  {0} ", operation);
            Console.WriteLine(" Reg(0): _cmd_reg - Value:{0:X8} ", _cmd_reg.Read());
            Console.WriteLine(" Reg(1): _address_in_reg - Value:{0:X8} ", _address_in_reg.Read());
            Console.WriteLine(" Reg(2): _addrAndMode_WidthAndCntReg - Value:{0:X8} ", _addrAndMode_WidthAndCntReg.Read());
            Console.WriteLine(" Reg(3): _mode_reg - Value:{0:X8} ", _mode_reg.Read());
            Console.WriteLine(" Reg(4): _clk_divisor - Value:{0:X8} ", _clk_divisor.Read());
            Console.WriteLine(" Reg(5): _control_reg - Value:{0:X8} ", _control_reg.Read());
            Console.WriteLine(" Reg(6): _dummyCntDataWidth - Value:{0:X8} ", _dummyCntDataWidth.Read());
            Console.WriteLine(" Reg(7): _spi_page_count - Value:{0:X8} ", _spi_page_count.Read());
            Console.WriteLine(" Reg(8): _spi_page_size - Value:{0:X8} ", _spi_page_size.Read());
            Console.WriteLine(" Reg(9): _status_cmd - Value:{0:X8} ", _status_cmd.Read());
            Console.WriteLine(" Reg(10):_wren_cmd_reg - Value:{0:X8} ", _wren_cmd_reg.Read());
            Console.WriteLine(" Reg(11): Wren2 / openReg - Value:{0:X8} ", _wren2_cmd_reg.Read());
            Console.WriteLine(" Reg(12):_verifyExpectedReg - Value:{0:X8} ", _verifyExpectedReg.Read());
            Console.WriteLine(" Reg(13):_verifyActualReg - Value:{0:X8} ", _verifyActualReg.Read());
            Console.WriteLine(" Reg(14):_verify_address - Value:{0:X8} ", _verify_address.Read());
            Console.WriteLine(" Reg(15):_verifyStatusReg - Value:{0:X8} ", _verifyStatusReg.Read());
            Console.WriteLine(" Reg(16):_manual_direction_reg - Value:{0:X8} ", _manual_direction_reg.Read());
            Console.WriteLine(" Reg(17):_manual_data_reg - Value:{0:X8} ", _manual_data_reg.Read());
            Console.WriteLine(" Reg(18):_status_expected - Value:{0:X8} ", _status_expected.Read());
            Console.WriteLine(" Reg(19):_status_finished_mask - Value:{0:X8} ", _status_finished_mask.Read());
            Console.WriteLine(" Reg(20):_status_error_mask - Value:{0:X8} ", _status_error_mask.Read());
            Console.WriteLine(" Reg(21):_spi_read_bytes ? - Value:{0:X8} ", _spi_read_bytes.Read());
            Console.WriteLine(" Reg(22):_timeout - Value:{0:X8} ", _timeout.Read());
            Console.WriteLine(" Reg(23):_data_read - Value:{0:X8} ", _data_read.Read());

            Console.WriteLine(" Reg(27):_fifoStatus - Value:{0:X8} ", _fifoStatus.Read());
            Console.WriteLine(" Reg(30):_pageIncrementSize - Value:{0:X8} ", _pageSizeIncrement.Read());
        }
    }
}
