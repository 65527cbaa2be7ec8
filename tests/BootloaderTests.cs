using Utils;
using Utils.Context;
using Xunit;

namespace Tests;

/// <summary>
/// The bootloader commands through CommPort and CommMgr, against the bootloader stand-in.
/// </summary>
[Collection("chip")]
public class BootloaderTests
{
    /// <summary>
    /// Flash base; the page tests add page numbers times 2048, so page 41 is 0x08000000 + 0x14800 =
    /// 0x08014800.
    /// </summary>
    const uint Flash = 0x08000000;

    /// <summary>
    /// Returns the bytes of the last BytesRead event, or null when the read fails or Links.Run
    /// gives up after 20 s without one.
    /// </summary>
    static byte[]? Read(uint addr, ushort count)
    {
        byte[]? bytes = null;
        var cmd = new CmdRdMem(addr, count);
        cmd.BytesRead += (name, b) => bytes = b;
        Links.Run(cmd);
        return bytes;
    }

    [Fact]
    public void SyncThenHeartbeatSetsTheChipId()
    {
        var synchronized = false;
        CommSynchronizedHandler onSync = () => synchronized = true;
        Links.Comm.CommSynchronized += onSync;
        // Id is cleared first so the check below can only pass if this heartbeat sets it.
        CurrentContext.ChipInfo.Id = 0;
        // Uart alone keeps an open UART link, so the port is closed first to force a new
        // synchronization.
        Links.Port.Close();
        Links.Uart();
        Assert.Equal(TCmdResult.SUCCESS, Links.Run(new CmdHeartBeat()));
        // The handler is removed so later tests on the shared CommMgr do not keep setting this
        // test's flag.
        Links.Comm.CommSynchronized -= onSync;
        Assert.True(synchronized);
        Assert.Equal(0x468u, CurrentContext.ChipInfo.Id);
    }

    [Fact]
    public void GetListsTheCommandsAndGetVersionTheVersion()
    {
        Links.Uart();
        ushort version = 0, version2 = 0;
        HashSet<byte>? cmds = null;
        var get = new CmdGet();
        get.CmdGetData += (v, c) => { version = v; cmds = c; };
        var getVersion = new CmdGetVersion();
        getVersion.VersionGot += v => version2 = (ushort)v;
        // Both commands run in one group; Get reports version 0x31 and 12 command codes, and
        // GetVersion must report the same version.
        Assert.Equal(TCmdResult.SUCCESS, Links.Run(get, getVersion));
        Assert.Equal(0x31, version);
        Assert.Equal(version, version2);
        Assert.Contains((byte)0x35, cmds!);
        Assert.Equal(12, cmds!.Count);
    }

    [Fact]
    public void WrittenBytesReadBackAlignedTo16()
    {
        Links.Uart();
        var data = Enumerable.Range(1, 20).Select(i => (byte)i).ToArray();
        Assert.Equal(TCmdResult.SUCCESS, Links.Run(new CmdWrMem(Flash + 0x1000, data, true)));
        // Only 20 bytes were written, so the 13 bytes after them in this 33-byte read must still
        // be erased (0xFF).
        var back = Read(Flash + 0x1000, 33)!;
        Assert.Equal(data, back.Take(20));
        Assert.All(back.Skip(20), b => Assert.Equal(0xFF, b));
        // CmdWrMem sends the count less one; 256 bytes go out as 0xFF.
        var page = Enumerable.Repeat((byte)0x5A, 256).ToArray();
        // A full 256-byte page goes out with the count byte 0xFF; the byte at 0x1900, just past
        // 0x1800 + 0x100, must stay erased, so the write covered exactly 256 bytes.
        Assert.Equal(TCmdResult.SUCCESS, Links.Run(new CmdWrMem(Flash + 0x1800, page, false)));
        Assert.Equal(page, Read(Flash + 0x1800, 256));
        Assert.Equal(0xFF, Read(Flash + 0x1900, 1)![0]);
    }

    [Fact]
    public void ExtendedEraseErasesAPageListAndTheWholeFlash()
    {
        Links.Uart();
        var data = new byte[] { 1, 2, 3, 4 };
        // Pages 3, 40, 41 and 42 each get the same four bytes, so each erase below can be checked
        // page by page.
        Assert.Equal(TCmdResult.SUCCESS, Links.Run(new CmdWrMem(Flash + 3 * 2048, data, false), new CmdWrMem(Flash + 40 * 2048, data, false), new CmdWrMem(Flash + 41 * 2048, data, false), new CmdWrMem(Flash + 42 * 2048, data, false)));
        bool? erased = null;
        // Erasing pages 3 and 41 must leave page 40 between them untouched.
        var pages = new CmdExErase(CmdExErase.ExEType.page4k, new List<ushort> { 3, 41 });
        pages.CmdResult += ok => erased = ok;
        Assert.Equal(TCmdResult.SUCCESS, Links.Run(pages));
        Assert.True(erased);
        Assert.Equal(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF }, Read(Flash + 3 * 2048, 4));
        Assert.Equal(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF }, Read(Flash + 41 * 2048, 4));
        Assert.Equal(data, Read(Flash + 40 * 2048, 4));
        Assert.Equal(TCmdResult.SUCCESS, Links.Run(new CmdExErase(CmdExErase.ExEType.page8k, new List<ushort> { 42 })));
        Assert.Equal(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF }, Read(Flash + 42 * 2048, 4));
        // After the bank1 erase, page 40 still holds its data; only the mass erase below clears
        // it.
        Assert.Equal(TCmdResult.SUCCESS, Links.Run(new CmdExErase(CmdExErase.ExEType.bank1)));
        Assert.Equal(data, Read(Flash + 40 * 2048, 4));
        Assert.Equal(TCmdResult.SUCCESS, Links.Run(new CmdExErase(CmdExErase.ExEType.mass)));
        Assert.Equal(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF }, Read(Flash + 40 * 2048, 4));
        // The page erase types need a page list, and building one without a list throws.
        Assert.Throws<ArgumentNullException>(() => new CmdExErase(CmdExErase.ExEType.page4k));
    }

    [Fact]
    public void GoClosesThePort()
    {
        Links.Uart();
        Assert.Equal(TCmdResult.SUCCESS, Links.Run(new CmdGo(Flash)));
        Assert.False(Links.Port.IsOpen);
    }

    [Fact]
    public void WriteProtectedSectorRefusesWritesUntilUnprotect()
    {
        Links.Uart();
        var data = new byte[] { 9, 9 };
        // Sectors 5 and 6 are protected, so a write to page 6 (0x3000) fails until CmdWrUnProtect,
        // which takes no list, lifts it; an empty list is refused when the command is built.
        Assert.Equal(TCmdResult.SUCCESS, Links.Run(new CmdWrProtect(new List<ushort> { 5, 6 })));
        Assert.Equal(TCmdResult.FAILED, Links.Run(new CmdWrMem(Flash + 6 * 2048, data, false)));
        Assert.Equal(TCmdResult.SUCCESS, Links.Run(new CmdWrUnProtect()));
        Assert.Equal(TCmdResult.SUCCESS, Links.Run(new CmdWrMem(Flash + 6 * 2048, data, false)));
        Assert.Throws<ArgumentException>(() => new CmdWrProtect(new List<ushort>()));
    }

    [Fact]
    public void ReadoutProtectionRefusesReadsAndItsLiftingErases()
    {
        Links.Uart();
        Assert.Equal(TCmdResult.SUCCESS, Links.Run(new CmdWrMem(Flash + 0x3000, new byte[] { 7, 7 }, false)));
        Assert.Equal(TCmdResult.SUCCESS, Links.Run(new CmdRdOutProtect()));
        // With readout protection on, reads fail; lifting it erases the flash, so the bytes
        // written at 0x3000 read back as 0xFF.
        Assert.Equal(TCmdResult.FAILED, Links.Run(new CmdRdMem(Flash + 0x3000, 2)));
        Assert.Equal(TCmdResult.SUCCESS, Links.Run(new CmdRdOutUnProtect()));
        Assert.Equal(new byte[] { 0xFF, 0xFF }, Read(Flash + 0x3000, 2));
    }

    [Fact]
    public void KeyIsAcknowledged()
    {
        Links.Uart();
        Assert.Equal(TCmdResult.SUCCESS, Links.Run(new CmdKey()));
    }

    [Fact]
    public void GroupStopsAtItsFirstFailingCommand()
    {
        Links.Uart();
        var lastRan = false;
        var last = new CmdRdMem(Flash, 4);
        last.BytesRead += (name, b) => lastRan = true;
        // The read at address 0 fails, so the group must stop there and never raise the third
        // read's BytesRead.
        Assert.Equal(TCmdResult.FAILED, Links.Run(new CmdRdMem(Flash, 4), new CmdRdMem(0x00000000, 4), last));
        Assert.False(lastRan);
        // The link still answers after the failure.
        Assert.Equal(TCmdResult.SUCCESS, Links.Run(new CmdKey()));
    }

    /// <summary>
    /// A command that answers every Parse with its Reply, and records that it was sent.
    /// </summary>
    class Probe : CmdBase
    {
        /// <summary>
        /// Reply is what Parse returns; Sent records whether the group ever called SendCmd on this
        /// probe.
        /// </summary>
        public TCmdResult Reply;
        public bool Sent;
        public override void SendCmd() => Sent = true;
        public override TCmdResult Parse(List<byte> buf)
        {
            // Clearing the buffer consumes the reply, as a real command would.
            buf.Clear();
            return Reply;
        }
    }

    [Fact]
    public void GroupSendsNothingAfterItsFailure()
    {
        var next = new Probe { Reply = TCmdResult.SUCCESS };
        var group = new CmdGroup();
        group.AddCmd(new Probe { Reply = TCmdResult.FAILED });
        group.AddCmd(next);
        // SendCmd and Parse are called directly, with no port, to watch what the group does after
        // a failure.
        group.SendCmd();
        Assert.Equal(TCmdResult.FAILED, group.Parse(new List<byte> { CmdBase.CMD_NACK_BYTE }));
        // After the first probe fails, even an ACK leaves the group at FAILED, and the second
        // probe is never sent.
        Assert.Equal(TCmdResult.FAILED, group.Parse(new List<byte> { CmdBase.CMD_ACK_BYTE }));
        Assert.False(next.Sent);
    }
}
