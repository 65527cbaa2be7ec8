/*
 * Sends the read-protect opcode once from idle and judges the device's two-byte reply in Parse.
 */
using CommPort;
using RLog;
using System.Collections.Generic;
using Utils.Exceptions;

namespace Utils;

/// <summary>
/// reading device's protect state.
/// </summary>
public class CmdRdOutProtect : CmdBase
{
    enum CmdState
    {
        idle,
        wait_ack1,
    }

    private CmdState state;


    public CmdRdOutProtect()
    {
        Name = "CmdRdOutProtect";
    }

    public override void SendCmd()
    {

        if (state == CmdState.idle)
        {
            Log.Instance().Info($"\r\n-------------------------->{this.Name}<------------------------------------------");
            state = CmdState.wait_ack1;
            Port.Write(new byte[] { CMD_READ_PROTECT.Item1, CMD_READ_PROTECT.Item2 });
        }
    }

    public override TCmdResult Parse(List<byte> buf)
    {
        Log.Instance().Info($"{Name} | {state} | received->");
        Log.Instance().Info(buf);
        if (state == CmdState.wait_ack1)
        {
            // Nothing is consumed until two bytes are present, and then both are removed. Two acks
            // mean success and a return to idle. Any other pair returns FAILED and leaves the
            // state at wait_ack1, so a later SendCmd sends nothing.
            if (buf.Count > 1)
            {
                if (buf[0] == CMD_ACK_BYTE && buf[1] == CMD_ACK_BYTE)
                {
                    buf.RemoveRange(0, 2);
                    state = CmdState.idle;
                    return TCmdResult.SUCCESS;
                }
                else
                {
                    buf.RemoveRange(0, 2);
                    return TCmdResult.FAILED;
                }
            }
            return TCmdResult.RUNING;
        }
        return TCmdResult.RUNING;
    }
}
