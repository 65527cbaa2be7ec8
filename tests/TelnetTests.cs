/*
 * Runs the OpenOCD commands end to end through the Links helper, whose Exec takes one or more
 * commands and returns one overall result. The tests share the "chip" collection, so xUnit does
 * not run them in parallel. Flash is not assumed blank: the tests that write first erase the
 * sectors they check. Two tests reach into TelCommMgr's private curntCmd field and Parse method by
 * reflection, so renaming either one breaks them.
 */
using System.Reflection;
using Utils.Context;
using Utils;
using Utils.telCmds;
using Xunit;

namespace Tests;

/// <summary>
/// The OpenOCD commands through CommPort and TelCommMgr, against the OpenOCD stand-in.
/// </summary>
[Collection("chip")]
public class TelnetTests
{
    /// <summary>
    /// Flash base address; the tests address sector n as Flash + n * 2048.
    /// </summary>
    const uint Flash = 0x08000000;

    /// <summary>
    /// Returns null when ReadRet is never raised.
    /// </summary>
    static List<byte>? Read(uint addr, uint count)
    {
        List<byte>? bytes = null;
        var cmd = new CmdFlashRead(addr, count);
        cmd.ReadRet += b => bytes = b;
        Links.Exec(cmd);
        return bytes;
    }

    [Fact]
    public void FlashWriteReadsBackAndNeedsErasedFlash()
    {
        Links.Telnet();
        Assert.Equal(TCmdResult.SUCCESS, Links.Exec(new CmdSectorErase(10, 10)));
        // The 64-bit value lands little-endian with 0x88 first, and the ninth byte stays erased at
        // 0xFF.
        Assert.Equal(TCmdResult.SUCCESS, Links.Exec(new CmdFlashWrite(Flash + 10 * 2048, 0x1122334455667788UL)));
        Assert.Equal(new byte[] { 0x88, 0x77, 0x66, 0x55, 0x44, 0x33, 0x22, 0x11, 0xFF }, Read(Flash + 10 * 2048, 9));
        var notices = new List<string>();
        var again = new CmdFlashWrite(Flash + 10 * 2048, 1UL);
        again.Notice += notices.Add;
        // Writing over programmed flash fails, and the notice says why.
        Assert.Equal(TCmdResult.FAILED, Links.Exec(again));
        Assert.Contains("The destination address may need to be erased first", notices);
    }

    [Fact]
    public void MassEraseAndSectorEraseEraseWhatTheyName()
    {
        Links.Telnet();
        Assert.Equal(TCmdResult.SUCCESS, Links.Exec(new CmdMassErase()));
        // Both writes run in turn in one call, and the call returns SUCCESS here.
        Assert.Equal(TCmdResult.SUCCESS, Links.Exec(new CmdFlashWrite(Flash + 2 * 2048, 1UL), new CmdFlashWrite(Flash + 3 * 2048, 2UL)));
        // Only sector 2 is erased, so sector 3 keeps its value of 2.
        Assert.Equal(TCmdResult.SUCCESS, Links.Exec(new CmdSectorErase(2, 2)));
        Assert.Equal(0xFF, Read(Flash + 2 * 2048, 1)![0]);
        Assert.Equal(2, Read(Flash + 3 * 2048, 1)![0]);
        Assert.Equal(TCmdResult.SUCCESS, Links.Exec(new CmdMassErase()));
        Assert.Equal(0xFF, Read(Flash + 3 * 2048, 1)![0]);
        // A range the target rejects fails the erase.
        Assert.Equal(TCmdResult.FAILED, Links.Exec(new CmdSectorErase(70, 80)));
    }

    [Fact]
    public void HaltAndResetAreAnswered()
    {
        Links.Telnet();
        var notices = new List<string>();
        var reset = new CmdReset();
        reset.Notice += notices.Add;
        Assert.Equal(TCmdResult.SUCCESS, Links.Exec(reset, new CmdHalt()));
        // Notice is raised once, with the text reset, and CmdHalt after it still succeeds.
        Assert.Equal(new[] { "reset" }, notices);
    }

    [Fact]
    public void WrittenImageVerifiesUntilItChanges()
    {
        Links.Telnet();
        var file = Path.GetTempFileName();
        // The 3000 bytes of i mod 256 span more than one 2048-byte sector from 0x08004000.
        File.WriteAllBytes(file, Enumerable.Range(0, 3000).Select(i => (byte)i).ToArray());
        bool? written = null, verified = null;
        var prog = new CmdProg($"flash write_image erase {file} 0x08004000");
        prog.ActionRet += (ok, text) => written = ok;
        var verify = new CmdVerify($"verify_image {file} 0x08004000");
        verify.ActionRet += (ok, text) => verified = ok;
        Assert.Equal(TCmdResult.SUCCESS, Links.Exec(prog, verify));
        Assert.True(written);
        Assert.True(verified);
        File.WriteAllBytes(file, new byte[] { 0xEE });
        // Once the file is changed to a single 0xEE byte, the same verify fails.
        Assert.Equal(TCmdResult.FAILED, Links.Exec(new CmdVerify($"verify_image {file} 0x08004000")));
        File.Delete(file);
    }

    [Fact]
    public void CustomCommandSucceedsOnItsText()
    {
        Links.Telnet();
        bool? ok = null;
        var cmd = new CstmCmd("flash mdb 0x08000000 4", "0x08000000:");
        cmd.ActionRet += r => ok = r;
        Assert.Equal(TCmdResult.SUCCESS, Links.Exec(cmd));
        Assert.True(ok);
        // An unknown command never shows the expected text, so it fails.
        Assert.Equal(TCmdResult.FAILED, Links.Exec(new CstmCmd("no_such_command", "written")));
    }

    [Fact]
    public void FirstReplyOfALinkSetsTheChipId()
    {
        // Id is cleared first, so only the new link's first reply can set it.
        CurrentContext.ChipInfo.Id = 0;
        Links.Telnet(fresh: true);
        Assert.Equal(0x468u, CurrentContext.ChipInfo.Id);
    }

    [Fact]
    public void ChipIdRightBeforeThePromptIsRead()
    {
        var tel = new TelCommMgr();
        // Sets the private current command by reflection, so no link is needed.
        typeof(TelCommMgr).GetField("curntCmd", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(tel, new CmdHalt());
        CurrentContext.ChipInfo.Id = 0;
        // Here the id line runs straight into the prompt with no comma after it, and the id must
        // still be read.
        typeof(TelCommMgr).GetMethod("Parse", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(tel, new object[] { "halt,device id = 0x00000468> " });
        Assert.Equal(0x468u, CurrentContext.ChipInfo.Id);
    }

    [Fact]
    public void SequenceStopsAtAFailingCommand()
    {
        Links.Telnet();
        var resetSent = false;
        var reset = new CmdReset();
        reset.Notice += x => resetSent = true;
        // The failing middle command stops the sequence, so the reset is never sent and raises no
        // notice.
        Assert.Equal(TCmdResult.FAILED, Links.Exec(new CmdHalt(), new CstmCmd("no_such_command", "written"), reset));
        Assert.False(resetSent);
        // The link still answers after the failure.
        Assert.Equal(TCmdResult.SUCCESS, Links.Exec(new CmdHalt()));
    }
}
