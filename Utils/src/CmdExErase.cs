using CommPort;
using RLog;
using Utils.Exceptions;

namespace Utils;

/// <summary>
/// The erase memory command allows removing page or pages from the flash memory of a specific protected device.
/// 
/// there are two parts of content:the type of the erase and the page info need to be erased.
/// </summary>
public class CmdExErase : CmdBase
{
    /// <summary>
    /// mass, bank1 and bank2 are sent as two-byte special codes; page4k and page8k send a page list
    /// instead.
    /// </summary>
    public enum ExEType
    {
        mass = 0xFFFF,
        bank1 = 0xFFFE,
        bank2 = 0xFFFD,
        page4k = 1,
        page8k = 2
    }
    enum CmdState
    {
        idle,
        wait_ack1,
        wait_ack2
    }

    private CmdState state;

    /// <summary>
    /// wait address
    /// </summary>
    private readonly List<ushort> epages;

    /// <summary>
    /// excute result callback.
    /// </summary>
    public event CmdResult? CmdResult;

    /// <summary>
    /// extend erase type
    /// </summary>
    public ExEType EType { get; set; }


    /// <summary>
    /// create a dynamic extend erase command.the erase type tell us how to erase the flash,if the erase is page4k than the epages needs to be
    /// passed.
    /// </summary>
    /// <param name="etype"></param>
    /// <param name="epages"></param>
    /// <exception cref="ArgumentNullException">when the erase type is page4k or page8k and epages is null</exception>
    public CmdExErase(ExEType etype, List<ushort>? epages = null)
    {
        EType = etype;
        if (etype == ExEType.page4k || etype == ExEType.page8k)
        {
            Name = "Sector Erase";
            if (epages != null)
            {
                this.epages = epages;
            }
            else
            {
                // Only page4k and page8k need the page list; for the other types epages stays unset
                // and is never read.
                throw new ArgumentNullException("Sector info can't be null for page erase");
            }
        }
        else if (etype == ExEType.bank1)
        {
            Name = "Bank1 Erase";
        }
        else if (etype == ExEType.bank2)
        {
            Name = "Bank2 Erase";
        }
        else
        {
            Name = "Mass Erase";
        }
    }

    /// <summary>
    /// excute a dynamic command
    /// </summary>
    public override void SendCmd()
    {

        if (state == CmdState.idle)
        {
            Log.Instance().Info($"\r\n-------------------------->{this.Name}<------------------------------------------");
            // The opcode goes first; the erase body is sent only after Parse sees the first ack
            // and calls back into SendCmd.
            state = CmdState.wait_ack1;
            Port.Write(new byte[] { CMD_EXERASE.Item1, CMD_EXERASE.Item2 });
        }
        else if (state == CmdState.wait_ack1)
        {
            var wrbytes = new List<byte>();
            if (EType == ExEType.mass)
            {
                wrbytes.Add(0xFF);
                wrbytes.Add(0xFF);
                // The checksum covers both code bytes: 0xFF ^ 0xFF gives 0x00.
                wrbytes.Add(Xor(wrbytes.ToArray()));
            }
            else if (EType == ExEType.bank1)
            {
                wrbytes.Add(0xFF);
                wrbytes.Add(0xFE);
                // 0xFF ^ 0xFE gives 0x01.
                wrbytes.Add(Xor(wrbytes.ToArray()));
            }
            else if (EType == ExEType.bank2)
            {
                wrbytes.Add(0xFF);
                wrbytes.Add(0xFD);
                // 0xFF ^ 0xFD gives 0x02.
                wrbytes.Add(Xor(wrbytes.ToArray()));
            }
            else if (EType == ExEType.page4k || EType == ExEType.page8k)
            {
                // number of pages to erase - 1
                var npages = BitConverter.GetBytes((ushort)(epages.Count - 1));
                // BitConverter is little-endian on the platform, so reversing sends the count high
                // byte first; three pages give 0x00 0x02. An empty list wraps to 0xFFFF.
                Array.Reverse(npages);
                wrbytes.AddRange(npages);

                foreach (var ep in epages)
                {
                    var ep_bytes = BitConverter.GetBytes(ep);
                    // Each page number is sent big-endian; page 5 goes out as 0x00 0x05.
                    Array.Reverse(ep_bytes);
                    wrbytes.AddRange(ep_bytes);
                }
                // One XOR over the count and all page bytes; a single page list of 0x00 0x00 0x00
                // 0x05 gives 0x05.
                wrbytes.Add(Xor(wrbytes.ToArray()));
            }
            Port.Write(wrbytes.ToArray());
            state = CmdState.wait_ack2;
        }
    }

    /// <summary>
    /// parse the received data
    /// </summary>
    /// <param name="buf"></param>
    /// <returns></returns>
    public override TCmdResult Parse(List<byte> buf)
    {
        Log.Instance().Info($"{Name} | {state} | received->");
        Log.Instance().Info(buf);
        if (state == CmdState.wait_ack1)
        {
            // An empty buffer throws here; the caller must call Parse only once at least one byte
            // has arrived.
            if (buf[0] == CMD_ACK_BYTE)
            {
                buf.RemoveRange(0, 1);
                SendCmd();
                return TCmdResult.RUNING;
            }
            else if (buf[0] == CMD_NACK_BYTE)
            {
                buf.RemoveRange(0, 1);
                state = CmdState.idle;
                return TCmdResult.FAILED;
            }
            throw new Exception($"Parse command {Name},unkown code 0x{buf[0]:x}");
        }
        else if (state == CmdState.wait_ack2)
        {
            if (buf[0] == CMD_ACK_BYTE)
            {
                buf.RemoveRange(0, 1);
                CmdResult?.Invoke(true);
                // Success and nack both return to idle, so the instance can be run again.
                state = CmdState.idle;
                return TCmdResult.SUCCESS;
            }
            else if (buf[0] == CMD_NACK_BYTE)
            {
                buf.RemoveRange(0, 1);
                CmdResult?.Invoke(false);
                state = CmdState.idle;
                return TCmdResult.FAILED;
            }
            throw new Exception($"Parse command {Name},unkown code 0x{buf[0]:x}");
        }
        return TCmdResult.RUNING;
    }


}
