/*
 * Runs the main window with fresh bootloader and telnet schedulers until it closes.
 */
using System.Windows.Forms;
using Utils;

namespace Main
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new MainForm(new CommMgr(), new TelCommMgr()));
        }
    }
}
