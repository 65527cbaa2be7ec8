/*
 * Sends the key opcode pair, read from the static CMD_KEY, and completes on a single ack or nack
 * byte. SendCmd writes only from idle and moves to wait. Parse consumes exactly one byte from the
 * front of the shared buffer and returns to idle on either answer, so the command can be sent
 * again. An empty buffer gives RUNING.
 */
using CommPort;
using RLog;
using System;
using System.Collections.Generic;
using Utils.Exceptions;

namespace Utils;

/// <summary>
/// send key command to target.
/// </summary>
public class CmdKey : CmdBase
{

    private enum CmdState
    {
        idle,
        wait
    }

    private CmdState state;

    public CmdKey(CommPort.CommPort? port = null)
    {
        Name = "Key";
        Port = port;
    }

    public override void SendCmd()
    {
        if (state == CmdState.idle)
        {
            Log.Instance().Info($"\r\n-------------------------->{this.Name}<------------------------------------------");
            this.state = CmdState.wait;
            Port.Write(new byte[] { CmdBase.CMD_KEY.Item1, CmdBase.CMD_KEY.Item2 });
        }
    }

    /// <summary>
    /// Outside wait, for example before SendCmd, the buffer is left untouched and RUNING is
    /// returned.
    /// </summary>
    public override TCmdResult Parse(List<byte> buf)
    {
        if (this.state == CmdState.wait)
        {
            if (buf.Count > 0)
            {
                if (buf[0] == CMD_ACK_BYTE)
                {
                    buf.RemoveRange(0, 1);
                    state = CmdState.idle;
                    return TCmdResult.SUCCESS;
                }
                else if (buf[0] == CMD_NACK_BYTE)
                {
                    buf.RemoveRange(0, 1);
                    state = CmdState.idle;
                    return TCmdResult.FAILED;
                }
                // Any byte other than ack or nack is treated as a protocol error rather than
                // waiting.
                throw new Exception($"{Name} unkown ack type: {buf[0]}");
            }
            return TCmdResult.RUNING;
        }
        return TCmdResult.RUNING;
    }
}
