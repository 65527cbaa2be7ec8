using CommPort;
using RLog;
using System.Collections.Generic;

namespace Utils;

/// <summary>
/// when the command can't recived any response from target device,we should give sync byte.
/// </summary>
class CmdSync : CmdBase
{

    public CmdSync(CommPort.CommPort? port = null)
    {
        Port = port;
    }

    public override void SendCmd()
    {
        // A single 0x7F lets the bootloader detect the baud rate; there is no opcode pair.
        Port.Write(new byte[] { CMD_AUTO_BAUDRATE_BYTE });
    }

    public override TCmdResult Parse(List<byte> buf)
    {
        Log.Instance().Info($"{Name} | received->");
        Log.Instance().Info(buf);
        // Consumes exactly one reply byte, whatever it is, and reports success.
        buf.RemoveRange(0, 1);
        return TCmdResult.SUCCESS;
    }
}
