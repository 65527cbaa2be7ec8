/*
 * Drives a byte-level request and reply link over the shared CommPort. CommMgr queues CmdBase
 * commands and a one-second timer sends them one at a time. Each received chunk is appended to one
 * buffer and handed to the current command's Parse until that returns SUCCESS or FAILED; the timer
 * and the receive handler share that command and buffer under one lock. Every Commbuf port open
 * clears the queue and starts with a sync command. A heartbeat goes out on every fifth idle tick,
 * and four ticks of silence on a running command stop the timer and mark the link down.
 */
using RLog;
using System.Collections.Concurrent;

namespace Utils
{
    /// <summary>
    /// Two-phase exchange. SendCmd from idle sends the opcode pair. An ACK makes Parse call SendCmd
    /// again, which sends the sector payload, and a second ACK ends the command.
    /// </summary>
    public class CmdWrProtect : CmdBase
    {

        private enum CmdState
        {
            idle, wait_ack1, wait_ack2
        }
        private CmdState state;
        //可以是任意之前做了sector erase with ulbp的
        readonly List<UInt16> sectors;
        public CmdWrProtect(List<ushort> secs)
        {
            // An empty list is rejected because the payload sends the sector count minus one.
            if (secs.Count == 0)
            {
                throw new ArgumentException("no secs to write protect");
            }
            Name = "CmdWrProtect";
            sectors = secs;
        }
        public override void SendCmd()
        {
            if (state == CmdState.idle)
            {
                if (sectors.Count == 0)
                {
                    return;
                }
                Log.Instance().Info($"\r\n-------------------------->{Name}<------------------------------------------");
                state = CmdState.wait_ack1;
                Port!.Write(new byte[2] { CMD_WRITE_PROTECT.Item1, CMD_WRITE_PROTECT.Item2 });
            }
            else if (state == CmdState.wait_ack1)
            {
                List<byte> Datas = new();
                // The count goes out as Count - 1 in two bytes, big-endian on a little-endian
                // host, so three sectors give 00 02. Each sector follows in the same order:
                // sectors [3, 0x0105] give 00 01 00 03 01 05, then the byte from Xor over all of
                // them.
                byte[] cnts = BitConverter.GetBytes((UInt16)(sectors.Count - 1));
                Array.Reverse(cnts);
                Datas.AddRange(cnts);
                foreach (ushort sec in sectors)
                {
                    byte[] bytes = BitConverter.GetBytes(sec);
                    Array.Reverse(bytes);//大端
                    Datas.AddRange(bytes);
                }
                //xor
                Datas.Add(Xor(Datas.ToArray(), 0));
                Port!.Write(Datas.ToArray());
                state = CmdState.wait_ack2;

            }
        }
        /// <summary>
        /// Consumes one byte per call from the front of buf, and CommMgr keeps any rest for the
        /// next chunk. buf must hold at least one byte when the state is wait_ack1 or wait_ack2.
        /// </summary>
        public override TCmdResult Parse(List<byte> buf)
        {
            Log.Instance().Info($"{Name} | {state} | received->");
            Log.Instance().Info(buf);
            if (state == CmdState.wait_ack1)
            {
                if (buf[0] == CMD_ACK_BYTE)
                {
                    buf.RemoveRange(0, 1);
                    // Sending the payload from inside the ACK handling is what moves the command
                    // to wait_ack2; the timer does not call SendCmd while a non-sync command is
                    // current.
                    SendCmd();

                    return TCmdResult.RUNING;
                }
                else if (buf[0] == CMD_NACK_BYTE)
                {
                    buf.RemoveRange(0, 1);
                    // The state stays wait_ack1 on NACK; CommMgr drops the command on FAILED.
                    return TCmdResult.FAILED;
                }
                else
                {
                    // The exception reaches CommMgr.Parse, which reports the message and closes
                    // the port.
                    throw new Exception($"Parse command {Name},unkown code 0x{buf[0]:x}");
                }
            }
            else if (state == CmdState.wait_ack2)
            {
                if (buf[0] == CMD_ACK_BYTE)
                {
                    buf.RemoveRange(0, 1);
                    state = CmdState.idle;
                    return TCmdResult.SUCCESS;
                }
                else if (buf[0] == CMD_NACK_BYTE)
                {
                    buf.RemoveRange(0, 1);
                    return TCmdResult.FAILED;
                }
                else
                {
                    // An unknown byte in the second phase is dropped, and the command keeps
                    // waiting for the ACK or NACK behind it.
                    buf.RemoveRange(0, 1);
                    // If more bytes follow, the rest is parsed at once, so an unknown byte
                    // followed by an ACK in the same chunk still gives SUCCESS.
                    return buf.Count > 0 ? Parse(buf) : TCmdResult.RUNING;
                }
            }
            else
            {
                // In idle nothing has been sent, so buf is left untouched.
                return TCmdResult.RUNING;
            }
        }
    }

    /// <summary>
    /// Single-phase exchange: the opcode pair is sent once, and the reply is judged on two bytes
    /// together.
    /// </summary>
    public class CmdWrUnProtect : CmdBase
    {
        private enum CmdState
        {
            idle, wait_ack1, wait_ack2
        }

        private CmdState state;
        public CmdWrUnProtect()
        {
            Name = "CmdWrUnProtect";
        }

        public override void SendCmd()
        {
            if (state == CmdState.idle)
            {
                Log.Instance().Info($"\r\n-------------------------->{Name}<------------------------------------------");
                state = CmdState.wait_ack1;
                Port!.Write(new byte[2] { CMD_WRITE_UNPROTECT.Item1, CMD_WRITE_UNPROTECT.Item2 });
            }
        }
        public override TCmdResult Parse(List<byte> buf)
        {
            Log.Instance().Info($"{Name} | {state} | received->");
            Log.Instance().Info(buf);
            if (state == CmdState.wait_ack1)
            {
                // With fewer than two bytes, buf is left untouched and RUNING is returned, so a
                // reply split over two chunks is joined in CommMgr's buffer first.
                if (buf.Count > 1)
                {
                    if (buf[0] == CMD_ACK_BYTE && buf[1] == CMD_ACK_BYTE)
                    {
                        buf.RemoveRange(0, 2);
                        state = CmdState.idle;
                        return TCmdResult.SUCCESS;
                    }
                    else
                    {
                        // Any pair other than ACK ACK, for example ACK then NACK, is consumed and
                        // the command fails.
                        buf.RemoveRange(0, 2);
                        return TCmdResult.FAILED;
                    }
                }
                return TCmdResult.RUNING;
            }
            else
            {
                return TCmdResult.RUNING;
            }
        }
    }
    /// <summary>
    /// The open and receive handlers ignore port types other than Commbuf, since the port is one
    /// shared instance.
    /// </summary>
    public class CommMgr
    {
        public event Action<bool>? CommStateChanged;
        public event CmdResultNotifyHandler? CmdResultNotify;
        public event CommSynchronizedHandler? CommSynchronized;


        private static readonly CommPort.CommPort port = CommPort.CommPort.Instance();
        private static CommPort.CommPort Port
        {
            get
            {
                return port;
            }
        }

        /// <summary>
        /// Counts ticks with no current command and an empty queue. The heartbeat goes out when it
        /// passes 4, on the fifth such tick, and the count restarts at 0.
        /// </summary>
        private int time_tick = 0;
        private readonly ConcurrentQueue<CmdBase> CmdsQue = new();
        readonly System.Timers.Timer ts_timer = new(1000);
        readonly List<byte> buf = new(256);
        CmdBase? curntCmd = null;
        /// <summary>
        /// Ticks since the last received data while a non-sync command is current; Parse clears it,
        /// and so does State turning ok.
        /// </summary>
        int WaitCnt = 0;
        /// <summary>
        /// Set once a CmdSync ends, with SUCCESS or FAILED; cleared when a Commbuf port closes.
        /// </summary>
        bool synchronized = false;

        CommState _state = CommState.ng;
        /// <summary>
        /// Raises CommStateChanged only on a real change. Because it starts at ng, the first
        /// received data raises it with true.
        /// </summary>
        CommState State
        {
            set
            {
                if (value != _state)
                {
                    if (value == CommState.ng)
                    {
                        CommStateChanged?.Invoke(false);
                    }
                    else if (value == CommState.ok)
                    {
                        CommStateChanged?.Invoke(true);
                        WaitCnt = 0;
                    }
                    _state = value;
                }
            }
        }


        public CommMgr()
        {
            ts_timer.AutoReset = true;
            port.PortOpened += Port_PortOpened;
            port.PortClosed += Port_PortClosed;
            Port.DataReceived += ComRcvDataHandler;
            ts_timer.Elapsed += Timer_Elapsed;
        }
        /// <summary>
        /// State drops to ng for any port type, but only Commbuf stops the timer. The current
        /// command is only logged here; the next open discards it.
        /// </summary>
        private void Port_PortClosed()
        {
            if (port.CmType == CommPort.CommType.Commbuf)
            {
                ts_timer.Stop();
                synchronized = false;
                if (curntCmd != null)
                {
                    Log.Instance().Info("Comm Disconnected, unfinished command " + curntCmd.Name);
                }
            }
            State = CommState.ng;
        }

        private void Port_PortOpened()
        {
            if (port.CmType == CommPort.CommType.Commbuf)
            {
                // Buffer, queue and current command are emptied so that nothing from the last
                // session is parsed or sent again.
                buf.Clear();
                CmdsQue.Clear();
                curntCmd = null;
                //每次打开都发送一个同步命令，确保单片机状态一致
                EnqCmd(new CmdSync(null));
                // The sync is first in the empty queue, so the first tick sends it, about one
                // second after opening.
                ts_timer.Start();
            }
        }

        private void Timer_Elapsed(object? sender, System.Timers.ElapsedEventArgs e)
        {
            // The timer and the port's reader take turns on the current command and the buffer.
            lock (buf)
            {
                // Only one command is in flight: a new one is taken from the queue, or made as a
                // heartbeat, only when none is current.
                if (curntCmd == null)
                {
                    if (CmdsQue.TryDequeue(out CmdBase? t))
                    {
                        curntCmd = t;//下面sendCmd
                    }
                    else
                    {
                        time_tick++;
                        if (time_tick > 4)
                        {
                            curntCmd = new CmdHeartBeat(port);
                            time_tick = 0;
                        }
                    }
                    try
                    {
                        // If sending throws, the error is reported but the command stays current,
                        // so the wait-tick branch below ends it later.
                        curntCmd?.SendCmd();
                    }
                    catch (Exception ex)
                    {
                        CmdResultNotify?.Invoke(ex.Message);
                    }
                }
                else
                {
                    if (curntCmd is CmdSync)//Always keep comm-sync
                    {
                        // A sync that is still current at a tick got no ending reply within a
                        // second. A fresh CmdSync is sent on each tick until one ends, and WaitCnt
                        // is never counted for it.
                        CmdResultNotify?.Invoke("Sync failed,try again");
                        curntCmd = new CmdSync(port);//obj does not reused, create new
                        try
                        {
                            curntCmd?.SendCmd();
                        }
                        catch (Exception ex)
                        {
                            CmdResultNotify?.Invoke(ex.Message);
                        }
                    }
                    else
                    {
                        // After the timer stops, no queued command is sent until the port is
                        // opened again, and opening also clears the queue.
                        if (++WaitCnt > 3)
                        {
                            ts_timer.Stop();
                            WaitCnt = 0;
                            curntCmd = null;
                            State = CommState.ng;
                        }
                    }
                }
            }
        }
        void ComRcvDataHandler(byte[] bytes)
        {
            if (port.CmType == CommPort.CommType.Commbuf)
            {
                if (bytes.Length == 0)
                {
                    return;
                }
                // Any non-empty chunk marks the link up before it is parsed.
                State = CommState.ok;
                lock (buf)
                {
                    // Bytes are appended, not replaced. A command therefore also sees bytes left
                    // from earlier chunks, including bytes that arrived while no command was
                    // current.
                    buf.AddRange(bytes);
                    Parse(buf);
                }
            }
        }
        void Parse(List<byte> buf)
        {
            // Any received data resets the silence count, even if the current command keeps
            // running.
            WaitCnt = 0;
            if (curntCmd != null)
            {
                try
                {
                    var ret = curntCmd!.Parse(buf);
                    if (ret == TCmdResult.SUCCESS || ret == TCmdResult.FAILED)
                    {
                        // The sync counts as done on FAILED too, so CommSynchronized fires after
                        // either result.
                        if (curntCmd is CmdSync)
                        {
                            synchronized = true;
                            CommSynchronized?.Invoke();
                        }
                        curntCmd = null;//一个命令执行完了
                    }
                }
                catch (Exception ex)
                {
                    CmdResultNotify?.Invoke(ex.Message);
                    // After a parse error the port is closed. The current command stays set until
                    // the next open clears it.
                    Port.Close();
                }
            }
        }

        public void EnqCmd(CmdBase cmd)
        {
            // A command built without a port gets the shared one. The timer sends it on its next
            // tick when nothing is current.
            cmd.Port ??= port;
            CmdsQue.Enqueue(cmd);
        }
    }
}
