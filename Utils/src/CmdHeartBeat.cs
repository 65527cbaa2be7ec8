/*
 * Polls the device with the get-ID opcode and stores the returned chip ID in the shared context. A
 * complete reply returns the command to idle, so the same instance can be sent again.
 */
using CommPort;
using RLog;

namespace Utils;

/// <summary>
/// a command to send heart beat to target.
/// </summary>
public class CmdHeartBeat : CmdBase
{
    enum CmdState
    {
        idle,
        wait,
    }

    private CmdState state;

    public CmdHeartBeat(CommPort.CommPort? port = null)
    {
        Name = "HeartBeat";
        Port = port;
    }

    public override void SendCmd()
    {
        if (state == CmdState.idle)
        {
            Log.Instance().Info($"\r\n-------------------------->{this.Name}<------------------------------------------");
            state = CmdState.wait;
            this.Port.Write(new byte[] { CMD_GETID.Item1, CMD_GETID.Item2 });
        }
    }

    public override TCmdResult Parse(List<byte> buf)
    {
        if (state == CmdState.wait)
        {
            if (buf.Count >= 7)
            {
                // The reply must be ack, 0x03, four ID bytes and a closing ack; ID bytes 12 34 56
                // 78 give Id 0x12345678. A mismatching reply of seven or more bytes stays in buf
                // unless it starts with a nack.
                if (buf[0] == CMD_ACK_BYTE && buf[1] == 0X03 && buf[6] == CMD_ACK_BYTE)
                {
                    var id = buf[2] << 24 | buf[3] << 16 | buf[4] << 8 | buf[5];
                    Context.CurrentContext.ChipInfo.Id = (uint)id;
                    buf.RemoveRange(0, 7);
                    state = CmdState.idle;
                    return TCmdResult.SUCCESS;
                }
            }
            // A nack ends the heartbeat whether or not more bytes came with it.
            if (buf.Count > 0 && buf[0] == CMD_NACK_BYTE)
            {
                buf.RemoveRange(0, 1);
                return TCmdResult.FAILED;
            }
            return TCmdResult.RUNING;
        }
        return TCmdResult.RUNING;
    }
}
