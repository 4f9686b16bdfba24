/*
 * Stands in for the band-firmware update dongle (an nRF52840 USB dongle, 1915:521A) as
 * BandFirmwareUpdater and DfuDongle drive it: a pseudo-terminal that appears as /dev/ttyACMn with a
 * sysfs tty entry whose device/uevent says PRODUCT=1915/521a/100, speaking the dongle's frames
 * (A5, length, type, payload, CRC-16/CCITT-FALSE). It answers PING; scans, reporting an
 * advertisement (and, on an active scan, a scan response with the name) for each band it holds
 * every 200 ms until the scan's time is up or SCAN_STOP; connects to a band advertising on the
 * address asked for (app or bootloader mode) or reports it not found when the connect time runs
 * out; asks a band's application into its bootloader; and passes SET_PRN / SELECT / WRITE_OBJECT
 * to the band's bootloader (DfuBand.cs), which checks each object's offset and CRC-32. A band that
 * drops the link (restart into the bootloader, activation of a new image) gives a DISCONNECTED
 * event; a frame with a bad CRC gives FRAME_ERROR.
 *   DeviceStubs dongle [--name dongle] [--node ttyACM0] [--band D8:72:CF:59:EE:FA=12]...
 * Control commands (socket {name}.sock):
 *   band <address> <version>   a band in range, running that firmware version
 *   boot <address>             the band restarts and waits in its bootloader
 *   state <address>            its mode, version, image length and sha256
 *   corrupt <address> <n>      its next n data objects arrive with a byte changed
 *   path                       the device node
 */
namespace DeviceStubs
{
    public sealed class DongleStub
    {
        private const byte Sof = 0xA5;
        private readonly object gate = new object();
        private readonly List<DfuBand> bands = new List<DfuBand>();
        private Pty pty;
        private bool scanning, scanActive;
        private long scanEnd, nextReport;
        private byte[] scanPrefix = Array.Empty<byte>();
        private DfuBand connected;
        // A connect waiting for its band to advertise: the band's address and type, and until when.
        private byte[] connectTo;
        private byte connectType;
        private long connectEnd;

        public static int Run(string[] args) => new DongleStub().Start(args);

        private int Start(string[] args)
        {
            string name = CardReader.Option(args, "--name", "dongle");
            string node = CardReader.Option(args, "--node", "ttyACM0");
            for (int i = 0; i < args.Length - 1; i++)
                if (args[i] == "--band")
                {
                    var parts = args[i + 1].Split('=');
                    AddBand(parts[0], int.Parse(parts[1]));
                }
            using (pty = Pty.Open())
            using (var sysfs = new SysfsDevice("tty", node))
            {
                sysfs.MakeDir("device/tty");
                sysfs.WriteFile("device/uevent", "DEVTYPE=usb_interface\nDRIVER=cdc_acm\nPRODUCT=1915/521a/100\nTYPE=2/2/0\nINTERFACE=2/2/1\n");
                sysfs.Bind(pty.SlavePath);
                // A write failing once the pseudo-terminal is closed ends the thread, as an unplugged dongle.
                new Thread(() => { try { Serve(); } catch (IOException) { } }) { IsBackground = true, Name = "dongle" }.Start();
                new Thread(() => { try { Radio(); } catch (IOException) { } }) { IsBackground = true, Name = "dongle radio" }.Start();
                using var control = new Control(name, words => { lock (gate) return Order(words, sysfs.NodePath); });
                Console.WriteLine("ready " + sysfs.NodePath);
                control.WaitForQuit();
            }
            return 0;
        }

        private void AddBand(string address, int version)
        {
            var raw = Raw(address);
            bands.RemoveAll(b => b.AppAddress.AsSpan().SequenceEqual(raw));
            bands.Add(new DfuBand { AppAddress = raw, Version = version });
        }

        /// <summary>"D8:72:CF:59:EE:FA" (most significant octet first) as the 6 bytes on the air, low octet first.</summary>
        private byte[] Raw(string address) => address.Split(':').Reverse().Select(p => Convert.ToByte(p, 16)).ToArray();

        private DfuBand Band(string address)
        {
            var raw = Raw(address);
            return bands.First(b => b.AppAddress.AsSpan().SequenceEqual(raw));
        }

        /// <summary>Reads frames from the program and answers each command.</summary>
        private void Serve()
        {
            var pending = new List<byte>();
            var buffer = new byte[8192];
            while (pty.MasterFd >= 0)
            {
                int n;
                try { n = pty.Read(buffer, 0, buffer.Length, 500); } catch { return; }
                pending.AddRange(buffer.AsSpan(0, n).ToArray());
                while (true)
                {
                    int sof = pending.IndexOf(Sof);
                    if (sof < 0) { pending.Clear(); break; }
                    pending.RemoveRange(0, sof);
                    if (pending.Count < 3) break;
                    int len = pending[1] | pending[2] << 8;
                    if (len == 0 || len > 4106) { pending.RemoveAt(0); continue; }
                    if (pending.Count < len + 5) break;
                    var body = pending.GetRange(1, len + 2).ToArray();
                    int crc = pending[len + 3] | pending[len + 4] << 8;
                    pending.RemoveRange(0, len + 5);
                    if (Crc16(body) != crc) { Send(0xCF, [0x0C]); continue; }
                    lock (gate) Command(body[2], body[3..]);
                }
            }
        }

        private void Command(byte cmd, byte[] p)
        {
            byte resp = (byte)(cmd | 0x80);
            bool boot = connected != null && connected.InBootloader;
            switch (cmd)
            {
                case 0x01: // PING: protocol 1, firmware 1.0, objects up to 4096 bytes
                    Send(resp, [0, 1, 1, 0, 0x00, 0x10]);
                    break;
                case 0x02: // SCAN_START [timeout s, active, name prefix]
                    if (p.Length < 2) { Send(resp, [2]); break; }
                    scanning = true;
                    scanActive = p[1] != 0;
                    scanPrefix = p[2..];
                    scanEnd = p[0] == 0 ? long.MaxValue : Environment.TickCount64 + p[0] * 1000L;
                    nextReport = 0;
                    Send(resp, [0]);
                    break;
                case 0x03: // SCAN_STOP
                    Send(resp, [0]);
                    if (scanning) { scanning = false; Send(0xC1, []); }
                    break;
                case 0x04: // CONNECT [type, address, timeout s]: answered by the radio loop
                    if (p.Length != 8) { Send(resp, [2]); break; }
                    if (connected != null || connectTo != null) { Send(resp, [3]); break; }
                    if (scanning) { Send(resp, [4]); break; }
                    connectType = p[0];
                    connectTo = p[1..7];
                    connectEnd = Environment.TickCount64 + p[7] * 1000L;
                    break;
                case 0x05: // DISCONNECT
                    if (connected == null) { Send(resp, [3]); break; }
                    connected = null;
                    Send(resp, [0]);
                    Send(0xC2, [0x16]);
                    break;
                case 0x06: // ENTER_BOOTLOADER: the application restarts into its bootloader and drops the link
                    if (connected == null || boot) { Send(resp, [3]); break; }
                    Send(resp, [0]);
                    connected.Restart(true);
                    connected = null;
                    Send(0xC2, [0x13]);
                    break;
                case 0x10: // DFU_SET_PRN
                    Send(resp, [(byte)(!boot ? 3 : p.Length != 2 ? 2 : 0)]);
                    break;
                case 0x11: // DFU_SELECT [object type]
                    if (!boot) { Send(resp, [3]); break; }
                    if (p.Length != 1 || p[0] is not (1 or 2)) { Send(resp, [2]); break; }
                    var (max, offset, crc) = connected.Select(p[0]);
                    Send(resp, [0, .. BitConverter.GetBytes(max), .. BitConverter.GetBytes(offset), .. BitConverter.GetBytes(crc)]);
                    break;
                case 0x12: // DFU_WRITE_OBJECT [type, expected offset, expected CRC, data]
                    if (!boot) { Send(resp, [3]); break; }
                    if (p.Length < 10 || p.Length > 9 + 4096 || p[0] is not (1 or 2)) { Send(resp, [2]); break; }
                    var (status, detail, activated) = connected.Write(p[0], p[9..], BitConverter.ToUInt32(p, 1), BitConverter.ToUInt32(p, 5));
                    Send(resp, [status, .. detail]);
                    if (activated) { connected = null; Send(0xC2, [0x13]); }
                    break;
                default:
                    Send(resp, [1]);
                    break;
            }
        }

        /// <summary>Every 50 ms: the scan's reports and its end, and a waiting connect.</summary>
        private void Radio()
        {
            while (pty.MasterFd >= 0)
            {
                Thread.Sleep(50);
                lock (gate)
                {
                    long now = Environment.TickCount64;
                    if (scanning && now >= scanEnd) { scanning = false; Send(0xC1, []); }
                    if (scanning && now >= nextReport)
                    {
                        nextReport = now + 200;
                        foreach (var band in bands.Where(b => b != connected && b.Available))
                        {
                            var name = System.Text.Encoding.UTF8.GetBytes(band.Name);
                            byte[] head = [band.AddressType, .. band.Address, unchecked((byte)-58)];
                            if (scanPrefix.Length == 0) Send(0xC0, [.. head, 0x01, 0]);
                            if (scanActive && name.AsSpan().StartsWith(scanPrefix))
                                Send(0xC0, [.. head, 0x03, (byte)name.Length, .. name]);
                        }
                    }
                    if (connectTo != null)
                    {
                        var band = bands.FirstOrDefault(b => b.Available && b.AddressType == connectType && b.Address.AsSpan().SequenceEqual(connectTo));
                        if (band != null)
                        {
                            connected = band;
                            connectTo = null;
                            Send(0x84, [0, 247, 0, (byte)(band.InBootloader ? 2 : 1)]);
                        }
                        else if (now >= connectEnd)
                        {
                            connectTo = null;
                            Send(0x84, [5]);
                        }
                    }
                }
            }
        }

        private void Send(byte type, byte[] payload)
        {
            int len = payload.Length + 1;
            byte[] body = [(byte)len, (byte)(len >> 8), type, .. payload];
            ushort crc = Crc16(body);
            byte[] frame = [Sof, .. body, (byte)crc, (byte)(crc >> 8)];
            lock (pty) pty.Write(frame);
        }

        /// <summary>CRC-16/CCITT-FALSE: initial FFFF, polynomial 1021, no final XOR.</summary>
        private ushort Crc16(byte[] data)
        {
            ushort crc = 0xFFFF;
            foreach (byte b in data)
            {
                crc ^= (ushort)(b << 8);
                for (int i = 0; i < 8; i++) crc = (crc & 0x8000) != 0 ? (ushort)(crc << 1 ^ 0x1021) : (ushort)(crc << 1);
            }
            return crc;
        }

        private string Order(string[] w, string path)
        {
            switch (w[0])
            {
                case "band" when w.Length == 3:
                    AddBand(w[1], int.Parse(w[2]));
                    return "ok";
                case "boot" when w.Length == 2:
                    Band(w[1]).Restart(true);
                    return "ok";
                case "state" when w.Length == 2:
                    var b = Band(w[1]);
                    return $"ok mode={(b.InBootloader ? "bootloader" : "app")} version={b.Version} image={b.Image.Length} sha256=" +
                        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(b.Image)).ToLowerInvariant();
                case "corrupt" when w.Length == 3:
                    Band(w[1]).CorruptObjects = int.Parse(w[2]);
                    return "ok";
                case "path":
                    return "ok " + path;
                default:
                    return "error unknown command";
            }
        }
    }
}
