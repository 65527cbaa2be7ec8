using System.Windows.Forms;
using CommPort;
using Utils;
using Utils.telCmds;

namespace Tests;

/// <summary>
/// The one CommMgr and TelCommMgr of the test run, both on the one CommPort, and the stand-ins
/// that stubs/standins.sh starts (it sets TPS32MX_UART and TPS32MX_TELNET_PORT).
/// </summary>
public static class Links
{
    public static readonly CommMgr Comm = new();
    public static readonly TelCommMgr Tel = new();
    public static readonly string UartPath = Environment.GetEnvironmentVariable("TPS32MX_UART") ?? "/tmp/tps32mx-uart";
    public static readonly int TelnetPort = int.Parse(Environment.GetEnvironmentVariable("TPS32MX_TELNET_PORT") ?? "4444");

    public static CommPort.CommPort Port => CommPort.CommPort.Instance();

    public static void Uart()
    {
        if (!Port.IsOpen || Port.CmType != CommType.Commbuf)
            Port.Open(CommType.Commbuf, UartPath, 115200);
    }

    /// <summary>
    /// A new link halts the core first; that first reply carries the flash probe.
    /// </summary>
    public static void Telnet(bool fresh = false)
    {
        if (fresh || !Port.IsOpen || Port.CmType != CommType.telnet)
        {
            Port.Open(CommType.telnet, "127.0.0.1", TelnetPort);
            Exec(new CmdHalt());
        }
    }

    /// <summary>
    /// Runs the commands through CommMgr in a CmdGroup, as OptionByte does, and waits for its end.
    /// </summary>
    public static TCmdResult Run(params CmdBase[] cmds)
    {
        var group = new CmdGroup();
        foreach (var cmd in cmds)
            group.AddCmd(cmd);
        var result = TCmdResult.RUNING;
        group.CmdGroupStateChanged += (text, state, phase) => { if (state != TCmdResult.RUNING) result = state; };
        Comm.EnqCmd(group);
        WaitFor(() => result != TCmdResult.RUNING);
        return result;
    }

    /// <summary>
    /// Runs the commands through TelCommMgr in a CmdSeq and waits for its end.
    /// </summary>
    public static TCmdResult Exec(params TelCmd[] cmds)
    {
        var seq = new CmdSeq();
        foreach (var cmd in cmds)
            seq.AddCmd(cmd);
        var result = TCmdResult.RUNING;
        seq.AllCompleted += (name, ok) => result = ok ? TCmdResult.SUCCESS : TCmdResult.FAILED;
        seq.CmdGroupStateChanged += (name, state, phase) => { if (state == TCmdResult.FAILED) result = state; };
        Tel.Exec(seq);
        WaitFor(() => result != TCmdResult.RUNING);
        return result;
    }

    public static IEnumerable<Control> All(Control control)
    {
        return control.Controls.Cast<Control>().SelectMany(c => All(c).Prepend(c));
    }

    public static void Click(Control form, string button)
    {
        All(form).OfType<Button>().First(b => b.Text == button).PerformClick();
    }

    /// <summary>
    /// Waits up to 20 s, handling the forms' messages meanwhile.
    /// </summary>
    public static bool WaitFor(Func<bool> done)
    {
        var end = DateTime.Now.AddSeconds(20);
        while (!done() && DateTime.Now < end)
        {
            Application.DoEvents();
            Thread.Sleep(20);
        }
        return done();
    }
}
