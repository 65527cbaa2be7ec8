/*
 * Sends the read-unprotect opcode pair and succeeds once two ack bytes have arrived. The
 * constructor assigns no port, so Port must be set before SendCmd, either directly or through a
 * CmdGroup whose port is set. Parse logs the buffer and checks the first two bytes only once at
 * least two are present. A single byte, ack or not, leaves the result RUNING.
 */
using CommPort;
using RLog;
using System.Collections.Generic;
using Utils.Exceptions;

namespace Utils;

/// <summary>
/// unprotect the flash.
/// </summary>
public class CmdRdOutUnProtect : CmdBase
{
    enum CmdState
    {
        idle,
        wait_ack1,
        wait_ack2,
    }

    private CmdState state;



    public CmdRdOutUnProtect()
    {
        Name = "CmdRdOutUnProtect";
    }

    public override void SendCmd()
    {

        if (state == CmdState.idle)
        {
            Log.Instance().Info($"\r\n-------------------------->{this.Name}<------------------------------------------");
            state = CmdState.wait_ack1;
            Port.Write(new byte[] { CMD_READ_UNPROTECT.Item1, CMD_READ_UNPROTECT.Item2 });
        }
    }

    public override TCmdResult Parse(List<byte> buf)
    {
        Log.Instance().Info($"{Name} | {state} | received->");
        Log.Instance().Info(buf);
        if (state == CmdState.wait_ack1)
        {
            if (buf.Count > 1)
            {
                // Both acks are needed, as with protection on.
                if (buf[0] == CMD_ACK_BYTE && buf[1] == CMD_ACK_BYTE)
                {
                    buf.RemoveRange(0, 2);
                    state = CmdState.idle;
                    return TCmdResult.SUCCESS;
                }
                else
                {
                    // Two bytes are dropped on failure even when only the first is a nack.
                    buf.RemoveRange(0, 2);
                    // The state is left at wait_ack1, so a later SendCmd on this instance writes
                    // nothing.
                    return TCmdResult.FAILED;
                }
            }
            return TCmdResult.RUNING;
        }
        return TCmdResult.RUNING;
    }
}
