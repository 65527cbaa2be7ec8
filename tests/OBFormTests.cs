using System.Windows.Forms;
using Xunit;

namespace Tests;

[Collection("chip")]
public class OBFormTests
{
    /// <summary>
    /// The control of a field, in its register's group.
    /// </summary>
    public static Control Field(Control form, string reg, string field)
    {
        // A field's control sits two levels inside the control whose text is the register name, so
        // the lookup checks that grandparent.
        return Links.All(form).First(c => c.Name == field && c.Parent!.Parent!.Text == reg);
    }

    [Fact]
    public void ReadShowsTheChipsValuesAndWriteTakesTheEditedOnes()
    {
        Links.Uart();
        var ob = new OptionByte.OptionByte(Links.Port);
        ob.HandleCmd += Links.Comm.EnqCmd;
        var form = ob.Form;
        form.Show();
        var rdp = Field(form, "OPTR", "rdp");
        Links.Click(form, "Read");
        // The fields stay empty until the read's reply arrives.
        Assert.True(Links.WaitFor(() => rdp.Text != ""));
        Assert.Equal("AA", rdp.Text);
        Assert.Equal("3", Field(form, "OPTR", "nrst_mode").Text);
        Assert.True(((CheckBox)Field(form, "OPTR", "dbank")).Checked);
        Assert.Equal("1FFFF", Field(form, "PCROP2SR", "pcropx_strt").Text);
        Assert.Equal("FF", Field(form, "WRP1AR", "wrpxy_strt").Text);

        // Edits in three registers; the text "123" is hex, so Write must store 0x123, while rdp
        // keeps the value that was read.
        Field(form, "WRP1AR", "wrpxy_end").Text = "5";
        ((CheckBox)Field(form, "OPTR", "nboot0")).Checked = false;
        Field(form, "PCROP1ER", "pcropx_end").Text = "123";
        Links.Click(form, "Write");
        Assert.Equal(5, ob.OPint.WRP1AR.wrpxy_end);
        Assert.Equal(0, ob.OPint.OPTR.nboot0);
        Assert.Equal(0x123u, ob.OPint.PCROP1ER.pcropx_end);
        Assert.Equal(0xAA, ob.OPint.OPTR.rdp);
        // A write that succeeds closes the port.
        Assert.True(Links.WaitFor(() => !Links.Port.IsOpen));
        form.Close();
    }
}
