using System.Globalization;
using System.Windows.Forms;
using Utils;
using Utils.Custom;
using Utils.telCmds;

namespace MemoryEdit
{
    /// <summary>
    /// The memory view: a start address, a byte count and a column width over the memory grid.
    /// Its reads go out through HandleCmd (bootloader link) or TelHandleCmd (telnet link).
    /// </summary>
    public class MemView : UserControl
    {
        public event CmdHandler<CmdBase>? HandleCmd;
        public event CmdHandler<TelCmd>? TelHandleCmd;
        public event CmdResultNotifyHandler? CmdResultNotify;

        private readonly CommPort.CommPort port;
        private readonly TDataMgr dataMgr = new TDataMgr();
        private readonly MemGridView grid = new MemGridView();
        private readonly LTextBox32 addrBox = new LTextBox32 { Text = "8000000" };
        private readonly LTextBox16 countBox = new LTextBox16 { Text = "100" };
        private readonly ComboBox typeBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        private List<byte> shown = new List<byte>();

        public MemView(CommPort.CommPort port)
        {
            this.port = port;
            typeBox.Items.AddRange(new object[] { MemGridView.EShowType.W8, MemGridView.EShowType.W16, MemGridView.EShowType.W32 });
            typeBox.SelectedItem = grid.ShowType;
            typeBox.SelectedIndexChanged += (s, e) =>
            {
                // New columns leave the rows unaligned, so the last read is shown again.
                grid.ShowType = (MemGridView.EShowType)typeBox.SelectedItem!;
                grid.Populate(shown);
            };
            var read = new Button { Text = "Read" };
            read.Click += (s, e) => Read();
            var bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
            bar.Controls.AddRange(new Control[] { new Label { Text = "Address", AutoSize = true }, addrBox, new Label { Text = "Count", AutoSize = true }, countBox, typeBox, read });
            Controls.Add(grid);
            Controls.Add(bar);
            Dock = DockStyle.Fill;
        }

        /// <summary>
        /// Reads the count in whole rows of 16: on the bootloader link in reads of at most 256
        /// bytes, on the telnet link in one flash read.
        /// </summary>
        public void Read()
        {
            uint addr = uint.Parse(addrBox.Text, NumberStyles.HexNumber);
            int count = (ushort.Parse(countBox.Text, NumberStyles.HexNumber) + 15) / 16 * 16;
            if (port.CmType == CommPort.CommType.Commbuf)
            {
                var bytes = new List<byte>();
                var group = new CmdGroup("Read Memory");
                for (int off = 0; off < count; off += 256)
                {
                    var rd = new CmdRdMem(addr + (uint)off, (ushort)Math.Min(256, count - off));
                    rd.BytesRead += (name, b) => bytes.AddRange(b);
                    group.AddCmd(rd);
                }
                group.CmdGroupStateChanged += (text, state, phase) =>
                {
                    if (state == TCmdResult.SUCCESS)
                        ShowRead(addr, bytes);
                    else if (state == TCmdResult.FAILED)
                        ReadFailed(text);
                };
                HandleCmd?.Invoke(group);
            }
            else
            {
                var cmd = new CmdFlashRead(addr, (uint)count);
                cmd.Notice += (text) => ReadFailed(text);
                cmd.ReadRet += (bytes) => ShowRead(addr, bytes);
                TelHandleCmd?.Invoke(cmd);
            }
        }

        /// <summary>
        /// A failed read leaves no rows of an earlier one in the grid.
        /// </summary>
        private void ReadFailed(string text)
        {
            shown = new List<byte>();
            grid.DoClear();
            CmdResultNotify?.Invoke(text);
        }

        private void ShowRead(uint addr, List<byte> bytes)
        {
            dataMgr.UpdateFrom(addr, bytes);
            shown = bytes;
            grid.StartAddr = addr;
            grid.Populate(bytes);
            CmdResultNotify?.Invoke($"Read {bytes.Count} bytes from 0x{addr:X8}.");
        }
    }
}
