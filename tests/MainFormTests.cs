using System.Windows.Forms;
using CommPort;
using Main;
using MemoryEdit;
using Utils;
using Utils.Context;
using Xunit;

namespace Tests;

[Collection("chip")]
public class MainFormTests
{
    [Fact]
    public void TelnetConnectShowsTheChipIdAndFirstReadsFillTheMemoryAndOptionBytes()
    {
        // Closing the port and clearing the id make sure the label shown below comes from this
        // connect.
        Links.Port.Close();
        CurrentContext.ChipInfo.Id = 0;
        var form = new MainForm(Links.Comm, Links.Tel);
        form.Show();
        // The link is chosen in the combo box that lists telnet, and the port box is found by its
        // default text "4444".
        Links.All(form).OfType<ComboBox>().First(c => c.Items.Contains(CommType.telnet)).SelectedItem = CommType.telnet;
        Links.All(form).OfType<TextBox>().First(t => t.Text == "4444").Text = Links.TelnetPort.ToString();
        Links.Click(form, "Connect");
        Assert.True(Links.Port.IsOpen);
        // Connect alone halts the core, whose reply carries the flash probe.
        Assert.True(Links.WaitFor(() => Links.All(form).Any(c => c.Text == "Chip id: 0x468")));
        // A button clicks only on the tab in view.
        var tabs = Links.All(form).OfType<TabControl>().Single();
        // The memory tab must be in view before its Read is clicked.
        tabs.SelectedIndex = 1;
        var mem = Links.All(form).OfType<MemView>().Single();
        Links.Click(mem, "Read");
        var grid = Links.All(mem).OfType<MemGridView>().Single();
        // A read with the view's defaults fills 16 rows, starting at flash.
        Assert.True(Links.WaitFor(() => grid.Rows.Count == 16 && grid.Rows[15].Cells[1].Value != null));
        Assert.Equal("0x08000000", grid.Rows[0].Cells[0].Value);
        // The option byte tab is shown before its Read.
        tabs.SelectedIndex = 0;
        var ob = Links.All(form).OfType<OptionByte.OBForm>().Single();
        Links.Click(ob, "Read");
        var rdp = OBFormTests.Field(ob, "OPTR", "rdp");
        Assert.True(Links.WaitFor(() => rdp.Text == "AA"));
        Assert.True(Links.Port.IsOpen);
        Assert.Contains(Links.All(form), c => c.Text == "Link: ok");
        Links.Click(form, "Disconnect");
        Assert.False(Links.Port.IsOpen);
        form.Close();
    }

    [Fact]
    public void MainFormClosesWhileItsBoxesAreEmpty()
    {
        // A form that never connected must still close and be disposed.
        var form = new MainForm(Links.Comm, Links.Tel);
        form.Show();
        form.Close();
        Assert.True(form.IsDisposed);
    }

    [Fact]
    public void MemoryViewReadFillsTheGridRows()
    {
        Links.Uart();
        var data = Enumerable.Range(0, 256).Select(i => (byte)i).ToArray();
        // Bytes 0 to 255 fill 0x08010000, and AB CD follow at 0x08010100, so the 17th row shows
        // them.
        Assert.Equal(TCmdResult.SUCCESS, Links.Run(new CmdWrMem(0x08010000, data, false), new CmdWrMem(0x08010100, new byte[] { 0xAB, 0xCD }, false)));
        var mem = new MemView(Links.Port);
        mem.HandleCmd += Links.Comm.EnqCmd;
        var form = new Form();
        form.Controls.Add(mem);
        form.Show();
        Links.All(mem).OfType<Utils.Custom.LTextBox32>().Single().Text = "8010000";
        // 0x102 bytes are read as 17 whole rows, in two reads of 256 and 16.
        Links.All(mem).OfType<Utils.Custom.LTextBox16>().Single().Text = "102";
        var type = Links.All(mem).OfType<ComboBox>().Single();
        // With W8 each cell is one byte: cell 0 holds the address and cell 16 the 16th byte, 0x0F.
        type.SelectedItem = MemGridView.EShowType.W8;
        Links.Click(mem, "Read");
        var grid = Links.All(mem).OfType<MemGridView>().Single();
        Assert.True(Links.WaitFor(() => grid.Rows.Count == 17 && grid.Rows[16].Cells[3].Value != null));
        Assert.Equal("0x08010000", grid.Rows[0].Cells[0].Value);
        Assert.Equal("0F", grid.Rows[0].Cells[16].Value);
        Assert.Equal("0x08010100", grid.Rows[16].Cells[0].Value);
        Assert.Equal(new object[] { "AB", "CD", "FF" }, new[] { 1, 2, 3 }.Select(i => grid.Rows[16].Cells[i].Value));
        // Switching to W32 redraws the rows already read, with no new Read: bytes 00 01 02 03 show
        // as the little-endian word 03020100.
        type.SelectedItem = MemGridView.EShowType.W32;
        Assert.Equal("03020100", grid.Rows[0].Cells[1].Value);
        // A failed read clears the grid.
        Links.All(mem).OfType<Utils.Custom.LTextBox32>().Single().Text = "0";
        Links.Click(mem, "Read");
        Assert.True(Links.WaitFor(() => grid.Rows.Count == 0));
        form.Close();
    }
}
