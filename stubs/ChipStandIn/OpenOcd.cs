// Stand-in: OpenOCD's telnet port with the tps32mx flash driver, on a loopback address. For each
// line it echoes the command, prints the output of the commands in it (joined by ';'), then the
// prompt "> ". Every answer is computed from its own simulated chip.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ChipStandIn;

public class OpenOcd
{
    readonly Chip chip = new();
    bool halted;

    public void Serve(string host, int port)
    {
        var listener = new TcpListener(IPAddress.Parse(host), port);
        listener.Start();
        while (true)
        {
            var client = listener.AcceptTcpClient();
            new Thread(() => Session(client)) { IsBackground = true }.Start();
        }
    }

    void Session(TcpClient client)
    {
        using (client)
        {
            var stream = client.GetStream();
            var reader = new StreamReader(stream, Encoding.ASCII);
            var writer = new StreamWriter(stream, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true };
            // The first command of a connection probes the flash bank, as OpenOCD does.
            bool probed = false;
            string? line;
            while ((line = reader.ReadLine()) != null)
            {
                var reply = new StringBuilder(line.Trim() + "\r\n");
                if (!probed)
                {
                    reply.Append($"device id = 0x{Chip.DeviceId:x8}\r\nflash size = {chip.Flash.Length / 1024} KiB\r\n");
                    probed = true;
                }
                lock (chip)
                {
                    foreach (var cmd in line.Split(';'))
                        foreach (var output in Execute(cmd.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)))
                            reply.Append(output + "\r\n");
                }
                writer.Write(reply + "> ");
            }
        }
    }

    static uint Number(string text)
    {
        return text.StartsWith("0x") ? uint.Parse(text.Substring(2), NumberStyles.HexNumber) : uint.Parse(text);
    }

    IEnumerable<string> Execute(string[] w)
    {
        var cmd = string.Join(" ", w.Take(w.Length > 1 && (w[0] == "flash" || w[0] == "tps32mx") ? 2 : 1));
        try
        {
            switch (cmd)
            {
                case "":
                    return Array.Empty<string>();
                case "halt":
                    var was = halted;
                    halted = true;
                    return was ? Array.Empty<string>() : new[] { "target halted due to debug-request, current mode: Thread" };
                case "reset":
                    halted = false;
                    return Array.Empty<string>();
                case "flash mdb":
                    return ReadMemory(Number(w[2]), (int)Number(w[3]));
                case "flash filld":
                    // The double word is parsed as decimal only, so a 0x value gives an error
                    // line, while OpenOCD also takes numbers in hex.
                    return FillDouble(Number(w[2]), ulong.Parse(w[3]), (int)Number(w[4]));
                case "flash erase_sector":
                    // The bank number w[2] is ignored, and first and last must be numbers;
                    // OpenOCD's flash erase_sector also accepts the word last for the bank's end,
                    // which here gives a FormatException and an error line.
                    int first = (int)Number(w[3]), last = (int)Number(w[4]);
                    if (first > last || last >= Chip.SectorCount)
                        return new[] { $"Error: flash sector {last} out of range" };
                    chip.Erase(first, last - first + 1);
                    return new[] { $"erased sectors {first} through {last} on flash bank 0 in 0.010000s" };
                case "flash write_image":
                    // w[2] is skipped whatever it holds, so the file must be the fourth word; in
                    // OpenOCD's flash write_image the erase and unlock options are optional and it
                    // erases only when erase is given, while WriteImage always erases the sectors
                    // the file covers.
                    return WriteImage(w[3], Number(w[4]));
                case "verify_image":
                    return VerifyImage(w[1], Number(w[2]));
                case "tps32mx mass_erase":
                    chip.Erase(0, Chip.SectorCount);
                    return new[] { "tps32mx mass erase complete" };
                case "tps32mx option_read":
                    var offset = Number(w[3]);
                    if (!chip.IsOption(offset))
                        return new[] { $"Error: no option register at offset 0x{offset:x}" };
                    return new[] { $"option register [0x{Chip.OptionBase + offset:x8}] = 0x{chip.GetOption(offset):x8}" };
                case "tps32mx option_write":
                    offset = Number(w[3]);
                    if (!chip.IsOption(offset))
                        return new[] { $"Error: no option register at offset 0x{offset:x}" };
                    chip.SetOption(offset, Number(w[4]));
                    return new[] { $"option register [0x{Chip.OptionBase + offset:x8}] = 0x{chip.GetOption(offset):x8} written" };
                case "tps32mx option_load":
                    return new[] { "tps32mx option load completed, target reset" };
            }
        }
        catch (Exception ex) when (ex is IndexOutOfRangeException || ex is FormatException || ex is OverflowException || ex is IOException)
        {
            return new[] { $"Error: {string.Join(" ", w)}: {ex.Message}" };
        }
        return new[] { $"invalid command name \"{string.Join(" ", w)}\"" };
    }

    /// <summary>
    /// The flash bank's bytes; null outside it.
    /// </summary>
    byte[]? ReadFlash(uint addr, int count)
    {
        return chip.Locate(addr, count)?.mem == chip.Flash ? chip.Read(addr, count) : null;
    }

    IEnumerable<string> ReadMemory(uint addr, int count)
    {
        var data = ReadFlash(addr, count);
        if (data == null)
            return new[] { $"Failed to read memory at 0x{addr:x8}" };
        return Enumerable.Range(0, (count + 15) / 16).Select(row =>
            $"0x{addr + row * 16:x8}: " + string.Join(" ", data.Skip(row * 16).Take(16).Select(b => b.ToString("x2"))));
    }

    /// <summary>
    /// Writes count double words of value from addr on; the flash there must be erased.
    /// </summary>
    IEnumerable<string> FillDouble(uint addr, ulong value, int count)
    {
        var data = Enumerable.Repeat(BitConverter.GetBytes(value), count).SelectMany(b => b).ToArray();
        var old = ReadFlash(addr, data.Length);
        if (old == null || old.Any(b => b != 0xFF) || !chip.Write(addr, data))
            return new[] { $"Error: flash at 0x{addr:x8} is not erased or not writable", "Error: failed writing" };
        return new[] { $"wrote {data.Length} bytes to 0x{addr:x8} in 0.001000s (8.000 KiB/s)" };
    }

    IEnumerable<string> WriteImage(string file, uint addr)
    {
        var data = File.ReadAllBytes(file);
        var at = chip.Locate(addr, data.Length);
        if (at?.mem != chip.Flash)
            return new[] { $"Error: no flash bank found for address 0x{addr:x8}" };
        int first = at.Value.index / Chip.SectorSize, last = (at.Value.index + data.Length - 1) / Chip.SectorSize;
        chip.Erase(first, last - first + 1);
        chip.Write(addr, data);
        return new[] { "auto erase enabled", $"wrote {data.Length} bytes from file {file} in 0.010000s (1.000 KiB/s)" };
    }

    IEnumerable<string> VerifyImage(string file, uint addr)
    {
        var data = File.ReadAllBytes(file);
        var flash = ReadFlash(addr, data.Length);
        if (flash == null)
            return new[] { $"Error: no flash bank found for address 0x{addr:x8}" };
        int diff = Enumerable.Range(0, data.Length).FirstOrDefault(i => flash[i] != data[i], -1);
        if (diff >= 0)
            return new[] { "checksum mismatch - attempting binary compare", $"diff 0 address 0x{addr + diff:x8}. Was 0x{flash[diff]:x2} instead of 0x{data[diff]:x2}", "No more differences found." };
        return new[] { $"verified {data.Length} bytes from file {file} in 0.010000s (1.000 KiB/s)" };
    }
}
