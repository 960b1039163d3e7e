// Stand-in for the programmer hardware: one socket of the programmer, with the
// FPGA registers that AlgoFpgaApi and AlgoFpgaApiv04 write (their code is the
// spec), the supplies, the pins EX1..EX18 and a SimulatedFlash in it, or none.
// Not project code.
using System;
using System.Collections.Generic;
using System.IO.Hashing;
using System.Linq;
using DataIO.Viper.DriverInterface.Driver;

namespace ViperHost;

public class SimulatedSocket : IHardware, IDutData, IHardwareControl, IDut
{
    private const int CommandReg = 0, AddressReg = 1, AddressCountReg = 2, ControlReg = 5, PageCountReg = 7, PageSizeReg = 8,
        ExpectedReg = 12, ActualReg = 13, MismatchReg = 14, StatusReg = 15, ProgramBytesReg = 21, ManualDataReg = 23,
        WriteFifoReg = 24, ReadFifoReg = 25, CrcResultReg = 29, PageIncrementReg = 30;
    private const uint Busy = 0x1, Mismatch = 0x8000_0000;

    private readonly uint[] _registers = new uint[31];
    private readonly Queue<uint> _writeFifo = new();
    private readonly Queue<uint> _readFifo = new();
    private Crc32 _crc = new();
    private List<byte> _transaction;
    private int _manualRead;
    private byte? _waitingForData;
    private byte[] _readData;

    /// <summary>A socket holding the named part, or none for "empty".</summary>
    public SimulatedSocket(string part)
    {
        Flash = part.Equals("empty", StringComparison.OrdinalIgnoreCase) ? null : new SimulatedFlash(FlashPart.Find(part));
        PinResources = Enumerable.Range(1, 18).Select(i => (IPinResource)new SimulatedPin("EX" + i)).ToList();
    }

    public SimulatedFlash Flash { get; }
    public int Id => 1;
    public float Vcc { get; private set; }
    public float Vio { get; private set; }
    public DutState? Display { get; private set; }
    public (int Vcc, int Vio) OcLimitsMa { get; private set; }
    public List<IPinResource> PinResources { get; }

    /// <summary>The status every transaction started ends in: 0, or an error bit of the state machine.</summary>
    public uint FaultStatus { get; set; }

    public IRegister GetRegister(int index)
    {
        return new Register(this, index);
    }

    public void VccPowerUp(IDut dut, float voltage)
    {
        Vcc = voltage;
        if (Flash != null) Flash.Powered = voltage > 0;
    }

    public void VioPowerUp(IDut dut, float voltage)
    {
        Vio = voltage;
    }

    public void VccPowerDown(IDut dut)
    {
        VccPowerUp(dut, 0);
    }

    public void VioPowerDown(IDut dut)
    {
        Vio = 0;
    }

    public void SetOCLimits(int mAVccLimit, int mAVioLimit)
    {
        OcLimitsMa = (mAVccLimit, mAVioLimit);
    }

    /// <summary>The pins that fail: all of them while no chip is in the socket.</summary>
    public List<IPinResource> DutContinuityCheck(IDut dut, List<IPinResource> pins)
    {
        return Flash == null ? pins.ToList() : new List<IPinResource>();
    }

    public void SetDutDisplay(IDut dut, DutState state)
    {
        Display = state;
    }

    public bool IsDutEmpty(IDut dut)
    {
        return Flash == null;
    }

    /// <summary>Host data for the program or verify the FPGA is waiting on.</summary>
    public void WriteToDuts(int[] dutIds, byte[] data, int length)
    {
        if (_waitingForData is not byte instruction)
        {
            return;
        }

        _waitingForData = null;
        uint pageSize = _registers[PageSizeReg];
        byte[] bytes = data.Take(Math.Min(length, (int)(_registers[PageCountReg] * pageSize))).ToArray();
        _registers[StatusReg] = 0;
        if (Bit(ControlReg, 6))
        {
            Compare(bytes, ReadArray(Header(instruction, _registers[AddressReg]), bytes.Length));
            return;
        }

        for (int offset = 0; offset < bytes.Length; offset += (int)pageSize)
        {
            byte[] page = bytes.Skip(offset).Take((int)pageSize).ToArray();
            Execute(Header(instruction, _registers[AddressReg] + (uint)offset).Concat(page).ToArray());
        }
        AddCrc(bytes, read: false);
    }

    public void ReadFromDut(int dutId, byte[] data)
    {
        Array.Copy(_readData ?? Array.Empty<byte>(), data, Math.Min(data.Length, _readData?.Length ?? 0));
        _readData = null;
    }

    private uint ReadRegister(int index)
    {
        return index switch
        {
            ReadFifoReg => _readFifo.Count > 0 ? _readFifo.Dequeue() : 0,
            CrcResultReg => _crc.GetCurrentHashAsUInt32(),
            _ => _registers[index],
        };
    }

    private void WriteRegister(int index, uint value)
    {
        if (index == WriteFifoReg)
        {
            _writeFifo.Enqueue(value);
            return;
        }

        // A 1 written to control bit 26 restarts the CRC engine (every caller loads 0 into register 28).
        if (index == ControlReg && (value & (1u << 26)) != 0)
        {
            _crc = new Crc32();
        }

        _registers[index] = value;
        if (index == CommandReg)
        {
            Start((byte)value);
        }
    }

    private void SetPin(SimulatedPin pin, bool value)
    {
        // Chip select EX1 low opens a manual transaction; high closes it and the chip acts on it.
        if (pin.PinName == "EX1" && !value)
        {
            _transaction = new List<byte>();
            _manualRead = 0;
        }
        else if (pin.PinName == "EX1" && _transaction != null)
        {
            Execute(_transaction.ToArray());
            _transaction = null;
        }
        pin.State = value;
    }

    // A write to the command register starts the transaction the control register chooses.
    private void Start(byte instruction)
    {
        int count = (int)(_registers[PageCountReg] * _registers[PageSizeReg]);
        byte[] header = Header(instruction, _registers[AddressReg]);
        _registers[StatusReg] = FaultStatus;
        if (Bit(ControlReg, 25))
        {
            Fifo(header, count);
            return;
        }

        switch ((_registers[ControlReg] >> 4) & 3)
        {
            case 1:
                _transaction?.Add(instruction);
                break;
            case 2:
                int length = (int)_registers[PageSizeReg];
                byte[] answer = Answer(_transaction?.ToArray() ?? Array.Empty<byte>(), _manualRead + length);
                _registers[ManualDataReg] = Pack(answer, _manualRead, 4);
                _manualRead += length;
                break;
            case 3:
                for (uint page = 0; page < _registers[PageCountReg]; page++)
                {
                    Execute(Header(instruction, _registers[AddressReg] + page * _registers[PageIncrementReg]));
                }
                break;
            default:
                if (Bit(ControlReg, 0) && _registers[ProgramBytesReg] == 0)
                {
                    Execute(header);
                }
                else if (Bit(ControlReg, 31))
                {
                    byte[] blank = new byte[count];
                    Array.Fill(blank, (byte)0xFF);
                    Compare(blank, ReadArray(header, count));
                }
                else if (Bit(ControlReg, 0) || Bit(ControlReg, 6))
                {
                    _waitingForData = instruction;
                    _registers[StatusReg] = Busy;
                }
                else if (count == 0)
                {
                    Execute(header);
                }
                else
                {
                    _readData = ReadArray(header, count);
                }
                break;
        }
    }

    private void Fifo(byte[] header, int count)
    {
        if (!Bit(ControlReg, 0))
        {
            byte[] data = Answer(header, count);
            _readFifo.Clear();
            _readFifo.Enqueue(0);
            for (int i = 0; i < count; i += 4)
            {
                _readFifo.Enqueue(Pack(data, i, Math.Min(4, count - i)));
            }
            return;
        }

        var bytes = new List<byte>(header);
        for (int remaining = (int)_registers[PageSizeReg]; remaining > 0 && _writeFifo.Count > 0; remaining -= 4)
        {
            uint word = _writeFifo.Dequeue();
            int n = Math.Min(4, remaining);
            bytes.AddRange(Enumerable.Range(0, n).Select(k => (byte)(word >> (8 * (4 - n + k)))));
        }
        _writeFifo.Clear();
        Execute(bytes.ToArray());
    }

    // Verify and blank-check mismatch: the word index of the first difference and both words.
    private void Compare(byte[] expected, byte[] actual)
    {
        for (int i = 0; i < expected.Length; i += 4)
        {
            int n = Math.Min(4, expected.Length - i);
            if (!expected.AsSpan(i, n).SequenceEqual(actual.AsSpan(i, n)))
            {
                _registers[MismatchReg] = (uint)(i / 4);
                _registers[ExpectedReg] = Pack(expected, i, n);
                _registers[ActualReg] = Pack(actual, i, n);
                _registers[StatusReg] = Mismatch;
                return;
            }
        }
    }

    private byte[] ReadArray(byte[] header, int count)
    {
        byte[] data = Answer(header, count);
        AddCrc(data, read: true);
        return data;
    }

    private void AddCrc(byte[] data, bool read)
    {
        uint mode = (_registers[ControlReg] >> 27) & 7;
        if (read ? mode is 2 or 6 : mode is 1 or 5)
        {
            _crc.Append(data);
        }
    }

    private byte[] Answer(byte[] sent, int count)
    {
        if (Flash != null)
        {
            return Flash.Answer(sent, count);
        }
        byte[] empty = new byte[count];
        Array.Fill(empty, (byte)0xFF);
        return empty;
    }

    private void Execute(byte[] sent)
    {
        Flash?.Execute(sent);
    }

    // The instruction, then the register 2 count of address bytes, most significant first.
    private byte[] Header(byte instruction, uint address)
    {
        int count = (int)(_registers[AddressCountReg] & 0xF);
        return new[] { instruction }.Concat(Enumerable.Range(0, count).Select(i => (byte)(address >> (8 * (count - 1 - i))))).ToArray();
    }

    private bool Bit(int index, int bit)
    {
        return (_registers[index] & (1u << bit)) != 0;
    }

    // Up to four bytes in a word, first byte lowest, a short word top-aligned.
    private static uint Pack(byte[] bytes, int offset, int n)
    {
        uint word = 0;
        for (int k = 0; k < n && offset + k < bytes.Length; k++)
        {
            word |= (uint)bytes[offset + k] << (8 * (4 - n + k));
        }
        return word;
    }

    private class Register : IRegister
    {
        private readonly SimulatedSocket _socket;
        private readonly int _index;

        public Register(SimulatedSocket socket, int index)
        {
            _socket = socket;
            _index = index;
        }

        public uint Read() => _socket.ReadRegister(_index);

        public void Write(uint command) => _socket.WriteRegister(_index, command);

        public void WriteBitMask(uint value, int bitOffset, int bitCount)
        {
            uint mask = (uint)(((1UL << bitCount) - 1) << bitOffset);
            _socket.WriteRegister(_index, (_socket._registers[_index] & ~mask) | ((value << bitOffset) & mask));
        }
    }

    private class SimulatedPin : IPinResource
    {
        public SimulatedPin(string name)
        {
            PinName = name;
        }

        public string PinName { get; }
        public bool State { get; set; }

        public void SetPin(IDut dut, IHardwareControl control, bool value) => ((SimulatedSocket)control).SetPin(this, value);

        public bool ReadPin(IDut dut, IHardwareControl control) => State;
    }
}
