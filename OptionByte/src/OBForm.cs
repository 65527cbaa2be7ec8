/*
 * Builds the option-byte screen by reflection: each public field of OpTps becomes a group box, and
 * each public property of that field's type becomes a hex text box or a check box. The list of
 * register, property and control triples links the controls to the values: ShowValues copies an
 * OpTps read into them, and WriteClicked parses them back before calling ob.Write. Read and Write
 * only start work on the OptionByte object, and results return through its OBRead, CmdResultNotify
 * and PhaseUpdater events, which reach the controls through OnUi.
 */
using System.Drawing;
using System.Globalization;
using System.Reflection;
using System.Windows.Forms;

namespace OptionByte
{
    /// <summary>
    /// The option-byte screen: one control per field of OpTps, grouped by register in the order of
    /// ADDR.All, with Read and Write buttons, a progress bar and a status line.
    /// </summary>
    public class OBForm : Form
    {
        private readonly OptionByte ob;

        /// <summary>
        /// Each field's control with the register it sits in and the property it shows.
        /// </summary>
        private readonly List<(FieldInfo reg, PropertyInfo field, Control box)> fields = new();

        private readonly ProgressBar progress = new ProgressBar { Width = 200 };
        private readonly Label status = new Label { AutoSize = true };

        public CommPort.CommPort Port { get; }

        public OBForm(OptionByte ob)
        {
            this.ob = ob;
            Port = ob.Port;
            Text = "Option Bytes";
            Size = new Size(900, 600);

            var regs = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true };
            foreach (var reg in typeof(OpTps).GetFields())
            {
                var group = new GroupBox { Text = reg.Name, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
                var list = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, Location = new Point(3, 16) };
                foreach (var field in reg.FieldType.GetProperties())
                {
                    Control box;
                    // Order matters: any uint property gets a 32-bit box whatever its name, so the
                    // name tests below only pick among the other properties, and names not listed
                    // become check boxes.
                    if (field.PropertyType == typeof(uint))
                        box = new Utils.Custom.LTextBox32 { Width = 80 };
                    else if (field.Name == "nrst_mode")
                        box = new Custom.LTextBox { Width = 80 };
                    else if (field.Name == "rdp" || field.Name.StartsWith("wrpxy"))
                        box = new Utils.Custom.LTextBox { Width = 80 };
                    else
                        box = new CheckBox { Text = field.Name, AutoSize = true };
                    box.Name = field.Name;
                    // Text boxes get a name label above them; a check box already shows the name
                    // as its text.
                    if (box is TextBox)
                        list.Controls.Add(new Label { Text = field.Name, AutoSize = true });
                    list.Controls.Add(box);
                    fields.Add((reg, field, box));
                }
                group.Controls.Add(list);
                regs.Controls.Add(group);
            }

            var read = new Button { Text = "Read" };
            read.Click += (s, e) => ob.Read();
            var write = new Button { Text = "Write" };
            write.Click += (s, e) => WriteClicked();
            var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true };
            bar.Controls.AddRange(new Control[] { read, write, progress, status });
            Controls.Add(regs);
            Controls.Add(bar);

            ob.OBRead += (op) => OnUi(() => ShowValues(op));
            ob.CmdResultNotify += (text) => OnUi(() => status.Text = text);
            ob.PhaseUpdater += (phase) => OnUi(() => UpdatePhase(phase));
        }

        /// <summary>
        /// The events fire on timer and pool threads; controls change on the form's own thread.
        /// </summary>
        private void OnUi(Action act)
        {
            if (InvokeRequired)
                BeginInvoke(act);
            else
                act();
        }

        private void ShowValues(OpTps op)
        {
            foreach (var (reg, field, box) in fields)
            {
                // Reads the register object out of op, then the property from it; Convert.ToUInt32
                // brings bool and narrower integer properties to one form, so a check box is
                // ticked for any nonzero value and a text box shows 0xAA as AA, the same hex that
                // WriteClicked parses back.
                var value = Convert.ToUInt32(field.GetValue(reg.GetValue(op)));
                if (box is CheckBox check)
                    check.Checked = value != 0;
                else
                    box.Text = value.ToString("X");
            }
        }

        private void WriteClicked()
        {
            try
            {
                foreach (var (reg, field, box) in fields)
                {
                    // An empty box gives FormatException, and a value too wide for the property,
                    // such as 1FF for a byte property, gives OverflowException in
                    // Convert.ChangeType; either one stops the loop, shows the message and skips
                    // ob.Write.
                    uint value = box is CheckBox check ? (check.Checked ? 1U : 0U) : uint.Parse(box.Text, NumberStyles.HexNumber);
                    field.SetValue(reg.GetValue(ob.OPint), Convert.ChangeType(value, field.PropertyType));
                }
            }
            catch (Exception ex) when (ex is FormatException || ex is OverflowException)
            {
                status.Text = ex.Message;
                return;
            }
            ob.Write();
        }

        /// <summary>
        /// A positive phase is the number of commands a run starts with; -3 marks one of them done.
        /// </summary>
        private void UpdatePhase(int phase)
        {
            // With phase 4 the bar restarts at 0 of 4 and four -3 phases fill it; later ones are
            // ignored so Value never passes Maximum, and zero or other negative phases change
            // nothing.
            if (phase > 0)
            {
                progress.Maximum = phase;
                progress.Value = 0;
            }
            else if (phase == -3 && progress.Value < progress.Maximum)
            {
                progress.Value++;
            }
        }
    }
}
