using CommPort;
using RLog;
using System.Collections.Concurrent;
using Utils.telCmds;

namespace Utils
{
    /// <summary>
    /// Telnet command runner. Replies are parsed as text, one command is active at a time, and
    /// queued commands follow only after a success.
    /// </summary>
    public class TelCommMgr
    {
        public event Action<bool>? CommStateChanged;
        public event CmdResultNotifyHandler? CmdResultNotify;


        private static readonly CommPort.CommPort port = CommPort.CommPort.Instance();
        private CommPort.CommPort Port
        {
            get
            {
                return port;
            }
        }

        TelCmd? curntCmd = null;
        readonly ConcurrentQueue<TelCmd> CmdsQue = new();
        Task parsing = Task.CompletedTask;


        private const string DEVICEID_TAG = "device id =";

        private CommState _state;
        private CommState State
        {
            get { return _state; }
            set
            {
                if (_state != value)
                {
                    _state = value;
                    if (value == CommState.ng)
                    {
                        CommStateChanged?.Invoke(false);
                    }
                    else
                    {
                        CommStateChanged?.Invoke(true);
                    }
                }
            }
        }

        public TelCommMgr()
        {
            port.PortOpened += Port_PortOpened;
            port.PortClosed += Port_PortClosed;
            Port.DataReceived += ComRcvDataHandler;
        }
        private void Port_PortClosed()
        {
            if (port.CmType == CommPort.CommType.telnet)
            {
                State = CommState.ng;
            }
        }

        private void Port_PortOpened()
        {
            if (port.CmType == CommPort.CommType.telnet)
            {
                CmdsQue.Clear();
                curntCmd = null;
            }
        }
        void ComRcvDataHandler(byte[] bytes)
        {
            // Parsing runs on a pool thread, one reply after the other in the order they came, since
            // the next reply can arrive while Parse is still sending the next command.
            parsing = parsing.ContinueWith(_ =>
            {
                if (port.CmType == CommPort.CommType.telnet)
                {
                    if (bytes.Length == 0)
                    {
                        return;
                    }
                    Parse(System.Text.Encoding.UTF8.GetString(bytes));
                    if (State == CommState.ng)
                    {
                        State = CommState.ok;
                    }
                }
            });
        }
        void Parse(string cmds_str)
        {
            if (curntCmd != null)
            {
                try
                {
                    // Any reply containing "device id =" updates the chip ID, whichever command is
                    // current. The value runs up to the next comma, line break or prompt, or to the
                    // end of the reply, and is parsed as hex.
                    var i = cmds_str.IndexOf(DEVICEID_TAG);
                    if (i > -1)
                    {
                        var stop = cmds_str.IndexOfAny(new[] { ',', '\r', '\n', '>' }, i);
                        var end = (stop < 0 ? cmds_str.Length : stop) - i - DEVICEID_TAG.Length;
                        var id = cmds_str.Substring(i + DEVICEID_TAG.Length, end).Trim();
                        Context.CurrentContext.ChipInfo.Id = Convert.ToUInt32(id, 16);
                    }
                    var ret = curntCmd!.Parse(cmds_str);
                    if (ret == TCmdResult.SUCCESS)
                    {
                        // Waits 500 ms after a success before sending the next queued command.
                        System.Threading.Thread.Sleep(500);
                        lock (CmdsQue)
                        {
                            if (CmdsQue.TryDequeue(out curntCmd))
                            {
                                curntCmd.Port ??= port;
                                curntCmd.Send();
                            }
                        }
                    }
                    else if (ret == TCmdResult.FAILED)
                    {
                        // One failure discards all queued commands.
                        lock (CmdsQue)
                        {
                            CmdsQue.Clear();
                            curntCmd = null;
                        }
                    }
                }
                catch (Exception ex)
                {
                    CmdResultNotify?.Invoke(ex.Message);
                    Port.Close();
                }
            }
        }

        /// <summary>
        /// Sends at once when idle. Otherwise the command is queued and sent only after the current
        /// one succeeds. The lock keeps Parse from ending the current command in between.
        /// </summary>
        public void Exec(TelCmd cmd)
        {
            lock (CmdsQue)
            {
                if (curntCmd == null)
                {
                    cmd.Port ??= port;
                    curntCmd = cmd;
                    cmd.Send();
                }
                else
                {
                    CmdsQue.Enqueue(cmd);
                }
            }
        }
    }
}
