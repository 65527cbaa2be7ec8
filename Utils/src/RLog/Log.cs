using System.Collections.Generic;

namespace RLog;

/// <summary>
/// The program's one logger. Each line goes, with a timestamp, to tps32mx.log in the working
/// folder; timer, serial-read and pool threads call it at once, so writes take a lock.
/// </summary>
public class Log
{
    static readonly Log log = new Log();

    readonly object locker = new();

    readonly string path = System.IO.Path.Combine(System.IO.Directory.GetCurrentDirectory(), "tps32mx.log");

    public static Log Instance()
    {
        return log;
    }

    public void Info(string msg)
    {
        lock (locker)
        {
            System.IO.File.AppendAllText(path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {msg}{Environment.NewLine}");
        }
    }

    /// <summary>
    /// The bytes as hex, e.g. A3 1F 00.
    /// </summary>
    public void Info(List<byte> bytes)
    {
        Info(BitConverter.ToString(bytes.ToArray()).Replace('-', ' '));
    }
}
