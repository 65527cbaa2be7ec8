/*
 * Checks how OpTps and the per-register types map option fields to bits, to a flat byte block and
 * to an address-keyed dictionary, and how CmdBase.Xor builds its check byte. Most tests set
 * fields, convert them out, load the result into a fresh object and read the fields back. That way
 * a wrong shift or mask shows up in both directions.
 */
using OptionByte;
using Utils;
using Xunit;

namespace Tests;

public class OptionRegisterTests
{
    [Fact]
    public void BlockOffsetsMatchRegisterOffsets()
    {
        var op = new OpTps();
        op.PCROP2SR.pcropx_strt = 0x1ABCD;
        op.BOOTR.boot_lock = 1;
        op.OPTR.rdp = 0xAA;
        var bytes = op.ToBytes();
        // 84 bytes is 21 four-byte words, and OPTR fills the first word because its offset is
        // 0x20.
        Assert.Equal(84, bytes.Length);
        // A register's bytes sit at its offset less 0x20, little-endian.
        Assert.Equal(new byte[] { 0xAA, 0, 0, 0 }, bytes.Take(4));
        // 0x1ABCD written little-endian gives CD AB 01 00.
        Assert.Equal(new byte[] { 0xCD, 0xAB, 0x01, 0x00 }, bytes.Skip((int)ADDR.PCROP2SR - 0x20).Take(4));
        // boot_lock sits in bit 16, so it shows as 1 in the register's third byte.
        Assert.Equal(new byte[] { 0, 0, 1, 0 }, bytes.Skip((int)ADDR.BOOTR - 0x20).Take(4));
        Assert.Equal(0xAB, bytes[0x34 - 0x20]);

        // Byte 2 of WRP2BR holds bits 16-23, where wrpxy_end sits, so this edit must read back as
        // wrpxy_end 7.
        bytes[ADDR.WRP2BR - 0x20 + 2] = 0x07;
        var back = new OpTps();
        back.FromBytes(bytes);
        Assert.Equal(0x1ABCDu, back.PCROP2SR.pcropx_strt);
        Assert.Equal(1, back.BOOTR.boot_lock);
        Assert.Equal(0xAA, back.OPTR.rdp);
        Assert.Equal(7, back.WRP2BR.wrpxy_end);
    }

    [Fact]
    public void RegistersRoundTripThroughTheOffsetMap()
    {
        var op = new OpTps();
        op.WRP1BR.wrpxy_strt = 3;
        op.PCROP1ER.pcrop_rdp = 1;
        var regs = new Dictionary<uint, uint>();
        op.ToRegs(ref regs);
        // Both key lists are sorted, so only the set matters: ToRegs writes an entry for every
        // address in ADDR.All.
        Assert.Equal(ADDR.All.OrderBy(a => a), regs.Keys.OrderBy(a => a));
        Assert.Equal(3u, regs[ADDR.WRP1BR]);
        // pcrop_rdp is bit 31 of the register.
        Assert.Equal(0x80000000u, regs[ADDR.PCROP1ER]);

        // 0x30000000 sets bits 28 and 29, which nrst_mode reads back as 3.
        regs[ADDR.OPTR] = 0x30000000;
        var back = new OpTps();
        back.FromRegs(regs);
        Assert.Equal(3, back.OPTR.nrst_mode);
        Assert.Equal(3, back.WRP1BR.wrpxy_strt);
        Assert.Equal(1, back.PCROP1ER.pcrop_rdp);
        regs.Remove(ADDR.BOOTR);
        // FromRegs looks up each address, so a dictionary that lacks one fails the whole load.
        Assert.Throws<KeyNotFoundException>(() => back.FromRegs(regs));
    }

    [Fact]
    public void OptrFieldsTakeTheirBits()
    {
        var optr = new TOPTR(ADDR.OPTR) { ihs_gate_dis = 1, nrst_mode = 5, nboot0 = 1, dbank = 1, nrst_stop = 1, rdp = 0xBB };
        // nrst_mode keeps its two low bits; bits 8-11, 21, 24, 25 and 30 stay 0.
        Assert.Equal(0x80000000u | 1u << 28 | 1u << 27 | 1u << 22 | 1u << 12 | 0xBB, optr.ToReg());
        var back = new TOPTR(ADDR.OPTR);
        back.FromReg(0xFFFFFFFF);
        // A register loaded from all ones writes back with the unowned bits cleared, so FromReg
        // keeps only the bits its fields cover.
        Assert.Equal(0xFFFFFFFFu & ~(0xFu << 8 | 1u << 21 | 3u << 24 | 1u << 30), back.ToReg());
        Assert.Equal(3, back.nrst_mode);
        Assert.Equal(0xFF, back.rdp);
    }

    [Fact]
    public void RangeRegistersMaskTheirFields()
    {
        var sr = new TPCROPxSR(ADDR.PCROP1SR) { pcropx_strt = 0x20001 };
        // pcropx_strt keeps 17 bits, so 0x20001 loses bit 17 and writes out as 1.
        Assert.Equal(1u, sr.ToReg());
        sr.FromReg(0xFFFFFFFF);
        Assert.Equal(0x1FFFFu, sr.pcropx_strt);

        var er = new TPCROPxER(ADDR.PCROP1ER);
        er.FromReg(0xFFFFFFFF);
        Assert.Equal(1, er.pcrop_rdp);
        Assert.Equal(0x1FFFFu, er.pcropx_end);
        // The end register adds pcrop_rdp at bit 31 to the same 17-bit field.
        Assert.Equal(0x8001FFFFu, er.ToReg());

        var wrp = new TWRPxyR(ADDR.WRP1AR) { wrpxy_strt = 2, wrpxy_end = 5 };
        // wrpxy_strt takes bits 0-7 and wrpxy_end takes bits 16-23.
        Assert.Equal(0x00050002u, wrp.ToReg());
        // The 0xFF bytes in bits 8-15 and 24-31 must be ignored.
        wrp.FromReg(0xFF12FF34);
        Assert.Equal(0x12, wrp.wrpxy_end);
        Assert.Equal(0x34, wrp.wrpxy_strt);

        var boot = new TBOOTR(ADDR.BOOTR);
        boot.FromReg(0xFFFFFFFF);
        // BOOTR keeps only bit 16.
        Assert.Equal(1u << 16, boot.ToReg());
    }

    [Fact]
    public void XorComplementsOneByteAndFoldsMore()
    {
        // A single byte is complemented, so 0x31 becomes 0xCE.
        Assert.Equal(0xCE, CmdBase.Xor(new byte[] { 0x31 }));
        Assert.Equal(0xFA, CmdBase.Xor(0x05));
        // Several bytes are XORed together with no complement, which gives 0x10.
        Assert.Equal(0x10, CmdBase.Xor(new byte[] { 0x00, 0x00, 0x10, 0x00 }));
        // The second argument limits the fold to the first four bytes; folding in the trailing
        // 0xFF as well would give 0xF7.
        Assert.Equal(0x08, CmdBase.Xor(new byte[] { 0x08, 0x00, 0x00, 0x00, 0xFF }, 4));
    }
}
