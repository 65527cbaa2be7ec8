/*
 * Writes a block of bytes to device memory at an address and raises BytesWrite when the device
 * acknowledges the data. SendCmd chooses by state between the opcode, the address frame and the
 * data frame. Parse removes each ack and calls SendCmd for the next frame, so the three frames go
 * out in order, and the command returns to idle after the final ack.
 */
using CommPort;
using RLog;
using System;
using System.Collections.Generic;
using System.Linq;
using Utils.Exceptions;

namespace Utils;

/// <summary>
/// CmdWrMem class.
/// </summary>
public class CmdWrMem : CmdBase
{
    enum CmdState
    {
        idle,
        wait_ack1,
        wait_ack2,
        wait_end,
    }

    private CmdState state;

    private uint Addr { get; set; }
    private bool Align { get; set; }
    private List<byte> Wrbytes { get; set; }

    public event ByteWriteHandler? BytesWrite;

    public CmdWrMem(uint addr, byte[] bytes, bool align, int cnt = 0)
    {
        this.Align = align;
        this.Wrbytes = new List<byte>();
        this.Addr = addr;
        // A non-zero cnt copies only the first cnt bytes, and GetRange throws if cnt exceeds the
        // array length; zero copies the whole array.
        if (cnt != 0)
        {
            Name = $"Write {cnt} bytes to address 0x{addr:X8}";
            Wrbytes.AddRange(bytes.ToList().GetRange(0, cnt));
        }
        else
        {
            Name = $"Write {bytes.Length} bytes to address 0x{addr:X8}";
            Wrbytes.AddRange(bytes);
        }

    }

    public override void SendCmd()
    {
        if (state == CmdState.idle)
        {
            Log.Instance().Info($"\r\n-------------------------->{this.Name}<------------------------------------------");
            state = CmdState.wait_ack1;
            Port.Write(new byte[] { CMD_WRITEMEM.Item1, CMD_WRITEMEM.Item2 });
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
            var wrbytes = new List<byte>();
            // Padding extends the stored list itself, so a repeated run finds it already aligned;
            // e.g. 20 bytes get 12 bytes of 0xFF, making 32.
            if (Align && Wrbytes.Count % 16 > 0)
            {
                var length = 16 - Wrbytes.Count % 16;
                //fill up the remaining 16 bytes of data to 16 bytes.
                for (int i = 0; i < length; i++)
                {
                    Wrbytes.Add(0xFF);
                }
            }
            // The data frame is count minus one, then the data, then the XOR of both, so 32 bytes
            // send 0x1F first. The byte cast keeps only the low eight bits, so 257 bytes would
            // send 0x00. An empty list sends 0xFF and, through Xor's one-byte rule, a checksum of
            // 0x00.
            wrbytes.Add((byte)(Wrbytes.Count - 1));
            wrbytes.AddRange(Wrbytes);
            wrbytes.Add(Xor(wrbytes.ToArray(), 0));

            state = CmdState.wait_end;

            Port.Write(wrbytes.ToArray());

            state = CmdState.wait_end;

        }

    }

    public override TCmdResult Parse(List<byte> buf)
    {
        Log.Instance().Info($"{Name} | {state} | received->");
        Log.Instance().Info(buf);
        // Each wait state reads buf[0] directly, so buf must not be empty, and a byte other than
        // ack or nack throws.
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
            throw new Exception($"Parse command {Name},unkown code 0x{buf[0]:x}");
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
            throw new Exception($"Parse command {Name},unkown code 0x{buf[0]:x}");
        }
        else if (state == CmdState.wait_end)
        {
            if (buf[0] == CMD_ACK_BYTE)
            {
                //notify the write-complitness event
                this.BytesWrite?.Invoke();
                // BytesWrite has already run at this point, with the ack still at the front of
                // buf.
                buf.RemoveRange(0, 1);
                this.state = CmdState.idle;

                return TCmdResult.SUCCESS;
            }
            else if (buf[0] == CMD_NACK_BYTE)
            {
                // A nack returns FAILED but keeps wait_end, and SendCmd has no branch for that
                // state, so later SendCmd calls send nothing.
                buf.RemoveRange(0, 1);
                return TCmdResult.FAILED;
            }
            throw new Exception($"Parse command {Name},unkown code 0x{buf[0]:x}");
        }
        return TCmdResult.RUNING;
    }
}
