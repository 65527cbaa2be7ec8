/*
 * Provides a text box that accepts only hex-digit keys and backspace, and re-checks after every
 * text change and on validation that the text parses as an unsigned 32-bit hex number. A failed
 * parse turns the box red, shows the parse error through an error provider and cancels validation;
 * a successful one restores white and clears the error.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Forms;

namespace Utils.Custom
{
    public class LTextBox32 : TextBox
    {

        private ErrorProvider errorProvider = new ErrorProvider();

        public LTextBox32()
        {
            this.AccessibleDescription = "HEX";
            this.KeyPress += (s, e) =>
             {
                 var k = e.KeyChar;
                 // Key code 8 is backspace, so deleting stays possible.
                 if ((k >= '0' && k <= '9') || (k >= 'A' && k <= 'F') || (k >= 'a' && k <= 'f') || k == 8)
                 {
                 }
                 else
                 {
                     e.Handled = true;
                 }
             };
            this.TextChanged += (s, e) =>
            {
                // A fresh CancelEventArgs is passed, so the Cancel set here has no effect; only
                // the color and error message apply.
                this.LTextBox_Validating(this, new CancelEventArgs());
            };
            this.Validating += LTextBox_Validating;
        }

        private void LTextBox_Validating(object? s, CancelEventArgs e)
        {
            try
            {
                // Empty text and values above FFFFFFFF throw and land in the catch.
                uint.Parse(this.Text, NumberStyles.HexNumber);
                (s as TextBox).BackColor = System.Drawing.Color.White;
                errorProvider.Clear();
            }
            catch (Exception ex)
            {
                e.Cancel = true;
                (s as TextBox).BackColor = System.Drawing.Color.Red;
                errorProvider.SetError(this, ex.Message);
            }
        }

        protected override void WndProc(ref Message message)
        {
            base.WndProc(ref message);
        }


    }
}
