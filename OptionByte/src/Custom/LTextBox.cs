/*
 * A one-character text box that accepts only the keys 0 to 3 and backspace. It turns red and shows
 * an ErrorProvider message when its text does not parse as a hex byte. The same check runs on
 * every text change and on Validating. Only on Validating does a failure cancel the focus change.
 */
using System.ComponentModel;
using System.Globalization;
using System.Windows.Forms;

namespace OptionByte.Custom
{
    public class LTextBox : TextBox
    {
        ErrorProvider ep = new ErrorProvider();
        public LTextBox()
        {
            MaxLength =  1;
            KeyPress += (s, e) => 
            {
                char c = e.KeyChar;
                // 0x8 is backspace, so typed characters can still be deleted. Any other key is
                // swallowed by setting Handled.
                bool r = (c >= '0' && c <= '3') || (c == 0x8);                
                e.Handled =  !r;
            };

            TextChanged += (s, e) => 
            {
                // The CancelEventArgs passed here is never read afterwards. A failure on a text
                // change therefore only sets the colour and error text, and does not block focus.
                LTextBox_Validating(this, new CancelEventArgs());
            };

            Validating += LTextBox_Validating;
        }

        private void LTextBox_Validating(object? s, CancelEventArgs e)
        {
            try
            {
                // The parsed value is discarded. The parse only decides which branch runs.
                byte.Parse(Text, NumberStyles.HexNumber);
                (s as TextBox)!.BackColor = Color.White;
                ep.Clear();
            }
            catch (Exception ex)
            {
                // Cancel keeps focus in the box when this runs from Validating.
                e.Cancel = true;
                (s as TextBox)!.BackColor = Color.Red;
                ep.SetError(this, ex.Message);
            }
        }
    }
}
