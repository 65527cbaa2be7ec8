/*
 * Reads up to 256 bytes of device memory from an address and passes them to BytesRead. SendCmd
 * sends one of three frames depending on state: the opcode, then the address with its checksum,
 * then the byte count with its complement. Parse calls SendCmd after each ack, so the frames go
 * out in that order. The last Parse step waits until the ack and all requested bytes are buffered.
 */
using CommPort;
using RLog;
using System;
using System.Collections.Generic;
using Utils.Exceptions;

namespace Utils;

/// <summary>
/// send read memory command to device.
/// </summary>
public class CmdRdMem : CmdBase
{

    enum CmdState
    {
        idle,
        wait_ack1,
        wait_ack2,
        wait_data,
    }

    private CmdState state;

    public event Readbytes? BytesRead;

    public uint Addr { get; set; }

    public ushort ByteCnt { get; set; }

    /// <summary>
    /// create read memory number of cnt bytes form address
    /// </summary>
    /// <param name="addr"></param>
    /// <param name="cnt"></param>
    public CmdRdMem(uint addr, ushort cnt)
    {
        Name = $"Read {cnt} bytes form address 0x{addr:X8}";
        this.Addr = addr;
        // Counts above 256 are clamped to 256, while Name keeps the requested count; a count of 0
        // stays 0.
        this.ByteCnt = cnt >= 256 ? (ushort)256 : cnt;
    }

    /// <summary>
    /// excute the command
    /// </summary>
    public override void SendCmd()
    {
        if (state == CmdState.idle)
        {
            Log.Instance().Info($"\r\n-------------------------->{this.Name}<------------------------------------------");
            state = CmdState.wait_ack1;
            Port.Write(new byte[] { CMD_READMEM.Item1, CMD_READMEM.Item2 });
        }
        else if (state == CmdState.wait_ack1)
        {
            // The address frame is four bytes, most significant first, followed by their XOR.
            byte[] bytes = new byte[5];
            byte[] addr_bytes = BitConverter.GetBytes(Addr);
            Array.Reverse(addr_bytes);
            var xor = Xor(addr_bytes, 0);
            addr_bytes.CopyTo(bytes, 0);
            bytes[4] = xor;
            Port.Write(bytes);
            state = CmdState.wait_ack2;
        }
        else if (state == CmdState.wait_ack2)
        {
            byte[] cnt_bytes = new byte[2];
            // The device receives the count minus one: for 16 bytes the first byte is 0x0F,
            // followed by its complement 0xF0. Only byte 0 of the char's two bytes is kept, which
            // is the low byte on little-endian hosts.
            BitConverter.GetBytes((char)(ByteCnt - 1)).CopyTo(cnt_bytes, 0);
            cnt_bytes[1] = Xor(cnt_bytes[0]);
            Port.Write(cnt_bytes);
            state = CmdState.wait_data;
        }
    }

    /// <summary>
    /// parse the response data
    /// </summary>
    /// <param name="buf"></param>
    /// <returns></returns>
    public override TCmdResult Parse(List<byte> buf)
    {
        Log.Instance().Info($"{Name}| {Addr:X8} | {state} | received->");
        Log.Instance().Info(buf);
        // Each wait state reads buf[0] before any length check, so buf must not be empty, and any
        // byte other than ack or nack throws.
        if (state == CmdState.wait_ack1)
        {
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
            throw new Exception($"{Name} unkown response code 0x{buf[0]:x}");
        }
        else if (state == CmdState.wait_ack2)
        {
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
            throw new Exception($"{Name} unkown response code 0x{buf[0]:x}");
        }
        else if (state == CmdState.wait_data)
        {
            if (buf[0] == CMD_ACK_BYTE)
            {
                // Count must exceed ByteCnt because the leading ack is included: 16 data bytes
                // need 17 buffered bytes.
                if (buf.Count > ByteCnt)
                {
                    try
                    {
                        BytesRead?.Invoke(Name, buf.GetRange(1, ByteCnt).ToArray());
                        // The whole buffer is cleared, so any bytes after the requested data are
                        // dropped too.
                        buf.Clear();
                        state = CmdState.idle;

                        return TCmdResult.SUCCESS;
                    }
                    catch (CmdGroupInterruptException)
                    {
                        state = CmdState.idle;
                        return TCmdResult.SUCCESS;
                    }
                }
                else
                    return TCmdResult.RUNING;
            }
            else if (buf[0] == CMD_NACK_BYTE)
            {
                // A nack keeps the current state, so later SendCmd calls send the next frame
                // rather than starting over.
                buf.RemoveRange(0, 1);
                return TCmdResult.FAILED;
            }
            throw new Exception($"{Name} unkown response code 0x{buf[0]:x}");

        }
        return TCmdResult.RUNING;
    }
}
