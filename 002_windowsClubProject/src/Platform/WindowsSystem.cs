/*
 * Implements the platform interface with Windows calls. Machine details come from the registry,
 * and load figures come from two performance counters that are created on first use and kept for
 * the object's life. Other running copies come from the process table, and COM port identities
 * come from the PnP USB branch, checked against the ports present now. GetPortNames and
 * GetUsbSerialInfo both order ports by the number from PortNumber. The awake request and the
 * delayed restart are one-shot calls into the OS and cmd.exe.
 */
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using log4net;

namespace windowsClubProject.Platform;

// Everything here goes through the OS: the registry for machine details, the
// process table for other instances, the PnP registry branch for which COM port
// belongs to which USB gadget, and SetThreadExecutionState for sleep prevention.
public sealed class WindowsSystem : ISystemPlatform
{
    static readonly ILog log = LogManager.GetLogger(typeof(WindowsSystem));

    [DllImport("kernel32.dll")]
    static extern uint SetThreadExecutionState(uint esFlags);
    const uint ES_CONTINUOUS = 0x80000000, ES_SYSTEM_REQUIRED = 0x00000001;

    /// <summary>
    /// The data root is under the machine-wide ProgramData folder, so all users of the PC share it.
    /// </summary>
    public string DefaultDataRoot() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Melviza");

    public string OsDescription()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            if (key == null) return "Windows version unknown (registry key not found)";
            var name = (key.GetValue("ProductName") ?? "Unknown").ToString()!;
            var display = (key.GetValue("DisplayVersion") ?? "").ToString()!;
            var releaseId = (key.GetValue("ReleaseId") ?? "").ToString()!;
            var build = (key.GetValue("CurrentBuild") ?? "").ToString()!;
            var ubr = (key.GetValue("UBR") ?? "0").ToString()!;
            // Windows 11 still reports a ProductName that begins with Windows 10, so builds 22000
            // and up are renamed; e.g. Windows 10 Pro, 23H2, build 22631, UBR 2861 gives Windows
            // 11 Pro 23H2 (Build 22631.2861).
            if (int.TryParse(build, out var build_n) && build_n >= 22000)
                name = name.Replace("Windows 10", "Windows 11");
            // DisplayVersion is preferred over ReleaseId, and when both are empty the version part
            // is left out.
            var version = !string.IsNullOrEmpty(display) ? display : releaseId;
            var text = name;
            if (!string.IsNullOrEmpty(version)) text += " " + version;
            return text + " (Build " + build + "." + ubr + ")";
        }
        catch (Exception ex)
        {
            return "Windows version unknown (" + ex.Message + ")";
        }
    }

    public string RuntimeDescription() => System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription;

    public string UserName() => QualifiedUserName();

    public string QualifiedUserName()
    {
        try { return WindowsIdentity.GetCurrent().Name; }
        catch { return Environment.MachineName + "\\" + Environment.UserName; }
    }

    // --- load ---------------------------------------------------------------

    PerformanceCounter? cpuCounter, ramCounter;
    /// <summary>
    /// Set once counter creation fails, so later calls return 0 at once instead of running the
    /// constructors again each time.
    /// </summary>
    bool countersFailed;

    public float CpuPercent()
    {
        if (!EnsureCounters()) return 0;
        // The first NextValue on a CPU percentage counter returns 0 because it needs two samples,
        // so real figures start from the second call.
        try { return cpuCounter!.NextValue(); } catch { return 0; }
    }

    public float AvailableRamMb()
    {
        if (!EnsureCounters()) return 0;
        try { return ramCounter!.NextValue(); } catch { return 0; }
    }

    bool EnsureCounters()
    {
        // cpuCounter alone marks success: it is reset to null on any failure, even when it was
        // built before the memory counter threw.
        if (cpuCounter != null) return true;
        if (countersFailed) return false;
        try
        {
            cpuCounter = new PerformanceCounter("Processor", "% Processor Time", "_Total");
            ramCounter = new PerformanceCounter("Memory", "Available MBytes");
            return true;
        }
        catch (Exception ex)
        {
            countersFailed = true;
            cpuCounter = null;
            log.Info("Performance counters not available " + ex.Message);
            return false;
        }
    }

    // --- single instance ----------------------------------------------------
    // Other instances are found by comparing process names.

    public List<int> FindOtherInstances()
    {
        var found = new List<int>();
        using var self = Process.GetCurrentProcess();
        // Under "dotnet app.dll" the process is dotnet.exe, which proves
        // nothing.
        if (String.Equals(self.ProcessName, "dotnet", StringComparison.OrdinalIgnoreCase))
            return found;
        // Only processes with the same executable name count; the current one is excluded by Id,
        // and every Process handle is disposed.
        foreach (var p in Process.GetProcessesByName(self.ProcessName))
        {
            using (p)
                if (p.Id != self.Id) found.Add(p.Id);
        }
        return found;
    }

    // --- serial ports -------------------------------------------------------
    // Sort the port names COM1, COM2, ..., COM10 rather than alphabetically.

    public string[] GetPortNames()
    {
        var names = System.IO.Ports.SerialPort.GetPortNames().Distinct().ToArray();
        // Sorts by COM number, with equal numbers ordered ordinally; e.g. COM10, COM2, COM1
        // becomes COM1, COM2, COM10, and names without a number go last.
        Array.Sort(names, (a, b) =>
        {
            int na = PortNumber(a), nb = PortNumber(b);
            return na == nb ? String.CompareOrdinal(a, b) : na.CompareTo(nb);
        });
        return names;
    }

    public List<SerialPortChoice> GetPortChoices()
    {
        return GetPortNames().Select(p => new SerialPortChoice(p, p, p)).ToList();
    }

    public string DescribePort(string value) => value;

    public string PortDevice(string value) => value;

    public bool PortGone(string value, string openedDevice) => false;

    /// <summary>
    /// COM7 gives 7, while LPT1, a bare COM or a non-numeric suffix give int.MaxValue, which sorts
    /// them after every numbered port.
    /// </summary>
    static int PortNumber(string port)
    {
        return int.TryParse(port.StartsWith("COM", StringComparison.OrdinalIgnoreCase)
            ? port.Substring(3) : "", out var n) ? n : int.MaxValue;
    }

    // VID/PID of the gadget behind a COM port. The COM port is matched back to its
    // USB device through the SYSTEM\...\USB enum branch, which is where PnP keeps
    // the VID/PID and the "Device Parameters\PortName".
    public List<UsbSerialInfo> GetUsbSerialInfo()
    {
        var found = new List<UsbSerialInfo>();
        // Only ports present now are kept, because the enum branch also keeps entries for devices
        // that were plugged in earlier.
        var connected = new HashSet<string>(System.IO.Ports.SerialPort.GetPortNames(), StringComparer.OrdinalIgnoreCase);
        var vidpid = new Regex(@"VID_([0-9A-F]{4})&PID_([0-9A-F]{4})", RegexOptions.IgnoreCase);

        try
        {
            using var usb = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\USB");
            if (usb == null) return found;

            foreach (var idName in usb.GetSubKeyNames())
            {
                // Only device keys whose names contain VID_ and PID_ with four hex digits each are
                // read, and the two groups become the IDs.
                var vpm = vidpid.Match(idName);
                if (!vpm.Success) continue;
                using var idKey = usb.OpenSubKey(idName);
                if (idKey == null) continue;
                foreach (var instance in idKey.GetSubKeyNames())
                {
                    using var inst = idKey.OpenSubKey(instance);
                    using var dp = inst?.OpenSubKey("Device Parameters");
                    var port = dp?.GetValue("PortName") as string;
                    // A missing instance, Device Parameters key or PortName leaves port null
                    // through the ?. chain, and that instance is skipped.
                    if (port == null || !connected.Contains(port)) continue;

                    var friendly = inst!.GetValue("FriendlyName") as string ?? inst.GetValue("DeviceDesc") as string ?? "";
                    // "@usbser.inf,%desc%;USB Serial Device" -> "USB Serial Device"
                    var cut = friendly.LastIndexOf(';');
                    if (cut >= 0) friendly = friendly.Substring(cut + 1);

                    found.Add(new UsbSerialInfo
                    {
                        Port = port,
                        VID = vpm.Groups[1].Value.ToUpperInvariant(),
                        PID = vpm.Groups[2].Value.ToUpperInvariant(),
                        Product = friendly,
                        Manufacturer = "",
                    });
                }
            }
        }
        catch (Exception ex)
        {
            // After a registry error, the entries collected so far are still sorted and returned.
            log.Info("Error reading USB serial devices " + ex.Message);
        }

        // A COM port with no USB parentage is absent here.
        found.Sort((a, b) => PortNumber(a.Port).CompareTo(PortNumber(b.Port)));
        return found;
    }

    // Opens the target through the shell's file association.
    public void OpenWithDesktop(string target)
    {
        // Shell execution lets a document, folder or URL open in its associated program; the
        // returned handle is only disposed.
        var info = new ProcessStartInfo(target) { UseShellExecute = true };
        using var _ = Process.Start(info);
    }

    // Keep the PC awake while connected/waiting, without locking everything to 24x7.
    // Windows releases this automatically when the thread exits.
    public void KeepSystemAwake()
    {
        // ES_CONTINUOUS keeps the system-required state on this thread until it is changed,
        // instead of resetting the idle timer once.
        if (SetThreadExecutionState(ES_CONTINUOUS | ES_SYSTEM_REQUIRED) == 0)
            log.Info("SetThreadExecutionState failed");
    }

    // Starts the exe again after a few seconds and lets the old one exit.
    public void ScheduleRestart(string exe, string[] args)
    {
        // Four pings to the loopback address wait about three seconds so the current process can
        // exit first; the empty quoted string is start's window title, so the quoted exe path
        // isn't taken as the title.
        var command = @"ping -n 4 127.0.0.1 >nul & start """" " + Quote(exe) + " " +
            string.Join(" ", args.Select(Quote));
        // With /s and the whole command in one outer pair of quotes, cmd strips only those outer
        // quotes and keeps the inner quoted paths.
        var info = new ProcessStartInfo("cmd.exe", @"/s /c """ + command + @"""")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = Path.GetDirectoryName(exe) ?? Environment.CurrentDirectory,
        };
        using var _ = Process.Start(info);
    }

    /// <summary>
    /// Deletes any quotes inside the value, then wraps it in quotes, so a null becomes an empty
    /// argument and a path with spaces stays one argument.
    /// </summary>
    static string Quote(string? s) => "\"" + (s ?? "").Replace("\"", "") + "\"";
}
