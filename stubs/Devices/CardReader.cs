/*
 * Stands in for a card reader on a serial port (the comPortReader / comPortReaderTwo setting names
 * its port), as ReaderComPort and ReaderComPortTwo read it: a scan is the card number as one line
 * ending CR LF. The reader is a pseudo-terminal; with --node ttyUSBn it also appears as
 * /dev/ttyUSBn with a sysfs entry, so the port lists find it, and it answers the scanner-model
 * search's REVINF query with its product name.
 *   DeviceStubs reader [--name reader] [--node ttyUSB0]
 * Control commands (socket {name}.sock): "swipe <card>", "path".
 */
using System.Text;

namespace DeviceStubs
{
    public static class CardReader
    {
        public static int Run(string[] args)
        {
            string name = Option(args, "--name", "reader");
            string node = Option(args, "--node", null);
            using var pty = Pty.Open();
            SysfsDevice sysfs = null;
            string path = pty.SlavePath;
            if (node != null)
            {
                sysfs = new SysfsDevice("tty", node);
                sysfs.MakeDir("device/tty");
                sysfs.Bind(pty.SlavePath);
                path = sysfs.NodePath;
            }
            try
            {
                // Answers the model search: SYN M CR "REVINF." asks for the product information.
                var queries = new Thread(() =>
                {
                    var received = new StringBuilder();
                    var buffer = new byte[256];
                    while (pty.MasterFd >= 0)
                    {
                        int n;
                        try { n = pty.Read(buffer, 0, buffer.Length, 500); } catch { return; }
                        if (n == 0) continue;
                        received.Append(Encoding.ASCII.GetString(buffer, 0, n));
                        if (received.ToString().Contains("REVINF."))
                        {
                            received.Clear();
                            pty.Write(Encoding.ASCII.GetBytes("Product Name:Voyager 1400g\r\n"));
                        }
                    }
                }) { IsBackground = true };
                queries.Start();
                using var control = new Control(name, words =>
                {
                    switch (words[0])
                    {
                        case "swipe" when words.Length == 2:
                            pty.Write(Encoding.ASCII.GetBytes(words[1] + "\r\n"));
                            return "ok";
                        case "path":
                            return "ok " + path;
                        default:
                            return "error unknown command";
                    }
                });
                Console.WriteLine("ready " + path);
                control.WaitForQuit();
            }
            finally
            {
                sysfs?.Dispose();
            }
            return 0;
        }

        /// <summary>The value after option in args, or fallback.</summary>
        public static string Option(string[] args, string option, string fallback)
        {
            int i = Array.IndexOf(args, option);
            return i >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;
        }
    }
}
