/*
 * Runs the same read-modify-write through the OptionByte facade over the UART and the telnet link,
 * and checks that a second read gets the changed values.
 */
using CommPort;
using OptionByte;
using Xunit;

namespace Tests;

/// <summary>
/// OptionByte over each link: Read hands OBRead what the stand-in holds, Write changes it.
/// </summary>
[Collection("chip")]
public class OptionByteLinkTests
{
    /// <summary>
    /// Subscribes to OBRead, reads, waits up to 20 s and unsubscribes; returns null when no OBRead
    /// came.
    /// </summary>
    static OpTps? Read(OptionByte.OptionByte ob)
    {
        OpTps? read = null;
        Action<OpTps> onRead = op => read = op;
        ob.OBRead += onRead;
        ob.Read();
        Links.WaitFor(() => read != null);
        ob.OBRead -= onRead;
        return read;
    }

    /// <summary>
    /// Both managers are wired, so the one facade serves whichever link is open.
    /// </summary>
    static OptionByte.OptionByte Facade()
    {
        var ob = new OptionByte.OptionByte(Links.Port);
        ob.HandleCmd += Links.Comm.EnqCmd;
        ob.TelHandleCmd += Links.Tel.Exec;
        return ob;
    }

    [Theory]
    [InlineData(CommType.Commbuf)]
    [InlineData(CommType.telnet)]
    public void WriteChangesWhatReadGets(CommType link)
    {
        Action open = link == CommType.Commbuf ? Links.Uart : () => Links.Telnet();
        open();
        var ob = Facade();
        var op = Read(ob)!;
        Assert.Equal(0xAA, op.OPTR.rdp);
        Assert.Equal(0x1FFFFu, op.PCROP1SR.pcropx_strt);
        // PCROP2ER as a register has only bit 31 set.
        Assert.Equal(1u << 31, op.PCROP2ER.ToReg());

        // The byte cast wraps 255 to 0, and 1 minus boot_lock swaps 0 and 1, so both values must
        // differ after the write.
        var end = (byte)(op.WRP2AR.wrpxy_end + 1);
        op.WRP2AR.wrpxy_end = end;
        op.BOOTR.boot_lock = (byte)(1 - op.BOOTR.boot_lock);
        var bootLock = op.BOOTR.boot_lock;
        var done = false;
        // The write counts as done once a notification says "completed" or "succeeded".
        ob.CmdResultNotify += text => done |= text.Contains("completed") || text.Contains("succeeded");
        ob.Write();
        Assert.True(Links.WaitFor(() => done));
        // A UART write ends with the port closed and a telnet write leaves it open; this only
        // waits for that and does not check it.
        Links.WaitFor(() => Links.Port.IsOpen == (link == CommType.telnet));

        // The link is opened again, since a UART write closes it, and a new facade reads the
        // values back.
        open();
        var back = Read(Facade())!;
        Assert.Equal(end, back.WRP2AR.wrpxy_end);
        Assert.Equal(bootLock, back.BOOTR.boot_lock);
    }
}
