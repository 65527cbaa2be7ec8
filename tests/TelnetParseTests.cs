/*
 * Feeds reply text straight to each telnet command's Parse and checks the result it returns and
 * the events it raises. A command stays RUNING until the prompt "> " arrives, then settles on
 * SUCCESS or FAILED from what it saw. It keeps what it learned across calls, so an echo in one
 * chunk and the prompt in the next still count.
 */
using Utils;
using Utils.telCmds;
using Xunit;

namespace Tests;

/// <summary>
/// The telnet parsers on replies as CommPort hands them on: whole, line breaks as commas.
/// </summary>
public class TelnetParseTests
{
    [Fact]
    public void ReadRTakesTheValueAfterTheLastEquals()
    {
        uint value = 0;
        var cmd = new ReadR(0x20);
        cmd.ReadRet += (addr, v) => value = v;
        // An echo alone, with no prompt yet, keeps the command running.
        Assert.Equal(TCmdResult.RUNING, cmd.Parse("tps32mx option_read 0 32,"));
        // Two '=' signs appear, and the value after the last one, 0xffeff8aa, is the register
        // value rather than the device id.
        Assert.Equal(TCmdResult.SUCCESS, cmd.Parse("tps32mx option_read 0 32,device id = 0x00000468,option register [0x48002020] = 0xffeff8aa,> "));
        Assert.Equal(0xFFEFF8AAu, value);
        // An error line before the prompt fails the read.
        Assert.Equal(TCmdResult.FAILED, cmd.Parse("tps32mx option_read 0 3,Error: no option register,> "));
    }

    [Fact]
    public void FlashReadTakesEveryLinesBytesOrFails()
    {
        var bytes = new List<byte>();
        var cmd = new CmdFlashRead(0x08000000, 18);
        cmd.ReadRet += b => bytes = b;
        // Each line after the echo gives an address and hex bytes, 16 from the first line and 2
        // from the second, matching the 18 asked for.
        Assert.Equal(TCmdResult.SUCCESS, cmd.Parse("flash mdb 134217728 18,0x08000000: 00 01 02 03 04 05 06 07 08 09 0a 0b 0c 0d 0e 0f,0x08000010: 10 ff,> "));
        Assert.Equal(Enumerable.Range(0, 17).Select(i => (byte)i).Append((byte)0xFF), bytes);
        string? notice = null;
        var failed = new CmdFlashRead(0, 4);
        failed.Notice += n => notice = n;
        Assert.Equal(TCmdResult.FAILED, failed.Parse("flash mdb 0 4,Failed to read memory at 0x00000000,> "));
        // Notice carries the reply after the echo line, with the prompt included.
        Assert.Equal("Failed to read memory at 0x00000000,> ", notice);
    }

    [Fact]
    public void ResetRemembersAnEchoFromAnEarlierChunk()
    {
        var cmd = new CmdReset();
        Assert.Equal(TCmdResult.RUNING, cmd.Parse("reset,"));
        Assert.Equal(TCmdResult.SUCCESS, cmd.Parse("> "));
        // A prompt that follows some other echo fails.
        Assert.Equal(TCmdResult.FAILED, new CmdReset().Parse("halt,> "));
    }

    [Fact]
    public void CustomCommandWaitsOnABarePrompt()
    {
        var cmd = new CstmCmd("flash mdb 0 1", "0x");
        // A prompt before any expected text has appeared does not end the command.
        Assert.Equal(TCmdResult.RUNING, cmd.Parse("\r\n> "));
        Assert.Equal(TCmdResult.SUCCESS, cmd.Parse("0x08000000: ff,> "));
        // With no expected text given, the echo plus the prompt is enough.
        Assert.Equal(TCmdResult.SUCCESS, new CstmCmd("reset").Parse("reset,> "));
        var echoFirst = new CstmCmd("flash mdb 0 1", "0x08000000:");
        // Here the echo comes alone and the expected text arrives with the prompt in a later
        // chunk.
        Assert.Equal(TCmdResult.RUNING, echoFirst.Parse("flash mdb 0 1,"));
        Assert.Equal(TCmdResult.SUCCESS, echoFirst.Parse("0x08000000: ff,> "));
    }

    [Fact]
    public void WriteRSucceedsOnlyOnAWrittenRegisterAtThePrompt()
    {
        var cmd = new WriteR(new KeyValuePair<uint, uint>(0x20, 0xFFEFF8AA));
        // 4293916842 is 0xFFEFF8AA in decimal, and the echo on its own does not end the command.
        Assert.Equal(TCmdResult.RUNING, cmd.Parse("tps32mx option_write 0 32 4293916842"));
        Assert.Equal(TCmdResult.SUCCESS, cmd.Parse(",option register [0x48002020] = 0xffeff8aa written,> "));
        var bad = new WriteR(new KeyValuePair<uint, uint>(3, 1));
        // Offset 3 draws an error before the prompt.
        Assert.Equal(TCmdResult.FAILED, bad.Parse("tps32mx option_write 0 3 1,Error: no option register at offset 0x3,> "));
    }

    [Fact]
    public void SequenceWithNoActiveCommandFails()
    {
        TCmdResult? state = null;
        var seq = new CmdSeq();
        seq.CmdGroupStateChanged += (name, result, phase) => state = result;
        // With no commands queued, a prompt fails the sequence and raises CmdGroupStateChanged
        // with FAILED.
        Assert.Equal(TCmdResult.FAILED, seq.Parse("> "));
        Assert.Equal(TCmdResult.FAILED, state);
    }
}
