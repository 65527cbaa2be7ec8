using CommPort;
using RLog;
using System;
using System.Collections.Generic;

namespace Utils;

/// <summary>
/// for each command to implement.
/// </summary>
public abstract class CmdBase
{
    /// <summary>
    /// cmd error command
    /// </summary>
    public const byte CMD_ERROR_COMMAND = 0x5C;

    /// <summary>
    ///  ack code
    /// </summary>
    public const byte CMD_ACK_BYTE = 0xA3;

    /// <summary>
    /// nack code
    /// </summary>
    public const byte CMD_NACK_BYTE = 0x1A;

    /// <summary>
    /// busy code
    /// </summary>
    public const byte CMD_BUSY_BYTE = 0x15;

    /// <summary>
    /// syncbyte
    /// </summary>
    public const byte CMD_SYNC_BYTE = 0xA5;

    /// <summary>
    /// auto baudrate byte
    /// </summary>
    public const byte CMD_AUTO_BAUDRATE_BYTE = 0x7F;

    /// <summary>
    /// command bytes array
    /// </summary>
    public readonly Tuple<byte, byte> CMD_GET = new Tuple<byte, byte>(0X11, 0Xee);
    /// <summary>
    /// Each command is a pair of an opcode and its complement, so Item1 ^ Item2 is always 0xFF,
    /// e.g. 0x12 ^ 0xED.
    /// </summary>
    public readonly Tuple<byte, byte> CMD_GETVERSION = new Tuple<byte, byte>(0X12, 0Xed);
    public readonly Tuple<byte, byte> CMD_GETID = new Tuple<byte, byte>(0X13, 0Xec);
    public readonly Tuple<byte, byte> CMD_READMEM = new Tuple<byte, byte>(0X31, 0Xce);
    public readonly Tuple<byte, byte> CMD_GO = new Tuple<byte, byte>(0X32, 0Xcd);
    public readonly Tuple<byte, byte> CMD_WRITEMEM = new Tuple<byte, byte>(0X33, 0Xcc);
    public readonly Tuple<byte, byte> CMD_ERASE = new Tuple<byte, byte>(0X34, 0Xcb);
    public readonly Tuple<byte, byte> CMD_EXERASE = new Tuple<byte, byte>(0X35, 0Xca);
    public readonly Tuple<byte, byte> CMD_SPECIAL = new Tuple<byte, byte>(0X51, 0Xae);
    public readonly Tuple<byte, byte> CMD_EXSPECIAL = new Tuple<byte, byte>(0X52, 0Xad);
    public readonly Tuple<byte, byte> CMD_WRITE_PROTECT = new Tuple<byte, byte>(0X71, 0X8e);
    public readonly Tuple<byte, byte> CMD_WRITE_UNPROTECT = new Tuple<byte, byte>(0X72, 0X8d);
    public readonly Tuple<byte, byte> CMD_READ_PROTECT = new Tuple<byte, byte>(0X73, 0X8c);
    public readonly Tuple<byte, byte> CMD_READ_UNPROTECT = new Tuple<byte, byte>(0X74, 0X8b);
    public readonly Tuple<byte, byte> CMD_CHECKSUM = new Tuple<byte, byte>(0X80, 0X7f);
    /// <summary>
    /// Unlike the other pairs this one is static, so CmdKey reads it through the class name.
    /// </summary>
    public static readonly Tuple<byte, byte> CMD_KEY = new Tuple<byte, byte>(0X3A, 0Xc5);

    protected CmdBase() { }


    /// <summary>
    /// cmd name
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// commport 
    /// </summary>
    protected CommPort.CommPort? _Port = null;

    /// <summary>
    /// cmd running result
    /// </summary>
    public TCmdResult CmdRetState { get; set; }


    /// <summary>
    /// The getter asserts non-null, so calling Write before a port is assigned fails when Write is
    /// called rather than here.
    /// </summary>
    public virtual CommPort.CommPort Port
    {
        get { return this._Port!; }
        set
        {
            _Port = value;
        }
    }

    /// <summary>
    /// excute command 
    /// </summary>
    public abstract void SendCmd();

    /// <summary>
    /// parse the command result
    /// </summary>
    /// <param name="buf"></param>
    /// <returns></returns>
    public abstract TCmdResult Parse(List<byte> buf);

    /// <summary>
    /// give 1 byte return the xor result (if bit == 1 than 0 else than1) , give an byte return ~byte
    /// </summary>
    /// <param name="bytes"></param>
    /// <param name="len"></param>
    /// <returns></returns>
    public static byte Xor(byte[] bytes, int len = 0)
    {
        // A one-byte array gives its complement, not the XOR of itself; a single byte 0x31 gives
        // 0xCE, not 0x31. Callers that want a plain XOR must pass two or more bytes.
        if (bytes.Length == 1) return (byte)(~bytes[0] & 0xFF);
        else if (len == 0)
            len = bytes.Length;
        // With len 0 the whole array is folded; for 0x00 0x00 0x10 0x00 the result is 0x10.
        byte mydata = 0;
        for (int i = 0; i < len; i++)
        {
            mydata ^= bytes[i];
        }
        return mydata;

    }

    /// <summary>
    /// Same complement rule as the one-byte array case: 0x05 gives 0xFA.
    /// </summary>
    public static byte Xor(byte byt) { return (byte)~byt; }

}
