/*
 * Reads and writes the option registers over a comm port, choosing one of two paths by port type.
 * With a Commbuf port, a single memory command moves the whole 84-byte image at 0x48002020, and
 * OpTps.FromBytes decodes it. On the other path, one command per register is queued in a sequence.
 * Read results are gathered in a shared offset-to-value dictionary, and OpTps.FromRegs decodes
 * them only if the whole sequence succeeds. Nothing runs here: commands are handed out through
 * HandleCmd or TelHandleCmd, so those events need a subscriber. Outcomes come back through
 * CmdResultNotify, PhaseUpdater and OBRead.
 */
using Utils.telCmds;
using Utils;
using OptionByte;
using CommPort;

namespace OptionByte
{
    public class OptionByte{
        /// <summary>
        /// Carries the same OpTps instance each time. It is raised after a successful read on
        /// either path, and after a successful register-path write.
        /// </summary>
        public event Action<OpTps> OBRead = null;
        public OBForm Form { get; }
        internal OpTps OPint { get; set; }
        internal CommPort.CommPort Port { get; set; }
        public event CmdHandler<CmdBase> HandleCmd = null;
        public event CmdHandler<TelCmd> TelHandleCmd = null;
        public event CmdResultNotifyHandler CmdResultNotify = null;
        public event PhaseUpdaterHandler PhaseUpdater = null;
        public OptionByte(CommPort.CommPort port)
        {
            Port = port;
            OPint = new OpTps();
            Form = new OBForm(this);
        }

        /// <summary>
        /// Read and Write both clear and refill this single dictionary on the register path, so
        /// each relies on being the only operation in progress.
        /// </summary>
        Dictionary<uint,uint> dic_regs = new Dictionary<uint,uint>();
        public void Read()
        {
            if (Form.Port.CmType == CommType.Commbuf)
            {
                CmdGroup cmdGroup = new CmdGroup("Read Option Bytes");
                // 0x48002020 is 0x48002000 plus the OPTR offset 0x20. Reading 84 bytes from there
                // covers offsets 0x20 to 0x73, which is exactly the OpTps image.
                var ReadOB = new CmdRdMem(System.Convert.ToUInt32("0x48002020", 16), 84) { Name = "Read Option Byte" };
                ReadOB.BytesRead += new Readbytes(ReadOB_BytesRead);
                
                cmdGroup.AddCmd(ReadOB);
                // On this path, success is reported only through BytesRead and failure only
                // through this state handler.
                cmdGroup.CmdGroupStateChanged += new Utils.StateChangedHandler(Cmds_CmdGroupStateChanged);
                HandleCmd?.Invoke(cmdGroup);
            }
            else
            {
                // Clearing first lets each ReadRet use Add without hitting a key left over from an
                // earlier run. A repeated key would throw.
                dic_regs.Clear();
                CmdSeq Cmds = new CmdSeq("Read Option Bytes");
                foreach (var addr in ADDR.All)
                {
                    var cmd_read = new ReadR(addr);
                    // The lambda's addr is the address the command reports back. It hides the loop
                    // variable of the same name.
                    cmd_read.ReadRet += (addr, x) => { dic_regs.Add(addr, x); };
                    cmd_read.Notice += (x) => { CmdResultNotify?.Invoke(x); };
                    Cmds.AddCmd(cmd_read);
                }
                // Forwards every phase. On failure it sends an extra -1 phase after the real one.
                Cmds.CmdGroupStateChanged += (name, state, phase) =>
                {
                    PhaseUpdater?.Invoke(phase);
                    if (state == TCmdResult.FAILED)
                    {
                        PhaseUpdater?.Invoke(-1);
                    }
                };
                // The model is decoded only when the whole sequence succeeded. After a failure
                // OPint keeps its previous values, because dic_regs may be incomplete.
                Cmds.AllCompleted += (name, ret) =>
                {
                    if (ret)
                    {
                        OPint.FromRegs(dic_regs);
                        CmdResultNotify?.Invoke(name + " succeeded.");
                        OBRead?.Invoke(OPint);
                    }
                    else
                    {
                        CmdResultNotify?.Invoke(name + " failed.");
                    }
                };
                TelHandleCmd?.Invoke(Cmds);
            }
        }

        /// <summary>
        /// Reports only failures. Success is reported from ReadOB_BytesRead, and phase is not used.
        /// </summary>
        void Cmds_CmdGroupStateChanged(string description, TCmdResult state, int phase = -1)
        {
            if (state == TCmdResult.FAILED)
                CmdResultNotify?.Invoke("Read Option Byte failed.");
        }

        /// <summary>
        /// Decodes the block into the shared model first, so OBRead listeners receive the new
        /// values.
        /// </summary>
        void ReadOB_BytesRead(string name,byte[] bytes)
        {
            OPint.FromBytes(bytes);
            CmdResultNotify?.Invoke(name+" succeeded.");
            OBRead?.Invoke(OPint);
        }

        public void Write()
        {
            if (Port.CmType == CommType.Commbuf)
            {
                // Sends the full 84-byte image, filler words included, to the same address Read
                // uses. The underscore is stripped before the hex parse.
                var cmdWR = new CmdWrMem(System.Convert.ToUInt32("0x4800_2020".Replace("_", ""), 16), OPint.ToBytes(), false) { Name = "Option Write" };
                var cmdGroup = new CmdGroup("Option Byte Write");
                cmdGroup.AddCmd(cmdWR);
                // On every state change, the group name is sent as the notice and the phase is
                // forwarded. Success closes the port returned by CommPort.Instance(). Failure also
                // sends a -1 phase.
                cmdGroup.CmdGroupStateChanged +=
                (string name, TCmdResult state, int phase) =>
                {
                    CmdResultNotify?.Invoke(name);
                    PhaseUpdater?.Invoke(phase);
                    if (state == Utils.TCmdResult.SUCCESS)
                    {
                        CommPort.CommPort.Instance().Close();
                    }
                    else if (state == Utils.TCmdResult.FAILED)
                    {
                        PhaseUpdater?.Invoke(-1);
                    }
                };
                HandleCmd?.Invoke(cmdGroup);
            }
            else
            {
                dic_regs.Clear();
                // Fills dic_regs with the ten raw values built from the current model. The loop
                // below turns each one into a WriteR.
                OPint.ToRegs(ref dic_regs);
                CmdSeq cmds = new CmdSeq("Option Byte Write");
                foreach (var kv in dic_regs)
                {
                    var cmd_write = new WriteR(kv);
                    cmd_write.Notice += (x) => { CmdResultNotify?.Invoke(x); };
                    cmds.AddCmd(cmd_write);
                }
                // Added after all the register writes, so it is the last command in the sequence.
                cmds.AddCmd(new CstmCmd("tps32mx option_load 0;reset", ""));
                cmds.CmdGroupStateChanged += (name, state, phase) =>
                {
                    PhaseUpdater?.Invoke(phase);
                    if (state == TCmdResult.FAILED)
                    {
                        PhaseUpdater?.Invoke(-1);
                    }
                };
                // After success, the values just sent are decoded back into the model. Any field
                // wider than its bit width is trimmed in the process, so OBRead shows what was
                // actually written.
                cmds.AllCompleted += (name, ret) =>
                {
                    if (ret)
                    {
                        OPint.FromRegs(dic_regs);
                        CmdResultNotify?.Invoke(name + " succeeded.");
                        OBRead?.Invoke(OPint);
                    }
                    else
                    {
                        CmdResultNotify?.Invoke(name + " failed.");
                    }
                };
                TelHandleCmd?.Invoke(cmds);
            }
        }
    }
}
