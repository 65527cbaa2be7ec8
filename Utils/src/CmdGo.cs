/*
 * Sends the go command with a start address, then closes the port once the device answers. SendCmd
 * runs two steps chosen by state: from idle it writes the opcode pair, and from wait_ack1 it
 * writes the address frame. Parse drives the second step by removing the ack and calling SendCmd
 * again.
 */
using CommPort;
using RLog;
using System;
using System.Collections.Generic;
using Utils.Exceptions;

namespace Utils;

/// <summary>
/// quit bootmode and go to normal mode
/// </summary>
public class CmdGo : CmdBase
{
    enum CmdState
    {
        idle,
        wait_ack1,
        wait_ack2,
        finished,
    }

    private CmdState state;
    private uint Addr { get; set; }

    public CmdGo(uint addr)
    {
        Name = "Go";
        Addr = addr;
    }

    public override void SendCmd()
    {
        if (state == CmdState.idle)
        {
            Log.Instance().Info($"\r\n-------------------------->{this.Name}<------------------------------------------");
            state = CmdState.wait_ack1;
            Port.Write(new byte[] { CMD_GO.Item1, CMD_GO.Item2 });
        }
        else if (state == CmdState.wait_ack1)
        {
            // The frame is the four address bytes, most significant first, then their XOR; e.g.
            // 0x08000000 goes out as 08 00 00 00 08.
            byte[] bytes = new byte[5];
            byte[] addr_bytes = BitConverter.GetBytes(Addr);
            Array.Reverse(addr_bytes);
            var xor = Xor(addr_bytes, 0);
            addr_bytes.CopyTo(bytes, 0);
            bytes[4] = xor;
            Port.Write(bytes);
            state = CmdState.wait_ack2;
        }
    }

    public override TCmdResult Parse(List<byte> buf)
    {
        Log.Instance().Info($"{Name} | {state} | received->");
        Log.Instance().Info(buf);
        if (state == CmdState.wait_ack1)
        {
            // buf[0] is read with no length check, so buf must hold at least one byte here.
            if (buf[0] == CMD_ACK_BYTE)
            {
                buf.RemoveRange(0, 1);
                SendCmd();
                return TCmdResult.RUNING;
            }
            else if (buf[0] == CMD_NACK_BYTE)
            {
                buf.RemoveRange(0, 1);
                return TCmdResult.FAILED;
            }
            throw new Exception($"waitack1, Parse command {Name},unkown code 0x{buf[0]:x}");
        }
        else if (state == CmdState.wait_ack2)
        {
            if (buf[0] == CMD_ACK_BYTE)
            {
                buf.RemoveRange(0, 1);
                Port.Close();
                return TCmdResult.SUCCESS;
            }
            else if (buf[0] == CMD_NACK_BYTE)
            {
                buf.RemoveRange(0, 1);
                return TCmdResult.FAILED;
            }
            // Any byte other than ack or nack after the address also counts as success: the port
            // is closed and that byte is left in buf.
            Port.Close();
            return TCmdResult.SUCCESS;
        }
        return TCmdResult.RUNING;
    }
}
