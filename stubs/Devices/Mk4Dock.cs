/*
 * Stands in for the MK4 docking tower on USB HID (master board 1915:222A) and, with --slave, a
 * second tower (1915:222B), as MainForm's HID threads, DockParseHID, DockStatus, DockStatusSlave,
 * ParseBandStatus and DockCommandsMK4 speak to them. Each board is a pseudo-terminal bind-mounted
 * at /dev/hidrawN with a sysfs entry naming its USB ids (SysfsDevice.cs), so the program finds and
 * opens it through LinuxHidPlatform. The program writes 65 bytes (report id 0 + 64) and reads one
 * 64-byte report back for every write; as on the USB interrupt endpoint, at most one report a
 * millisecond.
 *
 * The master answers with its status stream, one report per write: the 20-byte dock header
 * (type 1), then 50 reports of band entries (type 2, 100 entries of 25 bytes), then, while a
 * download page is on its way, 1024 reports of 60 bytes of record (type 3). Each cycle is built
 * from the state at its start. The state follows the commands written to it: status poll (duty,
 * dock number), bays off/on, reset, scan reset, settings, PB mode, DFU; band commands by peer
 * address: activate (a first report and 42 more carrying the title, swipe time, pool length and
 * lane display block), highlight, pressure test, boot, set band id, start and end download.
 * The slave answers each write with its 20-byte tower status (type 1) and keeps its bays state.
 *
 *   DeviceStubs mk4 [--name mk4] [--hidraw hidraw0] [--slave hidraw1] [--bands bay:id,bay:id...]
 * Control commands (socket {name}.sock):
 *   dock <bay> <bandId> [timesUsed] [battery V]   a band is put in a bay (a known band comes back)
 *   lift <bay>                                    the band is taken out (an active one goes swimming)
 *   finish <bay> [lengths]                        the band that left that bay ends its swim and is
 *                                                 redocked with its record (end of record, mode 4)
 *   state                                         one line: the dock's and each band's state
 */
using System.Text;
using windowsClubProject;

namespace DeviceStubs
{
    public sealed class Mk4Dock
    {
        private const int ReportSize = 64, WriteSize = 65, Entries = 100, EntrySize = 25;
        private const int BandReports = 50, DownloadReports = 1024;

        private readonly object gate = new object();
        private readonly List<Mk4Band> bands = new List<Mk4Band>();
        private const int Bays = 10;
        private readonly byte[] dockPeer = { 0xD0, 0xC4, 0x00, 0x00, 0x00, 0x01 };
        private readonly byte[] slavePeer = { 0xD0, 0xC4, 0x00, 0x00, 0x00, 0x02 };

        // Dock state, set by the program's commands
        private bool baysOn = true, slaveBaysOn = true, pbMode;
        private byte duty = 5, dockNumber = 1;
        private int resets, scanResets, dfus, slaveResets, slaveDfus, polls;
        private bool scanQuiet;

        // Activation being received: the message and how many more reports it needs
        private byte[] activation;
        private int activationLeft;

        // Download in progress: the band, the next and end page, cycles before the first page
        private Mk4Band downloadBand;
        private int nextPage, endPage, warmup;

        // The status cycle being sent, and the band and page it carries
        private byte[] cycleHeader, cycleEntries, cyclePage;
        private int cycleIndex, cyclePageNumber;
        private Mk4Band cycleBand;

        public static int Run(string[] args)
        {
            string name = CardReader.Option(args, "--name", "mk4");
            string node = CardReader.Option(args, "--hidraw", "hidraw0");
            string slaveNode = CardReader.Option(args, "--slave", null);
            var dock = new Mk4Dock();
            foreach (var pair in (CardReader.Option(args, "--bands", "") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = pair.Split(':');
                dock.Command(new[] { "dock", parts[0], parts[1] });
            }

            using var masterPty = Pty.Open(ReportSize);
            using var master = SysfsDevice.Hidraw(node, 0x1915, 0x222A, masterPty);
            Pty slavePty = null;
            SysfsDevice slave = null;
            try
            {
                new Thread(() => dock.Serve(masterPty, dock.MasterReply)) { IsBackground = true, Name = "master" }.Start();
                if (slaveNode != null)
                {
                    slavePty = Pty.Open(ReportSize);
                    slave = SysfsDevice.Hidraw(slaveNode, 0x1915, 0x222B, slavePty);
                    new Thread(() => dock.Serve(slavePty, dock.SlaveReply)) { IsBackground = true, Name = "slave" }.Start();
                }
                using var control = new Control(name, dock.Command);
                Console.WriteLine("ready " + master.NodePath + (slave != null ? " " + slave.NodePath : ""));
                control.WaitForQuit();
            }
            finally
            {
                slave?.Dispose();
                slavePty?.Dispose();
            }
            return 0;
        }

        /// <summary>Reads the program's 65-byte writes off the pseudo-terminal and answers each with one report.</summary>
        private void Serve(Pty pty, Func<byte[], byte[]> reply)
        {
            var pending = new byte[WriteSize * 4];
            int have = 0;
            var clock = System.Diagnostics.Stopwatch.StartNew();
            double last = 0;
            while (pty.MasterFd >= 0)
            {
                int n;
                try { n = pty.Read(pending, have, pending.Length - have, 500); } catch { return; }
                have += n;
                while (have >= WriteSize)
                {
                    var payload = pending[1..WriteSize];    // byte 0 is the report id
                    Array.Copy(pending, WriteSize, pending, 0, have - WriteSize);
                    have -= WriteSize;
                    byte[] report;
                    lock (gate) report = reply(payload);
                    if (clock.Elapsed.TotalMilliseconds - last < 1) Thread.Sleep(1);
                    last = clock.Elapsed.TotalMilliseconds;
                    try { pty.Write(report); } catch { return; }
                }
            }
        }

        // ---------- master board ----------

        private byte[] MasterReply(byte[] p)
        {
            if (activation != null)
            {
                // One more report of an activation: message bytes 7 + 64k onwards.
                int k = HIDCommands.ACTIVATE_COMMAND_PACKET_COUNT - activationLeft;
                Array.Copy(p, 0, activation, 7 + 64 * k, 64);
                if (--activationLeft == 0)
                {
                    Activate(activation);
                    activation = null;
                }
            }
            else if (p[0] == HIDCommands.ON_COMPUTER_BAND && p[7] == HIDCommands.BAND_COMMAND && p[8] == HIDCommands.ACTIVATE_BAND_COMMAND)
            {
                activation = new byte[7 + 64 * HIDCommands.ACTIVATE_COMMAND_PACKET_COUNT];
                Array.Copy(p, activation, 64);
                activationLeft = HIDCommands.ACTIVATE_COMMAND_PACKET_COUNT;
            }
            else if (p[0] == HIDCommands.ON_COMPUTER && p[7] == HIDCommands.BAND_COMMAND && p[8] == HIDCommands.END_DOWNLOAD_COMMAND)
            {
                EndDownload(downloadBand);
            }
            else if (p[0] == HIDCommands.OFF_COMPUTER_BAND && p[7] == HIDCommands.BAND_COMMAND)
            {
                BandCommand(Find(p.AsSpan(1, 6)), p);
            }
            else
            {
                DockCommand(p);
            }
            return NextReport();
        }

        private void DockCommand(byte[] p)
        {
            switch (p[0])
            {
                case 1: dfus++; break;
                case 2:
                    // A restart: the download connection and a half-received activation are lost,
                    // the bays come on and the status stream starts again.
                    resets++;
                    if (downloadBand != null) EndDownload(null);
                    activation = null;
                    baysOn = true;
                    cycleIndex = 0;
                    break;
                case 3: scanResets++; scanQuiet = true; break;   // bands are heard afresh
                case 5: baysOn = false; break;
                case 6: baysOn = true; break;
                case 9:
                case 10:
                    if (p[0] == 10) polls++;
                    dockNumber = p[1];
                    duty = p[2];
                    break;
                case 11: pbMode = true; break;
                case 12: pbMode = false; break;
            }
        }

        private void BandCommand(Mk4Band band, byte[] p)
        {
            if (band == null) return;                         // no such band in range
            switch (p[8])
            {
                case HIDCommands.SET_BAND_ID_COMMAND:
                    band.Id = p[9];
                    band.TimesUsed = p[10] | p[11] << 8;
                    break;
                case HIDCommands.START_DOWNLOAD_COMMAND:
                    int blocks = p[13];
                    // A band in the tower with a record, asked for pages it has: the connection
                    // opens and the pages follow, one a status cycle.
                    if (band.Bay > 0 && band.Record != null && p[11] + blocks <= band.PageCount && blocks > 0)
                    {
                        SwimRecord.SetDownloadTime(band.Record, Encoding.ASCII.GetString(p, 14, 25));
                        downloadBand = band;
                        nextPage = p[11];
                        endPage = p[11] + blocks;
                        warmup = 2;
                    }
                    break;
                case HIDCommands.END_DOWNLOAD_COMMAND:
                    EndDownload(band);
                    break;
                default:
                    band.LastCommand = p[8] switch
                    {
                        HIDCommands.HIGHLIGHT_BAND_COMMAND => "highlight",
                        HIDCommands.PRESSURE_TEST_BAND_COMMAND => "pressuretest",
                        HIDCommands.GOTO_DOWNLOAD_MODE_COMMAND => "downloadmode",
                        HIDCommands.GOTO_SHIPPING_MODE_COMMAND => "shippingmode",
                        HIDCommands.BOOT_BAND_COMMAND => "boot",
                        _ => "command" + p[8],
                    };
                    break;
            }
        }

        /// <summary>Closes the download connection; a band whose whole record has gone clears it and is docked again.</summary>
        private void EndDownload(Mk4Band band)
        {
            if (band != null && band == downloadBand || band == null)
                downloadBand = null;
            if (band != null && band.RecordSent)
            {
                // The record is cleared and the swim counted (firmware 33 on counts a use here).
                band.Record = null;
                band.RecordSent = false;
                band.Mode = 0;
                band.Eor = 0;
                band.TimesUsed++;
            }
        }

        /// <summary>A complete activation message: the band takes its title, swipe time, pool length and lane display name.</summary>
        private void Activate(byte[] m)
        {
            var band = Find(m.AsSpan(1, 6));
            if (band == null || band.Bay == 0) return;
            band.Mode = 1;
            band.PoolLengthTenths = m[10] | m[11] << 8;
            band.Title = Encoding.ASCII.GetString(m, 12, 50).TrimEnd('\0');
            band.SwipeTime = Encoding.ASCII.GetString(m, 62, 25).TrimEnd('\0');
            const int lane = 247;
            band.DisplayMode = m[lane + 2];
            band.Name = Encoding.ASCII.GetString(m, lane + 6, 8).TrimEnd(' ', '\0');
            band.Record = null;
            band.RecordSent = false;
            band.Eor = 0;
        }

        private Mk4Band Find(ReadOnlySpan<byte> peer)
        {
            foreach (var band in bands)
                if (peer.SequenceEqual(band.Peer)) return band;
            return null;
        }

        /// <summary>The next report of the status cycle; a new cycle is built from the state when the last one is done.</summary>
        private byte[] NextReport()
        {
            if (cycleIndex == 0) BuildCycle();
            var report = new byte[ReportSize];
            int i = cycleIndex++;
            if (i == 0)
            {
                report[0] = HIDReports.DOCK_CONNECT_STATUS_1;
                Array.Copy(cycleHeader, 0, report, 1, 20);
            }
            else if (i <= BandReports)
            {
                report[0] = HIDReports.DOCK_CONNECT_STATUS_2;
                Array.Copy(cycleEntries, (i - 1) * 50, report, 1, 50);
            }
            else
            {
                report[0] = HIDReports.DOCK_DOWNLOAD_STATUS;
                Array.Copy(cyclePage, (i - 1 - BandReports) * 60, report, 1, 60);
            }
            int length = 1 + BandReports + (cyclePage != null ? DownloadReports : 0);
            if (cycleIndex == length)
            {
                // The page has gone to the program: the download moves on to the next one.
                cycleIndex = 0;
                if (cyclePage != null && cycleBand.Record != null)
                {
                    if (cyclePageNumber + 1 >= cycleBand.PageCount) cycleBand.RecordSent = true;
                    if (downloadBand == cycleBand) nextPage = cyclePageNumber + 1;
                }
            }
            return report;
        }

        private void BuildCycle()
        {
            bool open = downloadBand != null;
            cyclePage = null;
            if (open && warmup > 0) warmup--;
            else if (open && nextPage < endPage)
            {
                cycleBand = downloadBand;
                cyclePageNumber = nextPage;
                cyclePage = downloadBand.Record.AsSpan(nextPage * Mk4Band.PageBytes, Mk4Band.PageBytes).ToArray();
            }

            cycleEntries = new byte[Entries * EntrySize];
            Array.Fill(cycleEntries, (byte)0xFF);           // age 255: no entry
            int count = 0;
            if (!scanQuiet)
            {
                foreach (var band in bands.Where(b => b.Bay > 0).OrderBy(b => b.Bay).Concat(bands.Where(b => b.Bay == 0 && b.Mode == 2)))
                    band.Entry(cycleEntries, EntrySize * count++, baysOn, dockNumber, band == downloadBand);
            }
            scanQuiet = false;

            var h = cycleHeader = new byte[20];
            Array.Copy(dockPeer, h, 6);
            h[6] = (byte)count;
            h[7] = (byte)(baysOn ? 1 : 0);
            Word(h, 8, 4970);                               // 12.0 V
            Word(h, 10, 900);
            Word(h, 12, 0x0120);                            // version
            Word(h, 14, cyclePage != null ? 256 : 0);       // 256 x 240 bytes of record follow
            h[16] = 0;
            h[17] = duty;
            h[18] = (byte)(open ? 5 : 0);                   // 5: connection to the band open
            h[19] = 1;
        }

        private static void Word(byte[] b, int at, int value)
        {
            b[at] = (byte)value;
            b[at + 1] = (byte)(value >> 8);
        }

        // ---------- slave board ----------

        private byte[] SlaveReply(byte[] p)
        {
            switch (p[0])
            {
                case 1: slaveDfus++; break;
                case 2: slaveResets++; slaveBaysOn = true; break;
                case 5: slaveBaysOn = false; break;
                case 6: slaveBaysOn = true; break;
            }
            var report = new byte[ReportSize];
            report[0] = HIDReports.DOCK_STATUS_SLAVE_1;
            Array.Copy(slavePeer, 0, report, 1, 6);
            report[8] = (byte)(slaveBaysOn ? 1 : 0);
            Word(report, 9, 4970);
            Word(report, 11, 850);
            Word(report, 13, 0x0120);
            return report;
        }

        // ---------- control channel ----------

        private string Command(string[] w)
        {
            lock (gate)
            {
                int bay = w.Length > 1 ? int.Parse(w[1]) : 0;
                switch (w[0])
                {
                    case "dock" when w.Length >= 3 && bay >= 1 && bay <= Bays:
                    {
                        if (bands.Any(b => b.Bay == bay)) return "error bay " + bay + " is taken";
                        byte id = byte.Parse(w[2]);
                        var band = bands.FirstOrDefault(b => b.Id == id && b.Bay == 0);
                        if (band == null)
                        {
                            band = new Mk4Band { Peer = new byte[] { 0xC4, 0x4D, 0x4B, 0x00, 0x00, id }, Id = id };
                            bands.Add(band);
                        }
                        if (w.Length > 3) band.TimesUsed = int.Parse(w[3]);
                        if (w.Length > 4) band.Battery = double.Parse(w[4], System.Globalization.CultureInfo.InvariantCulture);
                        if (band.Mode == 2) band.Mode = 1;
                        band.Bay = band.HomeBay = bay;
                        return "ok " + BitConverter.ToString(band.Peer);
                    }
                    case "lift":
                    {
                        var band = bands.FirstOrDefault(b => b.Bay == bay);
                        if (band == null) return "error bay " + bay + " is empty";
                        if (band == downloadBand) downloadBand = null;
                        band.Bay = 0;
                        if (band.Mode == 1) band.Mode = 2;
                        return "ok";
                    }
                    case "finish":
                    {
                        var band = bands.FirstOrDefault(b => b.HomeBay == bay && (b.Mode == 1 || b.Mode == 2));
                        if (band == null) return "error no active band from bay " + bay;
                        if (bands.Any(b => b.Bay == bay && b != band)) return "error bay " + bay + " is taken";
                        band.Bay = bay;
                        band.Mode = 4;
                        band.Eor = 6;                       // ended by redocking
                        band.Record = SwimRecord.Build(band, w.Length > 2 ? int.Parse(w[2]) : 4);
                        band.RecordSent = false;
                        return "ok " + band.PageCount + " page(s)";
                    }
                    case "state":
                        return "ok bays=" + (baysOn ? "on" : "off") + " duty=" + duty + " dock=" + dockNumber + " polls=" + polls
                            + " resets=" + resets + " scanresets=" + scanResets + " dfu=" + dfus + " pb=" + (pbMode ? "on" : "off")
                            + " download=" + (downloadBand == null ? "none" : BitConverter.ToString(downloadBand.Peer) + "/" + nextPage + "/" + endPage)
                            + " slave:bays=" + (slaveBaysOn ? "on" : "off") + " slave:resets=" + slaveResets + " slave:dfu=" + slaveDfus
                            + string.Concat(bands.Select(b => $" band{b.Id}:bay={b.Bay},mode={b.Mode},used={b.TimesUsed},pages={b.PageCount},title={b.Title},last={b.LastCommand}"));
                    default:
                        return "error unknown command";
                }
            }
        }
    }
}
