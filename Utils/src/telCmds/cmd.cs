/*
 * Text commands for a telnet-style console. Each TelCmd writes one command line through its Port
 * in Send, then gets reply chunks through Parse. Most return RUNING until a chunk holds the '>'
 * prompt, then SUCCESS or FAILED by matching text in that chunk. Results also go out through each
 * class's own events. CmdSeq wraps a list of commands as one TelCmd: it sends the next child when
 * the current one succeeds and stops at the first failure.
 */
using CommPort;
using RLog;
using System.Numerics;
using System.Text.RegularExpressions;
using Utils.Custom;

namespace Utils.telCmds
{
    /// <summary>
    /// Send is called once, then Parse with each received reply chunk until it returns SUCCESS or
    /// FAILED. Port must be set before Send, because the Send methods write through it with no null
    /// check.
    /// </summary>
    public abstract class TelCmd
    {
        protected CommPort.CommPort? _Port;

        public string Name { get; set; } = "cmd";

        public abstract void Send();

        public abstract TCmdResult Parse(string cmd);

        /// <summary>
        /// Virtual so that CmdSeq can pass a newly set port down to its children.
        /// </summary>
        public virtual CommPort.CommPort? Port { get => _Port; set => _Port = value; }
    }

    /// <summary>
    /// flash mdb addr count
    /// </summary>
    public class CmdFlashRead : TelCmd
    {
        public CmdFlashRead(uint addr, uint size)
        {
            Addr = addr;
            Size = size;
        }
        public uint Addr { get; set; }
        public uint Size { get; }
        readonly List<byte> rdata = new List<byte>();
        public override void Send()
        {

            // Address and size are written in decimal, the default format of uint interpolation.
            Port!.Write($"flash mdb {Addr} {Size}");
            Log.Instance().Info($"flash mdb {Addr} {Size}");
        }

        public override TCmdResult Parse(string cmd)
        {
            // Only the chunk that holds the prompt is parsed. Earlier chunks are not kept, so the
            // data must arrive together with the prompt.
            if (cmd.Contains('>'))
            {
                Log.Instance().Info(cmd);
                if (cmd.Contains("Failed to read"))
                {
                    // Notice gets the text after the first comma; with no comma, IndexOf gives -1,
                    // so the whole reply is passed.
                    Notice?.Invoke(cmd.Substring(cmd.IndexOf(',') + 1));
                    return TCmdResult.FAILED;
                }
                foreach (string s in cmd.Split(','))
                {
                    if (s.Contains("0x"))
                    {
                        // A comma part such as " 0x08000000: 12 ab" yields the bytes 0x12 and
                        // 0xAB: the text after the first ':' is split on spaces and each token is
                        // parsed as hex.
                        string[] hex = s.Trim().Split(':')[1].Trim().Split(' ');
                        foreach (string h in hex)
                        {
                            rdata.Add(byte.Parse(h, System.Globalization.NumberStyles.HexNumber));
                        }
                    }
                }
                ReadRet?.Invoke(rdata);
                return TCmdResult.SUCCESS;
            }
            return TCmdResult.RUNING;
        }
        public event Action<string>? Notice;

        public event Action<List<byte>>? ReadRet;
    }
    public class CmdFlashWrite : TelCmd
    {
        public CmdFlashWrite(uint addr, ulong value)
        {
            Addr = addr;
            wdata = new BigInteger(value);
        }
        public CmdFlashWrite(uint addr, BigInteger value)
        {
            Addr = addr;
            wdata = value;
        }
        public uint Addr { get; set; }
        readonly BigInteger wdata;
        public override void Send()
        {
            // The value is written in BigInteger's default decimal format, followed by a count of
            // 1.
            Port!.Write($"flash filld {Addr} {wdata} 1");
            Log.Instance().Info($"flash filld {Addr} {wdata} 1");
        }

        public override TCmdResult Parse(string cmd)
        {
            if (cmd.Contains('>'))
            {
                Log.Instance().Info(cmd);
                // Success needs a "wrote N bytes to ... in ..." line that runs up to the prompt.
                // Any other reply with a prompt fails, with an erase hint.
                if (Regex.Count(cmd, "wrote \\d+ bytes to .+ in .+>") > 0)
                {
                    Notice?.Invoke(cmd.Substring(cmd.IndexOf("wrote")));
                    return TCmdResult.SUCCESS;
                }
                else
                {
                    Notice?.Invoke(cmd.Substring(cmd.IndexOf(',') + 1));
                    Notice?.Invoke("The destination address may need to be erased first");
                    return TCmdResult.FAILED;
                }
            }
            return TCmdResult.RUNING;
        }
        public event Action<string>? Notice;
    }
    public class CmdHalt : TelCmd
    {
        public override void Send()
        {
            Port!.Write("halt");
            Log.Instance().Info("halt");
        }

        public override TCmdResult Parse(string cmd)
        {
            // Any reply with a prompt counts as success, and the whole reply goes to Notice.
            if (cmd.Contains('>'))
            {
                Log.Instance().Info(cmd);
                Notice?.Invoke(cmd);
                return TCmdResult.SUCCESS;
            }
            return TCmdResult.RUNING;
        }

        public CmdHalt()
        {
        }

        public event Action<string>? Notice;
    }
    /// <summary>
    /// 全部擦除
    /// </summary>
    public class CmdMassErase : TelCmd
    {
        public CmdMassErase()
        {
            Name = "cmdPrograming";
        }

        public override void Send()
        {
            Port!.Write("tps32mx mass_erase 0");
            Log.Instance().Info("tps32mx mass_erase 0");
        }

        public override TCmdResult Parse(string cmd)
        {
            if (cmd.Contains('>'))
            {
                Log.Instance().Info(cmd);
                // Success only when the completion text is in the prompt chunk; Notice gets the
                // text after the first comma either way.
                if (Regex.Count(cmd, "tps32mx mass erase complete") > 0)
                {
                    Notice?.Invoke(cmd.Substring(cmd.IndexOf(',') + 1));
                    return TCmdResult.SUCCESS;
                }
                else
                {
                    Notice?.Invoke(cmd.Substring(cmd.IndexOf(',') + 1));
                    return TCmdResult.FAILED;
                }
            }
            return TCmdResult.RUNING;
        }
        public event Action<string>? Notice;
    }
    public class CmdProg : TelCmd
    {
        /// <summary>
        /// The command line to send. Parse's parameter of the same name hides it, so inside Parse
        /// cmd is the reply.
        /// </summary>
        private string cmd;

        public CmdProg(string cmdstring)
        {
            Name = "Write Image";
            cmd = cmdstring.Trim();
        }

        public override void Send()
        {
            Port!.Write(cmd);
            Notice?.Invoke("Writing ... ");
            Log.Instance().Info(cmd);
        }

        public event Action<bool, string>? ActionRet;
        public event Action<string>? Notice;

        public override TCmdResult Parse(string cmd)
        {
            if (cmd.Contains('>'))
            {
                Log.Instance().Info(cmd);
                // Success needs "wrote N bytes from file ... in ..." running up to the prompt. On
                // failure, ActionRet gets the reply with the name and "failed" in front.
                if (Regex.Count(cmd, "wrote \\d+ bytes from file .+ in .+>") > 0)
                {
                    ActionRet?.Invoke(true, cmd);
                    return TCmdResult.SUCCESS;
                }
                ActionRet?.Invoke(false, Name + " failed " + cmd);
                return TCmdResult.FAILED;
            }
            return TCmdResult.RUNING;
        }
    }
    public class CmdReset : TelCmd
    {
        /// <summary>
        /// Set by a chunk before the prompt that contains "reset", and never cleared, so a later
        /// chunk holding only the prompt still succeeds.
        /// </summary>
        private bool reset_recv = false;

        /// <summary>
        /// Reset对ammeter来说不是个非常安全的操作，因为它的架构hacker基因是，只要接通电源，Flash就能运行，所以reset的目的只是为了让程序重新载入执行一遍，与上电效果差不多
        /// </summary>
        public CmdReset()
        {
        }

        public override void Send()
        {
            Port!.Write("reset");
            Log.Instance().Info("reset");
        }

        public override TCmdResult Parse(string cmd)
        {
            if (cmd.Contains('>'))
            {
                Log.Instance().Info(cmd);
                // Chunks "reset" then ">" give RUNING then SUCCESS, and a single "reset>" also
                // succeeds. A prompt with no "reset" seen fails.
                if (reset_recv || cmd.Contains("reset"))
                {
                    Notice?.Invoke("reset");
                    return TCmdResult.SUCCESS;
                }
                return TCmdResult.FAILED;
            }
            else
            {
                if (Regex.Count(cmd, "reset") > 0)
                {
                    reset_recv = true;
                }
                Log.Instance().Info("reset running,wait for more ...");
                return TCmdResult.RUNING;
            }
        }
        public event Action<string>? Notice;
    }
    
    public class CmdSectorErase : TelCmd
    {
        private uint sector_id_start;
        private uint sector_id_end;

        public CmdSectorErase(uint sector_start, uint sector_end)
        {
            Name = "cmdPrograming";
            sector_id_start = sector_start;
            sector_id_end = sector_end;
        }

        public override void Send()
        {
            // Start and end sector are sent as given, in decimal.
            Port!.Write($"flash erase_sector  0 {sector_id_start} {sector_id_end}");
            Log.Instance().Info($"flash erase_sector  0 {sector_id_start} {sector_id_end}");
        }

        public override TCmdResult Parse(string cmd)
        {
            if (cmd.Contains('>'))
            {
                Log.Instance().Info(cmd);
                // Success needs "erased sectors N through" in the prompt chunk.
                if (Regex.Count(cmd, "erased sectors \\d+ through") > 0)
                {
                    Notice?.Invoke(cmd.Substring(cmd.IndexOf(',') + 1));
                    return TCmdResult.SUCCESS;
                }
                else
                {
                    Notice?.Invoke(cmd.Substring(cmd.IndexOf(',') + 1));

                    return TCmdResult.FAILED;
                }
            }
            return TCmdResult.RUNING;
        }
        public event Action<string>? Notice;
    }
    /// <summary>
    /// Runs its children in order inside one manager slot. Each child gets the replies while it is
    /// current, and the sequence returns SUCCESS only after the last child succeeds.
    /// </summary>
    public class CmdSeq : TelCmd
    {
        List<TelCmd> cmds = new List<TelCmd>();
        /// <summary>
        /// Index of the next child to send. UInt16.MaxValue marks that every child has been sent
        /// and the last one succeeded.
        /// </summary>
        int cmdindex;
        TelCmd? crntCmd;

        public event StateChangedHandler? CmdGroupStateChanged;

        /// <summary>
        /// Equals the list count, counted by enumeration.
        /// </summary>
        public int Count { get { return getCmdsCnt(); } }

        private int getCmdsCnt()
        {
            int cnt = 0;
            foreach (TelCmd cmd in cmds) { cnt++; }
            return cnt;
        }

        /// <summary>
        /// Children that already have a port keep it; the others get the new one.
        /// </summary>
        public override CommPort.CommPort? Port
        {
            get => _Port;
            set
            {
                _Port = value;
                foreach (TelCmd cmd in cmds)
                {
                    cmd.Port ??= value;
                }
            }
        }

        public event Action<string, bool>? AllCompleted;

        public CmdSeq(string name = "CmdSeq")
        {
            Name = name;
            crntCmd = null;
        }

        public void AddCmd(TelCmd cmd)
        {
            // A child added before the sequence has a port gets null here, and the Port setter
            // fills it in later.
            cmd.Port ??= Port;
            cmds.Add(cmd);
        }

        public override void Send()
        {
            // An empty sequence gets a one-byte CmdFlashRead at 0x8000000, so Send always has a
            // child to run.
            if (cmds.Count == 0)
            {
                AddCmd(new CmdFlashRead(0x8000000, 1));
            }
            CmdGroupStateChanged?.Invoke(Name, TCmdResult.RUNING, Count);
            SendNextCmd();
        }
        public void SendNextCmd()
        {
            if (cmdindex < cmds.Count)
            {
                crntCmd = cmds[cmdindex++];
                crntCmd.Send();
            }
            else
            {
                // Parse checks this marker to tell a finished sequence from one that has no
                // current child for another reason.
                cmdindex = UInt16.MaxValue;
                CmdGroupStateChanged?.Invoke(Name, TCmdResult.SUCCESS, -1);
            }
        }
        /// <summary>
        /// Trace with children A and B: Send sends A. A's SUCCESS sends B and returns RUNING. B's
        /// SUCCESS finds no child left, sets the marker, and returns SUCCESS with
        /// AllCompleted(true). A child's FAILED returns at once, without AllCompleted.
        /// </summary>
        public override TCmdResult Parse(string buf)
        {
            if (crntCmd != null)
            {
                var ret = crntCmd!.Parse(buf);
                if (ret == TCmdResult.SUCCESS)
                {
                    CmdGroupStateChanged?.Invoke(Name + ": " + crntCmd.Name, TCmdResult.RUNING, -3);
                    crntCmd = null;
                    SendNextCmd();
                }
                else if (ret == TCmdResult.FAILED)
                {
                    crntCmd = null;
                    CmdGroupStateChanged?.Invoke(Name, TCmdResult.FAILED, -1);
                    return ret;
                }
            }
            if (crntCmd != null)
            {
                return TCmdResult.RUNING;
            }
            if (cmdindex == UInt16.MaxValue)
            {
                AllCompleted?.Invoke(Name, true);
                return TCmdResult.SUCCESS;

            }
            else
            {
                // Reached when no child is current and the marker is unset, for example when Parse
                // is called before Send.
                CmdGroupStateChanged?.Invoke(Name, TCmdResult.FAILED, -1);
                AllCompleted?.Invoke(Name, false);
                return TCmdResult.FAILED;
            }
        }

    }

    public class CmdVerify : TelCmd
    {
        /// <summary>
        /// Hidden inside Parse by the parameter of the same name, as in CmdProg.
        /// </summary>
        private string cmd;
        public event Action<bool, string>? ActionRet;

        public CmdVerify(string cmdstr)
        {
            Name = "verifying";
            cmd = cmdstr.Trim();
        }

        public override void Send()
        {
            Port!.Write(cmd);
            Notice?.Invoke("Verifying ... ");
            Log.Instance().Info(cmd);
        }

        public event Action<string>? Notice;

        public override TCmdResult Parse(string cmd)
        {
            if (cmd.Contains('>'))
            {
                Log.Instance().Info(cmd);
                // Success needs "verified N bytes from file ... in ..." running up to the prompt.
                if (Regex.Count(cmd, "verified \\d+ bytes from file .+ in .+>") > 0)
                {
                    ActionRet?.Invoke(true, cmd);
                    return TCmdResult.SUCCESS;
                }
                else
                {
                    ActionRet?.Invoke(false, cmd);
                    return TCmdResult.FAILED;
                }
            }
            return TCmdResult.RUNING;
        }
    }
    public class CstmCmd : TelCmd
    {
        private string cmd;
        private string okstring;
        public uint Addr { get; set; }
        public CstmCmd(string cmdstr, string okstr = "")
        {
            cmd = cmdstr.Trim();
            okstring = okstr.Trim();
        }

        public override void Send()
        {
            Port!.Write(cmd);
            Log.Instance().Info(cmd);
        }

        public event Action<bool>? ActionRet;

        public override TCmdResult Parse(string cmd)
        {
            // Line breaks and the prompt are blanked before matching, so a chunk of only "\r\n>"
            // counts as empty and the command keeps waiting.
            string rsp = cmd.Replace('\n', ' ').Replace('\r', ' ').Replace('>', ' ').Trim();
            if (rsp == "")
            {
                return TCmdResult.RUNING;
            }
            // An empty okstring matches any text, because Contains("") is true, so the first
            // non-empty chunk succeeds even before the prompt.
            if (rsp.Contains(okstring))
            {
                ActionRet?.Invoke(true);
                return TCmdResult.SUCCESS;
            }
            // Without the okstring, a failure is told only at the prompt: the rest of the reply
            // may still come.
            else if (!cmd.Contains('>'))
            {
                return TCmdResult.RUNING;
            }
            else
            {
                ActionRet?.Invoke(false);
                return TCmdResult.FAILED;
            }
        }

    }

    /// <summary>
    /// Read the register
    /// </summary>
    public class ReadR : TelCmd
    {
        public ReadR(uint addr)
        {
            Addr = addr;
        }
        public uint Addr { get; set; }
        public override void Send()
        {
            // The address is sent in decimal.
            Port!.Write($"tps32mx option_read 0 {Addr}");
            Log.Instance().Info($"tps32mx option_read 0 {Addr}");
        }

        public event Action<uint, uint>? ReadRet;
        public event Action<string>? Notice;


        public override TCmdResult Parse(string cmd)
        {
            try
            {
                if (cmd.Contains('>'))
                {
                    Log.Instance().Info(cmd);
                    string rep = cmd.Replace('>', ' ').Trim();
                    Notice?.Invoke(rep.Substring(rep.IndexOf(",") + 1));
                    if (rep.Contains("] ="))
                    {
                        int i = rep.LastIndexOf("=");
                        // For a reply ending "[0x10] = 0x1234abcd,", the text from the last '='
                        // splits on 'x' and ',' into "= 0", "1234abcd" and "", and element 1 is
                        // parsed as hex, giving 0x1234ABCD.
                        string v = rep.Substring(i).Split('x', ',')[1];
                        ReadRet?.Invoke(Addr, uint.Parse(v, System.Globalization.NumberStyles.HexNumber));
                        return TCmdResult.SUCCESS;
                    }
                    return TCmdResult.FAILED;
                }
                return TCmdResult.RUNING;
            }
            catch (Exception)
            {
            }
            // A parse error, such as a missing hex part, ends here as FAILED instead of reaching
            // the manager.
            return TCmdResult.FAILED;
        }
    }

    public class TCmdErase : TelCmd
    {
        private string cmd;
        public event Action<bool, string>? ActionRet;

        public TCmdErase(string cmdstring)
        {
            Name = "Erase";
            cmd = cmdstring.Trim();
        }

        public override void Send()
        {
            Port!.Write(cmd);
            Log.Instance().Info(cmd);
        }

        public override TCmdResult Parse(string cmd)
        {
            if (cmd.Contains('>'))
            {
                Log.Instance().Info(cmd);
                // Success needs "erase complete" in the prompt chunk, and ActionRet gets the reply
                // either way.
                if (Regex.Count(cmd, "erase complete") > 0)
                {
                    ActionRet?.Invoke(true, cmd);
                    return TCmdResult.SUCCESS;
                }
                else
                {
                    ActionRet?.Invoke(false, cmd);
                    return TCmdResult.FAILED;

                }
            }
            return TCmdResult.RUNING;
        }
    }
    public class WriteR : TelCmd
    {
        private KeyValuePair<uint, uint> reg;
        /// <summary>
        /// Added to reg.Key only for the notice, so key 0x20 shows as 0x48002020. The command
        /// itself sends the key unchanged, in decimal.
        /// </summary>
        private const uint baseAddr = 0x48002000;
        public WriteR(KeyValuePair<uint, uint> reg)
        {
            this.reg = reg;
        }
        public uint Addr { get; set; }
        public override void Send()
        {
            Port!.Write($"tps32mx option_write 0 {reg.Key} {reg.Value}");
            Log.Instance().Info($"tps32mx option_write 0 {reg.Key} {reg.Value}");
        }
        public event Action<uint, uint>? WriteRet;
        public event Action<string>? Notice;

        public override TCmdResult Parse(string cmd)
        {
            if (!cmd.Contains('>'))
            {
                return TCmdResult.RUNING;
            }
            // WriteRet fires once for each NUL- or CR-separated piece that contains "written",
            // with Addr and the written value.
            string[] s1 = cmd.Split("\0\r".ToCharArray());
            foreach (string s in s1)
            {
                if (s.Contains("written"))
                {
                    WriteRet?.Invoke(Addr, reg.Value);
                }
            }
            // The notice shows the line after the echo, or the whole reply when it has one line;
            // only a reply that tells the register was written succeeds.
            string[] strs = cmd.Split(',');
            Notice?.Invoke($" {(strs.Length > 1 ? strs[1] : cmd)} [0x{(reg.Key + baseAddr):x}] = 0x{reg.Value:x},");
            return cmd.Contains("written") ? TCmdResult.SUCCESS : TCmdResult.FAILED;
        }
    }
}
