/*
 * Asks the device for its version byte and supported command codes, and hands both to CmdGetData.
 * SendCmd writes the opcode pair only from idle and moves to wait. Parse is then called with the
 * growing receive buffer and returns RUNING until the whole reply is present, then consumes it and
 * goes back to idle.
 */
using CommPort;
using RLog;

using Utils.Exceptions;

namespace Utils;

/// <summary>
/// send get command to device.
/// </summary>
public class CmdGet : CmdBase
{
    enum CmdState
    {
        idle,
        wait,
    }

    private CmdState state = CmdState.idle;

    public event CmdGetDataHandler? CmdGetData;

    public CmdGet(CommPort.CommPort? port = null)
    {
        Name = "Get Commands";
        Port = port;
    }

    public override void SendCmd()
    {
        if (state == CmdState.idle)
        {
            Log.Instance().Info($"\r\n-------------------------->{this.Name}<------------------------------------------");
            state = CmdState.wait;
            Port.Write(new byte[] { CMD_GET.Item1, CMD_GET.Item2 });
        }
    }

    public override TCmdResult Parse(List<byte> buf)
    {
        if (state == CmdState.wait)
        {
            if (buf.Count >= 5)
            {
                if (buf[0] == CMD_ACK_BYTE)
                {
                    byte count = buf[1];
                    // Example: a count byte of 11 gives len 15, covering the ack, the count, the
                    // version, 11 command bytes at indices 3 to 13 and one trailing byte.
                    var len = count + 4 + 1 - 1;//cnt+4+1-1,because checksum fro this command not revec.

                    var version = buf[2];
                    var cmds = new HashSet<byte>();
                    if (buf.Count >= len)
                    {
                        for (var i = 0; i < count; i++)
                        {
                            cmds.Add(buf[3 + i]);
                        }
                        CmdGetData?.Invoke(version, cmds);
                        buf.RemoveRange(0, len);
                        state = CmdState.idle;
                        return TCmdResult.SUCCESS;
                    }

                }
            }
            else if (buf.Count > 0 && buf[0] == CMD_NACK_BYTE)
            {
                // A nack is only checked when fewer than five bytes are buffered, and it leaves
                // the state at wait.
                buf.RemoveRange(0, 1);
                return TCmdResult.FAILED;
            }
            return TCmdResult.RUNING;
        }
        return TCmdResult.RUNING;
    }
}
