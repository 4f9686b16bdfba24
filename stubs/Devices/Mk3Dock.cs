/*
 * Stands in for the MK3 dock on a serial port, as ComPort.ComPortThread drives it: a
 * pseudo-terminal that appears as /dev/ttyUSBn (or any --node name) with a sysfs tty entry, so
 * the port list finds it and the probe "IM3\0" gets "SWIM01". It keeps its bays, channels and
 * serial number and the bands docked in it (Mk3Band.cs), whose modes follow the commands: the
 * status poll "SB" answers an 11-byte header and 11 bytes a docked band; 'a' activates a band, 'i'
 * idles it, 'd' makes it data ready, 'h' highlights it; "C" sets the channels, "B" the bays,
 * "dr" / "sr" / "dd" reset, scan-reset and bootload the dock, "set" gives it a serial number;
 * '1' and '2' set the page pointer P1/P2 and 'D' sends the page of 8192 bytes from the band's
 * record (FF past its end); 0x15 carries a swimmer's lane-display block.
 *   DeviceStubs mk3 [--name mk3] [--node ttyUSB0] [--serial 300]
 * Control commands (socket {name}.sock):
 *   dock <serial> <id> [battery]   a band put on the dock, available (mode 1)
 *   lift <serial>                  the band taken off the dock
 *   finish <serial> <seconds>      its swim ends: back on the dock, data ready, with a record
 *   band <serial>                  the band's state: id, mode, docked, highlights, record length and sha256
 *   state                          the dock's: bays, channels, serial, resets, pages sent, lane name
 *   cut <n>                        the next n pages break off halfway (a radio drop-out)
 *   path                           the device node
 */
using System.Text;

namespace DeviceStubs
{
    public sealed class Mk3Dock
    {
        private readonly object gate = new object();
        private readonly List<Mk3Band> bands = new List<Mk3Band>();
        private bool baysOn = true;
        private byte downloadChannel = 40, commsChannel = 50, duty;
        private int serial, resets, scanResets, bootloads, pagesSent, cutPages, activationClears;
        private byte p1, p2;
        private string laneName = "";

        public static int Run(string[] args) => new Mk3Dock().Start(args);

        private int Start(string[] args)
        {
            string name = CardReader.Option(args, "--name", "mk3");
            string node = CardReader.Option(args, "--node", "ttyUSB0");
            serial = int.Parse(CardReader.Option(args, "--serial", "300"));
            using var pty = Pty.Open();
            using var sysfs = new SysfsDevice("tty", node);
            sysfs.MakeDir("device/tty");
            sysfs.Bind(pty.SlavePath);
            // A write failing once the pseudo-terminal is closed ends the thread, as an unplugged dock.
            var serve = new Thread(() => { try { Serve(pty); } catch (IOException) { } }) { IsBackground = true, Name = "mk3 dock" };
            serve.Start();
            using var control = new Control(name, words => { lock (gate) return Order(words, sysfs.NodePath); });
            Console.WriteLine("ready " + sysfs.NodePath);
            control.WaitForQuit();
            return 0;
        }

        /// <summary>Reads what the program writes and answers each whole command; bytes left
        /// incomplete for half a second (a probe at the wrong moment, noise) are dropped.</summary>
        private void Serve(Pty pty)
        {
            var pending = new List<byte>();
            var buffer = new byte[4096];
            while (pty.MasterFd >= 0)
            {
                int n;
                try { n = pty.Read(buffer, 0, buffer.Length, 500); } catch { return; }
                if (n == 0) { pending.Clear(); continue; }
                pending.AddRange(buffer.AsSpan(0, n).ToArray());
                while (pending.Count > 0)
                {
                    int used;
                    byte[] reply;
                    lock (gate) reply = Command(pending, out used);
                    if (used == 0) break;
                    pending.RemoveRange(0, used);
                    if (reply == null) continue;
                    // In pieces, as a USB serial chip sends them; a page is 8192 bytes.
                    for (int at = 0; at < reply.Length; at += 512)
                        pty.Write(reply[at..Math.Min(reply.Length, at + 512)]);
                }
            }
        }

        /// <summary>Handles the command at the start of m: the count of bytes it takes (0 = not all
        /// there yet) and the reply (null for none).</summary>
        private byte[] Command(List<byte> m, out int used)
        {
            used = 0;
            byte c = m[0];
            switch (c)
            {
                case (byte)'I':
                    if (m.Count < 4) return null;
                    used = 4;
                    return m[1] == 'M' && m[2] == '3' ? Encoding.ASCII.GetBytes("SWIM01") : null;
                case (byte)'S':
                    if (m.Count < 4) return null;
                    used = 4;
                    duty = m[2];
                    return Status();
                case (byte)'a':
                case (byte)'i':
                case (byte)'h':
                    if (m.Count < 3) return null;
                    if (m[2] != 0x0D) { used = 1; return null; }
                    used = 3;
                    BandCommand(c, m[1]);
                    return null;
                case (byte)'d':
                    if (m.Count < 3) return null;
                    if (m[2] == 0x0D) { used = 3; BandCommand(c, m[1]); return null; }
                    if (m.Count < 4) return null;
                    used = 4;
                    if (m[1] == 'd') bootloads++;
                    else if (m[1] == 'r') { resets++; baysOn = true; p1 = p2 = 0; }
                    return null;
                case (byte)'1':
                case (byte)'2':
                    if (m.Count < 2) return null;
                    used = 2;
                    if (c == '1') p1 = m[1]; else p2 = m[1];
                    return new[] { c, m[1] };
                case (byte)'D':
                    if (m.Count < 3) return null;
                    used = 3;
                    return Page(m[1]);
                case (byte)'C':
                    if (m.Count < 4) return null;
                    used = 4;
                    downloadChannel = (byte)((m[1] - '0') * 10);
                    commsChannel = (byte)((m[2] - '0') * 10);
                    return null;
                case (byte)'B':
                    if (m.Count < 4) return null;
                    used = 4;
                    baysOn = m[1] == '1';
                    return null;
                case (byte)'s':
                    if (m.Count < 2) return null;
                    if (m[1] == 'r')
                    {
                        if (m.Count < 4) return null;
                        used = 4;
                        scanResets++;
                        return null;
                    }
                    if (m.Count < 8) return null;
                    used = 8;
                    if (m[1] == 'e' && m[2] == 't' && int.TryParse(Encoding.ASCII.GetString(m.GetRange(3, 4).ToArray()), out int s))
                        serial = s;
                    return null;
                case 0x15:
                    if (m.Count < 2) return null;
                    if (m[1] == 0) { used = 2; return new byte[] { 0x15 }; }
                    if (m.Count < 21) return null;
                    used = 21;
                    laneName = Encoding.ASCII.GetString(m.GetRange(1, 8).ToArray()).Trim();
                    return new byte[] { 0x15 };
                default:
                    used = 1;
                    return null;
            }
        }

        private Mk3Band Docked(byte id) => bands.FirstOrDefault(b => b.Docked && b.Id == id);

        private void BandCommand(byte command, byte id)
        {
            if (command == 'a' && id == 0) { activationClears++; return; }
            var band = Docked(id);
            if (band == null) return;
            switch (command)
            {
                case (byte)'a':
                    if (band.Mode == 1) band.Mode = 2;
                    break;
                case (byte)'i':
                    // Back to available; a band idled from data ready has given up its record.
                    if (band.Mode == 3) band.Record = Array.Empty<byte>();
                    band.Mode = 1;
                    break;
                case (byte)'d':
                    band.Mode = 3;
                    break;
                case (byte)'h':
                    band.Highlights++;
                    break;
            }
        }

        private byte[] Status()
        {
            var docked = bands.Where(b => b.Docked).ToList();
            int volts = (int)(12.0 * 83.865);
            var reply = new List<byte>
            {
                (byte)docked.Count, 3, (byte)(volts >> 8), (byte)volts, (byte)(volts >> 8), (byte)volts,
                (byte)(baysOn ? 1 : 0), downloadChannel, commsChannel, (byte)(serial >> 8), (byte)serial,
            };
            foreach (var band in docked) reply.AddRange(band.Entry());
            return reply.ToArray();
        }

        /// <summary>The page P1/P2 point at (32 steps of P1 a page, 8 pages a step of P2) from the
        /// data-ready band with this id; nothing when no such band is docked.</summary>
        private byte[] Page(byte id)
        {
            var band = Docked(id);
            if (band == null || band.Mode != 3) return null;
            var page = band.Page(p2 * 8 + p1 / 32);
            pagesSent++;
            if (cutPages > 0) { cutPages--; return page[..(page.Length / 2)]; }
            return page;
        }

        private string Order(string[] w, string path)
        {
            Mk3Band band = w.Length > 1 && int.TryParse(w[1], out int s) ? bands.FirstOrDefault(b => b.Serial == s) : null;
            switch (w[0])
            {
                case "dock" when w.Length >= 3:
                    bands.RemoveAll(b => b.Serial == int.Parse(w[1]));
                    band = new Mk3Band { Serial = int.Parse(w[1]), Id = byte.Parse(w[2]) };
                    if (w.Length > 3) band.Battery = byte.Parse(w[3]);
                    bands.Add(band);
                    return "ok";
                case "lift" when band != null:
                    band.Docked = false;
                    return "ok";
                case "finish" when band != null && w.Length == 3:
                    band.FinishSwim(int.Parse(w[2]));
                    return "ok " + band.Describe();
                case "band" when band != null:
                    return "ok " + band.Describe();
                case "state":
                    return $"ok bays={(baysOn ? 1 : 0)} dl={downloadChannel} rf={commsChannel} serial={serial} duty={duty} " +
                        $"resets={resets} scanresets={scanResets} bootloads={bootloads} clears={activationClears} pages={pagesSent} lane={laneName}";
                case "cut" when w.Length == 2:
                    cutPages = int.Parse(w[1]);
                    return "ok";
                case "path":
                    return "ok " + path;
                default:
                    return "error unknown command or band";
            }
        }
    }
}
