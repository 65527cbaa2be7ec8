// Stand-in for a tps32mx chip, since none can be had here:
//   ChipStandIn.exe uart                  its UART bootloader on standard input and output
//   ChipStandIn.exe telnet [HOST] [PORT]  OpenOCD's telnet port (default 127.0.0.1 4444)
namespace ChipStandIn;

public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length > 0 && args[0] == "uart")
        {
            new Bootloader(Console.OpenStandardInput(), Console.OpenStandardOutput()).Run();
            return 0;
        }
        if (args.Length > 0 && args[0] == "telnet")
        {
            new OpenOcd().Serve(args.Length > 1 ? args[1] : "127.0.0.1", args.Length > 2 ? int.Parse(args[2]) : 4444);
            return 0;
        }
        Console.Error.WriteLine("usage: ChipStandIn.exe uart | telnet [HOST] [PORT]");
        return 2;
    }
}
