/*
 * Checks that the hex text boxes accept only hex digits and backspace, and that they turn red once
 * the text is out of their range.
 */
using System.Windows.Forms;
using Xunit;

namespace Tests;

public class HexBoxTests
{
    /// <summary>
    /// Types a key into the box as the keyboard does; true when the box takes it.
    /// </summary>
    static bool Takes(TextBox box, char key)
    {
        // OnKeyPress is protected, so it is invoked by reflection; the box refuses a key by
        // setting Handled.
        var e = new KeyPressEventArgs(key);
        typeof(Control).GetMethod("OnKeyPress", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.Invoke(box, new object[] { e });
        return !e.Handled;
    }

    /// <summary>
    /// Each row gives the box type, its largest value and a text it must reject; for the NRST box
    /// the rejected text is the empty one.
    /// </summary>
    [Theory]
    [InlineData(typeof(Utils.Custom.LTextBox), "FF", "100")]
    [InlineData(typeof(Utils.Custom.LTextBox16), "ffff", "10000")]
    [InlineData(typeof(Utils.Custom.LTextBox32), "FFFFFFFF", "100000000")]
    [InlineData(typeof(OptionByte.Custom.LTextBox), "3", "")]
    public void BoxTakesHexInItsRangeAndRefusesTheRest(Type type, string largest, string tooLarge)
    {
        var box = (TextBox)Activator.CreateInstance(type)!;
        Assert.True(Takes(box, largest[0]));
        Assert.True(Takes(box, '\b'));
        Assert.False(Takes(box, 'g'));
        Assert.False(Takes(box, '-'));
        // Text in range leaves the box white, and text out of range turns it red.
        box.Text = largest;
        Assert.Equal(Color.White, box.BackColor);
        box.Text = tooLarge;
        Assert.Equal(Color.Red, box.BackColor);
    }

    [Fact]
    public void NrstModeBoxTakesOnlyZeroToThree()
    {
        var box = new OptionByte.Custom.LTextBox();
        Assert.True(Takes(box, '3'));
        Assert.False(Takes(box, '4'));
        Assert.False(Takes(box, 'A'));
        // MaxLength 1 limits the box to a single digit, 0 to 3.
        Assert.Equal(1, box.MaxLength);
    }
}
