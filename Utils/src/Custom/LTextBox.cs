/*
 * A WinForms text box for one hex byte. Keystrokes other than hex digits and backspace are
 * dropped. The text is checked with byte.Parse as hex on every change and on Validating, and bad
 * text paints the box red and shows the parse error through an ErrorProvider.
 */
using System.ComponentModel;
using System.Globalization;
using System.Windows.Forms;

namespace Utils.Custom
{
    public class LTextBox : TextBox
    {
        private ErrorProvider errorProvider = new ErrorProvider();

        public LTextBox()
        {
            AccessibleDescription = "HEX";
            KeyPress += (object s, KeyPressEventArgs e) =>
            {
                char ch = e.KeyChar;
                if ((ch >= '0' && ch <= '9') || (ch >= 'A' && ch <= 'F') || (ch >= 'a' && ch <= 'f') || (ch == 0x08))
                {
                    //以把该事件的Handled属性设置为True来指出已经完成事件处理并不需要进一步处理。
                }
                else
                {
                    e.Handled = true;
                }
            };
            TextChanged += (object s, EventArgs e) => LTextBox_Validating(this, new CancelEventArgs());
            Validating += new CancelEventHandler(LTextBox_Validating);
        }


        private void LTextBox_Validating(object? s, CancelEventArgs e)
        {
            try
            {
                byte.Parse(Text, NumberStyles.HexNumber);
                (s as TextBox)!.BackColor = Color.White;
                errorProvider.Clear();
            }
            catch (Exception err)
            {
                // Cancel holds focus only on the Validating path; from TextChanged it is set on a
                // throwaway argument. "FF" passes, while empty text or "100" fails.
                e.Cancel = true;
                (s as TextBox)!.BackColor = Color.Red;
                errorProvider.SetError(this, err.Message);
            }
        }
    }
}
