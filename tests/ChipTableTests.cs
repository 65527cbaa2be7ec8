/*
 * Checks the chip lookup in ChipConfigHelper and the address ordering of HexStock blocks.
 */
using EraseAndProg;
using Xunit;

namespace Tests;

public class ChipTableTests
{
    [Fact]
    public void ChipIsFoundByNumericAndTextId()
    {
        // The table holds sizes and bank counts as double values; 0x468 is the part with 128 of
        // flash, two banks of 32 sectors and one bank of 64 sectors of size 2.
        var chip = ChipConfigHelper.GetChipConfig(0x468);
        Assert.Equal("TPS32MX103CB", chip.PartNumber);
        Assert.Equal(128.0, chip.Flashsize);
        Assert.Equal(2.0, chip.DBank.Bank);
        Assert.Equal(32.0, chip.DBank.SectorNum);
        Assert.Equal(1.0, chip.SBank.Bank);
        Assert.Equal(64.0, chip.SBank.SectorNum);
        Assert.Equal(2.0, chip.SBank.SectorSize);
        // The numeric and the text lookup return the same instance.
        Assert.Same(chip, ChipConfigHelper.GetChipConfig("0x468"));
        // The text lookup is exact; the numeric one ignores case and has no leading zero.
        Assert.Null(ChipConfigHelper.GetChipConfig("0X468"));
        Assert.Null(ChipConfigHelper.GetChipConfig(0x999));
    }

    [Fact]
    public void HexStockKeepsBlocksInAddressOrder()
    {
        // Blocks are added out of order; the keys must still come back sorted, and Append adds to
        // the end of an existing block.
        var stock = new HexStock();
        stock.AddNew(0x100);
        stock.AddNew(0x10);
        stock.Append(0x100, new List<byte> { 1, 2 });
        stock.Append(0x100, new List<byte> { 3 });
        Assert.Equal(new[] { 0x10, 0x100 }, stock.data.Keys);
        Assert.Equal(new byte[] { 1, 2, 3 }, stock.data[0x100]);
        // Adding a block at an address a second time, or appending where no block starts, throws.
        Assert.Throws<ArgumentException>(() => stock.AddNew(0x10));
        Assert.Throws<KeyNotFoundException>(() => stock.Append(0x20, new List<byte>()));
    }
}
