/*
 * Shared plumbing of the device stand-ins: lays out a device's sysfs entry and device node inside
 * the private mount namespace that stubs/Devices/setup.sh prepared (/sys/class/hidraw and
 * /sys/class/tty are writable tmpfs there, /dev is an overlay). The node, e.g. /dev/hidraw0, is an
 * empty file with the stand-in's pseudo-terminal slave bind-mounted over it, so the program opens
 * the pseudo-terminal by the device's own name. Dispose takes the node and the entry away again,
 * as an unplug does.
 */
using System.Runtime.InteropServices;

namespace DeviceStubs
{
    public sealed class SysfsDevice : IDisposable
    {
        private const ulong MS_BIND = 4096;
        private const int MNT_DETACH = 2;

        [DllImport("libc", SetLastError = true)]
        private static extern int mount(string source, string target, string fstype, ulong flags, IntPtr data);
        [DllImport("libc", SetLastError = true)]
        private static extern int umount2(string target, int flags);

        /// <summary>The sysfs entry, e.g. /sys/class/hidraw/hidraw0.</summary>
        public string EntryPath { get; }
        /// <summary>The device node, e.g. /dev/hidraw0.</summary>
        public string NodePath { get; }
        private bool bound;

        /// <summary>An entry /sys/class/{sysClass}/{name} (with files added by WriteFile/MakeDir) and the node /dev/{name}.</summary>
        public SysfsDevice(string sysClass, string name)
        {
            EntryPath = Path.Combine("/sys/class", sysClass, name);
            NodePath = "/dev/" + name;
            if (Directory.Exists(EntryPath) || File.Exists(NodePath))
                throw new IOException(NodePath + " is taken");
            Directory.CreateDirectory(EntryPath);
        }

        /// <summary>A hidraw device whose device/uevent names its USB ids, e.g. HID_ID=0003:00001915:0000222A.</summary>
        public static SysfsDevice Hidraw(string name, ushort vendorId, ushort productId, Pty pty)
        {
            var dev = new SysfsDevice("hidraw", name);
            dev.WriteFile("device/uevent", $"DRIVER=hid-generic\nHID_ID=0003:0000{vendorId:X4}:0000{productId:X4}\nHID_NAME=stand-in\n");
            dev.Bind(pty.SlavePath);
            return dev;
        }

        /// <summary>Writes a file under the entry (relative path; folders are made).</summary>
        public void WriteFile(string relativePath, string content)
        {
            var path = Path.Combine(EntryPath, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
        }

        /// <summary>Makes a folder under the entry (e.g. device/tty, which lists a tty as a serial port).</summary>
        public void MakeDir(string relativePath) => Directory.CreateDirectory(Path.Combine(EntryPath, relativePath));

        /// <summary>Creates the node and bind-mounts source (a pseudo-terminal slave) over it.</summary>
        public void Bind(string source)
        {
            File.WriteAllBytes(NodePath, Array.Empty<byte>());
            if (mount(source, NodePath, null, MS_BIND, IntPtr.Zero) != 0)
                throw new IOException($"bind {source} on {NodePath} failed: errno {Marshal.GetLastPInvokeError()} (run inside stubs/run-with-stand-ins.sh)");
            bound = true;
        }

        public void Dispose()
        {
            if (bound) { umount2(NodePath, MNT_DETACH); bound = false; }
            try { File.Delete(NodePath); } catch { }
            try { Directory.Delete(EntryPath, true); } catch { }
        }
    }
}
