using System.Windows.Forms;
using CommPort;
using MemoryEdit;
using Utils;
using Utils.Context;
using Utils.telCmds;

namespace Main
{
    /// <summary>
    /// The main window: picks and opens the link, hands the option-byte screen's and the memory
    /// view's commands to the schedulers, and shows the link's state, the chip id and a log.
    /// </summary>
    public class MainForm : Form
    {
        private readonly CommPort.CommPort port = CommPort.CommPort.Instance();
        private readonly TelCommMgr tel;
        private readonly ComboBox linkBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly TextBox nameBox = new TextBox { Width = 160 };
        private readonly TextBox numberBox = new TextBox { Width = 70 };
        private readonly Label state = new Label { AutoSize = true, Text = "Link: closed" };
        private readonly Label chipId = new Label { AutoSize = true, Text = "Chip id: -" };
        private readonly TextBox log = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Bottom, Height = 120 };

        public MainForm(CommMgr comm, TelCommMgr tel)
        {
            this.tel = tel;
            Text = "tps32mx flash tool";
            Size = new Size(1000, 750);
            var ob = new OptionByte.OptionByte(port);
            var mem = new MemView(port);
            ob.HandleCmd += comm.EnqCmd;
            ob.TelHandleCmd += tel.Exec;
            mem.HandleCmd += comm.EnqCmd;
            mem.TelHandleCmd += tel.Exec;
            comm.CmdResultNotify += Log;
            tel.CmdResultNotify += Log;
            ob.CmdResultNotify += Log;
            mem.CmdResultNotify += Log;
            Action<bool> showState = ok => OnUi(() => state.Text = "Link: " + (ok ? "ok" : "no answer"));
            comm.CommStateChanged += showState;
            tel.CommStateChanged += showState;
            port.PortClosed += () => OnUi(() => state.Text = "Link: closed");
            CurrentContext.ChipInfo.PropertyChanged += (s, e) => OnUi(() => chipId.Text = $"Chip id: 0x{CurrentContext.ChipInfo.Id:X}");
            // Mono validates every box on close; an empty or red one must not hold the window open.
            FormClosing += (s, e) => e.Cancel = false;

            linkBox.Items.AddRange(new object[] { CommType.Commbuf, CommType.telnet });
            linkBox.SelectedIndexChanged += (s, e) =>
            {
                bool serial = (CommType)linkBox.SelectedItem! == CommType.Commbuf;
                nameBox.Text = serial ? "/tmp/tps32mx-uart" : "127.0.0.1";
                numberBox.Text = serial ? "115200" : "4444";
            };
            linkBox.SelectedIndex = 0;
            var connect = new Button { Text = "Connect" };
            connect.Click += (s, e) => Connect();
            var disconnect = new Button { Text = "Disconnect" };
            disconnect.Click += (s, e) => port.Close();
            var bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
            bar.Controls.AddRange(new Control[] { linkBox, nameBox, numberBox, connect, disconnect, state, chipId });

            var tabs = new TabControl { Dock = DockStyle.Fill };
            ob.Form.TopLevel = false;
            ob.Form.FormBorderStyle = FormBorderStyle.None;
            ob.Form.Dock = DockStyle.Fill;
            ob.Form.Visible = true;
            tabs.TabPages.Add("Option Bytes");
            tabs.TabPages[0].Controls.Add(ob.Form);
            tabs.TabPages.Add("Memory");
            tabs.TabPages[1].Controls.Add(mem);
            Controls.Add(tabs);
            Controls.Add(log);
            Controls.Add(bar);
        }

        /// <summary>
        /// Serial: port name and baud rate. Telnet: host and TCP port; the core is halted first,
        /// and that first reply carries the flash probe with the chip id.
        /// </summary>
        private void Connect()
        {
            try
            {
                port.Open((CommType)linkBox.SelectedItem!, nameBox.Text, int.Parse(numberBox.Text));
                state.Text = "Link: open";
                if (port.CmType == CommType.telnet)
                    tel.Exec(new CmdHalt());
            }
            catch (Exception ex)
            {
                Log(ex.Message);
            }
        }

        private void Log(string text)
        {
            OnUi(() => log.AppendText(text + Environment.NewLine));
        }

        /// <summary>
        /// The schedulers' events fire on timer, serial-read and pool threads.
        /// </summary>
        private void OnUi(Action act)
        {
            if (IsDisposed)
                return;
            if (InvokeRequired)
                BeginInvoke(act);
            else
                act();
        }
    }
}
