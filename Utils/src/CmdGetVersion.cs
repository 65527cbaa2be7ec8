/*
 * Sends the get-version opcode pair and waits for an ack followed by the version byte, which it
 * hands to VersionGot subscribers. SendCmd writes only from idle and moves to wait. Parse then
 * reads the reply from the front of the shared receive buffer and returns to idle on success or
 * nack. Until a full reply is present it returns RUNING without consuming anything, so the caller
 * keeps appending bytes and calling Parse again.
 */
using CommPort;
using RLog;
using System;
using System.Collections.Generic;
using Utils.Exceptions;

namespace Utils;

/// <summary>
/// create get version command
/// </summary>
public class CmdGetVersion : CmdBase
{

    private enum CmdState
    {
        idle,
        wait,
    }

    private CmdState state = CmdState.idle;

    /// <summary>
    /// Raised inside Parse with the version byte widened to int, before the reply is removed and
    /// the state resets.
    /// </summary>
    public event Action<int>? VersionGot;

    public CmdGetVersion(CommPort.CommPort? port = null)
    {
        Name = "Get Version";
        Port = port;
    }

    public override void SendCmd()
    {
        // Calls while waiting are ignored, so the opcode pair goes out once per run.
        if (state == CmdState.idle)
        {

            Log.Instance().Info($"\r\n-------------------------->{this.Name}<------------------------------------------");
            state = CmdState.wait;
            Port.Write(new byte[] { CMD_GETVERSION.Item1, CMD_GETVERSION.Item2 });
        }
    }

    public override TCmdResult Parse(List<byte> buf)
    {
        if (state == CmdState.wait)
        {
            if (buf.Count > 0)
            {
                // A first byte that is neither ack nor nack stays in the buffer, and Parse keeps
                // returning RUNING.
                if (buf[0] == CMD_ACK_BYTE)
                {
                    if (buf.Count >= 3)
                    {
                        byte version = buf[1];
                        VersionGot?.Invoke(version);
                        // Consumes the ack, the version and one more byte, three in all.
                        buf.RemoveRange(0, 3);
                        state = CmdState.idle;
                        return TCmdResult.SUCCESS;
                    }
                }
                else if (buf[0] == CMD_NACK_BYTE)
                {
                    // Unlike most commands, a nack also resets the state here, so the command can
                    // be sent again.
                    buf.RemoveRange(0, 1);
                    state = CmdState.idle;
                    return TCmdResult.FAILED;
                }
            }
            return TCmdResult.RUNING;
        }
        return TCmdResult.RUNING;
    }
}
