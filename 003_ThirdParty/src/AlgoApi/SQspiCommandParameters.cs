using System;

namespace AlgoApi
{
    /// <summary>
    /// Used as the interface for most AlgoFpgaApi methods.  Determines how 
    /// API operations function and what sequence they send to the socket.
    /// </summary>
    public struct SQspiCommandParameters
    {
        /// <summary>
        /// String literal used for debug to identify the command
        /// </summary>
        public string AlgoOpCommand;
        /// <summary>
        /// The SQSPI instruction sent to the register for a command.
        /// </summary>
        public uint Instruction;
        /// <summary>
        /// The number of bytes of address sent with a command, used for address matching and wren check
        /// </summary>
        public uint AddressByteCount;
        /// <summary>
        /// The number bytes of mode.
        /// </summary>
        public uint ModeByteCount;
        /// <summary>
        /// The value of the mode (used for certain reads)
        /// </summary>
        public uint ModeValue;
        /// <summary>
        /// Number of dummy clocks for some op modes.
        /// </summary>
        public uint Dummy;
        /// <summary>
        /// Number of wires to use for a command
        /// </summary>
        public uint CmdBusWidth;
        /// <summary>
        /// Width of the address and mode field for a command.
        /// </summary>
        public uint AddrBusWidth;
        /// <summary>
        /// Width of the Data field for a command.
        /// </summary>
        public uint DataBusWidth;
        /// <summary>
        /// The status check command to verify busy and blank check status.
        /// </summary>
        public uint StatusCheckCmd;
        /// <summary>
        /// The WREN command if durring prior to operations.  Used for erase, write, etc.
        /// </summary>
        public uint WriteEnableCmd;
        /// <summary>
        /// Ignors bits in the status registers.
        /// </summary>
        public uint StatusCheckMask;
        /// <summary>
        /// The expected stage after applying the StatusCheckMask is applied to the statusRegister.
        /// </summary>
        public uint StatusCheckExp;
        /// <summary>
        /// Not documented here; the first constructor takes it from the caller, the other two set
        /// it to 0xFFFFFFFF.
        /// </summary>
        public uint StatusCheckError;

        /// <summary>
        /// This construtor is used for popular flash writing commands and should be very useful for future flash writing needs.
        /// </summary>
        /// <param name="instr">SPIK_INSTRUCTION in the qSPI api, combines command, interface and is used for send the command to the flash.</param>
        /// <param name="addressByteCnt">Number of bytes of address for the command.</param>
        /// <param name="dummyClocks">Dummy clocks are used in DDR addressing mode</param>
        /// <param name="statusCheckCmd">This is to check busy and blank check status bits on a flash write buffer operation.</param>
        /// <param name="writeEnableCmd">The "Write Enable" command of the flash device.</param>
        /// <param name="statusCheckMask">Masking of the status bit register before checking if the status returned is the desired expectation before passing the command..</param>
        /// <param name="statusCheckExp">Expected return from device status bit register after masking.</param>
        public SQspiCommandParameters(
           string command,
           uint instr,
           uint cmdBusWidth,
           uint addressBusWidth,
           uint dataBusWidth,
           uint addressByteCnt,
           uint mode,
           uint dummyClocks,
           uint statusCheckCmd,
           uint writeEnableCmd,
           uint statusCheckMask,
           uint statusCheckExp,
           uint statusCheckError
           )
        {
            // A struct constructor must assign every field before returning, so a new field needs
            // a line in all three constructors.
            AlgoOpCommand = command;
            Instruction = instr;
            CmdBusWidth = cmdBusWidth;
            AddrBusWidth = addressBusWidth;
            DataBusWidth = dataBusWidth;
            AddressByteCount = addressByteCnt;
            ModeValue = mode;
            // Fixed at 0 in this overload, so a non-zero mode value still has a mode byte count of
            // 0; only the nine-argument constructor sets a count.
            ModeByteCount = 0;
            Dummy = dummyClocks;
            StatusCheckCmd = statusCheckCmd;
            WriteEnableCmd = writeEnableCmd;
            StatusCheckMask = statusCheckMask;
            StatusCheckExp = statusCheckExp;
            StatusCheckError = statusCheckError;
        }

        /// <summary>
        /// This construtor sets the mode value and mode byte count; no status check is performed.
        /// </summary>
        /// <param name="instr">SPIK_INSTRUCTION in the qSPI api, combines command, interface and is used for send the command to the flash.</param>
        /// <param name="addressByteCnt">Number of bytes of address for the command.</param>
        /// <param name="dummyClocks">Dummy clocks are used in DDR addressing mode</param>
        public SQspiCommandParameters(
           string command,
           uint instr,
           uint cmdBusWidth,
           uint addressBusWidth,
           uint dataBusWidth,
           uint addressByteCnt,
           uint modeValue,
           uint modeByteCount,
           uint dummyClocks
           )
        {
            // This overload takes nine arguments and the next one eight; the extra uint is
            // modeByteCount, so the argument count alone picks which constructor runs.
            AlgoOpCommand = command;
            Instruction = instr;
            CmdBusWidth = cmdBusWidth;
            AddrBusWidth = addressBusWidth;
            DataBusWidth = dataBusWidth;
            AddressByteCount = addressByteCnt;
            ModeValue = modeValue;
            // The only place ModeByteCount comes from the caller.
            ModeByteCount = modeByteCount;
            Dummy = dummyClocks;
            // Status command and write enable are 0, matching the summary that no status check is
            // performed.
            StatusCheckCmd = 0;
            WriteEnableCmd = 0;
            StatusCheckExp = 0;
            // Mask and error are all ones here, but default(SQspiCommandParameters) leaves both at
            // 0, so a default struct does not match any constructor's values.
            StatusCheckMask = 0xFFFFFFFF;
            StatusCheckError = 0xFFFFFFFF;
        }

        /// <summary>
        /// This construtor simplifyes sending command for commands that are not Flash device based.
        /// </summary>
        public SQspiCommandParameters(
           string command,
           uint instr,
           uint cmdBusWidth,
           uint addressBusWidth,
           uint dataBusWidth,
           uint addressByteCnt,
           uint mode,
           uint dummyClocks
           )
        {
            // Same result as the nine-argument constructor with modeByteCount 0.
            AlgoOpCommand = command;
            Instruction = instr;
            CmdBusWidth = cmdBusWidth;
            AddrBusWidth = addressBusWidth;
            DataBusWidth = dataBusWidth;
            AddressByteCount = addressByteCnt;
            ModeValue = mode;
            // A non-zero mode here is stored with a byte count of 0, as in the first constructor.
            ModeByteCount = 0;
            Dummy = dummyClocks;
            // Same no-check status values as the constructor above.
            StatusCheckCmd = 0;
            WriteEnableCmd = 0;
            StatusCheckExp = 0;
            StatusCheckMask = 0xFFFFFFFF;
            StatusCheckError = 0xFFFFFFFF;
        }
    }
}
