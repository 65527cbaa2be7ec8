// Stand-in: the chip's UART bootloader, spoken on standard input and output (socat makes that a
// serial port). It speaks the protocol as the Cmd* classes of Utils build and parse it.
namespace ChipStandIn;

public class Bootloader
{
    const byte ACK = 0xA3, NACK = 0x1A;
    const byte Version = 0x31;
    static readonly byte[] Commands = { 0x11, 0x12, 0x13, 0x31, 0x32, 0x33, 0x35, 0x71, 0x72, 0x73, 0x74, 0x3A };

    readonly Chip chip = new();
    readonly Stream input, output;

    public Bootloader(Stream input, Stream output)
    {
        this.input = input;
        this.output = output;
    }

    byte Next()
    {
        int b = input.ReadByte();
        if (b < 0)
            throw new EndOfStreamException();
        return (byte)b;
    }

    byte[] Next(int count)
    {
        var bytes = new byte[count];
        for (int i = 0; i < count; i++)
            bytes[i] = Next();
        return bytes;
    }

    static byte Xor(IEnumerable<byte> bytes)
    {
        return bytes.Aggregate((byte)0, (x, b) => (byte)(x ^ b));
    }

    void Send(params byte[] bytes)
    {
        output.Write(bytes, 0, bytes.Length);
        output.Flush();
    }

    /// <summary>
    /// Four address bytes, big-endian, and their XOR; null when the XOR is wrong.
    /// </summary>
    uint? Address()
    {
        var bytes = Next(5);
        if (Xor(bytes.Take(4)) != bytes[4])
            return null;
        return (uint)(bytes[0] << 24 | bytes[1] << 16 | bytes[2] << 8 | bytes[3]);
    }

    /// <summary>
    /// A two-byte count N-1, N two-byte numbers, all big-endian, then the XOR of them all; null
    /// when the XOR is wrong.
    /// </summary>
    List<int>? NumberList(byte[] count)
    {
        var bytes = Next(((count[0] << 8 | count[1]) + 1) * 2);
        if (Xor(count.Concat(bytes)) != Next())
            return null;
        return Enumerable.Range(0, bytes.Length / 2).Select(i => bytes[2 * i] << 8 | bytes[2 * i + 1]).ToList();
    }

    public void Run()
    {
        try
        {
            while (true)
                Answer(Next());
        }
        catch (EndOfStreamException)
        {
        }
    }

    void Answer(byte code)
    {
        if (code == 0x7F)
        {
            Send(ACK);
            return;
        }
        if ((byte)(code ^ Next()) != 0xFF || !Commands.Contains(code))
        {
            Send(NACK);
            return;
        }
        if (code == 0x31 && chip.ReadoutProtected)
        {
            Send(NACK);
            return;
        }
        Send(ACK);
        switch (code)
        {
            case 0x11:
                Send(new byte[] { (byte)Commands.Length, Version }.Concat(Commands).Concat(new[] { ACK }).ToArray());
                break;
            case 0x12:
                Send(Version, ACK);
                break;
            case 0x13:
                Send(0x03, (byte)(Chip.DeviceId >> 24), (byte)(Chip.DeviceId >> 16), (byte)(Chip.DeviceId >> 8), (byte)(Chip.DeviceId & 0xFF), ACK);
                break;
            case 0x31:
                ReadMemory();
                break;
            case 0x32:
                Send(Address() is uint go && chip.Locate(go, 1) != null ? ACK : NACK);
                break;
            case 0x33:
                WriteMemory();
                break;
            case 0x35:
                ExtendedErase();
                break;
            case 0x71:
                var sectors = NumberList(Next(2));
                if (sectors == null || sectors.Any(s => s >= Chip.SectorCount))
                {
                    Send(NACK);
                    break;
                }
                chip.WriteProtected.UnionWith(sectors);
                Send(ACK);
                break;
            case 0x72:
                chip.WriteProtected.Clear();
                Send(ACK);
                break;
            case 0x73:
                chip.ReadoutProtected = true;
                Send(ACK);
                break;
            case 0x74:
                // Lifting readout protection erases the flash.
                chip.Erase(0, Chip.SectorCount);
                chip.ReadoutProtected = false;
                Send(ACK);
                break;
        }
    }

    /// <summary>
    /// The address phase of Read and Write Memory: ACK for a good XOR, else NACK and null.
    /// </summary>
    uint? AcceptAddress()
    {
        var addr = Address();
        Send(addr == null ? NACK : ACK);
        return addr;
    }

    void ReadMemory()
    {
        var addr = AcceptAddress();
        if (addr == null)
            return;
        var count = Next(2);
        var data = (byte)(count[0] ^ count[1]) == 0xFF ? chip.Read(addr.Value, count[0] + 1) : null;
        if (data == null)
        {
            Send(NACK);
            return;
        }
        Send(new[] { ACK }.Concat(data).ToArray());
    }

    void WriteMemory()
    {
        var addr = AcceptAddress();
        if (addr == null)
            return;
        var count = Next();
        var data = Next(count + 1);
        bool ok = Xor(data.Prepend(count)) == Next() && chip.Write(addr.Value, data);
        Send(ok ? ACK : NACK);
    }

    /// <summary>
    /// 0xFFFF mass, 0xFFFE bank 1, 0xFFFD bank 2 (then their XOR), else a page list.
    /// </summary>
    void ExtendedErase()
    {
        var code = Next(2);
        int special = code[0] << 8 | code[1];
        int half = Chip.SectorCount / 2;
        if (special >= 0xFFFD)
        {
            if (Xor(code) != Next())
            {
                Send(NACK);
                return;
            }
            if (special == 0xFFFF)
                chip.Erase(0, Chip.SectorCount);
            else
                chip.Erase(special == 0xFFFE ? 0 : half, half);
            Send(ACK);
            return;
        }
        var pages = NumberList(code);
        if (pages == null || pages.Any(p => p >= Chip.SectorCount))
        {
            Send(NACK);
            return;
        }
        foreach (var page in pages)
            chip.Erase(page, 1);
        Send(ACK);
    }
}
