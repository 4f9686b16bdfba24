/*
 * Implements the platform interface for Linux by reading /proc and sysfs directly rather than
 * calling system tools. Serial ports pass through three layers. GetPortNames filters the raw port
 * list, GetUsbSerialInfo reads each port's USB identity, and GetPortChoices pairs both with the
 * stable /dev/serial/by-id links to form value/label choices. DescribePort, PortDevice and
 * PortGone then resolve those values back through realpath(3). The only state kept is the pair of
 * CPU counters, so CpuPercent depends on the previous call on the same instance. Restarting and
 * opening files launch separate processes without waiting for them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;

namespace windowsClubProject.Platform
{
    // Linux integration: /proc and sysfs for the process, memory and port queries, a detached shell for
    // the self-restart, xdg-open for opening files and links.
    public sealed class LinuxSystem : ISystemPlatform
    {
        // the shared data directory of an installed service
        public const string SystemDataDir = "/var/lib/melviza";

        private const string SerialById = "/dev/serial/by-id";

        // realpath(3) resolves the udev symlinks under /dev/serial/by-id to their device nodes
        [DllImport("libc", SetLastError = true)]
        private static extern IntPtr realpath([MarshalAs(UnmanagedType.LPUTF8Str)] string path, IntPtr resolved_path);

        /// <summary>
        /// Releases the buffer that realpath allocates when given a null buffer; RealPath always
        /// pairs the two calls.
        /// </summary>
        [DllImport("libc")]
        private static extern void free(IntPtr ptr);

        /// <summary>
        /// The shared directory is used only if this user can actually write there; otherwise the
        /// per-user folder is used, instead of failing later on the first write.
        /// </summary>
        public string DefaultDataRoot()
        {
            // the shared system directory when it exists and is writable, else the user's own data folder
            if (Directory.Exists(SystemDataDir) && IsWritable(SystemDataDir))
                return SystemDataDir;
            string baseDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // This covers an empty LocalApplicationData result with an explicit ~/.local/share.
            if (string.IsNullOrEmpty(baseDir))
                baseDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share");
            // For example, /home/user/.local/share/melviza.
            return Path.Combine(baseDir, "melviza");
        }

        // a real probe: create and delete a file
        private static bool IsWritable(string dir)
        {
            try
            {
                // The process id in the probe's name keeps two instances probing at once from
                // colliding on one file.
                string probe = Path.Combine(dir, ".write-test-" + Environment.ProcessId);
                // Checking that the directory exists is not enough: permissions or a read-only
                // mount only show up on a real write.
                File.WriteAllText(probe, "");
                File.Delete(probe);
                return true;
            }
            catch { return false; }
        }

        // --- host identity, /etc/os-release PRETTY_NAME plus kernel
        public string OsDescription()
        {
            // Null means "not found", so an os-release file without PRETTY_NAME falls back to the
            // runtime's own OS description.
            string name = null;
            try
            {
                // The loop does not stop at a match, so the last PRETTY_NAME line wins.
                foreach (string line in File.ReadAllLines("/etc/os-release"))
                    if (line.StartsWith("PRETTY_NAME=")) name = line.Substring("PRETTY_NAME=".Length).Trim('"');
            }
            catch { }
            string kernel = "";
            try { kernel = File.ReadAllText("/proc/sys/kernel/osrelease").Trim(); } catch { }
            if (name == null) name = System.Runtime.InteropServices.RuntimeInformation.OSDescription;
            // For example, "Debian GNU/Linux 12 (bookworm) (kernel 6.1.0-21-amd64)". Without a
            // readable osrelease, the name alone is returned.
            return kernel.Length > 0 ? name + " (kernel " + kernel + ")" : name;
        }

        public string RuntimeDescription()
        {
            return System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription;
        }

        public string UserName()
        {
            return Environment.UserName;
        }

        public string QualifiedUserName()
        {
            return Environment.MachineName + "\\" + Environment.UserName;
        }

        // --- CPU share since the previous call, from /proc/stat's cumulative totals; 0 on the first call
        public float CpuPercent()
        {
            try
            {
                // The first /proc/stat line is the aggregate "cpu user nice system idle iowait
                // ..." line. Skip(1) drops the label and leaves cumulative tick counts.
                long[] cols = Array.ConvertAll(File.ReadLines("/proc/stat").First().Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(1).ToArray(), long.Parse);
                long idle = cols[3] + (cols.Length > 4 ? cols[4] : 0);          // idle + iowait
                long total = cols.Sum();
                float busy = 0;
                // lastTotal starts at -1, so the first call only records a baseline and returns 0.
                // An unchanged total between two quick calls also returns 0 instead of dividing by
                // zero. Example: idle 800 of total 1000 before and 860 of 1100 now gives 1 -
                // 60/100 = 40% busy.
                if (lastTotal >= 0 && total > lastTotal)
                    busy = 100f * (1 - (float)(idle - lastIdle) / (total - lastTotal));
                lastIdle = idle; lastTotal = total;
                return busy;
            }
            catch { return 0; }
        }

        public float AvailableRamMb()
        {
            try
            {
                // MemAvailable is in kB: "MemAvailable:  2048000 kB" gives 2000 MB. A missing line
                // or a read error gives 0, which cannot be told apart from no free memory.
                foreach (string line in File.ReadLines("/proc/meminfo"))
                    if (line.StartsWith("MemAvailable:"))
                        return long.Parse(line.Split(' ', StringSplitOptions.RemoveEmptyEntries)[1]) / 1024f;
            }
            catch { }
            return 0;
        }

        // --- other instances of this assembly: /proc/PID/exe is a readlink of the executable
        public List<int> FindOtherInstances()
        {
            List<int> pids = new List<int>();
            int self = Environment.ProcessId;
            string selfExe = Environment.ProcessPath;
            // one app under dotnet is launched as "dotnet ./app.dll": the EXE is the common dotnet host,
            // not the app, so match on the same dll argument too
            string selfDll = Environment.GetCommandLineArgs().FirstOrDefault();
            bool selfDotnet = Path.GetFileNameWithoutExtension(selfExe ?? "") == "dotnet";
            if (!Directory.Exists("/proc")) return pids;
            foreach (string dir in Directory.GetDirectories("/proc"))
            {
                // Only numeric /proc entries are processes, and this process is skipped.
                if (!int.TryParse(Path.GetFileName(dir), out int pid) || pid == self) continue;
                try
                {
                    // Reading another user's /proc/PID/exe is refused, so the catch drops those
                    // processes along with any that exit during the scan.
                    string target = new FileInfo(Path.Combine(dir, "exe")).LinkTarget;
                    if (target == null || target != selfExe) continue;
                    if (selfDotnet)
                    {
                        // cmdline is NUL-separated and holds the paths as typed, so each argument is
                        // resolved against the process's cwd ("dotnet ./app.dll" gives /cwd/app.dll)
                        // and joined with spaces for a plain substring search for the dll path.
                        string cwd = new DirectoryInfo(Path.Combine(dir, "cwd")).LinkTarget;
                        string cmd = string.Join(" ", File.ReadAllText(Path.Combine(dir, "cmdline"))
                            .Split('\0', StringSplitOptions.RemoveEmptyEntries).Select(a => Path.GetFullPath(a, cwd)));
                        if (selfDll == null || !cmd.Contains(selfDll)) continue;
                    }
                    pids.Add(pid);
                }
                catch { }   // exited underneath us / permissions
            }
            return pids;
        }

        // @example GetPortNames() = ["/dev/ttyACM0", "/dev/ttyS0"]
        public string[] GetPortNames()
        {
            // /dev/ttyACM*, /dev/ttyUSB* and unusual names are kept; a /dev/ttyS* only when its sysfs
            // type is not 0 (no UART behind it)
            string[] raw = SerialPort.GetPortNames();
            List<string> ports = new List<string>();
            foreach (string p in raw)
            {
                // The sysfs directory uses the bare name, so /dev/ttyS0 is looked up as ttyS0.
                string name = Path.GetFileName(p);
                if (name.StartsWith("ttyACM") || name.StartsWith("ttyUSB"))
                    ports.Add(p);
                else if (name.StartsWith("ttyS"))
                {
                    // A missing or unreadable type file drops the port, so such a ttyS never
                    // appears.
                    try
                    {
                        string type = File.ReadAllText($"/sys/class/tty/{name}/type").Trim();
                        if (type != "0") ports.Add(p);
                    }
                    catch { }
                }
                else ports.Add(p);   // by-id symlinks and unusual names
            }

            // without sysfs nothing can be filtered: the unfiltered list
            if (!Directory.Exists("/sys/class/tty")) return SerialPort.GetPortNames();
            // sorted, so the dropdown order stays stable across re-scans
            ports.Sort(StringComparer.Ordinal);
            // For example, ["/dev/ttyACM0", "/dev/ttyUSB0"], in ordinal order.
            return ports.ToArray();
        }

        // USB-serial adapters: each port's sysfs device is walked up to the nearest USB device node,
        // whose vendor/product IDs and strings are reported
        // @example GetUsbSerialInfo()[0].Product = "CP2102 USB to UART Bridge Controller"
        public List<UsbSerialInfo> GetUsbSerialInfo()
        {
            List<UsbSerialInfo> info = new List<UsbSerialInfo>();
            foreach (string port in GetPortNames())
            {
                string deviceName = Path.GetFileName(port);
                try
                {
                    // A tty's sysfs device link resolves to a node inside the USB device's tree.
                    // RealPath gives null when there is no such link, which skips the port.
                    string devicePath = RealPath($"/sys/class/tty/{deviceName}/device");
                    DirectoryInfo dir = devicePath == null ? null : new DirectoryInfo(devicePath);
                    // The walk climbs parents to the first directory holding idVendor, which is
                    // the USB device itself. For a non-USB port it runs past the filesystem root
                    // and ends with null.
                    while (dir != null && !File.Exists(Path.Combine(dir.FullName, "idVendor")))
                        dir = dir.Parent;
                    if (dir == null) continue;   // not a USB serial device (e.g. /dev/ttyS0)
                    // IDs are upper-cased, so hex values display the same way for every adapter. A
                    // failed idVendor or idProduct read skips the port through the catch, while a
                    // missing product or manufacturer just gives "".
                    info.Add(new UsbSerialInfo {
                        Port = port,
                        VID = File.ReadAllText(Path.Combine(dir.FullName, "idVendor")).Trim().ToUpperInvariant(),
                        PID = File.ReadAllText(Path.Combine(dir.FullName, "idProduct")).Trim().ToUpperInvariant(),
                        Product = ReadSysAttribute(dir.FullName, "product"),
                        Manufacturer = ReadSysAttribute(dir.FullName, "manufacturer"),
                    });
                }
                catch { }
            }
            return info;
        }

        // udev's /dev/serial/by-id/ symlinks survive a replug, so when one exists for a port it is used as
        // the selection value; the plain device name is the fallback. Labels come from the USB adapter's
        // sysfs manufacturer and product.
        // @example GetPortChoices()[0].Label = "CP2102 USB to UART Bridge Controller (ttyACM0)"
        public List<SerialPortChoice> GetPortChoices()
        {
            // Maps each resolved device node to one of its by-id links. When several links point
            // to the same device, the first one seen wins.
            Dictionary<string, string> byId = new Dictionary<string, string>(StringComparer.Ordinal);
            try
            {
                if (Directory.Exists(SerialById))
                    foreach (string link in Directory.GetFiles(SerialById))
                    {
                        string resolved = RealPath(link);
                        if (resolved != null && !byId.ContainsKey(resolved))
                            byId[resolved] = link;
                    }
            }
            catch { }
            // GetPortNames runs again below, so a port that appears between the two scans just
            // finds no USB data; TryGetValue tolerates that.
            Dictionary<string, UsbSerialInfo> byPort = GetUsbSerialInfo().ToDictionary(u => u.Port, StringComparer.Ordinal);

            List<SerialPortChoice> choices = new List<SerialPortChoice>();
            foreach (string port in GetPortNames())
            {
                string deviceName = Path.GetFileName(port);
                // byId is keyed by realpath results, so a port matches only when its name is
                // already the canonical /dev path, such as /dev/ttyUSB0.
                string value = byId.TryGetValue(port, out string link) ? link : port;
                string deviceLabel = byPort.TryGetValue(port, out UsbSerialInfo u) ? DeviceName(u) : "";
                // Example: value is the by-id link, label is "Acme USB Reader (ttyUSB0)" and
                // Device is /dev/ttyUSB0. A port with no USB data is labelled with its plain path.
                choices.Add(new SerialPortChoice(value,
                    deviceLabel.Length > 0 ? $"{deviceLabel} ({deviceName})" : port, port));
            }
            return choices;
        }

        // @example DescribePort("/dev/serial/by-id/usb-FTDI_x-if00-port0") = "FT232R USB UART (ttyUSB0)"
        public string DescribePort(string value)
        {
            // Null and "" are returned unchanged.
            if (string.IsNullOrEmpty(value)) return value;
            // a device path matches by its resolved device, any value by itself; anything still unmatched
            // is echoed
            string device = value.StartsWith("/dev/") ? RealPath(value) : null;
            // Resolving a /dev value lets a saved by-id link match the current choice for its
            // device even after the kernel renames it, say from ttyUSB0 to ttyUSB1 on a replug.
            // Each call rescans sysfs and the by-id folder.
            foreach (SerialPortChoice choice in GetPortChoices())
                if (choice.Value == value || (device != null && choice.Device == device)) return choice.Label;
            // A plain path or other text that matches no choice is echoed unchanged.
            if (!value.StartsWith("/dev/serial/by-id/")) return value;
            // a by-id link still names the unit while it is unplugged
            return Path.GetFileName(value) + " (not connected)";
        }

        // the manufacturer's first word plus the product, unless the product already starts with it
        private static string DeviceName(UsbSerialInfo info)
        {
            // Example: with manufacturer "Acme Devices", product "Acme Reader" gives "Acme
            // Reader", and product "USB Reader" gives "Acme USB Reader". With both empty, the
            // result is "USB " followed by VID:PID.
            string maker = (info.Manufacturer ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
            string product = info.Product ?? "";
            if (maker.Length > 0 && product.StartsWith(maker, StringComparison.OrdinalIgnoreCase)) maker = "";
            string name = (maker + " " + product).Trim();
            return name.Length > 0 ? name : "USB " + info.VID + ":" + info.PID;
        }

        private static string ReadSysAttribute(string dir, string name)
        {
            try
            {
                string file = Path.Combine(dir, name);
                // A missing attribute gives "", which leaves DeviceName to fall back on the IDs.
                return File.Exists(file) ? File.ReadAllText(file).Trim() : "";
            }
            catch { return ""; }
        }

        private static string RealPath(string path)
        {
            // A null buffer makes realpath allocate the result, which finally releases. A broken
            // link or a missing path gives null.
            IntPtr resolved = realpath(path, IntPtr.Zero);
            if (resolved == IntPtr.Zero) return null;
            try { return Marshal.PtrToStringUTF8(resolved); }
            finally { free(resolved); }
        }

        // crashproof: runs in the watcher's loop
        public string PortDevice(string value)
        {
            // Values outside /dev pass through, and an unresolvable /dev path, such as an
            // unplugged by-id link, returns itself, so the watcher always gets a string back.
            if (value == null || !value.StartsWith("/dev/")) return value;
            return RealPath(value) ?? value;
        }

        // gone = the opened device no longer exists, or the selection no longer resolves to it.
        // An opened device that is unset or not under /dev is never gone.
        public bool PortGone(string value, string openedDevice)
        {
            if (string.IsNullOrEmpty(openedDevice) || !openedDevice.StartsWith("/dev/")) return false;
            // Example: opened /dev/ttyUSB0 and the selected by-id link now resolves to
            // /dev/ttyUSB1 after a replug, so it is gone. A missing node also counts as gone.
            return !File.Exists(openedDevice) || PortDevice(value) != openedDevice;
        }

        // --- default browser, the freedesktop way: x-www-browser is Debian's established browser
        // alternatives name, xdg-open the desktop's own dispatcher when no alternative named exists
        public void OpenWithDesktop(string target)
        {
            // Only http and https targets look for x-www-browser; files and other schemes go
            // straight to xdg-open.
            string opener = (target.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || target.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                    ? FindOnPath("x-www-browser") : null;
            if (opener == null) opener = "xdg-open";
            // The process handle is disposed at once and the opener is never waited for.
            Process.Start(new ProcessStartInfo(opener, new[] { target }) { UseShellExecute = false })?.Dispose();
        }

        private static string FindOnPath(string command)
        {
            // Empty PATH entries are skipped rather than read as the current directory. An unset
            // PATH falls back to the usual system directories.
            foreach (string dir in (Environment.GetEnvironmentVariable("PATH") ?? "/usr/local/bin:/usr/bin:/bin").Split(':'))
            {
                if (dir.Length == 0) continue;
                string candidate = Path.Combine(dir, command);
                if (File.Exists(candidate)) return candidate;
            }
            return null;
        }

        // Nothing to do on Linux: sleep and power settings are the host's business.
        public void KeepSystemAwake()
        {
        }

        // --- self-restart: a detached shell waits 8 seconds, then execs the binary with its arguments
        public void ScheduleRestart(string exe, string[] args)
        {
            // Every piece is single-quoted, so spaces and shell characters stay literal, and exec
            // replaces the shell so the app takes over its process. Example: exe /opt/app/app with
            // args ["--x"] gives: sleep 8; exec '/opt/app/app' '--x'.
            string command = "sleep 8; exec " + Quote(exe) + " " + string.Join(" ", args.Select(Quote));
            // setsid puts the shell in a new session, so it keeps running after this process
            // exits.
            Process.Start(new ProcessStartInfo("setsid", new[] { "sh", "-c", command }) { UseShellExecute = false });
        }

        private static string Quote(string s)
        {
            // Each ' becomes '\'' (close the quote, an escaped quote, reopen), so it's becomes
            // 'it'\''s'. Null becomes ''.
            return "'" + (s ?? "").Replace("'", "'\\''") + "'";
        }

        /// <summary>
        /// These are the counters from the previous CpuPercent call, with -1 meaning no baseline
        /// yet. They are instance fields, so each LinuxSystem instance keeps its own baseline.
        /// </summary>
        private long lastIdle = -1;
        private long lastTotal = -1;
    }
}
