using System.IO;
using System.IO.Ports;
using System.Net.Sockets;
using System.Text;

namespace CommPort
{
    /// <summary>
    /// Commbuf is the chip's UART bootloader, spoken with the binary CmdBase commands (CommMgr);
    /// telnet is OpenOCD's telnet port, spoken with the text TelCmd commands (TelCommMgr).
    /// </summary>
    public enum CommType
    {
        Commbuf,
        telnet
    }

    /// <summary>
    /// The one port of the program. CommMgr and TelCommMgr both subscribe to its events, and each
    /// acts only for its own CmType.
    /// </summary>
    public class CommPort
    {
        static readonly CommPort port = new CommPort();

        public event Action? PortOpened;
        public event Action? PortClosed;
        public event Action<byte[]>? DataReceived;

        public CommType CmType { get; private set; }

        readonly object locker = new();
        IDisposable? link;
        Stream? stream;
        Thread? reader;

        public static CommPort Instance()
        {
            return port;
        }

        public bool IsOpen
        {
            get { return stream != null; }
        }

        /// <summary>
        /// Commbuf: name is the serial port and number its baud rate. telnet: name is the host and
        /// number the TCP port (OpenOCD listens on 4444).
        /// </summary>
        public void Open(CommType type, string name, int number)
        {
            Close();
            CmType = type;
            if (type == CommType.Commbuf)
            {
                // Mono never raises SerialPort.DataReceived, so the port is read in a loop of its own.
                var serial = new SerialPort(name, number) { ReadTimeout = 200 };
                serial.Open();
                link = serial;
                stream = serial.BaseStream;
            }
            else
            {
                var client = new TcpClient(name, number);
                link = client;
                stream = client.GetStream();
            }
            var s = stream;
            PortOpened?.Invoke();
            reader = new Thread(() => ReadLoop(s, type)) { IsBackground = true, Name = "CommPort reader" };
            reader.Start();
        }

        public void Write(byte[] bytes)
        {
            lock (locker)
            {
                stream!.Write(bytes, 0, bytes.Length);
            }
        }

        /// <summary>
        /// A telnet command, sent with a line ending.
        /// </summary>
        public void Write(string cmd)
        {
            Write(Encoding.UTF8.GetBytes(cmd + "\r\n"));
        }

        public void Close()
        {
            Thread? old;
            lock (locker)
            {
                if (stream == null)
                {
                    return;
                }
                stream = null;
                link!.Dispose();
                old = reader;
            }
            // Mono's serial stream reads through its file descriptor, which the next link may be
            // given: the reader ends first (it waits at most its read timeout, unless a handler of
            // DataReceived holds it).
            if (old != Thread.CurrentThread)
                old?.Join(1000);
            PortClosed?.Invoke();
        }

        /// <summary>
        /// Bootloader bytes go on as they are read. Telnet text is gathered up to the prompt "> "
        /// and handed on as one reply, its line breaks turned into commas.
        /// </summary>
        void ReadLoop(Stream s, CommType type)
        {
            var buf = new byte[4096];
            var text = new StringBuilder();
            while (stream == s)
            {
                int n;
                try
                {
                    n = s.Read(buf, 0, buf.Length);
                }
                catch (TimeoutException)
                {
                    continue;
                }
                catch (Exception)
                {
                    break;
                }
                if (n <= 0)
                {
                    break;
                }
                if (type == CommType.Commbuf)
                {
                    DataReceived?.Invoke(buf.Take(n).ToArray());
                    continue;
                }
                text.Append(Encoding.UTF8.GetString(buf, 0, n));
                int end;
                while ((end = text.ToString().IndexOf("> ", StringComparison.Ordinal)) >= 0)
                {
                    var reply = text.ToString(0, end + 2).Replace("\r\n", ",").Replace('\n', ',');
                    text.Remove(0, end + 2);
                    DataReceived?.Invoke(Encoding.UTF8.GetBytes(reply));
                }
            }
            if (stream == s)
            {
                Close();
            }
        }
    }
}
