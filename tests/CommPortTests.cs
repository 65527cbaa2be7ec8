/*
 * These tests open each link type on the shared CommPort, run one command, and count PortClosed
 * events. A last test plays the telnet server itself, to see how the port joins split replies and
 * reacts when the other side hangs up.
 */
using System.Net;
using System.Net.Sockets;
using CommPort;
using Utils;
using Utils.telCmds;
using Xunit;

namespace Tests;

[Collection("chip")]
public class CommPortTests
{
    /// <summary>
    /// Opens the link, runs one command on it, closes it twice; returns how often PortClosed came.
    /// </summary>
    static int ClosesAfter(Action open, Func<TCmdResult> run)
    {
        // Closing first makes open() start a fresh link, so PortClosed is counted for this cycle
        // only.
        Links.Port.Close();
        var closed = 0;
        Action onClosed = () => closed++;
        Links.Port.PortClosed += onClosed;
        open();
        Assert.Equal(TCmdResult.SUCCESS, run());
        // The second Close must not raise PortClosed again, which is why both link tests expect
        // exactly 1.
        Links.Port.Close();
        Links.Port.Close();
        Links.Port.PortClosed -= onClosed;
        return closed;
    }

    [Fact]
    public void BootloaderLinkOpensAnswersAndCloses()
    {
        Assert.Equal(1, ClosesAfter(Links.Uart, () => Links.Run(new CmdGetVersion())));
        Assert.Equal(CommType.Commbuf, Links.Port.CmType);
    }

    [Fact]
    public void TelnetLinkOpensAnswersAndCloses()
    {
        Assert.Equal(1, ClosesAfter(() => Links.Telnet(), () => Links.Exec(new CstmCmd("reset"))));
        Assert.Equal(CommType.telnet, Links.Port.CmType);
    }

    [Fact]
    public void TelnetRepliesComeWholeWithCommasAndTheOtherSideEndsTheLink()
    {
        // Port 0 lets the system pick a free port, and the test then answers as the telnet server.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var replies = new List<string>();
        var closed = false;
        Action<byte[]> onData = b => { lock (replies) replies.Add(System.Text.Encoding.UTF8.GetString(b)); };
        Action onClosed = () => closed = true;
        Links.Port.DataReceived += onData;
        Links.Port.PortClosed += onClosed;
        Links.Port.Open(CommType.telnet, "127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
        // Disposing the accepted client ends the link from the server side, which must raise
        // PortClosed and leave the port closed.
        using (var peer = listener.AcceptTcpClient())
        {
            var stream = peer.GetStream();
            // The chunks split lines in the middle; the port must join them and hand over one
            // reply for each "> " prompt, with lines joined by commas, e.g. "halt\r\ntarget
            // halted\r\n> " becomes "halt,target halted,> ".
            foreach (var part in new[] { "halt\r\ntarget ", "halted\r\n> reset\n", "> " })
            {
                stream.Write(System.Text.Encoding.ASCII.GetBytes(part), 0, part.Length);
                Thread.Sleep(100);
            }
        }
        Assert.True(Links.WaitFor(() => closed));
        Links.Port.DataReceived -= onData;
        Links.Port.PortClosed -= onClosed;
        listener.Stop();
        Assert.Equal(new[] { "halt,target halted,> ", "reset,> " }, replies);
        Assert.False(Links.Port.IsOpen);
    }
}
