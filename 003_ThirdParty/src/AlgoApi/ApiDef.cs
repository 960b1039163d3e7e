using DataIO.Viper.DriverInterface.Driver;

namespace AlgoApi
{
    /// <summary>
    /// Used as the interface for most AlgoFpgaApi methods.  Determines how 
    /// API operations function and what sequence they send to the socket.
    /// </summary>
    public interface IAlgoApi
    {
        ClockFrequency ClockSpeed { get; set; }
        DataBusWidth DataWidth { get; set; }
        DataXferMode DataMode { get; set; }

        //Group of operations that are useful 
        void ResetCommandInterface();
        bool WaitForSmNotBusyStatus(uint initTimeoutMs, out uint statusValue);
        void ResetPin(bool value);

        //Chip select 1 = on,1; Chip select 2 = on, 2; All CS Off -1
        void ChipSelectPin(bool value1, int value2);

        void ScopeSignalPin(bool value);


        //State machine API's that run command from FPGA memory
        spiApiResponse WriteRegister(SQspiCommandParameters command, uint value, uint byteCount);
        spiApiResponse WriteRegister(SQspiCommandParameters command, uint value1, uint value2, uint byteCount);
        /// <summary>
        /// AlgoFpgaApiv04 adds overloads of EraseDevice, BeginWriteData and BeginVerifyData with a
        /// trailing page size increment. Those reject page lengths that are not a multiple of 4 and
        /// return before the operation finishes, leaving the result to EndVerifyData.
        /// </summary>
        spiApiResponse EraseDevice(
           SQspiCommandParameters command,
           uint numberOfPages,
           uint pageLength,
           uint address
           );
        spiApiResponse BeginWriteData(
           SQspiCommandParameters command,
           long numberOfPages,
           long pageLength,
           long sliceoffset
           );
        spiApiResponse ReadData(
           SQspiCommandParameters command,
           uint memoryOffSet,
           uint numberOfSlices,
           uint pageSize,
           byte[] data,
           uint timeoutMs
           );

        //Special read is usefull for Read_ID, Read_SCUR, etc... 
        //commands that execute immediatly when decoded given CS++ edge after command is 
        //clocked in.
        apiResponseDetails ReadSpecialData(
           byte command,
           uint Length,
           uint timeout = 10,
           int delay = 0
           );
        apiResponseDetails ReadSpecialData(
            SQspiCommandParameters command,      // This cmd format is used for ddr mode....
            uint dataLength,
            uint timeout,
            int delay = 0
            );
        apiResponseDetails ReadSpecialMemory(
           byte[] command,
           uint dataLength,
           uint timeout,
           int delay,
           uint width = 1
           );

        spiApiResponse WriteSpecialMemory(
           byte[] command,
           byte[] data,
           uint timeout,
           int delay
           );

        /// <summary>
        /// In AlgoFpgaApiv04 the start address is sliceSizeByte × sliceoffset, while BeginWriteData
        /// uses pageLength × sliceoffset.
        /// </summary>
        spiApiResponse BeginVerifyData(
           SQspiCommandParameters command,
           long numberOfPages,
           long pageLength,
           long sliceSizeByte,
           long sliceoffset
           );
        /// <summary>
        /// Default is 9000. Shown callers pass 20000 for erases and command FIFO writes, 8000 for
        /// FIFO reads and 9000 for blank checks.
        /// </summary>
        spiApiResponse EndVerifyData(uint timeout = 9000);
        void SetPin(string pinName, bool pinValue);
        bool ReadPin(string pinName);

        void EnableChipSelect2(bool value);
        void EnableAddressingInStatusCheck(bool value);
        void EnableInvertedClockOnEx8(bool value);
        void EnableWren2(
           byte wren2Cnt = 0,
           byte wren20 = 0,
           byte wren21 = 0,
           byte wren22 = 0,
           byte wren23 = 0
           );
        bool SendCommand(
           out uint statusValue,
           byte command,
           uint address = 0,
           uint addressByteCount = 0,
           int delay = 0
           );
        bool SendCommandFlexWidth(
           out uint statusValue,
           byte command,
           uint address = 0,
           uint addressByteCount = 0,
           DataBusWidth busWidth = DataBusWidth.Bit4,
           int delay = 0
           );

        /// <summary>
        /// Formats the expected and read ID bytes in the ID check error message.
        /// </summary>
        string CreateStringFromBuffer(string startText, byte[] buffer);

        uint ReverseEndian(uint val);
        ushort ReverseWordEndian(ushort val);

        void VccPowerUp(float vccVoltage);
        void VioPowerUp(float vioVoltage);
        void VccPowerDown();
        void VioPowerDown();
        void SetOcLevel(int mAVccLimit, int mAVioLimit);
    }
}
