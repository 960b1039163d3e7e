// Stand-in for the flash chip in the programmer socket: a 2 MiB SPI NOR flash
// that answers the SPI transactions the simulated FPGA (SimulatedSocket) clocks
// into it. One of the parts the algorithms support; not project code.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

namespace ViperHost;

public enum Maker
{
    Macronix,
    Winbond,
    Issi,
    Altera
}

/// <summary>A part the socket can hold: its maker and the IDs it answers.</summary>
public class FlashPart
{
    public static readonly FlashPart[] All =
    {
        new FlashPart("MX25V1645F", Maker.Macronix, 0xC2, 0x23, 0x15),
        new FlashPart("MX25U1635F", Maker.Macronix, 0xC2, 0x25, 0x35),
        new FlashPart("W25Q16JV", Maker.Winbond, 0xEF, 0x70, 0x15),
        new FlashPart("IS25WP016D", Maker.Issi, 0x9D, 0x70, 0x15),
        new FlashPart("IS25LP016D", Maker.Issi, 0x9D, 0x60, 0x15),
        new FlashPart("EPCS16", Maker.Altera) { SiliconId = 0x14 },
    };

    private FlashPart(string name, Maker maker, params byte[] jedecId)
    {
        Name = name;
        Maker = maker;
        JedecId = jedecId;
    }

    public string Name { get; }
    public Maker Maker { get; }
    public byte[] JedecId { get; }
    public byte? SiliconId { get; private init; }

    public static FlashPart Find(string name)
    {
        return All.FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
            ?? throw new ArgumentException($"Unknown part '{name}'; parts: {string.Join(", ", All.Select(p => p.Name))}");
    }
}

public class SimulatedFlash
{
    public const int Size = 2 * 1024 * 1024;

    // The registers of each maker, by their read opcode (the ISSI auto-boot register has four bytes).
    private static readonly Dictionary<Maker, byte[]> ReadOpcodes = new()
    {
        [Maker.Macronix] = new byte[] { 0x05, 0x15, 0x2B },
        [Maker.Winbond] = new byte[] { 0x05, 0x35, 0x15 },
        [Maker.Issi] = new byte[] { 0x05, 0x48, 0x61, 0x81, 0x14 },
        [Maker.Altera] = new byte[] { 0x05 },
    };

    // The registers each write opcode fills with its data bytes, in order.
    private static readonly Dictionary<Maker, Dictionary<byte, byte[]>> WriteOpcodes = new()
    {
        [Maker.Macronix] = new() { [0x01] = new byte[] { 0x05, 0x15 } },
        [Maker.Winbond] = new() { [0x01] = new byte[] { 0x05, 0x35 }, [0x31] = new byte[] { 0x35 }, [0x11] = new byte[] { 0x15 } },
        [Maker.Issi] = new()
        {
            [0x01] = new byte[] { 0x05 }, [0x42] = new byte[] { 0x48 }, [0x63] = new byte[] { 0x61 }, [0x65] = new byte[] { 0x61 },
            [0x83] = new byte[] { 0x81 }, [0x85] = new byte[] { 0x81 }, [0x15] = new byte[] { 0x14 },
        },
        [Maker.Altera] = new() { [0x01] = new byte[] { 0x05 } },
    };

    private byte _rpmcStatus;

    public SimulatedFlash(FlashPart part)
    {
        Part = part;
        Array.Fill(Memory, (byte)0xFF);
        foreach (byte opcode in ReadOpcodes[part.Maker])
        {
            Registers[opcode] = new byte[part.Maker == Maker.Issi && opcode == 0x14 ? 4 : 1];
        }
    }

    public FlashPart Part { get; }
    public byte[] Memory { get; } = new byte[Size];
    public byte[] UniqueId { get; } = RandomNumberGenerator.GetBytes(16);

    /// <summary>Register contents by read opcode.</summary>
    public Dictionary<byte, byte[]> Registers { get; } = new();

    public bool Powered { get; set; }

    /// <summary>While set, the RPMC status (0x96) answers busy with the completion bit clear.</summary>
    public bool RpmcBusy { get; set; }

    /// <summary>How many block erases (0xD8) the chip has received.</summary>
    public int BlockErases { get; private set; }

    /// <summary>The RPMC root keys of the four counters; null while not written.</summary>
    public byte[][] RootKeys { get; } = new byte[4][];

    /// <summary>The bytes the chip shifts out after it has received <paramref name="sent"/>.</summary>
    public byte[] Answer(byte[] sent, int count)
    {
        var answer = new byte[count];
        Array.Fill(answer, (byte)0xFF);
        if (!Powered || sent.Length == 0)
        {
            return answer;
        }

        byte opcode = sent[0];
        byte[] source = null;
        if (opcode is 0x03 or 0x0B or 0x3B or 0x6B)
        {
            int address = Address(sent);
            // Bytes asked for past the end of the array stay 0xFF here, whereas a real SPI NOR
            // part rolls its read address over to 0 and keeps shifting data out.
            Array.Copy(Memory, address, answer, 0, Math.Min(count, Size - address));
            return answer;
        }

        if (opcode == 0x9F && Part.JedecId.Length > 0)
        {
            source = Part.JedecId;
        }
        else if (opcode == 0xAB && Part.SiliconId.HasValue)
        {
            source = new[] { Part.SiliconId.Value };
        }
        else if (opcode is 0x4B or 0x5A)
        {
            source = UniqueId;
        }
        else if (opcode == 0x96)
        {
            source = new[] { RpmcBusy ? (byte)0x01 : _rpmcStatus };
            Array.Clear(answer);
        }
        else if (Registers.TryGetValue(opcode, out byte[] register))
        {
            for (int i = 0; i < count; i++)
            {
                answer[i] = register[i % register.Length];
            }
            return answer;
        }

        if (source != null)
        {
            Array.Copy(source, answer, Math.Min(count, source.Length));
        }
        return answer;
    }

    /// <summary>Acts on a transaction that wrote <paramref name="sent"/> into the chip.</summary>
    public void Execute(byte[] sent)
    {
        if (!Powered || sent.Length == 0)
        {
            return;
        }

        byte opcode = sent[0];
        // A real SPI NOR part ignores program and erase commands unless a Write Enable command has
        // set its write-enable latch first, and it reports busy in status bit 0 while it works;
        // this stub acts on each command at once, keeps no latch and sets no busy bit itself.
        switch (opcode)
        {
            case 0x02:
                int address = Address(sent);
                // A real part wraps a page program at the end of its 256-byte page back to the
                // start of that page; here the address runs on across page boundaries and stops
                // only at the end of memory.
                for (int i = 4; i < sent.Length && address < Size; i++, address++)
                {
                    Memory[address] &= sent[i];
                }
                break;
            case 0x20:
                Erase(Address(sent) & ~0xFFF, 0x1000);
                break;
            case 0xD8:
                BlockErases++;
                Erase(Address(sent) & ~0xFFFF, 0x10000);
                break;
            case 0xC7:
            case 0x60:
                Erase(0, Size);
                break;
            case 0x9B:
                _rpmcStatus = Rpmc(sent);
                break;
            case 0x2F when Part.Maker == Maker.Macronix:
                Registers[0x2B][0] |= 0x02;
                break;
            default:
                if (WriteOpcodes[Part.Maker].TryGetValue(opcode, out byte[] targets))
                {
                    int next = 1;
                    foreach (byte target in targets)
                    {
                        byte[] register = Registers[target];
                        int length = Math.Min(register.Length, sent.Length - next);
                        if (length <= 0)
                        {
                            break;
                        }
                        Array.Copy(sent, next, register, 0, length);
                        next += length;
                    }
                }
                break;
        }
    }

    private void Erase(int address, int length)
    {
        Array.Fill(Memory, (byte)0xFF, address, Math.Min(length, Size - address));
    }

    private static int Address(byte[] sent)
    {
        return sent.Length < 4 ? 0 : ((sent[1] << 16) | (sent[2] << 8) | sent[3]) % Size;
    }

    // RPMC command: type, counter address, reserved, then the payload. Answers the status.
    private byte Rpmc(byte[] sent)
    {
        const byte done = 0x80, keyState = 0x02, mismatch = 0x04;
        if (sent.Length < 4 || sent[2] >= RootKeys.Length)
        {
            return mismatch;
        }

        byte type = sent[1], counter = sent[2];
        byte[] header = sent.Take(4).ToArray();
        byte[] payload = sent.Skip(4).ToArray();
        if (type == 0 && payload.Length >= 60)
        {
            if (RootKeys[counter] != null)
            {
                return keyState;
            }
            byte[] key = payload.Take(32).ToArray();
            if (!HMACSHA256.HashData(key, header).Skip(4).SequenceEqual(payload.Skip(32).Take(28)))
            {
                return mismatch;
            }
            RootKeys[counter] = key;
            return done;
        }

        if (type == 1 && payload.Length >= 36)
        {
            if (RootKeys[counter] == null)
            {
                return keyState;
            }
            byte[] keyData = payload.Take(4).ToArray();
            byte[] hmacKey = HMACSHA256.HashData(RootKeys[counter], keyData);
            return HMACSHA256.HashData(hmacKey, header.Concat(keyData).ToArray()).SequenceEqual(payload.Skip(4).Take(32)) ? done : mismatch;
        }

        return mismatch;
    }
}
