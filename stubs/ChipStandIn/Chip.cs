// Stand-in: the memory of a simulated tps32mx chip, the row 0x468 of deviceid.xlsx (128 KB of
// flash in two banks of 32 sectors of 2 KB), which both stand-in programs answer from.
namespace ChipStandIn;

public class Chip
{
    public const uint DeviceId = 0x468;
    public const uint FlashBase = 0x08000000;
    public const int SectorSize = 2048;
    public const int SectorCount = 64;
    /// <summary>
    /// The option registers at 0x48002000 + offset; the block from offset 0x20 to 0x73 is the
    /// 84 bytes that OpTps reads.
    /// </summary>
    public const uint OptionBase = 0x48002000;
    public const uint OptionFirst = 0x20;

    public readonly byte[] Flash = new byte[SectorCount * SectorSize];
    public readonly byte[] Options = new byte[84];
    public readonly HashSet<int> WriteProtected = new();
    public bool ReadoutProtected;

    public Chip()
    {
        Erase(0, SectorCount);
        for (uint off = OptionFirst; off < OptionFirst + Options.Length; off += 4)
            SetOption(off, 0xFFFFFFFF);
        SetOption(0x20, 0xFFEFF8AA);  // OPTR: rdp level 0 (0xAA), dual bank
        SetOption(0x24, 0x0001FFFF);  // PCROP1SR above PCROP1ER: no proprietary area
        SetOption(0x28, 0x80000000);
        SetOption(0x2C, 0x000000FF);  // WRP start above end: no write protection
        SetOption(0x30, 0x000000FF);
        SetOption(0x44, 0x0001FFFF);
        SetOption(0x48, 0x80000000);
        SetOption(0x4C, 0x000000FF);
        SetOption(0x50, 0x000000FF);
        SetOption(0x70, 0x00000000);  // BOOTR
    }

    public void Erase(int first, int count)
    {
        for (int i = first * SectorSize; i < (first + count) * SectorSize; i++)
            Flash[i] = 0xFF;
    }

    public bool IsOption(uint offset)
    {
        return offset >= OptionFirst && offset < OptionFirst + Options.Length && offset % 4 == 0;
    }

    public uint GetOption(uint offset)
    {
        return BitConverter.ToUInt32(Options, (int)(offset - OptionFirst));
    }

    public void SetOption(uint offset, uint value)
    {
        BitConverter.GetBytes(value).CopyTo(Options, (int)(offset - OptionFirst));
    }

    /// <summary>
    /// The array and index that hold addr to addr + count - 1, flash or the option block; null
    /// when the range leaves both.
    /// </summary>
    public (byte[] mem, int index)? Locate(uint addr, int count)
    {
        if (addr >= FlashBase && addr + (ulong)count <= FlashBase + (ulong)Flash.Length)
            return (Flash, (int)(addr - FlashBase));
        var first = OptionBase + OptionFirst;
        if (addr >= first && addr + (ulong)count <= first + (ulong)Options.Length)
            return (Options, (int)(addr - first));
        return null;
    }

    public byte[]? Read(uint addr, int count)
    {
        var at = Locate(addr, count);
        return at == null ? null : at.Value.mem.Skip(at.Value.index).Take(count).ToArray();
    }

    /// <summary>
    /// False, and nothing written, outside memory or in a write-protected sector.
    /// </summary>
    public bool Write(uint addr, byte[] data)
    {
        var at = Locate(addr, data.Length);
        if (at == null)
            return false;
        if (at.Value.mem == Flash)
        {
            for (int s = at.Value.index / SectorSize; s <= (at.Value.index + data.Length - 1) / SectorSize; s++)
                if (WriteProtected.Contains(s))
                    return false;
        }
        data.CopyTo(at.Value.mem, at.Value.index);
        return true;
    }
}
